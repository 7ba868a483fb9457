// Tests: the shared way in through the start (a clean engine, FootScene loaded, typed input).
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>What the tests that go through the start's setups share: a clean engine, the foot scene loaded until the player is out, frames and typed commands.</summary>
static class Start
{
    /// <summary>A clean engine with its persistent data in a new temp folder and the start's scenes; returns the folder.</summary>
    public static string Fresh()
    {
        Engine.Reset();
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        Player.Scenes.RegisterAll();
        return Application.persistentDataPath;
    }

    /// <summary>Loads FootScene on the level under Serialized/LevelData, as the level selector does (no prelude); returns the player once out.</summary>
    public static GameObject FootScene(string level)
    {
        return FootScene(Resources.Load<TextAsset>("Serialized/LevelData/" + level));
    }

    /// <summary>Loads FootScene on the level data (none: the first story level); returns the player once out, or null.</summary>
    public static GameObject FootScene(TextAsset level = null)
    {
        FootSceneInitializer.lastLoadedLevel = null;
        if (level != null) FootSceneInitializer.SetLevelLoadOverride(level);
        SceneManager.LoadScene("FootScene");
        return NextPlayer(null);
    }

    /// <summary>Runs until a player other than previous is out (within 1200 frames); returns it, or null.</summary>
    public static GameObject NextPlayer(GameObject previous)
    {
        GameObject player = null;
        for (int frame = 0; frame < 1200 && (player == null || player == previous); frame++)
        {
            Engine.Step();
            player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
        }
        return player;
    }

    /// <summary>The static progress outlives scenes (and tests): cleared through the game's own calls.</summary>
    public static void ForgetProgress()
    {
        FootSceneInitializer.ClearCheckpoint();
        FootSceneInitializer.lastLoadedLevel_StartingPosition = null;
        FootSceneInitializer.lastLoadedLevel_PickedPowerups.Clear();
    }

    public static void Step(int frames)
    {
        for (int frame = 0; frame < frames; frame++) Engine.Step();
    }

    /// <summary>Typed commands, one a line, as the start reads them.</summary>
    public static void Type(params string[] lines)
    {
        foreach (string line in lines) Player.Program.Run(line, TextWriter.Null);
    }
}
