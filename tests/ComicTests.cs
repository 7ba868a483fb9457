// Tests: motion comics played by the comic engine the start puts in the FootScene.
using System.Collections.Generic;
using System.Linq;
using MotionComic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The first level's prelude as the start ships it (three placeholder panels), shown by FootSceneInitializer
/// before the map. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class ComicTests
{
    /// <summary>Loads the FootScene as the level selector does, with the prelude; returns its comic engine once loaded.</summary>
    static MotionComicController LoadFootSceneWithPrelude()
    {
        Start.Fresh();
        FootSceneInitializer.SetLevelLoadOverride(Resources.Load<TextAsset>(Player.FootScenes.FIRST_LEVEL), Player.ComicAssets.Prelude);
        SceneManager.LoadScene("FootScene");
        Engine.Step();
        return FootSceneInitializer.instance.comicEngine;
    }

    /// <summary>The panel on screen: the last active frame under the controller, or null.</summary>
    static string Panel(MotionComicController comic)
    {
        return comic.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name).LastOrDefault();
    }

    [Fact]
    public void Prelude_PlaysItsFramesInOrder_ThenTheMapLoads()
    {
        MotionComicController comic = LoadFootSceneWithPrelude();
        bool completed = false, mapBeforeEnd = false;
        comic.OnCompletion += () => completed = true;
        var panels = new List<string>();
        Vector2? balloon = null;
        for (int frame = 0; frame < 300 && !completed; frame++)
        {
            Engine.Step();
            mapBeforeEnd |= !completed && FootSceneInitializer.lastLoadedLevel != null;
            string panel = Panel(comic);
            if (panel != null && (panels.Count == 0 || panels[panels.Count - 1] != panel)) panels.Add(panel);
            PooledObject label = comic.baloonLabelsPool.GetObjectByOwner(comic.gameObject);
            if (label != null) balloon = label.GetComponent<RectTransform>().anchoredPosition;
        }

        Assert.True(completed);
        Assert.Equal(new[] { "lv00_prelude_01", "lv00_prelude_02", "lv00_prelude_03" }, panels);
        // Bone "speaker" at (-120, 40), its last key moves it by (20, 10); the label's offset is (0, 24).
        Assert.Equal(new Vector2(-100f, 74f), balloon);
        Assert.False(comic.rootObject.activeSelf);
        Assert.False(mapBeforeEnd);
        for (int frame = 0; frame < 60; frame++) Engine.Step();
        Assert.Equal("e1_l0_0_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        Assert.NotNull(GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER));
    }

    [Fact]
    public void Escape_EndsThePreludeAtOnce()
    {
        MotionComicController comic = LoadFootSceneWithPrelude();
        bool completed = false;
        comic.OnCompletion += () => completed = true;
        for (int frame = 0; frame < 20; frame++) Engine.Step();
        Assert.Equal("lv00_prelude_01", Panel(comic));

        Input.Press("Escape");
        Engine.Step();

        Assert.True(completed);
        Assert.False(comic.rootObject.activeSelf);
        Assert.Equal(0, comic.CurrentIndex);
    }
}
