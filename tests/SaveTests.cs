// Tests: saves and story progress through GameFlow and GameSession, and the menus that read them.
using System.IO;
using Galaxy.Api;
using SessionManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The "default" session saved to &lt;persistent data&gt;/default/savedata.msd (and the Galaxy storage when it is
/// started), loaded back, and the story progress it unlocks. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class SaveTests
{
    /// <summary>
    /// Each test starts from Start.Fresh, which returns the persistent data folder, so the save
    /// files can be checked, overwritten or deleted on disk. The tests then drive the session
    /// through GameFlow (StartNewGame, LoadSavedGame, ReturnToMenu) and mark progress with
    /// SetStoryLevelStart and SetStoryLevelCompletion without any explicit save call. The two tests
    /// that use Galaxy start it and shut it down in a finally block, so the rest of the collection
    /// never sees it running.
    /// </summary>
    [Fact]
    public void Save_LocalCopyKeepsWhatTheSessionHolds()
    {
        string folder = Start.Fresh();
        GameFlow.StartNewGame();
        GameSession played = GameFlow.CurrentSession;
        played.TutorialCompleted_Molotov = true;
        played.TutorialCompleted_Vault[1] = true;
        played.CharactersIntroShown["ciro"] = true;
        played.MotionComicChoices["mc_lv03-prelude_08-choice"] = 1;
        // Completing index 0 is expected to unlock index 1 and leave index 2 locked.
        played.SetStoryLevelStart(0);
        played.SetStoryLevelCompletion(0);

        // No save call precedes this: the file is expected to exist because of the calls above.
        Assert.True(File.Exists(Path.Combine(folder, "default", GameSession.SAVEGAME_FILENAME)));
        GameFlow.LoadSavedGame("default");
        GameSession loaded = GameFlow.CurrentSession;
        // Loading must build a new session object rather than hand back the one already in play.
        Assert.NotSame(played, loaded);
        Assert.True(loaded.storyProgress[0].completed);
        Assert.False(loaded.storyProgress[1].locked);
        Assert.True(loaded.storyProgress[2].locked);
        Assert.True(loaded.TutorialCompleted_Molotov);
        Assert.True(loaded.TutorialCompleted_Vault[1]);
        Assert.True(loaded.CharactersIntroShown["ciro"]);
        Assert.Equal(1, loaded.MotionComicChoices["mc_lv03-prelude_08-choice"]);

        // A new game saved over it keeps the stored choice.
        GameFlow.StartNewGame();
        // This completion writes the new game's save over the old one, and the reload still finds
        // the earlier comic choice.
        GameFlow.CurrentSession.SetStoryLevelCompletion(1);
        GameFlow.LoadSavedGame("default");
        Assert.Equal(1, GameFlow.CurrentSession.MotionComicChoices["mc_lv03-prelude_08-choice"]);
    }

    [Fact]
    public void Save_CloudStorageMergesWithWhatWasStoredAndIsReadFirst()
    {
        string folder = Start.Fresh();
        // The empty init parameters are enough to start the Galaxy storage these tests read and
        // write.
        GalaxyInstance.Init(new InitParams("", ""));
        try
        {
            // another copy of the game stored chapter 5 in the cloud
            new GameSession("default", null).SetStoryLevelCompletion(4);
            GameFlow.StartNewGame();
            GameFlow.CurrentSession.SetStoryLevelCompletion(1);
            // With the local folder gone, the load can only use the cloud copy.
            Directory.Delete(Path.Combine(folder, "default"), true);

            GameFlow.LoadSavedGame("default");
            GameSession loaded = GameFlow.CurrentSession;
            // Completions at 1 and 4 give the expected states: index 5 opens after 4, and index 3
            // stays locked because 2 was never completed.
            Assert.True(loaded.storyProgress[1].completed);
            Assert.True(loaded.storyProgress[4].completed);
            Assert.False(loaded.storyProgress[5].locked);
            Assert.True(loaded.storyProgress[3].locked);

            // With no cloud copy yet, the local one is read.
            loaded.SetStoryLevelCompletion(2);
            // Removing the cloud folder leaves only the local copy, which must hold the completion
            // just set at index 2.
            Directory.Delete(Path.Combine(folder, "GalaxyStorage"), true);
            GameFlow.LoadSavedGame("default");
            Assert.True(GameFlow.CurrentSession.storyProgress[2].completed);
        }
        finally
        {
            GalaxyInstance.Shutdown();
        }
    }

    [Fact]
    public void Load_CorruptSaveFallsBackToTheBackup()
    {
        string folder = Start.Fresh();
        GameFlow.StartNewGame();
        GameFlow.CurrentSession.SetStoryLevelCompletion(1);
        GameFlow.CurrentSession.SetStoryLevelCompletion(2); // the first save becomes savedata.bak
        // Overwriting the main file with unreadable text sends the load to the backup.
        File.WriteAllText(Path.Combine(folder, "default", GameSession.SAVEGAME_FILENAME), "not a save");

        GameFlow.LoadSavedGame("default");
        // The backup holds the state from before the second save: 1 is completed and 2 is not.
        Assert.True(GameFlow.CurrentSession.storyProgress[1].completed);
        Assert.False(GameFlow.CurrentSession.storyProgress[2].completed);
    }

    [Fact]
    public void Completion_UnlocksTheNextChapterInTheLevelSelector()
    {
        Start.Fresh();
        GameFlow.StartNewGame();
        GameFlow.CurrentSession.SetStoryLevelCompletion(1);
        GameFlow.ReturnToMenu("levelSelect");
        for (int frame = 0; frame < 10; frame++) Engine.Step();

        UI_LevelSelector story = GameObject.Find("Menu_1_levelSelect").GetComponent<UI_LevelSelector>();
        Text subtitle = story.pointer.transform.Find("TextContainer/Subtitle").GetComponent<Text>();
        Assert.True(story.gameObject.activeInHierarchy);
        // With index 1 completed, the selector opens on the next chapter, index 2, and shows its
        // description.
        Assert.Equal(2, story.selectionIndex);
        Assert.Equal(I2.Loc.ScriptLocalization.Get("levels/menu_levelSelect_levelDesc_2"), subtitle.text);

        // A negative VerticalMenu value moves the selection forward, from 2 to 3, a chapter that
        // is still locked.
        Input.SetAxis("VerticalMenu", -1f);
        Engine.Step();
        Assert.Equal(3, story.selectionIndex);
        Assert.Equal(I2.Loc.ScriptLocalization.Get("menu/menu_generic_locked"), subtitle.text);
    }

    [Fact]
    public void Completion_SetsNoDeathAchievementsAndTheLowestDifficultyCompleted()
    {
        Start.Fresh();
        SceneManager.LoadScene("MenuScene");
        for (int frame = 0; frame < 30; frame++) Engine.Step(); // the services sign in and connect the stats
        // Clearing the stats keeps achievements unlocked by earlier tests out of the assertions.
        GalaxyInstance.Stats().ResetStatsAndAchievements();

        GameFlow.StartNewGame();
        GameSession session = GameFlow.CurrentSession;
        try
        {
            for (int level = 0; level < 9; level++)
            {
                // Every level is played on Hard except index 2 on Medium, so the lowest difficulty
                // completed is Medium: COMPLETED_NORMAL unlocks and COMPLETED_HARD does not.
                GameSettings.DIFFICULTY = level == 2 ? GameSettings.DifficultyLevel.Medium : GameSettings.DifficultyLevel.Hard;
                session.SetStoryLevelStart(level);
                // The only death is counted after index 1 starts and before it completes.
                if (level == 1) session.CurrentLevelDeathCount++;
                session.SetStoryLevelCompletion(level);
            }
        }
        finally
        {
            // The difficulty is put back to Medium because other tests read it.
            GameSettings.DIFFICULTY = GameSettings.DifficultyLevel.Medium;
        }

        Assert.False(Unlocked("NO_DEATH_1"));
        Assert.True(Unlocked("NO_DEATH_2")); // chapter 2's death does not count in chapter 3
        Assert.True(Unlocked("COMPLETED_NORMAL"));
        Assert.False(Unlocked("COMPLETED_HARD"));
    }

    static bool Unlocked(string achievement)
    {
        bool unlocked = false;
        uint time = 0;
        // Only the unlocked flag is used; the time output is ignored.
        GalaxyInstance.Stats().GetAchievement(achievement, ref unlocked, ref time);
        return unlocked;
    }
}
