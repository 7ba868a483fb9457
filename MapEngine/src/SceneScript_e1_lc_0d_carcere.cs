/*
 * Stages a jail scene's opening: once base initialization finishes, Start launches three
 * coroutines that run side by side. SetIntroProp hides the player behind a randomly chosen
 * animated prop on the cell bed and hands control back after directional input; CellDoorsOpening
 * walks the policeman to each cell door in turn, opens it and sends out the inmates behind doors 1
 * and 2; ZoomOut animates the camera to native zoom once the player walks past the door line. They
 * share the scriptedObjects and scriptedCharacters lookups, whose keys must match the names
 * requested in InitialSetup.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Globals;
using I2.Loc;

public class SceneScript_e1_lc_0d_carcere : SceneScript
{
    #region PUBLIC VARIABLES

	//
	// Objects
	//
	public MapObject cellDoor_open;

	//
	// Images
        //
	public MapObjectBehaviour[] jailIntroProps;

    #endregion

    #region PRIVATE VARIABLES

    /// <summary>
    /// Foot-position y threshold: ZoomOut starts its zoom only once the player's foot y is at or
    /// below 0.5.
    /// </summary>
    private const float CELL_DOOR_LINE = 0.5f;

    MapObjectBehaviour introProp;
    /// <summary>
    /// Starts true and is never changed in this class, so the input waits in SetIntroProp depend
    /// only on the movement axes.
    /// </summary>
    bool enableIntroPropInput = true;

    #endregion

    #region CORE

    //NOTE: Instantiate objects on Start() rather than InitialSetup().
    IEnumerator Start()
	{ 
		// The coroutines below read playerCharacter, mapEngine and the scripted lookups, so they
		// are started only after Initialize has completed.
		yield return base.Initialize(Globals.SceneType.FootScene);

		// Each is started, not awaited, so the intro, the door sequence and the zoom watcher run
		// concurrently and Start ends here.
		StartCoroutine(SetIntroProp());
		StartCoroutine(CellDoorsOpening());
		StartCoroutine(ZoomOut());
	}

    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        // Sets the night shader factor to 0.7 on leaving; InitialSetup lowered it to 0.5 for this
        // scene.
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
        FindObjectsByName(new string[] {
        //Objects
            "cellDoor1", "cellDoor2", "cellDoor3",
            //Doors
            "cellDoor_door_1", "cellDoor_door_2", "cellDoor_door_3",
            "policeman1", 
            "cellBed1",
            "inmate1", "inmate2"
        });

        // Every ENEMY-tagged object is neutralised: untagged, its AI brain marked not alive, an AI
        // controller switched to Idle, and its Rigidbody2D mass set to float.MaxValue so
        // collisions cannot shove it.
        foreach (GameObject go in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
        {
            go.tag = TagDictionary.UNTAGGED;

            if (go.GetComponent<CharacterInput>() != null)
            {
                // The cast to object turns this into a plain reference null check that bypasses
                // any overloaded == on the brain's type.
                if ((object)go.GetComponent<CharacterInput>().AIBrain != null) go.GetComponent<CharacterInput>().AIBrain.Alive = false;
                if (go.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.AI) go.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.Idle;
            }
            if (go.GetComponent<Rigidbody2D>() != null) go.GetComponent<Rigidbody2D>().mass = float.MaxValue;

        }

        // Darkens this scene with night factor 0.5; OnMapLeave sets 0.7.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.5f);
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

        // Parks the player 4 units above the top of the background bounds, out of view, while the
        // prop stands in for the character.
        playerCharacter.gameObject.transform.position = new Vector3(0, mapEngine.backgroundBounds.bounds.max.y + 4F, 0);

        //Show the sprite at the bottom of the cell, so the player thinks he fell
        //THIS WILL ALSO FORBID CAMERA TARGETING!
        EnableCameraCursorTarget(false, false);
        //Set target to top of the next floor, so the camera stays in place as the sprite rolls
        mapEngine.SetTarget(new Vector2(0, 2.0F));

        //Selecting proper prop
        int randomIndex = Random.Range(0, jailIntroProps.Length);

        // Random.Range with ints excludes the maximum, so the index runs 0 to Length-1 and
        // jailIntroProps needs at least one entry. The clone is parented under objectsRoot and
        // Unity names it with a "(Clone)" suffix, which the switch strips before matching.
        introProp = (MapObjectBehaviour)Object.Instantiate(jailIntroProps[randomIndex], mapEngine.objectsRoot.transform);

        // A prefab with any other name matches no case and falls straight through to the 0.25 s
        // wait, leaving the prop shown and the player where it was parked.
        switch (introProp.name.Replace("(Clone)", string.Empty))
        {
            // Get-up variant: the prop sits 0.875 right of and 0.65 above the bed and plays loop
            // 1.
            case "char01_jail_getup":

                introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(0.875F, 0.650F, 0F);
                introProp.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

                while (!enableIntroPropInput || (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5F && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5F)) yield return null;
                // The loop above ends when the player pushes right (X at least 0.5) or down (Y at
                // most -0.5); the character is then faced to angle 0.
                playerCharacter.CharacterInput.SetLookingDirection(0, false);

                //Shift to permanent sprite
                introProp.GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                introProp.GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                //Wait for the state to reach permanent sprite
                while (introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite)
                    yield return null;

                // No yield separates this move from hiding the prop, so the player appears 0.45
                // left of and below the prop in the same frame the prop vanishes.
                playerCharacter.gameObject.transform.position = introProp.transform.position + new Vector3(-0.450F, -0.450F, 0F);
                //Hide the intro prop
                introProp.gameObject.SetActive(false);
                break;
            // Both smoke variants share this path; placement depends on the name and, for smoke01,
            // a random roll.
            case "char01_jail_smoke01":
            case "char01_jail_smoke02":

                // Offset from the prop to where the player is placed once the prop is hidden.
                Vector3 entryOffset = Vector3.zero;

                //50% chance this animation does not spawn on the bed.
                if (introProp.name.Replace("(Clone)", string.Empty) != "char01_jail_smoke02" && Random.Range(0, 100) <= 50)
                {
                    // Only smoke01 can get here: Random.Range(0, 100) yields 0 to 99, so the test
                    // passes for 51 of 100 values. Otherwise smoke01 takes the next branch, with
                    // the same prop position and an x offset of 0.48 instead of 0.5.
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
                    // smoke02 always ends up here, since it fails both tests above: prop at bed +
                    // (-0.335, 0.6), player later at prop + (0.795, -0.365).
                    introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.335F, 0.6F, 0);
                    entryOffset = new Vector3(0.795F, -0.365F, 0);
                }

                // Integer Random.Range(1, 3) picks loop 1 or 2.
                introProp.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, Random.Range(1, 3));

                // Each smoke variant waits for the direction that matches the facing set
                // afterwards: smoke01 waits for down (Y at most -0.5) and then faces 270 degrees,
                // smoke02 waits for right (X at least 0.5) and then faces 0.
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

                // Same-frame swap as in the get-up case, using the branch's entryOffset.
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

        // Switches the music part only after the player has control back.
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(2, true);
    }

    #endregion

    #region CELL DOORS
    //
    // Inmates start walking
    //
    IEnumerator CellDoorsOpening()
    {
        //Prevent close range collision between player and policeman
        scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);

        // Dialogue text is looked up by joining the DIALOGUES category prefix with a scene key.
        // Each CellDoorOpen is yielded, so the doors open strictly in the order 3, 2, 1, each
        // waiting for the previous walk-and-open to finish.
        scriptedCharacters["policeman1"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0d_carcere-00"), 4F);

        //Cell 3 open
        yield return CellDoorOpen("cellDoor_door_3");

        // Pause between door 3 and the second quote.
        yield return new WaitForSeconds(1.5F);

        scriptedCharacters["policeman1"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0d_carcere-01"), 4F);

        //Cell 2 open
        yield return CellDoorOpen("cellDoor_door_2");

        yield return new WaitForSeconds(1F);
        //Cell 1 open
        yield return CellDoorOpen("cellDoor_door_1");

        yield return new WaitForSeconds(1F);
        //Police leaves:
        scriptedCharacters["policeman1"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0d_carcere-02"), 5F);

        // Wait pattern: GoTo's callback clears the flag on arrival and the loop polls every frame.
        // The first leg steps the policeman 1 right and 1 down from where he stands.
        bool wait = true;
        GoTo(scriptedCharacters["policeman1"], scriptedCharacters["policeman1"].transform.position + new Vector3(1f,-1f,0), true, 10F, delegate() {
            wait = false;
        });
        while (wait) yield return null;
        // Flag reset for the second leg, which targets 2 units left of the exitPoint warp zone at
        // the policeman's current foot height, so he walks horizontally.
        wait = true;
        //Walk toward the exit warp pad
        GoTo(scriptedCharacters["policeman1"], new Vector3(FindWarpZone("exitPoint").gameObject.transform.position.x - 2.0f, scriptedCharacters["policeman1"].CharacterInput.FootPosition.y, 0), true, 10F, delegate() {
            wait = false;
        });
        while (wait) yield return null;
        yield return null;
        // Collision with the player stays ignored until their foot positions are at least the
        // player's FootRadius apart, so re-enabling it never starts with the two overlapping.
        scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(270.0F * Mathf.Deg2Rad, false);

        while ((scriptedCharacters["policeman1"].CharacterInput.FootPosition - playerCharacter.CharacterInput.FootPosition).magnitude < playerCharacter.CharacterInput.FootRadius) yield return null;

        //Enable collision between player and policeman
        scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, false);
    }

    /// <summary>
    /// Walks the policeman to 0.55 left of and 0.75 below the named door, faces him to angle 0,
    /// pauses 0.75 s, then replaces the door with a cellDoor_open instance offset by (-0.35, -0.14)
    /// and deactivates the original.
    /// </summary>
    IEnumerator CellDoorOpen(string doorName)
    {
        bool wait = true;
        GoTo(scriptedCharacters["policeman1"], scriptedObjects[doorName].transform.position + new Vector3(-0.55F, -0.75F, 0), true, 3F, delegate() {
            wait = false;
        });
        while (wait) yield return null;

        scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(0 * Mathf.Deg2Rad, false);

        yield return new WaitForSeconds(0.75F);

        MapObject cellDoor = (MapObject)Instantiate(cellDoor_open, (Vector3)scriptedObjects[doorName].transform.position + new Vector3(-0.35F, -0.14F, 0), Quaternion.identity, mapEngine.objectsRoot.transform);
        scriptedObjects[doorName].gameObject.SetActive(false);

        // The policeman ignores the new open door's footArea so the spawned door does not block
        // his path.
        scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(cellDoor.footArea, true);

        // Only doors 1 and 2 release an inmate, matched by the name's last character:
        // cellDoor_door_1 to inmate1, cellDoor_door_2 to inmate2. The walk is started, not
        // yielded, so the policeman moves on while the inmate leaves.
        if (doorName.EndsWith("1") || doorName.EndsWith("2"))
        {
            StartCoroutine(InmateWalk(doorName, doorName.EndsWith("1") ? "inmate1" : "inmate2"));
        }
    }

    /// <summary>
    /// Both Range arguments are ints, so the opening delay is 1 or 2 whole seconds. Then three legs
    /// follow: to the door's position, straight along the door's x to the exit's y, then onto the
    /// exit warp zone; the inmate is then killed and deactivated.
    /// </summary>
    IEnumerator InmateWalk(string doorID, string inmateID)
    {
        //Wait a little before walking front toward the door.
        yield return new WaitForSeconds(Random.Range(1, 3));

        // If the inmate was not found by name, the coroutine ends without moving anything.
        if (scriptedCharacters.ContainsKey(inmateID))
        {
            //Prevent close range collision between player and inmate
            scriptedCharacters[inmateID].CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);

            bool wait = true;
            GoTo(scriptedCharacters[inmateID], scriptedObjects[doorID].transform.position, true, 5F, delegate() {
                wait = false;
            });
            while (wait) yield return null;

            wait = true;
            // The middle leg keeps the door's x and takes the exit's y, so the inmate moves
            // vertically before heading across to the exit.
            GoTo(scriptedCharacters[inmateID], new Vector2(scriptedObjects[doorID].transform.position.x, FindWarpZone("exitPoint").gameObject.transform.position.y), true, 3F, delegate()
            {
                wait = false;
            });
            while (wait) yield return null;

            //Walk to the exit warp pad
            wait = true;
            GoTo(scriptedCharacters[inmateID], FindWarpZone("exitPoint").gameObject.transform.position, true, 10F, delegate () {
                wait = false;
            });
            while (wait) yield return null;

            //Character has left, kill it
            scriptedCharacters[inmateID].CharacterInput.KillCharacter();
            // Deactivated after KillCharacter so the inmate no longer shows in the scene.
            scriptedCharacters[inmateID].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Polls each frame until the player's foot y is at or below CELL_DOOR_LINE, then animates the
    /// camera size to the Native zoom.
    /// </summary>
    IEnumerator ZoomOut()
    {
        while(playerCharacter.CharacterInput.FootPosition.y > CELL_DOOR_LINE)
        {
            yield return null;
        }

        // Reads the current size, applies Native mode and reads the size it produced, giving the
        // start and end of the animation; the first loop pass sets a size in the same frame.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        //Camera zoom out
        float progress = 0;
        bool waitCamera = true;
        while (waitCamera)
        {
            // Progress grows 1.25 per second, so the zoom lasts about 0.8 s; at 60 fps that is
            // about 0.021 per frame, reaching 1 on the 48th frame. Mathf.Lerp clamps t to 0..1, so
            // overshooting 1 on the last step is harmless.
            progress += Time.deltaTime * 1.25F;

            //Lerp position
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            if (progress >= 1F)
            {
                waitCamera = false;
            }

            yield return null;
        }
        // Re-applies Native mode after the last numeric size so the camera ends in that mode.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
    }

    #endregion

}
