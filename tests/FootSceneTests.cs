// Tests: the on-foot scene loaded through the start's setups.
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// FootScene as the start builds it: the first story level loads, the player spawns under the map's
/// objects and the level's scene script runs. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class FootSceneTests
{
    [Fact]
    public void FootScene_LoadsFirstLevel_WithPlayerSpawned()
    {
        Engine.Reset();
        Player.Scenes.RegisterAll();
        FootSceneInitializer.lastLoadedLevel = null;
        SceneManager.LoadScene("FootScene");
        GameObject player = null;
        for (int frame = 0; frame < 300 && player == null; frame++)
        {
            Engine.Step();
            player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
        }

        Assert.NotNull(player);
        Assert.Equal("e1_l0_0_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        MapRenderer map = Object.FindObjectOfType<MapRenderer>();
        Assert.Same(map.objectsRoot.transform, player.transform.parent);
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l0_0_bar>());

        // The scene script walks the passer-by to the right.
        Transform walker = map.objectsRoot.transform.Find("walkingDude");
        float start = walker.position.x;
        for (int frame = 0; frame < 60; frame++) Engine.Step();
        Assert.True(walker.position.x > start);
    }
}
