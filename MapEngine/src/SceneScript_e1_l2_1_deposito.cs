/*
 * Runs a scripted rainy foot-scene standoff at a tram stop, then hands control back to the player
 * and opens the exit. Start waits for Initialize and then starts the rain-volume and light-fade
 * coroutines, which run alongside the rest. It then runs GunStandoff, TonyExit and TonyIntro
 * strictly in that order, because each reads state the one before it leaves behind. That state
 * lives in the scriptedObjects and scriptedCharacters dictionaries, keyed by names such as
 * "standoffTram", "tony" and "standoffEnemyCharacter", and in the startShootout flag. InitialSetup
 * starts a saved, occluded rain sound instance that RainFadeout adjusts and OnMapLeave kills.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Globals;
using I2.Loc;
using LocCategories = Globals.Localization.LocCategories;


///<summary>
///Classical CoD 
///</summary>
public class SceneScript_e1_l2_1_deposito : SceneScript
{
    /// <summary>
    /// Playback position passed to MusicPlayer.WaitPlaybackTime in GunStandoff, in whatever unit
    /// that method takes; the standoff holds until the callback fires, either on reaching this
    /// point or on failure.
    /// </summary>
    private const int MUSIC_SYNC_TIME = 54000;

    /// <summary>
    /// Read only by TonyFollow, as one of the two conditions that end its follow loop.
    /// </summary>
    private bool standoffStarted;
    /// <summary>
    /// Set by TonyExit when the standoff enemy is already dead and Tony's line has been shown;
    /// TonyIntro then skips its conversation, cover move, door close and fade-out.
    /// </summary>
    private bool startShootout;
    /// <summary>
    /// TonyShootout keeps scanning and shooting until this becomes true.
    /// </summary>
    private bool shootOutFinished;

    /// <summary>
    /// Scanned from its last index by TonyShootout; it must hold a list before that coroutine runs.
    /// </summary>
    private List<GameCharacter> spawnedEnemies;

    /// <summary>
    /// Sprite put on the "wallSwitch" renderer in TonyLightSwitch; when null the switch keeps its
    /// current sprite.
    /// </summary>
    public Sprite LightSwitchAltGraphic;

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine, so each yield return below suspends the
    /// scene script until that step ends. The exit warp is enabled only after all three sequences
    /// have run, so the player cannot leave mid-scene.
    /// </summary>
    IEnumerator Start()
    {
        // Must finish first, because every later step uses playerCharacter, mapEngine and the
        // scripted dictionaries.
        yield return Initialize(Globals.SceneType.FootScene);

        // Both are started without being awaited, so the rain volume tracking and the lights
        // fading off run in parallel with the standoff.
        StartCoroutine(RainFadeout());
        StartCoroutine(LightSwitch(false));

        //Build Standoff
        yield return StartCoroutine(GunStandoff());

        //Tony leaves tram
        yield return StartCoroutine(TonyExit());

        //Tony has a chat
        yield return StartCoroutine(TonyIntro());

        //Transition to exploration:
        EnablePlayerControls();

        //Enable Metro Warper
        FindWarpZone("exitArea").enabled = true;

    }

    /// <summary>
    /// Several of these names ("standoffTram", "wallSwitch", "animatedTramWindow", "standoffEnemy")
    /// are later read as scriptedObjects keys, and "tonySpawner" is passed to SpawnSingleCharacter,
    /// so renaming one here means renaming it at every lookup.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {   
        //Spawn
        FindObjectsByName(new string[]{"tonySpawner", "standoffTram", "tonyCover", "wallSwitch", "animatedTramWindow", "standoffEnemy"});


        //Draw Player Gun
        ForcePlayerGunLock();

        // Stays forced until the very end of TonyIntro, which sets it back to false.
        playerCharacter.CharacterInput.ForceWalk = true;

        //Disable map warping
        FindWarpZone("exitArea").enabled = false;


        // The instance is saved under the rain name plus "_occluded", with occlusion at 1, and
        // started. RainFadeout fetches it and OnMapLeave kills it by the same composed key, so all
        // three places must build the key identically.
        AudioHelper.SaveInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN + "_occluded", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN));
        AudioHelper.GetSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN + "_occluded").setParameterValue(AudioHelper.PARAMETER_NAME_OCCLUSION, 1f);
        AudioHelper.GetSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN + "_occluded").start();
        
        // Ends the setup coroutine after one frame.
        yield return null;
    }
    
    #region Tony Sequences


    //Add more interaction with the light switch
    private IEnumerator TonyLightSwitch()
    {
        // When the spawn returns null, the whole light-switch sequence is skipped.
        GameCharacter tony = SpawnSingleCharacter("tonySpawner", "tony", TagDictionary.UNTAGGED);
        if(tony != null)
        {
            // Configuration of the new character happens on the next frame, after the spawn frame.
            yield return null;

            tony.CharacterInput.EnableFootCollision(false);
            tony.CharacterInput.SwitchToScriptedMode();
            // Setting the faction to PLAYER puts Tony on the player's side.
            tony.Faction = ArtificialIntelligence.Runtime.AIFactions.PLAYER;

            // Tony walks to the switch's x; when "wallSwitch" was not found, x = -16.3 is used.
            float lightPosition = scriptedObjects.ContainsKey("wallSwitch")? scriptedObjects["wallSwitch"].transform.position.x: -16.3f;

            tony.Health.Invulnerable = true;
            bool wait = true;
            // GoTo reports arrival through its callback, which clears a local flag that the
            // coroutine polls each frame. The same flag-and-poll pattern is used for every GoTo,
            // camera move and conversation in this class.
            GoTo(tony, new Vector2(lightPosition, tony.CharacterInput.FootPosition.y), true, 5f, ()=>{wait = false;});

            while(wait) yield return null;
            yield return new WaitForSeconds(0.25f);

            //Turn Lights Off
            tony.CharacterInput.SetLookingDirection(90, false);
            yield return new WaitForSeconds(0.25f);

            //Switch light graphic
            if(scriptedObjects.ContainsKey("wallSwitch") && LightSwitchAltGraphic != null)
            {
                // Assumes the "wallSwitch" object carries a SpriteRenderer.
                scriptedObjects["wallSwitch"].GetComponent<SpriteRenderer>().sprite = LightSwitchAltGraphic;
            }
            yield return new WaitForSeconds(0.25f);

            // Started without waiting, so Tony walks to cover while the lights fade.
            StartCoroutine(LightSwitch(false));
            yield return new WaitForSeconds(0.25f);

            //GoTo Cover
            wait = true;

            // Cover is 4 units to the right of the switch position used above.
            GoTo(tony, new Vector2(lightPosition+4f, tony.CharacterInput.FootPosition.y), false, 3f, ()=>{wait = false;});
            while(wait) yield return null;
        }
    }

    //Follow the player until the player moves x6, 
    private IEnumerator TonyFollow()
    {
        // Indexing the dictionary directly means a missing "tony" entry throws
        // KeyNotFoundException before the null check below.
        GameCharacter tony = scriptedCharacters["tony"];

        //Player area Stop Points
        float[,] nonStoppingPoints = 
        { 
            {-8.05f, 0.7f}, 
            {-0.66f, 0.7f}
        };


        // Guards only against a stored null value.
        if(tony != null)
        {
            // The follow target begins at Tony's own x and, as the loop below shows, only ever
            // moves right.
            float tonyTarget = tony.transform.position.x;
            tony.CharacterInput.SwitchToScriptedMode();
            
            //While tony from reaching a specific target
            while(playerObject.transform.position.x < 8f && !standoffStarted )
            {   
                // Ratchets the target to the player's furthest x, so Tony never turns back when
                // the player walks left.
                if(playerObject.transform.position.x > tonyTarget)
                {
                    tonyTarget = playerObject.transform.position.x;
                }
                
                if(tony.transform.position.x < tonyTarget)
                {
                    // Full speed (1) when the player is more than 1 unit ahead, half speed (0.5)
                    // otherwise.
                    tony.CharacterInput.currentAxis = new Vector2(((playerObject.transform.position.x - tony.transform.position.x) > 1f)? 1f: 0.5f, 0f);
                }
                else
                {
                    //Stopping points, 
                    bool goTo = true;

                    //Check for unwanted areas
                    for(int i= 0; i < nonStoppingPoints.GetLength(0); i++)
                    {
                        // Each row is {start, length}, and a target inside [start, start + length]
                        // counts as a no-stop zone. For example, the row {-8.05, 0.7} covers x
                        // from -8.05 to -7.35, so a target of -7.6 falls inside it.
                        if(tonyTarget >= nonStoppingPoints[i,0] && tonyTarget <= nonStoppingPoints[i,0] + nonStoppingPoints[i,1])
                        {
                            // Inside a no-stop zone the axis is left as it was, so Tony keeps
                            // whatever motion he had instead of halting there.
                            goTo = false;
                        }
                    }

                    //If no estropping point found
                    if(goTo)
                    {
                        // Outside the zones, reaching the target stops Tony in place.
                        tony.CharacterInput.currentAxis = Vector2.zero;    
                    }
                }
                yield return null;
            }    
            // Clears any leftover motion once the player passes x = 8 or standoffStarted turns
            // true.
            tony.CharacterInput.currentAxis = Vector2.zero;
        }
       
    }

    private IEnumerator TonyExit()
    {
        GameCharacter tony = null;
        // Reuses an existing Tony when one is registered; otherwise he is spawned at
        // "tonySpawner".
        if(scriptedCharacters.ContainsKey("tony"))
        {
            tony = scriptedCharacters["tony"];
        }

        //If TONY is not ready SPAWN
        if(tony == null)
        {
            tony = SpawnSingleCharacter("tonySpawner", "tony", TagDictionary.UNTAGGED);
            tony.Faction = ArtificialIntelligence.Runtime.AIFactions.PLAYER;
        }

        if(tony != null)
        {
           //Open Tram door
           AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_OPEN, scriptedObjects["standoffTram"].transform.position);
           // Opening relies on PermanentOneShot being true together with OneShotTrigger1.
           // TonyIntro closes the doors with the opposite pair (PermanentOneShot false,
           // OneShotTrigger2).
           scriptedObjects["standoffTram"].GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot,true);
           scriptedObjects["standoffTram"].GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
           scriptedObjects["standoffTram"].GetComponent<Animator>().enabled = true;

           
            //Hide TONY Position
            tony.transform.position = scriptedObjects["standoffTram"].transform.position + new Vector3(-0.33f, -0.55f, 0f);
            // Faces Tony before he steps out of the tram.
            tony.CharacterInput.SetLookingDirection(((3f/2f) * Mathf.PI), false);

            // Puts the tram 0.01 further along z than Tony, fixing their relative depth while he
            // is placed inside it.
            scriptedObjects["standoffTram"].transform.position = new Vector3(scriptedObjects["standoffTram"].transform.position.x, scriptedObjects["standoffTram"].transform.position.y, tony.transform.position.z + 0.01f);
            // Without ignoring the tram's foot area, Tony could not stand inside the tram's
            // footprint.
            tony.CharacterInput.IgnoreCollision(scriptedObjects["standoffTram"].GetComponent<MapObject>().footArea, true);
            // Shifts Tony's height while he is in the tram; it is reset to 0 when TonyExit ends
            // and set again for cover in TonyIntro.
            tony.GetComponent<MapObjectBehaviour>().heightOffset = -0.575f;
            
            
            

            //Fade Tony's shadows
            float elapsed = 0f;
            // Fades Tony's overlay from grey to white over one second of elapsed time.
            while(elapsed < 1f)
            {
                // Because of the clamp, the colour holds at 0.5 for the first half second and then
                // rises. For example, elapsed 0.2 gives 0.5 and elapsed 0.75 gives 0.75.
                tony.CharacterInput.SetOvelayColor(new Color(Mathf.Clamp(elapsed, 0.5f, 1f), Mathf.Clamp(elapsed, 0.5f, 1f), Mathf.Clamp(elapsed, 0.5f, 1f), 1f), false);

                elapsed += Time.deltaTime;
                yield return null;
            }
            
            //Check Enemy for Gun Draw
            if(scriptedCharacters["standoffEnemyCharacter"].Health.HitPoints > 0)
            { 
                // "standoffEnemyCharacter" is spawned in GunStandoff, so TonyExit depends on Start
                // having run GunStandoff first. This branch runs while the enemy is still alive:
                // he aims at Tony and a doubt warning is shown over him.
                scriptedCharacters["standoffEnemyCharacter"].CharacterInput.SetAimTarget(tony.transform.position);
                SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy_doubt, scriptedCharacters["standoffEnemyCharacter"].gameObject, scriptedCharacters["standoffEnemyCharacter"].transform.position);
                yield return new WaitForSeconds(1f);

                //TONY A Little closer
                bool wait = true;
                // Keeps Tony's x and walks him to two foot radii above the enemy's foot y, just
                // behind the enemy.
                GoTo(tony, new Vector2(tony.transform.position.x, scriptedCharacters["standoffEnemyCharacter"].CharacterInput.FootPosition.y + scriptedCharacters["standoffEnemyCharacter"].CharacterInput.FootRadius*2), false, 1f, ()=>{wait = false;});
                while(wait) yield return null;

                //Pick Enemy
                tony.CharacterInput.Strangle();
                // Ignoring collision lets Tony be placed on the enemy's position for the strangle.
                tony.CharacterInput.IgnoreCollision(scriptedCharacters["standoffEnemyCharacter"].CharacterInput, true);

                //Hide Tony behind enemy
                tony.transform.position = new Vector3(scriptedCharacters["standoffEnemyCharacter"].transform.position.x, scriptedCharacters["standoffEnemyCharacter"].CharacterInput.FootPosition.y + (tony.transform.position.y - tony.CharacterInput.FootPosition.y), scriptedCharacters["standoffEnemyCharacter"].transform.position.z + tony.CharacterInput.FootRadius);

                //Perform Strangle
                scriptedCharacters["standoffEnemyCharacter"].CharacterInput.Strangle();

                //Start Strangle Audio fx
                FMOD.Studio.EventInstance strangleAudioFX = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_CHARACTERS_STRANGLED);
                // The strangle sound is optional; when no instance was created, only the animation
                // runs.
                if(strangleAudioFX != null) 
                    {
                    
                    // Positions the 3D sound at Tony's x and y, with z fixed at 0.
                    strangleAudioFX.set3DAttributes(
                        new FMOD.ATTRIBUTES_3D()
                        { position= 
                            new FMOD.VECTOR()
                            {x=tony.transform.position.x,y=tony.transform.position.y,z=0f}
                        });

                    // The "Strangle" parameter starts at 0.
                    strangleAudioFX.setParameterValue("Strangle", 0);
                    strangleAudioFX.start();
                }

                

                // The strangle lasts two seconds before the kill.
                yield return new WaitForSeconds(2f);
                
                //Kill The guy
                if(strangleAudioFX != null)
                {
                    // Lets the sound fade out rather than cut.
                    strangleAudioFX.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }
                
                // A hit of 1000 is used to take the enemy out with one call.
                scriptedCharacters["standoffEnemyCharacter"].HitHealth(1000, Vector2.zero, Vector2.zero);
                // Clears Tony's Strangled animator flag so he leaves the strangle pose.
                tony.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);
                yield return new WaitForSeconds(1f);

                tony.CharacterInput.SetLookingDirection(0f, false);
                // Locks the player's gun draw after Tony's takedown; OnMapLeave unlocks it again.
                playerCharacter.CharacterInput.LockGunDraw = true;
            }
            //Enemy found Player hitting
            else 
            {
                bool wait = true;
                // This branch runs when the enemy is already dead. Tony stops one foot radius
                // above the enemy's foot y, closer than the two radii used in the other branch.
                GoTo(tony, new Vector2(tony.transform.position.x, scriptedCharacters["standoffEnemyCharacter"].CharacterInput.FootPosition.y + scriptedCharacters["standoffEnemyCharacter"].CharacterInput.FootRadius), false, 1f, ()=>{wait = false;});
                while(wait) yield return null;

                yield return new WaitForSeconds(1f);
                

                bool waitConvo = true;
                // Shows Tony's single portrait line; the coroutine waits for the conversation to
                // close before raising startShootout.
                motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                {
                    new    MotionComicRPGConvo.RPGCOnvoData()
                    {
                        left=true,
                        portraitID = "tony",
                        localizedTextID = "sceneScript_e1_l2_1_deposito-07"
                    }
                },()=>{waitConvo = false;}, false);
                
                while(waitConvo) yield return null;
                // Tells TonyIntro to skip its own conversation and exit sequence.
                startShootout = true;
            }
            // Runs on both branches, undoing the in-tram height offset.
            tony.GetComponent<MapObjectBehaviour>().heightOffset = 0f;
        }
    }


   

    #endregion
    

    #region Gun Standoff
    private IEnumerator GunStandoff()
    {
        // The standoff begins only once the player reaches x = 14.
        while(playerCharacter.transform.position.x < 14f)
        {
            yield return null;
        }

        // From here the player is scripted until EnablePlayerControls restores input.
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        mapEngine.ChangeBorderBounds(0.28f, 1.0f, 0.86f, 0.5f);
        
        // Turns off the cursor-driven camera target during the standoff.
        EnableCameraCursorTarget(false, false);


        //Pan Camera to cover all
        mapEngine.DisableCameraBoundCheck = true;
        // Camera bound checks are off, so the camera can move to a point 0.15 right of the
        // background centre at y = -1.28.
        mapEngine.SetTarget(new Vector2(mapEngine.backgroundBounds.bounds.center.x + 0.15f, - 1.28f));
        
        // The sidekick is optional; every sidekick step is skipped when none is found.
        GameCharacter sidekick = FindSidekick();
        
        //Pan Sidekick
        if(sidekick != null)
        {
            bool waitSidekick = true;
            // Places the sidekick 0.6 units to the right of the player's feet.
            GoTo(sidekick, playerCharacter.CharacterInput.FootPosition + new Vector3(0.6f, 0f, 0f), false, 3f, ()=> {waitSidekick = false;});
            while(waitSidekick) yield return null;
        }

        //Movement To start this
        StartCoroutine(LightSwitch(true));
        // Lights come back on in parallel; the 0.6 s wait gives the fade a head start before
        // characters turn.
        yield return new WaitForSeconds(0.6f);
        // Player and sidekick both turn to the same direction (π).
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);

        if(sidekick != null)
        {
            sidekick.CharacterInput.SetLookingDirection(Mathf.PI, false);
        }



        //The camera is Panning
        if(scriptedObjects.ContainsKey("standoffEnemy"))
        {
            float elapsed = 0f; 
            // Waits while the camera's left edge is still at or left of the enemy spawn x + 1,
            // capped at 2 seconds. The scene moves on as soon as the camera has panned past that
            // point or the time runs out.
            while(GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x <= scriptedObjects["standoffEnemy"].transform.position.x + 1f && elapsed < 2f)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
        }


        //The music is sync with the level
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(2, false);
        // waitSync is cleared by the callback, and timedOut records whether the wait failed.
        bool waitSync = true;
        bool timedOut = false;

        
        SingletonMonoBehaviour<MusicPlayer>.instance.WaitPlaybackTime(MUSIC_SYNC_TIME, 1.5f, (fail)=> 
        { 
            waitSync = false;
            timedOut = fail;
        });

        while(waitSync) yield return null;

        // On failure the music is restarted at part 2, but only if it is not already playing that
        // part.
        if(timedOut == true && SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != 2)
        {
            SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(MusicPlayer.CurrentMusicName, 2);
        }


        //Pan to enemy
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        // Zooms to X2 and pans to x = 11.95, keeping the current camera y.
        mapEngine.SetTarget(new Vector2(11.95f, mapEngine.MapCamera.transform.position.y));

        // A null tag is passed for the enemy, unlike the UNTAGGED used for Tony.
        GameCharacter enemy = SpawnSingleCharacter("standoffEnemy", "standoffEnemyCharacter", null);
        Animator tramWindowAnimator = null;

        if(scriptedObjects.ContainsKey("animatedTramWindow"))
        {   
            // The tram window animation is optional; every window step below is skipped when it is
            // absent.
            tramWindowAnimator = scriptedObjects["animatedTramWindow"].GetComponent<Animator>();
        }
        

        //Enemy movement 
        if(enemy != null)
        {
            //Move Off screen
            enemy.CharacterInput.SwitchToScriptedMode();
            // Waits one frame after switching to scripted mode before teleporting the enemy.
            yield return null;
            // Starts the enemy four foot radii left of the background's left edge, so he walks in
            // from off screen.
            enemy.transform.position = new Vector3(mapEngine.backgroundBounds.bounds.min.x - enemy.CharacterInput.FootRadius * 4f, enemy.transform.position.y, enemy.transform.position.z);
            // Foot collision stays off while he walks in and is turned back on after he arrives,
            // so he cannot be targeted on the way.
            enemy.CharacterInput.EnableFootCollision(false);
            enemy.CharacterInput.DrawGun(null, true);

            //GoTo   
            bool waitEnemy = true;
            // The enemy's stop point is 2.225 units left of the tram.
            GoTo(enemy, new Vector2(scriptedObjects["standoffTram"].transform.position.x - 2.225f, enemy.CharacterInput.FootPosition.y), true, 10f, ()=>{waitEnemy = false;});


            //Fade in
            bool quoteSaid = false;
            // Polls each frame until the enemy arrives, checking the quote condition on every
            // pass.
            while(waitEnemy)
            {
                
                // The first quote fires at most once, the first frame the enemy's feet are at
                // least 1 unit inside the left edge and he has entered the screen.
                if(!quoteSaid)
                {
                    //Say the first thing the enemy does when onscreen
                    if(enemy.CharacterInput.FootPosition.x >= mapEngine.backgroundBounds.bounds.min.x + 1 && enemy.CharacterInput.EverEnteredScreen)
                    {
                        quoteSaid = true;
                        enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-00"), 2f, true);
                    }
                }
                yield return null;
            }

            //Make it targetable
            enemy.CharacterInput.EnableFootCollision(true);

            //Activate window animator after quote cooldown has passed
            if(tramWindowAnimator != null)
            {
                // Waits until the enemy's quote bubble is gone, meaning the pool no longer holds
                // an object owned by him.
                while(SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(enemy.gameObject) != null)
                {
                    yield return null;
                }
                // The trigger is set now, but the animator may still be disabled; the loop below
                // enables it after one second.
                tramWindowAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                tramWindowAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            }

            //Say thing after X seconds or when player moves
            //One entry per check:  first,     second,     third
            bool[] elapsed = {false,     false,     false};
            // Index 0 is the first check after the enemy arrives, index 1 the window check, and
            // index 2 the optional third check. Each check ends on the first of three outcomes:
            // the fire input (gun), holding right (escaped) or its timeout (elapsed).
            bool[] escaped = {false,     false,     false};
            bool[] gun =     {false,     false,     false};

            // releasedMovement latches once the horizontal axis drops below 0.5. A player still
            // holding right from the approach must let go before holding right again counts as an
            // escape.
            bool releasedMovement = false;
            float elapsedTime = 0f;

            //Escape or Gun or time
            while(escaped[0] == false && gun[0] == false && elapsed[0] == false)
            {
                //Get axis Raw of player, if it goes to the left force a dialogue
                releasedMovement = releasedMovement || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f;

                // Fire is tested before the axis, so pressing fire and holding right on the same
                // frame counts as gun.
                if(releasedMovement
                && (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) == true
                    || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0f))
                {
                    gun[0] = true;
                }
                else if(releasedMovement && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) >= 0.5f)
                {
                    escaped[0] = true;
                }

                elapsedTime += Time.deltaTime;
                // Phase one times out after 3.5 s.
                elapsed[0] = elapsedTime >= 3.5f;

                //Hack to activate this anim
                if(tramWindowAnimator != null && tramWindowAnimator.enabled == false && elapsedTime > 1f)
                {
                    // Enables the window animator one second into this phase.
                    tramWindowAnimator.enabled = true;
                }

                yield return null;
            }
            // Covers the case where the phase ended before the one-second enable above.
            if(tramWindowAnimator != null && tramWindowAnimator.enabled == false)
            {
                tramWindowAnimator.enabled = true;
            }

            //ESCAPE
            if(escaped[0])
            {
                //First says his piece then runs
                bool waitPlayer = true;
                // Escape outcome: the enemy says his line and walks to 0.3 left of the tram while
                // the player is walked 1 unit right. The coroutine waits for both to arrive.
                waitEnemy = true;

                

                enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-01"), 3f, true); 
                
                GoTo(enemy, new Vector2(scriptedObjects["standoffTram"].transform.position.x - 0.3f, enemy.CharacterInput.FootPosition.y), true, 4f, ()=>{waitEnemy = false;});
                GoTo(playerCharacter, new Vector2(playerCharacter.CharacterInput.FootPosition.x + 1f, playerCharacter.CharacterInput.FootPosition.y), true, 4f, ()=>{waitPlayer = false;});

                while(waitPlayer || waitEnemy) yield return null;
            }
            //Detected player gun
            else if (gun[0])
            {
                
                // Gun outcome: the forced gun lock is aborted and the draw lock cleared so the
                // player actually draws the gun.
                waitEnemy = true;

               

                enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-02"), 3f, true); 
                AbortPlayerGunLock();
                playerCharacter.CharacterInput.LockGunDraw = false;
                playerCharacter.CharacterInput.DrawGun(null, false);
                GoTo(enemy, new Vector2(scriptedObjects["standoffTram"].transform.position.x - 0.3f, enemy.CharacterInput.FootPosition.y), true, 4f, ()=>{waitEnemy = false;});
                while(waitEnemy) yield return null;
            }
            else //Gun released movement
            {  

                // Timeout outcome: the enemy only says his line and steps to 0.3 left of the tram.
                waitEnemy = true;
                enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-03"), 3f, true); 
                GoTo(enemy, new Vector2(scriptedObjects["standoffTram"].transform.position.x - 0.3f, enemy.CharacterInput.FootPosition.y), true, 4f, ()=>{waitEnemy = false;});

                while(waitEnemy) yield return null;
            }
            
            yield return null;

            #region Window Gun check
            // Resets the shared timer and latch for the window check. Here the latch sets once the
            // fire button is up, so a fire held over from phase one must be released before it
            // counts again.
            releasedMovement = false;
            elapsedTime = 0f;
            quoteSaid = false;
            while(escaped[1] == false && gun[1] == false && elapsed[1] == false)
            {
                releasedMovement = releasedMovement || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) == false;

                if(releasedMovement
                && (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) == true
                    || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0f))
                {
                    gun[1] = true;
                }
                else if(releasedMovement && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) >= 0.5f)
                {
                    escaped[1] = true;
                }

                elapsedTime += Time.deltaTime;

                // The window check times out after 2 s.
                elapsed[1] = elapsedTime >= (2f);

                //Back to window
                if(tramWindowAnimator != null && tramWindowAnimator.GetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot) == true)
                {
                    // The window returns (PermanentOneShot false, OneShotTrigger2) once the
                    // enemy's quote is gone, or at once if the player did not fire in phase one.
                    // Clearing the bool stops the block from repeating.
                    if(SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(enemy.gameObject) == null || gun[0] == false)
                    {   
                        tramWindowAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
                        tramWindowAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                    }
                }

                
                // From one second into this check, and only when the player fired in phase one,
                // the enemy is given quote 04.
                if(quoteSaid == false && gun[0] == true && elapsedTime >= 1f)
                {
                    
                    enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-04"), 3f, true); 
                }

                yield return null;
            }

           

            //Aftermath of situations Escaped
            if(escaped[1])
            {
                //if player also escaped
                if(escaped[0])
                {
                    //Guy stops and shoots
                    playerCharacter.CharacterInput.currentAxis = Vector2.right * 0.5f;
                     //Enemy Gun
                    yield return new WaitForSeconds(0.5f);
                    ShootToCharacter(enemy, playerCharacter, BulletManager.BulletType.Pistol, true);
                    enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-06"), 3f, true); 

                    //Lose
                    yield return new WaitForSeconds(2f);
                        
                    SingletonMonoBehaviour<FootSceneInitializer>.instance.RestartCurrentScene(false);
                   
          
                }
                else if (gun[0])
                {
                    //Player aims to guy
                    playerCharacter.CharacterInput.HolsterGun(null, false);
                    yield return new WaitForSeconds(0.75f);


                    enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-05"), 2.5f, true); 
                }
            }
             //Situations Second Part
            else if(gun[1])
            {
                //Escape or timing or gun released on time out 
                if( escaped[0]|| elapsed[0])
                {
                   
                    enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-02"), 3f, true); 
                    playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
                    
                    AbortPlayerGunLock();
                    playerCharacter.CharacterInput.LockGunDraw = false;
                    playerCharacter.CharacterInput.DrawGun(null, false);
                }
                else if(gun[0])
                {
                    //Palyer Gun
                    ShootToCharacter(playerCharacter, enemy, BulletManager.BulletType.Pistol, true);
                    yield return new WaitForSeconds(1f);
                    
                }

            }
            else if(gun[0])
            {
                //Player lost doing nothing for nerves 
                
                 //Player aims to guy
                playerCharacter.CharacterInput.HolsterGun(null, false);
                yield return new WaitForSeconds(0.75f);


                enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-05"), 2.5f, true); 

            }
            
            yield return null;

            //Aftermath of situation First Part
            if(gun[1] && gun[0] == false)
            {
                releasedMovement = false;
                elapsedTime = 0f;
                quoteSaid = false;
                while(escaped[2] == false && gun[2] == false && elapsed[2] == false)
                {
                    releasedMovement = releasedMovement || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) == false;

                    if(releasedMovement
                    && (playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) == true
                        || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0f))
                    {
                        gun[2] = true;
                    }
                    else if( releasedMovement &&  playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) >= 0.5f)
                    {
                        escaped[2] = true;
                    }
                    

                    elapsedTime += Time.deltaTime;

                    // The third check times out after 4 s.
                    elapsed[2] = elapsedTime >= 4f;

                    if(quoteSaid == false && gun[0] == true && elapsedTime >= 1f)
                    {
                  
                        enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-04"), 3f, true); 
                    }

                   
                 
                    yield return null;
                }

                //Whatever
                if(escaped[2] || elapsed[2])
                {

                    playerCharacter.CharacterInput.HolsterGun(null, false);
                    yield return new WaitForSeconds(0.75f);


                    enemy.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l2_1_deposito-05"), 2.5f, true); 

                }
                else
                {
                    // Firing in the third check has the player shoot the enemy.
                    ShootToCharacter(playerCharacter, enemy, BulletManager.BulletType.Pistol, true);
                }
            }



            //Unlock window turn
            if(tramWindowAnimator != null)
            {
                float elpsd = 0f;
                // Waits while the window plays its OneShot2 state, up to 2.5 s, and then 0.5 s
                // more before GunStandoff returns.
                while(    tramWindowAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash == AnimatorHashes.GenericAnimator.States.OneShot2
                &&          elpsd < 2.5f
                )
                {   
                    elpsd+= Time.deltaTime;    
                    yield return null;

                }
                yield return new WaitForSeconds(0.5f);
            }
            



            #endregion
        }
    }

    #endregion


    #region Tony Chat
    /// <summary>
    /// Last part of the scene, Tony walks in, he does the talk and then goes to the car covered and intro an enemy truck pops car screen stops around there.
    /// </summary>
    private IEnumerator TonyIntro()
    {
        // Stops and scripts the player before the camera moves to Tony.
        playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Expects "tony" to be registered by the time TonyExit has run.
        GameCharacter tony = scriptedCharacters["tony"];
        
        bool waitCamera = true;
        Vector2 cameraStartingPosition = mapEngine.MapCamera.transform.position;
        Vector2 cameraTarget = (tony.transform.position + Vector3.right * 1f);
        // Progress is the share of this starting distance the camera has covered, so zoom keeps
        // pace with the pan. For example, with a distance of 4 and 1 unit covered, the size is a
        // quarter of the way from the old size to the X2 size.
        float cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
        MoveCamera(cameraTarget, 0.65f, ()=>{waitCamera = false;}, 2f, true);

        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        // Zoom is switched to X2 only to read the target orthographic size; the loop then
        // interpolates toward it from the starting size.
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;


        while(waitCamera)
        {
            float progress = (((Vector2)mapEngine.MapCamera.transform.position - cameraStartingPosition).magnitude / cameraDistance) ;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            
            // Ends the pan once full distance is reached, even if MoveCamera's callback has not
            // fired yet.
            if(progress >= 1f)
            {
                waitCamera = false;
            }
            yield return null;
        }

       
       //Tony warning
       Time.timeScale = 0.55f;
       // The camera zooms to X2 while the game is slowed to 0.55 and is then paused at 0 for the
       // intro card. Coroutines that yield null still resume each frame under timeScale 0, so the
       // wait loop can see the callback.
       mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
       Time.timeScale = 0f;
       bool wait = true;
       
       SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, this.gameObject, Vector3.zero, ()=>{wait = false;}, "tony");
       
       while(wait) yield return null;

       // Restores normal time, native zoom and camera bound checks after the intro card closes.
       Time.timeScale = 1f;
       mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
       mapEngine.DisableCameraBoundCheck = false;

       //MotionComic with Tony
       if(!startShootout)
       {
            // Runs Tony's conversation and exit only when TonyExit did not start the shootout.
            bool waitConvo = true;
            motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new    MotionComicRPGConvo.RPGCOnvoData()
                {
                    left=true,
                    portraitID = "tony",
                    localizedTextID = "sceneScript_e1_l2_1_deposito-08"
                }
            },()=>{waitConvo = false;}, false);
            
            while(waitConvo) yield return null;

            //Enter Cover
            wait = true;
            // Puts back the tram height offset and walks Tony to 0.1 left and 1.05 below the
            // tram's y, into cover.
            tony.GetComponent<MapObjectBehaviour>().heightOffset = -0.575f;
            GoTo(tony, new Vector2(tony.transform.position.x - 0.1f, scriptedObjects["standoffTram"].transform.position.y - 1.05f), true, 2f, ()=>{wait = false;});
            while(wait) yield return null;
            
            //Close Tram Door
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_CLOSE, scriptedObjects["standoffTram"].transform.position);
            // Closes the doors with the reverse of TonyExit's animator settings.
            scriptedObjects["standoffTram"].GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
            scriptedObjects["standoffTram"].GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
    
            //Tony Fadeout
            float progress = 0f;
            // Darkens Tony's overlay from white to black over about one second and then
            // deactivates him.
            while(progress < 1f)
            {
                tony.CharacterInput.SetOvelayColor(new Color(1f - progress, 1f - progress, 1f - progress, 1f), false);

                progress += Time.deltaTime;
                yield return null;
            }
            
            tony.gameObject.SetActive(false);
       }

        // Lifts the forced walk set in InitialSetup.
        playerCharacter.CharacterInput.ForceWalk = false;

    }

    /// <summary>
    /// Repeats until shootOutFinished, scanning spawnedEnemies from the last index each frame. Tony
    /// shoots a target only when it is alive, within 5 units (squared distance under 25), to his
    /// right, and no more than 2 units below him.
    /// </summary>
    private IEnumerator TonyShootout(GameCharacter tony)
    {
        if(tony != null)
        {
            

            while(shootOutFinished == false)
            {
                // The index runs downward and the loop yields mid-pass, so later checks on the
                // same pass read the list as it is at that time.
                for(int i=  spawnedEnemies.Count - 1; i >= 0; i--)
                {
                    //Alive Target only
                    if(spawnedEnemies[i].Health.HitPoints > 0)
                    {
                        //Shoot There
                        if(((Vector2)spawnedEnemies[i].transform.position - (Vector2)tony.transform.position).sqrMagnitude < 25f)
                        {
                            if(spawnedEnemies[i].transform.position.x > tony.transform.position.x)
                            {
                                if(spawnedEnemies[i].transform.position.y >= tony.transform.position.y - 2f) 
                                {
                                    // Tony stands up (ducking off) and waits a frame before aiming
                                    // and firing.
                                    tony.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
                                    yield return null;

                                    tony.CharacterInput.SetAimTarget(spawnedEnemies[i].transform.position);
                                    
                                    ShootToCharacter(tony, spawnedEnemies[i], BulletManager.BulletType.Shotgun, true);
                                    
                                    yield return null;


                                    // Waits while animator layer 2 is still in the Shooting state,
                                    // plus 0.25 s, before the next candidate.
                                    while(tony.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == AnimatorHashes.CharacterAnimator.States.Shooting)
                                    {
                                        yield return null;
                                    }
                                    

                                    yield return new WaitForSeconds(0.25f);
                                    // Skips the duck step for an enemy that was just shot at.
                                    continue;
                                }
                            }
                        }
                    }

                    


                    // For each entry not fired on, Tony ducks whenever his gun is drawn.
                    if(tony.CharacterInput.GunDrawn == true)
                    {
                        tony.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
                    }
                }
                yield return null;
            }

          

          
        }
    }

    #endregion

    #region Misc From List

    private IEnumerator LightSwitch(bool lightsOn)
    {
        // Only turning the lights on plays the spotlight sound.
        if(lightsOn)
        {
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_SPOTLIGHT);
        }

        float progress = 0f;
        int repetition = 0;
        // Progress advances once per light source per frame, so the fade speed depends on how many
        // lights exist. With no LightSource children, progress never changes and the loop keeps
        // running every frame.
        while(progress < 1f)
        {
            foreach(LightSource ls in mapEngine.lightSourcesRoot.GetComponentsInChildren<LightSource>())
            {
                if(!lightsOn)
                {
                    // Fading off: intensity is 1 - progress, and a light reached after progress
                    // hits 1 is switched off instead of dimmed.
                    progress += Time.deltaTime;
                    if(progress < 1f)
                    {
                        ls.SetIntensity(1f - progress);
                    }
                    else
                    {
                        ls.Switch(false);
                    }
                }
                else
                {
                    // Fading on: disabled lights are switched on before their intensity is set.
                    if(ls.enabled == false)
                    {
                        ls.Switch(true);
                    }
                    ls.SetIntensity(progress);
                    // Three passes run (repetition 0, 1, 2), each restarting at 0.01 and rising
                    // 0.3 × (repetition + 1) per second per light. With one light they take about
                    // 3.3 s, 1.65 s and 1.1 s.
                    progress += Time.deltaTime * 0.3f * (repetition+1);

                    if(progress >= 1f && repetition < 2)
                    {
                        progress = 0.01f;
                        repetition += 1;
                    }
                }
            }
            yield return null;
        }
    }

    private IEnumerator RainFadeout()
    {

        // Uses the same composed key as InitialSetup; when no instance was saved, the coroutine
        // ends at once.
        FMOD.Studio.EventInstance soundInstance = AudioHelper.GetSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN + "_occluded");
        // Distance is measured from the background's left edge.
        float startX = mapEngine.backgroundBounds.bounds.min.x;
        if(soundInstance != null)
        {
            // Keeps adjusting the volume every frame while this object is active.
            while(this.gameObject.activeSelf)
            {
                // Volume starts at 1 at the left edge, drops 1 per 30 units and never goes below
                // 0.2. For example, 15 units in gives 0.5, and 24 units or more gives 0.2.
                soundInstance.setVolume(Mathf.Max(1f - (playerCharacter.transform.position.x - startX) /30f, 0.2f));
                yield return null;
            }
        }

        
    }

    /// <summary>
    /// Undoes the standoff's scripted setup: camera bounds, cursor targeting, foot collision, input
    /// mode and the movement lock.
    /// </summary>
    private void EnablePlayerControls()
    {
        mapEngine.DisableCameraBoundCheck = false;
        EnableCameraCursorTarget(true, true);

        playerCharacter.CharacterInput.EnableFootCollision(true);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.LockMovement = false;
    }
    protected override void OnMapLeave() 
    {
        // The base handler runs first; the gun lock is then aborted and the draw lock cleared, so
        // neither lasts beyond this map.
        base.OnMapLeave();

        AbortPlayerGunLock();
        playerCharacter.CharacterInput.LockGunDraw = false;
        
        // Kills the occluded rain instance by its saved key so it does not keep playing after the
        // map is left.
        AudioHelper.KillSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN + "_occluded");
    }
    #endregion
}
