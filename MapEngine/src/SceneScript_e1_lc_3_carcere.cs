/*
 * Scripts a prison-yard scene as one coroutine chain. After scene setup, the player walks to the
 * yard center; this is skipped when resuming from a checkpoint. The door is then swapped for a
 * closed one and a checkpoint saved, a timed knife fight runs, and if the player survives a
 * closing dialogue fades into the next level. KnifeFight spawns inmates from six spawners, starts
 * an AISupport coroutine for each and drops a knife pickup after 15 seconds. Picking it up sets
 * pickedKnife and starts KnifeCircle, which builds circlePosition; each running AISupport then
 * leaves its chase loop and claims one circle point. The shared knifeFightRunning flag, set and
 * cleared only in KnifeFight, tells the per-inmate loops and the taunts when to stop.
 */
using System.Collections;
using System.Collections.Generic;
using I2.Loc;

using UnityEngine;
using SessionManagement;
using Globals;

public class SceneScript_e1_lc_3_carcere : SceneScript 
{
//***************************************************************************
//***************************************************************************

	private const float					KNIFE_FIGHT_DURATION					= 60f;

	/// <summary>
	/// Upper bound in seconds for the phase after the knife is picked up, counted after a further
	/// KNIFE_FIGHT_SPAWN_DELAY wait.
	/// </summary>
	private const float					KNIFE_CIRCLE_DURATION					= 40f;

	/// <summary>
	/// Base spawn interval, divided by the difficulty factor; also reused as the post-pickup wait
	/// and as the delay before KnifeCircle's first quote.
	/// </summary>
	private const float					KNIFE_FIGHT_SPAWN_DELAY					= 2f;

	/// <summary>
	/// Radius of the ring of circle points around the player; a quarter of it (0.5) is both the
	/// player's movement leash and the encircling inmates' striking range.
	/// </summary>
	private const float					KNIFE_CIRCLE_DISTANCE					= 2f;

	/// <summary>
	/// Used twice: as a cap of 15 total spawns and as the 15-second mark that ends the first spawn
	/// tier and drops the knife.
	/// </summary>
	private const float					KNIFE_FIGHT_MAXSPAWNS					= 15f;

	public MapObject					closedDoor;

	public UI_LevelSelector.LevelLoaderDescription	nextLevelDescriptor;

	public PickablePowerup_Weapon		knifePowerup;

	/// <summary>
	/// Filled in InitialSetup in the order of the six spawner names given there; KnifeFight walks
	/// it round-robin.
	/// </summary>
	private CharacterSpawner[] 			enemySpawners;

	/// <summary>
	/// Set true when the fight loop starts and false when the fight ends; AISupport, KnifeCircle's
	/// taunts and the encircling loop all poll it.
	/// </summary>
	private bool						knifeFightRunning						= false;

	/// <summary>
	/// Number of inmates currently in an AISupport charge; new charges start only while it is below
	/// 4, across all inmates.
	/// </summary>
	private int							runningEnemiesCount						= 0;

	/// <summary>
	/// Total spawns so far; never reset, so at most 15 inmates come out in the fight.
	/// </summary>
	private int							spawnCount								= 0;

	/// <summary>
	/// Inmates already claimed by a guard; GuardIntercept skips them when choosing, so two guards
	/// don't chase the same one. Entries are never removed.
	/// </summary>
	private List<GameCharacter>			InterceptedInmates						= new List<GameCharacter>();

	private	bool						pickedKnife								= false;

	/// <summary>
	/// Yard center in world units; the approach walk ends here, the knife drops 0.25 below it, and
	/// AISupport splits the yard into quadrants around it.
	/// </summary>
	private Vector2						YARD_CENTER								=	new Vector2 (0,	-1.7f);

	/// <summary>
	/// Stays null until KnifeCircle runs; keys are ring points, and a value turns true once an
	/// inmate has claimed that point.
	/// </summary>
	private Dictionary<Vector2, bool>	circlePosition							= null;

//***************************************************************************
//***************************************************************************

	private IEnumerator					Start ()
	{
		// Must finish before anything below touches playerCharacter or mapEngine.
		yield return Initialize (Globals.SceneType.FootScene);

		// The approach walk and its dialogue play only on a fresh start; a checkpoint restart goes
		// straight to the door.
		if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
		{
			yield return WaitCenterApproach ();
		}
		yield return DoorClose ();
		yield return KnifeFight ();
		// FadeOut runs only for a living player; for a dead one the chain ends here.
		if(playerCharacter.Health.HitPoints > 0)
			yield return FadeOut ();
	}

//***************************************************************************
//***************************************************************************

	private void				SpawnKnife (Vector3 position)
	{
		// Clears the player's weapon and lifts the gun lock set in InitialSetup, so the picked-up
		// knife can be drawn.
		playerCharacter.CharacterInput.ChangeWeapon (null);
		playerCharacter.CharacterInput.LockGunDraw = false;
		AbortPlayerGunLock ();

		var newPowerup = Instantiate<PickablePowerup_Weapon> (knifePowerup, position, Quaternion.identity, mapEngine.objectsRoot.transform);
		// The third argument tells whether the powerup was actually picked; only then does the
		// encircle phase begin.
		newPowerup.OnTrigger += (a, b, picked)		=>	{
															if(picked)
															{
																pickedKnife				=		true;
																// Started on this scene script, so it keeps running
																// for the rest of the scene; KnifeFight sees
																// pickedKnife on its next loop check and switches to
																// its timed ending.
																StartCoroutine (KnifeCircle ());
															}
														};
	}

//***************************************************************************
//***************************************************************************

	protected override void		OnMapLeave ()
	{
		base.OnMapLeave ();
		// Sets a night value of 0.7 on leaving, unlike the 0.4 used inside this scene.
		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat ("_NightFactor", 0.7f);

	}

//***************************************************************************
//***************************************************************************

	protected override IEnumerator		InitialSetup ()
	{
		// Gun locked and walking forced until KnifeFight releases walking and SpawnKnife releases
		// the gun.
		ForcePlayerGunLock ();
		playerCharacter.CharacterInput.ForceWalk						= true;

		FindObjectsByName ("door", "enemySpawner_L1", "enemySpawner_L2", "enemySpawner_B1", "enemySpawner_B2", "enemySpawner_R1", "enemySpawner_R2", "guardSpawner1", "guardSpawner2");

		// ENEMIES SPAWN POINTS
		var spawnerObjs										= FindObjectsByName ("enemySpawner_L1", "enemySpawner_L2", "enemySpawner_B1", "enemySpawner_B2", "enemySpawner_R1", "enemySpawner_R2");
		// Indexes follow the order of the names passed to FindObjectsByName.
		enemySpawners										= new CharacterSpawner[spawnerObjs.Length];
		for(int i=0; i < spawnerObjs.Length; i++)
		{
			enemySpawners[i]								= spawnerObjs[i].GetComponent<CharacterSpawner>();
			// gunAlreadyDrawn makes every spawned inmate start with its weapon out.
			HandleOutOfBoundsCharacterSpawner (enemySpawners[i], 1f);
			enemySpawners[i].gunAlreadyDrawn				= true;
		}

		// REMOVE PLAYER WEAPON
		var playerOverrideData								= Instantiate<CharacterData>(playerCharacter.CharacterData);
		// Instantiate cloned the data object, so nulling weaponData here leaves the original
		// unchanged; LoadData then applies the weaponless copy.
		playerOverrideData.weaponData						= null;
		playerCharacter.LoadData(playerOverrideData);

		GameUI.instance.RelinkHitmask();

		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat ("_NightFactor",			0.4f);

		yield return null;
	}

//***************************************************************************
//***************************************************************************

	private IEnumerator WaitCenterApproach()
	{
		// Nothing happens until the player has moved at least one unit (squared distance 1) from
		// where they stood.
		Vector2 startPosition							=	playerCharacter.CharacterInput.FootPosition;

		while(((Vector2)playerCharacter.CharacterInput.FootPosition-startPosition).sqrMagnitude < 1f)
			yield return null;

		playerCharacter.CharacterInput.SwitchToScriptedMode ();

		var waitConvo									=	true;
		// The callback clears waitConvo when the dialogue closes; the loop below polls it.
		motionComic.rpgConvoRoot.Show ( new MotionComicRPGConvo.RPGCOnvoData[]{	new MotionComicRPGConvo.RPGCOnvoData(){	left								= true,	portraitID	= "piero_jail",			localizedTextID = "sceneScript_e1_lc_3_carcere-04"		}}, 
								()	=>	{	waitConvo	= false;									},	false, 		false);
		while (waitConvo)
			yield return null;

		// Control returns until the player comes within 3 units of YARD_CENTER (squared distance
		// 9); then the walk to the exact center is scripted.
		playerCharacter.CharacterInput.RestoreFromScriptedMode();

		while(((Vector2)playerCharacter.CharacterInput.FootPosition - YARD_CENTER).sqrMagnitude > 9f)
			yield return null;

		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		bool waitWalk									= true;
		bool waitCamera									= true;
		// Walk and camera move run at once; both callbacks must fire before returning, and the
		// player stays in scripted mode for DoorClose.
		GoTo (playerCharacter, YARD_CENTER, true, 3f, ()							=>		waitWalk = false);
		MoveCamera (YARD_CENTER, 1f, ()												=>		waitCamera = false, 3f, false);

		while (waitCamera || waitWalk)
			yield return null;



	}

//***************************************************************************
//***************************************************************************

	private IEnumerator DoorClose()
	{
		//----------SPAWN VIGILANTE-----
		GameCharacter policeman 						= SpawnSingleCharacter( "policemanSpawner", "policeman", Globals.TagDictionary.UNTAGGED);
		// If the policeman does not spawn, the door is left as it is, but the checkpoint is still
		// saved.
		if(policeman != null)
		{
			policeman.CharacterInput.SwitchToScriptedMode ();
			// 3π/2 radians, i.e. 270 degrees.
			policeman.CharacterInput.SetLookingDirection (Mathf.PI/2f*3f, false);

			if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
			{
				//CAMERA TOWARDS POLICEMAN
				bool								waitCamera						= true;
				MoveCamera (policeman.transform.position, 1f, ()					=>		{waitCamera = false;}, 3f, false);
				while(waitCamera)
					yield return null;

				//CLOSE DOOR
				scriptedObjects ["door"].SetActive (false);
				// The open door is hidden and a closedDoor prefab copy is placed at its position
				// under the map's object root.
				Instantiate<MapObject> (closedDoor, 	scriptedObjects ["door"].transform.position+new Vector3(0,0,0), Quaternion.identity, mapEngine.objectsRoot.transform);

				//FADE IN
				float								progress = 	0f;
				// progress grows by frame time, so the tint takes about one second, going from
				// white to half grey; at progress 0.5 each channel is 0.75.
				while(progress < 1f)
				{
					policeman.CharacterInput.SetOvelayColor (new Color(1-(progress*0.5f),	1-(progress*0.5f),	1-(progress*0.5f), 1.0f), false);
					progress						+= Time.deltaTime;
					yield return null;
				}
			}
			else
			{
				// Checkpoint path: the same door swap and the final grey tint at once, with no
				// camera move or fade.
				scriptedObjects ["door"].SetActive (false);
				Instantiate<MapObject> (closedDoor, 	scriptedObjects ["door"].transform.position+new Vector3(0,0,0), Quaternion.identity, mapEngine.objectsRoot.transform);
				policeman.CharacterInput.SetOvelayColor (new Color(0.5f,	0.5f,	0.5f, 1f), false);
			}
								
		}
		// Saved on every run, so a later restart takes the checkpoint branches in Start and in
		// this method.
		FootSceneInitializer.SaveCheckpoint (playerCharacter.transform.position, 1);
	}

	/// <summary>
	/// Runs the timed fight; if the knife was picked, it keeps knifeFightRunning true until the
	/// player's NoWeapon layer weight drops to zero, KNIFE_CIRCLE_DURATION passes or the player
	/// dies.
	/// </summary>
	private IEnumerator KnifeFight()
	{
		MusicPlayer.instance.ChangeMusicPart (4);

		playerCharacter.CharacterInput.RestoreFromScriptedMode ();
		EnableCameraCursorTarget ();
		playerCharacter.CharacterInput.ForceWalk				= false;

		float										elapsed										= 0f;
		float										spawnDelay									= 0f;
		// For example, a difficulty factor of 2 gives one spawn pass per second, and a factor of
		// 0.5 gives one every 4 seconds.
		float										spawnInterval								= KNIFE_FIGHT_SPAWN_DELAY/GameSettings.GetDifficultyFactor();
		int											spawnIndex									= 0;
		knifeFightRunning										= true;
		bool										knifeSpawned								= false;
		while(elapsed < KNIFE_FIGHT_DURATION && playerCharacter.Health.HitPoints > 0 && !pickedKnife)
		{
			// A spawn pass starts when the interval has passed, or early when the spawner at the
			// current index has nobody alive.
			if(spawnDelay >= spawnInterval || !enemySpawners[spawnIndex].SomeoneStillAlive)
			{
				
				//---SPAWN VARIATION
				bool								spawned									= false;
				// Scans forward from spawnIndex until one spawner qualifies or the array ends; the
				// index always moves past each spawner checked, giving round-robin order.
				while(spawnIndex < enemySpawners.Length && !spawned)
				{
					// Per-spawner cap by time: before 15 s only an empty spawner spawns, from 15
					// to 30 s one with fewer than 2 alive, from 30 to 45 s fewer than 3, and from
					// 45 s fewer than 4. Spawning stops after 15 total.
					if(((elapsed < KNIFE_FIGHT_MAXSPAWNS && !enemySpawners[spawnIndex].SomeoneStillAlive) || (elapsed >= KNIFE_FIGHT_MAXSPAWNS && elapsed < 30f && enemySpawners[spawnIndex].AliveCount < 2) || (elapsed >= 30f && elapsed < 45f && enemySpawners[spawnIndex].AliveCount < 3) || (elapsed >= 45f && enemySpawners[spawnIndex].AliveCount < 4)) && spawnCount < KNIFE_FIGHT_MAXSPAWNS)
					{
						//SPAWN!
						GameCharacter					currentEnemy							=	enemySpawners[spawnIndex].SpawnSingle();
						// The new inmate's awareness of the player is set to full at once.
						currentEnemy.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()]	= 1f;
						currentEnemy.CharacterInput.Blind		= true;
						// Each dead inmate clears its own body through its own input component.
						currentEnemy.OnDeath	+=	(checkCharacter2)												=>	{checkCharacter2.CharacterInput.StartCoroutine (checkCharacter2.CharacterInput.ClearBody(false));};
						StartCoroutine (AISupport(currentEnemy));
						spawned								= true;
						spawnCount++;
					}
					spawnIndex				+= 1;
				}
				// Subtracting keeps the leftover time, so the schedule does not drift; an early
				// pass triggered by an empty spawner leaves spawnDelay alone.
				if(spawnDelay >= spawnInterval)
					spawnDelay				-= spawnInterval;
				// Wraps after the pass, so the early-spawn check at the top of the loop always
				// reads a valid index.
				if(spawnIndex >= enemySpawners.Length)
					spawnIndex			= 0;
			}

			// Drops the knife once, at (0, -1.95), on the first frame at or after 15 s.
			if(!knifeSpawned && elapsed >= KNIFE_FIGHT_MAXSPAWNS)
			{
				SpawnKnife (YARD_CENTER + Vector2.down*0.25f);
				knifeSpawned							= true;
			}
			

			spawnDelay									+=		Time.deltaTime;
			elapsed										+=		Time.deltaTime;

			yield return null;
		}
		// Without the knife the fight just ends here, after a time-out or death, and control
		// returns to Start.
		if(!pickedKnife)
			knifeFightRunning							= false;
		else
		{
			elapsed										= 0f;
			// Waits 2 s, then holds the phase open while the player's NoWeapon layer still has
			// weight, for at most 40 s, or until death.
			yield return new WaitForSeconds(KNIFE_FIGHT_SPAWN_DELAY);
			while(playerCharacter.CharacterInput.Animator.GetLayerWeight(Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon) > 0f && elapsed < KNIFE_CIRCLE_DURATION && playerCharacter.Health.HitPoints > 0)
			{
				elapsed								+= Time.deltaTime;
				yield return null;
			}
			knifeFightRunning							= false;
		}


	}

//***************************************************************************
//***************************************************************************

	private IEnumerator	KnifeCircle()
	{

		// Pins the player: rolling is cancelled, walking forced, and the loop below keeps them
		// near where they picked up the knife.
		playerCharacter.CharacterInput.AbortRoll ();
		playerCharacter.CharacterInput.ForceWalk				= true;
		circlePosition								= new Dictionary<Vector2, bool>();
		// One ring point for each enemy-tagged object present at this moment.
		var											enemyCount								= GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY).Length;
		for(int i=0; i<enemyCount; i++)
		{
			// Point i sits at i/n of a full turn on a circle of radius 2 around the player; with 4
			// enemies the offsets are (2,0), (0,2), (-2,0) and (0,-2).
			circlePosition.Add( new Vector2(	playerObject.transform.position.x+Mathf.Cos((((float)(i))/enemyCount)*2f*Mathf.PI)*KNIFE_CIRCLE_DISTANCE,							playerObject.transform.position.y+Mathf.Sin((((float)(i))/enemyCount)*2f*Mathf.PI)*KNIFE_CIRCLE_DISTANCE					)	,	false );
		}
		// Fixed anchor for the leash below.
		Vector2										centerPos								= playerCharacter.transform.position;
		float										elapsed									= 0f;
		float										quoteTimer								= 0f;
		bool										quotesaid								= false;
		// Runs as long as the player lives, including after the fight ends.
		while(playerCharacter.Health.HitPoints > 0)
		{
			// The first frame skips both branches; the opening quote comes once elapsed reaches 2
			// s.
			if(elapsed >= KNIFE_FIGHT_SPAWN_DELAY && !quotesaid)
			{
				playerCharacter.CharacterInput.SayQuote( ScriptLocalization.Get (Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_3_carcere-05"), 3f);
				quotesaid 		= true;
			}
			else
			{
				if(quotesaid && knifeFightRunning)
				{
					quoteTimer		+= Time.deltaTime;
					// A fresh random threshold is drawn each frame, so taunts come roughly every 6
					// to 7.2 s while knifeFightRunning holds.
					if(quoteTimer >= 6f + UnityEngine.Random.Range(0f, 1.2f))
					{
						string[]		insultSpits		= new string[]{ "sceneScript_e1_l4_1_metro-07", "sceneScript_e1_l4_1_metro-08", "sceneScript_e1_l4_c0_metro-01" };
						quoteTimer		= 0f;
						var				chosenSpit		= StaticRandom.RandomNewNumber(0, insultSpits.Length);
						playerCharacter.CharacterInput.SayQuote( ScriptLocalization.Get (Localization.LocCategories.DIALOGUES + insultSpits[chosenSpit]), 3f);
					}
				}
			}

			elapsed											+= Time.deltaTime;

			Vector2											v						= (Vector2)(playerCharacter.transform.position) - centerPos;
			// Leash: the player can't get more than 0.5 units from the anchor; anything farther is
			// pulled back onto that radius.
			if(v.magnitude > KNIFE_CIRCLE_DISTANCE/4f)
				playerCharacter.transform.position			= centerPos + v.normalized*KNIFE_CIRCLE_DISTANCE/4f;
			// Keeps the crosshair within one unit of its parent.
			if(playerCharacter.CharacterInput.aimCrosshair.localPosition.magnitude > 1f)
				playerCharacter.CharacterInput.aimCrosshair.transform.localPosition	= playerCharacter.CharacterInput.aimCrosshair.transform.localPosition.normalized*1f;
			yield return null;
		}
	}

//***************************************************************************
//***************************************************************************

	private IEnumerator FadeOut()
	{
		// Ends the scene: the player can't be hurt, and every enemy-tagged character is put under
		// script control.
		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		playerCharacter.Health.Invulnerable					=	true;
		motionComic.rpgConvoRoot.Show ( new MotionComicRPGConvo.RPGCOnvoData[]{	new MotionComicRPGConvo.RPGCOnvoData(){	left								= false,	portraitID	= "policeman01",			localizedTextID = "sceneScript_e1_lc_3_carcere-03"		}}, null,	false, 		false, 	4f);

		var enemyObjs										= GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY);
		foreach(var a in	enemyObjs)
		{
			var enemy										= a.GetComponent<GameCharacter>();
			if(enemy != null)
				enemy.CharacterInput.SwitchToScriptedMode ();
		}

		// 5 s for the dialogue, then the black overlay, then 4 s more before nextLevelDescriptor
		// is loaded.
		yield return new WaitForSeconds (5f);

		GameUI.instance.root_Overlay.ShowOverlay (UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
		yield return new WaitForSeconds (4f);
		GameFlow.LoadLevel (nextLevelDescriptor, false);
	}

//***************************************************************************
//***************************************************************************

	private IEnumerator GuardsArrival()
	{
		// Six guards, one per second, alternating between the two guard spawners (even i uses
		// guardSpawner1), each with its own GuardIntercept.
		for(int i=0; i < 6; i++)
		{
			if(i%2 == 0)
				StartCoroutine (GuardIntercept(SpawnSingleCharacter("guardSpawner1", "guard", Globals.TagDictionary.UNTAGGED)));
			else
				StartCoroutine (GuardIntercept(SpawnSingleCharacter("guardSpawner2", "guard", Globals.TagDictionary.UNTAGGED)));

			yield return new WaitForSeconds(1);
		}
	}

//***************************************************************************
//***************************************************************************

	private IEnumerator GuardIntercept(GameCharacter guard)
	{
		// Guards are script-driven and can't be hurt; ignoring the background bounds and their
		// four named edge colliders lets them cross the map edges.
		guard.CharacterInput.SwitchToScriptedMode ();
		guard.Health.Invulnerable				= true;
		guard.CharacterInput.IgnoreCollision (mapEngine.backgroundBounds);
		guard.CharacterInput.IgnoreCollision (mapEngine.backgroundBounds.transform.Find("Bound_T").GetComponent<Collider2D>());
		guard.CharacterInput.IgnoreCollision (mapEngine.backgroundBounds.transform.Find("Bound_B").GetComponent<Collider2D>());
		guard.CharacterInput.IgnoreCollision (mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>());
		guard.CharacterInput.IgnoreCollision (mapEngine.backgroundBounds.transform.Find("Bound_R").GetComponent<Collider2D>());

		GameCharacter							target					=	null;
		// Each pass picks the nearest unclaimed enemy-tagged object and chases it until it dies;
		// with none left, the guard stands still.
		while(guard.Health.HitPoints > 0)
		{
			//---TARGET SEARCH TO CHASE----
			var enemyArr							= GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY);
			float 								minDist					= float.MaxValue;
			target = null;
			foreach(var i in enemyArr)
			{
				// Squared distance is enough for the comparison.
				float 							iDist					= (i.transform.position - guard.transform.position).sqrMagnitude;
				if(iDist < minDist && !InterceptedInmates.Contains(i.GetComponent<GameCharacter>()))
				{
					minDist								= iDist;
					target								= i.GetComponent<GameCharacter>();
				}
			}

			//---TARGET CHASE----
			if(target != null)
			{
				// Claimed before the chase starts, so other guards pass it over.
				InterceptedInmates.Add(target);

				while(target.Health.HitPoints > 0)
				{
					var					guardToTargetVec	= ((Vector2)(target.transform.position 	- guard.transform.position));

					// Moves at half axis toward the target, recomputed every frame.
					guard.CharacterInput.currentAxis		= guardToTargetVec.normalized*0.5f;

					//Target reached
					if(guardToTargetVec.magnitude			< 0.3f)
					{
						// Within 0.3 units: the guard faces 0 or π by which side the target's feet
						// are on, turns its input off and plays Shooting on the NoWeapon layer. At
						// 60% of the animation it deals 1000 damage.
						guard.CharacterInput.SetLookingDirection (target.CharacterInput.FootPosition.x <= guard.CharacterInput.FootPosition.x?	0:	Mathf.PI, false);
						guard.CharacterInput.enabled		= false;
						guard.CharacterInput.Animator.SetLayerWeight (Globals.AnimatorHashes.CharacterAnimator.Layers.Weapon, 0);
						guard.CharacterInput.Animator.SetLayerWeight (Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon, 1);
						guard.CharacterInput.Animator.SetFloat (Globals.AnimatorHashes.CharacterAnimator.Parameters.ShootingSpeedMultiplier, 1f);
						guard.CharacterInput.Animator.Play (Globals.AnimatorHashes.CharacterAnimator.States.Shooting, Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon);
						while(guard.CharacterInput.Animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon).normalizedTime < 0.6f)
							yield return null;
						target.HitHealth (1000, Vector2.zero, Vector2.zero, true, false);
						guard.CharacterInput.Animator.SetLayerWeight (Globals.AnimatorHashes.CharacterAnimator.Layers.Weapon, 1);
						guard.CharacterInput.Animator.SetLayerWeight (Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon, 0);
						// One frame between the layer swap and GunHolstered, and another before
						// input is re-enabled.
						yield return null;
						guard.CharacterInput.Animator.Play (Globals.AnimatorHashes.CharacterAnimator.States.GunHolstered, Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon);
						yield return null;
						guard.CharacterInput.enabled		= true;												
					}

					yield return null;
				}
			}
			else
			{
				guard.CharacterInput.currentAxis					= Vector2.zero;
			}

			yield return null;
		}






	}

//---------------------------------------------------------------------------

	private IEnumerator		AISupport(GameCharacter knifeEnemy)
	{
		// lastPos holds the previous frame's position, to measure how long the inmate has not
		// moved.
		Vector3							lastPos 						= knifeEnemy.transform.position;
		float							stuckTime 						= 0f;
		// Starts at 8, so the first idle quote comes no sooner than about 8 s after spawn.
		float							quoteTime						= 8f;
		// Runs until the inmate dies, the fight ends or the knife is picked; the encircle section
		// below follows.
		while(knifeEnemy.Health.HitPoints > 0 && knifeFightRunning && !pickedKnife)
		{
			// Exact equality: any movement at all resets the timer.
			if(lastPos == knifeEnemy.transform.position)
				stuckTime				+= Time.deltaTime;
			else
				stuckTime				= 0;
			

			// After more than 1 s without moving, a coin flip may start a charge, while fewer than
			// 4 inmates are charging.
			if(stuckTime  > 1f && runningEnemiesCount < 4 && UnityEngine.Random.Range(0f, 1f) >= 0.5)
			{
				knifeEnemy.CharacterInput.SwitchToScriptedMode ();


				var							enemyArr						= GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY);
				var							someoneElseInTheSameQuadrant	=false;
				foreach(var i in enemyArr)
				{
					if(i != knifeEnemy.gameObject)
					{
						// Same quadrant around YARD_CENTER means the x offsets, and the y offsets,
						// of both characters share a sign; a zero offset matches no quadrant.
						if(((knifeEnemy.transform.position.x - YARD_CENTER.x)*(i.transform.position.x - YARD_CENTER.x) > 0))
						{
							if(((knifeEnemy.transform.position.y - YARD_CENTER.y)*(i.transform.position.y - YARD_CENTER.y) > 0))
							{
								// Only a near-idle neighbour (axis under 0.5) counts, so the
								// charge breaks up a standing group.
								if(i.GetComponent<CharacterInput>().currentAxis.magnitude < 0.5f)
								{
									someoneElseInTheSameQuadrant	= true;
									break;
								}
							}
						}
					}
				}
				if(someoneElseInTheSameQuadrant)
				{
					var						enemyToPlayerVec				= ((Vector2)(playerCharacter.CharacterInput.FootPosition - knifeEnemy.CharacterInput.FootPosition));

					float					runningTime						= 0f;
					// Shared counter, decremented after the charge however it ends.
					runningEnemiesCount++;
					// 35% chance of a taunt when a charge starts.
					if(UnityEngine.Random.Range(0f, 1f) > 0.65f) {
						string[] packQuotes = new string[]{ "sceneScript_e1_lc_3_carcere-02", "sceneScript_e1_l1_1_ringhiera-09", "sceneScript_e1_l1_3_ringhiera-09", "sceneScript_e1_l2_4_deposito-01" };
						var selectedQuote = UnityEngine.Random.Range (0, packQuotes.Length);
						knifeEnemy.CharacterInput.SayQuote( ScriptLocalization.Get (Localization.LocCategories.DIALOGUES + packQuotes[selectedQuote]), 2f);
					}
					// The charge lasts until the inmate is within one unit of the player, for at
					// most 3 s, or until the fight ends.
					do
					{
						enemyToPlayerVec				= ((Vector2)(playerCharacter.CharacterInput.FootPosition - knifeEnemy.CharacterInput.FootPosition));

						//Start stalk after	
						if(enemyToPlayerVec.sqrMagnitude	> 2f)
						{
							// Beyond about 1.41 units (squared 2), the inmate heads for where the
							// player is going: their foot position plus their input axis. Closer
							// in, it heads straight at the feet.
							enemyToPlayerVec				= ((Vector2)(playerCharacter.CharacterInput.FootPosition	+	(Vector3)playerCharacter.CharacterInput.currentAxis - knifeEnemy.CharacterInput.FootPosition));
						}
						knifeEnemy.CharacterInput.currentAxis			= enemyToPlayerVec.normalized;

						// Atan2 turns the direction vector into a facing angle in radians.
						knifeEnemy.CharacterInput.SetLookingDirection(Mathf.Atan2(enemyToPlayerVec.y, enemyToPlayerVec.x), false);

						runningTime										+= Time.deltaTime;




						yield return null;
					}	while(enemyToPlayerVec.sqrMagnitude > 1f && runningTime < 3f && knifeFightRunning);

					// If the fight has already ended, the inmate is left in scripted mode.
					if(knifeFightRunning)
						knifeEnemy.CharacterInput.RestoreFromScriptedMode ();
					runningEnemiesCount--;
					// Reset, so a fresh second of idling is needed before the next charge.
					stuckTime										= 0f;
				}
			}
			else if(stuckTime > 0f && quoteTime <= 0f)
			{
				// Idle taunt: only on a frame without movement and at most every 8 s, picking one
				// of two lines with even odds.
				if(UnityEngine.Random.Range(0f, 1f) > 0.5f)
				{
					knifeEnemy.CharacterInput.SayQuote( ScriptLocalization.Get (Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_3_carcere-00"), 2f, false);
				}
				else
				{
					knifeEnemy.CharacterInput.SayQuote( ScriptLocalization.Get (Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_3_carcere-01"), 2f, false);
				}
				quoteTime											= 8f;
			}

			// Updated after the checks, ready for next frame's comparison.
			lastPos												= knifeEnemy.transform.position;
			quoteTime											-= Time.deltaTime;


			yield return null;
		}



		//----ENCIRCLE-------
		if(pickedKnife)
		{
			// Encircle phase for inmates still alive at pickup: they can't be hurt and are driven
			// by script.
			knifeEnemy.Health.Invulnerable						= true;

			knifeEnemy.CharacterInput.SwitchToScriptedMode ();



			//----------Pick circling point--------
			Vector2?										homePosition						= null;
			// circlePosition is built by KnifeCircle, started from the pickup callback; this waits
			// until it exists.
			while(circlePosition == null)
			{
				yield return null;
			}
			float											minDist								= float.MaxValue;
			// Nearest unclaimed point by squared foot distance; it is marked claimed right after,
			// so no other inmate picks it.
			foreach(var a in circlePosition)
			{
				if(!a.Value)
				{
					if(((Vector2)knifeEnemy.CharacterInput.FootPosition-a.Key).sqrMagnitude < minDist)
					{
						minDist											= ((Vector2)knifeEnemy.CharacterInput.FootPosition- a.Key).sqrMagnitude;
						homePosition									= a.Key;
					}
				}
			}
			if(homePosition != null)
				circlePosition[homePosition.Value] = true;

			//----------Move to circling point--------
			knifeEnemy.CharacterInput.EnableFootCollision (false);
			// Foot collision was turned off just above, so the inmate can pass others on its way
			// to the point.
			if(homePosition != null)
			{
				bool wait										= true;
				GoTo (knifeEnemy, (Vector2)homePosition.Value, true, 8f, ()				=>		wait		= false);
				while(wait)
					yield return null;



				// Two seconds at the point before circling starts.
				yield return new WaitForSeconds(2);
				float					threat											= 0f;
				// Each OnPlayerHit from this inmate sets threat to full, sending it back toward
				// its point.
				knifeEnemy.OnPlayerHit					+=	()					=>		{threat		= 1f;};
				while(knifeFightRunning)
				{
					// Reasserts scripted mode every frame in case something else switched it.
					if(knifeEnemy.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled)
						knifeEnemy.CharacterInput.SwitchToScriptedMode();
					var				vToPlayer	=	((Vector2)playerCharacter.CharacterInput.FootPosition-(Vector2)knifeEnemy.CharacterInput.FootPosition);
					var				vToHome		=	(Vector2)homePosition.Value-(Vector2)knifeEnemy.CharacterInput.FootPosition;
					// Blend of unit directions: at threat 0 it moves at 0.4 toward the player, at
					// threat 1 at 0.4 toward home; at threat 0.5 with the two directions opposite,
					// the result is zero.
					knifeEnemy.CharacterInput.currentAxis	= Vector2.Lerp(vToPlayer.normalized, vToHome.normalized, threat)*0.5f*0.8f;	//0.8 to avoid "circle excape bug" 
					knifeEnemy.CharacterInput.SetAimTarget (playerCharacter.transform);
					knifeEnemy.CharacterInput.SetLookingDirection(Mathf.Atan2(vToPlayer.y, vToPlayer.x), false);

					// Below 0.2 the inmate stands still.
					if(knifeEnemy.CharacterInput.currentAxis.magnitude < 0.2f)
						knifeEnemy.CharacterInput.currentAxis	=	Vector2.zero;
					//----OK ROUTE---
					else if(Vector2.Dot(vToPlayer.normalized, knifeEnemy.CharacterInput.currentAxis) >= 0)
					{
						// Moving toward the player: it stops within 0.5 units of them and attacks,
						// or stops once 2 or more units from home.
						if(vToPlayer.magnitude < KNIFE_CIRCLE_DISTANCE/4f || vToHome.magnitude >= 2f)
						{
							knifeEnemy.CharacterInput.currentAxis	=	Vector2.zero;
							if(vToPlayer.magnitude			< KNIFE_CIRCLE_DISTANCE/4f)
								knifeEnemy.CharacterInput.FireGun ();
						}
					}
					//---CIRCLING ROUTE---
					else if(vToPlayer.magnitude >= 2f || vToHome.magnitude < 0.2f)
					{
						// Moving away from the player: it stops once 2 or more units from them or
						// within 0.2 of home.
						knifeEnemy.CharacterInput.currentAxis	=	Vector2.zero;
					}

					//--BACK STAB OCCURRED THREAT INCREASE-----
					if(playerCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CharacterAnimator.Layers.NoWeapon).tagHash == Globals.AnimatorHashes.CharacterAnimator.Tags.GunAction)
					{
						
						//	BACK
						if(Vector2.Dot(vToPlayer.normalized, (Vector2)(playerCharacter.CharacterInput.aimCrosshair.transform.position-playerCharacter.transform.position).normalized) < -0.5f)
						{
							// Counts when the player is in a GunAction state on the NoWeapon layer
							// and aims within 60° of this inmate (direction to player dotted with
							// aim direction below -0.5). Threat then rises 10 per second, capped
							// at 1.
							threat													+= 10f*Time.deltaTime;
							if(threat > 1f)
								threat												= 1f;
						}
							
					}
					// Decays 0.5 per second, floored at 0, so full threat fades in 2 s and the
					// inmate comes forward again.
					threat														-= Time.deltaTime*0.5f;
					if(threat < 0)
						threat													= 0;


					yield return null;
				}
				// Stops the inmate once the phase ends.
				knifeEnemy.CharacterInput.currentAxis	=	Vector2.zero;
			}
			else
			{
				while(((Vector2)transform.position-(Vector2)playerCharacter.transform.position).magnitude < circlePosition.GetEnumerator().Current.Key.magnitude)
				{
					knifeEnemy.CharacterInput.currentAxis = (((Vector2)transform.position-(Vector2)playerCharacter.transform.position).normalized*0.5f);
					yield return null;
				}
			}
		}


	}

}
