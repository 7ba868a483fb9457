/*
 * Runs a scripted escape scene on foot. SpawnCars parks two cars with their lights and engines
 * off. Pano sweeps the camera across the map when no checkpoint position is stored. WaitActivation
 * waits for the player to walk up to the top car, and ActivateCars then starts both cars driving
 * in +x. While WaitEscape runs, bullets that hit the dummy drivers slow the cars, and the cars
 * recover speed each frame; if a car reaches the player, SideKill runs and the sideKill flag stops
 * Start there. If the player reaches the escape point alive, Escape, BikeApproach, BikeDepart and
 * FinalCars run in order and the chase scene loads. Slot 0 of enemyCars and dummyCharacters is the
 * top car and slot 1 the bottom car.
 */
using FMOD;
using FMOD.Studio;
using FMODUnity;
using Globals;
using UnityEngine;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SceneScript_e1_l5_intro2_colonne : SceneScript
{
    /// <summary>
    /// The player's x must pass the top car's x plus ACTIVATION_DISTANCE to start the cars, then
    /// reach ESCAPE_POINT to win the escape.
    /// </summary>
    const float ACTIVATION_DISTANCE = 4f;
    const float ESCAPE_POINT = 29.5f;
    const float ACTIVATION_TIMEOUT = 2f;

    /// <summary>
    /// A hit takes 0.5 off the speed, with a floor of 2, and recovery adds 0.8 per second times a
    /// factor of 1 or 2. For example, a car hit at 4.75 drops to 4.25 and needs 0.5 / 0.8 = 0.625 s
    /// to recover at factor 1.
    /// </summary>
    const float ENEMYCAR_SPEED = 4.75f;
    const float ENEMYCAR_MINIMUM_SPEED = 2f;
    const float ENEMYCAR_HIT_SPEED_PENALTY = 0.5f;
    const float ENEMYCAR_HIT_SPEED_RECOVER = 0.8f;

    /// <summary>
    /// BIKE_ACCELERATION also serves as the braking rate for the other car in SideKill.
    /// BIKE_MAX_SPEED caps the bike's travel speed and scales its animator speed.
    /// </summary>
    const float BIKE_ACCELERATION = 4f;
    const float BIKE_MAX_SPEED = 7f;

    /// <summary>
    /// WaitEscape sets this when it starts SideKill, and Start reads it to skip the escape
    /// sequence.
    /// </summary>
    bool sideKill = false;

    /// <summary>
    /// Evaluated against elapsed seconds to drive the "rpm" parameter of the saved "bikeEngine"
    /// sound instance.
    /// </summary>
    public AnimationCurve scooterEngineRPMCurve;
    /// <summary>
    /// Prefab instantiated behind each car that FinalCars spawns.
    /// </summary>
    public VehicleInput chasingBikes;

    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    /// <summary>
    /// Pan progress per second, so the full sweep in Pano takes 1 / 2.5 = 0.4 s.
    /// </summary>
    float PANO_SPEED = 2.5f;

    /// <summary>
    /// Filled by SpawnCars: enemyCar1 at "topCar" goes to slot 0 and enemyCar2 at "bottomCar" to
    /// slot 1. The GameCharacter in each car goes to the same slot of dummyCharacters.
    /// </summary>
    VehicleInput[] enemyCars = new VehicleInput[2];
    GameCharacter[] dummyCharacters = new GameCharacter[2];

    // Starts the map
    IEnumerator Start()
    {
        yield return Initialize(SceneType.FootScene);

        // The level-skip listener runs alongside the rest of this sequence instead of being
        // awaited.
        StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 6));

        // The cars must exist before Pano and WaitActivation, because both read enemyCars.
        yield return SpawnCars();

        if (FootSceneInitializer.LastLoadedLevel_CheckpointPosition == null)
        {
            yield return Pano();
        }

        yield return WaitActivation();

        ActivateCars();

        // Releases the gun lock and forced walk set in InitialSetup, once the cars are moving.
        AbortPlayerGunLock();
        playerCharacter.CharacterInput.LockGunDraw = false;
        playerCharacter.CharacterInput.ForceWalk = false;

        yield return WaitEscape();

        // If the player died or was side-killed, the coroutine ends here and the next scene never
        // loads.
        if (playerCharacter.Health.HitPoints > 0 && !sideKill) //SPRINT!
        {
            yield return Escape();
            yield return BikeApproach();
            yield return BikeDepart();
            yield return FinalCars();

            SceneManager.LoadScene("ChaseScene_5_Colonne");
        }
    }

    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        // Sets the night factor to 0.7 after InitialSetup raised it to 1, and stops the bike
        // engine sound if it is still playing.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
        AudioHelper.KillSavedInstance("bikeEngine");
    }

    void CarHit_top()
    {
        CarHit(0);
    }

    void CarHit_bottom()
    {
        CarHit(1);
    }

    /// <summary>
    /// Subscribed to each dummy's OnPlayerHit through CarHit_top and CarHit_bottom. The dummies are
    /// invulnerable, so the blood spray they own is swapped for a bullet-hit effect and a ricochet
    /// sound.
    /// </summary>
    void CarHit(int index)
    {
        PooledObject bulletmark = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacters[index].gameObject);
        if (bulletmark != null)
        {
            bulletmark.DestroyPooled();

            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacters[index].gameObject, bulletmark.transform.position, 2f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, bulletmark.transform.position);
        }

        // The penalty applies unless this car already trails the other by 0.5 or more. With top at
        // x 10 and bottom at 11, a hit on top gives 11 - 10 = 1, so there is no penalty; a hit on
        // bottom gives 10 - 11 = -1, so it is slowed.
        if ((index == 0 && enemyCars[1].transform.position.x - enemyCars[index].transform.position.x < .5f) || (index == 1 && enemyCars[0].transform.position.x - enemyCars[index].transform.position.x < .5f))
        {
            enemyCars[index].speed -= ENEMYCAR_HIT_SPEED_PENALTY;
            if (enemyCars[index].speed < ENEMYCAR_MINIMUM_SPEED)
                enemyCars[index].speed = ENEMYCAR_MINIMUM_SPEED;
        }
    }

    // actual starter
    void ActivateCars()
    {
        for (int x = 0; x < enemyCars.Length; x++)
        {
            enemyCars[x].currentMode = VehicleInput.ControllerMode.StraightMove;

            // The bottom car starts at double speed (9.5). WaitEscape brings it back to 4.75 once
            // its body reaches the top car's centre.
            if (x == 1)
                enemyCars[x].speed = ENEMYCAR_SPEED * 2;
            else
                enemyCars[x].speed = ENEMYCAR_SPEED;

            enemyCars[x].transform.Find("Headlight2").gameObject.SetActive(x != 1);
            enemyCars[x].transform.Find("Headlight").gameObject.SetActive(true);

            // Undoes the frozen animator (speed 0) and stopped sound emitter set in SpawnCars.
            enemyCars[x].GetComponent<Animator>().speed = 1f;

            enemyCars[x].GetComponent<StudioEventEmitter>().Play();
        }
    }

    protected override IEnumerator InitialSetup()
    {
        // Gun lock and forced walk stay on until Start releases them after ActivateCars.
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        FindObjectsByName("escapeBike");

        // Set to 1 here and set to 0.7 in OnMapLeave.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 1f);

        yield return null;
    }

    // camera pano
    IEnumerator Pano()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        EnableCameraCursorTarget(false);

        // The bounds are measured once at the starting zoom. The first snap puts the camera centre
        // half an extent inside the background's bottom-left corner.
        var cameraBounds = GraphicsHelper.OrthographicBounds(mapEngine.MapCamera);
        mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + cameraBounds.extents.x, mapEngine.backgroundBounds.bounds.min.y + cameraBounds.extents.y));

        yield return new WaitForSeconds(.5f);

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
            new MotionComicRPGConvo.RPGCOnvoData(){
                left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l5_intro2_colonne-01",
            }
        }, () =>
        {
            waitConvo = false;
        });

        while (waitConvo)
        {
            yield return null;
        }

        yield return new WaitForSeconds(.25f);

        float panoProgress = 0f;
        // Lerps the camera x from the left-most to the right-most valid centre while keeping its
        // current y.
        mapEngine.DisableCameraBoundCheck = true;
        while (panoProgress < 1f)
        {
            mapEngine.SetTarget(new Vector2(Mathf.Lerp(mapEngine.backgroundBounds.bounds.min.x + cameraBounds.extents.x, mapEngine.backgroundBounds.bounds.max.x - cameraBounds.extents.x, panoProgress), mapEngine.MapCamera.transform.position.y));
            panoProgress += Time.deltaTime * PANO_SPEED;

            yield return null;
        }

        // The loop can stop with progress just under or over 1, so the end position is set
        // exactly.
        mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.max.x - cameraBounds.extents.x, mapEngine.MapCamera.transform.position.y));
        mapEngine.DisableCameraBoundCheck = false;

        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        // Switching to X2 here only reads the target orthographic size; the loop below animates
        // from the old size. At 4.2 per second the zoom takes about 0.24 s, and Lerp clamps
        // progress above 1.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        float progress = 0f;
        while (progress < 1f)
        {
            progress += Time.deltaTime * 4.2f;

            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            // The extents change with the zoom, so bounds are recomputed each frame to keep the
            // camera pinned to the background's bottom-right corner.
            mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.max.x - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));

            yield return null;
        }

        // Applies the exact X2 zoom after the interpolation ends.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

        yield return new WaitForSeconds(2f);

        progress = 0f;
        while (progress < 1f)
        {
            progress += Time.deltaTime * 4.2f;

            // Zooms back from the X2 size to the starting size over the same 0.24 s, then switches
            // to Native mode.
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_to, cameraSize_from, progress));
            mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.max.x - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));

            yield return null;
        }
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);

        EnableCameraCursorTarget();
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    // wait for player approach
    IEnumerator WaitActivation()
    {
        float elapsed = 0f;
        // Polls each frame until the player's x is at least the top car's x plus 4.
        while (playerCharacter.transform.position.x < scriptedObjects["topCar"].transform.position.x + ACTIVATION_DISTANCE)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool waitCamera = true;
        // The callback clears the flag, so the loop below waits for the camera move to finish.
        MoveCamera(enemyCars[0].transform.position, 1f, () =>
        {
            waitCamera = false;
        }, 3f);

        while (waitCamera)
        {
            yield return null;
        }

        // Turns on only the top car's lights here, before ActivateCars sets both cars' lights.
        enemyCars[0].transform.Find("Headlight2").gameObject.SetActive(true);
        enemyCars[0].transform.Find("Headlight").gameObject.SetActive(true);

        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI);

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
            new MotionComicRPGConvo.RPGCOnvoData(){
                left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l5_intro2_colonne-02",
            }
        }, () =>
        {
            waitConvo = false;
        });

        while (waitConvo)
        {
            yield return null;
        }
            
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.left * 2);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget();

        // Saved after the dialogue, at the player's current position.
        FootSceneInitializer.SaveCheckpoint(playerCharacter.transform.position, 1);
    }

    // spawns cars
    IEnumerator SpawnCars()
    {
        // SpawnVehicle reports each car through a callback, and the loop below waits until both
        // slots are filled.
        SpawnVehicle("enemyCar1", "topCar", v =>
        {
            enemyCars[0] = v;
        }, true);
        SpawnVehicle("enemyCar2", "bottomCar", v =>
        {
            enemyCars[1] = v;
        }, true);

        while (enemyCars[0] == null || enemyCars[1] == null)
        {
            yield return null;
        }

        for (int x = 0; x < enemyCars.Length; x++)
        {
            // Freezes each car: zero speed, Idle mode, a stopped animator, a silent emitter and no
            // input axis.
            enemyCars[x].speed = 0f;
            enemyCars[x].currentMode = VehicleInput.ControllerMode.Idle;
            enemyCars[x].GetComponent<Animator>().speed = 0f;
            enemyCars[x].GetSoundEmitter().Stop();
            enemyCars[x].currentAxis = Vector2.zero;

            // Lets the cars pass through the map's left and right bound colliders.
            Physics2D.IgnoreCollision(enemyCars[x].footCollider, mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>());
            Physics2D.IgnoreCollision(enemyCars[x].footCollider, mapEngine.backgroundBounds.transform.Find("Bound_R").GetComponent<Collider2D>());

            // Physics2D.IgnoreCollision applies to the pair, so one call on the first pass covers
            // both cars.
            if (x == 0)
            {
                Physics2D.IgnoreCollision(enemyCars[x].footCollider, enemyCars[1].footCollider);
            }

            foreach (Transform child in mapEngine.objectsRoot.transform)
            {
                // The first branch ignores only non-destroyable covers. A destroyable cover is
                // ignored only if the child also has a MapObject component.
                if (child.GetComponent<CoverObject>() != null && !child.GetComponent<CoverObject>().destroyable)
                {
                    Physics2D.IgnoreCollision(enemyCars[x].footCollider, child.GetComponent<CoverObject>().footArea);
                }
                else if (child.GetComponent<MapObject>() != null)
                {
                    Physics2D.IgnoreCollision(enemyCars[x].footCollider, child.GetComponent<MapObject>().footArea);
                }
            }

            GameCharacter c = enemyCars[x].transform.GetComponentInChildren<GameCharacter>();
            dummyCharacters[x] = c;

            // The dummy driver cannot be killed; its hits go to CarHit with the matching slot.
            c.Health.Invulnerable = true;
            if (x == 0)
            {
                c.OnPlayerHit += CarHit_top;
            }
            else
            {
                c.OnPlayerHit += CarHit_bottom;
            }

            // Lights stay off until WaitActivation and ActivateCars turn them on.
            enemyCars[x].transform.Find("Headlight2").gameObject.SetActive(false);
            enemyCars[x].transform.Find("Headlight").gameObject.SetActive(false);
        }
    }

    // wait for escape
    IEnumerator WaitEscape()
    {
        // Runs every frame until the player object's x reaches 29.5.
        while (playerObject.transform.position.x < ESCAPE_POINT)
        {
            float minDistance = float.MaxValue;
            for (int c = 0; c < enemyCars.Length; c++)
            {
                if (enemyCars[c].speed < ENEMYCAR_SPEED)
                {
                    // The recovery factor is 2 when the player is more than 3 units ahead or this
                    // car trails the other by 0.5 or more. For example, at 4.25 with factor 2 and
                    // deltaTime 0.02, the speed rises by 0.8 × 2 × 0.02 = 0.032.
                    float recover = 1f;
                    if (playerCharacter.transform.position.x - enemyCars[c].transform.position.x > 3f)
                        recover = 2f;

                    if (((c == 0 && enemyCars[1].transform.position.x - enemyCars[c].transform.position.x >= .5f) || (c == 1 && enemyCars[0].transform.position.x - enemyCars[c].transform.position.x >= .5f)))
                        recover = 2f;

                    enemyCars[c].speed += ENEMYCAR_HIT_SPEED_RECOVER * recover * Time.deltaTime;
                    if (enemyCars[c].speed > ENEMYCAR_SPEED)
                        enemyCars[c].speed = ENEMYCAR_SPEED;
                }
                else if (c == 1 && enemyCars[c].speed > ENEMYCAR_SPEED)
                {
                    // Clamps the fast bottom car to base speed once its body's right edge reaches
                    // the top car's body centre.
                    if (enemyCars[c].renderer_body.bounds.max.x >= enemyCars[0].renderer_body.bounds.center.x)
                    {
                        enemyCars[c].speed = ENEMYCAR_SPEED;
                    }
                }

                // A car within 0.5 of the player's x, or past it, triggers SideKill. The loop then
                // ends, so Start sees the flag.
                if (enemyCars[c].transform.position.x >= playerCharacter.transform.position.x - .5f)
                {
                    StartCoroutine(SideKill(c));
                    sideKill = true;
                    yield break;
                }

                if ((playerCharacter.transform.position.x - enemyCars[c].transform.position.x) < minDistance)
                    minDistance = playerCharacter.transform.position.x - enemyCars[c].transform.position.x;
            }
            yield return null;
        }
    }

    IEnumerator Escape()
    {
        playerCharacter.Health.Invulnerable = true;
        playerCharacter.CharacterInput.EnableFootCollision(false);

        // The input axis is read before switching to scripted mode and written back right after,
        // so movement carries over into scripted control.
        var cachedMovement = playerCharacter.CharacterInput.currentAxis;
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.currentAxis = cachedMovement;

        playerCharacter.CharacterInput.SetLookingDirection(0f);
        // Drives the player diagonally toward +x and +y.
        playerCharacter.CharacterInput.currentAxis = new Vector2(.5f, 1f);

        // Waits until the character is actually moving (animator speed of at least 0.1) and its
        // foot y is at or above -2.
        while (playerCharacter.CharacterInput.Animator.GetFloat(AnimatorHashes.CharacterAnimator.Parameters.CurrentSpeed) < .1f || playerCharacter.CharacterInput.FootPosition.y < -2f)
        {
            yield return null;
        }

        for (int x = 0; x < enemyCars.Length; x++)
        {
            // Each car gains another 4.75 once the sprint begins.
            enemyCars[x].speed += ENEMYCAR_SPEED;
        }

        playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
        float elapsed = 0f;
        // Holds the duck for up to 0.5 s, or until the foot y rises to -0.5.
        while (elapsed < 0.5f && (playerCharacter.CharacterInput.FootPosition.y < -.5f))
        {
            elapsed += Time.deltaTime;
            yield return null;
        }
        playerCharacter.CharacterInput.currentAxis = Vector2.zero;

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
            new MotionComicRPGConvo.RPGCOnvoData(){
                left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l5_intro2_colonne-00",
            }
        }, () =>
        {
            waitConvo = false;
        });

        while (waitConvo)
        {
            yield return null;
        }

        // The gun is holstered and locked for the bike sequence that follows.
        playerCharacter.CharacterInput.HolsterGun();
        playerCharacter.CharacterInput.LockGunDraw = true;
    }

    IEnumerator SideKill(int index)
    {
        // The top car (slot 0) steers toward -y and the bottom car toward +y, into the player's
        // lane.
        enemyCars[index].currentAxis = new Vector2(1, (index == 0 ? -1 : 1));
        // On contact with the human-controlled player, god mode is turned off for the 1000-point
        // hit and turned back on afterward, so the hit lands even with the cheat on.
        enemyCars[index].OnCollision += (GameObject collidedObj) =>
            {
                var player = collidedObj.GetComponent<GameCharacter>();
                if (player != null && player.CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer)
                {
                    bool wasGod = false;
                if (SingletonMonoBehaviour<GameCheats>.instance != null && SingletonMonoBehaviour<GameCheats>.instance.godMode)
                    {
                        SingletonMonoBehaviour<GameCheats>.instance.godMode = false;
                        wasGod = true;
                    }

                    player.HitHealth(1000, Vector2.zero, Vector2.zero, true, true);
                    AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, playerCharacter.transform.position);
                    playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = -1f;

                    if (SingletonMonoBehaviour<GameCheats>.instance != null && wasGod)
                    {
                        SingletonMonoBehaviour<GameCheats>.instance.godMode = true;
                    }
                }
            };

        float elapsed = 0f;
        // For up to 3 s, until the car comes within 0.5 of the player's foot y, the other car is
        // pushed toward -x while it overlaps and is braked by 4 per second down to 0.
        while (((index == 0 && enemyCars[index].transform.position.y > playerCharacter.CharacterInput.FootPosition.y + .5f) || (index == 1 && enemyCars[index].transform.position.y < playerCharacter.CharacterInput.FootPosition.y + .5f)) && elapsed < 3f)
        {
            if (index == 0)
            {
                if (enemyCars[1].renderer_body.bounds.max.x >= enemyCars[index].renderer_body.bounds.min.x - .5f)
                    enemyCars[1].transform.Translate(Vector2.left * Time.deltaTime);

                enemyCars[1].speed -= Time.deltaTime * BIKE_ACCELERATION;
                if (enemyCars[1].speed < 0f)
                    enemyCars[1].speed = 0f;
            }
            else
            {
                if (enemyCars[0].renderer_body.bounds.max.x >= enemyCars[index].renderer_body.bounds.min.x - .5f)
                    enemyCars[0].transform.Translate(Vector2.left * Time.deltaTime * 1.1f);

                enemyCars[0].speed -= Time.deltaTime * BIKE_ACCELERATION;
                if (enemyCars[0].speed < 0f)
                    enemyCars[0].speed = 0f;
            }
            elapsed += Time.deltaTime;

            yield return null;
        }

        //kill player
        if (playerCharacter.Health.HitPoints > 0)
        {
            bool wasGod = false;
            if (SingletonMonoBehaviour<GameCheats>.instance != null && SingletonMonoBehaviour<GameCheats>.instance.godMode)
            {
                SingletonMonoBehaviour<GameCheats>.instance.godMode = false;
                wasGod = true;
            }

            playerCharacter.HitHealth(1000, Vector2.zero, Vector2.zero, true, true);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, playerCharacter.transform.position);

            if (SingletonMonoBehaviour<GameCheats>.instance != null && wasGod)
            {
                SingletonMonoBehaviour<GameCheats>.instance.godMode = true;
            }
        }

        // The car straightens out. The other car keeps moving toward -x until its right edge
        // clears this car's left edge by more than 0.5.
        enemyCars[index].currentAxis = new Vector2(1, 0);
        playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = -1f;

        while ((index == 0 && enemyCars[1].renderer_body.bounds.max.x >= enemyCars[index].renderer_body.bounds.min.x - .5f) || (index == 1 && enemyCars[0].renderer_body.bounds.max.x >= enemyCars[index].renderer_body.bounds.min.x - .5f))
        {
            if (index == 0)
                enemyCars[1].transform.Translate(Vector2.left * Time.deltaTime);
            else
                enemyCars[0].transform.Translate(Vector2.left * Time.deltaTime);

            yield return null;
        }
    }

    IEnumerator BikeApproach()
    {
        // The player walks toward the bike at half input strength until the bottom of its foot
        // (foot y minus 1.15 foot radii) is at or below the top of the bike's foot area.
        while ((playerCharacter.CharacterInput.FootPosition.y - playerCharacter.CharacterInput.FootRadius * 1.15f) > scriptedObjects["escapeBike"].GetComponent<MapObject>().footArea.bounds.max.y)
        {
            playerCharacter.CharacterInput.currentAxis = (scriptedObjects["escapeBike"].transform.position - playerObject.transform.position).normalized * .5f;

            yield return null;
        }

        playerCharacter.CharacterInput.currentAxis = Vector2.down;

        float elapsed = 0f;
        // Steps toward -y for at least one frame and at most 1 s.
        do
        {
            playerCharacter.CharacterInput.currentAxis = Vector2.down * .5f;
            elapsed += Time.deltaTime;

            yield return null;
        }
        while ((playerCharacter.CharacterInput.FootPosition.y - (playerCharacter.CharacterInput.FootRadius * 1.15f)) > scriptedObjects["escapeBike"].GetComponent<MapObject>().footArea.bounds.max.y && elapsed < 1f);

        playerCharacter.CharacterInput.currentAxis = Vector2.zero;

        // The player is hidden while the bike plays its one-shot mount animation.
        playerObject.gameObject.SetActive(false);

        scriptedObjects["escapeBike"].GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);
        scriptedObjects["escapeBike"].GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        scriptedObjects["escapeBike"].GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        elapsed = 0f;

        // Saved as "bikeEngine" so that BikeDepart and OnMapLeave can reach the same sound
        // instance.
        AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
        if (AudioHelper.GetSavedInstance("bikeEngine") != null)
        {
            AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D() { position = new VECTOR() { x = scriptedObjects["escapeBike"].transform.position.x, y = scriptedObjects["escapeBike"].transform.position.y } });
            AudioHelper.GetSavedInstance("bikeEngine").start();
        }


        // Runs until the bike's animator reaches PermanentSprite, or until elapsed reaches 2.
        // After 1 s elapsed counts double, so the cap comes after about 1.5 real seconds.
        while (scriptedObjects["escapeBike"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite && elapsed < 2f)
        {
            if (AudioHelper.GetSavedInstance("bikeEngine") != null)
            {
                AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", scooterEngineRPMCurve.Evaluate(elapsed));
            }

            elapsed += elapsed >= 1f ? Time.deltaTime * 2 : Time.deltaTime;
            yield return null;
        }
    }

    IEnumerator BikeDepart()
    {
        GameObject bike = scriptedObjects["escapeBike"];
        bike.GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        bike.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
        // The animator speed is then set each frame to speed / 7, so the animation speeds up with
        // the bike.
        bike.GetComponent<Animator>().speed = 0;

        // A single stop 4 units ahead in x at the bike's current y.
        Vector2[] listStops = new Vector2[1] { new Vector2(bike.transform.position.x + 4, bike.transform.position.y) };

        int index = 0;
        float speed = 0f;

        bike.GetComponent<MapObject>().footArea.enabled = false;
        bike.transform.Find("ExhaustSmoke").gameObject.SetActive(true);

        float scooterEngineTimer = 0f;

        while (index < listStops.Length)
        {
            Vector2 force = Vector2.zero;
            while (bike.transform.position.x < listStops[index].x)
            {
                bike.GetComponent<Animator>().speed = speed / BIKE_MAX_SPEED;

                if (AudioHelper.GetSavedInstance("bikeEngine") != null)
                {
                    scooterEngineTimer = scooterEngineTimer + Time.deltaTime;
                    // Offsets the curve by 1.16 so the rpm continues from the level reached in
                    // BikeApproach.
                    AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", scooterEngineRPMCurve.Evaluate(1.16f + scooterEngineTimer));
                }

                // Direction toward the stop, with x clamped to 0 or more so the bike never moves
                // backward.
                force = (listStops[index] - (Vector2)bike.transform.position).normalized;
                if (force.x < 0f)
                    force.x = 0f;

                // Speed grows by 4 per second and travel is capped at 7. Starting from rest, 4
                // units take about 1.41 s (2t² = 4), reaching 5.66, under the cap.
                bike.transform.Translate(force * Mathf.Min(speed, BIKE_MAX_SPEED) * Time.deltaTime);

                speed += Time.deltaTime * BIKE_ACCELERATION;

                mapEngine.SetTarget(bike.transform.position);

                yield return null;
            }

            // One more step after the stop is reached, with the last direction and speed.
            bike.transform.Translate(force * Mathf.Min(speed, BIKE_MAX_SPEED) * Time.deltaTime);

            index++;

            yield return null;
        }

        if (AudioHelper.GetSavedInstance("bikeEngine") != null)
        {
            float pitch;
            // The volume is read into pitch, then lowered by 0.65 per second while the 3D position
            // shifts toward -x by 1 minus the volume. From a volume of 1 the fade takes about 1.54
            // s and ends 1 unit toward -x.
            AudioHelper.GetSavedInstance("bikeEngine").getVolume(out pitch);

            FMOD.ATTRIBUTES_3D attributes;
            AudioHelper.GetSavedInstance("bikeEngine").get3DAttributes(out attributes);
            while (pitch > 0f)
            {
                AudioHelper.GetSavedInstance("bikeEngine").setVolume(pitch);
                AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D() { position = new VECTOR() { x = attributes.position.x - (1f - pitch), y = attributes.position.y, z = attributes.position.z } });
                pitch -= Time.deltaTime * 0.65f;

                yield return null;
            }

            AudioHelper.KillSavedInstance("bikeEngine");
        }
    }

    IEnumerator FinalCars()
    {
        List<VehicleInput> spawned = new List<VehicleInput>();
        // Each finalCarSpawnwer under finalCars is set to spawn one car after a delay of 2, and
        // its triggered flag is reset.
        foreach (GameObject finalCarSpawnwer in FindObjectsByName("finalCars", "finalCarSpawnwer"))
        {
            VehicleSpawner spawner = finalCarSpawnwer.GetComponent<VehicleSpawner>();
            if (spawner != null)
            {
                spawner.spawnCount = 1;
                spawner.spawnDelay = 2;
                spawner.triggered = false;
                // Each spawned car loses foot collision and runs at 9.5. A chasing bike follows 2
                // units behind in x and 0.5 to 0.75 higher in y, at 98% of the car's speed.
                spawner.OnSpawn += (v) =>
                {
                    v.footCollider.enabled = false;
                    spawned.Add(v);

                    v.speed = ENEMYCAR_SPEED * 2;

                    VehicleInput bike = Instantiate(chasingBikes, new Vector3(v.transform.position.x - 2f, v.transform.position.y + UnityEngine.Random.Range(.5f, .75f), 0f), Quaternion.identity, mapEngine.objectsRoot.transform);
                    bike.speed = v.speed * .98f;
                };
            }
        }

        yield return null;

        // After one frame, foot colliders are disabled again on the cars spawned so far.
        foreach (VehicleInput car in spawned)
        {
            car.footCollider.enabled = false;
        }

        // Start loads the chase scene when this 5-second wait ends.
        yield return new WaitForSeconds(5f);
    }
}
