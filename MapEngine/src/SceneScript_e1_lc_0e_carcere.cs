/*
 * Stages a variant of the jail opening with a conversation first. Start runs SetIntroProp
 * alongside, but the prop ignores input until IntroConvo's dialogue closes and
 * enableIntroPropInput is set. Start then polls until the player leaves ScriptControlled mode,
 * hides the walking inmates, awaits the camera zoom-out and finally sends talkingInmate to the
 * exit. InitialSetup neutralises enemies and blinds and turns talkingInmate; the night factor is
 * 0.33 here and 0.7 on leaving.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Globals;
using I2.Loc;

public class SceneScript_e1_lc_0e_carcere : SceneScript
{
    #region PUBLIC VARIABLES

    //
    // Images
    //
    public MapObjectBehaviour[] jailIntroProps;

    #endregion

    #region PRIVATE VARIABLES

    private const float CELL_DOOR_LINE = 0.5f;

    MapObjectBehaviour introProp;
    /// <summary>
    /// Starts false so SetIntroProp's input waits cannot end during the conversation; Start sets it
    /// true once IntroConvo returns.
    /// </summary>
    bool enableIntroPropInput = false;

    #endregion 

    #region CORE

    //NOTE: Instantiate objects on Start() rather than InitialSetup().
	IEnumerator Start()
	{
		yield return base.Initialize(Globals.SceneType.FootScene);

        // Started, not awaited: the prop appears and loops while the conversation below plays.
        StartCoroutine(SetIntroProp());
        yield return IntroConvo();

        enableIntroPropInput = true;
        // Waits until the player's controller is no longer ScriptControlled; both SetIntroProp and
        // IntroConvo switch it to scripted mode, and SetIntroProp restores it after the get-up.
        while (playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled)
            yield return null;

        // Runs synchronously and hides the other inmates before the zoom.
        InmateWalks();
		// ZoomOut is yielded here, so talkingInmate only starts walking after the zoom finishes.
		yield return ZoomOut();

        StartCoroutine(InmateWalk(scriptedCharacters["talkingInmate"]));
	}

    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        // Night factor 0.7 on leave, replacing this scene's 0.33.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
    }

  
    #endregion

    #region INITIAL SETUP

	protected override IEnumerator InitialSetup()
	{
        //Force combat stance to off
        ForcePlayerGunLock();

        //Force walk to on
        playerCharacter.CharacterInput.ForceWalk = true;

        //
        // Find objects in scene by their names
        //
        FindObjectsByName(new string[] { "cellBed1", "talkingInmate" });

        // Every ENEMY-tagged object is untagged, its brain marked not alive, an AI controller
        // switched to Idle, and its mass set to float.MaxValue; the cast to object makes the brain
        // test a plain reference null check.
        foreach (GameObject go in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
        {
            go.tag = TagDictionary.UNTAGGED;

            if (go.GetComponent<CharacterInput>() != null)
            {
                if ((object)go.GetComponent<CharacterInput>().AIBrain != null) go.GetComponent<CharacterInput>().AIBrain.Alive = false;
                if (go.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.AI) go.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.Idle;
            }
            if (go.GetComponent<Rigidbody2D>() != null) go.GetComponent<Rigidbody2D>().mass = float.MaxValue;

        }

        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.33f);

        // Blind is set on talkingInmate and it is faced to 90 degrees; the key comes from the
        // FindObjectsByName call above.
        scriptedCharacters["talkingInmate"].CharacterInput.Blind = true;
        scriptedCharacters["talkingInmate"].CharacterInput.SetLookingDirection(90.0F * Mathf.Deg2Rad, false);

        yield return null;
    }

    #endregion

    #region INTRO PROP
    //
    // Spawn proper intro prop according to index
    //
    IEnumerator SetIntroProp()
    {
        //Make player scripted
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Player parked 4 units above the background's top while the prop stands in.
        playerCharacter.gameObject.transform.position = new Vector3(0, mapEngine.backgroundBounds.bounds.max.y + 4F, 0);

        //Show the sprite at the bottom of the cell, so the player thinks he fell
        //THIS WILL ALSO FORBID CAMERA TARGETING!
        EnableCameraCursorTarget(false, false);
        //Set target to top of the next floor, so the camera stays in place as the sprite rolls
        mapEngine.SetTarget(new Vector2(0, 2.0F));

        //Selecting proper prop
        int randomIndex = Random.Range(0, jailIntroProps.Length);

        // Index 0 to Length-1, so the array needs at least one entry; the "(Clone)" suffix is
        // stripped before the switch, and any other name skips straight to the wait.
        introProp = (MapObjectBehaviour)Object.Instantiate(jailIntroProps[randomIndex], mapEngine.objectsRoot.transform);

        switch (introProp.name.Replace("(Clone)", string.Empty))
        {
            case "char01_jail_getup":

                introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(0.875F, 0.650F, 0F);
                introProp.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

                while (!enableIntroPropInput || (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5F && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5F)) yield return null;
                // Reached only after the conversation: enableIntroPropInput must be true, then
                // right (X at least 0.5) or down (Y at most -0.5) ends the wait.
                playerCharacter.CharacterInput.SetLookingDirection(0, false);

                //Shift to permanent sprite
                introProp.GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                introProp.GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                //Wait for the state to reach permanent sprite
                while (introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite)
                    yield return null;

                // Player placed at prop + (-0.45, -0.45) in the same frame the prop is hidden.
                playerCharacter.gameObject.transform.position = introProp.transform.position + new Vector3(-0.450F, -0.450F, 0F);
                //Hide the intro prop
                introProp.gameObject.SetActive(false);
                break;
            case "char01_jail_smoke01":
            case "char01_jail_smoke02":

                Vector3 entryOffset = Vector3.zero;

                //50% chance this animation does not spawn on the bed.
                if (introProp.name.Replace("(Clone)", string.Empty) != "char01_jail_smoke02" && Random.Range(0, 100) <= 50)
                {
                    // smoke01 only, when the 0-99 roll is at most 50 (51 values); its other branch
                    // differs just in the x offset of 0.48. smoke02 always takes the last branch.
                    introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f, 0);
                    entryOffset = new Vector3(0.5F, -0.450F, 0);
                }
                else if (introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
                {
                    introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f, 0);
                    entryOffset = new Vector3(0.48F, -0.45F, 0);
                }
                else
                {
                    introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.335F, 0.6F, 0);
                    entryOffset = new Vector3(0.795F, -0.365F, 0);
                }

                // Loop 1 or 2; integer Random.Range excludes 3.
                introProp.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, Random.Range(1, 3));

                // smoke01 waits for down and then faces 270 degrees; smoke02 waits for right and
                // then faces 0.
                if (introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
                    while (!enableIntroPropInput || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5F) yield return null;
                else
                    while (!enableIntroPropInput || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5F) yield return null;

                //Looking differs between animations
                if (introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
                    playerCharacter.CharacterInput.SetLookingDirection(270.0f * Mathf.Deg2Rad, false);
                else
                    playerCharacter.CharacterInput.SetLookingDirection(0, false);

                //Shift to permanent sprite
                introProp.GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                introProp.GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                //Wait for the state to reach permanent sprite
                while (introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite)
                    yield return null;

                // Player moved to the branch's entryOffset before the prop hides.
                playerCharacter.gameObject.transform.position = introProp.transform.position + entryOffset;
                //Hide the intro prop
                introProp.gameObject.SetActive(false);

                break;
        }

        //Give some time to the player to stand up.
        yield return new WaitForSeconds(0.25F);

        //Restore player state:
        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        //Enable tap-to-target
        EnableCameraCursorTarget(true, true);

        // Music changes once control is back.
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(2, true);
    }

    #endregion

    #region CONVO
    IEnumerator IntroConvo()
    {
        // After 0.5 s the player is put in scripted mode again for the conversation.
        yield return new WaitForSeconds(0.5f);
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool wait = true;

        //Inmate says greetings:
        motionComic.rpgConvoRoot.Show(  new MotionComicRPGConvo.RPGCOnvoData[] {
                                        new MotionComicRPGConvo.RPGCOnvoData {  left = false, portraitID = "inmate01", localizedTextID = "sceneScript_e1_lc_0e_carcere-00" }},
                                        delegate() {
                                            // The conversation has one entry, portrait inmate01 on
                                            // the right (left false); its close callback clears
                                            // the flag so Start can continue.
                                            wait = false;
                                        });
        while (wait) yield return null;
    }

    #endregion

    #region INMATES

    //
    // Inmates start walking
    //
    void InmateWalks()
    {
        //hide walkers
        GameObject[] inmates = FindObjectsByName("inmate", "inmate");
        // Deactivates each returned object that has a GameCharacter component; others stay as they
        // are.
        for (int i = 0; i < inmates.Length; i++)
        {
            if (inmates[i].GetComponent<GameCharacter>() != null)
                inmates[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Two legs: to the exit's x at y -1.25, then onto the exit position 0.1 up. Collision with the
    /// player is ignored the whole way, and the inmate is killed and deactivated on arrival.
    /// </summary>
    IEnumerator InmateWalk(GameCharacter inmate)
    {
        //Prevent close range collision between player and inmate
        inmate.CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);
        // The exit zone is looked up once and used for both legs.
        WarpZone exitZone = FindWarpZone("exitPoint");

        bool wait = true;
        GoTo(inmate, new Vector2(exitZone.gameObject.transform.position.x, -1.25F), true, 10F, delegate() {
            wait = false;
        });
        while (wait) yield return null;

        //Walk to the exit warp pad (and a little behind it, so he gets out of warp quickly)
        wait = true;
        GoTo(inmate, exitZone.gameObject.transform.position + Vector3.up * 0.1f,  true, 10F, delegate () {
            wait = false;
        });
        while (wait) yield return null;

        //Character has left, kill it
        inmate.CharacterInput.KillCharacter();
        // Deactivated after KillCharacter so the inmate disappears from the scene.
        inmate.gameObject.SetActive(false);
    }

    #endregion

    #region CAMERA

    /// <summary>
    /// Waits for foot y at or below 0.5, then lerps the camera size from its current value to the
    /// Native size at 1.25 per second, about 0.8 s.
    /// </summary>
    IEnumerator ZoomOut()
    {
        while (playerCharacter.CharacterInput.FootPosition.y > CELL_DOOR_LINE)
        {
            yield return null;
        }

        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        //Camera zoom out
        float progress = 0;
        bool waitCamera = true;
        while (waitCamera)
        {
            progress += Time.deltaTime * 1.25F;

            //Lerp position
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            if (progress >= 1F)
            {
                waitCamera = false;
            }

            yield return null;
        }
        // Native mode re-applied after the last lerp step.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
    }

    #endregion
}
