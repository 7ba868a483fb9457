/*
 * Runs one scripted cutscene: Start steps through scene setup, a camera pan over the map, a wait
 * for the player to reach the tram door, the sidekicks' arrival and talk, boarding, and the tram's
 * departure before loading the chase scene. Each stage is a coroutine that returns only when its
 * own wait flags or loops finish, so the stages never overlap. They share the tram and driver
 * found in InitialSetup, the sidekicks spawned in SidekickArrival and looked up by the same names
 * in TramBoard, and the saved audio instances "cityNoise" and "tramEngine", which are started in
 * one stage and faded or killed in a later one.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;


public class SceneScript_e1_l4_7_metro : SceneScript
{

    /// <summary>
    /// Template for the chasing vehicles: FadeOut clones it three times as the tram speeds up,
    /// giving each clone its own start height and speed.
    /// </summary>
    public VehicleInput chasingBikes;


    // Specific Configurations
    private float PANO_SPEED_DUOMO = 0.15f;
    /// <summary>
    /// Pan rates are progress per second, where progress runs 0 to 1 per leg; at 0.15 the first leg
    /// lasts about 1 / 0.15 ≈ 6.7 seconds, and the second leg's rate blends from the duomo speed up
    /// to this one.
    /// </summary>
    private float PANO_SPEED_SQUARE = 1f;

    // Code
    private IEnumerator Start()
    {
        // Initialize scene
        yield return Initialize(Globals.SceneType.FootScene);

        // Pano
        yield return Pano();

        // Wait Player Entering Tram Trigger
        yield return WaitPlayerApproach();

        // Sidekick Arrival
        yield return SidekickArrival();

        // Tram Board
        yield return TramBoard();

        // Fade Out
        yield return FadeOut();
        
    }
    /// <summary>
    /// Runs through Initialize before any other stage, so every later stage can rely on the gun
    /// lock, the forced walk and the "tram" and "swearingDude" entries in scriptedObjects.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {

        // Blocks gun
        ForcePlayerGunLock();

        // Forces player to walk slowly
        playerCharacter.CharacterInput.ForceWalk = true;

        // Load Stuff
        FindObjectsByName(new string[] { 
            "tram",
            "swearingDude"
        });

        // Make Tram Transit
        scriptedObjects["tram"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot,true);
        // With PermanentOneShot set first, OneShotTrigger1 plays the tram's one-shot, and FadeOut
        // later clears the bool and fires OneShotTrigger2 to play the departure.
        scriptedObjects["tram"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        // The animator is switched on only after its parameters are set.
        scriptedObjects["tram"].GetComponent<Animator>().enabled = true;

        // Ends after one frame; nothing else in the setup needs to wait.
        yield return null;
    }


    // Pano Scene
    private IEnumerator Pano()
    {

        // Pano City Noises
        AudioHelper.SaveInstance(
            "cityNoise",
            AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_CITY_NOISE)
        );
        // Every use of a saved audio instance in this class is guarded like this, so the cutscene
        // still runs if no instance was saved.
        if(AudioHelper.GetSavedInstance("cityNoise") != null)
        {
            // Starts silent; the first pan leg raises the volume in step with its progress.
            AudioHelper.GetSavedInstance("cityNoise").setVolume(0);
            AudioHelper.GetSavedInstance("cityNoise").start();
        }


        // Lock player
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Disable Cursor and Auto Aim
        EnableCameraCursorTarget(false);

        // Get camera bounds
        Bounds cameraBounds = mapEngine.MapCamera.OrthographicBounds();

        // Put camera at the bottom
        mapEngine.SnapToPosition(new Vector2(
            0,
            mapEngine.backgroundBounds.bounds.max.y - cameraBounds.extents.y - 5

        ));
        // Holds on the opening frame before the pan starts.
        yield return new WaitForSeconds(1.5f);

        // PAN UP UNTIL DUOMO
        float panoProgress = 0;
        // World Y where the first pan leg ends and the second one starts.
        float duomoBreakY = 3.2f;
        // First leg: progress grows at a fixed rate, so its length is set only by
        // PANO_SPEED_DUOMO.
        while (panoProgress < 1)
        {

            // Only Y is interpolated; X keeps the camera's current X. The start Y is the same
            // edge-minus-extent-minus-5 value used for the snap, so the pan begins where the
            // camera already sits.
            mapEngine.SetTarget(new Vector2(
                
                mapEngine.MapCamera.transform.position.x,
               Mathf.Lerp(
                    mapEngine.backgroundBounds.bounds.max.y - cameraBounds.extents.y - 5,
                    duomoBreakY, panoProgress)

            ));

            // Scales with frame time, so the leg takes the same seconds at any frame rate; at 60
            // fps each frame adds about 0.0025.
            panoProgress += Time.deltaTime * PANO_SPEED_DUOMO;
            
            // Increase city noise volume
            if (AudioHelper.GetSavedInstance("cityNoise") != null) { 
                // Volume tracks progress, so the city noise rises from 0 to about 1 over the first
                // leg and stays there.
                AudioHelper.GetSavedInstance("cityNoise").setVolume(panoProgress);
            }
            yield return null;

        }

        // PAN UP UNTIL SQUARE
        panoProgress = 0;
        // Second leg: ends with the camera's lower edge on the background's min Y, since the
        // target is min.y plus the half height.
        while (panoProgress < 1)
        {

            mapEngine.SetTarget(new Vector2(
            
                mapEngine.MapCamera.transform.position.x,
               Mathf.Lerp(
                    duomoBreakY,
                    mapEngine.backgroundBounds.bounds.min.y + cameraBounds.extents.y, panoProgress)

            ));
            // The rate blends from 0.15 up to 1 as progress grows and reaches full speed at
            // progress 0.8, because Mathf.Lerp clamps its t at 1. For example, at progress 0.4, t
            // is 0.5 and the rate is 0.575 per second.
            panoProgress += Time.deltaTime * Mathf.Lerp(
                PANO_SPEED_DUOMO,
                PANO_SPEED_SQUARE,
                panoProgress * 1.25f
            );
            yield return null;

        }

        // Holds on the final frame before control returns.
        yield return new WaitForSeconds(1);

        // Reenable Cursor and Auto Aim
        EnableCameraCursorTarget(true, true);

        // Pre arrange aiming
        playerCharacter.CharacterInput.SetAimTarget((Vector2)playerCharacter.transform.position + Vector2.right);
        // The aim target is set just before scripted mode ends, so the player comes back aiming to
        // the right of their own position.
        playerCharacter.CharacterInput.RestoreFromScriptedMode();

    }

    // Wait Player to arrive at activation position
    private IEnumerator WaitPlayerApproach()
    {

        // Stations activation area
        Rect activationArea = new Rect()
        {
            size = new Vector2(1.0f, 0.5f),
            center = scriptedObjects["tram"].transform.position + new Vector3(-0.34f,-1.75f,0)
        };

        // Wait until player is inside area to proceed
        while (activationArea.Contains(playerCharacter.CharacterInput.FootPosition) == false)
        {
            // Polls once per frame until the foot position enters the 1 by 0.5 area just below and
            // left of the tram.
            yield return null;
        }

        // GoTo camera position
        bool wait = true;
        // Foot collision is turned off before the scripted walk to the area's center; it is not
        // turned back on in this class.
        playerCharacter.CharacterInput.EnableFootCollision(false);
        GoTo(
            playerCharacter,
            activationArea.center,
            true,
            2,
            () =>
            {
                // The completion callback only clears the flag; the loop below waits on it.
                wait = false;
            });
        while (wait == true)
        {
            yield return null;
        }
    }
    
    // Sidekick Arrival
    private IEnumerator SidekickArrival() {

        // Lock player
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Faces up (an angle of π/2), toward the tram.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);

        // Wait
        yield return new WaitForSeconds(.5f);

        // Move camera to keep foot area in frame
        bool waitCamera = true;
        // Centers the camera on the player's X and lowers it until its bottom edge meets the
        // background's min Y, keeping the area where the sidekicks walk in frame.
        MoveCamera(
            new Vector2(
                playerCharacter.transform.position.x,
                mapEngine.backgroundBounds.bounds.min.y +
                    mapEngine.MapCamera.OrthographicBounds().extents.y),
            1,
            () => { waitCamera = false; },
            4
        );
        // Waits for the move's callback before spawning anyone.
        while (waitCamera == true) { 
            yield return null;
        }


        // Spawn both
        GameCharacter sidekick_l = SpawnSingleCharacter("npcSpawner_L", "sidekick_L");
        GameCharacter sidekick_r = SpawnSingleCharacter("npcSpawner_R", "sidekick_R");

        // Relax player
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);

        // Send them both to me
        bool waitL = true;
        bool waitR = true;
        // Each sidekick's foot collision is switched off before its walk, as for the player.
        sidekick_l.CharacterInput.EnableFootCollision(false);
        // Targets are 1.2 units to either side of the player and 1.5 below, measured from the
        // player's position at the moment of the call.
        GoTo(
            sidekick_l,
                (Vector2)(playerCharacter.transform.position + new Vector3(-1.2f, -1.5f, 0)),
                false,
                5,
                () => { waitL = false; }
            );
        sidekick_r.CharacterInput.EnableFootCollision(false);
        GoTo(
            sidekick_r,
                (Vector2)(playerCharacter.transform.position + new Vector3( 1.2f, -1.5f, 0)),
                false,
                5,
                () => { waitR = false; }
            );
        // Waits until both walks have reported completion, in either order.
        while (waitL == true || waitR == true) {
            yield return null;
        }

        // Look attentively at me
        sidekick_l.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);
        // Both sidekicks turn up toward the player and tram once they stop.
        sidekick_r.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);

        // Speak
        yield return new WaitForSeconds(.25f);
        // The two lines show in array order, first the right-side speaker and then the left.
        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[]
            {
                
                new MotionComicRPGConvo.RPGCOnvoData(){
                    left = false,
                    portraitID = "npc02",
                    localizedTextID = "sceneScript_e1_l4_7_metro-00"
                },
                new MotionComicRPGConvo.RPGCOnvoData(){
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "sceneScript_e1_l4_7_metro-01"
                }
            },
            () =>
            {
                waitConvo = false;
            }
        );
        // Blocks until the conversation's close callback runs.
        while (waitConvo == true) {
            yield return null;
        }
    }


    // Tram Board
    private IEnumerator TramBoard() {

        // Tram Station Player/Sidekick Getting In
        GameCharacter sidekick_l = scriptedCharacters["sidekick_L"];
        GameCharacter sidekick_r = scriptedCharacters["sidekick_R"];
        sidekick_l.CharacterInput.SwitchToScriptedMode();
        sidekick_r.CharacterInput.SwitchToScriptedMode();
        // All three characters are put under script control so that the axis writes below drive
        // them.
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Don't use feet colliders during this sequence
        sidekick_l.CharacterInput.EnableFootCollision(false);
        sidekick_r.CharacterInput.EnableFootCollision(false);
        // Foot collision stays off so the three can overlap at the door without blocking each
        // other.
        playerCharacter.CharacterInput.EnableFootCollision(false);

        // Progress per character
        float disappearProgress_sl = 0;
        float disappearProgress_sr = 0;
        // Per-character fade progress from 0 to 1; each character's object is hidden once its
        // value reaches 1.
        float disappearProgress_p  = 0;

        // Get door position
        Vector2 doorPosition = 
            scriptedObjects["tram"].transform.position +
            new Vector3(-.325f, -1.35f, 0);


        //  Wait while while continuing animations
        while(sidekick_l.gameObject.activeSelf ||
            sidekick_r.gameObject.activeSelf ||
            playerObject.activeSelf
        ) {

            // Sidekick 1 seek left
            if ( sidekick_l.transform.position.x < (doorPosition.x - 0.2f))
            {
                // The left sidekick walks right until it is within 0.2 units left of the door.
                sidekick_l.CharacterInput.currentAxis.x = 1;
            }
            else
            {
                sidekick_l.CharacterInput.currentAxis.x = 0;
            }

            // Sidekick 2 seek right
            if (
                ( sidekick_r.transform.position.x > (doorPosition.x + 0.1f)) &&
                (!sidekick_l.gameObject.activeSelf ||
                    sidekick_l.transform.position.y > sidekick_r.transform.position.y + 1 || // Stops one in front of the other one
                    disappearProgress_sl > 0 // Or if first is alredy disappearing
                ))
            {
                // The right sidekick walks left toward 0.1 units right of the door only once the
                // left one is gone, is more than 1 unit higher, or has begun fading, so the two
                // queue instead of colliding.
                sidekick_r.CharacterInput.currentAxis.x = -1;
            }
            else
            {
                sidekick_r.CharacterInput.currentAxis.x = 0;
            }
            
            // Sidekick 1 Get inside
            if (sidekick_l.CharacterInput.FootPosition.y < doorPosition.y)
            {
                // Walks up until its feet reach the door's Y, then stops and fades.
                sidekick_l.CharacterInput.currentAxis.y = 1;
            }
            else
            {
                sidekick_l.CharacterInput.currentAxis.y = 0;

                // Dissapear
                if (disappearProgress_sl < 1)
                {
                    // At 4 per second the fade from white to black lasts about 0.25 seconds; at 60
                    // fps that is roughly 15 frames before SetActive(false).
                    disappearProgress_sl += Time.deltaTime * 4;
                    sidekick_l.CharacterInput.SetOvelayColor(
                        Color.Lerp(Color.white, Color.black, disappearProgress_sl)
                    );
                }
                else
                {
                    sidekick_l.gameObject.SetActive(false);
                }
            }

            // Sidekick 2 Get inside
            if (sidekick_r.CharacterInput.FootPosition.y < doorPosition.y
                &&
                (
                    !sidekick_l.gameObject.activeSelf ||
                    sidekick_l.transform.position.y > sidekick_r.transform.position.y + 1 || // Stops one in front of the other one
                    disappearProgress_sl > 0 // Or if first is alredy disappearing
                )
            )
            {
                // The vertical move uses the same queue condition as the horizontal one.
                sidekick_r.CharacterInput.currentAxis.y = 1;
            }
            else
            {
                
                sidekick_r.CharacterInput.currentAxis.y = 0;

                // Dissapear
                if (sidekick_r.CharacterInput.FootPosition.y >= doorPosition.y)
                {
                    if (disappearProgress_sr < 1)
                    {
                        disappearProgress_sr += Time.deltaTime * 4;
                        sidekick_r.CharacterInput.SetOvelayColor(
                            Color.Lerp(Color.white, Color.black, disappearProgress_sr)
                        );
                    }
                    else
                    {
                        sidekick_r.gameObject.SetActive(false);
                    }
                }
            }

            // Player Get inside
            if (playerCharacter.CharacterInput.FootPosition.y < doorPosition.y )
            {
                // Only the player's Y axis is driven; the earlier walk to the activation area has
                // already lined up their X.
                playerCharacter.CharacterInput.currentAxis.y = 1;
            }
            else
            {
                playerCharacter.CharacterInput.currentAxis.y = 0;

                // Dissapear
                if (playerCharacter.CharacterInput.FootPosition.y >= doorPosition.y)
                {
                    if (disappearProgress_p < 1)
                    {
                        disappearProgress_p += Time.deltaTime * 4;
                        playerCharacter.CharacterInput.SetOvelayColor(
                            Color.Lerp(Color.white, Color.black, disappearProgress_p)
                        );
                    }
                    else
                    {
                        playerCharacter.gameObject.SetActive(false);
                    }
                }
            }
            
            // One step per frame for all three characters.
            yield return null;
        }
    }



    // Fade Out
    private IEnumerator FadeOut() {
        // Short pause after the last character disappears.
        yield return new WaitForSeconds(.5f);


        // Start Tram
        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_CLOSE, scriptedObjects["tram"].transform.position);

        scriptedObjects["tram"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        // Clearing PermanentOneShot and firing the second trigger plays the tram's departure
        // animation.
        scriptedObjects["tram"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
        yield return new WaitForSeconds(1);

        // Spawn Enemies - Enemies
        bool bike1Spawned = false;
        bool bike2Spawned = false;
        bool bike3Spawned = false;

        // The tram's foot area is turned off before it starts moving.
        scriptedObjects["tram"].GetComponent<MapObject>().footArea.enabled = false;
        // Despite its name, this is the distance the tram moves each frame.
        float tramAcceleration = 0;

        EnableCameraCursorTarget(false);

        // Driver Animation
        StartCoroutine(TramDriverAnimation());

        AudioHelper.SaveInstance(
            "tramEngine",
            AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_ENGINE)
        );
        if (AudioHelper.GetSavedInstance("tramEngine") != null)
        {
            // The engine starts at a fixed RPM value and at zero volume; the loop fades it up with
            // speed.
            AudioHelper.GetSavedInstance("tramEngine").setParameterValue(AudioHelper.PARAMETER_NAME_ENGINE_RPM,0.9f);
            AudioHelper.GetSavedInstance("tramEngine").setVolume(0);
            AudioHelper.GetSavedInstance("tramEngine").start();
        }

        // Runs until the tram's X passes the background's max X plus half the tram's sprite width,
        // so the whole sprite has left the right edge.
        while (scriptedObjects["tram"].transform.position.x < mapEngine.backgroundBounds.bounds.max.x + scriptedObjects["tram"].GetComponent<SpriteRenderer>().bounds.extents.x) {
            
            // The step is per frame, not scaled by time, so higher frame rates move the tram
            // faster.
            scriptedObjects["tram"].transform.position = new Vector3(
                scriptedObjects["tram"].transform.position.x + tramAcceleration,
                scriptedObjects["tram"].transform.position.y,
                scriptedObjects["tram"].transform.position.z
            );
            // The step grows by 0.02 per second and is capped at 0.15, reaching the cap after 7.5
            // seconds.
            tramAcceleration += Time.deltaTime * 0.02f;
            if (tramAcceleration > 0.15f)
            {
                tramAcceleration = 0.15f;
            }

            // Camera follows tram
            mapEngine.SetTarget(scriptedObjects["tram"].transform.position);

            // Tram Sound
            if (AudioHelper.GetSavedInstance("tramEngine") != null)
            {
            AudioHelper.GetSavedInstance("tramEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D()
            {
                position = new FMOD.VECTOR()
                {
                    x = scriptedObjects["tram"].transform.position.x,
                    y = scriptedObjects["tram"].transform.position.y
                }
            });
            // Engine volume is the step divided by its cap, rising from 0 to 1 as the tram reaches
            // full speed.
            AudioHelper.GetSavedInstance("tramEngine").setVolume(tramAcceleration / 0.15f);
            }

            // Move Player
            playerCharacter.transform.position = scriptedObjects["tram"].transform.position;

            #region Enemy Spawn
            // Spawn enemy 1
            if (tramAcceleration > 0.055f && !bike1Spawned) {
                bike1Spawned = true;
                VehicleInput spawnedBike = Instantiate(
                    chasingBikes,
                    new Vector3(
                        mapEngine.backgroundBounds.bounds.min.x,
                        scriptedObjects["tram"].transform.position.y + 0.2f
                    ),
                    Quaternion.identity,
                    mapEngine.objectsRoot.transform
                );
                // Attenuation is set only when the clone carries an emitter; each clone is then
                // heard between 2 and 10 units away.
                if (spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>() != null)
                {
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideAttenuation =true;
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideMinDistance = 2;
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideMaxDistance = 10;
                }
                // The clone's foot collider is turned off and its speed set right after spawning.
                spawnedBike.footCollider.enabled = false;
                spawnedBike.speed = 7.5f;

                // Boss music
                SingletonMonoBehaviour<MusicPlayer>.instance.FadeInMusic("mus_level_04", 7, 3);
            }

            // Spawn enemy 2
            if (tramAcceleration > 0.08f && !bike2Spawned)
            {
                bike2Spawned = true;
                VehicleInput spawnedBike = Instantiate(
                    chasingBikes,
                    new Vector3(
                        mapEngine.backgroundBounds.bounds.min.x,
                        scriptedObjects["tram"].transform.position.y - 0.1f
                    ),
                    Quaternion.identity,
                    mapEngine.objectsRoot.transform
                );
                if (spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>() != null)
                {
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideAttenuation = true;
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideMinDistance = 2;
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideMaxDistance = 10;
                }
                spawnedBike.footCollider.enabled = false;
                // The second vehicle starts lower than the first and goes faster; the third starts
                // level with the tram and is the fastest.
                spawnedBike.speed = 9f;
            }

            // Spawn enemy 3
            if (tramAcceleration > 0.1f && !bike3Spawned)
            {
                bike3Spawned = true;
                VehicleInput spawnedBike = Instantiate(
                    chasingBikes,
                    new Vector3(
                        mapEngine.backgroundBounds.bounds.min.x,
                        scriptedObjects["tram"].transform.position.y
                    ),
                    Quaternion.identity,
                    mapEngine.objectsRoot.transform
                );
                if (spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>() != null)
                {
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideAttenuation = true;
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideMinDistance = 2;
                    spawnedBike.GetComponent<FMODUnity.StudioEventEmitter>().OverrideMaxDistance = 10;
                }
                spawnedBike.footCollider.enabled = false;
                spawnedBike.speed = 10f;
            }
            #endregion

            // Move cinematic player position to track the tram
            if (scriptedObjects["tram"].transform.position.x <= mapEngine.backgroundBounds.bounds.max.x)
            {
                playerObject.transform.position = scriptedObjects["tram"].transform.position;
            }

            yield return null;
        }


        // Stop city noises
        AudioHelper.KillSavedInstance("cityNoise");

        // Fade out to black screen
        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
        float elapsed = 0;
        // Engine volume falls in a straight line to 0 over 4 seconds, for example to 0.5 at 2
        // seconds.
        while (elapsed < 4)
        {
            if (AudioHelper.GetSavedInstance("tramEngine") != null)
            {
                AudioHelper.GetSavedInstance("tramEngine").setVolume((1 - (elapsed / 4)));
            }
            elapsed += Time.deltaTime; 
            yield return null;
        }

        // Kill loop
        AudioHelper.KillSavedInstance("tramEngine");

        // Load next level
        SceneManager.LoadScene("ChaseScene_4_Metro");
    }

    /// <summary>
    /// Runs beside FadeOut's departure loop. After a 1-second wait it plays the driver's one-shot,
    /// waits until layer 0 is in the PermanentSprite state, shows the localized quote above the
    /// driver, then clears the one-shot flag and selects loop 2.
    /// </summary>
    private IEnumerator TramDriverAnimation() {
        yield return new WaitForSeconds(1);
        Animator driverAnimator = scriptedObjects["swearingDude"].GetComponent<Animator>();
        driverAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot,true);
        driverAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        while (driverAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            yield return null;
        }
        SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(
                driverAnimator.gameObject,
                new Vector2(.1f, .65f),
                new Vector2(.1f, .65f),
                ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_7_metro-02"),
                3
            );

        driverAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot,false);
        driverAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

    }
}
