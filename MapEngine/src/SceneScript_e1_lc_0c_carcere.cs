/*
 * Runs a jail scene as one scripted sequence driven from Start: an optional motion comic, a bed
 * intro, walking up to a cell door, lights going out, a beating by guards, and a button-mash
 * minigame, ending in either the next level or a restart. Start chains the coroutines in order,
 * except SetIntroProp, which runs alongside and waits until enableIntroPropInput is set by
 * MotionComic or by Start itself. The shared beatPropInstance is created in PoliceBeatup and read
 * by BeatUpMinigame, so that order must hold. The static retry counter survives scene restarts and
 * changes both the opening and the minigame's difficulty and tutorial.
 */
using UnityEngine;
using System.Collections;

using FMOD.Studio;
using Globals;
using SessionManagement;
using GenericAnimator = Globals.AnimatorHashes.GenericAnimator;

public class SceneScript_e1_lc_0c_carcere : SceneScript {
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
    /// <summary>
    /// Counts failed minigame attempts. Being static, it keeps its value when the scene restarts on
    /// death. At 0 the motion comic plays; at 4 or more the mash popup is skipped and each press is
    /// worth 5% more.
    /// </summary>
    public static int beatupRetryCount = 0;

    /// <summary>
    /// Starting value of the boss bar: three 33-point segments, each matched to one player hit
    /// point.
    /// </summary>
    const int BEAT_HITPOINTS = 99;
    const float BEAT_INTERVAL = 0.1f;
    const float BEAT_DURATION = 30f;
    /// <summary>
    /// Base amount a mash press removes from hitProgress, scaled by deltaTime and by the current
    /// time slice.
    /// </summary>
    const float BEAT_BUTTON_PUSH_FACTOR = 4.5f;

    public MapObjectBehaviour beatdownProp;
    /// <summary>
    /// Created in PoliceBeatup and looked up again in BeatUpMinigame through its "Piero",
    /// "Policeman_R" and "Policeman_L" children.
    /// </summary>
    GameObject beatPropInstance;

    /// <summary>
    /// Gate that SetIntroProp polls; set at the end of MotionComic or at once by Start on a retry.
    /// </summary>
    bool enableIntroPropInput = false;

    public MotionComic.MotionComicData motionComicData;
    public MapObjectBehaviour jailIntroProps;
    MapObjectBehaviour introProp;

    protected override IEnumerator InitialSetup() {
		
		// Also passes the names that later lookups in scriptedObjects and scriptedCharacters use,
		// and sets the starting night level to 1.0.
		ForcePlayerGunLock();

        playerCharacter.CharacterInput.ForceWalk = true;

        FindObjectsByName("cellDoor5", "policeman3", "guard1", "guard2", "cellBed1");

        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 1.0f);

        yield return null;
    }

    IEnumerator SetIntroProp() {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Puts the player 4 units above the background's top edge, out of the playable area, until
        // the bed animation finishes.
        playerCharacter.transform.position = new Vector3(0, mapEngine.backgroundBounds.bounds.max.y + 4, 0);

        EnableCameraCursorTarget(false, false);

        mapEngine.SetTarget(new Vector2(0, 3));

        introProp = Instantiate<MapObjectBehaviour>(jailIntroProps, mapEngine.objectsRoot.transform);
        introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(0.875f, 0.65f, 0);

        // Runs in parallel with MotionComic, so the prop is placed early but only animates once
        // the comic and its dialogue are done.
        while (!enableIntroPropInput) {
            yield return null;
        }

        EnableCameraCursorTarget(false, false);
        mapEngine.SnapToPosition(new Vector2(0, 3), false, false);
        yield return new WaitForSeconds(0.5f);

        playerCharacter.CharacterInput.SetLookingDirection(0);

        introProp.GetComponent<Animator>().SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
        introProp.GetComponent<Animator>().SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);


        // Spins until the one-shot reaches its PermanentSprite state; with PermanentOneShot set,
        // the animator stays there.
        while (introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != GenericAnimator.States.PermanentSprite)
            yield return null;

        // Drops the player just below and left of the prop before hiding it, so control resumes
        // where the animation ends.
        playerCharacter.transform.position = introProp.transform.position + new Vector3(-0.45f, -0.45f, 0);

        introProp.gameObject.SetActive(false);

        yield return new WaitForSeconds(1.0f);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        EnableCameraCursorTarget(true, true);

        MusicPlayer.instance.ChangeMusicPart(2, true);
    }

    IEnumerator WaitCellApproach() {
        // Trigger zone is 90% of the door sprite's width and 2 units tall, centered 0.32 above the
        // sprite's center; for a door 1 unit wide that is 0.9 by 2. The loop ends once the
        // player's foot position is inside.
        Rect activationArea = new Rect {
            size = new Vector2(scriptedObjects["cellDoor5"].GetComponent<SpriteRenderer>().bounds.size.x * 0.9f, 2),
            center = new Vector2(scriptedObjects["cellDoor5"].GetComponent<SpriteRenderer>().bounds.center.x, scriptedObjects["cellDoor5"].GetComponent<SpriteRenderer>().bounds.center.y + 0.32f)
        };
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
            yield return null;
    }

    IEnumerator PoliceBeatup() {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        yield return new WaitForSeconds(1f);

        // Adds a "policechief" entry to scriptedCharacters, which is positioned below.
        SpawnSingleCharacter("policeman3", "policechief", TagDictionary.UNTAGGED);

        beatPropInstance = Instantiate<GameObject>(beatdownProp.gameObject, scriptedObjects["cellDoor5"].transform.position + new Vector3(0, 1.25f, 0), Quaternion.identity, mapEngine.objectsRoot.transform);

        Animator animator_piero = beatPropInstance.transform.Find("Piero").GetComponent<Animator>();
        Animator animator_policeman_R = beatPropInstance.transform.Find("Policeman_R").GetComponent<Animator>();
        Animator animator_policeman_L = beatPropInstance.transform.Find("Policeman_L").GetComponent<Animator>();

        // The policemen's LoopSelector is set only after the new instance has run one frame.
        yield return null;

        animator_policeman_R.SetInteger(GenericAnimator.Parameters.LoopSelector, 1);
        animator_policeman_L.SetInteger(GenericAnimator.Parameters.LoopSelector, 1);

        // The beatdown prop shows the player from here on, so the real character is disabled and
        // parked at the origin.
        playerCharacter.gameObject.SetActive(false);

        playerCharacter.transform.position = new Vector3(0, 0, 0);
        scriptedCharacters["guard1"].transform.position = beatPropInstance.transform.position + new Vector3(-0.1f, 0.3f, 0);
        // 4.712389 and 1.5707964 are 3π/2 and π/2, the same scale as the Mathf.PI given to
        // policechief.
        scriptedCharacters["guard1"].CharacterInput.SetLookingDirection(4.712389f);
        scriptedCharacters["guard2"].transform.position = beatPropInstance.transform.position + new Vector3(-0.25f, -0.5f, 0);
        scriptedCharacters["guard2"].CharacterInput.SetLookingDirection(1.5707964f);
        scriptedCharacters["policechief"].transform.position = beatPropInstance.transform.position + new Vector3(1.1f, -0.5f, 0);
        scriptedCharacters["policechief"].CharacterInput.SetLookingDirection(Mathf.PI);

        EnableCameraCursorTarget(false, false);

        Vector2 cellCenter = new Vector2(scriptedObjects["cellDoor5"].GetComponent<SpriteRenderer>().bounds.center.x, scriptedObjects["cellDoor5"].GetComponent<SpriteRenderer>().bounds.center.y + 1.25f);

        mapEngine.SetTarget(cellCenter);

        // Fades out the black overlay LightsOff left on screen.
        GameUI.instance.root_Overlay.HideOverlay(1f);

        yield return new WaitForSeconds(1f);


        LightSource[] lights = mapEngine.lightSourcesRoot.GetComponentsInChildren<LightSource>();
        foreach (LightSource light in lights)
            light.Switch(true);

        // Starts at 1.5, where LightsOff left the night factor, and eases to 1.25 at 2 per second,
        // about 0.125 seconds.
        float darkFactor = 1.5f;
        while (darkFactor > 1.25f) {
            darkFactor -= Time.deltaTime * 2f;
            mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", darkFactor);
            yield return null;
        }

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = false,
                portraitID = "policeman01",
                localizedTextID = "sceneScript_e1_lc_0c_carcere-02"
            }
        }, () => { waitConvo = false; });
        while (waitConvo) {
            yield return null;
        }
    }

    IEnumerator LightsOff() {
        LightSource[] lights = mapEngine.lightSourcesRoot.GetComponentsInChildren<LightSource>();
        foreach (LightSource light in lights)
            light.Switch(false);

        // Rises from 1.0 to 1.5 at 2 per second, about a quarter of a second, then the screen goes
        // black.
        float darkFactor = 1.0f;
        while (darkFactor < 1.5f) {
            darkFactor += Time.deltaTime * 2f;
            mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", darkFactor);
            yield return null;
        }

        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 8f);

        // The scream loops under the dialogue and is cut off after the music change; the null
        // checks skip it when no instance is created.
        EventInstance screamFX = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_CHARACTERS_STRANGLED);
        if (screamFX != null) {
            screamFX.setParameterValue("Strangle", 0f);
            screamFX.setPitch(0.9f);
            screamFX.setVolume(0.75f);
            screamFX.start();
        }

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = true,
                portraitID = "piero_jail",
                localizedTextID = "sceneScript_e1_lc_0c_carcere-03"
            }
        }, () => { waitConvo = false; });
        while (waitConvo) {
            yield return null;
        }

        MusicPlayer.instance.PlayMusic(MusicPlayer.CurrentMusicName, 4);

        if (screamFX != null) {
            screamFX.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
    }
    
    IEnumerator BeatUpMinigame() {
        GameCharacter dummyHealthCharacter = new GameObject("pieroDummyHealth").AddComponent<GameCharacter>();
        dummyHealthCharacter.CharacterInput.enabled = false;
        dummyHealthCharacter.CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
        dummyHealthCharacter.gameObject.SetActive(false);
        dummyHealthCharacter.LoadData(new CharacterData {
            hitPoints = BEAT_HITPOINTS
        });
        dummyHealthCharacter.transform.SetParent(mapEngine.objectsRoot.transform);
        UI_HealthBar bossBar = GameUI.instance.root_BossHealthBars.ShowBar("piero_jail", dummyHealthCharacter);

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Keeps the player from regaining hit points during the minigame, since their count sets
        // both the bar thresholds and the outcome.
        playerCharacter.Health.RechargeSpeed = 0f;

        float hitProgress = 0f;
        float elapsed = 0f;

        if (beatupRetryCount < 4) {
            Tutorial.instance.ShowPopup("TutorialPopup_Mash", 
                Camera.main.ViewportToWorldPoint(new Vector3(0.85f * Camera.main.rect.width, 0.65f * Camera.main.rect.height, 0)));
        }

        EventInstance screamFX = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_CHARACTERS_STRANGLED);
        if (screamFX != null) {
            screamFX.setParameterValue("Strangle", 0f);
            screamFX.setPitch(0.8f);
            screamFX.setVolume(0.25f);
            screamFX.start();
        }

        bool quoteSaid = false;
        bool quoteCleared = false;
        float defendStrength = 0f;

        Animator animator_piero = beatPropInstance.transform.Find("Piero").GetComponent<Animator>();
        Animator animator_policeman_R = beatPropInstance.transform.Find("Policeman_R").GetComponent<Animator>();
        Animator animator_policeman_L = beatPropInstance.transform.Find("Policeman_L").GetComponent<Animator>();

        animator_piero.SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);

        yield return null;

        animator_policeman_R.SetInteger(GenericAnimator.Parameters.LoopSelector, 2);

        // Waits for the intro one-shot to leave OneShot1 before the loop starts.
        while (animator_piero.GetCurrentAnimatorStateInfo(0).shortNameHash == GenericAnimator.States.OneShot1)
            yield return null;

        animator_piero.SetInteger(GenericAnimator.Parameters.LoopSelector, 1);

        // Ends when the player runs out of hit points or after 30 seconds survived, whichever
        // comes first.
        while (playerCharacter.Health.HitPoints > 0 && elapsed < BEAT_DURATION) {
            screamFX.setParameterValue("Strangle", 1f);

            // Damage pressure builds at one unit per second; reaching BEAT_INTERVAL (0.1) lands a
            // hit on the bar.
            hitProgress += Time.deltaTime;

            // Counts down from 3: 0–9.99 s gives 3, 10–19.99 s gives 2, 20–29.99 s gives 1. The
            // loop stops at 30, so 0 never occurs inside it.
            int elapsedSlice = 3 - Mathf.FloorToInt(elapsed / 10);
            
            // Fires once, at the 10-second mark; its 3-second duration callback sets quoteCleared,
            // which is awaited after the loop.
            if (elapsedSlice == 2 && !quoteSaid) {
                quoteSaid = true;

                this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                {
                    new MotionComicRPGConvo.RPGCOnvoData
                    {
                        left = false,
                        portraitID = "policeman01",
                        localizedTextID = "sceneScript_e1_lc_0c_carcere-04"
                    }, 
                    
                }, () => { quoteCleared = true; }, duration : 3);

                animator_policeman_L.SetInteger(GenericAnimator.Parameters.LoopSelector, 2);

            }

            // Gamepads mash the strangle button; keyboard players mash duck instead.
            if (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_STRANGLE) && playerCharacter.CharacterInput.ControlNames.UsedSuffix != CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD ||
                playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_DUCK) && playerCharacter.CharacterInput.ControlNames.UsedSuffix == CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD) {

                float k = BEAT_BUTTON_PUSH_FACTOR;

                // Presses are halved while the slice is below the player's hit points; for example
                // 2 hit points in slice 1 gives k = 2.25.
                if (elapsedSlice < playerCharacter.Health.HitPoints) {
                    k *= 0.5f;
                }

                if (beatupRetryCount >= 4) {
                    k *= 1.05f;
                }

                defendStrength += 0.5f * Time.deltaTime;
                // At 60 fps in slice 3 with k 4.5, one press removes about 0.016 × 4.5 × 3 ≈ 0.22,
                // against 0.016 added each frame.
                hitProgress -= Time.deltaTime * k * Mathf.Max(1, elapsedSlice);
                // Pushing hitProgress below -1 refills the bar to the top of the current segment,
                // player hit points × 33; at 2 hit points that is 66.
                if (hitProgress < 0 && hitProgress < -1) {
                    defendStrength += BEAT_INTERVAL;
                    hitProgress = 0;
                    dummyHealthCharacter.Health.HitPoints = playerCharacter.Health.HitPoints * 33;
                    bossBar.UpdateRestore(0, dummyHealthCharacter.Health.HitPoints);
                }
            }

            if (hitProgress >= BEAT_INTERVAL) {
                defendStrength -= BEAT_INTERVAL;

                // Usually 1 per tick, since hitProgress is reset to 0 after each tick and only
                // passes 0.1 by a frame's worth.
                int damage = Mathf.FloorToInt(hitProgress / BEAT_INTERVAL);
                dummyHealthCharacter.HitHealth(damage, Vector2.zero, Vector2.zero);

                // Segment floor is 99 − (4 − player hit points) × 33, so 3 hit points gives 66 and
                // 2 gives 33. Dropping to it costs the player one hit point, which lowers the
                // floor by 33 for the next segment.
                if (dummyHealthCharacter.Health.HitPoints <= BEAT_HITPOINTS - (4 - playerCharacter.Health.HitPoints) * 33) {
                    defendStrength -= 0.2f;

                    GameUI.instance.root_Overlay.FlashScreen(new Color(1f, 0.25f, 0.25f), 5f);

                    mapEngine.ShakeCamera(5, 3);
                    playerCharacter.HitHealth(1, Vector2.zero, Vector2.zero, true, true);

                    AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, playerCharacter.transform.position);

                } else if (dummyHealthCharacter.Health.HitPoints % 10 == 0) {
                    mapEngine.ShakeCamera(3, 2);
                    AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, playerCharacter.transform.position);
                }

                hitProgress = 0;
            }

            elapsed += Time.deltaTime;
            // Kept within −1 to 1; mash presses raise it and hits lower it, and its sign picks the
            // defending or beaten loop on the "Piero" animator.
            defendStrength = Mathf.Clamp(defendStrength, -1f, 1f);

            if (defendStrength > 0) {
                animator_piero.SetInteger(GenericAnimator.Parameters.LoopSelector, 2);

            } else {
                animator_piero.SetInteger(GenericAnimator.Parameters.LoopSelector, 1);
            }
                

            yield return null;
        }

        if (beatupRetryCount < 4) {
            Tutorial.instance.HideActivePopup("TutorialPopup_Mash");
        }

        bossBar.gameObject.SetActive(false);

        if (screamFX != null) {
            screamFX.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }

        elapsed = 0f;

        // Gives the 10-second quote up to 3 more seconds to clear; if the loop ended before 10
        // seconds, this just times out.
        while (!quoteCleared && elapsed < 3f) {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Surviving plays the guards' and prisoner's final one-shots and a closing line; losing
        // counts a retry before FadeOut restarts the scene.
        if (playerCharacter.Health.HitPoints > 0) {

            animator_policeman_L.SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
            animator_policeman_R.SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
            animator_policeman_L.SetTrigger(GenericAnimator.Parameters.OneShotTrigger2);
            animator_policeman_R.SetTrigger(GenericAnimator.Parameters.OneShotTrigger2);
            animator_piero.SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
            animator_piero.SetTrigger(GenericAnimator.Parameters.OneShotTrigger2);

            yield return new WaitForSeconds(2f);

            bool waitConvo = true;
            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData
                {
                    left = false,
                    portraitID = "policeman01",
                    localizedTextID = "sceneScript_e1_lc_0c_carcere-05"
                }, 

            }, () => { waitConvo = false; });
            while (waitConvo) {
                yield return null;
            }

        } else {
            beatupRetryCount++;

            yield return new WaitForSeconds(1);

            bool waitConvo = true;
            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData
                {
                    left = false,
                    portraitID = "policeman01",
                    localizedTextID = "sceneScript_e1_lc_0c_carcere-01"
                },

            }, () => { waitConvo = false; });
            // Also stops waiting if the motion comic root is turned off, so a closed comic does
            // not leave this loop stuck.
            while (waitConvo && motionComic.rootObject.activeSelf) {
                yield return null;
            }
        }
    }

    IEnumerator FadeOut(bool dead) {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Both outcomes fade to dark red: surviving waits 4 seconds and loads nextLevelDescriptor,
        // death waits 1.5 seconds and restarts this scene with the retry count kept.
        if (!dead) {
            GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, new Color(0.5f, 0f, 0f), 0.35f);
            yield return new WaitForSeconds(4.0f);
            GameFlow.LoadLevel(nextLevelDescriptor);
        }
        else {
            GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, new Color(0.5f, 0.0f, 0.0f), 0.75f);
            yield return new WaitForSeconds(1.5f);
            FootSceneInitializer.instance.RestartCurrentScene();
        }
    }
    
    protected override void OnMapLeave() {
        base.OnMapLeave();
        // Sets _NightFactor to 0.7 on leaving, replacing the 1.0 to 1.5 values this scene uses.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
    }

    IEnumerator MotionComic() {
        int originalCullingMask = mapEngine.MapCamera.cullingMask;
        // A culling mask of 0 makes the map camera render no layers while the comic is on screen;
        // the mask is restored only after the black overlay has been up for 2 seconds.
        mapEngine.MapCamera.cullingMask = 0;

        bool finished = false;
        ShowMotionComic_InGame(motionComicData, mapEngine.MapCamera.transform.position, new Color(31.0f / 255.0f, 33.0f / 255.0f, 33.0f / 255.0f), choice => finished = true);

        while (!finished)
            yield return null;

        // The comic may already have left the player script-controlled, so the switch is only made
        // when needed.
        if(playerCharacter.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled) {
            playerCharacter.CharacterInput.SwitchToScriptedMode();
        }

        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);

        yield return new WaitForSeconds(2f);

        mapEngine.MapCamera.cullingMask = originalCullingMask;

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = false,
                portraitID = "policeman01",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-04"
            }
        }, () => { waitConvo = false; });
        while (waitConvo) {
            yield return null;
        }

        // Clears the retry count before the dialogue that follows.
        beatupRetryCount = 0;

        yield return new WaitForSeconds(1f);

        waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = false,
                portraitID = "policeman01",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-05"
            }
        }, () => { waitConvo = false; });
        while (waitConvo) {
            yield return null;
        }

        yield return new WaitForSeconds(1f);

        GameUI.instance.root_Overlay.HideOverlay(0.5f);

        // Releases SetIntroProp, which snaps the camera and plays the bed animation.
        enableIntroPropInput = true;
    }
    
    IEnumerator Start() {
        yield return Initialize(Globals.SceneType.FootScene);

        // Not yielded: it waits on enableIntroPropInput while the lines below decide how the flag
        // gets set.
        StartCoroutine(SetIntroProp());

        // First attempts play the motion comic, which sets the flag at its end; retries skip it
        // and set the flag at once.
        if (beatupRetryCount == 0) {
            yield return MotionComic();
        } else {
            enableIntroPropInput = true;
        }

        yield return StartCoroutine(WaitCellApproach());

        yield return StartCoroutine(LightsOff());

        yield return StartCoroutine(PoliceBeatup());

        yield return BeatUpMinigame();

        // The player's hit points at the end of the minigame decide between loading the next level
        // and restarting.
        yield return FadeOut(playerCharacter.Health.HitPoints <= 0);
    }
}
