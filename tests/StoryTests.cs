// Tests: the story levels' scene scripts, through the start's foot scene.
using System.Collections;
using SessionManagement;
using UnityEngine;
using Xunit;
using static System.FormattableString;

/// <summary>
/// A level's script talks, its tutorials show the player's control variant, and LevelCompletion
/// saves the progress and loads the next level. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class StoryTests
{
    static GameObject Load(string level)
    {
        Start.Fresh();
        Start.ForgetProgress();
        GameObject player = Start.FootScene(level);
        Start.Step(30);
        return player;
    }

    [Fact]
    public void Bartender_TalksWhenThePlayerComesUp_AndTheConversationClosesOnInput()
    {
        GameObject player = Load("e1_l0_1_bar");
        MotionComicRPGConvo convo = Object.FindObjectOfType<MotionComicRPGConvo>();
        player.transform.position = new Vector3(2.2f, 0.6f, 0f);
        Start.Step(300);

        Assert.True(convo.leftRoot.gameObject.activeSelf);
        Assert.Equal(CharacterInput.ControllerMode.ScriptControlled, player.GetComponent<CharacterInput>().currentMode);
        Input.Press("Submit");
        Start.Step(2);
        Assert.True(convo.rightRoot.gameObject.activeSelf);
        Input.Press("Submit");
        Start.Step(2);

        Assert.False(convo.leftRoot.gameObject.activeSelf || convo.rightRoot.gameObject.activeSelf);
        Assert.Equal(CharacterInput.ControllerMode.HumanPlayer, player.GetComponent<CharacterInput>().currentMode);
    }

    [Fact]
    public void Toilets_ThePlayerFiresOnInput_ThenPieroTakesOverHisControlsAndLeaves()
    {
        GameObject player = Load("e1_l0_2_bar");
        // Up to the stall: the script walks him on, talks, then waits for the fire button.
        Start.Type("axis Horizontal -1", "wait 720", "axis Horizontal 0", "wait 400", "press Submit", "wait 60", "press FireGun");
        GameCharacter piero = Start.NextPlayer(player).GetComponent<GameCharacter>();
        for (int frame = 0; frame < 1800 && piero.CharacterInput.currentMode != CharacterInput.ControllerMode.HumanPlayer; frame++) Engine.Step();

        // The first player is killed (his body is gone) once his controls and crosshair are piero's.
        Assert.Null(player.GetComponent<Rigidbody2D>());
        Assert.Same(piero.transform, player.GetComponent<CharacterInput>().aimCrosshair.parent);
        Assert.Same(piero.CharacterInput, piero.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().owner);
        // He answers the player's input: out through the toilets' door, now open, to the bar.
        Start.Type("axis Horizontal 1", "wait 1000", "axis Horizontal 0");
        Assert.Equal("e1_l0_3_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        Assert.Same(piero.gameObject, GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER));
        Start.ForgetProgress();
    }

    [Fact]
    public void Avenue_TheGangsCarsRunDownAPlayerWhoStopsPastThem_AndTheLevelRestartsAtItsCheckpoint()
    {
        GameObject player = Load("e1_l5_intro2_colonne");
        MotionComicRPGConvo convo = Object.FindObjectOfType<MotionComicRPGConvo>();
        // He talks over the pan, walks past the parked cars and talks again as they light up; then he stands still.
        Start.Type("axis Horizontal 1");
        for (int line = 0; line < 2; line++)
        {
            for (int frame = 0; frame < 2400 && !convo.leftRoot.gameObject.activeSelf; frame++) Engine.Step();
            Start.Type("wait 30", "press Submit");
        }
        Start.Type("axis Horizontal 0");

        // The cars, started with a speed alone, drive on and one swerves into him; the level comes back at the checkpoint.
        GameObject respawned = Start.NextPlayer(player);
        Assert.NotSame(player, respawned);
        Assert.Equal("e1_l5_intro2_colonne", FootSceneInitializer.lastLoadedLevel.levelName);
        Assert.Equal(FootSceneInitializer.LastLoadedLevel_CheckpointPosition.Value.x, respawned.transform.position.x, 1);
        Start.ForgetProgress();
    }

    /// <summary>Ends its level at once, as the chapters' last scripts do after their sequence.</summary>
    class LevelEnd : SceneScript
    {
        public UI_LevelSelector.LevelLoaderDescription next;

        IEnumerator Start()
        {
            yield return Initialize(Globals.SceneType.FootScene);
            yield return LevelCompletion(0, next);
        }

        protected override IEnumerator InitialSetup() { yield return null; }
    }

    [Fact]
    public void LevelCompletion_SavesTheProgress_AndLoadsTheNextLevel()
    {
        Load("e1_l0_0_bar");
        GameFlow.StartNewGame();
        new GameObject("LevelEnd").AddComponent<LevelEnd>().next = new UI_LevelSelector.LevelLoaderDescription
        {
            sceneType = Globals.SceneType.FootScene,
            levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/e1_l0_1_bar"),
        };
        for (int frame = 0; frame < 900 && FootSceneInitializer.lastLoadedLevel?.levelName != "e1_l0_1_bar"; frame++) Engine.Step();

        Assert.Equal("e1_l0_1_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        GameSession saved = GameSession.LoadSession(GameFlow.CurrentSession.CurrentUserID, GameSession.SaveMode.GogCloud);
        Assert.True(saved.storyProgress[0].completed);
        Assert.False(saved.storyProgress[1].locked);
    }

    /// <summary>The second chapter's tram boss, loaded as the level selector or a restart loads it: its tram, spawned as
    /// the script arms its spawner, is out when ciro's intro starts; passing a player who stays put before its first
    /// charge, it backs off and comes back at him.</summary>
    [Fact]
    public void TramBoss_PassingThePlayerBeforeItsFirstCharge_BacksOffAndComesBack()
    {
        GameObject player = Load("e1_l2_4_deposito");
        GameFlow.StartNewGame();
        CharacterInput input = player.GetComponent<CharacterInput>();
        // Up onto the road, left of where the tram waits.
        Start.Type("axis Vertical 1");
        for (int frame = 0; frame < 600 && input.FootPosition.y < -0.4f; frame++) Engine.Step();
        Start.Type("axis Vertical 0", "axis Horizontal -1");
        for (int frame = 0; frame < 600 && input.FootPosition.x > 24f; frame++) Engine.Step();
        Start.Type("axis Horizontal 0");
        MotionComicRPGConvo convo = Object.FindObjectOfType<MotionComicRPGConvo>();
        for (int frame = 0; frame < 900 && input.currentMode != CharacterInput.ControllerMode.HumanPlayer || frame < 60; frame++)
        {
            if (convo.leftRoot.gameObject.activeSelf || convo.rightRoot.gameObject.activeSelf) Input.Press("Submit");
            Engine.Step();
        }
        VehicleInput tram = GameObject.Find("bossTram").GetComponent<VehicleInput>();
        Assert.True(tram.speed > 0f);

        for (int frame = 0; frame < 900 && tram.speed >= 0f; frame++) Engine.Step();
        Assert.True(tram.footCollider.bounds.min.x < input.FootPosition.x + 3f);
        for (int frame = 0; frame < 900 && tram.speed < 0f; frame++) Engine.Step();
        Assert.True(tram.speed > 0f);
        Assert.Equal(Vector2.left, tram.currentAxis);
    }

    [Fact]
    public void Stairwell_SidekicksFightAlongside_NotAsEnemies()
    {
        Load("e1_l4_2_metro");
        GameObject sidekick = GameObject.Find("sidekick1");

        // Their scripts shoot the nearest enemy: tagged as one, they would shoot each other.
        Assert.NotNull(sidekick);
        Assert.DoesNotContain(sidekick, GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY));
        // The level's zoomed-out view keeps the warning balloons at their whole size.
        Assert.Equal(1, SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.Scale);
    }

    [Fact]
    public void Platforms_TheThugsComeOnAndFallToThePlayersShots_ThenTheTrainTakesHimOn()
    {
        GameCharacter player = Load("e1_l4_4_metro").GetComponent<GameCharacter>();
        player.Health.Invulnerable = true;
        foreach (string gunman in new[] { "uziEnemy", "uziEnemy2" }) GameObject.Find(gunman).GetComponent<GameCharacter>().HitHealth(3, Vector3.zero, Vector2.left);
        Start.Step(60);
        // He takes their uzi and stands left of the middle, the far platform's gunmen within his reach.
        player.transform.position = Object.FindObjectOfType<PickablePowerup_Weapon>().transform.position + Vector3.up * 0.3f;
        Start.Step(60);
        player.transform.position = new Vector3(-1.5f, -2.2f, 0f);

        // The crosshair onto whoever comes within reach, and fire, until the near train stands at the platform.
        VehicleInput wagon = null;
        for (int shot = 0; shot < 600 && wagon == null; shot++)
        {
            GameCharacter enemy = null;
            foreach (GameCharacter c in Object.FindObjectsOfType<GameCharacter>())
                if (c.CompareTag(Globals.TagDictionary.ENEMY) && c.Health.HitPoints > 0 && c.CharacterInput.currentMode == CharacterInput.ControllerMode.AI && ((Vector2)(c.transform.position - player.transform.position)).magnitude < 6.5f) enemy = c;
            foreach (VehicleInput v in Object.FindObjectsOfType<VehicleInput>())
                if (v.transform.position.y == 0f && v.transform.position.x < 6f && v.currentMode == VehicleInput.ControllerMode.Idle) wagon = v;
            if (enemy == null) { Start.Step(30); continue; }
            Vector3 move = (enemy.CharacterInput.coarseCollider.bounds.center - player.CharacterInput.aimCrosshair.position) * 60f;
            Start.Type(Invariant($"axis LookX {move.x}"), Invariant($"axis LookY {move.y}"), "wait 1", "axis LookX 0", "axis LookY 0", "press FireGun", "wait 8");
            if (player.CharacterInput.AmmoCount == 0) Start.Type("press Reload", "wait 60");
        }
        Assert.NotNull(wagon);

        // In by the last wagon's first door: the train takes him on to the next level.
        player.transform.position = wagon.transform.position + new Vector3(-1f, -0.8f, 0f);
        for (int frame = 0; frame < 900 && FootSceneInitializer.lastLoadedLevel?.levelName != "e1_l4_5_metro"; frame++) Engine.Step();
        Assert.Equal("e1_l4_5_metro", FootSceneInitializer.lastLoadedLevel.levelName);
    }

    [Fact]
    public void TutorialPopup_ShowsThePadVariant_ForAPlayerOnAPad()
    {
        CharacterInput.ControlInterfaceNames.Clear();
        CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1, Globals.TagDictionary.PLAYER);
        GameCharacter player = Load("e1_l0_0_bar").GetComponent<GameCharacter>();
        Tutorial.instance.StartCoroutine(Tutorial.instance.DuckTutorial(player, player.CharacterInput.FootPosition, 1f));
        Start.Step(2);
        CharacterInput.ControlInterfaceNames.Clear();

        Assert.Equal("TutorialPopup_Duck(Clone)", Tutorial.instance.GetActivePopup().name);
        Assert.Equal(1, Tutorial.instance.GetActivePopup().GetComponent<Animator>().GetInteger("PlatformIndex"));
    }

    [Fact]
    public void Depot_StepAwayInTheStandoff_ThePlayerBacksOffAsTheGunmanTalks()
    {
        GameObject player = Load("e1_l2_1_deposito");
        // Past x 14 the standoff starts: the gunman walks in from the left and stops short of the tram.
        player.transform.position = new Vector3(14.2f, player.transform.position.y, 0f);
        Start.Step(660);

        // A step east, away from him: the script walks the player on.
        Start.Type("axis Horizontal 1", "wait 120", "axis Horizontal 0");
        Assert.True(player.transform.position.x > 14.4f);
    }

    [Fact]
    public void SplitSign_InView_StopsTheGameUnderItsCard_UntilSubmit()
    {
        Load("e1_l3_0_darsena");
        RectTransform card = GameUI.instance.root_GameWarnings.OverlayIntroObject;

        // East along the docks until the sign is in view and in range: the script zooms on it, then stops the game.
        Start.Type("axis Horizontal 1");
        for (int frame = 0; frame < 1500 && Time.timeScale > 0f; frame++) Engine.Step();
        Start.Type("axis Horizontal 0", "wait 60");
        Assert.Equal(0f, Time.timeScale);
        Assert.True(card.gameObject.activeSelf);

        Start.Type("press Submit", "wait 60");
        Assert.False(card.gameObject.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        // On along the docks to the checkpoint by the crates: a fresh start saves it.
        Start.Type("axis Horizontal 1", "wait 900", "axis Horizontal 0");
        Assert.Equal(1, FootSceneInitializer.LastLoadedLevel_CheckpointIndex);
        Start.ForgetProgress();
    }
}
