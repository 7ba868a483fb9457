/*
 * Plays the scripted opening of a walking level: Start waits for Initialize, then runs a woman
 * walking off-screen alongside a top-to-bottom camera pan, then a scooter arrival, and only then
 * returns control to the player. The sequences share the inherited scriptedObjects and
 * scriptedCharacters lookups, the player character and the map camera, and each hands the camera
 * back by re-enabling cursor targeting when it ends. InitialSetup puts the player in scripted walk
 * mode below the background, and BikeArrival later moves the player onto the scooter. CarArrival
 * and TonyDoorApproach are further sequences that read the object names InitialSetup looks up.
 */
using System.Collections;
using UnityEngine;

public class SceneScript_e1_l2_0_deposito : SceneScript
{
    // START CONFIGURATION
    private float ARRIVAL_CAR_BRAKE_DISTANCE = 2.2f; // The distance at which the arrival car starts braking
    /// <summary>
    /// Pan progress added per second, so 0.5 makes the pan take about two seconds.
    /// </summary>
    private float PANO_SPEED = 0.5f; // The panning camera speed

    // END CONFIGURATION

    #region INITIALIZATION

    private IEnumerator Start()
    {
        // Yielding on Initialize keeps every sequence below from starting until it has finished.
        yield return Initialize(Globals.SceneType.FootScene); // We initialize the scene

        // Started without yielding, so the walking woman moves while the pan and the bike arrival
        // play.
        StartCoroutine(WalkingLady());
        // The pan must finish before the bike arrival starts, because both steer the camera
        // through SetTarget.
        yield return StartCoroutine(Pano());
        yield return StartCoroutine(BikeArrival());

        // Reached only after BikeArrival returns, so movement and foot collision stay restricted
        // through the whole intro.
        EnablePlayerControls();
    }

    protected override IEnumerator InitialSetup()
    {
        // These names match the keys that CarArrival and TonyDoorApproach later read from
        // scriptedObjects.
        FindObjectsByName(new string[] { "parkedCar", "tonySpawner", "metalDoor", "civilianCarSpawner01", "civilianCarSpawner02" });
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Places the player two units below the bottom edge of the background, on the horizontal
        // centre line.
        playerObject.transform.position = new Vector3(0, mapEngine.backgroundBounds.bounds.min.y - 2f, 0);

        // Story progress is recorded only when a session exists.
        if (SessionManagement.GameFlow.CurrentSession != null)
            SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart(2, true);

        yield return null;
    }

    #endregion

    #region SEQUENCES

    private IEnumerator Pano()
    {
        // Turns off cursor-driven camera targeting for the pan; BikeArrival turns it back on when
        // it ends.
        EnableCameraCursorTarget(false, false);

        Bounds cameraBounds = mapEngine.MapCamera.OrthographicBounds();
        // Centres the camera so its right edge meets the background's right edge and its top edge
        // sits two units below the background's top.
        mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.max.x - cameraBounds.extents.x, mapEngine.backgroundBounds.bounds.max.y - cameraBounds.extents.y - 2f));

        yield return new WaitForSeconds(1f);

        float panoProgress = 0f;
        // The corner caption runs for 3 while the pan is already in progress.
        GameUI.instance.root_Overlay.ShowCornerText(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l2_0_deposito"), 3f);

        while (panoProgress < 1f)
        {
            // The camera keeps its x and moves in y from the snapped start to min.y plus
            // extents.y, where its bottom edge meets the background's bottom edge; the loop stops
            // before a progress of 1 is ever used.
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x,
                Mathf.Lerp(mapEngine.backgroundBounds.bounds.max.y - cameraBounds.extents.y - 2f, mapEngine.backgroundBounds.bounds.min.y + cameraBounds.extents.y, panoProgress)));

            // Scaling by deltaTime keeps the pan length independent of frame rate.
            panoProgress += Time.deltaTime * PANO_SPEED;
            yield return null;
        }

        yield return new WaitForSeconds(1f);
    }

    private IEnumerator CarArrival()
    {
        VehicleInput car = null;

        if (!scriptedObjects.ContainsKey("arrivalVehicle"))
        {
            // The callback stores the spawned vehicle, and the loop below waits until it has run.
            SpawnVehicle("arrivalVehicleSpawner", "arrivalVehicle", (VehicleInput v) =>
            {
                car = v;
                car.currentMode = VehicleInput.ControllerMode.StraightMove;
                // The foot collider stays off while the car drives in and is switched back on at
                // the end of this method.
                car.footCollider.enabled = false;
            }, true);
        }

        while (car == null)
            yield return null;

        float elapsed = 0f;
        EnableCameraCursorTarget(false, false);
        // The car drives leftward toward a stop x equal to the parked car's right edge plus 1.1 of
        // its own half-width; a 2-unit-wide car stops with its centre 1.1 units right of that
        // edge.
        float carTarget = scriptedObjects["parkedCar"].GetComponent<SpriteRenderer>().bounds.max.x + car.renderer_body.bounds.extents.x * 1.1f;

        float brakeProgress = 0f;

        // The loop ends on reaching the target, after six seconds, or when braking is complete.
        while (car.transform.position.x > carTarget && elapsed < 6f && brakeProgress < 1f)
        {
            // Example: 1.1 units away gives 1 − 1.1/2.2 = 0.5 and a leftward axis of −0.5; at more
            // than 2.2 units the value is negative and the axis is left alone.
            brakeProgress = 1f - (car.transform.position.x - carTarget) / ARRIVAL_CAR_BRAKE_DISTANCE;

            if (brakeProgress > 0f)
                car.currentAxis.x = -Mathf.Max(0.01f, 1f - brakeProgress);

            elapsed += Time.deltaTime;

            // The camera follows the car's x, and it follows the car's y only when the vertical
            // gap is larger than the background's half-height.
            mapEngine.SetTarget(new Vector2(car.transform.position.x, Mathf.Abs(mapEngine.MapCamera.transform.position.y - car.transform.position.y) > mapEngine.backgroundBounds.bounds.extents.y ? car.transform.position.y : mapEngine.MapCamera.transform.position.y));

            yield return null;
        }

        car.currentMode = VehicleInput.ControllerMode.Idle;
        car.currentAxis = Vector2.zero;
        // Snaps onto the exact stop x, whichever condition ended the loop.
        car.transform.position = new Vector3(carTarget, car.transform.position.y, car.transform.position.z);

        if (scriptedObjects.ContainsKey("civilianCarSpawner01") && scriptedObjects["civilianCarSpawner01"].GetComponent<VehicleSpawner>() != null)
        {
            scriptedObjects["civilianCarSpawner01"].GetComponent<VehicleSpawner>().triggered = false;
        }

        yield return new WaitForSeconds(0.5f);

        if (car.transform.Find("Headlight") != null && car.transform.Find("Headlight").GetComponent<LightSource>() != null)
        {
            car.transform.Find("Headlight").GetComponent<LightSource>().Switch(false);
        }

        yield return new WaitForSeconds(0.6f);

        car.GetComponent<Animator>().enabled = false;
        // The emission module wraps the particle system, so disabling it on this local copy still
        // stops the exhaust.
        ParticleSystem.EmissionModule smokeEmitter = car.transform.Find("ExhaustSmoke").GetComponent<ParticleSystem>().emission;
        smokeEmitter.enabled = false;

        // Starts from the first sound parameter's current value and lowers rpm by 1 per second;
        // from 0.6 the engine winds down in about 0.6 seconds.
        float rpmValue = car.GetSoundEmitter().Params[0].Value;

        while (rpmValue > 0f)
        {
            car.GetSoundEmitter().SetParameter("rpm", rpmValue);
            rpmValue -= Time.deltaTime;

            yield return null;
        }

        car.StopSoundEmitter();

        if (car.transform.Find("Driver") != null)
        {
            car.transform.Find("Driver").GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            car.transform.Find("Driver").GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

            // Waits until the driver's animator reaches the permanent sprite state before the
            // player takes the seat.
            while (car.transform.Find("Driver").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                yield return null;
        }

        if (scriptedObjects.ContainsKey("civilianCarSpawner02") && scriptedObjects["civilianCarSpawner02"].GetComponent<VehicleSpawner>() != null)
        {
            scriptedObjects["civilianCarSpawner02"].GetComponent<VehicleSpawner>().triggered = false;
        }

        // Exit from the car
        if (playerCharacter.CharacterInput.GunDrawn)
            playerCharacter.CharacterInput.HolsterGun(null, true);

        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.CharacterInput.LockMovement = true;
        // 0.5 · 2π is π radians.
        playerCharacter.CharacterInput.SetLookingDirection(0.5f * 2 * Mathf.PI, false);

        // Moves the player to a fixed offset from the car on the same frame the driver object is
        // hidden, so the player takes the driver's place.
        playerObject.transform.position = car.transform.position + new Vector3(0.1035f, -0.26425f, 0);

        if (car.transform.Find("Driver") != null)
            car.transform.Find("Driver").gameObject.SetActive(false);

        car.footCollider.enabled = true;
    }

    private IEnumerator TonyDoorApproach()
    {
        GameCharacter tony = scriptedCharacters["tony"];

        if (tony != null)
        {
            Transform door = scriptedObjects["metalDoor"].transform;
            bool waitMovement = true;

            // The first approach stops one unit below the door's centre.
            GoTo(tony, door.transform.position + Vector3.down, true, 3f, () =>
            {
                waitMovement = false;
            });

            while (waitMovement)
                yield return null;

            // Knocking the door
            tony.CharacterInput.SetLookingDirection(90f, false);
            bool waitConvo = true;

            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = true,
                    portraitID = "tony",
                    localizedTextID = "sceneScript_e1_l2_0_deposito-02"
                }
            }, () =>
            {
                waitConvo = false;
            }, false);

            while (waitConvo)
                yield return null;

            waitMovement = true;
            // The second stop is the door's bottom edge minus the character's foot radius, so the
            // feet just touch the door sprite.
            GoTo(tony, door.transform.position + Vector3.down * (door.GetComponent<SpriteRenderer>().bounds.extents.y + tony.CharacterInput.FootRadius), true, 2f, () =>
            {
                waitMovement = false;
            });

            while (waitMovement)
                yield return null;

            yield return new WaitForSeconds(0.75f);

            // Hiding the door opens the doorway for the walk to 0.25 below its centre.
            door.gameObject.SetActive(false);
            waitMovement = true;
            float startY = tony.CharacterInput.FootPosition.y, targetY = (door.transform.position + Vector3.down * 0.25f).y;

            GoTo(tony, door.transform.position + Vector3.down * 0.25f, true, 2f, () =>
            {
                waitMovement = false;
            });

            while (waitMovement)
            {
                // Progress runs from 0 at the start y to 1 at the target y; halfway through, the
                // overlay is white scaled by 0.75, and at the end it is at half brightness.
                float progress = 1f - ((targetY - tony.CharacterInput.FootPosition.y) / (targetY - startY));

                tony.CharacterInput.SetOvelayColor(Color.white * (1f - progress * 0.5f), false);
                yield return null;
            }

            yield return new WaitForSeconds(0.5f);

            // The door comes back only after the character has faded in the doorway, and then the
            // character is deactivated.
            door.gameObject.SetActive(true);

            tony.gameObject.SetActive(false);
        }
    }

    private IEnumerator WalkingLady()
    {
        if (!scriptedObjects.ContainsKey("walkingLady"))
            FindObjectByName("walkingLady", "walkingLady");

        if (scriptedObjects.ContainsKey("walkingLady"))
        {
            // Moves left at one unit per second until two units past the background's left edge,
            // then deactivates the object.
            while (scriptedObjects["walkingLady"].transform.position.x > mapEngine.backgroundBounds.bounds.min.x - 2f)
            {
                scriptedObjects["walkingLady"].transform.Translate(Vector2.left * Time.deltaTime);
                yield return null;
            }

            scriptedObjects["walkingLady"].gameObject.SetActive(false);
        }
    }

    private IEnumerator BikeArrival()
    {
        // Prefers the cached object and otherwise looks it up by name; if neither finds it, the
        // else branch walks the player instead.
        GameObject pieroBike = scriptedObjects.ContainsKey("pieroBike") ? scriptedObjects["pieroBike"] : null;

        if (pieroBike == null)
            pieroBike = FindObjectByName("pieroBike", "pieroBike");

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Aims one unit to the player's left while the script drives the character.
        playerCharacter.CharacterInput.SetAimTarget((Vector2)playerObject.transform.position + Vector2.left);
        playerCharacter.CharacterInput.CursorLock = CharacterInput.AimCursorLock.Locked;

        EnableCameraCursorTarget(false, false);

        if (pieroBike != null)
        {
            pieroBike.transform.Find("ExhaustSmoke").gameObject.SetActive(true);

            Vector2 finalPosition = new Vector2(-3.25f, -11.07f);

            FMODUnity.StudioListener listener = playerCharacter.GetComponentInChildren<FMODUnity.StudioListener>();

            // Creating 
            AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));

            if (AudioHelper.GetSavedInstance("bikeEngine") != null)
            {
                AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", 0.5f);
                AudioHelper.GetSavedInstance("bikeEngine").start();
            }

            Animator animator = pieroBike.GetComponent<Animator>();

            animator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

            float distance = pieroBike.transform.position.x - finalPosition.x,
                elapsed = 0f;
            float slowDownProgress = 0f;

            while (distance > 0 && elapsed < 10f && slowDownProgress < 1f)
            {
                // Base speed is 5 units per second leftward, scaled down by the slowdown progress.
                pieroBike.transform.Translate(new Vector3(-5, 0, 0) * Time.deltaTime * (1f - slowDownProgress));

                elapsed += Time.deltaTime;

                distance = pieroBike.transform.position.x - finalPosition.x;

                mapEngine.SetTarget(pieroBike.transform.position);

                listener.transform.position = pieroBike.transform.position;

                // Within 2.75 units, slowdown grows by 1.4 per second, so it reaches 1 in about
                // 0.71 s; rpm falls from 0.5 to 0.25 over that time, and the 0.1 floor is not
                // reached.
                if (distance <= 2.75f)
                {
                    slowDownProgress += Time.deltaTime * 1.4f;
                    animator.SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, 1f - slowDownProgress);

                    if (AudioHelper.GetSavedInstance("bikeEngine") != null)
                    {
                        AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", Mathf.Max(0.5f - slowDownProgress * 0.25f, 0.1f));
                        // Sets only x and y of the event's 3D position, taken from the player.
                        AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D()
                        {
                            position = new FMOD.VECTOR()
                            {
                                x = playerObject.transform.position.x,
                                y = playerObject.transform.position.y
                            }
                        });
                    }
                }

                yield return null;
            }

            animator.SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, 0f);

            yield return new WaitForSeconds(1f);

            pieroBike.transform.Find("ExhaustSmoke").gameObject.SetActive(false);

            float rpmValue = 0f;

            if (AudioHelper.GetSavedInstance("bikeEngine") != null)
                AudioHelper.GetSavedInstance("bikeEngine").getParameterValue("rpm", out rpmValue);

            // If no instance was saved, rpmValue stays 0 and this loop is skipped; otherwise rpm
            // falls by 0.25 per second, so about one second from 0.25.
            while (rpmValue > 0f)
            {
                AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", rpmValue -= Time.deltaTime * 0.25f);
                yield return null;
            }

            AudioHelper.KillSavedInstance("bikeEngine");

            animator.SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, -1f);
            // A multiplier of −1 plays OneShot1 backward from 30 % until its normalized time
            // reaches 0.
            animator.Play(Globals.AnimatorHashes.GenericAnimator.States.OneShot1, 0, 0.3f);

            while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 0)
                yield return null;

            // Playing normally
            animator.Play(Globals.AnimatorHashes.GenericAnimator.States.Idle, 0, 0f);
            animator.SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, 1f);
            animator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
            // Player enters the scooter
            playerObject.transform.position = pieroBike.transform.position + new Vector3(0.1f, 0.1f, 0f);
            // Both branches then reach the shared restore below.
            listener.transform.localPosition = Vector3.zero;
        }
        else // Pieros' bike could not be found, we use a canned animation
        {
            // Without the bike, the player walks at half input toward a fixed point until within
            // foot radius or for at most three seconds.
            Vector2 finalPosition = new Vector2(7.5f, -11.07f);

            float elapsed = 0f;

            while (((Vector2)playerObject.transform.position - finalPosition).magnitude > playerCharacter.CharacterInput.FootRadius && elapsed < 3f)
            {
                playerCharacter.CharacterInput.currentAxis = (finalPosition - (Vector2)playerObject.transform.position).normalized * 0.5f;
                elapsed += Time.deltaTime;

                // Re-checked every frame, so a gun drawn mid-walk is holstered again.
                if (playerCharacter.CharacterInput.GunDrawn || playerCharacter.CharacterInput.IsDrawingGun)
                    playerCharacter.CharacterInput.HolsterGun(null, true);

                yield return null;
            }
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.CursorLock = CharacterInput.AimCursorLock.Free;
        EnableCameraCursorTarget(true, true);
    }

    #endregion

    #region UTILITY
    /// <summary>
    /// Undoes the foot-collision and movement locks that CarArrival sets and returns the character
    /// from scripted mode after the intro.
    /// </summary>
    private void EnablePlayerControls()
    {
        EnableCameraCursorTarget(true, true);
        playerCharacter.CharacterInput.EnableFootCollision(true);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.LockMovement = false;
    }

    #endregion
}
