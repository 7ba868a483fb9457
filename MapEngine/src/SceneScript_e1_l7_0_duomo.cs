/*
 * Scripts a scene as one Unity coroutine chain: Start waits for the base Initialize, then either
 * plays the car arrival or, when a checkpoint position was loaded, places the parked car at once,
 * and then runs the approach, intro, fight, falling-body cutscene and outro in order before
 * showing the exit warp zone. FootSceneInitializer's checkpoint data decides which steps run: a
 * fresh start or checkpoint index 1 plays the approach and the intro dialogue, while the later
 * checkpoint skips them. The torinese field is shared by every boss step; the intro and fight
 * fetch it from scriptedCharacters or spawn it, so a resumed scene still has it. Waits on GoTo and
 * dialogue callbacks use local bool flags that the callbacks clear and the coroutine polls once
 * per frame.
 */
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class SceneScript_e1_l7_0_duomo : SceneScript {

    /// <summary>
    /// Seconds of accumulated Time.deltaTime that BossFight waits between reinforcement waves.
    /// </summary>
    private const float BOSS_REINFORCEMENT_DEFAULT_TIME = 6f;
    /// <summary>
    /// Written into the copied CharacterData in SpawnTorinese; with a starting value of 100,
    /// OnBossHit turns the boss invulnerable once fewer than 15 points remain.
    /// </summary>
    private const int BOSS_HIT_POINTS = 100;

    public GameObject prop_car17_DuomoArrival;
    public GameObject prop_fallingNPC;
    /// <summary>
    /// Set only by CarArrival and used by NpcLeave; on a checkpoint resume neither runs and it
    /// stays null.
    /// </summary>
    private GameCharacter npc;
    GameObject[] carSpawnerObjects;
    /// <summary>
    /// Shared by every boss step; BossApproach, BossIntro and BossFight each spawn it when it is
    /// still null.
    /// </summary>
    private GameCharacter torinese;
    public CharacterData bossData;

	/// <summary>
	/// Unity runs an IEnumerator Start as a coroutine, so every yield return below finishes one
	/// scene step before the next begins.
	/// </summary>
	IEnumerator Start(){

        yield return Initialize(Globals.SceneType.FootScene);
        
        // No saved checkpoint position means a fresh entry, so the full car arrival plays.
        if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue){
		    yield return CarArrival();
            // Started without yielding, so the NPC walks off while the player is already free to
            // reach the approach area.
            StartCoroutine(NpcLeave());
            // Index 1 makes a reload resume with the car parked by CarSetup and still replay
            // BossApproach and the intro dialogue.
            FootSceneInitializer.SaveCheckpoint(new Vector3(-7.85625f,13.14253f,0f), 1);
        }else
            CarSetup();

        //if we haven't skipped the intro add the prefight
        if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue || FootSceneInitializer.LastLoadedLevel_CheckpointIndex == 1)
        	yield return BossApproach();

        // These four steps run on every entry; BossIntro saves checkpoint index 2, so a reload
        // after it skips the approach and the intro dialogue.
        yield return BossIntro();

        yield return BossFight();

        yield return FallingBody();

        yield return BossOutro();

        // InitialSetup hides this warp zone, so the exit opens only after the outro finishes.
        FindWarpZone("exitPoint").gameObject.SetActive(true);
	}

    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        // BossApproach, FallingBody and BossOutro set this flag, so it is cleared here when the
        // map is left.
        playerCharacter.Health.Invulnerable = false;
    }

    protected override IEnumerator InitialSetup()
    {
        // The three names match the scriptedObjects keys that the fight, falling and outro steps
        // read as "bossReinforcement_" plus 1 to 3.
        FindObjectsByName(new string[] { "bossReinforcement_1", "bossReinforcement_2", "bossReinforcement_3" });

        carSpawnerObjects = FindObjectsByName("carSpawner", "carSpawner");

        // Objects found under the name but without a VehicleSpawner are skipped; each spawner
        // found gets the same settings and is left untriggered.
        for (int i = 0; i < carSpawnerObjects.Length; i++) {
            VehicleSpawner spawner = carSpawnerObjects[i].GetComponent<VehicleSpawner>();
            if (spawner != null) {
                spawner.spawnAngle = 270f;
                spawner.spawnCount = 100;
                spawner.spawnDelay = 10f;
                spawner.spawnVariance = 0.25f;
                spawner.triggered = false;
            }
        }

        FindWarpZone("exitPoint").gameObject.SetActive(false);

        // Guarded because there may be no active session, in which case the story level start is
        // not recorded.
        if (SessionManagement.GameFlow.CurrentSession != null)
            SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart(8, true);

        // Yields a single frame so the override stays a coroutine that the base setup can wait on.
        yield return null;
    }

    #region luigino boss stuff

    /// <summary>
    /// With a starting value of 100, a hit that leaves 14.9 sets Invulnerable while one that leaves
    /// 15 does not; BossFight's loop stops on this flag, so the fight can end before hit points
    /// reach zero.
    /// </summary>
    private void OnBossHit(float damage, float remaining) {
        if (remaining < torinese.Health.StartingValue * 0.15f)
            torinese.Health.Invulnerable = true;
    }

    private void SpawnTorinese() {
        torinese = SpawnSingleCharacter("torineseSpawner", "torinese", null);

        // Instantiate clones the bossData asset, so the edits below change only this copy and
        // never the shared asset.
        CharacterData data = Instantiate<CharacterData>(bossData);
        data.animatorControllers = null;
        data.allowInstantKill = false;
        data.allowPush = false;
        data.hitPoints = BOSS_HIT_POINTS;

        torinese.LoadData(data);

        // The boss stays in scripted mode until BossFight restores it; the OnHit handler is what
        // ends the fight early.
        torinese.Health.OnHit += OnBossHit;
        torinese.CharacterInput.SwitchToScriptedMode();
    }

    /// <summary>
    /// Waits until the player reaches the trigger area, locks the player, turns off every other
    /// enemy, then walks the player to a spot three units below the boss.
    /// </summary>
    private IEnumerator BossApproach() {

        // Size 3.3 by 1.25 around (-2.3, -4.6) spans x -3.95 to -0.65 and y -5.225 to -3.975, so
        // max.y is -3.975.
        Rect activationArea = new Rect() { size = new Vector2(3.3f, 1.25f), center = new Vector2(-2.3f, -4.6f) };

        // The wait also ends outside the rect once the foot is at or right of x -2.3 and at or
        // above y -3.975; for example a foot at (0, -3) ends it, while (-3, -3) keeps waiting.
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition) && (playerCharacter.CharacterInput.FootPosition.x < activationArea.center.x || playerCharacter.CharacterInput.FootPosition.y < activationArea.max.y)) {
            yield return null;
        }

        //lock player
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Foot collision is turned off so the scripted walk below is not blocked by scene
        // geometry.
        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.Health.Invulnerable = true;
        playerCharacter.CharacterInput.HolsterGun();

        //kill the cops
        foreach(GameObject c in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
            if(c.GetComponent<CharacterInput>() != null) {
                if (torinese == null || c != torinese.gameObject) {
                    c.GetComponent<CharacterInput>().SwitchToScriptedMode();
                    c.GetComponent<CharacterInput>().AIBrain.Alive = false;
                }
            }
        }

        //Clear dead brains
        ArtificialIntelligence.Runtime.AIExecutor.instance.CleanDeadBrains();

        // The walk target is the foot position pushed up to the rect's top and right to its
        // centre; a foot at (-3, -4.5) gives the target (-2.3, -3.975).
        Vector2 target = playerCharacter.CharacterInput.FootPosition;
        if (playerCharacter.CharacterInput.FootPosition.y < activationArea.max.y)
            target.y = activationArea.max.y;
        if (playerCharacter.CharacterInput.FootPosition.x < activationArea.center.x)
            target.x = activationArea.center.x;


        bool wait = true;

        // The GoTo callback clears wait when the walk ends, and the loop below polls it once per
        // frame.
        GoTo(playerCharacter, target, true, 4f, () =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }

        if (torinese == null)
            SpawnTorinese();

        // Three units straight below the boss, the same spot BossFight teleports to when the
        // player is too far away.
        target = torinese.transform.position + Vector3.down * 3f;

        wait = true;

        GoTo(playerCharacter, target, true, 10f, () =>
        {
            wait = false;
        });

        while(wait) {
            // Re-aimed every frame because the player keeps moving during the walk.
            playerCharacter.CharacterInput.SetAimTarget(torinese.transform.position);
            yield return null;
        }

        // Angles here are radians as produced by Mathf.Atan2, so PI/2 faces +y, toward the boss;
        // the player stays scripted until BossIntro restores control.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2f);
        playerCharacter.CharacterInput.EnableFootCollision(true);
        playerCharacter.Health.Invulnerable = false;
    }

    private IEnumerator BossIntro() {
        // On a resume from checkpoint 2 torinese is still null here, so the spawned instance is
        // fetched or spawned anew.
        if (scriptedCharacters.ContainsKey("torinese"))
            torinese = scriptedCharacters["torinese"];

        if (torinese == null)
            SpawnTorinese();

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Atan2 of the boss position minus the player position turns the player toward the boss.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(torinese.transform.position.y - playerCharacter.transform.position.y, torinese.transform.position.x - playerCharacter.transform.position.x));

        // Same condition as in Start, so the dialogue plays only on a fresh start or a checkpoint
        // 1 resume.
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue || FootSceneInitializer.LastLoadedLevel_CheckpointIndex == 1) {
            //DIALOGUE - Luigino
            bool waitConvo = true;

            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData() {left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l7_0_duomo-02" },
                new MotionComicRPGConvo.RPGCOnvoData() {left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l7_0_duomo-03" }
            }, () => {
                waitConvo = false;
            });

            while (waitConvo)
            {
                yield return null;
            }
        }

        // A rightward axis is held for one frame before the boss opens fire.
        playerCharacter.CharacterInput.currentAxis = new Vector2(1f, 0f);
        yield return null;

        // Three shots 0.15 s apart; after the first, the player gets a 1.5 s invulnerability
        // window and ducks, which covers the remaining 0.3 s of fire.
        torinese.CharacterInput.SetAimTarget(playerObject.transform.position);
        torinese.CharacterInput.FireGun();

        yield return new WaitForSeconds(0.15f);

        playerCharacter.Health.TempInvulnerabilityWindow(1.5f);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);

        torinese.CharacterInput.FireGun();

        yield return new WaitForSeconds(0.15f);

        torinese.CharacterInput.FireGun();

        yield return new WaitForSeconds(0.15f);

        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        // DrawGun is called only when the gun is not already out, then aim is set at the boss
        // before the fight starts.
        if (!playerCharacter.CharacterInput.GunDrawn)
            playerCharacter.CharacterInput.DrawGun();

        playerCharacter.CharacterInput.SetAimTarget(torinese.transform.position);

        // Index 2 is the resume point that skips BossApproach and the intro dialogue.
        FootSceneInitializer.SaveCheckpoint(new Vector3(5.31f, -1.37f, 0f), 2);
    }

    /// <summary>
    /// Freezes the player and the boss, has the player shoot every reinforcement still standing,
    /// then plays the boss's line and walks it out through the exit before deactivating it.
    /// </summary>
    private IEnumerator BossOutro() {

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.Health.Invulnerable = true;

        torinese.CharacterInput.SwitchToScriptedMode();

        bool quoteSaid = false;

        // Goes over the three spawners in order; only characters that are non-null and above 0 hit
        // points are targeted.
        for (int i = 0; i < 3; i++) {
            foreach (GameCharacter c in scriptedObjects["bossReinforcement_" + (i + 1)].GetComponent<CharacterSpawner>().SpawnedCharacters) {
                if (c != null && c.Health.HitPoints > 0) {

                    // Only the first living reinforcement speaks; the 2.4 s wait ends just before
                    // the 2.6 s quote, and the gun must be fully drawn before any shot.
                    if (!quoteSaid) {
                        c.CharacterInput.SetLookingDirection(Mathf.Atan2(playerObject.transform.position.y - c.transform.position.y, playerObject.transform.position.x - c.transform.position.x));
                        //DIALOGUE - Miliziano
                        c.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l7_0_duomo-07"), 2.6f, true);
                        quoteSaid = true;
                        yield return new WaitForSeconds(2.4f);

                        playerCharacter.CharacterInput.DrawGun();
                        while (!playerCharacter.CharacterInput.GunDrawn) {
                            yield return null;
                        }
                    }

                    yield return new WaitForSeconds(0.2f);

                    playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(c.transform.position.y - playerCharacter.transform.position.y, c.transform.position.x - playerCharacter.transform.position.x));

                    // The first two shots hit while the target is invulnerable, so only the third,
                    // fired after the flag is cleared and with the final argument true, can kill;
                    // each target takes 0.2 + 0.1 + 0.1 + 0.45 = 0.85 s.
                    c.Health.Invulnerable = true;
                    ShootToCharacter(playerCharacter, c, BulletManager.BulletType.Pistol, false);

                    yield return new WaitForSeconds(0.1f);

                    ShootToCharacter(playerCharacter, c, BulletManager.BulletType.Pistol, false);

                    yield return new WaitForSeconds(0.1f);

                    c.Health.Invulnerable = false;
                    ShootToCharacter(playerCharacter, c, BulletManager.BulletType.Pistol, true);

                    yield return new WaitForSeconds(0.45f);
                }
            }
        }

        // Atan2 of the player position minus the boss position turns the boss toward the player
        // before its line.
        torinese.CharacterInput.SetLookingDirection(Mathf.Atan2(playerCharacter.transform.position.y - torinese.transform.position.y, playerCharacter.transform.position.x - torinese.transform.position.x));

        bool wait = true;

        //DIALOGUE - Luigino
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData() {left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l7_0_duomo-06" }
            }, () =>
            {
                wait = false;
            });

        while (wait)
        {
            yield return null;
        }

        torinese.CharacterInput.SetLookingDirection(Mathf.PI / 2f);

        wait = true;

        // The third argument is false here, unlike the player's approach walks.
        GoTo(torinese, FindWarpZone("exitPoint").transform.position, false, 4f, () =>
        {
            wait = false;
        });

        while (wait) {
            yield return null;
        }

        yield return new WaitForSeconds(0.5f);

        // The overlay colour is set to clear, then after one more second the boss object is
        // deactivated.
        torinese.CharacterInput.SetOvelayColor(Color.clear, true);

        yield return new WaitForSeconds(1f);

        torinese.gameObject.SetActive(false);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    /// <summary>
    /// Locks the camera to the arena, starts the boss AI aimed at the player and sidekick, and
    /// sends in reinforcement waves until the boss dies or OnBossHit makes it invulnerable.
    /// </summary>
    private IEnumerator BossFight() {

        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(4, true);

        EnableCameraCursorTarget(false);
        // Cursor targeting and bound checks are turned off so the camera stays fixed on the centre
        // of the background bounds during the fight.
        mapEngine.DisableCameraBoundCheck = true;

        mapEngine.ChangeBorderBoundsDirect(5.3f, 1.25f, 10.65f, 7f);
        mapEngine.SetTarget(mapEngine.backgroundBounds.bounds.center);

        if (scriptedCharacters.ContainsKey("torinese"))
            torinese = scriptedCharacters["torinese"];

        if (torinese == null)
            SpawnTorinese();

        if (torinese != null) {

            // Teleports the player three units below the boss when more than 8 units apart, as
            // after a checkpoint 2 resume that skipped the approach walk.
            if ((playerCharacter.transform.position - torinese.transform.position).magnitude > 8) {
                playerCharacter.transform.position = torinese.transform.position + Vector3.down * 3f;
            }

            UI_HealthBar bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("torinese", torinese);

            torinese.CharacterInput.RestoreFromScriptedMode();
            playerCharacter.CharacterInput.RestoreFromScriptedMode();

            // Awareness of 1 for the player's instance ID, together with Blind, makes the AI
            // target the player without relying on sight.
            torinese.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
            torinese.CharacterInput.Blind = true;

            if (FindSidekick() != null)
                torinese.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1f;

            // spawnCountTarget caps each wave at one reinforcement; spawnIndex carries over
            // between waves for round-robin.
            float spawnTimer = 0f;
            float spawnTimerTarget = BOSS_REINFORCEMENT_DEFAULT_TIME;
            int spawnCount = 0;
            int spawnCountTarget = 1;
            int spawnIndex = 0;

            // Either exit leaves the boss alive when OnBossHit flagged it invulnerable, which the
            // later steps rely on.
            while (torinese.Health.HitPoints > 0 && !torinese.Health.Invulnerable) {
                spawnTimer += Time.deltaTime;

                // Every 6 s, up to three spawners are tried round-robin and the first one with
                // nobody alive gets a reinforcement; spawnIndex starts at 0 but is incremented
                // before use, so the first wave tries bossReinforcement_2 first, then _3, then _1.
                if (spawnTimer >= spawnTimerTarget) {
                    spawnCount = 0;
                    for (int i = 0; i < 3 && spawnCount < spawnCountTarget; i++) {
                        spawnIndex = (spawnIndex + 1) % 3;

                        if (!scriptedObjects["bossReinforcement_" + (spawnIndex + 1)].GetComponent<CharacterSpawner>().SomeoneStillAlive) {
                            spawnCount += 1;

                            StartCoroutine(SpawnBossReinforcement(spawnIndex));
                        }
                    }

                    // Reset even when all three spawners still had someone alive and nothing
                    // spawned, so the next try is another 6 s away.
                    spawnTimer = 0f;
                }
                yield return null;
            }

            // Hides the boss bar, then switches every living reinforcement to scripted mode so
            // they stop fighting.
            bossBar.gameObject.SetActive(false);

            for (int i = 0; i < 3; i++) {
                foreach (GameCharacter c in scriptedObjects["bossReinforcement_" + (i + 1)].GetComponent<CharacterSpawner>().SpawnedCharacters) {
                    if (c != null && c.Health.HitPoints > 0) {
                        c.CharacterInput.SwitchToScriptedMode();
                    }

                }
            }
        }
    }

    #endregion

    #region falling

    /// <summary>
    /// Freezes the remaining characters, shows the falling line, drops a body prop from above the
    /// screen with accelerating speed, zooms in on the impact, walks the player to it while the
    /// boss heads to the exit, then zooms back out.
    /// </summary>
    private IEnumerator FallingBody() {

        // Repeats the freeze from BossFight's end for any living reinforcement in the three
        // spawners.
        for (int i = 0; i < 3; i++) {
            foreach (GameCharacter c in scriptedObjects["bossReinforcement_" + (i + 1)].GetComponent<CharacterSpawner>().SpawnedCharacters) {
                if (c != null && c.Health.HitPoints > 0) {
                    c.CharacterInput.SwitchToScriptedMode();
                }

            }
        }

        yield return new WaitForSeconds(0.6f);

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.Health.Invulnerable = true;

        // The boss is switched to scripted mode only while it still has hit points.
        if (torinese.Health.HitPoints > 0)
            torinese.CharacterInput.SwitchToScriptedMode();

        AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_CHARACTERS_DEATH, playerCharacter.transform.position, "Gender", 1f);

        //DIALOGUE - Falling dude
        bool wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() {left = false, portraitID = "boss04L", localizedTextID = "sceneScript_e1_l7_0_duomo-04" }
        }, () =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }


        // The body lands on the side away from the player: a player at x 6 gives x 3.5, a player
        // at x 5 gives x 7.4; it starts 2 units above the top of the background bounds.
        float xCoord = playerCharacter.transform.position.x > 5.5f ? 3.5f : 7.4f;
        // The Vector3 converts to Vector2, dropping z.
        Vector2 fallingBodySpawnPos = new Vector3(xCoord, mapEngine.backgroundBounds.bounds.max.y + 2f, 0f);

        yield return new WaitForSeconds(0.2f);

        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy, playerObject, playerObject.transform.position);
        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy_doubt, torinese.gameObject, torinese.transform.position);


        // Both the player and the boss turn toward the spawn point via Atan2 before the body
        // appears.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(fallingBodySpawnPos.y - playerObject.transform.position.y, fallingBodySpawnPos.x - playerObject.transform.position.x));
        torinese.CharacterInput.SetLookingDirection(Mathf.Atan2(fallingBodySpawnPos.y - torinese.transform.position.y, fallingBodySpawnPos.x - torinese.transform.position.x));

        yield return new WaitForSeconds(0.5f);


        //spawn stuff
        GameObject fallingBody = Instantiate<GameObject>(prop_fallingNPC, fallingBodySpawnPos, Quaternion.identity, mapEngine.objectsRoot.transform);
        fallingBody.GetComponent<MapObjectBehaviour>().heightOffset = 1f;

        Animator fallingBodyAnimator = fallingBody.GetComponent<Animator>();

        fallingBodyAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

        // The body falls 5 world units from where it was spawned.
        float impactPoint = fallingBody.transform.position.y - 5f;

        float fallingSpeed = 0.3f;

        // Speed starts at 0.3 and grows by 5.8 per second, so covering 5 units takes about 1.26 s
        // (0.3t + 2.9t² = 5), in frame-sized steps.
        while (fallingBody.transform.position.y > impactPoint) {
            fallingBody.transform.Translate(Vector2.down * Time.deltaTime * fallingSpeed);
            fallingSpeed += Time.deltaTime * 5.8f;

            yield return null;
        }

        

        AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_CHARACTERS_DEATH, fallingBody.transform.position, "Gender", 1f);
        mapEngine.ShakeCamera(4, 2f);

        SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, fallingBody, fallingBody.transform.position + new Vector3(0.1f, 0.25f, 0f), 0f);

        // Plays the one-shot landing animation and sets heightOffset back to 0 from the 1 used
        // during the fall.
        fallingBodyAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        fallingBodyAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        fallingBody.GetComponent<MapObjectBehaviour>().heightOffset = 0f;

        //camera
        EnableCameraCursorTarget(false);

        // Reads the size before and after the X4 zoom, then tweens between them; at 4.5 per second
        // the tween takes about 0.22 s while the camera follows the body.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X4);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        float progress = 0f;

        while (progress < 1f) {
            mapEngine.SetTarget((Vector2)fallingBody.transform.position + new Vector2(0f, 0f));
            progress += Time.deltaTime * 4.5f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            yield return null;
        }

        yield return new WaitForSeconds(0.7f);

        playerCharacter.CharacterInput.HolsterGun();

        //RE-ENTER
        Vector2 reenterPosition = playerCharacter.transform.position;

        // Only when both the foot and the transform are off camera is the player moved just past
        // the horizontal edge on their own side (right edge + 1 when the body is at 3.5, left edge
        // - 1 otherwise), at the bottom edge, top edge or camera centre height, depending on the
        // foot's height relative to the camera.
        if(!GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).Contains(playerCharacter.CharacterInput.FootPosition)) {
            if (!GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).Contains(playerCharacter.transform.position)) {
                reenterPosition = new Vector2(xCoord < 5.5f ? GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x + 1f : GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x - 1f,
                    playerCharacter.CharacterInput.FootPosition.y < mapEngine.MapCamera.transform.position.y - 1f ?  GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.y :
                    (playerCharacter.CharacterInput.FootPosition.y > mapEngine.MapCamera.transform.position.y + 1f ? GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.y : mapEngine.MapCamera.transform.position.y)
                    );
            }
        }

        playerCharacter.transform.position = reenterPosition;
        playerCharacter.CharacterInput.EnableFootCollision(false);

        wait = true;

        // Walks to just right of and below the body: 0.2 right when it landed at 3.5, 0.4 right
        // when at 7.4.
        GoTo(playerCharacter, (fallingBody.transform.position + new Vector3(xCoord < 5.5f ? 0.2f : 0.4f, -0.2f)), false, 6f, () =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }

        // The boss walks to 0.6 below the exit at the same time; its own flag is polled together
        // with the dialogue flag below.
        bool waitTorinese = true;

        torinese.CharacterInput.EnableFootCollision(false);
        GoTo(torinese, FindWarpZone("exitPoint").transform.position + Vector3.down * 0.6f, false, 5f, () =>
        {
            waitTorinese = false;
        });

        yield return new WaitForSeconds(0.2f);

        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2f);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);

        yield return new WaitForSeconds(0.6f);



        //DIALOGUE - Piero
        wait = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() {left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l7_0_duomo-05" }
        }, () =>
        {
            wait = false;
        });

        // Continues only after both the dialogue has closed and the boss has reached the exit.
        while (wait || waitTorinese)
        {
            yield return null;
        }

        // Sets X4 again, then tweens from the zoomed size back to the size saved before the impact
        // before switching to Native.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X4);

        progress = 0f;

        while (progress < 1f) {
            progress += Time.deltaTime * 4.5f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_to, cameraSize_from, progress));

            yield return null;
        }

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);

        mapEngine.SetTarget(mapEngine.backgroundBounds.bounds.center);

        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.EnableFootCollision(true);

        yield return null;
    }

    /// <summary>
    /// Spawns one reinforcement above the arena, lets it pass the top bound collider and walk down
    /// 1.25 units while invulnerable, then hands it to the AI unless the boss has already become
    /// invulnerable, which means the fight loop has ended.
    /// </summary>
    private IEnumerator SpawnBossReinforcement(int index) {

        GameCharacter c = SpawnSingleCharacter("bossReinforcement_" + (index + 1), "reinforcement", null);

        float startingY = c.transform.position.y;

        // Black with false then white with true; the inline comment marks this as a smooth
        // transition.
        c.CharacterInput.SetOvelayColor(Color.black, false); //smooth transition
        c.CharacterInput.SetOvelayColor(Color.white, true);
        c.CharacterInput.SwitchToScriptedMode();
        // Collision with the Bound_T collider is ignored so the character can walk in from above
        // it, and restored at the end.
        c.CharacterInput.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_T").GetComponent<Collider2D>(), true);
        c.Health.Invulnerable = true;

        // Keeps pushing the axis down each frame until the foot is 1.25 units below where the
        // character spawned.
        while (c.CharacterInput.FootPosition.y > startingY - 1.25f) {
            c.CharacterInput.currentAxis = Vector2.down;

            yield return null;
        }

        c.CharacterInput.currentAxis = Vector2.zero;
        c.Health.Invulnerable = false;

        yield return new WaitForSeconds(0.5f);

        if(!torinese.Health.Invulnerable)
            c.CharacterInput.RestoreFromScriptedMode();

        c.CharacterInput.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_T").GetComponent<Collider2D>(), false);
    }

    #endregion

    #region car

    /// <summary>
    /// Drives the car down from above the screen, parks it, opens the doors, places the player and
    /// the NPC beside it during the door animation, then plays their dialogue before giving control
    /// back.
    /// </summary>
    private IEnumerator CarArrival() {
        // The car starts 7.75 units right of the left bound and 2 above the top bound; the player
        // is placed 3 units above it while scripted.
        Vector3 carPosition = new Vector3(mapEngine.backgroundBounds.bounds.min.x + 7.75f, mapEngine.backgroundBounds.bounds.max.y + 2f, 0f);
        Animator carAnimator = Instantiate(prop_car17_DuomoArrival, carPosition, Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.transform.position = carPosition + Vector3.up * 3f;
        EnableCameraCursorTarget(false);

        //drive in and brake
        float carSpeed = 3.5f;

        // The car moves down at 3.5 and brakes at 3.5 per second over the last 2 of its 8 units;
        // from 3.5 that stops it after about 1.75 more units, so the loop usually ends on speed
        // reaching 0 near 7.75 units.
        while (carAnimator.transform.position.y > carPosition.y - 8f && carSpeed > 0f) {
            mapEngine.SetTarget(carAnimator.transform.position);
            carAnimator.transform.Translate(Vector2.down * Time.deltaTime * carSpeed);

            if (carAnimator.transform.position.y <= carPosition.y - 8f + 2f)
                carSpeed -= Time.deltaTime * 3.5f;

            yield return null;
        }

        yield return new WaitForSeconds(0.5f);

        // Both the child and its LightSource are checked, so a car prefab without a headlight is
        // skipped.
        if (carAnimator.transform.Find("Headlight") != null && carAnimator.transform.Find("Headlight").GetComponent<LightSource>() != null) {
            carAnimator.transform.Find("Headlight").GetComponent<LightSource>().Switch(false);
        }

        yield return new WaitForSeconds(0.6f);

        // The animator is disabled while parked, then re-enabled below with the one-shot trigger
        // set so the door animation plays.
        carAnimator.GetComponent<Animator>().enabled = false;

        ParticleSystem.EmissionModule smokeEmitter = carAnimator.transform.Find("ExhaustSmoke").GetComponent<ParticleSystem>().emission;
        smokeEmitter.enabled = false;

        yield return new WaitForSeconds(1f);

        //doors opening
        carAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        carAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        carAnimator.enabled = true;

        bool charactersPlaced = false;

        // Waits for the PermanentSprite state; at 87.5% of the door animation the player and the
        // NPC are placed 0.8 units right and left of the car, facing down (3PI/2), exactly once.
        while (carAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite) {
            if (!charactersPlaced) {
                if (carAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.875f) {
                    playerCharacter.transform.position = carAnimator.transform.position + new Vector3(0.8f, 0.1f, 0f);
                    playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 3f / 2f);

                    npc = SpawnSingleCharacter("npcSpawner", "npc", null);
                    npc.CharacterInput.SwitchToScriptedMode();
                    npc.CharacterInput.DrawGun(null, true);
                    npc.transform.position = carAnimator.transform.position + new Vector3(-0.8f, 0.1f, 0f);
                    npc.CharacterInput.SetLookingDirection(Mathf.PI * 3f / 2f);
                    npc.Health.Invulnerable = true;

                    // The list may be null, so it is created first; the NPC's coarse collider is
                    // then added so the player's shots pass through it.
                    if (playerCharacter.CharacterInput.IgnoredCollidersWhenFiring == null)
                        playerCharacter.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();

                    playerCharacter.CharacterInput.IgnoredCollidersWhenFiring.Add(npc.CharacterInput.coarseCollider);

                    charactersPlaced = true;
                }
            }

            yield return null;
        }

        yield return new WaitForSeconds(0.5f);

        // Player on the right faces left (PI) and the NPC on the left faces right (0), so they
        // face each other for the dialogue.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI);
        npc.CharacterInput.SetLookingDirection(0f);

        //DIALOGUE - Piero
        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() {left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l7_0_duomo-00" },
            new MotionComicRPGConvo.RPGCOnvoData() {left = false, portraitID = "boss04L", localizedTextID = "sceneScript_e1_l7_0_duomo-01" }
        }, () => {
            waitConvo = false;
        });

        while (waitConvo)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget(true);

        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowCornerText(ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l7_0_duomo"), 3f);
    }

    /// <summary>
    /// Used on checkpoint resume: places the car at the full 8-unit drive distance, already parked
    /// with the headlight, animator and smoke off, and gives control back without the arrival.
    /// </summary>
    private void CarSetup() {
        Vector3 carPosition = new Vector3(mapEngine.backgroundBounds.bounds.min.x + 7.75f, mapEngine.backgroundBounds.bounds.max.y + 2f - 8f, 0f);
        Animator carAnimator = Instantiate(prop_car17_DuomoArrival, carPosition, Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        if (carAnimator.transform.Find("Headlight") != null && carAnimator.transform.Find("Headlight").GetComponent<LightSource>() != null) {
            carAnimator.transform.Find("Headlight").GetComponent<LightSource>().Switch(false);
        }

        carAnimator.GetComponent<Animator>().enabled = false;

        ParticleSystem.EmissionModule smokeEmitter = carAnimator.transform.Find("ExhaustSmoke").GetComponent<ParticleSystem>().emission;
        smokeEmitter.enabled = false;

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget(true);
    }


    /// <summary>
    /// Needs npc set by CarArrival, which Start always runs first; walks the NPC 1 unit up, then 3
    /// right and 2 up facing PI/4, then sends it off screen upward with foot collision off.
    /// </summary>
    private IEnumerator NpcLeave() {
        npc.CharacterInput.SwitchToScriptedMode();
        npc.CharacterInput.EnableFootCollision(false);

        Vector2 startPos = npc.CharacterInput.FootPosition;
        bool wait = true;

        //set npc in leave position
        npc.CharacterInput.SetLookingDirection(Mathf.PI / 2f);

        GoTo(npc, startPos + Vector2.up * 1f, false, 4f, () =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }

        startPos = npc.CharacterInput.FootPosition;
        wait = true;

        //set npc in leave position
        npc.CharacterInput.SetLookingDirection(Mathf.PI / 4f);

        GoTo(npc, startPos + new Vector2(3f, 2f), false, 4f, () =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }

        //set npc in leave position
        npc.CharacterInput.SetLookingDirection(Mathf.PI / 2f);

        GoOutOfScreen(npc.CharacterInput, Vector2.up, true, true);
    }

    #endregion
}
