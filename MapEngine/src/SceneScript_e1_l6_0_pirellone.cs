/*
 * Scripts one foot-scene level as a single coroutine chain that waits for each step before the
 * next. A fresh start plays an intro talk with the sidekick lucia; a checkpoint resume skips it.
 * The level then waits for the player to reach an area, runs a talk with an enemy, frees the
 * enemies and waits until they are cleared. Lucia is steered by LuciaFollowOnly before the fight
 * and LuciaFollow during it; both are started by name and must be stopped by name before the
 * script moves her directly. At the end she walks off and fades out while the player rides the
 * "platform" object up, then the scene warps to nextLevelDescriptor.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using I2.Loc;
using Globals;
using System;
using StatsAndAchievements;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.Runtime;
using SessionManagement;

public class SceneScript_e1_l6_0_pirellone : SceneScript
{
    /// <summary>
    /// Used as the platform's rise speed in units per second in Depart, and also as a 0.75 second
    /// delay in EnemyConvo before the enemies are released.
    /// </summary>
    const float PLATFORM_SPEED = 0.75f;
    /// <summary>
    /// Range in seconds for a random delay between LuciaFollow's target scans; after each scan that
    /// delay is often replaced by zero.
    /// </summary>
    const float SIDEKICK_SHOOT_INTERVAL_MIN = 0.15f;
    const float SIDEKICK_SHOOT_INTERVAL_MAX = 0.4f;

    /// <summary>
    /// Passed to GameFlow.SimulateWarp once Depart has finished.
    /// </summary>
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
    /// <summary>
    /// Sidekick spawned in InitialSetup and deactivated at the end of LuciaEnterBuilding.
    /// </summary>
    GameCharacter lucia;

    /// <summary>
    /// Unity runs this as a coroutine, and each yield return on a nested coroutine resumes only
    /// when that coroutine ends, so the steps below run strictly in order.
    /// </summary>
    IEnumerator Start()
    {
        yield return Initialize(SceneType.FootScene);

        // No stored checkpoint position means a fresh start. On a resume the intro is skipped, and
        // LuciaFollowOnly is stopped so lucia stays scripted until EnemyConvo starts LuciaFollow.
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
            yield return IntroConvo();
        else
        {
            StopCoroutine("LuciaFollowOnly");
            lucia.CharacterInput.SwitchToScriptedMode();
        }

        // Saved after the intro, so a later reload takes the else branch above and skips the
        // intro.
        FootSceneInitializer.SaveCheckpoint(playerCharacter.transform.position, 1);

        // mostro scritta angolo
        GameUI.instance.root_Overlay.ShowCornerText(ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l6_0_pirellone"), 3);

        yield return WaitActivation();
        yield return EnemyConvo();

        // Lifts the ForbidSidekick(true) set in InitialSetup, now that the enemy talk is over.
        ForbidSidekick(false);

        yield return WaitEnemyClear();

        yield return LuciaLeave();
        // Started without yielding, so lucia walks and fades while the player departs. The warp
        // follows Depart alone and does not wait for her.
        StartCoroutine(LuciaEnterBuilding());
        yield return Depart();
        GameFlow.SimulateWarp(nextLevelDescriptor);
    }

    /// <summary>
    /// Locks the player's gun and forces walking; EnemyConvo lifts both. Every enemy is put in
    /// scripted mode so it stays idle until EnemyConvo restores it.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        this.ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        FindObjectsByName(new string[] { "platform", "talkingEnemy" });
        // Lucia is made invulnerable, blind and gun-locked, and ignores collision with the player
        // so following closely does not push him.
        lucia = SpawnSingleCharacter("luciaSpawner", "lucia", TagDictionary.UNTAGGED);
        lucia.CharacterInput.SwitchToScriptedMode();
        lucia.CharacterInput.LockGunDraw = true;
        lucia.CharacterInput.Blind = true;
        lucia.Health.Invulnerable = true;
        lucia.CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);

        // Started with the string overload because StopCoroutine with a string only stops
        // coroutines started that way.
        StartCoroutine("LuciaFollowOnly");
        
        foreach (var e in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
        {
            var chara = e.GetComponent<GameCharacter>();
            if (chara != null)
                chara.CharacterInput.SwitchToScriptedMode();
        }

        // Iterating a Transform visits only its direct children, so only props directly under
        // objectsRoot get the stat hook.
        foreach (Transform o in mapEngine.objectsRoot.transform)
        {
            var prop = o.GetComponent<BreakableProp>();
            if (prop != null)
                prop.OnDestroy += () => { StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1); };
        }
        
        if (GameFlow.CurrentSession != null)
            GameFlow.CurrentSession.SetStoryLevelStart(7);

        ForbidSidekick(true);

        yield return null;
    }

    /// <summary>
    /// The x limits are set to one camera width centred on 0, and the y limits to one camera height
    /// up from the background image's bottom. The camera snaps to the background centre to frame
    /// the talk.
    /// </summary>
    IEnumerator IntroConvo()
    {
        // freeza tutti
        mapEngine.ChangeBorderBoundsBySides(-mapEngine.MapCamera.OrthographicBounds().extents.x, mapEngine.MapCamera.OrthographicBounds().extents.x, mapEngine.backgroundImage.bounds.min.y + mapEngine.MapCamera.OrthographicBounds().size.y, mapEngine.backgroundImage.bounds.min.y);
        mapEngine.SnapToPosition(mapEngine.backgroundBounds.bounds.center);
        EnableCameraCursorTarget(false);
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        
        StopCoroutine("LuciaFollowOnly");
        lucia.CharacterInput.SwitchToScriptedMode();
        bool wait = true;
        // Lucia walks to one unit beside the player on whichever side she already stands. If she
        // is left of him, the target is his foot position plus Vector3.left. The callback clears
        // wait when she arrives.
        GoTo(lucia, lucia.transform.position.x < playerCharacter.transform.position.x ? playerCharacter.CharacterInput.FootPosition + Vector3.left : playerCharacter.CharacterInput.FootPosition + Vector3.right, true, 4f, () => { wait = false; });
        while (wait) yield return null;
        
        // Atan2 of each position difference gives the angle in radians from one character to the
        // other, so the pair face each other.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(lucia.transform.position.y - playerObject.transform.position.y, lucia.transform.position.x - playerObject.transform.position.x), false);
        lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(playerObject.transform.position.y - lucia.transform.position.y, playerObject.transform.position.x - lucia.transform.position.x), false);

        wait = true;
        motionComic.rpgConvoRoot.Show(new[] { new MotionComicRPGConvo.RPGCOnvoData { left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_0_pirellone-01" },
                                              new MotionComicRPGConvo.RPGCOnvoData { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l6_0_pirellone-02" }}, () => { wait = false; });

        while (wait) yield return null;
        yield return new WaitForSeconds(0.5f);

        // PI/2 radians is straight up, positive y.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
        lucia.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);

        yield return new WaitForSeconds(0.5f);

        EnableCameraCursorTarget(true);
        // After the talk the x limits widen to the full background bounds, and the top limit gets
        // 2 extra units beyond one screen height.
        mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x, mapEngine.backgroundBounds.bounds.max.x, mapEngine.backgroundImage.bounds.min.y + mapEngine.MapCamera.OrthographicBounds().size.y + 2f, mapEngine.backgroundImage.bounds.min.y);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    IEnumerator WaitActivation()
    {
        // A 10 by 2 rect centred at (0, -5.25) covers x from -5 to 5 and y from -6.25 to -4.25. It
        // is polled once per frame against the player's feet.
        var activationArea = new Rect() { size = new Vector2(10f, 2f), center = new Vector2(0, -5.25f) };

        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
            yield return null;

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // The player keeps his x and moves to the rect's centre line, and lucia goes one unit
        // beyond on her side. These GoTo calls pass no callback, so EnemyConvo starts while both
        // are still walking. The player stays scripted until EnemyConvo restores him.
        var playerTarget = new Vector2(playerCharacter.transform.position.x, activationArea.center.y);
        GoTo(playerCharacter, playerTarget);
        GoTo(lucia, playerTarget + (lucia.transform.position.x > playerObject.transform.position.x ? Vector2.right : Vector2.left));
    }

    IEnumerator EnemyConvo()
    {
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
        
        // Raises the top limit to 5.6 so the camera can pan up to the talking enemy.
        mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundImage.bounds.min.x, mapEngine.backgroundImage.bounds.max.x, 5.6f, mapEngine.backgroundImage.bounds.min.y);

        bool wait = true;

        // Falls back to (0, -2.1) if no "talkingEnemy" entry exists.
        Vector2 target = scriptedObjects.ContainsKey("talkingEnemy") ? (Vector2)scriptedObjects["talkingEnemy"].transform.position : new Vector2(0, -2.1f);
        MoveCamera(target, 1f, () => { wait = false; }, 5f, disableMapBoundsCheck : true);

        while(wait) yield return null;

        wait = true;

        motionComic.rpgConvoRoot.Show(new[] { new MotionComicRPGConvo.RPGCOnvoData { left = false, portraitID = "enm03", localizedTextID = "sceneScript_e1_l6_0_pirellone-03" } }, () => { wait = false; });

        while (wait) yield return null;

        wait = true;

        target = playerCharacter.transform.position;
        MoveCamera(target, 1f, () => { wait = false; }, 5f, disableMapBoundsCheck : true);

        while(wait) yield return null;

        wait = true;

        motionComic.rpgConvoRoot.Show(new[] { new MotionComicRPGConvo.RPGCOnvoData { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l6_0_pirellone-04" }}, () => { wait = false; });

        while (wait) yield return null;
        yield return new WaitForSeconds(0.5f);

        // Aim is set while still scripted, so control comes back with the gun already pointed at
        // (0, -3).
        playerCharacter.CharacterInput.SetAimTarget(new Vector3(0, -3, 0));

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        this.AbortPlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = false;
        playerCharacter.CharacterInput.LockGunDraw = false;
        EnableCameraCursorTarget(true);
        mapEngine.DisableCameraBoundCheck = false;

        // Waits PLATFORM_SPEED seconds, 0.75, after control returns and before the enemies act.
        yield return new WaitForSeconds(PLATFORM_SPEED);
        
        // riabilita gli AI
        foreach (var e in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
        {
            var chara = e.GetComponent<GameCharacter>();
            if (chara != null)
                chara.CharacterInput.RestoreFromScriptedMode();
        }

        // LuciaFollow does not create a brain; it reads the one LuciaFollowOnly made.
        // StartCoroutine runs LuciaFollowOnly up to its first yield, so the brain exists even on
        // the resume path where that coroutine was stopped at once.
        StartCoroutine("LuciaFollow");

        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(2, true);
    }

    IEnumerator LuciaLeave()
    {
        // A two second pause after the last enemy before lucia's exit begins.
        yield return new WaitForSeconds(2f);
        StopCoroutine("LuciaFollow");

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        lucia.CharacterInput.HolsterGun();
        bool wait = true;
        MoveCamera(lucia.transform.position, 1f, () => { wait = false; }, 3f);
        while (wait) yield return null;
        
        wait = true;
        motionComic.rpgConvoRoot.Show(new[] { new MotionComicRPGConvo.RPGCOnvoData { left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_0_pirellone-05" }}, () => { wait = false; });
        // While the line is shown, the camera target is moved to lucia every frame so she stays
        // framed.
        while (wait)
        {
            mapEngine.SetTarget(lucia.transform.position);
            yield return null;
        }

        EnableCameraCursorTarget(true);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    IEnumerator LuciaEnterBuilding()
    {
        // The explicit cast needs any existing brain to be an IdleBrain. If there is none, one is
        // built at her feet, implanted and registered with AIExecutor in the same way as in
        // LuciaFollowOnly.
        var brain = (IdleBrain)lucia.CharacterInput.AIBrain;

        if (brain == null)
        {
            brain = new global::ArtificialIntelligence.Core.IdleBrain(0, 0, lucia.GetInstanceID(), ((Vector2)lucia.CharacterInput.FootPosition).ToPositionClass());
            lucia.CharacterInput.ImplantBrain(brain);
            AIExecutor.instance.RegisterBrain(new AIExecutor.RegisteredBrain() { brain = brain, character = lucia, instanceID = lucia.GetInstanceID() });
        }

        lucia.CharacterInput.currentMode = CharacterInput.ControllerMode.AI;
        var target = new Vector2(0, 2f);

        brain.Goto(target.ToPositionClass());

        // Polls each frame until her feet are within 0.15 units of (0, 2).
        while ((target - (Vector2)lucia.CharacterInput.FootPosition).magnitude > 0.15f)
            yield return null;

        lucia.CharacterInput.SwitchToScriptedMode();
        lucia.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
        yield return new WaitForSeconds(0.5f);

        // progress grows by deltaTime each frame, so the fade from white to clear takes about one
        // second before she is deactivated.
        float progress = 0;

        while (progress < 1)
        {
            lucia.CharacterInput.SetOvelayColor(Color.Lerp(Color.white, Color.clear, progress));
            progress += Time.deltaTime;
            yield return null;
        }

        lucia.gameObject.SetActive(false);        
    }

    IEnumerator Depart()
    {
        // A 0.5 by 0.5 rect centred 0.2 units left of and 0.5 units below the platform's position.
        // The arrow is drawn 1.3 units above that centre.
        var activationArea = new Rect() { size = new Vector2(0.5f, 0.5f), center = scriptedObjects["platform"].transform.position + new Vector3(-0.2f, -0.5f) };

        Tutorial.instance.ShowTempArrow(activationArea.center + new Vector2(0, 1.3f), WarpZone.FixedOutboundDirection.South);

        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
            yield return null;

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        bool wait = true;
        GoTo(playerCharacter, activationArea.center + new Vector2(0, 0f), true, 2, () => { wait = false; });
        while (wait) yield return null;

        Tutorial.instance.HideTempArrow();

        yield return new WaitForSeconds(0.6f);

        // Foot collision is turned off and heightOffset raised so the player can step up onto the
        // platform.
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        float elapsed = 0;

        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.CharacterInput.HolsterGun();
        playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = 1f;
        
        // Pushes the player up at half axis until his feet pass the rect's top, which is 0.25
        // above its centre, or until 4 seconds have passed.
        while (playerCharacter.CharacterInput.FootPosition.y < activationArea.max.y && elapsed < 4)
        {
            playerCharacter.CharacterInput.currentAxis = Vector3.up * 0.5f;
            elapsed += Time.deltaTime;
            yield return null;
        }

        playerCharacter.CharacterInput.currentAxis = Vector3.zero;

        yield return new WaitForSeconds(0.6f);

        EnableCameraCursorTarget(false);

        // The player's offset from the platform is kept fixed, so he rides with it as it moves.
        // His z is set 2 units below the platform's z.
        Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;
        startingY = scriptedObjects["platform"].transform.position.y;
        elapsed = 0;
        bool fadingOut = false;
        // The platform rises PLATFORM_SPEED units per second until it is 5 units above its start,
        // which takes about 6.7 seconds. After the first second, the screen fades to black over
        // 0.5 seconds and a closing line shows for 3 seconds with no callback. The camera keeps
        // its x and tracks one unit below the platform.
        do {
            elapsed += Time.deltaTime;
            if (!fadingOut && elapsed > 1f)
            {
                fadingOut = true;
                GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
                motionComic.rpgConvoRoot.Show(new[] { new MotionComicRPGConvo.RPGCOnvoData { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l6_0_pirellone-00" }}, null, false, false, 3f);
            }
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset - Vector3.forward * 2;
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y-1f));
            yield return null;
        }
        while (scriptedObjects["platform"].transform.position.y < startingY + 5f);

        // Resets the offset raised before the climb.
        playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = 0f;
    }

    IEnumerator LuciaFollowOnly()
    {
        // Creates and registers a brain if lucia has none, then hands her to AI mode.
        var brain = (IdleBrain)lucia.CharacterInput.AIBrain;

        if (brain == null)
        {
            brain = new global::ArtificialIntelligence.Core.IdleBrain(0, 0, lucia.GetInstanceID(), ((Vector2)lucia.CharacterInput.FootPosition).ToPositionClass());
            lucia.CharacterInput.ImplantBrain(brain);
            AIExecutor.instance.RegisterBrain(new AIExecutor.RegisteredBrain() { brain = brain, character = lucia, instanceID = lucia.GetInstanceID() });
        }

        lucia.CharacterInput.currentMode = CharacterInput.ControllerMode.AI;

        // The loop ends when the brain is null, this object is inactive or lucia is destroyed;
        // Unity's null check covers destroyed objects.
        while (brain != null && this.gameObject.activeSelf && lucia != null)
        {
            // New orders are given only when she has no path or has walked all of it.
            if (brain.CurrentMovementPath == null || brain.CurrentMovementPath.Count == 0 || lucia.CharacterInput.AIPathExecutionPoint >= brain.CurrentMovementPath.Count)
            {
                // A squared distance of 4 means she moves only when at least 2 units from the
                // player. She then heads for a random point within one unit of his feet, but only
                // while the player's x is within 4 of the centre.
                if ((lucia.CharacterInput.FootPosition - playerCharacter.CharacterInput.FootPosition).sqrMagnitude >= 4)
                {
                    if(Mathf.Abs(playerCharacter.transform.position.x) < 4f)
                    brain.Goto(((Vector2)playerCharacter.CharacterInput.FootPosition + new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f))).ToPositionClass());
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Each frame she follows the player. On scan frames she looks for the nearest valid enemy and
    /// shoots at it. After about two seconds of scans with no target, she is forced to reposition.
    /// </summary>
    IEnumerator LuciaFollow()
    {
        if (lucia != null)
        {
            float timeout = UnityEngine.Random.Range(SIDEKICK_SHOOT_INTERVAL_MIN, SIDEKICK_SHOOT_INTERVAL_MAX);
            float timer = 0;
            bool forceMovement = false;
            float idleTime = 0;

            var brain = (IdleBrain)lucia.CharacterInput.AIBrain;

            while (brain != null && this.gameObject.activeSelf && lucia != null)
            {
                if (brain.CurrentMovementPath == null || brain.CurrentMovementPath.Count == 0 || lucia.CharacterInput.AIPathExecutionPoint >= brain.CurrentMovementPath.Count)
                {
                    // A squared distance of 2 is about 1.41 units. She goes 1 to 1.25 units left
                    // of the player when he is at x of 0 or more, or when forced while she is to
                    // his right. Otherwise she goes that far to his right. The target also gets up
                    // to half a unit of vertical jitter.
                    if ((lucia.CharacterInput.FootPosition - playerCharacter.CharacterInput.FootPosition).sqrMagnitude >= 2 || forceMovement)
                    {
                        if (playerCharacter.transform.position.x >= 0f || (forceMovement && lucia.transform.position.x > playerCharacter.transform.position.x))
                        {
                            brain.Goto(((Vector2)playerCharacter.CharacterInput.FootPosition + new Vector2(-UnityEngine.Random.Range(1f, 1.25f), UnityEngine.Random.Range(-0.5f, 0.5f))).ToPositionClass());
                        }
                        else
                        {
                            brain.Goto(((Vector2)playerCharacter.CharacterInput.FootPosition + new Vector2(UnityEngine.Random.Range(1f, 1.25f), UnityEngine.Random.Range(-0.5f, 0.5f))).ToPositionClass());
                        }
                        
                        forceMovement = false;
                    }
                }

                timer += Time.deltaTime;

                if (timer >= timeout)
                {
                    // The squared distance is checked first, and the component is read only for
                    // closer objects. A candidate must be alive, in AI mode, have entered the
                    // screen and be within her weapon's range.
                    float minDist = Single.MaxValue;
                    GameCharacter nearestEnemy = null;

                    foreach (var e in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
                    {
                        if ((e.transform.position - lucia.CharacterInput.transform.position).sqrMagnitude < minDist)
                        {
                            var chara = e.GetComponent<GameCharacter>();
                            if (chara != null && chara.Health.HitPoints > 0 && chara.CharacterInput.currentMode == CharacterInput.ControllerMode.AI && chara.CharacterInput.EverEnteredScreen && (e.transform.position - lucia.CharacterInput.transform.position).magnitude <= lucia.CharacterInput.WeaponData.range)
                            {
                                minDist = (e.transform.position - lucia.CharacterInput.transform.position).sqrMagnitude;
                                nearestEnemy = chara;
                            }
                        }
                    }

                    if (nearestEnemy != null)
                    {
                        lucia.CharacterInput.SwitchToScriptedMode();                        
                        lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(nearestEnemy.transform.position.y - lucia.CharacterInput.transform.position.y, nearestEnemy.transform.position.x - lucia.CharacterInput.transform.position.x));
                        ShootToCharacter(lucia.CharacterInput, nearestEnemy, lucia.CharacterInput.WeaponData.bulletType);

                        // Waits one frame so the shot can start, then waits until the weapon layer
                        // is back in GunReady, plus 0.2 seconds, before she returns to AI control.
                        yield return null;
                        while (lucia.CharacterInput.Animator.GetCurrentAnimatorStateInfo(AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash != AnimatorHashes.CharacterAnimator.States.GunReady) yield return null;
                        yield return new WaitForSeconds(0.2f);

                        lucia.CharacterInput.RestoreFromScriptedMode();

                        idleTime = 0;
                    }
                    else
                    {
                        // Idle time grows only on scan frames. Because timeout is usually zero,
                        // that is most frames, so about two seconds of empty scans set
                        // forceMovement.
                        idleTime += Time.deltaTime;
                        if(idleTime >= 2)
                        {
                            idleTime = 0;
                            forceMovement = true;
                        }
                    }

                    timer = 0;
                    // Random.Range with ints excludes the maximum, so it yields 1 to 99. Values
                    // above 20 give 79 of 99 chances, about 80%, that the next frame scans at
                    // once. Otherwise a new random delay is drawn.
                    if (UnityEngine.Random.Range(1, 100) > 20)
                        timeout = 0f;
                    else
                        timeout = UnityEngine.Random.Range(SIDEKICK_SHOOT_INTERVAL_MIN, SIDEKICK_SHOOT_INTERVAL_MAX);
                }

                yield return null;
            }
        }
    }
}
