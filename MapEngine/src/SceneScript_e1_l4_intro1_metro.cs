/*
 * Runs a scripted night-time sequence in which the player sneaks past patrolling enemies to a
 * parked bike that then rides off, after which the next level loads. Start drives the main flow in
 * order: setup, background walkers, enemy patrols and quotes, waiting for the player at the bike,
 * then the bike leaving. InitialSetup subscribes every enemy's OnPlayerSpot, so being spotted at
 * any point starts PlayerSpot_ in parallel. PlayerSpot_ ends by restarting the scene and calling
 * StopAllCoroutines, which also ends the main flow. BikeApproach stores the engine sound under
 * "bikeEngine", and BikeDepart keeps driving and then releases that same instance.
 */
using UnityEngine;
using I2.Loc;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l4_intro1_metro : SceneScript
{
	Vector3 PlayerStartPosition = new Vector3(-6.77f , -2.86f , 0);

	/// <summary>
	/// Sampled in BikeApproach with the elapsed time (clamped to 1.16) and in BikeDepart from 1.16
	/// onward, so the rpm carries on along one curve across both phases.
	/// </summary>
	public AnimationCurve scooterEngineRPMCurve;


	const float BIKE_ACCELERATION = 4f;
	const float BIKE_MAX_SPEED = 7f;

	/// <summary>
	/// Holds the tutorial arrow once it is shown, so BikeApproach creates it only once and knows
	/// whether to hide it.
	/// </summary>
	PooledObject arrow = null;


	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor_flow;

	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor_skip;

	/// <summary>
	/// Every step after Initialize depends on the objects and enemy setup done there. The two
	/// walkers and the later patrol coroutines run alongside the main flow, while the steps using
	/// yield return run one after another.
	/// </summary>
	IEnumerator Start()
	{

		yield return Initialize(Globals.SceneType.FootScene);

		StartCoroutine(ListenForLevelSkip( nextLevelDescriptor_skip , 5));


		StartCoroutine(WalkingLady());
		StartCoroutine(WalkingMan());

		yield return WaitActivation();

		// Runs in parallel, so the bike wait below starts while enemies are still being released
		// one by one.
		StartCoroutine(StartChase());

		StartCoroutine(EnemyPatrolEndQuote("enemy3" , Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_intro1_metro-00"));
		StartCoroutine(EnemyPatrolEndQuote("enemy2" , Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_intro1_metro-01"));


		yield return new WaitForSeconds(1f);

		yield return BikeApproach();

		yield return BikeDepart();

		// Fades the screen to black before waiting and loading, so the level switch happens behind
		// the overlay.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay( UI_Overlay.OverlayType.SolidColor , Color.black , 1f);

		yield return new WaitForSeconds(3f);

		SessionManagement.GameFlow.LoadLevel( nextLevelDescriptor_flow , false , true);

	}

	/// <summary>
	/// Sets up enemies so that they hold still in scripted mode until StartChase releases them,
	/// cannot draw guns, report spotting the player to this script, and do not collide with each
	/// other.
	/// </summary>
	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();
		FindObjectsByName(new string[]{"pieroBike" , "enemy3" , "enemy2"});
		// Darkens the map camera. OnMapLeave sets the factor to 0.7 when the map is left.
		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor" , 0.45f);

		foreach( GameObject enemyObj in GameObject.FindGameObjectsWithTag( Globals.TagDictionary.ENEMY))
		{
			if( enemyObj.GetComponent<CharacterInput>() != null)
			{
				enemyObj.GetComponent<CharacterInput>().SwitchToScriptedMode();

				enemyObj.GetComponent<CharacterInput>().OnPlayerSpot += OnPlayerSpot;
				enemyObj.GetComponent<CharacterInput>().LockGunDraw = true;

				//attempt to make the enemies ignore to each other
				foreach( GameObject otherEnemyObj in GameObject.FindGameObjectsWithTag( Globals.TagDictionary.ENEMY))
				{
					if( enemyObj != otherEnemyObj)
					{
						if( otherEnemyObj.GetComponent<CharacterInput>() != null)
							enemyObj.GetComponent<CharacterInput>().IgnoreCollision( otherEnemyObj.GetComponent<CharacterInput>() , true);
					}
				}
			}
		}

		yield return null;
	}

	IEnumerator WaitActivation()
	{
		yield return new WaitForSeconds(1f);
	}


	/// <summary>
	/// Moves the passer-by right at one unit per second until it is 2 units past the right edge of
	/// the background bounds, then deactivates it. It ends at once if no object with that name is
	/// found.
	/// </summary>
	IEnumerator WalkingLady()
	{
		if(!scriptedObjects.ContainsKey("walkingLady"))
			FindObjectByName("walkingLady" , "walkingLady");

		if(scriptedObjects.ContainsKey("walkingLady"))
		{

			while( scriptedObjects["walkingLady"].transform.position.x < ((BoxCollider2D)mapEngine.backgroundBounds).bounds.max.x + 2f)
			{
				scriptedObjects["walkingLady"].transform.Translate(Vector2.right * Time.deltaTime);
				yield return null;
			}

			scriptedObjects["walkingLady"].gameObject.SetActive(false);
		}
	}


	/// <summary>
	/// Same as WalkingLady, but moves left until it is 2 units past the left edge.
	/// </summary>
	IEnumerator WalkingMan()
	{
		if(!scriptedObjects.ContainsKey("walkingMan"))
			FindObjectByName("walkingMan" , "walkingMan");

		if(scriptedObjects.ContainsKey("walkingMan"))
		{
			while( scriptedObjects["walkingMan"].transform.position.x > ((BoxCollider2D)mapEngine.backgroundBounds).bounds.min.x - 2f)
			{
				scriptedObjects["walkingMan"].transform.Translate(Vector2.left * Time.deltaTime);
				yield return null;
			}

			scriptedObjects["walkingMan"].gameObject.SetActive(false);
		}
	}




	/// <summary>
	/// Waits until the enemy reaches the last point of its current path, or has no path, and then
	/// shows the quote for 3.5 seconds. For a 4-point path it waits until AIPathExecutionPoint
	/// reaches 3. It does nothing if the ID was not found in setup.
	/// </summary>
	IEnumerator EnemyPatrolEndQuote( string enemyID , string quoteID)
	{
		if(scriptedCharacters.ContainsKey( enemyID))
		{
			while( scriptedCharacters[enemyID].CharacterInput.AIBrain.CurrentMovementPath != null &&
			       scriptedCharacters[enemyID].CharacterInput.AIPathExecutionPoint < scriptedCharacters[enemyID].CharacterInput.AIBrain.CurrentMovementPath.Count - 1)
				yield return null;


			scriptedCharacters[enemyID].CharacterInput.SayQuote( ScriptLocalization.Get(quoteID) , 3.5f , true);
		}
	}

	
	protected override void OnMapLeave ()
	{
		base.OnMapLeave ();
		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor" , 0.7f);
	}

	void OnPlayerSpot(CharacterInput enemy)
	{
		StartCoroutine( PlayerSpot_(enemy));
	}

	/// <summary>
	/// Releases enemies one at a time. Each must finish its current scripted path (path becomes
	/// null) before its patrol resumes and the next enemy is handled.
	/// </summary>
	IEnumerator StartChase()
	{
		foreach( GameObject enemyObj in GameObject.FindGameObjectsWithTag( Globals.TagDictionary.ENEMY))
		{
			if( enemyObj.GetComponent<CharacterInput>() != null)
			{
				enemyObj.GetComponent<CharacterInput>().RestoreFromScriptedMode();

				while( enemyObj.GetComponent<CharacterInput>().AIBrain.CurrentMovementPath != null)
					yield return null;

				enemyObj.GetComponent<CharacterInput>().RestoreLastPatrol();
			}
		}
	}

	/// <summary>
	/// Freezes all enemies aiming at the player and waits for any vault to end before taking
	/// control of the player. It then zooms on the spotting enemy over 0.5 seconds (progress grows
	/// by twice the frame time), waits for the conversation to close, fades out and restarts the
	/// scene.
	/// </summary>
	IEnumerator PlayerSpot_(CharacterInput enemy)
	{
		foreach( GameObject enemyObj in GameObject.FindGameObjectsWithTag( Globals.TagDictionary.ENEMY))
		{
			if( enemyObj.GetComponent<CharacterInput>() != null)
			{
				enemyObj.GetComponent<CharacterInput>().SwitchToScriptedMode();
				enemyObj.GetComponent<CharacterInput>().SetAimTarget(playerCharacter.transform.position);
			}
		}
		mapEngine.ShakeCamera(2, 0.75f);
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen( Color.white , 1f);

		while( playerCharacter.CharacterInput.IsVaulting)
			yield return null;

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		yield return new WaitForSeconds(1f);


		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		// Zoom is applied here only to read the target orthographic size. The loop below then
		// blends from the old size to that target.
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;

		float progress = 0;
		bool waitConvo = true;

		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		                              {
											new MotionComicRPGConvo.RPGCOnvoData{left = true , portraitID = "piero" , localizedTextID = "sceneScript_e1_l1_0_ringhiera-20"},
										},()=>
		                              {
										waitConvo = false;
										},
		                              false,
		                              false,
			0f
		                             );



		EnableCameraCursorTarget(false, false);

		while( progress < 1f)
		{
			mapEngine.SetTarget(enemy.transform.position);
			progress += Time.deltaTime*2f;
			mapEngine.ChangeCameraZoom( Mathf.Lerp(cameraSize_from , cameraSize_to , progress));
			yield return null;
		}

		enemy.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_intro0_metro-04"), 4f , true);

		while(waitConvo)
			yield return null;

		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay( UI_Overlay.OverlayType.SolidColor , Color.black , 0.7f);

		yield return new WaitForSeconds(1f);

		SingletonMonoBehaviour<FootSceneInitializer>.instance.RestartCurrentScene(false);

		// Stops every coroutine on this script, including Start's flow and any bike coroutine, so
		// nothing continues after the restart.
		StopAllCoroutines();
	}

	/// <summary>
	/// Blocks until the player's foot is inside either trigger area by the bike. It then hides the
	/// player, blinds all enemies so they no longer react, and starts the bike's mount animation.
	/// The animation chosen depends on which area was entered.
	/// </summary>
	IEnumerator BikeApproach()
	{
		float elapsed = 0;

		//stop the player in front of the bike (if succeded with stealth mode); the character is automatically dragged away from the bike if it spots the player
		Rect activationArea = new Rect();
		// The main area is 0.5 by 0.5 centred on the bike. The south area below is 0.3 by 0.4
		// centred 0.6 units lower.
		activationArea.size = new Vector2( 0.5f , 0.5f);
		activationArea.center = (Vector2)scriptedObjects["pieroBike"].transform.position + new Vector2(0 , 0f );

		Rect activationArea_South = new Rect();
		activationArea_South.size = new Vector2( 0.3f , 0.4f);
		activationArea_South.center = scriptedObjects["pieroBike"].transform.position +new Vector3(0 , -0.6f , 0);

		while( !activationArea.Contains( playerCharacter.CharacterInput.FootPosition) && !activationArea_South.Contains( playerCharacter.CharacterInput.FootPosition))
		{
			elapsed += Time.deltaTime;

			// The arrow appears after a quarter second of waiting, and only once, because arrow is
			// set on the first show.
			if(arrow == null && elapsed >= 0.25f)
			{
				arrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow( scriptedObjects["pieroBike"].transform.position + Vector3.up , WarpZone.FixedOutboundDirection.South);

			}

			yield return null;
		}

		if(arrow != null)
			SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();

		foreach( GameObject enemyObj in GameObject.FindGameObjectsWithTag( Globals.TagDictionary.ENEMY))
		{
			if( enemyObj.GetComponent<CharacterInput>() != null)
			{
				enemyObj.GetComponent<CharacterInput>().Blind = true;

			}
		}
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		playerObject.gameObject.SetActive(false);

		scriptedObjects["pieroBike"].GetComponent<Animator>().SetInteger( Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector , 0);
		scriptedObjects["pieroBike"].GetComponent<Animator>().SetBool( Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot , true);
		
		// The main area takes priority. Only a player found solely in the south area gets the
		// second trigger.
		if( activationArea.Contains( playerCharacter.CharacterInput.FootPosition))
		{
			scriptedObjects["pieroBike"].GetComponent<Animator>().SetTrigger( Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
		}
		else
		{
			scriptedObjects["pieroBike"].GetComponent<Animator>().SetTrigger( Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
		}

		elapsed = 0;
		AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
		if (AudioHelper.GetSavedInstance("bikeEngine") != null)
		{
			AudioHelper.GetSavedInstance("bikeEngine").start();
		}
		// Ramps engine rpm along the curve, capped at 1.16, until the animator reaches its
		// permanent sprite state or 1.2 seconds pass, whichever comes first.
		while( scriptedObjects["pieroBike"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite && elapsed < 1.2f)
		{
			if (AudioHelper.GetSavedInstance("bikeEngine") != null)
			{
				AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", Mathf.Min(this.scooterEngineRPMCurve.Evaluate(elapsed), 1.16f));
			}

			elapsed += Time.deltaTime;
			yield return null;
		}
	}

	/// <summary>
	/// Drives the bike through four waypoints fixed relative to its start position. The last
	/// waypoint is 4 units past the right edge of the background. The bike accelerates at 4
	/// units/s², with movement capped at 7. The camera follows the bike. Once the last waypoint is
	/// reached, the engine sound is faded and released.
	/// </summary>
	IEnumerator BikeDepart()
	{
		scriptedObjects["pieroBike"].GetComponent<Animator>().SetBool( Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot , false);
		scriptedObjects["pieroBike"].GetComponent<Animator>().SetInteger( Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector , 2);
		// Playback starts frozen and is then driven by the bike's speed inside the loop.
		scriptedObjects["pieroBike"].GetComponent<Animator>().speed = 0f;

		GameObject bikeObj = scriptedObjects["pieroBike"];
		// All waypoints are computed before the bike moves, so they stay anchored to its parked
		// position.
		Vector2 finalFramePosition = new Vector2(bikeObj.transform.position.x + 1f , bikeObj.transform.position.y + -0.05f);

		Vector2[] finalFramePositions = new Vector2[]
		{
			finalFramePosition ,
			new Vector2(bikeObj.transform.position.x + 2f , bikeObj.transform.position.y + -0.15f),
			new Vector2(bikeObj.transform.position.x + 3f , bikeObj.transform.position.y + -0.35f),
			new Vector2(((BoxCollider2D)mapEngine.backgroundBounds).bounds.max.x + 4f  , bikeObj.transform.position.y + -0.55f)
		};

		int posCounter = 0;


		float currentBikeSpeed = 0;

		bikeObj.GetComponent<MapObject>().footArea.enabled = false;

		float engineRPMElapsed = 0;
		

		while( posCounter < finalFramePositions.Length)
		{
			Vector2 directionNormalized = Vector2.zero;

			while( bikeObj.transform.position.x < finalFramePositions[posCounter].x)
			{
				//get horizontal remaining distance
				directionNormalized = (finalFramePositions[posCounter] - (Vector2)bikeObj.transform.position).normalized;

				// Clamping keeps the bike moving only rightward and downward, never back or up.
				if( directionNormalized.x < 0)
					directionNormalized.x = 0;

				if( directionNormalized.y > 0)
					directionNormalized.y = 0;




				// Playback rate is the uncapped speed divided by 7. For example, after 0.875
				// seconds of acceleration, speed is 3.5 and the animator runs at 0.5.
				bikeObj.GetComponent<Animator>().speed = currentBikeSpeed / BIKE_MAX_SPEED ;//getting an animationspeed value between 0 and 1

				if (AudioHelper.GetSavedInstance("bikeEngine") != null)//set sound rpm
				{
					engineRPMElapsed += Time.deltaTime;
					AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", this.scooterEngineRPMCurve.Evaluate(1.16f + engineRPMElapsed));
				}

				bikeObj.transform.Translate( directionNormalized * Mathf.Min(currentBikeSpeed , BIKE_MAX_SPEED) * Time.deltaTime);
				currentBikeSpeed += Time.deltaTime * BIKE_ACCELERATION;

				mapEngine.SetTarget(bikeObj.transform.position);
				yield return null;
			}

			// One extra step with the last direction before the next waypoint. The direction is
			// zero if the bike was already past this waypoint's x.
			bikeObj.transform.Translate( directionNormalized * Mathf.Min(currentBikeSpeed , BIKE_MAX_SPEED) * Time.deltaTime);
			posCounter++;
			yield return null;
		}

		if (AudioHelper.GetSavedInstance("bikeEngine") != null)
		{
			float currentV = 0f;
			AudioHelper.GetSavedInstance("bikeEngine").getVolume(out currentV);

			FMOD.ATTRIBUTES_3D attr;
			AudioHelper.GetSavedInstance("bikeEngine").get3DAttributes(out attr);

			// Volume drops by 0.65 per second, so a start volume of 1 fades out in about 1.5
			// seconds. Meanwhile the sound position shifts left by (1 - volume) from where it was
			// recorded.
			while (currentV > 0f)
			{
				AudioHelper.GetSavedInstance("bikeEngine").setVolume(currentV);
				AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D() { position = new FMOD.VECTOR() { x = attr.position.x - ((1f - currentV)), y = attr.position.y, z = attr.position.z } });
				currentV -= Time.deltaTime * (.65f);
				yield return null;
			}

			AudioHelper.KillSavedInstance("bikeEngine");
		}

		yield break;
	}
}
