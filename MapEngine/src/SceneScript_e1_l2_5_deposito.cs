/*
 * Scripts one scene as a chain of coroutines that Start runs in order: an opening conversation, a
 * shaking locker the player shoots open, Tony hiding, a timed choice between shooting the beretta
 * character or the wife, a knife pickup in slowed time, an execution comic, the walk to the exit
 * and a phone-call comic. The outcome of the choice is never stored; each later step reads it
 * again from the beretta character's hit points. Steps share state through fields: tony is spawned
 * in InitialSetup, stopMadness lets Epilogue end the colour loop MadnessColor runs, and the
 * "heartbeat" sound is killed by Epilogue or OnMapLeave. Each wait hands a callback that clears a
 * local flag, then yields every frame until the flag is cleared.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l2_5_deposito : SceneScript
{
    /// <summary>
    /// Spawned in InitialSetup and used by every later step; TonyLockerApproach is the only step
    /// that checks it for null.
    /// </summary>
    GameCharacter tony = null;

    /// <summary>
    /// FinalComic plays comicData_beretta when the beretta character survives the choice and
    /// comicData_wife when he is dead.
    /// </summary>
    public MotionComic.MotionComicData comicData_beretta;
    public MotionComic.MotionComicData comicData_wife;
    /// <summary>
    /// Prefab cloned by SpawnKnife; the player must pick up the clone to leave the knife phase of
    /// PieroShootChoice.
    /// </summary>
    public PickablePowerup_Weapon knifeprop_powerup;
    /// <summary>
    /// Set as the wife's top sprite, with her animator off, when the knife is spawned beside her
    /// after the beretta character died.
    /// </summary>
    public Sprite wife_finalFrameNoKnife;
    /// <summary>
    /// Final static sprites FinalComic sets on the character left alive by the choice:
    /// executionProp_beretta on him, executionProp_wife on her.
    /// </summary>
    public Sprite executionProp_beretta;
    public Sprite executionProp_wife;
    /// <summary>
    /// Indexed 0, 1 and 2 by the first, second and third shot at the locker; each shot swaps the
    /// sprite and the animator controller at the same index, so both arrays need an entry for every
    /// shot taken.
    /// </summary>
    public Sprite[] lockerDoorSprites;
    public RuntimeAnimatorController[] lockerAnimators;

    /// <summary>
    /// Passed to LevelCompletion once the ending has played.
    /// </summary>
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    /// <summary>
    /// Played in StandAlone mode by FinalMotionComic together with the phone-call sound.
    /// </summary>
    public MotionComic.MotionComicData anonymousCallMotionComic;

    /// <summary>
    /// Set by Epilogue to end MadnessColor's loop, which then restores the post-process values it
    /// saved.
    /// </summary>
    bool stopMadness = false;




    /// <summary>
    /// Each yield waits for the nested coroutine to finish, so the steps never overlap.
    /// </summary>
    IEnumerator Start()
    {

        yield return Initialize(Globals.SceneType.FootScene);

        yield return InitialConversation();
        
        yield return LockerShake();
        yield return TonyLockerApproach();
        yield return PieroShootChoice();

        // PieroShootChoice ends early after dealing 1000 damage to the player when the wife
        // reaches them with both targets alive; this check then decides whether the ending and
        // level completion run.
        if (playerCharacter.Health.HitPoints > 0)
        {
            yield return FinalComic();

            yield return Epilogue();

            yield return FinalMotionComic();

            // Started rather than yielded, so Start returns while LevelCompletion keeps running.
            StartCoroutine(LevelCompletion(2, nextLevelDescriptor));
        }
    }
    
    /// <summary>
    /// Looks up the objects named beretta, wife and locker, which later steps read through
    /// scriptedCharacters and scriptedObjects, puts the player in scripted mode at a fixed spot and
    /// spawns Tony.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        FindObjectsByName(new string[] { "beretta", "wife", "locker" });

        // The lock set here holds until LockerShake calls AbortPlayerGunLock just before the
        // player draws.
        ForcePlayerGunLock();
        

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Only x and y are fixed; the player's current z is kept.
        playerCharacter.transform.position = new Vector3(0.7655311f, -1.480109f, playerCharacter.transform.position.z);





        // Can return null; TonyLockerApproach then skips the walk to the locker.
        tony = SpawnSingleCharacter("tonySpawner", "tony", Globals.TagDictionary.UNTAGGED);

        if (tony != null)
        {
            tony.CharacterInput.SetLookingDirection(1.4922565f, false);
        }




        // Both stay invulnerable until PieroShootChoice gives them a gun and 1 hit point each.
        scriptedCharacters["beretta"].Health.Invulnerable = true;
        scriptedCharacters["wife"].Health.Invulnerable = true;


        // Turned off with both flags false for the whole scene; no step in this class turns it
        // back on.
        EnableCameraCursorTarget(false, false);

        yield return null;
    }



    IEnumerator InitialConversation()
    {


        bool waitCamera = true;

        // Weights sum to 2, so y is a weighted mean leaning 62.5% toward the beretta character:
        // with him at y 2 and the player at -1.48, (2.5 - 1.11) * 0.5 gives about 0.695; x stays
        // 0.
        Vector2 cameraTarget = new Vector2(0, (scriptedCharacters["beretta"].transform.position.y * 1.25f + playerObject.transform.position.y * 0.75f) * 0.5f);


        // The callback clears waitCamera when the camera arrives; the loop below polls it every
        // frame.
        MoveCamera(cameraTarget, 0.65f, () =>
        {
            waitCamera = false;

        }, 2f, true);


        while (waitCamera)
        {
            yield return null;
        }


        playerCharacter.CharacterInput.SwitchToScriptedMode();

        playerCharacter.CharacterInput.SetAimTarget(scriptedCharacters["beretta"].transform.position);
        playerCharacter.CharacterInput.SetLookingDirection(1.6493361f, false);



        bool waitConvo = true;

        // Plays the eight opening lines in order, Piero's on the left and the others on the right;
        // the callback runs when the conversation closes and releases the wait below.
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {



                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-00"
                        },


                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "gianni_beretta",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-01"
                        },
                        
                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "tony",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-02"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-03"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "carla_beretta",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-21"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-22"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "tony",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-23"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-24"
                        }


                    }, () =>
        {
            waitConvo = false;

        }, false, false, 0f);



        while (waitConvo)
        {
            yield return null;
        }



        yield return new WaitForSeconds(1.5f);
    }






    /// <summary>
    /// Zooms in on the shaking locker while the player draws and aims and Tony draws, then lets the
    /// player fire up to three shots. Each later shot needs a fresh fire press within one second of
    /// the one before. The door then opens and the beretta characters speak.
    /// </summary>
    IEnumerator LockerShake()
    {




        bool wait = true;

        Vector2 cameraStartingPosition = mapEngine.MapCamera.transform.position;
        // Aims one unit above the locker.
        Vector2 cameraTarget = (Vector2)scriptedObjects["locker"].transform.position + Vector2.up;

        float cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
        bool cameraArrived = false;


        MoveCamera(cameraTarget, 0.65f, () =>
        {
            cameraArrived = true;

        }, 4f, true);



        // Reads the current size, switches to X2 only to read that size too, and the loop below
        // then drives the zoom itself from the first size toward the second, so the zoom follows
        // the pan instead of jumping.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;


        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

        
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;


        float progress = 0f;
        

        while (wait)
        {
            // Before arrival, progress is the share of the pan distance covered: a 4-unit pan with
            // 2 units done gives 0.5 and a size halfway between the two. After the arrival
            // callback, progress grows by deltaTime, so any remainder closes within about a
            // second.
            if (!cameraArrived) progress = ((Vector2)mapEngine.MapCamera.transform.position - cameraStartingPosition).magnitude / cameraDistance;
                else progress += Time.deltaTime;

            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            
            if (progress >= 1) wait = false;

            yield return null;
        }





        // Enemy-spotted warning drawn above and to the left of the locker.
        GameUI.instance.root_GameWarnings.ShowWarning(
            UI_GameWarnings.WarningType.SpottedByEnemy,
            scriptedObjects["locker"],
            scriptedObjects["locker"].transform.position + new Vector3(-0.3f, 0.5f),
            null);


        scriptedObjects["locker"].GetComponent<Animator>().enabled = true;


        // LoopSelector 1 starts the shaking loop; LockerSoundSync times the shake sound to that
        // loop's cycles.
        scriptedObjects["locker"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

        StartCoroutine(LockerSoundSync(scriptedObjects["locker"].GetComponent<Animator>()));


        yield return new WaitForSeconds(0.5f);



        GameUI.instance.root_GameWarnings.ShowWarning(
            UI_GameWarnings.WarningType.SpottedByEnemy_doubt,
            playerObject,
            playerObject.transform.position,
            null);




        yield return new WaitForSeconds(1.5f);



        // Camera returns to the origin at native zoom before the player reacts.
        mapEngine.SetTarget(Vector2.zero);

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);


        wait = true;

        float elapsed = 0f;

        // Lifts the lock set in InitialSetup so DrawGun can run; the 2-second cap below lets the
        // scene go on even if the draw callback never fires.
        AbortPlayerGunLock();

        playerCharacter.CharacterInput.LockGunDraw = false;

        playerCharacter.CharacterInput.DrawGun(() =>
        {
            wait = false;

        }, false);

        while (wait && elapsed < 2f)
        {
            elapsed += Time.deltaTime;

            yield return null;
        }



        playerCharacter.CharacterInput.SetLookingDirection(2.3561945f, false);

        playerCharacter.CharacterInput.SetAimTarget(scriptedObjects["locker"].transform.position);



        // No callback, so the beretta character's short step runs while Tony draws.
        GoTo(
            scriptedCharacters["beretta"],
            scriptedCharacters["beretta"].CharacterInput.FootPosition + Vector3.down * 0.25f,
            true,
            2f,
            null);



        wait = true;

        // Unlike the player's draw, this wait has no timeout.
        tony.CharacterInput.DrawGun(() =>
        {
            wait = false;

        }, false);

        while (wait)
        {
            yield return null;
        }




        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
                       
                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "tony",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-04"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-14"
                        },

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-25"
                        }

                    }, () =>
        {
            waitConvo = false;

        }, false,false, 0);



        while (waitConvo)
        {
            yield return null;
        }



        tony.CharacterInput.SetAimTarget(scriptedCharacters["beretta"].transform.position);




        elapsed = 0f;


        bool tutorialShown = false;

        // Fills the weapon to its maximum ammo before the first shot.
        playerCharacter.CharacterInput.ReloadGun(playerCharacter.CharacterInput.WeaponData.maxAmmo);

        // Waits for a fire button press or the raw fire axis above 0.5, so an analog trigger
        // counts too. After 4 seconds without one, the small fire tutorial appears once, at three
        // quarters of the viewport width and at three quarters of the height scaled by the camera
        // rect.
        while (!playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) <= 0.5f)
        {
            elapsed += Time.deltaTime;

            if (!tutorialShown && elapsed >= 4f)
            {
                Tutorial.instance.StartCoroutine(Tutorial.instance.FireTutorial_Small(
                playerCharacter,
                null,
                Camera.main.ViewportToWorldPoint(new Vector3(0.75f, 0.75f * Camera.main.rect.height, 0))));

                tutorialShown = true;
            }

            yield return null;
        }



        // Stops and hides the tutorial whether or not it was shown, so no popup stays up after the
        // shot.
        Tutorial.instance.StopAllCoroutines();
        Tutorial.instance.HideActivePopup();



        //Shoot at the door

        scriptedObjects["locker"].GetComponent<MapObject>().solidArea.tag = Globals.TagDictionary.WALL;

        // Turns the locker's shake animator off for the shots; the door animation later enables it
        // again.
        scriptedObjects["locker"].GetComponent<Animator>().enabled = false;

        // Each shot moves the solid area's y offset (0.52, then 0.22, then 0.29) along with the
        // hit point and the sprite stage; all three must stay in step.
        scriptedObjects["locker"].GetComponent<MapObject>().solidArea.offset = new Vector2(-0.3f, 0.52f);


        Vector3 hitPoint = scriptedObjects["locker"].transform.position + new Vector3(-0.125f, 0.15f);

        // Fires from the player's input at a fixed point; the hit sound and camera shake are
        // played here rather than left to the bullet.
        ShootToPoint(playerCharacter.CharacterInput, null, hitPoint, BulletManager.BulletType.Pistol, false);

        AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, hitPoint, "Material", 1);

        // Stage 0 of the damaged locker; the second and third shots use stages 1 and 2.
        scriptedObjects["locker"].GetComponent<SpriteRenderer>().sprite = lockerDoorSprites[0];

        scriptedObjects["locker"].GetComponent<Animator>().runtimeAnimatorController = lockerAnimators[0];


        mapEngine.ShakeCamera(5, 3f);



        // One frame passes so the press that fired this shot is no longer reported as a new
        // button-down in the loop below.
        yield return null;

        elapsed = 0f;

        bool continueShooting = false;
        bool buttonReleased = false;

        // Follow-up window: the loop ends once the fire input has been released and then pressed
        // again, or after 1 second. Either a new press or the fire axis still above 0.5 when the
        // window closes sets continueShooting.
        while ((!buttonReleased || !playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) <= 0.5f) && elapsed < 1f)
        {
            // Release means no held button and an axis below 0.5; until that happens a continuing
            // hold cannot end the loop early.
            if (!playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) < 0.5f) buttonReleased = true;

            elapsed += Time.deltaTime;

            yield return null;
        }


        if (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0.5f) continueShooting = true;

        // Keeps shots at least 0.25 seconds apart: a re-press after 0.1 seconds waits another
        // 0.15.
        if (elapsed < 0.25f)
        {
            yield return new WaitForSeconds(0.25f - elapsed);
        }





        if (continueShooting)
        {
            //Shoot again at the door

            hitPoint = scriptedObjects["locker"].transform.position + new Vector3(-0.2f, -0.05f);

            scriptedObjects["locker"].GetComponent<MapObject>().solidArea.offset = new Vector2(-0.3f, 0.22f);


            ShootToPoint(playerCharacter.CharacterInput, null, hitPoint, BulletManager.BulletType.Pistol, false);

            AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, hitPoint, "Material", 1);

            scriptedObjects["locker"].GetComponent<SpriteRenderer>().sprite = lockerDoorSprites[1];

            scriptedObjects["locker"].GetComponent<Animator>().runtimeAnimatorController = lockerAnimators[1];


            mapEngine.ShakeCamera(5, 3f);
        }






        // The second window opens only after a second shot, so a third shot needs two timely
        // presses in a row.
        if (continueShooting)
        {
            yield return null;

            continueShooting = false;



            elapsed = 0f;

            buttonReleased = false;

            while ((!buttonReleased || !playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) <= 0.5f) && elapsed < 1f)
            {
                if (!playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) < 0.5f) buttonReleased = true;

                elapsed += Time.deltaTime;

                yield return null;
            }

            if (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0.5f) continueShooting = true;

            if (elapsed < 0.25f)
            {
                yield return new WaitForSeconds(0.25f - elapsed);
            }


        }


        if (continueShooting)
        {
            //Shoot a third time at the door

            hitPoint = scriptedObjects["locker"].transform.position + new Vector3(-0.14f, 0f);

            scriptedObjects["locker"].GetComponent<MapObject>().solidArea.offset = new Vector2(-0.3f, 0.29f);


            ShootToPoint(playerCharacter.CharacterInput, null, hitPoint, BulletManager.BulletType.Pistol, false);

            AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, hitPoint, "Material", 1);

            scriptedObjects["locker"].GetComponent<SpriteRenderer>().sprite = lockerDoorSprites[2];

            scriptedObjects["locker"].GetComponent<Animator>().runtimeAnimatorController = lockerAnimators[2];


            mapEngine.ShakeCamera(5, 3f);
        }


        // PermanentOneShot with the trigger plays the door opening once; the animator, stopped at
        // the first shot, is enabled again to run it.
        scriptedObjects["locker"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);

        scriptedObjects["locker"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        scriptedObjects["locker"].GetComponent<Animator>().enabled = true;





        bool waitCamera = true;

        // Reuses the earlier zoom endpoints, native to X2, with the same pan-linked interpolation,
        // this time centred on the locker itself.
        cameraStartingPosition = mapEngine.MapCamera.transform.position;
        cameraTarget = (Vector2)scriptedObjects["locker"].transform.position;

        cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
        cameraArrived = false;

        MoveCamera(cameraTarget, 0.65f, () =>
        {
            cameraArrived = true;

        }, 4f, true);


        progress = 0f;

        while (waitCamera)
        {
            if (!cameraArrived) progress = ((Vector2)mapEngine.MapCamera.transform.position - cameraStartingPosition).magnitude / cameraDistance;
            else progress += Time.deltaTime;

            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            if (progress >= 1f) waitCamera = false;

            yield return null;
        }


        // Leaves the camera in X2 mode once the interpolated sizes are done.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);




        // Turns the wife to angle π before her line.
        scriptedCharacters["wife"].CharacterInput.SetLookingDirection(Mathf.PI, false);


        waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "carla_beretta",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-06"
                        }

                    }, () =>
        {
            waitConvo = false;

        }, false, false, 0);



        while (waitConvo)
        {
            yield return null;
        }




        // Unlike the earlier step, this one waits for the beretta character to arrive.
        bool waitMovement = true;

        GoTo(
            scriptedCharacters["beretta"],
            scriptedCharacters["beretta"].CharacterInput.FootPosition + Vector3.down * 0.15f,
            true,
            2f,
            () => { waitMovement = false; });


        while (waitMovement)
        {
            yield return null;
        }




        waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "gianni_beretta",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-07"
                        }

                    }, () =>
        {
            waitConvo = false;

        }, false, false, 0);



        while (waitConvo)
        {
            yield return null;
        }








        elapsed = 0f;

        // Waits for the door animation to reach its PermanentSprite state, for at most 6 seconds.
        while (scriptedObjects["locker"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite && elapsed < 6f)
        {
            elapsed += Time.deltaTime;

            yield return null;
        }
    }


    /// <summary>
    /// Plays the shake sound once per cycle of the locker's Loop1 animation, for as long as the
    /// animator stays in that state.
    /// </summary>
    IEnumerator LockerSoundSync(Animator lockerAnimator)
    {
        // Skips a frame so the LoopSelector change made just before can move the animator into
        // Loop1; if the old state is still current, the while loop ends at once.
        yield return null;
        
        bool lockPlay = false;

        while (lockerAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.Loop1)
        {
            // Fraction of the current cycle: a normalizedTime of 3.15 gives 0.15.
            float progress = lockerAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime - (int)lockerAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            
            // The sound fires when the fraction enters [0.1, 0.2). lockPlay then blocks repeats
            // until the fraction passes 0.9 or wraps below 0.1, which re-arms it for the next
            // cycle.
            if (!lockPlay)
            {
                if (progress >= 0.1f && progress < 0.2f)
                {
                    AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_LOCKER_SHAKE, lockerAnimator.transform.position);

                    lockPlay = true;
                }
            }
            else if (progress >= 0.9f || progress < 0.1f) lockPlay = false;
            
            yield return null;
        }
    }



    /// <summary>
    /// Walks Tony to 0.3 below the locker, turns him to angle π, crouches him and disables his
    /// input, then plays his line; the whole step is skipped when Tony was not spawned.
    /// </summary>
    IEnumerator TonyLockerApproach()
    {
        if (tony != null)
        {
            bool wait = true;

            GoTo(
                tony,
                scriptedObjects["locker"].transform.position + new Vector3(-0f, -0.3f, 0f),
                true,
                4f,
                () =>
                {
                    wait = false;
                });



            while (wait)
            {
                yield return null;
            }





            tony.CharacterInput.SetLookingDirection(Mathf.PI, false);


                
            yield return new WaitForSeconds(0.75f);

            tony.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);

            // His input stays off until PieroShootChoice enables it again in either outcome.
            tony.CharacterInput.enabled = false;


            yield return new WaitForSeconds(1.55f);



            bool waitConvo = true;

            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "tony",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-05"
                        }

                    }, () =>
            {
                waitConvo = false;

            }, false, false, 0);



            while (waitConvo)
            {
                yield return null;
            }



        }

    }

    /// <summary>
    /// The wife swears three times, time slows to half speed, both targets get a gun and 1 hit
    /// point, and the player may shoot while the wife walks toward them. If both are still alive
    /// when she arrives, the player dies. Otherwise the knife phase runs, staged according to who
    /// died.
    /// </summary>
    IEnumerator PieroShootChoice()
    {
        bool wait;

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        mapEngine.DisableCameraBoundCheck = false;

        MoveCamera(Vector2.zero, 1f, null, 3f, true);


        scriptedCharacters["wife"].CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);


        int swearCount = 0;
        int swearIndex = 8;

        while (swearCount < 3)
        {
            // Quotes 08, 09 and 10: indices below 10 get a leading zero to match the two-digit
            // IDs; each is shown for 1.5 seconds, 1.75 seconds apart.
            scriptedCharacters["wife"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_5_deposito-" + (swearIndex < 10 ? "0" + swearIndex : swearIndex.ToString())), 1.5f, false);

            swearCount++;
            swearIndex++;

            yield return new WaitForSeconds(1.75f);
        }



        

        GameUI.instance.root_Overlay.FlashScreen(Color.white, 1.5f);


        // Time.deltaTime is already scaled, so each step shrinks as timeScale falls; the loop
        // stops at or just below 0.5.
        while (Time.timeScale > 0.5f)
        {
            Time.timeScale -= Time.deltaTime;

            yield return null;
        }



        scriptedCharacters["beretta"].CharacterInput.DrawGun(null, false);
        // One hit point means a single shot kills; invulnerability is lifted a few lines below.
        scriptedCharacters["beretta"].Health.HitPoints = 1;

        yield return new WaitForSeconds(0.25f);

        scriptedCharacters["wife"].CharacterInput.DrawGun(null, false);
        scriptedCharacters["wife"].Health.HitPoints = 1;

        yield return new WaitForSeconds(1f);

        
        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        playerCharacter.CharacterInput.LockMovement = true;

        // Aims the player at the midpoint between the two targets.
        playerCharacter.CharacterInput.SetAimTarget((scriptedCharacters["beretta"].transform.position + (scriptedCharacters["wife"].transform.position - scriptedCharacters["beretta"].transform.position) * 0.5f));


        scriptedCharacters["beretta"].Health.Invulnerable = false;
        scriptedCharacters["wife"].Health.Invulnerable = false;


        scriptedCharacters["wife"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_5_deposito-15"), 1.5f, false);




        int autoAimIndex = 0;

        // Continues while both are alive and the wife's feet are more than 2.5 foot radii above
        // the player's.
        while (
                (scriptedCharacters["beretta"].Health.HitPoints > 0) &&
                (scriptedCharacters["wife"].Health.HitPoints > 0) &&
                (scriptedCharacters["wife"].CharacterInput.FootPosition.y > playerCharacter.CharacterInput.FootPosition.y + playerCharacter.CharacterInput.FootRadius * 2.5f)
        )
        {
            // Steers the wife toward the player's feet at 0.75 of full input each frame.
            scriptedCharacters["wife"].CharacterInput.currentAxis = (Vector2)((playerCharacter.CharacterInput.FootPosition - scriptedCharacters["wife"].CharacterInput.FootPosition).normalized * 0.75f);

            


            
            // Joypad players only: pushing the look or move stick past 0.5 right locks aim on the
            // wife, past -0.5 left on the beretta character. autoAimIndex keeps the last choice,
            // so the aim stays on that target after the stick returns to centre.
            if ((CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1) || (CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2))
            {
                if (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_LOOK_X) > 0.5f ||
                    playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) > 0.5f)
                {
                    autoAimIndex = 1;
                }
                else if (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_LOOK_X) < -0.5f ||
                         playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < -0.5f)
                {
                    autoAimIndex = -1;
                }



                if (autoAimIndex == 1) playerCharacter.CharacterInput.SetAimTarget(scriptedCharacters["wife"].transform.position);
                else if (autoAimIndex == -1) playerCharacter.CharacterInput.SetAimTarget(scriptedCharacters["beretta"].transform.position);
            }



            yield return null;
        }






        // Both alive after the loop means the wife reached the player.
        if ((scriptedCharacters["beretta"].Health.HitPoints > 0) && (scriptedCharacters["wife"].Health.HitPoints > 0))
        {
            scriptedCharacters["wife"].CharacterInput.currentAxis = Vector2.zero;

            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_KNIFE_HIT);


            // God mode is switched off around the 1000-point hit and switched back on afterwards
            // if it had been set.
            bool disableGodMode = false;
            if (GameCheats.instance != null)
            {
                if (GameCheats.instance.godMode)
                {
                    GameCheats.instance.godMode = false;

                    disableGodMode = true;
                }
            }

            playerCharacter.HitHealth(1000, Vector2.zero, Vector2.zero, true, true);
            
            if (GameCheats.instance != null)
            {
                if (disableGodMode)
                {
                    GameCheats.instance.godMode = true;
                }
            }



            // Ends the coroutine here; Start checks the player's hit points next to decide whether
            // the ending runs.
            yield break;
        }
        else
        {
            playerCharacter.CharacterInput.SwitchToScriptedMode();

            // Normal speed for the staging below; time is slowed again once the player is free to
            // move.
            Time.timeScale = 1f;




            // If both died in the same frame, this branch is taken.
            if (scriptedCharacters["beretta"].Health.HitPoints <= 0)
            {
                // Zeroes the wife's input axis, body velocity and movement animator values before
                // she crouches and her input is turned off.
                scriptedCharacters["wife"].CharacterInput.currentAxis = Vector2.zero;
                scriptedCharacters["wife"].CharacterInput.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
                scriptedCharacters["wife"].CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, 0);
                scriptedCharacters["wife"].CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.CurrentSpeed, 0);
                scriptedCharacters["wife"].CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);


                scriptedCharacters["wife"].CharacterInput.enabled = false;


                // Re-enables the input turned off in TonyLockerApproach.
                tony.CharacterInput.enabled = true;


                tony.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);



                GameUI.instance.root_Conversations.ClearAllBalloons();


                scriptedCharacters["wife"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_5_deposito-16"), 1.5f, true);
            }
            else
            {
                tony.CharacterInput.SetAimTarget(scriptedCharacters["beretta"].transform.position);

                tony.CharacterInput.SetLookingDirection(0f, false);


                tony.CharacterInput.enabled = true;


                // Stands Tony up from the crouch set in TonyLockerApproach before he walks to the
                // beretta character.
                tony.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);



                wait = true;

                GoTo(
                    tony,
                    scriptedCharacters["beretta"].CharacterInput.FootPosition,
                    false,
                    2f,
                    () =>
                    {
                        wait = false;
                    });



                while (wait)
                {
                    yield return null;
                }



                tony.CharacterInput.Strangle();


                // Foot collision is off on both so Tony can be placed overlapping the beretta
                // character.
                tony.CharacterInput.EnableFootCollision(false);
                scriptedCharacters["beretta"].CharacterInput.EnableFootCollision(false);


                // Puts Tony at the beretta character's x, shifts his y so their feet line up, and
                // offsets z by Tony's foot radius.
                tony.transform.position = new Vector3(
                    scriptedCharacters["beretta"].transform.position.x, 
                    scriptedCharacters["beretta"].CharacterInput.FootPosition.y + (tony.transform.position.y - tony.CharacterInput.FootPosition.y),
                    scriptedCharacters["beretta"].transform.position.z + tony.CharacterInput.FootRadius
                );

                tony.GetComponent<MapObjectBehaviour>().heightOffset = -0.1f;
                




                scriptedCharacters["beretta"].CharacterInput.Strangle();



                yield return new WaitForSeconds(2f);
            }
        }






        // Holsters with the same 2-second cap used for the draw.
        wait = true;

        float elapsed = 0f;
        playerCharacter.CharacterInput.HolsterGun(() =>
        {
            wait = false;

        }, false);

        while (wait && elapsed < 2f)
        {
            elapsed += Time.deltaTime;

            yield return null;
        }


        

        


        // The player can walk again but cannot draw and is forced to walk, at half time scale.
        playerCharacter.CharacterInput.LockMovement = false;

        playerCharacter.CharacterInput.LockGunDraw = true;

        playerCharacter.CharacterInput.ForceWalk = true;


        playerCharacter.CharacterInput.RestoreFromScriptedMode();

         
        Time.timeScale = 0.5f;

        StartCoroutine(MadnessColor());

        // Saved under "heartbeat" so Epilogue and OnMapLeave can kill it by that name.
        AudioHelper.SaveInstance("heartbeat", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_HEARTBEATH));

        AudioHelper.GetSavedInstance("heartbeat").start();




        Vector2 knifePosition = Vector2.zero;

        // If the beretta character died, the knife lies beside the wife, whose animator is stopped
        // and sprite swapped; otherwise it lies 0.5 below her feet.
        if (scriptedCharacters["beretta"].Health.HitPoints <= 0)
        {
            knifePosition = scriptedCharacters["wife"].CharacterInput.FootPosition + new Vector3(-0.22f, -0.1f);

            scriptedCharacters["wife"].CharacterInput.Animator.enabled = false;

            scriptedCharacters["wife"].renderer_top.sprite = wife_finalFrameNoKnife;
        }
        else
        {
            knifePosition = scriptedCharacters["wife"].CharacterInput.FootPosition + Vector3.down * 0.5f;
        }


        PickablePowerup_Weapon knife = SpawnKnife(knifePosition);

        
        bool picked = false;
        // Each trigger overwrites picked, so the latest trigger decides: it ends the loop if it
        // was a pickup or came from the player object.
        knife.OnTrigger += (pickingObj, powerup, pickedUp) => { picked = pickedUp || pickingObj == playerObject; };



        // Timers run on scaled time at 0.5, so the 6-second Tony interval lasts about 12 real
        // seconds. The first Tony line, after 0.5 scaled seconds, is a conversation with the
        // player held in scripted mode; later ones are quote 13 floating above him.
        float tonyQuoteTimeout = 0.5f;
        float wifeQuoteTimeout = 0.5f;
        int wifeQuoteIndex = 0;
        bool firstQuote = true;

        while (!picked)
        {
            tonyQuoteTimeout -= Time.deltaTime;

            if (tonyQuoteTimeout <= 0f)
            {
                if (firstQuote)
                {
                    bool waitConvo = true;

                    playerCharacter.CharacterInput.SwitchToScriptedMode();

                    motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "tony",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-12"
                        }

                    }, () =>
                    {
                        waitConvo = false;

                    }, false, false, 0);



                    while (waitConvo)
                    {
                        yield return null;
                    }


                    playerCharacter.CharacterInput.RestoreFromScriptedMode();
                }
                else
                {
                    tony.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_5_deposito-13"), 3.5f, true);
                }





                firstQuote = false;

                tonyQuoteTimeout = 6f;
            }







            // While the wife lives she cycles quotes 17, 18 and 19 every 2.75 scaled seconds:
            // wifeQuoteIndex 0, 1, 2, 3 gives 17, 18, 19, 17.
            if (scriptedCharacters["wife"].Health.HitPoints > 0)
            {
                wifeQuoteTimeout -= Time.deltaTime;

                if (wifeQuoteTimeout <= 0f)
                {
                    GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedCharacters["wife"].gameObject, new Vector2(0f, 0.325f),
                    Vector2.zero,
                    I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_5_deposito-" + (17 + (wifeQuoteIndex++) % 3)), 2.2f, null);

                    wifeQuoteTimeout = 2.75f;
                }
            }




            yield return null;
        }



        // Plays the pickup sound at half pitch and 0.75 volume once the knife is taken.
        FMOD.Studio.EventInstance reversePickupFX = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_FX_PICKUP);

        if (reversePickupFX != null)
        {
            reversePickupFX.setPitch(0.5f);
            reversePickupFX.setVolume(0.75f);

            reversePickupFX.start();
        }





        wait = true;

        Vector2 target = Vector2.zero;

        // The walk target is whichever of the two survived: the wife if the beretta character
        // died, otherwise him.
        if (scriptedCharacters["beretta"].Health.HitPoints <= 0)
        {
            target = scriptedCharacters["wife"].CharacterInput.FootPosition;
        }
        else
        {
            target = scriptedCharacters["beretta"].CharacterInput.FootPosition;
        }


        // Foot collision is off on all three so the player can walk right up to the target.
        scriptedCharacters["beretta"].CharacterInput.EnableFootCollision(false);
        scriptedCharacters["wife"].CharacterInput.EnableFootCollision(false);
        tony.CharacterInput.EnableFootCollision(false);


        tonyQuoteTimeout = 6f;

        // Ends when the player's feet are within four foot radii of the target; Tony keeps
        // repeating quote 13 every 6 scaled seconds meanwhile.
        while (((Vector2)playerCharacter.CharacterInput.FootPosition - target).magnitude > playerCharacter.CharacterInput.FootRadius * 4f)
        {
            tonyQuoteTimeout -= Time.deltaTime;

            if (tonyQuoteTimeout <= 0f)
            {
                tony.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_5_deposito-13"), 3.5f, true);

                firstQuote = false;

                tonyQuoteTimeout = 6f;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Forces full grayscale with a pulsing tint until the scene object is deactivated or
    /// stopMadness is set, then restores the saved post-process values.
    /// </summary>
    IEnumerator MadnessColor()
    {


        // The hit mask's animator is turned off, and nothing in this class turns it back on.
        UI_HitMask hitmask = GameObject.FindObjectOfType<UI_HitMask>();

        if (hitmask != null)
        {

            hitmask.animator.enabled = false;
        }


        // Saved before the loop overwrites both values every frame.
        float originalGrayscale = mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.GetFloat("_GrayscaleFactor");
        Color originalColor = mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.GetColor("_Color");
        
        

        float sin = 0f;

        while (gameObject.activeSelf && !stopMadness)
        {
            // The absolute sine repeats every π seconds of level time, so green and blue swing
            // between 1 and 0.65: at a value of 1 the tint is (1, 0.65, 0.65).
            sin = Mathf.Abs(Mathf.Sin(Time.timeSinceLevelLoad));

            mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_GrayscaleFactor", 1f);
            mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetColor("_Color", new Color(1, 1f - sin * 0.35f, 1f - sin * 0.35f, 1f));

            yield return null;
        }


        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_GrayscaleFactor", originalGrayscale);
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetColor("_Color", originalColor);
    }

    /// <summary>
    /// Plays the execution comic matching the outcome as an overlay, then fixes the survivor of the
    /// choice in a static final pose.
    /// </summary>
    IEnumerator FinalComic()
    {




    

        // Returns to normal speed from the 0.5 left by PieroShootChoice.
        Time.timeScale = 1f;



        playerCharacter.CharacterInput.SwitchToScriptedMode();
        motionComic.rootObject.SetActive(true);


        if (scriptedCharacters["beretta"].Health.HitPoints <= 0)
        {

            motionComic.Initialize(comicData_wife, MotionComic.MotionComicController.MotionComicOnScreenMode.InGameOverlay, new Color(0.5f, 0f, 0f, 0.85f));
        }
        else
        {
            motionComic.Initialize(comicData_beretta, MotionComic.MotionComicController.MotionComicOnScreenMode.InGameOverlay, new Color(0.5f, 0f, 0f, 0.85f));
        }
        



        // One frame passes before polling rootObject, which was activated just above.
        yield return null;



        while (motionComic.rootObject.activeSelf)
        {
            yield return null;
        }



        if (scriptedCharacters["beretta"].Health.HitPoints <= 0)
        {
            //Situar el final
            scriptedCharacters["wife"].renderer_top.sprite = executionProp_wife;
        }
        else
        {
            //Situar el final

            tony.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);

            // Turns Tony toward the player, with the angle from atan2 of the direction from Tony
            // to the player.
            tony.CharacterInput.SetLookingDirection(Mathf.Atan2((playerCharacter.CharacterInput.transform.position - tony.transform.position).normalized.y, (playerCharacter.CharacterInput.transform.position - tony.transform.position).normalized.x), false);




            scriptedCharacters["beretta"].renderer_top.sprite = executionProp_beretta;

            // Animator, leg renderer and input are all turned off so the execution sprite set
            // above stays as it is.
            scriptedCharacters["beretta"].CharacterInput.Animator.enabled = false;
            
            scriptedCharacters["beretta"].CharacterInput.renderer_Legs.enabled = false;

            scriptedCharacters["beretta"].CharacterInput.enabled = false;
        }





        yield return new WaitForSeconds(1f);
    }


    /// <summary>
    /// Ends the colour effect and heartbeat, plays Piero's line, walks the player to the exit and
    /// fades them out, plays Tony's last line, then waits for the music to reach a sync point.
    /// </summary>
    IEnumerator Epilogue()
    {
        stopMadness = true;


        AudioHelper.KillSavedInstance("heartbeat");
        



        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Foot collision is off so nothing blocks the scripted walk to the exit.
        playerCharacter.CharacterInput.EnableFootCollision(false);







        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = true,
                            portraitID = "piero",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-26"
                        }

                    }, () =>
        {
            waitConvo = false;

        }, false, false, 0);



        while (waitConvo)
        {
            yield return null;
        }






        Vector2 exitPoint = new Vector2(0f, -3.3f);



        // Stops within 0.5 of the exit point at (0, -3.3).
        while (((Vector2)playerCharacter.CharacterInput.FootPosition - exitPoint).magnitude > 0.5f)
        {
            // Horizontal error counts double before normalising, so the player lines up in x while
            // walking at half input. From x 1 with feet at y -1: (-2, -2.3) normalises to about
            // (-0.66, -0.75), giving (-0.33, -0.38).
            playerCharacter.CharacterInput.currentAxis = new Vector2((exitPoint.x - playerCharacter.transform.position.x) * 2f, (exitPoint.y - playerCharacter.CharacterInput.FootPosition.y)).normalized * 0.5f;

            tony.CharacterInput.SetLookingDirection(Mathf.Atan2((playerCharacter.transform.position.y - tony.transform.position.y), (playerCharacter.transform.position.x - tony.transform.position.x)), false);


            yield return null;
        }






        MusicPlayer.instance.ChangeMusicPart(-1, false);


        

        playerCharacter.CharacterInput.SetOvelayColor(Color.black, true);

        yield return new WaitForSeconds(1.75f);
        
        // Deactivates the player object after the 1.75-second fade to black.
        playerCharacter.gameObject.SetActive(false);











        waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {

                        new MotionComicRPGConvo.RPGCOnvoData
                        {
                            left = false,
                            portraitID = "tony",
                            localizedTextID = "sceneScript_e1_l2_5_deposito-20"
                        }

                    }, () =>
        {
            waitConvo = false;

        }, false, false, 0);



        while (waitConvo)
        {
            yield return null;
        }






        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);


        yield return new WaitForSeconds(3f);
        







        bool syncMusic = true;
        bool syncTimedOut = false;


        // Waits for the music to reach position 416000; the callback reports whether the wait
        // timed out.
        MusicPlayer.instance.WaitPlaybackTime(416000, 5f, (timedOut) =>
        {
            syncMusic = false;
            syncTimedOut = timedOut;
        });




        while (syncMusic)
        {
            yield return null;
        }



        // After a timeout with the music already at 410000 or beyond, waits once more, for 418000.
        if (syncTimedOut && MusicPlayer.instance.GetCurrentMusicPosition() >= 410000)
        {
            syncMusic = true;
            syncTimedOut = false;

            MusicPlayer.instance.WaitPlaybackTime(418000, 5f, (timedOut) =>
            {
                syncMusic = false;
                syncTimedOut = timedOut;
            });


            while (syncMusic)
            {
                yield return null;
            }
        }
    }





    /// <summary>
    /// After 3 seconds plays the phone-call comic stand-alone with the ringing sound, and kills the
    /// sound when the comic closes.
    /// </summary>
    IEnumerator FinalMotionComic()
    {
        yield return new WaitForSeconds(3f);



        motionComic.rootObject.SetActive(true);



        AudioHelper.SaveInstance("phonecall", AudioHelper.CreateInstance("event:/phone_call"));

        // Starts the sound only if an instance was saved.
        if (AudioHelper.GetSavedInstance("phonecall") != null) AudioHelper.GetSavedInstance("phonecall").start();


        motionComic.Initialize(anonymousCallMotionComic, MotionComic.MotionComicController.MotionComicOnScreenMode.StandAlone, Color.black);




        // Ends when either the comic's own object or its root is deactivated.
        while (motionComic.gameObject.activeSelf && motionComic.rootObject.activeSelf)
        {
            yield return null;
        }



        AudioHelper.KillSavedInstance("phonecall");
    }













    /// <summary>
    /// Clones the knife prefab under the map's objects root at the given position; the Vector2
    /// position puts it at z 0.
    /// </summary>
    private PickablePowerup_Weapon SpawnKnife(Vector2 position)
    {
        GameObject spawned = (GameObject)GameObject.Instantiate(knifeprop_powerup.gameObject);
        spawned.transform.SetParent(mapEngine.objectsRoot.transform);
        // SetParent keeps world scale by changing local scale, so local scale is set back to one
        // afterwards.
        spawned.transform.localScale = Vector3.one;

        spawned.transform.position = position;
        
        return spawned.GetComponent<PickablePowerup_Weapon>();
    }


    /// <summary>
    /// Leaving the map mid-scene can leave time scale at 0.5 and the heartbeat playing, so both are
    /// reset here.
    /// </summary>
    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        Time.timeScale = 1f;


        AudioHelper.KillSavedInstance("heartbeat");
    }
}
