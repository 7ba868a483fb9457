/*
 * Runs a dock level's on-foot scene. After Initialize, Start queues one NPC line and starts the
 * split-sign tutorial. On a fresh load, with no checkpoint position stored, it also shows corner
 * text, waits for the first bullet to change the music, and watches for the checkpoint.
 * InitialSetup can move the spawn, the molotov and the checkpoint when a stored motion-comic
 * choice equals 1. It registers the props and clears ricochet on map objects, saving each old type
 * in savedRicochetTypes. SplitSignTutorial hands those types back once its paused overlay closes.
 * The other coroutines poll player state every frame to show or hide tutorial popups.
 */
using UnityEngine;
using System.Collections;
using SessionManagement;
using System.Collections.Generic;
using System;

public class SceneScript_e1_l3_0_darsena : SceneScript
{
    const bool SHORT_SHOWCASE_VERSION = true;
    /// <summary>
    /// Used both as the object name passed to FindObjectByName and as the key into
    /// scriptedCharacters.
    /// </summary>
    const string STRANGLE_ENEMY_ID_SOUTH = "firstEnemy_S";

    /// <summary>
    /// Set once the strangle tutorial sees its end condition; it stops the first loop in
    /// StrangleTutorial.
    /// </summary>
    bool tutorialComplete_strangle = false;

    bool alternateStart = false;

    /// <summary>
    /// InitialSetup replaces this for the interior start, and CheckpointCheck measures against
    /// whichever value it holds.
    /// </summary>
    Vector3 CHECKPOINT_POS = new Vector3(4.81f, -2.125f, 0f);
    Vector3 ALT_SPAWN_POSITION = new Vector3(-15.65f, 1.9f, 0f);
    Vector3 ALT_POSITION_MOLOTOVPOWERUP = new Vector3(-15.39f, -2.28f, 0f);

    // Ricochet types cleared during setup, restored when the split sign tutorial ends.
    private Dictionary<MapObject, RicochetSurface.RicochetSurfaceType> savedRicochetTypes = new Dictionary<MapObject, RicochetSurface.RicochetSurfaceType>();

    IEnumerator Start()
    {
        // Everything after this line runs only once Initialize has finished.
        yield return Initialize(Globals.SceneType.FootScene);

        // Speaker ids and line keys are parallel arrays: one NPC paired with one localized line.
        StartCoroutine(ConversationQueue(new string[]
            {
                "NPC_smokingDude"
            },
            new string[]
            {
                "sceneScript_e1_l3_0_darsena-00"
            },
            0.75f, new float[] { 2.7f }
        ));

        StartCoroutine(SplitSignTutorial());

        // A resumed checkpoint load skips the level's corner title.
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
        {
            SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowCornerText(
                I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l3_0_darsena"),
                3f);
        }
        
        // These watchers are only needed on a fresh load; a resumed load already has its
        // checkpoint and music part.
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
        {
            StartCoroutine(WaitMusicChange());
            StartCoroutine(CheckpointCheck());
        }
    }

    protected override IEnumerator InitialSetup()
    {
        // Both the null dictionary and the missing key are checked before indexing, since indexing
        // a missing key throws.
        if (GameFlow.CurrentSession.MotionComicChoices != null && GameFlow.CurrentSession.MotionComicChoices.ContainsKey("mc_lv03-prelude_08-choice"))
        {
            if (GameFlow.CurrentSession.MotionComicChoices["mc_lv03-prelude_08-choice"] == 1)//opta el interior
            {
            	// The alternate spawn applies only on a fresh load; a checkpoint load keeps the
            	// checkpoint's spawn.
            	if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
                {
                alternateStart = true;

                playerObject.transform.position = ALT_SPAWN_POSITION;

                GameObject go = FindObjectByName("molotov", "molotov");
                // With the null check, the scene still sets up if no molotov object is found.
                if (go != null)
                {
                    go.transform.position = ALT_POSITION_MOLOTOVPOWERUP;
                }

                // Moves the checkpoint to suit the alternate route the player starts on.
                CHECKPOINT_POS = new Vector3(5.14f, 1.73f, 0f);
                }
            }
        }

        // Load Props
        FindObjectByName("tutorialSign", "tutorialSign");
        // SplitSignTutorial reads scriptedObjects["splitSign"], so this lookup has to succeed
        // before that coroutine runs.
        FindObjectByName("splitSign", "splitSign");
        FindObjectByName("tutorialCrate_N", "tutorialCrate_N");
        FindObjectByName("tutorialCrate_S1", "tutorialCrate_S1");
        FindObjectByName("tutorialCrate_S2", "tutorialCrate_S2");

        // Remove object ricochet elements from this scene to avoid having to set
        // them back (by searching for each one of them) when this scene is over
        foreach (Transform t in mapEngine.objectsRoot.transform)
        {
            // SplitSignTutorial later gives each object cleared here its saved type back.
            if (t.GetComponent<MapObject>() != null && t.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None)
            {
                // Split-mode ricochet areas are switched off as a whole object, besides having
                // their type cleared below.
                if (t.GetComponent<MapObject>().ricochetArea != null && t.GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().ricochetMode == RicochetSurface.RicochetMode.Split)
                    t.GetComponent<MapObject>().ricochetArea.gameObject.SetActive(false);

                // Only objects whose type was not None are saved, keyed by MapObject, so the
                // restore loop touches exactly these.
                savedRicochetTypes[t.GetComponent<MapObject>()] = t.GetComponent<MapObject>().ricochetType;
                t.GetComponent<MapObject>().ricochetType = RicochetSurface.RicochetSurfaceType.None;
            }
        }

        if (GameFlow.CurrentSession != null)
            GameFlow.CurrentSession.SetStoryLevelStart(4);

        yield return null;
    }

    IEnumerator SplitSignTutorial()
    {
        // Waits while the sign lies right of the camera's visible edge or farther than 95% of
        // weapon range. Squares are compared to avoid a square root: with range 10 the limit is
        // 9.5, so it waits while the squared distance exceeds 90.25.
        while (scriptedObjects["splitSign"].transform.position.x > GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x ||
            ((Vector2)playerCharacter.transform.position - (Vector2)scriptedObjects["splitSign"].transform.position).sqrMagnitude > Mathf.Pow(playerCharacter.CharacterInput.WeaponData.range * .95f, 2f))
        {
            yield return null;
        }

        // The player can neither be hurt nor act while the camera tours the sign.
        playerCharacter.Health.Invulnerable = true;
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        yield return null;
        // Sizes are read before and after the X2 zoom so the loop can ease between them. Progress
        // starts at 0, so the first frame snaps back to the old size.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        float cameraOriginalSpeed = mapEngine.LerpSpeed;
        // Halves the follow speed so the pan to the sign is slower.
        mapEngine.LerpSpeed = cameraOriginalSpeed * 0.5f; 

        EnableCameraCursorTarget(false, false);

        float progress = 0f;
        Vector2 target = scriptedObjects["splitSign"].transform.position + new Vector3(0.5f, -0.4f);
        float elapsed = 0f;
        // Ends when the zoom ease is done and the camera is within 0.5 units of the target, or
        // after 4 seconds. Progress gains 6 per unscaled second, so the zoom takes about 1/6 s.
        // Mathf.Lerp clamps progress above 1.
        while ((progress < 1f || ((Vector2)mapEngine.MapCamera.transform.position - target).magnitude > 0.5f) && elapsed < 4f)
        {
            mapEngine.SetTarget(target);
            progress += Time.unscaledDeltaTime * 6f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            elapsed += Time.deltaTime;

            yield return null;
        }

        // Sets the exact X2 size after the eased values.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        mapEngine.LerpSpeed = cameraOriginalSpeed;

        // This scaled-time wait has to come before timeScale is set to 0, or it would never end.
        yield return new WaitForSeconds(0.6f);
        Time.timeScale = 0;
        bool wait = true;
        // The callback clears wait when the overlay is dismissed. The per-frame loop below keeps
        // running at timeScale 0.
        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.OverlayIntro, gameObject, default(Vector3), () => { wait = false; }, "sign_split");
        while (wait)
        {
            yield return null;
        }

        playerCharacter.Health.Invulnerable = false;
        Time.timeScale = 1f;

        // Reverses the setup loop: re-enables split areas and gives back each saved ricochet type.
        foreach (Transform t in mapEngine.objectsRoot.transform)
        {
            if (t.GetComponent<MapObject>() != null && savedRicochetTypes.ContainsKey(t.GetComponent<MapObject>()))
            {
                if (t.GetComponent<MapObject>().ricochetArea != null && t.GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().ricochetMode == RicochetSurface.RicochetMode.Split)
                    t.GetComponent<MapObject>().ricochetArea.gameObject.SetActive(true);

                t.GetComponent<MapObject>().ricochetType = savedRicochetTypes[t.GetComponent<MapObject>()];
            }
        }
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        EnableCameraCursorTarget(true, false);
        mapEngine.DisableCameraBoundCheck = false;

        // Player control comes back only after the camera, cursor target and ricochet state are
        // restored.
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    IEnumerator CheckpointCheck()
    {
        // Distance is measured in 2D, so z is ignored; the trigger radius is 2 units.
        while (((Vector2)playerObject.transform.position - (Vector2)CHECKPOINT_POS).magnitude > 2f)
        {
            yield return null;
        }
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
        {
            // Saves once with music part 3, the same part WaitMusicChange switches to.
            FootSceneInitializer.SaveCheckpoint(CHECKPOINT_POS, 1);
            SingletonMonoBehaviour<MusicPlayer>.instance.SaveDefaultMusicPart(3);
        }
    }

    /// <summary>
    /// Runs until the player's x reaches xTarget. In the last 0.75 units before it, while not
    /// vaulting, the duck popup shows until ducking has been held for 0.25 s in a row; then the
    /// vault popup shows. Letting go of duck sets the timer back to 0, which brings the duck popup
    /// back.
    /// </summary>
    IEnumerator VaultTutorial(float xTarget)
    {
        float duckTime = 0f;
        while (playerObject.transform.position.x < xTarget)
        {
            bool popupShown = false;
            if (playerObject.transform.position.x >= xTarget - 0.75f)
            {
                if (playerObject.transform.position.x < xTarget && !scriptedCharacters["player"].CharacterInput.IsVaulting)
                {
                    if (duckTime < 0.25f)
                    {
                        float headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
                        SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Duck", playerObject.transform.position + Vector3.up * headOffset, playerObject.transform, Vector2.up * headOffset, false, true);

                        if (scriptedCharacters["player"].CharacterInput.IsDucking)
                        {
                            duckTime += Time.deltaTime;
                        }
                        else
                        {
                            duckTime = 0f;
                        }
                    }
                    else
                    {
                        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Duck");

                        float headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
                        SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Vault", playerObject.transform.position + Vector3.up * headOffset, playerObject.transform, Vector2.up * headOffset, false, true);

                        if (!scriptedCharacters["player"].CharacterInput.IsDucking)
                        {
                            duckTime = 0f;
                        }
                    }
                    popupShown = true;
                }
            }
            // Outside the trigger zone, or while vaulting, both popups are hidden.
            if (!popupShown)
            {
                SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Duck");
            
                SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Vault");
            }

            yield return null;
            // After each frame a drawn gun is holstered, so the gun stays away for the whole
            // section.
            if (scriptedCharacters["player"].CharacterInput.GunDrawn)
            {
                scriptedCharacters["player"].CharacterInput.HolsterGun(null); ;
            }
        }
        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Duck");
        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Vault");
    }

    /// <summary>
    /// The first phase ends when the enemy is dead, has any awareness of the player above 0, or is
    /// being strangled by the player.
    /// </summary>
    IEnumerator StrangleTutorial()
    {
        FindObjectByName(STRANGLE_ENEMY_ID_SOUTH, STRANGLE_ENEMY_ID_SOUTH);

        // The enemy's awareness map is keyed by the instance ID of the player's character
        // component.
        int playerInstanceID = scriptedCharacters["player"].GetInstanceID();

        // Mutes the enemy for the tutorial.
        scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].CharacterInput.Mute = true;
        while (!tutorialComplete_strangle)
        {
            if (scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].Health.HitPoints <= 0 ||
                (scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerInstanceID) &&
                scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].CharacterInput.AIBrain.AwarnessMap[playerInstanceID] > 0f) ||
                scriptedCharacters["player"].CharacterInput.IsStrangling)
            {
                tutorialComplete_strangle = true;
            }

            // The strangle prompt shows above the enemy's head only while the player is within 3
            // units of it.
            if (((Vector2)playerObject.transform.position - (Vector2)scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].transform.position).magnitude < 3f)
            {
                float headOffset = scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].renderer_top.bounds.extents.y * 1.1f;
                SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Strangle", scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].transform.position + Vector3.up * headOffset, scriptedCharacters[STRANGLE_ENEMY_ID_SOUTH].transform, Vector2.up * headOffset);
            }
            else
            {
                SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Strangle");
            }

            yield return null;
        }
        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Strangle");

        // Second phase: while a strangle lasts, the push prompt shows above the player's head.
        while (scriptedCharacters["player"].CharacterInput.IsStrangling)
        {
            float headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
            SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_StranglePush", playerObject.transform.position + Vector3.up * headOffset, playerObject.transform, Vector2.up * headOffset);
            yield return null;
        }
        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_StranglePush");
        // Gun drawing is unlocked only after the strangle prompts are gone.
        scriptedCharacters["player"].CharacterInput.LockGunDraw = false;
    }

    IEnumerator WaitMusicChange()
    {
        // Any active bullet in the pool counts as the first shot, from whoever fired it.
        while (SingletonMonoBehaviour<BulletManager>.instance.bulletPool.GetActiveInstances() == 0)
        {
            yield return null;
        }
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(3, true);
    }

    IEnumerator FireTutorial()
    {
        // Waits for a drawn gun, then pauses 0.5 s.
        while (!scriptedCharacters["player"].CharacterInput.GunDrawn)
        {
            yield return null;
        }
        yield return new WaitForSeconds(0.5f);

        // The popup stays until two rounds are spent or the player passes x = 0. With maxAmmo 6 it
        // stays while ammo is above 4.
        while (scriptedCharacters["player"].CharacterInput.AmmoCount > scriptedCharacters["player"].CharacterInput.WeaponData.maxAmmo - 2 && playerObject.transform.position.x < 0f)
        {
            float headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
            SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Fire", playerObject.transform.position + Vector3.up * headOffset, playerObject.transform, Vector2.up * headOffset);
            yield return null;
        }
        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Fire");
    }

    IEnumerator ReloadTutorial()
    {
        // Waits for an empty weapon, pauses 0.35 s, then shows the reload popup until ammo is
        // above 0.
        while (scriptedCharacters["player"].CharacterInput.AmmoCount > 0)
        {
            yield return null;
        }
        yield return new WaitForSeconds(0.35f);
        while (scriptedCharacters["player"].CharacterInput.AmmoCount <= 0)
        {
            float headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
            SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Reload", playerObject.transform.position + Vector3.up * headOffset, playerObject.transform, Vector2.up * headOffset);
            yield return null;
        }
        SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Reload");
    }



}
