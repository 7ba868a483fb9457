/*
 * Scripts a tram-chase level in four phases: InitialSetup runs through Initialize, then an
 * optional intro conversation, then an enemy spawn phase that lasts until the scroll distance
 * reaches a target, then a boss fight against an enemy tram, and finally a fade-out to the next
 * level. Two NPCRoutine coroutines run the shooters in the player tram's windows, moving them
 * between window animators and firing, while SpawnSequence sends bikes and cars in from the left
 * edge. The flags goalReached and finished, set by GoalReach and FadeOut, stop the spawn, quote
 * and shooter loops. The static bossCheckpoint lets a retry jump straight to the boss; a first try
 * or leaving the map clears it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;




public class SceneScript_e1_l4_c0_metro : SceneScript {


	/// <summary>
	/// Base scroll distance before the boss. Start multiplies it by the difficulty factor, doubles
	/// it when there is a sidekick, and then clamps it to 150..750.
	/// </summary>
	private const int TARGET_DISTANCE_BASE = 300;

    
    private const int PLAYER_TRAM_HIT_POINTS = 20;
    private const float PLAYER_TRAM_HEALTH_RECHARGE_SPEED = 5;
    private const int ENEMY_CARS_HITPOINTS = 5;
	/// <summary>
	/// Local y at which SpawnEnemy places new enemies, before a random offset of up to ±0.2 is
	/// added.
	/// </summary>
	private const float ENEMY_SPAWN_HEIGHT = -0.75f;

	/// <summary>
	/// Hit points of each enemy on the boss tram before scaling. BossFight keeps the scaled value
	/// between this and twice this.
	/// </summary>
	private const int BOSS_HITPOINTS_PER_ENEMY = 6;

	
	/// <summary>
	/// Track to play on setup. When it is empty, InitialSetup leaves the current music unchanged.
	/// </summary>
	public string music_name;
	public int music_part =0;

	public GameObject comicController;

	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	public CarInput[] enemies;
	public CarInput tramBoss;

    /// <summary>
    /// Static, so its value survives a scene reload after death. Once true, Start skips spawning,
    /// jumps the scroll distance and goes to the boss fight.
    /// </summary>
    public static bool bossCheckpoint = false;

	/// <summary>
	/// Shooters inside the boss tram, in the order of the Windows/Enemies children. The enemyTimer
	/// list in BossFight uses the same indices.
	/// </summary>
	private List<GameCharacter> tramEnemyCharacters;
    public WeaponData weaponData_Uzi_singlePlayer;
    public WeaponData weaponData_Uzi_2Players;
    public WeaponData weaponData_shotgun;

    /// <summary>
    /// Window objects of the player tram in hierarchy order. Child 0 of each is the glass that
    /// BreakWindow hides. Indices 2 and 7 are the windows that shots and quotes are tied to.
    /// </summary>
    private List<GameObject> windows = new List<GameObject>();

    /// <summary>
    /// Animators of the window NPCs, one for each window that has an Npc child. The active ones
    /// mark the slots where the shooters currently stand.
    /// </summary>
    private List<Animator> npcAnimators = new List<Animator>();

    /// <summary>
    /// Highest tram-damage sprite level shown so far. OnPlayerHit only ever raises it.
    /// </summary>
    private int currentDamageLevel = 0;

    public Sprite[] tramIntegritySprites;

    /// <summary>
    /// Set by FadeOut. Ends the shooter loops and the spawn sequence.
    /// </summary>
    private bool finished = false;

    /// <summary>
    /// Set when the target distance is reached. Stops spawning and NPC quotes.
    /// </summary>
    private bool goalReached = false;

	/// <summary>
	/// Upper bound on the crosshair's local y, enforced on every frame by NPCRoutine. It is -2
	/// during the chase and is raised to -0.7 when the boss fight starts.
	/// </summary>
	private float maxCrossHairHeight = -2.0f;

	IEnumerator Start()
	{
		yield return Initialize(Globals.SceneType.CarScene);

		// Both shooter routines run for the whole level. Each one decides from the sidekick
		// setting whether it has anything to do.
		StartCoroutine(NPCRoutine(0));
		StartCoroutine(NPCRoutine(1));

        // A first try clears any checkpoint left from an earlier run and plays the intro
        // conversation before spawning begins.
        if(carEngine.FirstLevelTry)
        {
            bossCheckpoint = false;
            yield return IntroConvo();      
        }
		// resume from checkpoint, allow player to see enemies for a while
		else if(!bossCheckpoint)
		{
			yield return new WaitForSeconds(2f);
		}
		
        // Example: a difficulty factor of 1 with a sidekick gives 300 × 1 × 2 = 600. A factor of 3
        // with a sidekick gives 1800, which the clamp cuts to 750.
        float targetDistance = TARGET_DISTANCE_BASE * GameSettings.GetDifficultyFactor() * (FindSidekick() != null ? 2 : 1);
        targetDistance = Mathf.Clamp(targetDistance, 150, 750);

        if(!bossCheckpoint)
		{
			StartCoroutine(SpawnSequence());
		}
		else
		{
			CheckpointSetup();
			// Jumping to 20 units short of the target makes GoalReach finish almost at once, so a
			// boss retry skips the chase. CheckpointSetup first clears the leftover cars.
			carEngine.ForceScrollDistance(targetDistance - 20);
		}
		
		
		yield return GoalReach(targetDistance);
		
		// Set only after the chase is done, so a death during the boss fight or the fade-out
		// resumes at the boss.
		bossCheckpoint = true;

		yield return BossFight();

		yield return FadeOut();
	}
	
	/// <summary>
	/// Prepares the scene before the phases run. It starts the level music, records the player
	/// tram's windows and NPC animators, creates the motion comic, tunes the enemies already
	/// placed, wires the tram spawner's collision kills, and hooks the player tram's hit and death
	/// events.
	/// </summary>
	protected override IEnumerator InitialSetup ()
	{
		if(!string.IsNullOrEmpty(music_name))
		{
			// The track restarts only when nothing is playing or a different part is playing.
			// Reloading a checkpoint with the same part keeps the music going.
			if (string.IsNullOrEmpty(MusicPlayer.CurrentMusicName) 
				|| SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != music_part)
			{
				SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(music_name, music_part);
			}
		}

		FindObjectByName("enemyTram", "Vehicle_Chase_EnemyTram").SetActive(false);
		FindObjectByName("tramSpawner", "spawner_Vehicle_Tram");
		
        // Windows are stored in hierarchy order, so their indices match the fixed window numbers
        // used elsewhere. Only windows with an Npc child add an animator, so npcAnimators can be
        // shorter than windows.
        foreach(Transform t in scriptedVehicles["player"].transform.Find("Windows"))
        {
            windows.Add(t.gameObject);
           
            if(t.transform.Find("Npc") != null)
            {
                npcAnimators.Add(t.transform.Find("Npc").GetComponent<Animator>());
            }
        }

        // The comic camera clears only depth, so it draws on top of the scene. The comic starts
        // hidden, and the conversations reach it through motionComic.rpgConvoRoot.
        motionComic = GameObject.Instantiate(comicController).GetComponentInChildren<MotionComic.MotionComicController>();
        motionComic.comicCamera.clearFlags = CameraClearFlags.Depth;
        motionComic.rootObject.SetActive(false);

        // Enemies already placed in the scene get tuning similar to what SpawnEnemy gives new
        // ones. The difference is a fire offset anywhere in -2..2 and a fire tolerance of 2.
        foreach(GameObject enemyObj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY))
        {
            CarInput input = enemyObj.GetComponent<CarInput>();
            
            if(input != null)
            {
                if(input.weaponData != null)
                {
                    input.fireOffset = Random.Range(-2f, 2f);
                    input.fireTolerance = 2;
                }

                // Bikes get a 0.1 s invulnerability window and a bulletDamage of 0.2.
                if(input.vehicleClass == CarInput.VehicleType.Bike)
                {
                    input.Health.InvulnerabilityWindow = 0.1f;
                    input.bulletDamage = 0.2f;
                }
            }
        }

		if(scriptedObjects.ContainsKey("tramSpawner") && scriptedObjects["tramSpawner"].GetComponent<VehicleSpawner>() != null)
		{
			// Every tram the spawner emits is set up here. It runs at speed 10. A mass of 10000
			// with frozen y and rotation keeps collisions from moving it. Its foot collider
			// ignores the player tram and the ImmissionBumper.
			scriptedObjects["tramSpawner"].GetComponent<VehicleSpawner>().OnSpawn += delegate(VehicleInput tram) {
		
				tram.speed = 10;

				// A collision kills a non-scripted car only after the tram has passed the street's
				// left edge (x ≥ -half the street width). Before that point, the tram's foot
				// collider is switched off instead.
				tram.OnCollision += delegate(GameObject o)
				{
					CarInput input = o.GetComponent<CarInput>();
                    
                    if((input != null) && (input.currentMode != CarInput.ControllerMode.Scripted))
                    {
                        if(tram.transform.position.x >= (carEngine.street.localScale.x * -0.5f))
                        {
                            // The victim's collider is disabled so it stops colliding. A white
                            // flash spawns at its front bound and a crash sound plays.
                            input.Kill(false, true, 4);
                            input.GetComponent<Collider2D>().enabled = false;
                            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, input.gameObject, new Vector3(input.GetFrontBound(), input.transform.position.y, input.transform.position.z -1), 0);
                            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, input.transform.position);
                        }
                        else
                        {
                            tram.GetComponent<VehicleInput>().footCollider.enabled = false;
                        }
					
					}
				};

				tram.GetComponent<Rigidbody2D>().mass = 10000;
				tram.GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezePositionY | RigidbodyConstraints2D.FreezeRotation;

				Physics2D.IgnoreCollision(tram.footCollider, scriptedVehicles["player"].GetComponent<Collider2D>());
				Physics2D.IgnoreCollision(tram.footCollider, carEngine.backgrounds[0].transform.Find("ImmissionBumper").GetComponent<Collider2D>());
			};

			scriptedObjects["tramSpawner"].GetComponent<VehicleSpawner>().triggered = false;
		}

        // Each bullet hit updates the tram damage sprite. Death starts the freeze loop in
        // HandleTramDestruction.
        scriptedVehicles["player"].OnBulletHit += new System.Action<float, Vector2>(OnPlayerHit);
        scriptedVehicles["player"].Health.OnDeath += delegate {
            StartCoroutine(HandleTramDestruction()); 
        };

        // Lets the player tram's health refill over time at this rate.
        scriptedVehicles["player"].Health.RechargeSpeed = PLAYER_TRAM_HEALTH_RECHARGE_SPEED;

		yield return null;
	}

    /// <summary>
    /// Turns off shooting for the main player and, when it exists, the 2PInterface shooter while
    /// the intro line plays. It waits one second first and turns both back on after the
    /// conversation's callback fires.
    /// </summary>
    IEnumerator IntroConvo()
    {
        scriptedVehicles["player"].ShootingModule.enabled = false;

        if (scriptedVehicles["player"].transform.Find("2PInterface") != null 
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>() != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule != null)
        {
            scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule.enabled = false;
        }

        yield return new WaitForSeconds(1.0f);

        bool waitConvo = true;

        // The delegate passed to Show clears waitConvo, and the loop below polls that flag once
        // per frame.
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                                    { new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l4_c0_metro-04" } },
            delegate {
                waitConvo = false;

            }, false, true, 2.5f);

        while (waitConvo)
        {
            yield return null;
        }

        scriptedVehicles["player"].ShootingModule.enabled = true;

        if (scriptedVehicles["player"].transform.Find("2PInterface") != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>() != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule != null)
        {
            scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule.enabled = true;
        }
    }

	/// <summary>
	/// Ends the chase phase once carEngine.TotalScrollDistance reaches the target, then clears the
	/// way for the boss fight.
	/// </summary>
	IEnumerator GoalReach (float targetDistance)
	{
		while (carEngine.TotalScrollDistance < targetDistance)
		{
			yield return null;
		}
		
		// Ends SpawnSequence at its next check and stops further NPC quotes.
		goalReached = true;

		// Enemies still off screen are deactivated rather than killed, so only visible ones remain
		// to be dealt with.
		foreach(GameObject enemyObj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY))
		{
			if(enemyObj.GetComponent<CarInput>() != null && enemyObj.GetComponent<CarInput>().InsideScreen() == false)
			{
				enemyObj.gameObject.SetActive(false);
			}
		}

		float elapsed = 0;

		// stop spawner
		if(scriptedObjects.ContainsKey("tramSpawner"))
		{
			scriptedObjects["tramSpawner"].gameObject.SetActive(false);
		}

		// Gives the player up to ten seconds to clear the remaining enemies. Any still counted
		// after that are killed at once, because BossFight waits for EnemiesInScene to reach zero.
		while(carEngine.EnemiesInScene > 0 && elapsed < 10)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}

		if(carEngine.EnemiesInScene > 0)
		{
			foreach(GameObject enemyObj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY))
			{
				if(enemyObj.GetComponent<CarInput>() != null)
				{
					enemyObj.GetComponent<CarInput>().Kill(true, false, 3);
				}
			}
		}
	}
	
	/// <summary>
	/// Plays the closing line and drives the tram off to the right under a black overlay. It then
	/// stops the tram and its engine sound, changes the music part, and hands over to
	/// LevelCompletion with nextLevelDescriptor.
	/// </summary>
	IEnumerator FadeOut ()
	{
        yield return new WaitForSeconds(2.0f);

        // Both shooters are turned off during the closing conversation, and nothing in this method
        // turns them back on.
        scriptedVehicles["player"].ShootingModule.enabled = false;

        if (scriptedVehicles["player"].transform.Find("2PInterface") != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>() != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule != null)
        {
            scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule.enabled = false;
        }
		
        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                                            { new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l4_c0_metro-03" } },
            delegate {
                waitConvo = false;
              
         }, false, true, 3.5f);

        while (waitConvo)
        {
            yield return null;
        }
        
        // Scripted mode with a rightward axis makes the tram drive out on its own once the
        // conversation ends.
        scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles["player"].currentAxis = Vector2.right;

        // finished ends both shooter routines before the screen goes dark.
        finished = true;
        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
        
        yield return new WaitForSeconds(3);

        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(-1, false);
       
        // After three seconds of black, the axis is zeroed so the tram stops before the engine
        // sound is cut.
        scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
        scriptedVehicles["player"].currentAxis = Vector2.zero;

        scriptedVehicles["player"].vehicularSounds.StopEngine();
        
        yield return new WaitForSeconds(2);

        StartCoroutine(LevelCompletion(5, nextLevelDescriptor));
	}

    /// <summary>
    /// Runs each frame while the player tram object stays active after its death. It zeroes
    /// velocity and constant force and sets drag to float.MaxValue and mass to 10000, so the wreck
    /// stays put. A Static controller mode is switched to Scripted first.
    /// </summary>
    IEnumerator HandleTramDestruction()
    {
        while (scriptedVehicles["player"].gameObject.activeSelf)
        {
            if (scriptedVehicles["player"].currentMode == CarInput.ControllerMode.Static)
            {
                scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
            }

            scriptedVehicles["player"].GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            scriptedVehicles["player"].GetComponent<ConstantForce2D>().force = Vector2.zero;
            scriptedVehicles["player"].GetComponent<Rigidbody2D>().drag = float.MaxValue;
            scriptedVehicles["player"].GetComponent<Rigidbody2D>().mass = 10000;

            yield return null;
        }
    }

    /// <summary>
    /// Runs one window shooter. Routine 1 uses the main player's shooting module; routine 0 uses
    /// the second player's 2PInterface module. Each frame it finds its active slot, clamps the
    /// crosshair, fires on Shoot frames, and may slide the NPC to a neighbouring window.
    /// </summary>
    IEnumerator NPCRoutine(int npcIndex)
    {
        CarInputCrosshairModule crosshairModule = null;
        // An empty suffix means there is no sidekick, which selects the single-player layout.
        string sidekickSuffix = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK);

        int changeRequest = 0;
        float quoteTimer = 0;
        bool waitFireEnd = false;

        if(string.IsNullOrEmpty(sidekickSuffix))
        {
            // In single player, routine 0 only hides the first half of the animators (with 10
            // animators, indices 0..4). It copies into each the controller of its next neighbour,
            // then ends.
            if(npcIndex == 0)
            {
                for(int i = 0; i < npcAnimators.Count/2; i++)
                {
                    npcAnimators[i].gameObject.SetActive(false);
                    npcAnimators[i].runtimeAnimatorController = npcAnimators[i + 1].runtimeAnimatorController;
                }
                
                yield break;
            }
            else
            {
                // Single-player routine 1 drives the main shooting module with the single-player
                // Uzi.
                crosshairModule = scriptedVehicles["player"].ShootingModule;
                crosshairModule.weaponData = weaponData_Uzi_singlePlayer;
            }
        }
        else
        {
            if(npcIndex == 1)
            {
                crosshairModule = scriptedVehicles["player"].ShootingModule;
                crosshairModule.weaponData = weaponData_Uzi_2Players;

                // With two players, the main shooter's aim tracer is shown in translucent red
                // unless tracers are set to Never.
                if(GameSettings.SHOW_AIM_TRACER != GameSettings.TracerOptions.Never 
                    && crosshairModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>() != null
                    && crosshairModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().tracer != null)
                {
                    crosshairModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().tracer.gameObject.SetActive(true);
                    crosshairModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().tracer.SetColor(new Color(1, 0, 0, 0.4f));
                }
            }
            else
            {
                scriptedVehicles["player"].transform.Find("2PInterface").gameObject.SetActive(true);

                yield return null; // wait for the instanctiating to be really done

                crosshairModule = scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule;
                // The shotgun data is instantiated as a copy, so setting maxAmmo to 2 changes only
                // this copy and not the shared asset.
                crosshairModule.weaponData = (WeaponData)Instantiate(weaponData_shotgun);
                
                crosshairModule.SetAmmo(weaponData_shotgun.bulletReloadedPerClick);

                crosshairModule.weaponData.maxAmmo = 2;
            }
        }

        // Stays empty and is passed to every bullet fired by hand below.
        List<Collider2D> ignoredColliders = new List<Collider2D>();

        // Runs until FadeOut sets finished or this object is deactivated.
        while (gameObject.activeSelf && !finished)
        {
            int currentSideKickIndex = -1;
            // The current slot is the last active animator in this routine's range. In two-player
            // mode routine 0 owns indices 0..2 and routine 1 owns the rest; in single player any
            // active animator counts. -1 means none, and the frame is skipped.
            for (int i = 0; i < npcAnimators.Count; i++)
            {
                if (!string.IsNullOrEmpty(sidekickSuffix))
                {
                    // animator->windows structure: [p2p3p4]_[p1]
                    if (npcAnimators[i].gameObject.activeSelf)
                    {
                        if ((npcIndex == 0 && i <= 2) || (npcIndex == 1 && i > 2))
                        {
                            currentSideKickIndex = i;
                        }
                    }
                }
                else
                {
                    if (npcAnimators[i].gameObject.activeSelf)
                    {
                        currentSideKickIndex = i;
                    }
                }
            }

			// The crosshair clamp is repeated inside every inner wait loop below, so it holds on
			// every frame, including during a move.
			if(crosshairModule.aimCrosshair.localPosition.y > maxCrossHairHeight)
			{
				crosshairModule.aimCrosshair.localPosition = new Vector3(crosshairModule.aimCrosshair.localPosition.x, maxCrossHairHeight, crosshairModule.aimCrosshair.localPosition.z);
			}

            if (currentSideKickIndex != -1)
            {
                // A shot counts only on frames when the animator is in Shoot and the previous shot
                // has finished, as tracked by waitFireEnd.
                bool fire = (!waitFireEnd
                    && crosshairModule.parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash == Globals.AnimatorHashes.CarAnimator.States.Shoot); ;

                float angle = crosshairModule.AimAngle;
                int angleIndex = 0;

                // The aim angle is mapped into (0, 2π] and split into one sector per fire point.
                // Example with eight fire points: -π/4 becomes 7π/4, and 7π/4 ÷ π/4 = 7, giving
                // index 7. An angle of π rounds to 4.
                angle = angle > 0 ? angle : (2 * Mathf.PI) + angle;
                
                if(angle > 2 * Mathf.PI)
                {
                    angle -= 2 * Mathf.PI;
                }

                angleIndex = Mathf.RoundToInt(angle / ((2 * Mathf.PI) / crosshairModule.weaponData.firePoints.Length)) % crosshairModule.weaponData.firePoints.Length;
                changeRequest = 0;

                // right side: right side may be requested to change only for the singleplayer configuration.
                if (string.IsNullOrEmpty(sidekickSuffix))
                {
                    // Slot changes are requested only while idle or returning from a shot. Sectors
                    // 6, 7 and 0 move the shooter right from slot 0 to 1. Sectors 4 and 5 move it
                    // left from any slot above 0.
                    if (crosshairModule.parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).tagHash == Globals.AnimatorHashes.CarAnimator.Tags.Idle
                    || crosshairModule.parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash == Globals.AnimatorHashes.CarAnimator.States.ReturnFromShoot)
                    {
                        switch (angleIndex)
                        {
                            case 6:
                            case 7:
                            case 0:
                                {
                                    // player one shoots in the right of the screen
                                    if (npcIndex == 1)
                                    {
                                        // move only if P1 is active
                                        if (currentSideKickIndex < 1)
                                        {
                                            changeRequest = 1;
                                        }
                                    }

                                    break;
                                }
                        }

                        switch (angleIndex)
                        {
                            case 4:
                            case 5:
                                {
                                    // player zero is on the left of the screen
                                    if (npcIndex == 0 || string.IsNullOrEmpty(sidekickSuffix))
                                    {
                                        if (currentSideKickIndex > 0)
                                        {
                                            changeRequest = -1;
                                        }
                                    }

                                    break;
                                }
                        }
                    }
                }
                
                if (changeRequest == 0)
                {
                    // After 8 seconds without a move request, one of the two windows says a random
                    // line (suffix -00, -01 or -02), until the goal is reached. SayNPCQuote drops
                    // the line when another quote is already showing.
                    quoteTimer += Time.deltaTime;

                    if(quoteTimer >= 8 && goalReached == false)
                    {
                        SayNPCQuote(UnityEngine.Random.Range(0, 2), "sceneScript_e1_l4_c0_metro" + "-0" + UnityEngine.Random.Range(0, 3));
                        quoteTimer = 0;
                    }
                }
                

                if (changeRequest == 0 && fire)
                {
                    waitFireEnd = true;

                    // fire the bullet
                    int windowIndex = currentSideKickIndex == 0 ? 2 : 7;

                    // break the window if necessary
                    if (windows[windowIndex].transform.GetChild(0).gameObject.activeSelf)
                    {
                        BreakWindow(windowIndex);
                    }

                    // inaccurate two-player shooting
                    if (npcIndex == 0)
                    {
                        // The second player's shotgun fires three bullets from the first fire
                        // point toward the crosshair. Each is turned by a random angle within ±5°.
                        for (int j = 0; j < 3; j++)
                        {
                            Vector2 originNorm = (Vector2)crosshairModule.transform.position + crosshairModule.weaponData.firePoints[0].firePoint;
                            Vector2 dirNorm = Quaternion.Euler(0, 0, Random.Range(-5f, 5f)) * ((Vector2)crosshairModule.aimCrosshair.transform.position - originNorm).normalized;

                            SingletonMonoBehaviour<BulletManager>.instance.Fire(gameObject,
                                 originNorm, originNorm + dirNorm,
                                 crosshairModule.weaponData.range, BulletManager.BulletType.ChaseBullet,
                                 scriptedVehicles["player"].solidArea, ignoredColliders);
                        }
                    }
                }
                else if (changeRequest != 0)
                {
                    // wait a short amount of time (such as the bullets have time to fire)
                    float progress = 0;
                    // Darkens the old shooter to 30% grey over about 0.1 s, since progress grows
                    // by 10 per second.
                    while (progress < 1)
                    {
                        npcAnimators[currentSideKickIndex].GetComponent<SpriteRenderer>().color =  Color.Lerp(Color.white, new Color(0.3f, 0.3f, 0.3f, 1), progress);
                        progress += Time.deltaTime * 10;
						
						if(crosshairModule.aimCrosshair.localPosition.y > maxCrossHairHeight)
						{
							crosshairModule.aimCrosshair.localPosition = new Vector3(crosshairModule.aimCrosshair.localPosition.x, maxCrossHairHeight, crosshairModule.aimCrosshair.localPosition.z);
						}

                        yield return null;
                    }

                    // 1. abort the current animation:
                    crosshairModule.parentAnimator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.AbortShooting);
                    // Shooting is aborted and fire input locked for the whole move. The lock is
                    // released only after the fade-in and window break.
                    crosshairModule.LockFireInput = true;

                    int nextIndex = currentSideKickIndex + changeRequest;

                    if (!string.IsNullOrEmpty(sidekickSuffix))
                    {
                        nextIndex = ((currentSideKickIndex + changeRequest) % 1) + npcIndex;
                    }
                    
                    // Keeps the new slot inside the animator list.
                    if (nextIndex < 0)
                    {
                        nextIndex = 0;
                    }
                    else if (nextIndex >= npcAnimators.Count)
                    {
                        nextIndex = npcAnimators.Count - 1;
                    }

                    changeRequest = 0;

											// remove the bubble that is still being showed
					if (SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(windows[currentSideKickIndex]) != null)
					{
						SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(windows[currentSideKickIndex]).DestroyPooled();
					}

                    // 2. move the NPC to the new position
                    // 2a. fly away window the NPC
                    // 2b. move to the new position...
                    crosshairModule.StopAllCoroutines();
                    progress = 0;
                    while (progress < 1)
                    {
                        // The old sprite slides toward the new slot in local space, with a z that
                        // cancels its window's local z. The slide takes about 0.29 s (rate 3.5)
                        // toward slot 0 for routine 0 or slot 5 for routine 1, and about 0.18 s
                        // (rate 5.5) otherwise.
                        progress += Time.deltaTime * ((nextIndex == 0 && npcIndex == 0 || (nextIndex == 5 && npcIndex == 1))? 3.5f : 5.5f);
                        npcAnimators[currentSideKickIndex].transform.localPosition = Vector3.Lerp(
                            new Vector3(0, 0, (-1) * npcAnimators[currentSideKickIndex].transform.parent.localPosition.z), new Vector3(
                                npcAnimators[nextIndex].transform.position.x - npcAnimators[currentSideKickIndex].transform.position.x,
                                npcAnimators[nextIndex].transform.position.y - npcAnimators[currentSideKickIndex].transform.position.y,
                                (-1) * npcAnimators[currentSideKickIndex].transform.parent.localPosition.z), progress);

						if(crosshairModule.aimCrosshair.localPosition.y > maxCrossHairHeight)
						{
							crosshairModule.aimCrosshair.localPosition = new Vector3(crosshairModule.aimCrosshair.localPosition.x, maxCrossHairHeight, crosshairModule.aimCrosshair.localPosition.z);
						}
                        yield return null;
                    }

                    // 3. apply to the new position
                    npcAnimators[currentSideKickIndex].gameObject.SetActive(false);
                    npcAnimators[currentSideKickIndex].transform.localPosition = Vector3.zero;

                    npcAnimators[nextIndex].gameObject.SetActive(true);
                    crosshairModule.parentAnimator = npcAnimators[nextIndex];
                    crosshairModule.parentAnimator.ResetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
                    crosshairModule.parentAnimator.SetFloat(Globals.AnimatorHashes.VehicleAnimator.Parameters.ShootingSpeed, 1.0f / ((WeaponData)crosshairModule.weaponData).fireRate);
                    
                    crosshairModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().tracerOriginOffset = new Vector3(npcAnimators[nextIndex].transform.position.x - scriptedVehicles["player"].transform.position.x, 0, 0);

                    progress = 0;
                    // Fades the new shooter from grey to white over about 1/12 s.
                    while (progress < 1)
                    {
                        npcAnimators[nextIndex].GetComponent<SpriteRenderer>().color = Color.Lerp(new Color(0.3f, 0.3f, 0.3f, 1), Color.white, progress);
                        progress += Time.deltaTime * 12;
						
						if(crosshairModule.aimCrosshair.localPosition.y > maxCrossHairHeight)
						{
							crosshairModule.aimCrosshair.localPosition = new Vector3(crosshairModule.aimCrosshair.localPosition.x, maxCrossHairHeight, crosshairModule.aimCrosshair.localPosition.z);
						}

                        yield return null;
                    }

                    // Moving into a slot always breaks the glass of that slot's firing window,
                    // using the same 2-or-7 rule as firing.
                    BreakWindow(nextIndex == 0 ? 2 : 7);

                    crosshairModule.LockFireInput = false;
                    SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
                }

                // waitFireEnd is cleared only after the animator has left both Shoot and
                // ShootLoop, which allows one shot per shooting cycle.
                if (waitFireEnd)
                {
                    if (crosshairModule.parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash != Globals.AnimatorHashes.CarAnimator.States.ShootLoop)
                    {
						if(crosshairModule.parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash != Globals.AnimatorHashes.CarAnimator.States.Shoot)
						{
                        	waitFireEnd = false;
						}
                    }
                }
            }

            yield return null;
        }
    }
    
    /// <summary>
    /// Repeats the fixed type list until the goal is reached. When the scene is under
    /// carEngine.maxEnemyInScene, it spawns one enemy and waits 2.5 s. When the scene is full, that
    /// type is skipped without a spawn and it waits 3 s.
    /// </summary>
    IEnumerator SpawnSequence()
    {
        while (gameObject.activeSelf && !goalReached)
        {
            IEnumerable<CarInput.VehicleType> seqTypes = SpawnSequeceTypes();
            foreach (CarInput.VehicleType type in seqTypes)
            {
                if (finished || goalReached)
                {
                    break;
                }
				
                if (carEngine.EnemiesInScene < carEngine.maxEnemyInScene)
                {
				    float verticalOffset = UnityEngine.Random.Range(-0.2f, 0.2f);
                    SpawnEnemy(type, verticalOffset);
                    yield return new WaitForSeconds(2.5f);
                }
                else
                {
                    yield return new WaitForSeconds(3);
                }
            }
        }
    }

    /// <summary>
    /// Eighteen entries, 8 bikes and 10 cars. With no full scene, one pass takes 18 × 2.5 = 45 s
    /// before starting over.
    /// </summary>
    private IEnumerable<CarInput.VehicleType> SpawnSequeceTypes()
    {
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
    }

	/// <summary>
	/// Boss phase. It waits for the chase enemies to clear, then brings in the enemy tram hidden
	/// behind its opaque front. It fades the front out and runs the duck-and-shoot cycle of the
	/// tram's enemies until they are all down, then fades the front back and sends the tram away.
	/// </summary>
	private IEnumerator BossFight()
	{
		while(carEngine.EnemiesInScene > 0)
		{
			yield return null;
		}

		// Without an enemyTram entry, the method only turns off shooting and returns.
		CarInput tram = scriptedVehicles.ContainsKey("enemyTram") ? scriptedVehicles["enemyTram"] : null;
       
        scriptedVehicles["player"].ShootingModule.enabled = false;

        if(scriptedVehicles["player"].transform.Find("2PInterface") != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>() != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule != null)
        {
            scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule.enabled = false;
        }

		if(tram != null)
		{
			tram.gameObject.SetActive(true);
			tram.enabled = true;
			tram.currentMode = CarInput.ControllerMode.Scripted;
			
			// The tram ignores the ImmissionBumper, and its body collider stays disabled for the
			// whole fight, so damage is dealt only through the window enemies.
			Physics2D.IgnoreCollision(tram.GetComponent<Collider2D>(),carEngine.backgrounds[0].transform.Find("ImmissionBumper").GetComponent<Collider2D>());
			
			tram.GetComponent<Collider2D>().enabled = false;
		
			// Local list of the tram's breakable windows. It hides the windows field inside this
			// method.
			List<BreakableProp> windows = new List<BreakableProp>();
			foreach(Transform t in tram.transform.Find("Windows/BreakableProps/"))
			{
				if(t.GetComponent<BreakableProp>() != null)
				{
					windows.Add(t.GetComponent<BreakableProp>());
				}
			}
			
			// The front sprite is forced opaque while the tram drives in. It fades to transparent
			// once the tram is in place and back to opaque at the end.
			SpriteRenderer frontRenderer = tram.transform.Find("Body/Front").GetComponent<SpriteRenderer>();
			if(frontRenderer != null)
			{
				frontRenderer.color = new Color(1, 1, 1, 1);
			}
			
			// A hidden, input-disabled GameCharacter whose hit points are the sum of all enemy hit
			// points. Each enemy hit removes 1 from it, so the boss bar drains by one per hit.
			GameCharacter dummyHealthCharacter = new GameObject("bossDummyHealth").AddComponent<GameCharacter>();
			int bossHitPoints = 0;

			tramEnemyCharacters = new List<GameCharacter>(); 
			List<float> enemyTimer = new List<float>();
			// Example: a factor of 1.5 without a sidekick gives 6 × 1.5 = 9. The same factor with
			// a sidekick gives 18, clamped to 12. A factor of 0.5 gives 3, raised to 6.
			int hitPointsToUse = Mathf.CeilToInt(Mathf.Clamp(BOSS_HITPOINTS_PER_ENEMY * GameSettings.GetDifficultyFactor() * (FindSidekick() != null ? 2 : 1), BOSS_HITPOINTS_PER_ENEMY, BOSS_HITPOINTS_PER_ENEMY * 2));
			
			foreach(Transform t in tram.transform.Find("Windows/Enemies"))
			{
				GameCharacter chara = t.GetComponent<GameCharacter>();
				if(chara != null)
				{
					chara.LoadData(new CharacterData(){
						hitPoints = hitPointsToUse,
						DuckingColliderBound = new Rect(-100, 0, 1, 1)
					});
					
					chara.CharacterInput.ColliderBounds_Normal = new Rect(0, 0, 0.22f, 0.6f);
					
					
					// Each enemy starts ducked, with 10 ammo, weapon layer 2 weighted in and in
					// GunReady, looking straight up.
					chara.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.KeepAnimatorAlive, true);
					chara.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
					
					chara.CharacterInput.Animator.SetInteger(Globals.AnimatorHashes.CharacterAnimator.Parameters.AmmoCount, 10);
					chara.CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.ShootingSpeedMultiplier, 1);
					
					chara.CharacterInput.Animator.SetLayerWeight(1, 0);
					chara.CharacterInput.Animator.SetLayerWeight(2, 1);
					chara.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.GunReady);
					
					chara.CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, 0);
					chara.CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 1);
					
					bossHitPoints += hitPointsToUse;
					
					// On every hit, this handler drains the boss bar, sets the enemy's timer to -2
					// so it ducks again, and gives the player tram 0.5 s of invulnerability. The
					// timer is looked up by Convert.ToInt32(chara.name), so each enemy child must
					// be named with its index among the enemies that have a GameCharacter.
					chara.Health.OnHit += delegate(float remainingPercent, float fx) {
						dummyHealthCharacter.HitHealth(1, Vector2.zero, Vector2.zero, true);
                        enemyTimer[System.Convert.ToInt32(chara.name)] = -2.0f;
						scriptedVehicles["player"].Health.TempInvulnerabilityWindow(0.5f);
						
						if(fx > 0)
							AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, chara.transform.position);
						else
							AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_DEATH, chara.transform.position);
					};
					
					tramEnemyCharacters.Add(chara);
					
					// Each enemy first stays ducked for 1 to 1.5 s.
					enemyTimer.Add(-UnityEngine.Random.Range(1f, 1.5f));
				}
			}
			
			dummyHealthCharacter.CharacterInput.enabled = false;
			dummyHealthCharacter.CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
			
			dummyHealthCharacter.gameObject.SetActive(false);
			
			dummyHealthCharacter.LoadData(new CharacterData(){hitPoints = bossHitPoints});
			
			SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar(string.Empty, dummyHealthCharacter);
			
			float originalSwiftness = tram.movementSwiftness;
			// The tram enters at double swiftness until its x reaches 0, then returns to its
			// normal swiftness.
			tram.movementSwiftness *= 2;
			
			// get in
			while(tram.transform.position.x < 0)
			{
				tram.currentAxis = Vector2.right;
				yield return null;
			}
			
			// become visible
			if(frontRenderer != null)
			{
				while(frontRenderer.color.a > 0)
				{
					// Alpha falls by 1 per second, so the fade takes about one second.
					frontRenderer.color = new Color(1, 1, 1, frontRenderer.color.a - Time.deltaTime);
					yield return null;
				}
			}
			
			tram.movementSwiftness = originalSwiftness;
			
			// start boss fight
			maxCrossHairHeight = -0.7f;

			scriptedVehicles["player"].ShootingModule.enabled = true;
			// Both shooters return for the fight with a circular aim base distance of 2.4.
			scriptedVehicles["player"].ShootingModule.circularAimModeBaseDistance = 2.4f;

            if (scriptedVehicles["player"].transform.Find("2PInterface") != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>() != null
            && scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule != null)
            {
                scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule.enabled = true;
                scriptedVehicles["player"].transform.Find("2PInterface").GetComponent<CarInput>().ShootingModule.circularAimModeBaseDistance = 2.4f;
            }
		
			bool someoneAlive = true;
			// The fight ends when the boss bar is empty or no enemy has hit points left.
			while(tram != null && dummyHealthCharacter.Health.HitPoints > 0 && someoneAlive)
			{
				// The tram follows the player's x with a 1-unit dead zone. It does not move
				// further left once it is within 3 units of the street's left edge. Example: a
				// street 20 wide puts that limit at x = -10 + 3 = -7.
				float delta = scriptedVehicles["player"].transform.position.x - tram.transform.position.x;
				
				if (Mathf.Abs(delta) > 1f)
				{
					if (delta > 0 || tram.transform.position.x > ((carEngine.street.localScale.x / 2) * -1 + 3))
                    {
                        tram.currentAxis = Vector2.right * Mathf.Sign(delta);
                    }
                    else
                    {
                        tram.currentAxis = Vector2.zero;
                    }
				}
				else
				{
					tram.currentAxis = Vector2.zero;
				}
				
				// Living enemies alternate between ducking and shooting. While ducked, the timer
				// counts up from a negative value, and at 0 the enemy stands with a timer of 2..4.
				// While standing, it reloads 10 ammo and ducks again once the timer is 0 or less
				// or its ammo is gone, but only while in GunReady.
				someoneAlive = false;
				for(int i = 0; i < tramEnemyCharacters.Count; i++)
				{
					if(tramEnemyCharacters[i].Health.HitPoints > 0)
					{
						someoneAlive = true;

						// LookingAxis_X = clamp(playerX - enemyX - 0.5, -0.5, 0.5). A player 2
						// units to the right gives 0.5, and a player directly below gives -0.5.
						tramEnemyCharacters[i].CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, Mathf.Clamp(scriptedVehicles["player"].transform.position.x - tramEnemyCharacters[i].transform.position.x - 0.5f, -0.5f, 0.5f));
						tramEnemyCharacters[i].CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 1);
					
						if(tramEnemyCharacters[i].CharacterInput.Animator.GetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed))
						{
							enemyTimer[i] += Time.deltaTime;
							if(enemyTimer[i] >= 0)
							{
                                tramEnemyCharacters[i].CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
								enemyTimer[i] = UnityEngine.Random.Range(2f, 4f);
							}
							continue;
						}
						else
						{
							if(enemyTimer[i] <= 0 
                                || tramEnemyCharacters[i].CharacterInput.Animator.GetInteger(Globals.AnimatorHashes.CharacterAnimator.Parameters.AmmoCount) <= 0)
							{
								if(tramEnemyCharacters[i].CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash 
									== Globals.AnimatorHashes.CharacterAnimator.States.GunReady)
								{
									tramEnemyCharacters[i].CharacterInput.Animator.SetInteger(Globals.AnimatorHashes.CharacterAnimator.Parameters.AmmoCount, 10);
                                
									tramEnemyCharacters[i].CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
									enemyTimer[i] = -UnityEngine.Random.Range(1.25f, 2.75f);
									continue;
								}
							}
						
							if(tramEnemyCharacters[i].CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash 
									== Globals.AnimatorHashes.CharacterAnimator.States.GunReady)
							{
								// Every GunReady frame of a standing enemy fires a pistol shot.
								// The shot hits the player tram unless it is inside an
								// invulnerability window, and kills it when Health.Hit returns 0
								// or less.
								tramEnemyCharacters[i].CharacterInput.Animator.SetTrigger(Globals.AnimatorHashes.CharacterAnimator.Parameters.Shoot);

								AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_PISTOL, tramEnemyCharacters[i].transform.position);
                                    
								if(scriptedVehicles["player"].Health.InsideInvulnerabilityWindow(Time.timeSinceLevelLoad) == false)
								{
									float fx = scriptedVehicles["player"].Health.Hit(scriptedVehicles["player"].bulletDamage, Time.timeSinceLevelLoad);
									if(fx <= 0)
									{
										scriptedVehicles["player"].Kill(false, true, 3);
									}
                                    
									AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_HIT, scriptedVehicles["player"].transform.position);
								}
								
								// other enemies might hit windows too
								foreach(BreakableProp bp in windows)
								{
									if(bp != null && bp.gameObject.activeSelf)
									{
										// A window breaks when it lies in the shot's direction.
										// For a full right aim (≥ 0.5) propPos must be between
										// 0.15 and 0.5, for a full left aim it must be in the
										// mirrored range, and otherwise |propPos| must be under
										// 0.15.
										float shootPos = tramEnemyCharacters[i].CharacterInput.Animator.GetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X);
										float propPos = (-1) * bp.transform.position.x - tramEnemyCharacters[i].transform.position.x;
										
										if((shootPos >= 0.5f && propPos > 0.15f && propPos < 0.5f)
											|| (shootPos <= -0.5f && propPos < -0.15f && propPos > -0.5f) 
											|| (Mathf.Abs(shootPos) < 0.5f && Mathf.Abs(propPos) < 0.15f))
										{
											bp.Hit(Vector2.zero);
										}
									}
								}
							}    
						}
					}
				}
				
				yield return null;
			}
			
			// become opaque
			if(frontRenderer != null)
			{
				while(frontRenderer.color.a < 1)
				{
					frontRenderer.color = new Color(1, 1, 1, frontRenderer.color.a + Time.deltaTime);
					yield return null;
				}
			}

			// escape
			tram.currentAxis = Vector2.left;
			tram.engineSpeed = (int)(tram.engineSpeed * 0.75f);
		}
	}

    /// <summary>
    /// Leaving the map drops the boss checkpoint, so the next entry starts with the chase.
    /// </summary>
    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        bossCheckpoint = false;
    }

	/// <summary>
	/// Hides the glass (child 0) of the given window, with a glass sound and six glass particles
	/// spread just below its centre, each pushed slightly left. An already broken window is left
	/// alone.
	/// </summary>
	private void BreakWindow(int windowIndex)
    {
        if (windows[windowIndex].transform.GetChild(0).gameObject.activeSelf)
        {
            windows[windowIndex].transform.GetChild(0).gameObject.SetActive(false);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK, windows[windowIndex].transform.position);
            PooledObject[] par = SpriteFX.SpawnEffects(SpriteFX.FXType.HitEffect_GlassParticles,
                windows[windowIndex],
                new Vector3[] {  windows[windowIndex].transform.position + new Vector3(0, -0.4f, 0),
                                 windows[windowIndex].transform.position + new Vector3(0, -0.6f, 0),
                                 windows[windowIndex].transform.position + new Vector3(-0.15f, -0.25f, 0),
                                 windows[windowIndex].transform.position + new Vector3(0.15f, -0.25f, 0),
                                 windows[windowIndex].transform.position + new Vector3(-0.2f, -0.35f, 0),
                                 windows[windowIndex].transform.position + new Vector3(0.1f, -0.15f, 0)},
                                 0.5f);

            foreach(PooledObject p in par)
            {
                p.GetComponent<Rigidbody2D>().AddForce(Vector2.left * 0.02f);
            }
        }

    }


    private void OnPlayerHit(float remaining, Vector2 pos)
    {
        // 3 sprites for tram destruction: [(1-0.75|0.75-0.5)|(0.5-0.25)|(0.25-0)]
        int destructionLevel = Mathf.FloorToInt((1 - remaining) / 0.25f);
        
        if (destructionLevel > currentDamageLevel)
        {
            currentDamageLevel = destructionLevel;
            scriptedVehicles["player"].transform.Find("Body/Front").GetComponent<SpriteRenderer>().sprite = tramIntegritySprites[Mathf.Clamp(currentDamageLevel, 0, tramIntegritySprites.Length - 1)];


            // Random.Range(0, 100) returns 0..99, so 97 in 100 damage steps also break a random
            // window.
            if (UnityEngine.Random.Range(0, 100) > 2)
            {
                BreakWindow(UnityEngine.Random.Range(0, windows.Count));
            }
        }
    }

    /// <summary>
    /// Shows a localized line in a bubble above the speaking shooter's firing window. It shows only
    /// when no other quote is on screen and the main shooting module is enabled. The slot is found
    /// with the same rule NPCRoutine uses.
    /// </summary>
    private void SayNPCQuote(int npcIndex, string quoteID)
    {
        GameObject owner = npcIndex == 0 ? scriptedVehicles["player"].transform.Find("Windows/0").gameObject : scriptedVehicles["player"].transform.Find("Windows/5").gameObject;

        if (SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetActiveInstances() == 0 && scriptedVehicles["player"].ShootingModule.enabled)
        {
            string sidekickSuffix = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK);

            int currentSideKickIndex = -1;
            for (int i = 0; i < npcAnimators.Count; i++)
            {
                if (!string.IsNullOrEmpty(sidekickSuffix))
                {
                    // animator->windows structure: [p2p3p4]_[p1]
                    if (npcAnimators[i].gameObject.activeSelf)
                    {
                        if ((npcIndex == 0 && i <= 2) || (npcIndex == 1 && i > 2))
                        {
                            currentSideKickIndex = i;
                        }
                        
                    }
                }
                else
                {
                    if (npcAnimators[i].gameObject.activeSelf)
                    {
                        currentSideKickIndex = i;
                    }

                }
            }

            // Slot 0 speaks from window 2. Any other slot, including -1 when none is active,
            // speaks from window 7.
            SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(windows[currentSideKickIndex == 0 ? 2 : 7], Vector2.up * 0.6f, Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + quoteID), 3.0f, null);
        }
    }

	/// <summary>
	/// Creates one enemy of the given type from a random prefab in enemies and returns it. It
	/// returns null when no prefab has that type or instantiation fails.
	/// </summary>
	private CarInput SpawnEnemy(CarInput.VehicleType type, float verticalOffset)
	{
		CarInput instantiatedCar = null; 
		bool primaryFound = true;
		while(primaryFound && instantiatedCar == null)
		{
			// A random index is drawn on each pass, and a spawn happens only if that prefab has
			// the wanted type. Example: with enemies [Bike, Car, Car] and type Car, r = 0 spawns
			// nothing and the loop draws again. The loop ends at once if no prefab matches.
			int r = UnityEngine.Random.Range(0, enemies.Length);
			primaryFound = false;
			for(int i = 0; i < enemies.Length; i++)
			{
				if(enemies[i].vehicleClass == type)
				{
					primaryFound = true;
					if(i == r)
					{
						// Spawns 1.5 units beyond the street's left edge, inside the cars layer.
						instantiatedCar = GameObject.Instantiate(enemies[i], new Vector3((-1) * carEngine.street.localScale.x * 0.5f - 1.5f, ENEMY_SPAWN_HEIGHT + verticalOffset, 0), Quaternion.identity, carEngine.carsLayer.transform) as CarInput;
						if(instantiatedCar == null)
						{
							primaryFound = false;
							break;
						}
					}
				}
			}
			
			if(instantiatedCar != null)
			{
				if(instantiatedCar.weaponData != null)
				{
					// The fire offset magnitude is 1, 1.5, 2, 2.5 or 3. Random.Range(-1, 1) yields
					// -1 or 0, and Mathf.Sign gives -1 or 1, so the offset lands on either side.
					instantiatedCar.fireOffset = (1 + 0.5f * UnityEngine.Random.Range(0, 5)) * Mathf.Sign(UnityEngine.Random.Range(-1, 1));
					instantiatedCar.fireTolerance = 1;
				}

                if (instantiatedCar.vehicleClass == CarInput.VehicleType.Bike)
                {
                    instantiatedCar.Health.InvulnerabilityWindow = 0.1f;
                    instantiatedCar.bulletDamage = 0.2f;
                }

                // Limits the new enemy's movement to a band starting at its spawn height.
                instantiatedCar.allowedMovementArea = new Rect(0, instantiatedCar.transform.position.y, 1, 0.55f);
			}
		}
		
		return instantiatedCar;
	}

    /// <summary>
    /// Prepares a boss retry by deactivating every non-scripted car in the cars layer and
    /// destroying street obstacle spawners, so nothing from the chase stays in the way.
    /// </summary>
    private void CheckpointSetup()
    {
        foreach (Transform t in carEngine.carsLayer)
        {
			if(t.GetComponent<CarInput>() != null && t.GetComponent<CarInput>().currentMode != CarInput.ControllerMode.Scripted)
			{
				t.gameObject.SetActive(false);
			}
			
			if(t.GetComponent<StreetObstacleSpawner>() != null)
			{
				Destroy(t.gameObject);
			}
        }
    }
}
