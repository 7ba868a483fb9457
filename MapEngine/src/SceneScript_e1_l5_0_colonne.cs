/*
 * Runs a scripted foot-scene level as one chain of coroutines started from Start. Setup hides the
 * exit, the fog and every ricochet surface. The intro cutscene has a bike ride in and crash while
 * SyncScooterSounds times its audio to the bike's animator state. After that, two areas on the map
 * trigger scripted moments: a short quote and a sign tutorial that spawns a first enemy wave and
 * then puts the saved ricochet types back. A second wave follows, and the exit warp opens only
 * after both waves are cleared. Sounds are shared by string key through AudioHelper, so the
 * "engine" sound started here is also what OnMapLeave kills.
 */
using FMOD.Studio;
using I2.Loc;
using Rewired;
using SessionManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MN = Globals.Localization.LocCategories;
using AH = Globals.AnimatorHashes;


public class SceneScript_e1_l5_0_colonne : SceneScript
{
    /// <summary>
    /// Prefab cloned once in Intro. It is placed off the left edge and animated across the screen
    /// as the crashing bike.
    /// </summary>
    public MapObject introProp_fallingBike;

    // Ricochet types cleared during setup, restored when the tutorial ends.
    private Dictionary<MapObject, RicochetSurface.RicochetSurfaceType> savedRicochetTypes = new Dictionary<MapObject, RicochetSurface.RicochetSurfaceType>();

    /*---------------- BACKGROUND SCRIPT ---------------*/
    IEnumerator Start()
    {
        // Each step is awaited in order. CiroQuote is the one exception: it is started without
        // waiting, so its trigger area stays live during the sign tutorial and the reinforcement
        // wave.
        yield return Initialize( Globals.SceneType.FootScene );
        yield return Intro();
        // This trigger area (y -0.3 to 1.7) does not overlap the tutorial area (y -7 to -5), so
        // the two never take scripted control of the player on the same frame.
        StartCoroutine( CiroQuote() );
        yield return ContinuousSignTutorial();
        yield return ReinforcementEntry();
        // Reached only after ReinforcementEntry returns, which means both enemy waves have been
        // cleared.
        FindWarpZone( "exitPoint" ).gameObject.SetActive( true );

        yield break;
    }

    //just a little safety to kill anything we saved in case we quit
    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        // SyncScooterSounds kills its other three saved sounds on its own but leaves "engine"
        // idling near the wreck, so this is the only place that sound is stopped.
        AudioHelper.KillSavedInstance( "engine" );
    }

    /*--------------------- COROUTINES -----------------*/
    protected override IEnumerator InitialSetup()
    {
        // The gun lock and forced walk stay on through the intro and the first trigger. They are
        // lifted only in ContinuousSignTutorial.
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        GameObject[] hideProp = FindObjectsByName( "octSign" );

        //fog at the beginning
        GameObject[] fog = FindObjectsByName( "appearingFog", "appearingFog" );
        // The fog stays hidden until Intro turns on every scriptedObjects entry whose key starts
        // with "appearingFog".
        for( int c = 0; c < fog.Length; ++c )
            fog[ c ].SetActive( false );

        //move the player behind the camera on the bottom
        playerObject.transform.position = new Vector3( 0, ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.y - 4f );

        //clear all ricochet surfaces
        foreach( Transform t in mapEngine.objectsRoot.transform )
        {
            // Only direct children of objectsRoot are visited. Each surface has its type saved
            // before it is set to None, so ContinuousSignTutorial can look the MapObject up in the
            // dictionary and give the same type back.
            if( t.GetComponent<MapObject>() != null && t.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None )
            {
                // Continuous surfaces have their whole ricochet area object turned off as well.
                // The restore loop later turns it back on under the same test.
                if( t.GetComponent<MapObject>().ricochetArea != null && t.GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().ricochetMode == RicochetSurface.RicochetMode.Continuous )
                {
                    t.GetComponent<MapObject>().ricochetArea.gameObject.SetActive( false );
                }

                // The indexer, rather than Add, means a MapObject seen twice overwrites its entry
                // instead of throwing.
                savedRicochetTypes[ t.GetComponent<MapObject>() ] = t.GetComponent<MapObject>().ricochetType;
                t.GetComponent<MapObject>().ricochetType = RicochetSurface.RicochetSurfaceType.None;
            }
        }

        //hide the exit point
        FindWarpZone( "exitPoint" ).gameObject.SetActive( false );

        // The story start is recorded only when a session exists, so a scene run with no session
        // skips it.
        if( GameFlow.CurrentSession != null )
            GameFlow.CurrentSession.SetStoryLevelStart( 6 );

        //forbid the sidekick
        ForbidSidekick( true );

        yield return null;
    }

    IEnumerator Intro()
    {
        mapEngine.ChangeCameraZoom( MapRenderer.ZoomMode.X2 );
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        EnableCameraCursorTarget( false, false );
        // The bike is spawned 2 units left of the background's left edge at y = -4. Its foot
        // collider is set to ignore the background bounds and "Bound_L", so those walls do not
        // stop it from driving in.
        MapObject bike = Instantiate( introProp_fallingBike,
                                      new Vector3( ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.x - 2f, -4f ),
                                      Quaternion.identity, mapEngine.objectsRoot.transform );
        Animator bikeAnimator = bike.GetComponent<Animator>();
        Physics2D.IgnoreCollision( bike.GetComponent<MapObject>().footArea, ( Collider2D )mapEngine.backgroundBounds );
        Physics2D.IgnoreCollision( bike.GetComponent<MapObject>().footArea, mapEngine.backgroundBounds.transform.Find( "Bound_L" ).GetComponent<Collider2D>() );
        bikeAnimator.SetInteger( AH.GenericAnimator.Parameters.LoopSelector, 1 );

        // A negative x scale mirrors the bike sprite horizontally.
        bikeAnimator.transform.localScale = new Vector3( -1f, 1f, 1f );

        StartCoroutine( SyncScooterSounds( bikeAnimator ) );

        bool quoteSaid = false;
        // The bike moves right at 4 units per second. Starting from min.x - 2, it reaches the
        // quote point (min.x + 0.9) after about 0.73 s and the stop point (min.x + 4.5) after
        // about 1.63 s. The camera follows it on every frame.
        while( bikeAnimator.transform.position.x < ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.x + 4.5f )
        {
            if( !quoteSaid && bikeAnimator.transform.position.x > ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.x + 0.9f )
            {
                GameUI.instance.root_Conversations.ShowCharacterQuote( bikeAnimator.gameObject,
                                                                       new Vector2( -0.2f, 0.75f ),
                                                                       Vector2.left * 0.1f,
                                                                       ScriptLocalization.Get( MN.DIALOGUES + "sceneScript_e1_l5_0_colonne-00" ), 3f );
                quoteSaid = true;
            }

            bikeAnimator.transform.Translate( Vector2.right * Time.deltaTime * 4 );
            mapEngine.SetTarget( bikeAnimator.transform.position );
            yield return null;
        }

        // Turning on PermanentOneShot and then firing the trigger starts the crash animation. The
        // loop below treats the PermanentSprite state as the end of that animation.
        GameUI.instance.root_Conversations.ClearAllBalloons();
        bikeAnimator.SetBool( AH.GenericAnimator.Parameters.PermanentOneShot, true );
        bikeAnimator.SetTrigger( AH.GenericAnimator.Parameters.OneShotTrigger1 );
        
        // One frame passes after the trigger is set before the state hash is first polled.
        yield return null;

        quoteSaid = false;
        bool waitConvo = true;
        bool playerPlaced = false;

        while( bikeAnimator.GetCurrentAnimatorStateInfo( 0 ).shortNameHash != AH.GenericAnimator.States.PermanentSprite )
        {
            // At 90% of the current animator state, the player appears 0.2 units right of the bike
            // (left times -0.2) and crouch-walks right. This happens only once, guarded by
            // playerPlaced.
            if( !playerPlaced && bikeAnimator.GetCurrentAnimatorStateInfo( 0 ).normalizedTime >= 0.9f )
            {
                playerPlaced = true;
                playerObject.transform.position = bikeAnimator.transform.position + Vector3.left * -0.2f;
                playerCharacter.CharacterInput.Animator.SetBool( AH.CharacterAnimator.Parameters.DuckingButtonPressed, true );
                playerCharacter.CharacterInput.Animator.SetFloat( AH.CharacterAnimator.Parameters.CurrentSpeed, 1f );
                playerCharacter.CharacterInput.currentAxis = Vector2.right;
            }

            // The player stops at 1.5 units past the bike, or 0.5 units short of the right edge,
            // whichever comes first. The bike itself keeps sliding until the animation ends.
            if( playerCharacter.transform.position.x >= bikeAnimator.transform.position.x + 1.5f ||
                playerCharacter.transform.position.x >= ( ( Collider2D )mapEngine.backgroundBounds ).bounds.max.x - 0.5f )
                playerCharacter.CharacterInput.currentAxis = Vector2.zero;

            bikeAnimator.transform.Translate( Vector2.right * Time.deltaTime * 4 );
            mapEngine.SetTarget( bikeAnimator.transform.position );
            yield return null;
        }

        // This fallback covers the case where the loop ended before the 0.9 mark was seen. The
        // player is placed 0.1 units left of the bike instead.
        if( !playerPlaced )
        {
            playerObject.transform.position = bikeAnimator.transform.position + Vector3.left * 0.1f;
            playerCharacter.CharacterInput.Animator.SetBool( AH.CharacterAnimator.Parameters.DuckingButtonPressed, true );
            playerCharacter.CharacterInput.Animator.SetFloat( AH.CharacterAnimator.Parameters.CurrentSpeed, 1f );
            playerCharacter.CharacterInput.currentAxis = Vector2.right;
        }

        float elapsed = 0f;
        // The same stopping rule as the crash loop, plus a 3 second cap so the walk cannot run on
        // indefinitely.
        while( playerCharacter.transform.position.x < bikeAnimator.transform.position.x + 1.5f &&
               playerCharacter.transform.position.x < ( ( Collider2D )mapEngine.backgroundBounds ).bounds.max.x - 0.5f && elapsed < 3f )
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        playerCharacter.CharacterInput.Animator.SetBool( AH.CharacterAnimator.Parameters.DuckingButtonPressed, false );
        // The player turns to face left, toward the bike (180° given in radians).
        playerCharacter.CharacterInput.SetLookingDirection( 180 * Mathf.Deg2Rad );

        yield return new WaitForSeconds( 0.5f );

        //small move away
        bool wait = true;
        // The player scripts a walk to 0.75 units right of the bike, staying at the current foot
        // height. The callback clears wait when it finishes.
        GoTo( playerCharacter, new Vector2( bikeAnimator.transform.position.x + 0.75f, playerCharacter.CharacterInput.FootPosition.y ), true, 3f, () => { wait = false; } );

        while( wait )
            yield return null;

        //conversations
        mapEngine.ChangeCameraZoom( MapRenderer.ZoomMode.Native );
        // The camera is snapped so its right edge lines up with the background's right edge. For
        // example, max.x = 10 with a half-width of 4 places the camera at x = 6.
        mapEngine.SnapToPosition( new Vector2( ( ( Collider2D )mapEngine.backgroundBounds ).bounds.max.x - GraphicsHelper.OrthographicBounds( mapEngine.MapCamera ).extents.x,
                                               mapEngine.MapCamera.transform.position.y ) );

        waitConvo = true;
        motionComic.rpgConvoRoot.Show( new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "sceneScript_e1_l5_0_colonne-02",
                },
            }, () => { waitConvo = false; } );

        while( waitConvo )
            yield return null;

        // The aim target is set before control goes back, so the player starts out aiming at the
        // wreck.
        playerCharacter.CharacterInput.SetAimTarget( bikeAnimator.transform );
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget( true, true );

        //shift the map a crap load to the left
        mapEngine.ChangeBorderBoundsBySides( -2.52f,
                                             ( ( Collider2D )mapEngine.backgroundBounds ).bounds.max.x, ( ( Collider2D )mapEngine.backgroundBounds ).bounds.max.y, ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.y );

        //appear the fog after the intro part
        foreach( var kvp in scriptedObjects )
        {
            if( kvp.Key.StartsWith( "appearingFog" ) )
                kvp.Value.SetActive( true );
        }

        GameUI.instance.root_Overlay.ShowCornerText( ScriptLocalization.Get( MN.LEVELS + "cornerText_e1_l5_0_colonne" ) );

        ForbidSidekick( false );
    }

    IEnumerator SyncScooterSounds( Animator bikeAnimator )
    {
        // All four sounds are created and stored under string keys. The keys are what let
        // OnMapLeave and the cleanup at the end of this coroutine find them again.
        AudioHelper.SaveInstance( "engine", AudioHelper.CreateInstance( AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER ) );
        AudioHelper.SaveInstance( "scratch", AudioHelper.CreateInstance( AudioHelper.AUDIO_FX_NAME_VEHICLE_SCRAPE ) );
        AudioHelper.SaveInstance( "glass", AudioHelper.CreateInstance( AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK ) );
        AudioHelper.SaveInstance( "metal", AudioHelper.CreateInstance( AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_LOCKER_SHAKE ) );

        EventInstance engineFX = AudioHelper.GetSavedInstance( "engine" );
        EventInstance scrapeFX = AudioHelper.GetSavedInstance( "scratch" );
        EventInstance glassFX = AudioHelper.GetSavedInstance( "glass" );
        EventInstance metalFX = AudioHelper.GetSavedInstance( "metal" );

        // The engine starts at RPM 0.5. The scrape loop starts muted, and its volume is then
        // driven each frame by the bike's sparkle emitter.
        engineFX.setParameterValue( AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.5f );
        scrapeFX.setVolume( 0f );
        glassFX.setVolume( 0.7f );
        metalFX.setPitch( 0.5f );
        metalFX.setVolume( 2.5f );

        engineFX.start();
        scrapeFX.start();

        // rearing stays true until the sparkle emitter is first seen enabled. It marks the moment
        // the bike starts scraping along the ground.
        bool rearing = true;
        bool crashPlayed = false;
        bool glassPlayed = false;
        bool metalPlayed = false;
        ParticleSystem.EmissionModule sparkles = bikeAnimator.transform.Find( "FX_P_Loop_Sparkles1" ).GetComponent<ParticleSystem>().emission;
        while( bikeAnimator.GetCurrentAnimatorStateInfo( 0 ).shortNameHash != AH.GenericAnimator.States.PermanentSprite )
        {
            if( rearing )
            {
                //mess with engine rpm and sound effects of scraping
                engineFX.setParameterValue( AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.5f + Mathf.Abs( Mathf.Sin( Time.timeSinceLevelLoad * 8 ) * 0.075f ) );

                // The metal sound starts only if its animator state reaches 65% before the
                // sparkles first turn on. After rearing ends, this branch is never checked again.
                if( !metalPlayed && bikeAnimator.GetCurrentAnimatorStateInfo( 0 ).normalizedTime >= 0.65f )
                {
                    metalPlayed = true;
                    metalFX.start();
                }
            }
            else
            {
                // Because of the else-if, the crash and the glass break never fire on the same
                // frame. The glass waits at least one frame after the crash, even if 0.88 is
                // already passed.
                if( !crashPlayed && bikeAnimator.GetCurrentAnimatorStateInfo( 0 ).normalizedTime >= 0.8f )
                {
                    crashPlayed = true;
                    AudioHelper.PlaySound( AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH );
                }
                else if( !glassPlayed && bikeAnimator.GetCurrentAnimatorStateInfo( 0 ).normalizedTime >= 0.88f )
                {
                    glassPlayed = true;
                    glassFX.start();
                    
                    // Three glass bursts are spawned with small offsets around the bike.
                    SpriteFX.SpawnEffect( SpriteFX.FXType.HitEffect_GlassParticles, bikeAnimator.gameObject, bikeAnimator.transform.position + new Vector3( 0.2f, -0.1f, -0.2f ), 0.5f );
                    SpriteFX.SpawnEffect( SpriteFX.FXType.HitEffect_GlassParticles, bikeAnimator.gameObject, bikeAnimator.transform.position + new Vector3( -0.2f, -0.1f, -0.2f ), 0.5f );
                    SpriteFX.SpawnEffect( SpriteFX.FXType.HitEffect_GlassParticles, bikeAnimator.gameObject, bikeAnimator.transform.position + new Vector3( 0.2f, -0.15f, -0.2f ), 0.5f );
                }
            }

            // The scrape is heard only while sparkles are being emitted. The first frame they
            // appear also ends rearing and resets the RPM to its base value.
            if( sparkles.enabled )
            {
                if( rearing )
                {
                    rearing = false;
                    engineFX.setParameterValue( AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.5f );
                }
                scrapeFX.setVolume( 1f );
            }
            else
                scrapeFX.setVolume( 0f );

            yield return null;
        }

        // Once the animation ends, the engine drops to a quiet idle that is positioned at the
        // wreck in 3D. It keeps playing until OnMapLeave kills it.
        engineFX.setParameterValue( AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.25f );
        engineFX.setVolume( 0.15f );
        engineFX.set3DAttributes( new FMOD.ATTRIBUTES_3D()
            {
                position = new FMOD.VECTOR()
                {
                    x = bikeAnimator.transform.position.x,
                    y = bikeAnimator.transform.position.y,
                    z = bikeAnimator.transform.position.z,
                }
            } );

        SpriteFX.SpawnEffectWithSound( SpriteFX.FXType.HitEffect_TinyExplosion, bikeAnimator.gameObject,
                                       bikeAnimator.transform.position + new Vector3( 0.2f, -0.1f, -0.2f ), 0.5f, AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION );

        // The extra sounds get 2 seconds to finish before they are killed. This wait runs
        // alongside Intro, which is not waiting on this coroutine.
        yield return new WaitForSeconds( 2f );

        AudioHelper.KillSavedInstance( "scratch" );
        AudioHelper.KillSavedInstance( "glass" );
        AudioHelper.KillSavedInstance( "metal" );
    }

    IEnumerator CiroQuote()
    {
        //beginning of the stuff on the left
        Rect activationArea = new Rect()
        {
            size = new Vector2( 2f, 2f ),
            center = new Vector2( 3.25f, 0.7f ),
        };

        while( !activationArea.Contains( playerCharacter.CharacterInput.FootPosition ) )
            yield return null;

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Atan2 gives the angle in radians from the player to the centre of the area, which is the
        // same unit used for the other SetLookingDirection calls.
        playerCharacter.CharacterInput.SetLookingDirection( Mathf.Atan2( activationArea.center.y - playerCharacter.transform.position.y, activationArea.center.x - playerCharacter.transform.position.x ) );

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show( new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "sceneScript_e1_l5_0_colonne-03",
                },
            }, () => { waitConvo = false; } );

        while( waitConvo )
            yield return null;

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    IEnumerator ContinuousSignTutorial()
    {
        // Trigger rectangle spanning x 1.45 to 6.45 and y -7 to -5. The player is then walked to
        // (3.95, -4.5), 1.5 units above its centre.
        Rect activationArea = new Rect()
        {
            size = new Vector2( 5f, 2f ),
            center = new Vector2( 3.95f, -6f ),
        };

        while( !activationArea.Contains( playerCharacter.CharacterInput.FootPosition ) )
            yield return null;

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool wait = true;
        GoTo( playerCharacter, activationArea.center + Vector2.up * 1.5f, true, 4f, () => { wait = false; } );

        while( wait )
            yield return null;

        // 270° makes the player face down while the first wave comes in.
        playerCharacter.CharacterInput.SetLookingDirection( ( 270f * Mathf.Deg2Rad ) );

        //spawn a ton of enemies
        List<GameObject> enemySpawners = new List<GameObject>();
        enemySpawners.AddRange( FindObjectsByName( "spawnerBottomR", "bottomSpawner" ) );
        enemySpawners.AddRange( FindObjectsByName( "spawnerSideR", "sideSpawner" ) );

        List<GameCharacter> spawnedEnemies = new List<GameCharacter>();
        foreach( var enemy in enemySpawners )
        {
            CharacterSpawner c = enemy.GetComponent<CharacterSpawner>();
            if( c != null )
            {
                // Spawners whose y lies below the background's bottom edge get 1.3. All other
                // spawners get 3.
                HandleOutOfBoundsCharacterSpawner( c, c.transform.position.y < ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.y ? 1.3f : 3f );

                c.triggered = false;
                // Each spawned enemy is blinded and has its gun draw locked, so it cannot attack
                // during the cutscene. The same list is later used to release them.
                c.OnSpawn += ( ( GameCharacter s ) =>
                                    {
                                        spawnedEnemies.Add( s );
                                        s.CharacterInput.LockGunDraw = true;
                                        s.CharacterInput.Blind = true;
                                    } );
            }
        }

        // The target count is the number of objects found, including any with no CharacterSpawner.
        // The wait therefore finishes once that many OnSpawn calls have arrived.
        while( spawnedEnemies.Count < enemySpawners.Count )
            yield return null;

        wait = true;
        float elapsed = 0f;
        int arrivedCount = 0;
        // Each enemy is taken over and counted once it has appeared on screen and is not yet
        // script controlled. The loop ends when the count reaches the list size, or after 6
        // seconds.
        while( arrivedCount < spawnedEnemies.Count && elapsed < 6f )
        {
            elapsed += Time.deltaTime;
            foreach( var enemy in spawnedEnemies )
            {
                if( enemy.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled && enemy.CharacterInput.EverEnteredScreen )
                {
                    enemy.CharacterInput.SwitchToScriptedMode();
                    arrivedCount++;
                }
            }

            yield return null;
        }
        playerCharacter.Health.Invulnerable = true;
        //now zoom a lot onto the sign and show the warning splash
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom( MapRenderer.ZoomMode.X2 );
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        //tweak camera speed based on zoom
        float cameraOriginalSpeed = mapEngine.LerpSpeed;
        mapEngine.LerpSpeed *= 0.5f;

        EnableCameraCursorTarget( false, false );
        float progress = 0f;
        Vector2 target = ( Vector2 )( scriptedObjects[ "octSign" ].transform.position + new Vector3( 0.5f, -0.4f, 0f ) );
        elapsed = 0;
        // At 6 per unscaled second, progress reaches 1 in about 0.17 s, and Lerp then holds at the
        // target size. The loop also waits for the camera to come within 0.5 units of the sign,
        // but gives up after 4 seconds.
        while( ( progress < 1 || ( ( Vector2 )mapEngine.MapCamera.transform.position - target ).magnitude > 0.5f ) && elapsed < 4f  )
        {
            mapEngine.SetTarget( target );
            progress += Time.unscaledDeltaTime * 6f;
            mapEngine.ChangeCameraZoom( Mathf.Lerp( cameraSize_from, cameraSize_to, progress ) );
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Setting X2 again makes sure the camera ends on the exact zoom mode after the manual
        // blend.
        mapEngine.ChangeCameraZoom( MapRenderer.ZoomMode.X2 );

        mapEngine.LerpSpeed = cameraOriginalSpeed;

        yield return new WaitForSeconds( 0.6f );

        // The game is paused while the warning is shown. The wait below uses plain frame yields,
        // which keep running at timeScale 0, whereas WaitForSeconds would stall.
        Time.timeScale = 0;
        wait = true;
        GameUI.instance.root_GameWarnings.ShowWarning( UI_GameWarnings.WarningType.OverlayIntro, gameObject, new Vector3(), () => { wait = false; }, "sign_continuous" );

        while( wait )
            yield return null;

        // The invulnerability set before the zoom lasts only as long as this pause.
        playerCharacter.Health.Invulnerable = false;

        Time.timeScale = 1f;
        //make rics active again for enemies
        foreach( Transform t in mapEngine.objectsRoot.transform )
        {
            // Only MapObjects recorded in InitialSetup are restored. Each gets its saved type
            // back, and a continuous ricochet area is switched on again.
            if( t.GetComponent<MapObject>() != null && savedRicochetTypes.ContainsKey( t.GetComponent<MapObject>() ) )
            {
                if( t.GetComponent<MapObject>().ricochetArea != null && t.GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().ricochetMode == RicochetSurface.RicochetMode.Continuous )
                {
                    t.GetComponent<MapObject>().ricochetArea.gameObject.SetActive( true );
                }

                t.GetComponent<MapObject>().ricochetType = savedRicochetTypes[ t.GetComponent<MapObject>() ];
            }
        }

        //restore the zoom
        mapEngine.ChangeCameraZoom( MapRenderer.ZoomMode.Native );
        EnableCameraCursorTarget( true, false );
        
        //switch to the asserting music now
        SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic( "mus_level_05", 3 );

        //let the player walk normally through the area
        playerCharacter.CharacterInput.Animator.SetBool( AH.CharacterAnimator.Parameters.DuckingButtonPressed, true );
        playerCharacter.CharacterInput.Animator.SetFloat( AH.CharacterAnimator.Parameters.CurrentSpeed, 1f );
        playerCharacter.CharacterInput.currentAxis = Vector2.right;

        elapsed = 0f;
        // The player crouch-walks right until passing the sign's x position, or for at most 0.75
        // s. elapsed grows after each yield, so it counts whole frames.
        while( playerCharacter.CharacterInput.transform.position.x < scriptedObjects[ "octSign" ].transform.position.x &&
               elapsed < 0.75f )
        {
            yield return null;
            elapsed += Time.deltaTime;
        }

        //let him go everywhere
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        // Every lock applied in InitialSetup is lifted here. The gun is then drawn and aimed just
        // off the sign's position.
        AbortPlayerGunLock();
        playerCharacter.CharacterInput.LockGunDraw = false;
        playerCharacter.CharacterInput.ForceWalk = false;
        playerCharacter.CharacterInput.DrawGun();
        playerCharacter.CharacterInput.SetAimTarget( ( Vector2 )( scriptedObjects[ "octSign" ].transform.position + new Vector3( -0.08f, 0.22f, 0f ) ) );

        yield return new WaitForSeconds( 0.5f );

        //give him temp invincibility
        playerCharacter.Health.TempInvulnerabilityWindow( 1f );

        //let the enemies shoot while the flashs run around
        foreach( var enemy in spawnedEnemies )
        {
            // The first wave gets its sight and gun back. Unlike the second wave, it is not marked
            // as already aware of the player.
            enemy.CharacterInput.RestoreFromScriptedMode();
            enemy.CharacterInput.Blind = false;
            enemy.CharacterInput.LockGunDraw = false;
        }

        // The tutorial coroutine does not return until the enemies are cleared, so Start cannot
        // move on to the reinforcements before then.
        yield return WaitEnemyClear();
    }

    IEnumerator ReinforcementEntry()
    {
        // A 1.5 second pause after the first wave is cleared before the second one is spawned.
        yield return new WaitForSeconds( 1.5f );
        //spawn the second wave
        List<GameObject> enemySpawners = new List<GameObject>();
        enemySpawners.AddRange( FindObjectsByName( "spawnerBottomL", "bottomSpawner2" ) );
        enemySpawners.AddRange( FindObjectsByName( "spawnerSideL", "sideSpawner2" ) );

        List<GameCharacter> spawnedEnemies = new List<GameCharacter>();
        foreach( var enemy in enemySpawners )
        {
            CharacterSpawner c = enemy.GetComponent<CharacterSpawner>();
            if( c != null )
            {
                HandleOutOfBoundsCharacterSpawner( c, c.transform.position.y < ( ( Collider2D )mapEngine.backgroundBounds ).bounds.min.y ? 1.3f : 3f );

                c.triggered = false;
                // The second wave arrives already aware of the player with guns drawn, and is not
                // scripted, blinded or gun-locked.
                c.alreadyAwareOfPlayer = true;
                c.gunAlreadyDrawn = true;

                c.OnSpawn += ( ( GameCharacter s ) => { spawnedEnemies.Add( s ); } );
            }
        }

        // Same counting rule as the first wave: one OnSpawn call is expected per object found.
        while( spawnedEnemies.Count < enemySpawners.Count )
            yield return null;

        yield return WaitEnemyClear();
    }
}
