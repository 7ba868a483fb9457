/*
 * Scripts a three-way standoff in which the player faces two scripted gunmen and either wins or is
 * shot. Start runs four steps in order: setup, a camera pan down the background, a dialogue
 * followed by aim-switching, and a timed shooting phase. The fight phase subscribes handlers to
 * the bullet manager and to both gunmen, and those handlers set trielloShot and trielloHit. The
 * fight loop polls those flags each frame. The gunman nearest the player's crosshair decides who
 * aims at whom, which shots are fired on a loss, and which achievement a win grants before the
 * credits scene loads.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SessionManagement;
using StatsAndAchievements;
using UnityEngine.SceneManagement;

public class SceneScript_e1_l7_2_duomo : SceneScript
{
    GameCharacter tony;
    GameCharacter lanzetta;
    /// <summary>
    /// Fraction of the pan completed per second of scaled time; 0.25 makes the pan in Pano last
    /// about four seconds.
    /// </summary>
    float PANO_SPEED = 0.25f;
    /// <summary>
    /// World y passed as the lower border in InitialSetup, in place of the background's own bottom
    /// edge.
    /// </summary>
    float BOTTOM_BOUND = 1.25f;
    /// <summary>
    /// Seconds of scaled game time the player has to fire in TrielloFight before the gunmen shoot
    /// first.
    /// </summary>
    float TRIELLO_MAX_TIME = 4f;

    /// <summary>
    /// Set by OnTrielloShoot once the player fires, which ends the aiming phase of the fight loop.
    /// </summary>
    bool trielloShot;
    /// <summary>
    /// Set by OnTrielloHit when either gunman reports a player hit; it selects the win branch over
    /// the loss branch.
    /// </summary>
    bool trielloHit;

    /// <summary>
    /// Each step is awaited before the next, so the pan can't overlap the dialogue and the fight
    /// begins only after the aim-switching rounds finish.
    /// </summary>
    IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);
        yield return Pano();
        yield return TrielloConvo();
        yield return TrielloFight();
    }

    /// <summary>
    /// Sets the night shading back to 0.7 and stops the heartbeat loop that TrielloFight starts;
    /// the win branch only fades that sound's volume and never kills it.
    /// </summary>
    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", .7f);
        AudioHelper.KillSavedInstance("heartbeat");
    }

    /// <summary>
    /// Shots from any character other than the player are ignored, so the gunmen's scripted shots
    /// don't end the aiming phase.
    /// </summary>
    void OnTrielloShoot(GameObject shootingObj)
    {
        if (shootingObj == playerObject)
        {
            trielloShot = true;
        }
    }
    /// <summary>
    /// Registered on both gunmen, so a report from either one is enough.
    /// </summary>
    void OnTrielloHit()
    {
        trielloHit = true;
    }

    /// <summary>
    /// Freezes the player (gun and movement locked, scripted input) and puts both gunmen under
    /// script control; the night shading starts at 0.4, the value Pano ramps up from.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.LockMovement = true;

        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", .4f);

        // Keeps the background's left, right and top edges but moves the bottom border to
        // BOTTOM_BOUND.
        mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x, mapEngine.backgroundBounds.bounds.max.x, mapEngine.backgroundBounds.bounds.max.y, BOTTOM_BOUND);

        tony = SpawnSingleCharacter("tonySpawner", "tony");
        tony.CharacterInput.SwitchToScriptedMode();
        lanzetta = SpawnSingleCharacter("lanzettaSpawner", "lanzetta");
        lanzetta.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        yield return null;
    }

    IEnumerator Pano()
    {
        // Two zooms are measured: cameraBounds_start at the entry zoom, then native zoom is
        // applied only to read its bounds and size as the pan's end values before the start zoom
        // is set.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize * .65f;
        Bounds cameraBounds_start = GraphicsHelper.OrthographicBounds(mapEngine.MapCamera);
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        Bounds cameraBounds_end = GraphicsHelper.OrthographicBounds(mapEngine.MapCamera);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        mapEngine.DisableCameraBoundCheck = true;
        // The start y is the background top minus 65% of the entry half-height, which matches the
        // 65% start size, so the view's upper edge lines up with the background top.
        mapEngine.SnapToPosition(new Vector2(0f, mapEngine.backgroundBounds.bounds.max.y - cameraBounds_start.extents.y * .65f), false, false);
        mapEngine.ChangeCameraZoom(cameraSize_from);

        EnableCameraCursorTarget(false, false);
        yield return new WaitForSeconds(2f);

        float panoProgress = 0f;
        // Each frame lerps the target from that top position to the background bottom plus the
        // native half-height, so the final view's lower edge rests on the background bottom.
        // Shading goes 0.4 to 0.8 and zoom goes from start to native size; at progress 0.5 the
        // shading is 0.6.
        while (panoProgress < 1.0f)
        {
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, Mathf.Lerp((mapEngine.backgroundBounds.bounds.max.y - cameraBounds_start.extents.y * .65f), mapEngine.backgroundBounds.bounds.min.y + cameraBounds_end.extents.y, panoProgress)));
            mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", Mathf.Lerp(.4f, .8f, panoProgress));
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, panoProgress));
            // The last pass runs with progress just under 1, so the final lerped values are never
            // exactly the end values; the native zoom is therefore set again after the loop.
            panoProgress += Time.deltaTime * PANO_SPEED;
            yield return null;
        }

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);


        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(6, true);

        yield return new WaitForSeconds(1f);
    }

    IEnumerator TrielloConvo()
    {
        bool waitConvo = true;
        // The callback clears waitConvo when the dialogue closes, and the loop below polls it each
        // frame, so the standoff waits for the last line.
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "tony", localizedTextID = "sceneScript_e1_l7_2_duomo-00" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero_noGlasses_wounded", localizedTextID = "sceneScript_e1_l7_2_duomo-01" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "tony", localizedTextID = "sceneScript_e1_l7_2_duomo-02" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "lanzetta_desk", localizedTextID = "sceneScript_e1_l7_2_duomo-03" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero_noGlasses_wounded", localizedTextID = "sceneScript_e1_l7_2_duomo-04" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "lanzetta_desk", localizedTextID = "sceneScript_e1_l7_2_duomo-05" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "tony", localizedTextID = "sceneScript_e1_l7_2_duomo-06" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero_noGlasses_wounded", localizedTextID = "sceneScript_e1_l7_2_duomo-07" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "tony", localizedTextID = "sceneScript_e1_l7_2_duomo-08" },
                new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "lanzetta_desk", localizedTextID = "sceneScript_e1_l7_2_duomo-09" },
            },
            () => { waitConvo = false; },
            false,
            false
            );

        while (waitConvo)
            yield return null;

        lanzetta.CharacterInput.DrawGun();
        yield return new WaitForSeconds(.4f);
        tony.CharacterInput.DrawGun();
        yield return new WaitForSeconds(.5f);

        // Both the lock from ForcePlayerGunLock and LockGunDraw are cleared before the draw. The
        // player then faces straight up at PI/2 radians.
        AbortPlayerGunLock();
        playerCharacter.CharacterInput.LockGunDraw = false;
        playerCharacter.CharacterInput.DrawGun();
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * .5f);
        
        // Three rounds of swapping: Tony toggles between Lanzetta and the player, Lanzetta toggles
        // between the player and Tony, and the player's facing follows Tony's current target.
        // Waits lengthen each round; round i=2 waits 1.4 + 0.2 + 0.5 = 2.1 seconds.
        for (int i = 0; i < 3; ++i)
        {
            yield return new WaitForSeconds(1f + i * .2f);
            // Facing angles are in radians: 0 when aiming at Lanzetta, 1.75π when aiming at the
            // player.
            tony.CharacterInput.SetAimTarget(tony.CharacterInput.GetAimTarget() == lanzetta.transform ? playerCharacter.transform : lanzetta.transform);
            tony.CharacterInput.SetLookingDirection(tony.CharacterInput.GetAimTarget() == lanzetta.transform ? 0f : Mathf.PI * 1.75f);
            yield return new WaitForSeconds(.2f);
            lanzetta.CharacterInput.SetAimTarget(lanzetta.CharacterInput.GetAimTarget() == playerCharacter.transform ? tony.transform : playerCharacter.transform);
            lanzetta.CharacterInput.SetLookingDirection(lanzetta.CharacterInput.GetAimTarget() == tony.transform ? Mathf.PI : Mathf.PI * 1.25f);
            yield return new WaitForSeconds(.2f + i * .15f);
            if (tony.CharacterInput.GetAimTarget() == playerCharacter.transform)
            {
                playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * .25f);
            }
            else
            {
                playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * .75f);
            }
        }
    }

    IEnumerator TrielloFight()
    {
        MoveCamera(new Vector2(mapEngine.MapCamera.transform.position.x, playerCharacter.transform.position.y + 2.5f), 1f, null);

        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 1.5f);

        // Scaled frame time shrinks with the scale, so the slowdown eases as it goes; the loop
        // exits on the first frame where the scale is at or below 0.5.
        while (Time.timeScale > .5f)
        {
            Time.timeScale -= Time.deltaTime;
            yield return null;
        }

        // The heartbeat is stored under a name so the loss branch, the win fade and OnMapLeave can
        // reach the same instance.
        AudioHelper.SaveInstance("heartbeat", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_HEARTBEATH));
        AudioHelper.GetSavedInstance("heartbeat").setVolume(2);
        AudioHelper.GetSavedInstance("heartbeat").start();

        if (tony.CharacterInput.GunDrawn == false)
            tony.CharacterInput.DrawGun(null, false);

        if (lanzetta.CharacterInput.GunDrawn == false)
            lanzetta.CharacterInput.DrawGun(null, false);

        if (playerCharacter.CharacterInput.GunDrawn == false)
        {
            AbortPlayerGunLock();
            playerCharacter.CharacterInput.LockGunDraw = false;
            playerCharacter.CharacterInput.DrawGun(null, false);
        }

        // WaitForSeconds counts scaled time, so at about half speed this lasts about two real
        // seconds.
        yield return new WaitForSeconds(1f);

        // Hands aiming and firing back to the player but keeps movement locked; the aim starts at
        // the midpoint between the two gunmen.
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.LockMovement = true;
        playerCharacter.CharacterInput.SetAimTarget(tony.transform.position + (lanzetta.transform.position - tony.transform.position) * .5f);

        // The outcome is told by the hit event below, not by either gunman's health.
        tony.Health.Invulnerable = true;
        lanzetta.Health.Invulnerable = true;

        // Get bullets
        SingletonMonoBehaviour<BulletManager>.instance.OnShoot += OnTrielloShoot;

        // Get player hit
        tony.OnPlayerHit += OnTrielloHit;
        lanzetta.OnPlayerHit += OnTrielloHit;

        // Stays 0 in this method, so the crosshair distance alone picks the side in both the
        // aiming and the loss branches.
        int shootTargetTonyMemSafe = 0;
        float shootTimer = 0f;
        // 0 when the crosshair was last nearer Tony, 1 when it was nearer Lanzetta; on a win it
        // picks the achievement.
        int wonTriello = 0;

        do
        {
            // The aiming phase runs each frame until the player fires or shootTimer reaches
            // TRIELLO_MAX_TIME. With the scale near 0.5, the four seconds of scaled time last
            // about eight real seconds.
            if (trielloShot == false && shootTimer < TRIELLO_MAX_TIME)
            {
                shootTimer += Time.deltaTime;

                float distance_TonyPlayer = (tony.transform.position - playerCharacter.CharacterInput.aimCrosshair.transform.position).magnitude;
                float distance_LanzettaPlayer = (lanzetta.transform.position - playerCharacter.CharacterInput.aimCrosshair.transform.position).magnitude;

                // With the crosshair nearer Tony, Tony turns on Lanzetta and Lanzetta on the
                // player; otherwise Tony covers the player and Lanzetta turns on Tony. Distances
                // of 2 to Tony and 3 to Lanzetta give the first case and wonTriello 0.
                if (shootTargetTonyMemSafe == -1 || (shootTargetTonyMemSafe == 0 && distance_TonyPlayer < distance_LanzettaPlayer))
                {
                    tony.CharacterInput.SetAimTarget(lanzetta.transform);
                    tony.CharacterInput.SetLookingDirection(0);

                    lanzetta.CharacterInput.SetAimTarget(playerCharacter.transform);
                    lanzetta.CharacterInput.SetLookingDirection(Mathf.PI * 1.25f);

                    wonTriello = 0;
                }
                else
                {
                    tony.CharacterInput.SetAimTarget(playerCharacter.transform);
                    tony.CharacterInput.SetLookingDirection(Mathf.PI * 1.75f);

                    lanzetta.CharacterInput.SetAimTarget(tony.transform);
                    lanzetta.CharacterInput.SetLookingDirection(Mathf.PI);

                    wonTriello = 1;
                }

                yield return null;
                continue;
            }

            // This runs on the first frame after the shot or the timeout. A timeout, or a shot
            // with no hit reported by then, is a loss: the gunman covering the player fires at
            // them and the other gunman fires at his own target.
            if (shootTimer >= TRIELLO_MAX_TIME || trielloHit == false)
            {
                float distance_TonyPlayer = (tony.transform.position - playerCharacter.CharacterInput.aimCrosshair.transform.position).magnitude;
                float distance_LanzettaPlayer = (lanzetta.transform.position - playerCharacter.CharacterInput.aimCrosshair.transform.position).magnitude;

                AudioHelper.KillSavedInstance("heartbeat");

                // God mode is switched off around the two scripted shots and switched back on
                // afterward only if it had been on, so the cheat is not in effect while they are
                // fired.
                bool restoreGodMode = false;
                if (SingletonMonoBehaviour<GameCheats>.instance != null && SingletonMonoBehaviour<GameCheats>.instance.godMode)
                {
                    SingletonMonoBehaviour<GameCheats>.instance.godMode = false;
                    restoreGodMode = true;
                }

                if (shootTargetTonyMemSafe == 1 || (shootTargetTonyMemSafe == 0 && distance_TonyPlayer < distance_LanzettaPlayer))
                {
                    lanzetta.CharacterInput.SetAimTarget(playerCharacter.transform);
                    lanzetta.CharacterInput.SetLookingDirection(Mathf.PI);

                    ShootToCharacter(lanzetta, playerCharacter, BulletManager.BulletType.Pistol, true);
                    ShootToCharacter(tony, lanzetta, BulletManager.BulletType.Pistol, true);
                }
                else
                {
                    tony.CharacterInput.SetAimTarget(playerCharacter.transform);
                    tony.CharacterInput.SetLookingDirection(Mathf.PI * 1.25f);

                    ShootToCharacter(tony, playerCharacter, BulletManager.BulletType.Pistol, true);
                    ShootToCharacter(lanzetta, tony, BulletManager.BulletType.Pistol, true);
                }

                if (SingletonMonoBehaviour<GameCheats>.instance != null && restoreGodMode)
                    SingletonMonoBehaviour<GameCheats>.instance.godMode = true;

                // Leaving the loop ends TrielloFight, and with it Start.
                break;
            }

            // This is reached only when a hit was reported before the timeout.
            if (shootTimer < TRIELLO_MAX_TIME && trielloHit)
            {
                playerCharacter.CharacterInput.SwitchToScriptedMode();

                // A black overlay covers the screen. After a quarter second, culling masks of 0
                // stop both cameras drawing anything, and two pistol sounds play off screen 0.15 s
                // and then 0.25 s apart.
                SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 10f);
                yield return new WaitForSeconds(.25f);
                mapEngine.MapCamera.cullingMask = 0;
                mapEngine.BulletsCamera.cullingMask = 0;

                for (int i = 0; i < 2; ++i)
                {
                    AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_PISTOL);
                    yield return new WaitForSeconds(.15f + i * .1f);
                }

                // Reads the heartbeat volume back and lowers it by a quarter of the frame time on
                // each pass until it is at or below zero. The loop has no yield, so every pass
                // runs within the same frame.
                float heartbeatFactor = 2f;

                do
                {
                    AudioHelper.GetSavedInstance("heartbeat").getVolume(out heartbeatFactor);
                    AudioHelper.GetSavedInstance("heartbeat").setVolume(heartbeatFactor -= Time.deltaTime * .25f);
                }
                while (heartbeatFactor > 0);
                
                
                // Marks story level 8 complete and grants the achievement for whichever gunman the
                // crosshair was nearer on the last aiming frame.
                GameFlow.CurrentSession.SetStoryLevelCompletion(8);
                if (wonTriello == 0)
                    StatsManager.SetAchievementStatus(AchievementDictionary.IDs.FINALE_SHOOT_TONY);
                else
                    StatsManager.SetAchievementStatus(AchievementDictionary.IDs.FINALE_SHOOT_LANZETTA);

                yield return new WaitForSeconds(3f);

                // The credits scene loads by name after three seconds of scaled time.
                SceneManager.LoadScene("ClosingCreditsScene");
                break;
            }
        } while (true);
    }
}
