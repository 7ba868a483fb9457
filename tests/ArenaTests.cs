// Tests: the arena mode, its first arena loaded through the start's setups.
using System.IO;
using System.Text.RegularExpressions;
using Leaderboard;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The first arena (e1_a1_ringhiera) as the start ships it: its waves spawn, kills score and add time,
/// the run ends on time with the score sent to the board. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class ArenaTests
{
    /// <summary>Signs in and connects the boards as the menu's ServicesManager does, then loads the arena as the arena
    /// selector does; runs until the first wave's enemy is in.</summary>
    static UI_ArenaHUD LoadArena(string level = "e1_a1_ringhiera")
    {
        Start.Fresh();
        new GameObject("GOGManager").AddComponent<GOGManager>();
        for (int frame = 0; frame < 30 && !GOGManager.instance.SignedIn; frame++) Engine.Step();
        LeaderboardManager.Initialize();
        for (int frame = 0; frame < 10; frame++) Engine.Step();
        Start.ForgetProgress();
        FootSceneInitializer.SetLevelLoadOverride(Resources.Load<TextAsset>("Serialized/LevelData/" + level));
        SceneManager.LoadScene("FootScene");
        for (int frame = 0; frame < 600 && GameObject.Find("enemy_arena") == null; frame++) Engine.Step();
        return Object.FindObjectOfType<UI_ArenaHUD>();
    }

    /// <summary>The time the HUD shows, in seconds.</summary>
    static float Shown(UI_ArenaHUD hud)
    {
        return int.Parse(hud.timer[0].text) * 60 + int.Parse(hud.timer[1].text) + int.Parse(hud.timer[2].text) / 100f;
    }

    /// <summary>The board's best score (the stand-in keeps the best of the run's sends), 0 when empty.</summary>
    static long Best(string board)
    {
        LeaderboardManager.LeaderboardEntry[] entries = null;
        LeaderboardManager.Connector.GetTopPlayers(board, 20, (success, result) => entries = success ? result : null);
        for (int frame = 0; frame < 10 && entries == null; frame++) Engine.Step();
        return entries.Length > 0 ? entries[0].score : 0;
    }

    /// <summary>Kills the enemy as a revolver's third hit in a row does: multiplier 3, damage enough.</summary>
    static void Kill(GameCharacter enemy)
    {
        enemy.ScoreMultiplier = 3;
        enemy.HitHealth(1000, enemy.transform.position, Vector2.right);
    }

    [Fact]
    public void Kill_AddsMultipliedScoreAndTime()
    {
        UI_ArenaHUD hud = LoadArena();
        Engine.Step();
        float before = Shown(hud);

        Kill(GameObject.Find("enemy_arena").GetComponent<GameCharacter>());
        Engine.Step();

        // score 10 x 5 x speed bonus 1 x multiplier 3; time bonus 2 x 1 x 3, less the frame
        Assert.Equal("150", hud.score.text);
        Assert.InRange(Shown(hud) - before, 5.97f, 5.99f);
        for (int frame = 0; frame < 30; frame++) Engine.Step();
        Assert.Equal("+6.00 Sec.", hud.deltaTimeText.GetComponentInChildren<UI_TimerDeltaText>().label.text);
        Assert.Equal("+150 Pts.", hud.deltaScoreText.GetComponentInChildren<UI_TimerDeltaText>().label.text);
    }

    [Fact]
    public void TimeUp_ShowsScore_SendsItToTheBoardOnce()
    {
        UI_ArenaHUD hud = LoadArena();
        long earlier = Best("arena_0_1p");
        LeaderboardManager.enableLog = true; // the menu's ServicesManager turns the log off: each send is logged
        Kill(GameObject.Find("enemy_arena").GetComponent<GameCharacter>());
        // the next waves shoot back: the player holds out until time is up
        GameCharacter player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<GameCharacter>();
        player.Health.Invulnerable = true;
        TextWriter console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try
        {
            for (int frame = 0; frame < 3000 && !hud.gameOverScreen.activeSelf; frame++) Engine.Step();
            Assert.True(hud.gameOverScreen.activeSelf);
            // a death in the slow-down after time up ends nothing more
            player.Health.Invulnerable = false;
            player.HitHealth(1000, Vector2.zero, Vector2.right, true);
            for (int frame = 0; frame < 120; frame++) Engine.Step();
        }
        finally { System.Console.SetOut(console); }

        Transform list = hud.gameOverScreen.transform.Find("ScoreList/List");
        Assert.Equal(I2.Loc.ScriptLocalization.Get("menu/menu_timeUp"), list.Find("GameOverReason").GetComponent<Text>().text);
        Assert.Equal("150", list.Find("0/Value").GetComponent<Text>().text);
        Assert.Single(Regex.Matches(log.ToString(), "Sending score"));
        Assert.Contains("Sending score 150 to arena_0_1p", log.ToString());
        Assert.Equal(System.Math.Max(150, earlier), Best("arena_0_1p"));
    }

    [Fact]
    public void Metro_LetsOutItsEnemies_IsGoneOnceOffTheMap()
    {
        UI_ArenaHUD hud = LoadArena("e1_a5_metro");
        GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<GameCharacter>().Health.Invulnerable = true;
        var fromTrain = new System.Collections.Generic.HashSet<GameObject>();
        // the waves' enemies fall as they come, until the train has let out its four on the far platform (y 1) and left
        for (int frame = 0; frame < 6000 && (fromTrain.Count < 4 || Object.FindObjectsOfType<VehicleInput>().Length > 0); frame++)
        {
            Engine.Step();
            foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
            {
                GameCharacter character = enemy.GetComponent<GameCharacter>();
                if (character.Health.HitPoints <= 0 || character.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled) continue;
                if (enemy.transform.position.y > 0f) fromTrain.Add(enemy);
                Kill(character);
            }
        }

        Assert.Equal(4, fromTrain.Count);
        // the script removes the train's engine only once its last wagon has driven off the map
        Assert.Empty(Object.FindObjectsOfType<VehicleInput>());
        Assert.False(hud.gameOverScreen.activeSelf);
    }
}
