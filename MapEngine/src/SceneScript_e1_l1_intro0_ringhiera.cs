/*
 * Scripts the opening foot scene. After base initialization it starts a level-skip listener and
 * plays the bike dismount. It then waits for the player to walk up to the "torinese" object and
 * runs a two-part conversation around a camera zoom, a gag animation and an intro popup. The
 * coroutines run in sequence from Start and share the scriptedObjects dictionary, which is filled
 * by name lookups in InitialSetup or just before use. Each cutscene puts player input into
 * scripted mode and restores it at the end. Setup also clears the intro1 scene's static event
 * flags.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class SceneScript_e1_l1_intro0_ringhiera : SceneScript
{
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    /// <summary>
    /// Steps run strictly in order: the dismount must finish before the approach check begins, and
    /// only the skip listener runs alongside as its own coroutine.
    /// </summary>
    System.Collections.IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);

        StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 1));

        yield return BikeDismount();
        yield return WaitTorineseApproach();
    }


    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        // Registers both objects up front, and the later coroutines still look each one up again
        // if it is missing.
        FindObjectsByName(new string[] { "torinese", "introBike" });

        // The intro1 flags are static and survive scene loads, so clearing them here makes the
        // next scene replay its quotes, boss intro and boss conversation after every pass through
        // this one.
        SceneScript_e1_l1_intro1_ringhiera.eventShown_bartenderQuote1 = false;
        SceneScript_e1_l1_intro1_ringhiera.eventShown_bartenderQuote2 = false;
        SceneScript_e1_l1_intro1_ringhiera.eventShown_bossIntro = false;
        SceneScript_e1_l1_intro1_ringhiera.eventShown_bossConvo = false;

        yield return null;
    }


    IEnumerator BikeDismount()
    {
        // If the bike is still not found after this retry, the whole dismount is skipped and the
        // player keeps normal control.
        if (!scriptedObjects.ContainsKey("introBike"))
            FindObjectByName("introBike", "introBike");

        if (scriptedObjects.ContainsKey("introBike"))
        {
            // initiate player scripted controls
            playerCharacter.CharacterInput.SwitchToScriptedMode();

            // protagonist is shown after initial jump with bike
            var introBikeAnimator = scriptedObjects["introBike"].GetComponent<Animator>();
            introBikeAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
            EnableCameraCursorTarget(false, false);
            mapEngine.SnapToPosition(scriptedObjects["introBike"].transform.position);

            // delay
            yield return new WaitForSeconds(0.35f);

            // play the animation for the bike descending the ramp (dismounting)
            introBikeAnimator.SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, -1.0f);
            // Starting at normalized time 0.3 with a speed multiplier of -1 runs the clip
            // backwards toward its start, so the loop below waits for normalizedTime to fall to
            // zero.
            introBikeAnimator.Play(Globals.AnimatorHashes.GenericAnimator.States.OneShot1, 0, 0.3f);

            // Pauses one frame because Animator.Play takes effect on the next update, so reading
            // the state info now would still report the previous state.
            yield return null;

            // wait for the animation
            while (introBikeAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime > 0.0f)
                yield return null;

            // Forward speed is restored after the reset to Idle so later plays of the bike's
            // animations do not run reversed.
            introBikeAnimator.Play(Globals.AnimatorHashes.GenericAnimator.States.Idle, 0, 0.0f);
            introBikeAnimator.SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, 1.0f);
            introBikeAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

            // move player into place, add simple displacement to avoid going backwards against the slanted ramp
            playerObject.transform.position = scriptedObjects["introBike"].transform.position + new Vector3(0.1f, 0.1f, 0.0f);
            playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.right);

            // Control comes back only after the player has been placed, so no input acts on the
            // old position.
            playerCharacter.CharacterInput.RestoreFromScriptedMode();
            EnableCameraCursorTarget(true, true);
        }
    }


    IEnumerator WaitTorineseApproach()
    {
        if (!scriptedObjects.ContainsKey("torinese"))
            FindObjectByName("torinese", "torinese");

        if (scriptedObjects.ContainsKey("torinese"))
        {
            // Size is set before center because Rect's size setter keeps the minimum corner, and
            // the center setter then moves the box into place. Example: torinese at (10, 5) gives
            // center (10.25, 4.5) and a box spanning x 9.25 to 11.25 and y 3.75 to 5.25.
            Rect torineseActivatioRect = new Rect()
            {
                size = new Vector2(2.0f, 1.5f),
                center = scriptedObjects["torinese"].transform.position + new Vector3(0.25f, -0.5f, 0.0f)
            };

            // Polled once per frame. The box is fixed when it is built, so it does not follow the
            // character if the character moves.
            while (!torineseActivatioRect.Contains(playerCharacter.CharacterInput.FootPosition))
                yield return null;

            // disable player controls
            playerCharacter.CharacterInput.SwitchToScriptedMode();
            // Atan2 of the vector from player to torinese gives the facing angle in radians, so
            // the player turns toward the character.
            playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2((scriptedObjects["torinese"].transform.position - playerObject.transform.position).y, (scriptedObjects["torinese"].transform.position - playerObject.transform.position).x), false); // force player to turn to wait for the boss
            // prevent from leaving the level
            FindWarpZone("exitPoint").HideArrow();
            // The exit stays deactivated through both dialogues and the intro, and is switched
            // back on only after the second conversation.
            FindWarpZone("exitPoint").gameObject.SetActive(false);

            // approach dialogue
            bool waitConvo = true;
            // The callback clears the local flag, which the loop below polls to block until the
            // dialogue calls back.
            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l1_intro0_ringhiera-00" },
            },
                delegate ()
                {
                    waitConvo = false;
                });

            while (waitConvo)
                yield return null;

            yield return TorineseIntro();

            // second part of convo, "insult" dialogue
            waitConvo = true;
            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro0_ringhiera-01" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l1_intro0_ringhiera-02" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro0_ringhiera-03" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l1_intro0_ringhiera-04" },
            },
                delegate ()
                {
                    waitConvo = false;
                });

            while (waitConvo)
                yield return null;

            // make level exit arrow appear again
            FindWarpZone("exitPoint").gameObject.SetActive(true);
            FindWarpZone("exitPoint").arrowTimeout = 4.0f;

            // enable player controls
            playerCharacter.CharacterInput.RestoreFromScriptedMode();
        }
    }


    /// <summary>
    /// Pans and zooms the camera onto torinese, plays its gag animation, shows the character intro
    /// popup with time frozen, then resets zoom and camera targeting.
    /// </summary>
    IEnumerator TorineseIntro()
    {
        yield return new WaitForSeconds(0.5f);

        #region Camera lead-in to character
        Vector2 cameraStartingPosition = mapEngine.MapCamera.transform.position;
        Vector2 cameraTarget = scriptedObjects["torinese"].transform.position;
        float cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;

        MoveCamera(cameraTarget, 0.65f, null, 2.0f);

        float cameraSize_from = mapEngine.MapCamera.orthographicSize;

        // Switching to X2 here only serves to read the target orthographic size. The loop below
        // then drives the size from the old value to that target.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        float progress = 0.0f;

        while (progress < 1.0f)
        {
            // Progress grows by four per second, so the zoom takes about 0.25 s (about 15 frames
            // at 60 fps). Mathf.Lerp clamps the final overshoot past 1.
            progress += Time.deltaTime * 4.0f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            yield return null;
        }

        // Snaps to the exact X2 mode after the manual interpolation.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        #endregion

        // play gag animation
        scriptedObjects["torinese"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        // PermanentOneShot is set before the trigger fires, and the loop below waits until the
        // animator reports the PermanentSprite state.
        scriptedObjects["torinese"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        while (scriptedObjects["torinese"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
            yield return null;

        yield return new WaitForSeconds(0.5f);

        // boss intro warning popup
        Time.timeScale = 0.0f;
        bool wait = true;
        GameUI.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, gameObject, Vector3.zero, delegate { wait = false; }, "torinese");

        // Waits frame by frame because WaitForSeconds uses scaled time and would never finish
        // while timeScale is 0.
        while (wait)
            yield return null;

        // Restored only after the popup callback has run. Without this line the game would stay
        // frozen.
        Time.timeScale = 1.0f;

        scriptedObjects["torinese"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        scriptedObjects["torinese"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

        // reset camera
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        EnableCameraCursorTarget(true, true);
        mapEngine.DisableCameraBoundCheck = false;
    }


    private void OnDrawGizmos()
    {
        Gizmos.DrawCube(scriptedObjects["torinese"].transform.position + new Vector3(0.25f, -1f, 0.0f), new Vector3(2.0f, 2.0f));
    }
}
