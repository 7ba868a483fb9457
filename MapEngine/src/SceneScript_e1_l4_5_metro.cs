/*
 * Scripts a train level as one linear sequence: an optional intro talk, three wagon fights, a
 * two-part boss fight, walking into the cabin, a closing motion comic, and then loading the next
 * level. Start drives the sequence and skips the intro or the wagon fights depending on the
 * checkpoint the level was loaded from. The steps share state through the fields: blockingPoints
 * gives the x borders of each section, metroAnimatedElements holds the animators that fake train
 * motion, and dummyCharacters holds invisible characters that stand in for shootable targets.
 * Several steps start side coroutines for boss behaviour, reinforcements and UI movement, which
 * run alongside the main sequence.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Scenic script for the fifth scene of episode 1.
/// </summary>
public class SceneScript_e1_l4_5_metro : SceneScript
{

    /// <summary>
    /// Each boss alternates between these two phases. Every entry of bossPhases starts as Hiding
    /// because Hiding is the enum's default value.
    /// </summary>
    private enum BossPhase
    {
        Hiding,
        Firing
    }
    /// <summary>
    /// Base health for a boss before the sidekick and difficulty scaling in BossFight. BossFight
    /// applies this value to both bosses.
    /// </summary>
    private const int BOSS_L_HITPOINTS = 60;
    private const int BOSS_R_HITPOINTS = 60;
    /// <summary>
    /// The boss arrays are indexed by boss index. Index 0 is the boss on the right, held in
    /// dummyCharacters[0], and index 1 is the boss on the left, held in dummyCharacters[1]. This
    /// array holds the seconds between shots while a boss is firing.
    /// </summary>
    private readonly float[] BOSS_FIRE_INTERVAL = new[] { .15f, .1f };
    /// <summary>
    /// Seconds a boss keeps shooting before it goes back into hiding.
    /// </summary>
    private readonly float[] BOSS_FIRING_TIME = new[] { 2f, 2f };
    /// <summary>
    /// Seconds a boss stays hidden before it rises again. Hiding is cut to half of this once the
    /// other boss is dead.
    /// </summary>
    private readonly float[] BOSS_HIDING_TIME = new[] { 4f, 3f };
    /// <summary>
    /// Seconds a risen boss stays exposed before it starts shooting. The first rise skips this
    /// wait, and the value is halved once the other boss is dead.
    /// </summary>
    private readonly float[] BOSS_VULNERABILITY_WINDOW = new[] { 1.2f, 1.75f };
    /// <summary>
    /// Seconds the hide animation stays frozen after a firing round. During that time the boss is
    /// not yet invulnerable, so it can still be hit.
    /// </summary>
    private readonly float[] BOSS_VULNERABILITY_WINDOW_AFTERSHOOT = new[] { 1.5f, 1f };

    /// <summary>
    /// X coordinates of the section borders. Entry i is the right edge of wagon i (the door
    /// position), and the last two entries bound the boss area, from 9.24 to 18. Many positions
    /// below are offsets from these two entries.
    /// </summary>
    private float[] blockingPoints = new[] { -9.45f, 0f, 9.24f, 18f };
    /// <summary>
    /// Seconds between train stops for each wagon. The last entry is the wave interval used by
    /// BossReinforcementSpawn.
    /// </summary>
    private float[] wagonSpawnsInterval = new[] { 5f, 5f, 5f, 10f };
    /// <summary>
    /// Base health of the door that closes each wagon, scaled in WagonFight. Start only fights
    /// wagons 0 to 2.
    /// </summary>
    private int[] wagonDoorHitPoints = new[] { 40, 50, 70, 0 };

    /// <summary>
    /// Spawners kept by InitialSetup. Train stops and boss reinforcement waves draw from them,
    /// selected by x position.
    /// </summary>
    private List<CharacterSpawner> stopEnemiesSpawners = new List<CharacterSpawner>();
    /// <summary>
    /// Enemies placed in the scene at load. They are frozen in scripted mode until the player's
    /// bounds reach them.
    /// </summary>
    private List<CharacterInput> initialEnemies = new List<CharacterInput>();
    /// <summary>
    /// Animators on the poles, the windows, the track crossing and the last plank. Their playback
    /// speed is raised and lowered together to make the train look like it is accelerating or
    /// braking.
    /// </summary>
    private List<Animator> metroAnimatedElements = new List<Animator>();

    /// <summary>
    /// The door object of the wagon currently being fought. It is null if scriptedObjects has no
    /// door for that index.
    /// </summary>
    private GameObject doorObject;
    /// <summary>
    /// Invisible GameCharacters that take bullets for scenery. Slot 0 is the wagon door during
    /// WagonFight and later the right boss. Slot 1 is the left boss.
    /// </summary>
    private GameCharacter[] dummyCharacters = new GameCharacter[2];

    private BossPhase[] bossPhases = new BossPhase[2];
    UI_HealthBar bossBar_door;
    UI_HealthBar bossBar_driver;
    UI_HealthBar bossBar_bossLeft;

    public GameObject prop_metroBoss_L;
    public GameObject prop_metroBoss_R;
    public GameObject prop_metroPlank;
    public AnimatorOverrideController noPlankIntersectionAnimation;
    public MotionComic.MotionComicData metroChangeMotionComic;
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    /// <summary>
    /// Each step is awaited in turn, so a step begins only after the previous one has finished. The
    /// checkpoint index decides the entry point: 0 plays everything, 1 skips the intro, and 2 or
    /// more also skips the wagon fights and starts at the boss.
    /// </summary>
    private IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);

        if (FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 1)
        {
            // IntroConvo saves checkpoint 1 when it ends, so a reload after the intro comes back
            // with index 1.
            yield return IntroConvo();
        }

        if (FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 2)
        {
            // The three wagon fights run in order. Each one moves the bounds past its own door and
            // waits for the camera to enter the next wagon before returning.
            yield return WagonFight(0);
            yield return WagonFight(1);
            yield return WagonFight(2);
        }
        else
        {
            // When the wagon fights are skipped, the third door is opened directly. Its animator
            // is enabled, its break one-shot is played, and its walk and solid areas are turned
            // off, so the way into the boss area is open.
            scriptedObjects["metroDoor3"].GetComponent<Animator>().enabled = true;

            scriptedObjects["metroDoor3"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            scriptedObjects["metroDoor3"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

            scriptedObjects["metroDoor3"].GetComponent<MapObject>().footArea.enabled = false;
            scriptedObjects["metroDoor3"].GetComponent<MapObject>().solidArea.enabled = false;
        }

        // BossFight returns once both bosses are at zero health. The left boss's detach sequence
        // may still be running as a separate coroutine.
        yield return BossFight();


        yield return CabinEntry();
        yield return FinalMotionComic();

        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor);
    }


    private void DoorHitFeedback()
    {
        if (dummyCharacters[0].Health.HitPoints <= 0 && doorObject != null)
        {
            if (doorObject != null && !doorObject.GetComponent<Animator>().enabled)
            {
                doorObject.GetComponent<Animator>().enabled = true;

                doorObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                doorObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

                // Turning off the foot area lets characters walk through where the door stood.
                doorObject.GetComponent<MapObject>().footArea.enabled = false;

                // The door is a GameCharacter, so its death spawns a blood puddle owned by it.
                // That puddle is removed here and replaced by glass particles and a flash.
                var bloodFX = SpriteFX.GetPool(SpriteFX.FXType.FloorEffect_BloodPuddle).GetObjectByOwner(dummyCharacters[0].gameObject);

                if (bloodFX != null)
                {
                    bloodFX.DestroyPooled();
                }

                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, dummyCharacters[0].gameObject, dummyCharacters[0].transform.position + new Vector3(.2f, -.1f, -.2f), .5f);
                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, dummyCharacters[0].gameObject, dummyCharacters[0].transform.position + new Vector3(-.2f, -.1f, -.2f), .5f);

                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, dummyCharacters[0].gameObject, dummyCharacters[0].transform.position + new Vector3(.2f, -.15f, -.2f), .5f);
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK, dummyCharacters[0].transform.position);
            }
        }

        // Every hit, lethal or not, replaces the blood spray that the character hit code produced
        // with a bullet spark and a ricochet sound. This makes the door read as a hard surface.
        var hitFX = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacters[0].gameObject);

        if (hitFX != null)
        {
            hitFX.DestroyPooled();
            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacters[0].gameObject, hitFX.transform.position, 2f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, hitFX.transform.position);
        }
    }

    /// <summary>
    /// Hit feedback for the left boss. While it is invulnerable (hidden), hits show as sparks and
    /// ricochets instead of blood. When it is exposed, a killing hit removes the blood puddle, and
    /// any other hit plays a body-hit sound.
    /// </summary>
    private void BossLeftHitFeedback()
    {

        if (dummyCharacters[1].Health.Invulnerable)
        {
            var hitFX = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacters[1].gameObject);

            if (hitFX != null)
            {
                hitFX.DestroyPooled();
                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacters[1].gameObject, hitFX.transform.position, 2f);
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, hitFX.transform.position);
            }
        }
        else
        {
            if (dummyCharacters[1].Health.HitPoints <= 0)
            {
                var bloodFX = SpriteFX.GetPool(SpriteFX.FXType.FloorEffect_BloodPuddle).GetObjectByOwner(dummyCharacters[1].gameObject);

                if (bloodFX != null)
                {
                    bloodFX.DestroyPooled();
                }
            }
            else
            {
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, dummyCharacters[1].transform.position);
            }
        }
    }

    /// <summary>
    /// Hit feedback for the right boss, with the same rules as the left boss. The one difference is
    /// that on death its blood puddle is kept and moved down 0.25 units instead of being removed.
    /// </summary>
    private void BossDriverHitFeedback()
    {

        if (dummyCharacters[0].Health.Invulnerable)
        {
            var hitFX = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacters[0].gameObject);

            if (hitFX != null)
            {
                hitFX.DestroyPooled();
                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacters[0].gameObject, hitFX.transform.position, 2f);
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, hitFX.transform.position);
            }
        }
        else
        {
            if (dummyCharacters[0].Health.HitPoints <= 0)
            {
                var bloodFX = SpriteFX.GetPool(SpriteFX.FXType.FloorEffect_BloodPuddle).GetObjectByOwner(dummyCharacters[0].gameObject);

                if (bloodFX != null)
                { 
                    bloodFX.transform.Translate(Vector3.down * .25f);
                }
            }
            else
            {
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, dummyCharacters[0].transform.position);
            }
        }
    }
    /// <summary>
    /// Left empty, so no cleanup runs here when the map is left.
    /// </summary>
    protected override void OnMapLeave()
    {

    }

    /// <summary>
    /// Bullet handler for movable covers. A hit from the left pushes the cover 0.03 units right,
    /// and a hit from the right pushes it 0.03 units left. The cover only moves while it is at or
    /// below x=15 for pushes to the right, or at or above x=12.5 for pushes to the left, so it
    /// stays roughly within 12.5 to 15.03.
    /// </summary>
    private void OnMovableCoverHit(GameObject o, Vector2 hitPoint)
    {
        if (hitPoint.x < o.transform.position.x)
        {
            if (o.transform.position.x <= 15f)
            {
                o.transform.Translate(Vector3.right * .03f);
                // The activation area's center is shifted by the same 0.03, so the cover area
                // still lines up with the moved sprite. Its z is reset to 0.
                o.GetComponent<CoverObject>().activationArea.center = new Vector3(o.GetComponent<CoverObject>().activationArea.center.x + .03f, o.GetComponent<CoverObject>().activationArea.center.y, 0f);
            }

        }
        else
            if (hitPoint.x > o.transform.position.x)
        {
            if (o.transform.position.x >= 12.5f)
            {
                o.transform.Translate(Vector3.left * .03f);
                o.GetComponent<CoverObject>().activationArea.center = new Vector3(o.GetComponent<CoverObject>().activationArea.center.x - .03f, o.GetComponent<CoverObject>().activationArea.center.y, 0f);
            }
        }
    }
    /// <summary>
    /// Prepares the scene before Start continues. It collects spawners, train animators and
    /// preplaced enemies, hooks the cover handler, and hides the two masks that only
    /// WagonDetachAnimation uses.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        // The return value is not used. Later steps read these names through scriptedObjects.
        FindObjectsByName("metroDoor1", "metroDoor2", "metroDoor3", "mask_black", "mask_roof", "lastPlank");

        GameObject[] enemyObjs = FindObjectsByName("stopEnemy", "stopEnemySpawner");

        foreach (var enemyObj in enemyObjs)
        {
            var spawner = enemyObj.GetComponent<CharacterSpawner>();
            if (spawner != null)
            {
                // Spawners with a minimum difficulty of 0 are always used. The others are used
                // only at Medium difficulty or above.
                if (spawner.minimumDifficulty == 0 || GameSettings.DIFFICULTY >= GameSettings.DifficultyLevel.Medium)
                {
                    stopEnemiesSpawners.Add(spawner);
                    spawner.alreadyAwareOfPlayer = true;
                    spawner.gunAlreadyDrawn = true;

                    // The spawner's x chooses its entry routine. For example, a spawner at x=5 is
                    // left of 9.24, so its spawns climb in from below. A spawner at x=12 is in the
                    // boss area, so its spawns are moved to the left and walk in from the side.
                    if (spawner.transform.position.x < blockingPoints[blockingPoints.Length - 2])
                    {
                        spawner.OnSpawn += (c) => { StartCoroutine(HandleStopEnemyEntry(c)); };
                    }
                    else
                    {
                        spawner.OnSpawn += (c) => { StartCoroutine(HandleStopEnemyEntry_Boss(c)); };
                    }
                }
            }
        }

        // Only direct children of objectsRoot are scanned. WagonFight reads the first element's
        // speed as the train's starting speed, so the list must not end up empty.
        foreach (Transform t in mapEngine.objectsRoot.transform)
        {
            if (t.GetComponent<Animator>() != null)
            {
                if (t.name == "object_metroPole01" || t.name == "object_metroPole02" || t.name == "object_metrotrainintersection01" || t.name == "object_animatedMetroWindow" || t.name == "lastPlank")
                {
                    metroAnimatedElements.Add(t.GetComponent<Animator>());
                }
            }
        }

        foreach (var enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            if (enemy.GetComponent<CharacterInput>() != null)
            {
                initialEnemies.Add(enemy.GetComponent<CharacterInput>());
                // Preplaced enemies are frozen here. WagonFight and BossFight release them only
                // once they are inside the current right bound.
                enemy.GetComponent<CharacterInput>().SwitchToScriptedMode();
            }
        }

        // Every movable cover found gets the push handler. Objects without a CoverObject are
        // skipped.
        GameObject[] movableCovers = FindObjectsByName("movableCover", "movableCover");
        for (int i = 0; i < movableCovers.Length; i++)
        {
            CoverObject cover = movableCovers[i].GetComponent<CoverObject>();
            if (cover != null)
            {
                cover.OnBulletHit += OnMovableCoverHit;
            }
        }

        scriptedObjects["mask_black"].gameObject.SetActive(false);
        scriptedObjects["mask_roof"].gameObject.SetActive(false);

        // Waits one frame before the base class's flow continues.
        yield return null;
    }
    /// <summary>
    /// Shows the boss in the far wagon, pans the camera there for a line from the boss, then
    /// returns control to the player with a second line. It ends by saving checkpoint 1.
    /// </summary>
    private IEnumerator IntroConvo()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        EnableCameraCursorTarget(false, false);
        // The prop stands 0.86 units left of the last blocking point, at x=17.14, which is the
        // same x used later for the right boss dummy.
        Vector3 propPosition = new Vector3(blockingPoints[blockingPoints.Length - 1] - .86f, -.05f, 0f);

        Animator animator_boss_R = Instantiate(prop_metroBoss_R, propPosition, Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        animator_boss_R.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        animator_boss_R.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

        animator_boss_R.enabled = true;

        yield return new WaitForSeconds(.5f);

        bool wait = true;

        // The camera pans to x=18. The callback clears wait, and the loop below yields each frame
        // until the pan has finished.
        MoveCamera(new Vector2(blockingPoints[blockingPoints.Length - 1], mapEngine.MapCamera.transform.position.y), 2f, () => { wait = false; }, 5f, false);

        while (wait)
        {
            yield return null;
        }

        wait = true;

        // Each conversation is shown with a callback that clears wait, and the following loop
        // blocks until the conversation is dismissed.
        motionComic.rpgConvoRoot.Show(new[] {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "boss04R",
                localizedTextID = "sceneScript_e1_l4_5_metro-01",
            }
        }, () => { wait = false; });

        while (wait)
        {
            yield return null;
        }

        animator_boss_R.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        animator_boss_R.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        yield return new WaitForSeconds(.5f);

        // The map engine's lerp speed is cut to a quarter for 3 seconds. With the cursor target
        // back on, this makes the camera drift slowly back toward the player, and the original
        // speed is then restored.
        float originalLerpSpeed = mapEngine.LerpSpeed;
        mapEngine.LerpSpeed = originalLerpSpeed * .25f;

        // Aims one unit to the right of the player, toward the wagons.
        playerCharacter.CharacterInput.SetAimTarget(new Vector2(playerCharacter.transform.position.x + 1f, playerCharacter.transform.position.y));
        EnableCameraCursorTarget();

        yield return new WaitForSeconds(3f);

        mapEngine.LerpSpeed = originalLerpSpeed;

        wait = true;

        motionComic.rpgConvoRoot.Show(new[] {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l4_5_metro-00",
            }
        }, () => { wait = false; });

        while (wait)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        // The gun is drawn only if it is not already out, so this call does not run twice.
        if (!playerCharacter.CharacterInput.GunDrawn)
        {
            playerCharacter.CharacterInput.DrawGun();
        }

        animator_boss_R.gameObject.SetActive(false);

        // The checkpoint is saved at the player's current position. This is the position a later
        // load at index 1 restarts from.
        FootSceneInitializer.SaveCheckpoint(playerCharacter.transform.position, 1);
    }
    private IEnumerator WagonFight(int wagonIndex)
    {
        // Left bound: for wagon 0 it is the image's left edge. Otherwise it is the smaller of the
        // previous door's x and this door's x minus the camera width, but never less than the
        // image's left edge. Right bound: the door's x. For example, for wagon 1 with a 6 unit
        // wide camera, the left bound is min(-9.45, 0-6) = -9.45 and the right bound is 0.
        mapEngine.ChangeBorderBoundsBySides(
            Mathf.Max(mapEngine.backgroundImage.bounds.min.x, wagonIndex > 0 ? Mathf.Min(blockingPoints[wagonIndex - 1], blockingPoints[wagonIndex] - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x) : mapEngine.backgroundImage.bounds.min.x),
            Mathf.Min(mapEngine.backgroundImage.bounds.max.x, blockingPoints[wagonIndex]),
            mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);

        // Enemies still left of the new left bound ignore the Bound_L collider, so they can walk
        // into the wagon from behind instead of being stuck outside.
        foreach (var enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            if (enemy.GetComponent<CharacterInput>() != null)
            {
                if (enemy.transform.position.x < mapEngine.backgroundBounds.bounds.min.x)
                {
                    enemy.GetComponent<CharacterInput>().IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>(), true);
                }
            }
        }

        foreach (var enemy in initialEnemies)
        {

            // Releases the preplaced enemies that are now inside the right bound. Those further
            // right stay frozen for a later wagon.
            if (enemy.transform.position.x < mapEngine.backgroundBounds.bounds.max.x)
            {
                enemy.RestoreFromScriptedMode();
            }
        }

        float elapsed = 0f;
        var spawnTimer = 0f;
        var doorDestroyed = false;
        // The door name is 1-based, so wagon index 0 uses "metroDoor1".
        doorObject = (scriptedObjects.ContainsKey("metroDoor" + (wagonIndex + 1)) ? scriptedObjects["metroDoor" + (wagonIndex + 1)] : null);
        dummyCharacters[0] = new GameObject("wagonDoorCharacter").AddComponent<GameCharacter>();

        GameObject doorCollider = new GameObject("doorCollider");
        doorCollider.transform.SetParent(dummyCharacters[0].transform);

        dummyCharacters[0].CharacterInput.enabled = false;
        // Health multiplier: 2 with a sidekick, otherwise 1, then multiplied by the difficulty
        // factor and clamped to the range 1 to 2.5. For example, the third door (70) with a
        // sidekick and a factor of 1.5 gives 2*1.5=3, which is clamped to 2.5, for 175 health.
        float hitPointsMultiplier = FindSidekick() == null ? 1 : 2;
        hitPointsMultiplier = Mathf.Clamp((hitPointsMultiplier * GameSettings.GetDifficultyFactor()), 1.0f, 2.5f);

        dummyCharacters[0].LoadData(new CharacterData()
        {
            hitPoints = (int)(wagonDoorHitPoints[wagonIndex] * hitPointsMultiplier),
            invulnerabilityWindow = 0f,
        });

        dummyCharacters[0].transform.position = new Vector3(blockingPoints[wagonIndex], 0f, 0f);

        dummyCharacters[0].CharacterInput.coarseCollider = doorCollider.gameObject.AddComponent<BoxCollider2D>();

        dummyCharacters[0].CharacterInput.coarseCollider.offset = Vector2.zero;
        dummyCharacters[0].CharacterInput.coarseCollider.size = new Vector2(1f, 2f);

        if (doorObject != null)
        {
            dummyCharacters[0].renderer_top = doorObject.GetComponent<SpriteRenderer>();

            dummyCharacters[0].CharacterInput.coarseCollider.size = ((BoxCollider2D)doorObject.GetComponent<MapObject>().solidArea).size;
            dummyCharacters[0].CharacterInput.coarseCollider.offset = ((BoxCollider2D)doorObject.GetComponent<MapObject>().solidArea).offset;

            doorObject.GetComponent<MapObject>().solidArea.enabled = false;

            dummyCharacters[0].transform.position = doorObject.transform.position;
            doorObject.GetComponent<MapObject>().footArea.isTrigger = false;
        }

        // The collider sits on the solid objects layer with the wall tag, so the door behaves both
        // as a wall and as a hit target.
        doorCollider.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
        dummyCharacters[0].CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
        doorCollider.gameObject.tag = Globals.TagDictionary.WALL;

        SingletonMonoBehaviour<GameUI>.instance.GetSmallHealtBar(GameUI.SmallHealthBarType.RightArrow, dummyCharacters[0], new Vector2(-0.55f, .1f));

        dummyCharacters[0].OnPlayerHit += DoorHitFeedback;

        // Enemies with melee weapons ignore the door collider when they attack. The same rule is
        // applied in HandleStopEnemyEntry to enemies that arrive later.
        foreach (var enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            var charCtrl = enemy.GetComponent<CharacterInput>();

            if (charCtrl != null)
            {
                if (charCtrl.WeaponData != null)
                {
                    if (charCtrl.WeaponData.bulletType == BulletManager.BulletType.Melee || charCtrl.WeaponData.bulletType == BulletManager.BulletType.MeleeInstantKill)
                    {
                        if (charCtrl.IgnoredCollidersWhenFiring == null)
                        {
                            charCtrl.IgnoredCollidersWhenFiring = new List<Collider2D>();
                        }

                        charCtrl.IgnoredCollidersWhenFiring.Add(dummyCharacters[0].CharacterInput.coarseCollider);
                    }
                }
            }
        }
        // Speeds the train up from the current animator speed at 0.15 per second, so a start from
        // 0 takes about 6.7 seconds.
        float metroSpeed = metroAnimatedElements[0].speed;

        while (metroSpeed < 1f)
        {
            metroSpeed += Time.deltaTime * .15f;

            for (int e = 0; e < metroAnimatedElements.Count; e++)
            {
                // The track crossing runs at the full ramp speed. If it is resting on its static
                // sprite, it is switched back into its moving animation. Once speed reaches 1, its
                // loop selector is set to 1.
                if (metroAnimatedElements[e].name == "object_metrotrainintersection01")
                {
                    metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);

                    if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                    {
                        metroAnimatedElements[e].SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                        metroAnimatedElements[e].SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                    }

                    if (metroSpeed >= 1f)
                    {
                        metroAnimatedElements[e].SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
                    }
                }
                else
                {
                    // The other animators run at half the ramp until it reaches 0.75 and then
                    // follow it. For example, at a ramp of 0.6 they run at 0.3, and at 0.8 they
                    // run at 0.8.
                    if (metroSpeed < .75f)
                    {
                        metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed * .5f);
                    }
                    else
                    {
                        metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);
                    }
                }
            }

            yield return null;
        }

        var intervalMultiplier = 1f;

        // elapsed only counts up. spawnTimer triggers a train stop once it reaches the wagon's
        // interval.
        while (!doorDestroyed)
        {
            elapsed += Time.deltaTime;
            spawnTimer += Time.deltaTime;

            if (spawnTimer >= wagonSpawnsInterval[wagonIndex] * intervalMultiplier)
            {
                // From the first stop onward, the third wagon waits 1.5 times as long between
                // stops, which is 7.5 seconds.
                if (wagonIndex == 2)
                {
                    intervalMultiplier = 1.5f;
                }

                metroSpeed = 1f;

                // Braking at 0.35 per second takes about 2.9 seconds from full speed. If the door
                // breaks while the speed is still above 0.5, braking stops at once. At or below
                // 0.5, braking continues to zero.
                while (metroSpeed > 0f && (doorDestroyed == false || metroSpeed <= .5f))
                {
                    metroSpeed -= Time.deltaTime * .35f;

                    for (int e = 0; e < metroAnimatedElements.Count; e++)
                    {
                        metroAnimatedElements[e].speed = Mathf.Max(0f, metroSpeed);

                        if (metroAnimatedElements[e].name == "object_metrotrainintersection01")
                        {
                            // As the crossing slows, it is sent from its loop to its one-shot
                            // stopped state.
                            if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.Loop1)
                            {
                                metroAnimatedElements[e].SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                                metroAnimatedElements[e].SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                            }
                        }
                    }

                    if (dummyCharacters[0].Health.HitPoints <= 0)
                    {
                        doorDestroyed = true;
                    }

                    yield return null;
                }

                float stopWait = 0f;

                // The train stands still for up to 2 seconds, or less if the door breaks.
                while (stopWait < 2f && !doorDestroyed)
                {
                    stopWait += Time.deltaTime;

                    if (dummyCharacters[0].Health.HitPoints <= 0)
                    {
                        doorDestroyed = true;
                    }

                    for (int e = 0; e < metroAnimatedElements.Count; e++)
                    {
                        if (metroAnimatedElements[e].name.StartsWith("object_metroPole"))
                        {
                            // Only the fractional part of normalizedTime is checked. A pole creeps
                            // at speed 0.1 until its cycle wraps into the first 15 percent, then
                            // stops there, so the poles come to rest near the start of their
                            // cycle.
                            if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).normalizedTime - (int)metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).normalizedTime > .15f)
                            {
                                metroAnimatedElements[e].speed = .1f;
                            }
                            else
                            {
                                metroAnimatedElements[e].speed = 0f;
                            }
                        }
                    }

                    yield return null;
                }

                // Each kept spawner inside the current horizontal bounds spawns one enemy at every
                // stop. Bodies are cleared when those enemies die.
                foreach (var spawner in stopEnemiesSpawners)
                {
                    if (spawner.transform.position.x >= mapEngine.backgroundBounds.bounds.min.x)
                    {
                        if (spawner.transform.position.x <= mapEngine.backgroundBounds.bounds.max.x)
                        {
                            var chara = spawner.SpawnSingle();

                            chara.OnDeath += (c) => { StartCoroutine(chara.CharacterInput.ClearBody()); };
                        }
                    }
                }

                // Braking can overshoot below zero, so the speed is clamped before accelerating
                // again.
                metroSpeed = Mathf.Max(0f, metroSpeed);

                while (metroSpeed < 1f && !doorDestroyed)
                {
                    metroSpeed += Time.deltaTime * .15f;

                    for (int e = 0; e < metroAnimatedElements.Count; e++)
                    {
                        if (metroAnimatedElements[e].name == "object_metrotrainintersection01")
                        {
                            metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);
                            
                            if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                            {
                                metroAnimatedElements[e].SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                                metroAnimatedElements[e].SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                            }
                            
                            if (metroSpeed >= 1f)
                            {
                                metroAnimatedElements[e].SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
                            }
                        }
                        else
                        {
                            if (metroSpeed < .75f)
                            {
                                metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed * .5f);
                            }
                            else
                            {
                                metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);
                            }
                        }
                    }

                    if (dummyCharacters[0].Health.HitPoints <= 0)
                    {
                        doorDestroyed = true;
                    }

                    yield return null;
                }

                // The timer counts again only after the full stop cycle. Time spent braking,
                // standing and accelerating is not counted toward the next stop.
                spawnTimer = 0f;
            }

            // This final check also covers a door destroyed between stops. If DoorHitFeedback has
            // not already enabled the door's animator, the break one-shot plays here.
            if (dummyCharacters[0].Health.HitPoints <= 0)
            {
                doorDestroyed = true;

                if (doorObject != null && !doorObject.GetComponent<Animator>().enabled)
                {
                    doorObject.GetComponent<Animator>().enabled = true;

                    doorObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                    doorObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

                    doorObject.GetComponent<MapObject>().footArea.enabled = false;
                }
            }

            yield return null;
        }

        dummyCharacters[0].OnPlayerHit -= DoorHitFeedback;

        GameObject.Destroy(dummyCharacters[0].gameObject);

        // The right bound moves to the larger of this door's x plus the camera width plus 0.1 and
        // the next door's x, but never past the image's right edge. For example, for wagon 0 with
        // a 6 unit camera, max(-9.45+6.1, 0) = 0.
        mapEngine.ChangeBorderBoundsBySides(
            Mathf.Max(mapEngine.backgroundImage.bounds.min.x, mapEngine.backgroundBounds.bounds.min.x),
            Mathf.Min(mapEngine.backgroundImage.bounds.max.x, wagonIndex < blockingPoints.Length - 1 ? Mathf.Max(blockingPoints[wagonIndex] + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x + .1f, blockingPoints[wagonIndex + 1]) : mapEngine.backgroundImage.bounds.max.x),
            mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);

        foreach (var enemy in initialEnemies)
        {
            if (enemy.transform.position.x < mapEngine.backgroundBounds.bounds.max.x)
            {
                enemy.RestoreFromScriptedMode();
            }
        }

        // For the indices 0 to 2 that Start passes, wagonIndex+1 stays inside blockingPoints.
        if (wagonIndex < 3)
        {
            // Blocks until the camera's left edge reaches the smaller of this door's x and the
            // next door's x minus the camera width. The train keeps accelerating while the player
            // moves on, which also finishes a ramp that a broken door interrupted.
            while (GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x < Mathf.Min(blockingPoints[wagonIndex], blockingPoints[wagonIndex + 1] - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x))
            {
                if (metroSpeed < 1f)
                {
                    metroSpeed += Time.deltaTime * .15f;

                    for (int e = 0; e < metroAnimatedElements.Count; e++)
                    {
                        if (metroAnimatedElements[e].name == "object_metrotrainintersection01")
                        {
                            metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);

                            if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                            {
                                metroAnimatedElements[e].SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                                metroAnimatedElements[e].SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                            }

                            if (metroSpeed >= 1f)
                            {
                                metroAnimatedElements[e].SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
                            }
                        }
                        else
                        {
                            if (metroSpeed < .75f)
                            {
                                metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed * .5f);
                            }
                            else
                            {
                                metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);
                            }
                        }
                    }
                }

                yield return null;
            }
        }
    }
    private IEnumerator BossFight()
    {
        if (playerCharacter.transform.position.x < blockingPoints[blockingPoints.Length - 2])
        {
            // A player still left of 9.24 is moved to x=9.84 so they start inside the boss
            // section.
            playerCharacter.transform.position = new Vector3(blockingPoints[blockingPoints.Length - 2] + .6f, 0f, 0f);
        }

        // The right bound is 18. The left bound is 18.25 minus the camera width, so the view fits
        // the section with 0.25 units to spare.
        mapEngine.ChangeBorderBoundsBySides((blockingPoints[blockingPoints.Length - 1] + .25f) - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x, blockingPoints[blockingPoints.Length - 1], mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);

        bool wait = true;

        MoveCamera(mapEngine.backgroundBounds.bounds.center, 1f, () => { wait = false; }, 4f, true);

        while (wait)
        {
            yield return null;
        }

        // The fight begins only when the player reaches x=13.9.
        while (playerCharacter.transform.position.x < 13.9f)
        {
            yield return null;
        }

        // This is read before checkpoint 2 is saved, so it reflects the checkpoint the level was
        // loaded from. The introduction below only plays when that index is below 2.
        var firstTry = FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 2;

        FootSceneInitializer.SaveCheckpoint(new Vector3(blockingPoints[blockingPoints.Length - 2] + 2f, 0f), 2);

        EnableCameraCursorTarget(false, false);

        // Sets the zoom to X2 only to read the target orthographic size. The loop below then eases
        // from the old size to that size at 2.5 per second (0.4 seconds) while following the
        // player. The final call snaps to the exact X2 value.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        float progress = 0f;

        while (progress < 1f)
        {
            mapEngine.SetTarget(playerCharacter.transform.position);
            progress += Time.deltaTime * 2.5f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            yield return null;
        }
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

        // Control is taken away only after any vault has finished, so the player is not left
        // mid-vault in scripted mode.
        while (playerCharacter.CharacterInput.IsVaulting)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Every tagged enemy with a GameCharacter is killed and deactivated, which clears the
        // stage before the bosses appear.
        foreach (var enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            if (enemy.GetComponent<GameCharacter>() != null)
            {
                enemy.GetComponent<GameCharacter>().CharacterInput.KillCharacter();
                enemy.gameObject.SetActive(false);
            }
        }

        foreach (var enemy in initialEnemies)
        {
            if (enemy.transform.position.x < mapEngine.backgroundBounds.bounds.max.x)
            {
                enemy.RestoreFromScriptedMode();
            }
        }

        float elapsed = 0f;

        dummyCharacters[0] = new GameObject("boss_R_Dummy").AddComponent<GameCharacter>();
        GameObject bossCollider = new GameObject("bossCollider");
        bossCollider.transform.SetParent(dummyCharacters[0].transform);

        dummyCharacters[0].CharacterInput.enabled = false;

        // Health for each boss: 60, raised to floor(150) = 150 with a sidekick, then multiplied by
        // the difficulty factor and clamped to 60 to 180. For example, 150 with a factor of 1.5
        // gives 225, which is clamped to 180.
        int hitPoints = BOSS_L_HITPOINTS;

        if (FindSidekick() != null)
        {
            hitPoints = Mathf.FloorToInt(hitPoints * 2.5f);
        }

        hitPoints = (int)Mathf.Clamp(hitPoints * GameSettings.GetDifficultyFactor(), BOSS_L_HITPOINTS, 3f * BOSS_L_HITPOINTS);

        dummyCharacters[0].LoadData(new CharacterData()
        {
            hitPoints = hitPoints,
            invulnerabilityWindow = 0f,
        });

        dummyCharacters[0].transform.position = new Vector3(blockingPoints[blockingPoints.Length - 1] - .86f, -.2f, 0f);

        dummyCharacters[0].CharacterInput.coarseCollider = bossCollider.gameObject.AddComponent<BoxCollider2D>();
        // A thin 0.06 by 1.7 collider offset 0.22 to the right. The boss starts invulnerable, and
        // its wall tag means it blocks bullets even while it is hidden.
        dummyCharacters[0].CharacterInput.coarseCollider.size = new Vector2(.06f, 1.7f);
        dummyCharacters[0].CharacterInput.coarseCollider.offset = new Vector2(.22f, 0f);

        dummyCharacters[0].CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
        dummyCharacters[0].Health.Invulnerable = true;
        bossCollider.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
        bossCollider.gameObject.tag = Globals.TagDictionary.WALL;

        dummyCharacters[0].OnPlayerHit += BossDriverHitFeedback;

        Animator animator_boss_R = Instantiate(prop_metroBoss_R, dummyCharacters[0].transform.position + new Vector3(0f, .15f), Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        dummyCharacters[1] = new GameObject("boss_L_Dummy").AddComponent<GameCharacter>();

        bossCollider = new GameObject("bossCollider");
        bossCollider.transform.SetParent(dummyCharacters[1].transform);
        bossCollider.transform.localPosition = new Vector2(-.4f, -.15f);

        dummyCharacters[1].CharacterInput.enabled = false;

        hitPoints = BOSS_L_HITPOINTS;

        if (FindSidekick() != null)
        {
            hitPoints = Mathf.FloorToInt(hitPoints * 2.5f);
        }

        hitPoints = (int)Mathf.Clamp(hitPoints * GameSettings.GetDifficultyFactor(), BOSS_L_HITPOINTS, 3f * BOSS_L_HITPOINTS);

        dummyCharacters[1].LoadData(new CharacterData()
        {
            hitPoints = hitPoints,
            invulnerabilityWindow = 0f,
        });

        dummyCharacters[1].transform.position = new Vector3(blockingPoints[blockingPoints.Length - 2] - .2f, -.002f, 0f);

        dummyCharacters[1].CharacterInput.coarseCollider = bossCollider.gameObject.AddComponent<BoxCollider2D>();
        dummyCharacters[1].CharacterInput.coarseCollider.size = new Vector2(.3f, .75f);

        if (dummyCharacters[1].CharacterInput.IgnoredCollidersWhenFiring == null)
        {
            dummyCharacters[1].CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();
        }

        // The left boss's bullets ignore the right boss's collider, so its shots at the player are
        // not stopped by it.
        dummyCharacters[1].CharacterInput.IgnoredCollidersWhenFiring.Add(dummyCharacters[0].CharacterInput.coarseCollider);

        bossCollider.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
        dummyCharacters[1].CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
        // The left boss is tagged as an enemy, while the right boss's collider is tagged as a
        // wall.
        dummyCharacters[1].gameObject.tag = Globals.TagDictionary.ENEMY;

        dummyCharacters[1].OnPlayerHit += BossLeftHitFeedback;

        Animator animator_boss_L = Instantiate(prop_metroBoss_L, dummyCharacters[1].transform.position + new Vector3(-.4f, .15f), Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        bool bossDefeated = false;

        wait = true;

        MoveCamera(new Vector2(animator_boss_L.transform.position.x + 1f, mapEngine.MapCamera.transform.position.y), .7f, () => { wait = false; }, 4f, true);

        while (wait)
        {
            yield return null;
        }

        yield return new WaitForSeconds(1f);

        // The boss's line and the character intro card play only on the first attempt. Time is
        // frozen while the card is up and restored to normal speed afterwards.
        if (firstTry)
        {
            wait = true;

            motionComic.rpgConvoRoot.Show(new[] {
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = true,
                    portraitID = "boss04L",
                    localizedTextID = "sceneScript_e1_l4_5_metro-02",
                }
            }, () => { wait = false; }, true, false, 0f);

            while (wait)
            {
                yield return null;
            }

            Time.timeScale = 0;

            wait = true;
            SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, gameObject, Vector3.zero, () => { wait = false; }, "cyclops");
            while (wait)
            {
                yield return null;
            }

            Time.timeScale = 1;
        }

        wait = true;
        MoveCamera(mapEngine.backgroundBounds.bounds.center, 1f, () => { wait = false; }, 4f, true);

        while (wait)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);

        // Both AI coroutines run at the same time and coordinate through bossPhases, so only one
        // boss fires at a time while both are alive.
        StartCoroutine(HandleBossAI(0, animator_boss_R));

        StartCoroutine(HandleBossAI(1, animator_boss_L));

        bossBar_bossLeft = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("elena", dummyCharacters[1]);
        bossBar_driver = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("blackBoss", dummyCharacters[0]);

        StartCoroutine(HandleRightBossBarMovement());

        // Adds a vertical collider at x=9.34 across the full height of the bounds, which keeps the
        // player out of the left boss's spot.
        CreateCollider(new Vector2(blockingPoints[blockingPoints.Length - 2] + .1f, mapEngine.backgroundBounds.bounds.max.y), new Vector2(blockingPoints[blockingPoints.Length - 2] + .1f, mapEngine.backgroundBounds.bounds.min.y));
        StartCoroutine(BossReinforcementSpawn());

        // A slot counts as defeated when it is null or at zero health. The fight ends when both
        // are.
        while (!bossDefeated)
        {
            elapsed += Time.deltaTime;

            bossDefeated = true;

            if (dummyCharacters[0] != null && dummyCharacters[0].Health.HitPoints > 0 || dummyCharacters[1] != null && dummyCharacters[1].Health.HitPoints > 0)
            {
                bossDefeated = false;
            }

            yield return null;
        }

        dummyCharacters[0].OnPlayerHit -= BossDriverHitFeedback;
        dummyCharacters[1].OnPlayerHit -= BossLeftHitFeedback;

        // Leaves the right boss's prop on its third loop animation.
        animator_boss_R.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        animator_boss_R.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
    }

    /// <summary>
    /// Waits for the player to step into a 2 by 2 area centered at (16.5, -0.65), shows a hint
    /// arrow if that takes more than 6 seconds, then walks the player into the cabin.
    /// </summary>
    private IEnumerator CabinEntry()
    {
        Rect activationArea = new Rect()
        {
            size = new Vector2(2f, 2f),
            center = new Vector2(blockingPoints[blockingPoints.Length - 1] - 1.5f, -.65f),
        };

        float elapsed = 0f;
        PooledObject arrow = null;

        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            if (elapsed > 6f && arrow == null)
            {
                // The arrow is created only once, when arrow is still null, and points east just
                // above the area's center.
                arrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(activationArea.center + new Vector2(0f, .1f), WarpZone.FixedOutboundDirection.East);
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();

        // The gun is holstered one frame before gun drawing is locked and control is taken away.
        playerCharacter.CharacterInput.HolsterGun();

        yield return null;

        playerCharacter.CharacterInput.LockGunDraw = true;
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Foot collision is turned off so GoTo can walk the player through the cabin's blocking
        // areas, first to the area's center and then 1.25 units right, to x=17.75.
        playerCharacter.CharacterInput.EnableFootCollision(false);

        bool wait = true;

        GoTo(playerCharacter, activationArea.center, true, 2f, () => { wait = false; });

        while (wait)
        {
            yield return null;
        }

        wait = true;

        GoTo(playerCharacter, activationArea.center + Vector2.right * 1.25f, true, 2f, () => { wait = false; });

        while (wait)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Entry for spawns in the wagons. The enemy climbs up from below with foot collision off, then
    /// fights normally once it reaches its target height.
    /// </summary>
    private IEnumerator HandleStopEnemyEntry(GameCharacter chara)
    {
        chara.CharacterInput.SwitchToScriptedMode();
        // Brief invulnerability covers the climb-in, and foot collision is turned off one frame
        // later.
        chara.Health.TempInvulnerabilityWindow(1f);

        yield return null;

        chara.CharacterInput.EnableFootCollision(false);
        // The target height moves 35 percent of the way from -1.2 toward the spawn height. For
        // example, a spawn with its foot at y=-2.2 gives an offset of 1.0*0.35 = 0.35, so the
        // enemy climbs until y=-0.85.
        float heightOffset = (-1.2f - chara.CharacterInput.FootPosition.y) * .35f;
        while (chara != null && chara.Health.HitPoints > 0 && chara.CharacterInput.FootPosition.y < (-1.2f + heightOffset))
        {
            chara.CharacterInput.currentAxis = Vector2.up;
            yield return null;
        }

        if (chara.Health != null && chara.Health.HitPoints > 0)
        {
            chara.CharacterInput.EnableFootCollision(true);
            chara.CharacterInput.RestoreFromScriptedMode();

            if (chara.CharacterInput.WeaponData != null)
            {
                // Melee enemies ignore the current wagon door's collider when they attack. The
                // same rule is applied in WagonFight to enemies that were already present.
                if (chara.CharacterInput.WeaponData.bulletType == BulletManager.BulletType.Melee || chara.CharacterInput.WeaponData.bulletType == BulletManager.BulletType.MeleeInstantKill)
                {
                    if (dummyCharacters[0] != null && dummyCharacters[0].CharacterInput != null && dummyCharacters[0].CharacterInput.coarseCollider != null)
                    {
                        if (chara.CharacterInput.IgnoredCollidersWhenFiring == null)
                        {
                            chara.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();
                        }

                        chara.CharacterInput.IgnoredCollidersWhenFiring.Add(dummyCharacters[0].CharacterInput.coarseCollider);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Entry for spawns in the boss section. The enemy is moved left of the current bounds and
    /// walks right until it is 1.5 units past x=9.24, or until the left boss is gone.
    /// </summary>
    private IEnumerator HandleStopEnemyEntry_Boss(GameCharacter chara)
    {
        // The spawner's distance right of 9.24 is reused as a distance left of the bounds. For
        // example, a spawner at x=10.5 with a left bound of 9.0 places the enemy at 9.0-1.26 =
        // 7.74, at height 0.
        chara.transform.position = new Vector3(mapEngine.backgroundBounds.bounds.min.x - (chara.transform.position.x - blockingPoints[blockingPoints.Length - 2]), 0f, 0f);
        chara.CharacterInput.SwitchToScriptedMode();
        chara.CharacterInput.SetLookingDirection(0f, false);
        chara.Health.TempInvulnerabilityWindow(1.5f);

        yield return null;

        chara.CharacterInput.EnableFootCollision(false);
        while (chara != null && chara.CharacterInput.FootPosition.x < (blockingPoints[blockingPoints.Length - 2] + 1.5f) && dummyCharacters[1] != null && dummyCharacters[1].Health.HitPoints > 0)
        {
            chara.CharacterInput.currentAxis = Vector2.right;
            yield return null;
        }
        // An enemy still short of 10.74 when the loop ends, because the left boss has died, is
        // killed with 1000 damage.
        if (chara.CharacterInput.FootPosition.x < (blockingPoints[blockingPoints.Length - 2] + 1.5f))
        {
            chara.HitHealth(1000, Vector2.zero, Vector2.zero, true, false);
        }

        chara.CharacterInput.currentAxis = Vector2.zero;

        if (chara != null && chara.Health != null && chara.Health.HitPoints > 0)
        {
            chara.CharacterInput.EnableFootCollision(true);
            chara.CharacterInput.RestoreFromScriptedMode();
        }
    }

    /// <summary>
    /// Alternates one boss between hiding and firing until it dies. It waits for its partner to
    /// finish firing before rising, and changes the timings once the partner is dead. Boss 1 also
    /// finishes an ongoing firing round after death, then starts the detach sequence.
    /// </summary>
    private IEnumerator HandleBossAI(int bossIndex, Animator bossAnimator)
    {
        float timer_shoot = 0f;
        float timer_hide = 0f;

        float vulnerabilityWindow = BOSS_VULNERABILITY_WINDOW[bossIndex];

        // Offsets the two bosses at the start. Boss 0 waits half its hiding time, which is 2
        // seconds. Boss 1 starts with 0.75 of its hiding time already counted (2.25 of 3 seconds),
        // so it rises after about 0.75 seconds.
        if (bossIndex == 0)
        {
            yield return new WaitForSeconds(BOSS_HIDING_TIME[bossIndex] / 2f);
        }
        else
        {
            timer_hide = BOSS_HIDING_TIME[bossIndex] * .75f;
        }

        bool firstRun = true;

        // Boss 1 keeps looping while it is still in Firing, even at zero health. The firing branch
        // then moves it to Hiding and runs the hide animation before the loop exits.
        while (dummyCharacters[bossIndex].Health.HitPoints > 0 || (bossIndex == 1 && bossPhases[bossIndex] == BossPhase.Firing))
        {
            switch (bossPhases[bossIndex])
            {
                case BossPhase.Firing:

                    timer_shoot += Time.deltaTime;
                    timer_hide += Time.deltaTime;

                    if (timer_shoot >= BOSS_FIRE_INTERVAL[bossIndex])
                    {
                        GameCharacter target = playerCharacter;


                        // The sidekick becomes the target when it is closer to the boss than the
                        // player and is not ducking. Distances are compared as squared 2D lengths.
                        if (FindSidekick() != null)
                        {
                            if (((Vector2)FindSidekick().transform.position - (Vector2)dummyCharacters[bossIndex].transform.position).sqrMagnitude < ((Vector2)target.transform.position - (Vector2)dummyCharacters[bossIndex].transform.position).sqrMagnitude &&
                                !FindSidekick().CharacterInput.IsDucking)
                            {
                                target = FindSidekick();
                            }
                        }

                        // Boss 0 aims at the target with a vertical spread of 0.1. Boss 1 aims at
                        // a point 10 units along the direction to the target with a spread of 0.3,
                        // so its shots carry past the target.
                        Vector2 targetPoint = bossIndex == 0 ? target.transform.position + Vector3.up * UnityEngine.Random.Range(-.1f, .1f) : dummyCharacters[bossIndex].transform.position + (target.transform.position + Vector3.up * UnityEngine.Random.Range(-.3f, .3f) - dummyCharacters[bossIndex].transform.position).normalized * 10f;

                        SpriteFX.SpawnEffect(SpriteFX.FXType.BulletShell_Pistol, dummyCharacters[bossIndex].gameObject, bossIndex == 0 ? dummyCharacters[bossIndex].transform.position + new Vector3(-.2f, -.25f, 0f) : dummyCharacters[bossIndex].transform.position + new Vector3(-.4f, -.16f, 0f), 0f);
                        AudioHelper.PlaySound(bossIndex == 0 ? AudioHelper.AUDIO_FX_NAME_WEAPON_INGRAM : AudioHelper.AUDIO_FX_NAME_WEAPON_AK47, dummyCharacters[bossIndex].transform.position);
                        ShootToPoint(dummyCharacters[bossIndex].CharacterInput, dummyCharacters[bossIndex].gameObject, targetPoint, BulletManager.BulletType.Pistol, false);

                        timer_shoot = 0f;
                    }

                    // Time since rising counts toward the firing limit. Boss 1 also leaves firing
                    // as soon as it is dead.
                    if (timer_hide >= BOSS_FIRING_TIME[bossIndex] || (bossIndex == 1 && dummyCharacters[bossIndex].Health.HitPoints <= 0))
                    {
                        bossPhases[bossIndex] = BossPhase.Hiding;
                        timer_hide = 0f;

                        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                        bossAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

                        yield return null;

                        // The animator is frozen on the first hide frame for the after-shoot
                        // window. The boss only becomes invulnerable after this window.
                        bossAnimator.speed = 0;

                        yield return new WaitForSeconds(BOSS_VULNERABILITY_WINDOW_AFTERSHOOT[bossIndex]);

                        bossAnimator.speed = 1;

                        dummyCharacters[bossIndex].Health.Invulnerable = true;
                        // Boss 0 keeps its wall collider enabled while hidden, so its hide spot
                        // still blocks bullets. Boss 1 turns its collider off.
                        dummyCharacters[bossIndex].CharacterInput.coarseCollider.enabled = bossIndex == 0;
                        while (bossAnimator.enabled && bossAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                        {
                            yield return null;
                        }
                    }

                    break;
                case BossPhase.Hiding:

                    timer_hide += Time.deltaTime;

                    // Rises after the full hiding time, or after half of it once the partner is
                    // dead.
                    if (timer_hide >= BOSS_HIDING_TIME[bossIndex] || (dummyCharacters[1 - bossIndex].Health.HitPoints <= 0 && timer_hide >= BOSS_HIDING_TIME[bossIndex] * .5f))
                    {
                        // While the partner is alive and firing, this boss holds here.
                        while (dummyCharacters[1 - bossIndex].Health.HitPoints > 0 && bossPhases[1 - bossIndex] == BossPhase.Firing)
                        {
                            yield return null;
                        }

                        // The phase switches to Firing before the rise animation, so the partner's
                        // check treats this boss as firing while it is still rising.
                        bossPhases[bossIndex] = BossPhase.Firing;

                        timer_hide = 0f;
                        timer_shoot = 0f;

                        bossAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);

                        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                        bossAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

                        if (!bossAnimator.enabled)
                        {
                            bossAnimator.enabled = true;
                        }

                        // PermanentOneShot is cleared for one frame so the rise trigger fires,
                        // then set again so the rise ends on the static sprite.
                        yield return null;

                        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);

                        yield return null;

                        while (bossAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                        {
                            yield return null;
                        }

                        dummyCharacters[bossIndex].Health.Invulnerable = false;
                        dummyCharacters[bossIndex].CharacterInput.coarseCollider.enabled = true;

                        if (!firstRun)
                        {
                            // Stays exposed before shooting for the vulnerability window, or half
                            // of it once the partner is dead (for boss 0, 1.2 becomes 0.6). The
                            // first rise goes straight to shooting.
                            yield return new WaitForSeconds(dummyCharacters[1 - bossIndex].Health.HitPoints > 0 ? vulnerabilityWindow : vulnerabilityWindow * .5f);
                        }

                        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                        bossAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

                        // Waits for the shooting loop to start. A boss that dies during the wait
                        // stops waiting.
                        while (dummyCharacters[bossIndex].Health.HitPoints > 0 && bossAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.Loop1)
                        {
                            yield return null;
                        }

                        firstRun = false;
                    }

                    break;
            }

            yield return null;
        }

        if (bossIndex == 1)
        {
            StartCoroutine(WagonDetachAnimation(bossAnimator));
        }
        else
        {
            bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
            bossAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
        }
    }
    /// <summary>
    /// Plays the left boss's final scene: a line of speech, one last burst of scripted shots, then
    /// its wagon detaches. The lights and animations on the left are switched, the plank and door
    /// are replaced by a falling plank, a roof mask covers the wagon and slides away, and finally
    /// the bounds move right so the view leaves the detached wagon.
    /// </summary>
    private IEnumerator WagonDetachAnimation(Animator bossAnimator)
    {
        bool wait = true;

        motionComic.rpgConvoRoot.Show(new[] {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "boss04L",
                localizedTextID = "sceneScript_e1_l4_5_metro-03",
            }
        }, () => { wait = false; }, true, false, 0f);

        while (wait)
        {
            yield return null;
        }

        // Repeats the rise sequence used by the AI: loop selector 0, trigger 2, and a one-frame
        // toggle of PermanentOneShot.
        bossAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);

        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        bossAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

        yield return null;

        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);

        yield return null;

        while (bossAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            yield return null;
        }

        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        bossAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

        while (bossAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.Loop2)
        {
            yield return null;
        }

        // The burst starts once the loop animation has reached 5 percent.
        while (bossAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime < .05f)
        {
            yield return null;
        }

        // Six shots, each aimed 0.4 units right and 0.55 to 0.75 units below the boss, spaced by
        // boss 1's fire interval (0.1 seconds).
        for (int i = 0; i < 6; i++)
        {
            Vector2 target = dummyCharacters[1].transform.position + new Vector3(.4f, UnityEngine.Random.Range(-.75f, -.55f));

            SpriteFX.SpawnEffect(SpriteFX.FXType.BulletShell_Pistol, dummyCharacters[1].gameObject, dummyCharacters[1].transform.position + new Vector3(-.4f, -.16f, 0f), 0f);
            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacters[1].gameObject, target, 0f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, target);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_AK47, dummyCharacters[1].transform.position);
            ShootToPoint(dummyCharacters[1].transform.position + new Vector3(-.1f, -.3f, 0f), target, BulletManager.BulletType.Pistol, AudioHelper.AUDIO_FX_NAME_WEAPON_AK47);

            yield return new WaitForSeconds(BOSS_FIRE_INTERVAL[1]);
        }

        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, dummyCharacters[1].transform.position);
        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE, dummyCharacters[1].transform.position);
        SpriteRenderer roofRenderer = scriptedObjects["mask_roof"].GetComponent<SpriteRenderer>();
        roofRenderer.color = new Color(1f, 1f, 1f, 0f);
        roofRenderer.gameObject.SetActive(true);

        bossAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        bossAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);

        bossAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        // Lights left of 9.24 are turned off, along with the detached wagon.
        foreach (LightSource source in mapEngine.lightSourcesRoot.GetComponentsInChildren<LightSource>())
        {
            if (source.transform.position.x < blockingPoints[blockingPoints.Length - 2])
            {
                source.Switch(false);
            }
        }

        for (int i = 0; i < metroAnimatedElements.Count; i++)
        {
            // Crossings right of 7.24 are switched to the controller without the plank.
            if (metroAnimatedElements[i].transform.position.x > blockingPoints[blockingPoints.Length - 2] - 2f && metroAnimatedElements[i].name == "object_metrotrainintersection01")
            {
                metroAnimatedElements[i].GetComponent<Animator>().runtimeAnimatorController = noPlankIntersectionAnimation;
            }
        }

        scriptedObjects["metroDoor3"].gameObject.SetActive(false);
        scriptedObjects["lastPlank"].gameObject.SetActive(false);
        GameObject plankProp = Instantiate(prop_metroPlank, scriptedObjects["metroDoor3"].transform.position + new Vector3(.05f, -.525f, 0f), Quaternion.identity, mapEngine.objectsRoot.transform);
        plankProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        plankProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        plankProp.GetComponent<Animator>().enabled = true;


        // The roof mask fades in at 6 alpha per second, in about 0.17 seconds. The boss prop is
        // hidden and the black mask shown only when the fade has finished.
        while (roofRenderer.color.a < 1f)
        {
            roofRenderer.color = new Color(1f, 1f, 1f, roofRenderer.color.a + (Time.deltaTime * 6f));
            yield return null;
        }

        bossAnimator.gameObject.SetActive(false);
        scriptedObjects["mask_black"].gameObject.SetActive(true);

        // Slides the roof left at 3 units per second until its right edge is one unit past the
        // left bound.
        while (roofRenderer.bounds.max.x > mapEngine.backgroundBounds.bounds.min.x - 1f)
        {
            roofRenderer.transform.Translate(Vector3.left * Time.deltaTime * 3f);

            yield return null;
        }

        // Moves both bounds right at 4 units per second until the left bound reaches 8.74, half a
        // unit before the boss section.
        while (mapEngine.backgroundBounds.bounds.min.x < blockingPoints[blockingPoints.Length - 2] - .5f)
        {
            mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x + Time.deltaTime * 4f, mapEngine.backgroundBounds.bounds.max.x + Time.deltaTime * 4f, mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);
            yield return null;
        }
    }

    /// <summary>
    /// Brakes the train to a stop, holds it for a second, then accelerates again and sends waves of
    /// enemies into the boss section while the left boss is alive. Each wave must be fully killed
    /// before the next wave's timer starts.
    /// </summary>
    private IEnumerator BossReinforcementSpawn()
    {
        float metroSpeed = 1f;
        while (metroSpeed > 0f)
        {
            // Braking at 0.55 per second takes about 1.8 seconds. Acceleration below is at 0.125
            // per second, about 8 seconds.
            metroSpeed -= Time.deltaTime * .55f;

            for (int e = 0; e < metroAnimatedElements.Count; e++)
            {
                metroAnimatedElements[e].speed = Mathf.Max(0f, metroSpeed);

                if (metroAnimatedElements[e].name == "object_metrotrainintersection01")
                {
                    if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.Loop1)
                    {
                        metroAnimatedElements[e].SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                        metroAnimatedElements[e].SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                    }
                }
            }

            yield return null;
        }

        float stopWait = 0f;

        while (stopWait < 1f)
        {
            stopWait += Time.deltaTime;

            for (int e = 0; e < metroAnimatedElements.Count; e++)
            {
                if (metroAnimatedElements[e].name.StartsWith("object_metroPole"))
                {
                    if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).normalizedTime - (int)metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).normalizedTime > .15f)
                    {
                        metroAnimatedElements[e].speed = .1f;
                    }
                    else
                    {
                        metroAnimatedElements[e].speed = 0f;
                    }
                }
            }

            yield return null;
        }

        metroSpeed = Mathf.Max(0f, metroSpeed);

        while (metroSpeed < 1f)
        {
            metroSpeed += Time.deltaTime * .125f;

            for (int e = 0; e < metroAnimatedElements.Count; e++)
            {
                if (metroAnimatedElements[e].name == "object_metrotrainintersection01")
                {
                    metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);

                    if (metroAnimatedElements[e].GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                    {
                        metroAnimatedElements[e].SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                        metroAnimatedElements[e].SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                    }

                    if (metroSpeed >= 1f)
                    {
                        metroAnimatedElements[e].SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
                    }
                }
                else
                {
                    if (metroSpeed < .75f)
                    {
                        metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed * .5f);
                    }
                    else
                    {
                        metroAnimatedElements[e].speed = Mathf.Min(1f, metroSpeed);
                    }
                }
            }

            yield return null;
        }

        // The timer starts at the full interval, so the first wave spawns as soon as the train is
        // back at speed.
        var spawnTimer = wagonSpawnsInterval[wagonSpawnsInterval.Length - 1];

        var spawnedEnemies = new List<GameCharacter>();

        var spawnCount = 0;
        var maxSpawns = 1;

        while (dummyCharacters[1] != null && dummyCharacters[1].Health.HitPoints > 0)
        {
            spawnTimer += Time.deltaTime;



            if (spawnTimer >= wagonSpawnsInterval[wagonSpawnsInterval.Length - 1])
            {
                spawnCount = 0;
                // The wave size is derived from both bosses' current and starting health, floored,
                // plus 1, and clamped to 1 to 4.
                maxSpawns = Mathf.Clamp(Mathf.FloorToInt((1 - ((dummyCharacters[0].Health.HitPoints + dummyCharacters[1].Health.HitPoints) / (dummyCharacters[0].Health.StartingValue + dummyCharacters[1].Health.StartingValue)))*4)+1, 1, 4);

                foreach (var spawner in stopEnemiesSpawners)
                {
                    if (spawner.transform.position.x >= mapEngine.backgroundBounds.bounds.min.x)
                    {
                        // Only spawners between the larger of the left bound and 9.24 and the
                        // right bound are used. They are taken in list order until the wave size
                        // is reached.
                        if (spawner.transform.position.x >= blockingPoints[blockingPoints.Length - 2])
                        {
                            if (spawner.transform.position.x <= mapEngine.backgroundBounds.bounds.max.x)
                            {
                                if (spawnCount < maxSpawns)
                                {
                                    spawnedEnemies.Add(spawner.SpawnSingle());

                                    spawnedEnemies[spawnedEnemies.Count-1].OnDeath += (c2) => { c2.CharacterInput.StartCoroutine(c2.CharacterInput.ClearBody(false)); };

                                    spawnCount++;
                                }
                            }
                        }
                    }
                }

                spawnTimer = 0;

                var somebodyAlive = false;

                // Checks the wave, yielding one frame per enemy checked, and repeats until none
                // are alive. An empty wave ends at once. The left boss's health is not checked
                // during this wait.
                do
                {
                    somebodyAlive = false;

                    for (int i = 0; i < spawnedEnemies.Count; i++)
                    {
                        if (spawnedEnemies[i].Health.HitPoints > 0)
                        {
                            somebodyAlive = true;
                        }

                        yield return null;
                    }

                } while (somebodyAlive);

                spawnedEnemies.Clear();
            }

            yield return null;
        }
    }

    /// <summary>
    /// Waits until either boss bar is gone or inactive. It then moves the right boss's bar to the
    /// left bar's height over 0.5 seconds and stretches its frame, fill and ghost fill to a left
    /// offset of -25 over 0.25 seconds.
    /// </summary>
    private IEnumerator HandleRightBossBarMovement()
    {
        while (bossBar_bossLeft != null && bossBar_bossLeft.gameObject.activeSelf && bossBar_driver != null && bossBar_driver.gameObject.activeSelf)
        {
            yield return null;
        }

        float progress = 0f;

        float startY = bossBar_driver.rt.anchoredPosition.y;
        // The frame's starting left offset is the start point for the stretch. Fill and Fill_Ghost
        // copy the frame's offset on each step so all three stay aligned.
        float startX = bossBar_driver.transform.Find("Frame").GetComponent<RectTransform>().offsetMin.x;

        while (bossBar_driver != null && bossBar_driver.gameObject.activeSelf && progress < 1f)
        {
            bossBar_driver.rt.anchoredPosition = new Vector2(bossBar_driver.rt.anchoredPosition.x, Mathf.Lerp(startY, bossBar_bossLeft.rt.anchoredPosition.y, progress));
            bossBar_driver.UpdateAnchor();
            progress += Time.deltaTime * 2f;
            yield return null;
        }

        progress = 0f;

        while (bossBar_driver != null && bossBar_driver.gameObject.activeSelf && progress < 1f)
        {
            bossBar_driver.transform.Find("Frame").GetComponent<RectTransform>().offsetMin = new Vector2(Mathf.Lerp(startX, -25f, progress), bossBar_driver.transform.Find("Frame").GetComponent<RectTransform>().offsetMin.y);
            bossBar_driver.transform.Find("Fill").GetComponent<RectTransform>().offsetMin = bossBar_driver.transform.Find("Frame").GetComponent<RectTransform>().offsetMin;
            bossBar_driver.transform.Find("Fill_Ghost").GetComponent<RectTransform>().offsetMin = bossBar_driver.transform.Find("Frame").GetComponent<RectTransform>().offsetMin;
            progress += Time.deltaTime * 4f;
            yield return null;
        }
    }
    /// <summary>
    /// Fades out the music and the screen, then plays the closing motion comic over a metro sound.
    /// It triggers three sound cues at 1, 3 and 5 seconds, and stops the sound once the comic
    /// closes.
    /// </summary>
    private IEnumerator FinalMotionComic()
    {
        SingletonMonoBehaviour<MusicPlayer>.instance.FadeOutMusic(2f);
        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
        yield return new WaitForSeconds(2f);
        motionComic.rootObject.SetActive(true);

        AudioHelper.SaveInstance("metroNoise", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));

        if(AudioHelper.GetSavedInstance("metroNoise") != null)
        {
            // FMOD timeline positions are in milliseconds, so the sound starts 5 seconds in. It is
            // placed at the player's x and y.
            AudioHelper.GetSavedInstance("metroNoise").setTimelinePosition(5000);
            AudioHelper.GetSavedInstance("metroNoise").start();
            AudioHelper.GetSavedInstance("metroNoise").set3DAttributes(new FMOD.ATTRIBUTES_3D()
            {
                position = new FMOD.VECTOR()
                {
                    x = playerCharacter.transform.position.x,
                    y = playerCharacter.transform.position.y,
                }
            }); 
        }

        motionComic.Initialize(metroChangeMotionComic, MotionComic.MotionComicController.MotionComicOnScreenMode.StandAlone, Color.black, true);

        float elapsed = 0f;
        int cuePoints = 0;

        // The comic counts as running while both its object and root are active. Each cue fires
        // once, in order, and a cue step only advances if the saved sound still exists.
        while (motionComic.gameObject.activeSelf && motionComic.rootObject.activeSelf)
        {
            if (elapsed >= 1f && cuePoints == 0)
            {
                if (AudioHelper.GetSavedInstance("metroNoise") != null)
                {
                    AudioHelper.GetSavedInstance("metroNoise").triggerCue();
                    cuePoints++;
                }
            }
            if (elapsed >= 3f && cuePoints == 1)
            {
                if (AudioHelper.GetSavedInstance("metroNoise") != null)
                {
                    AudioHelper.GetSavedInstance("metroNoise").triggerCue();
                    cuePoints++;
                }
            }
            if (elapsed >= 5f && cuePoints == 2)
            {
                if (AudioHelper.GetSavedInstance("metroNoise") != null)
                {
                    AudioHelper.GetSavedInstance("metroNoise").triggerCue();
                    cuePoints++;
                }
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        // The saved sound is released under the same key it was saved with.
        AudioHelper.KillSavedInstance("metroNoise");

    }
}
