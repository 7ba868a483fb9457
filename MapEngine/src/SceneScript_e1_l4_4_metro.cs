/*
 * Scripts a metro-station level as a chain of coroutines. InitialSetup looks up named scene
 * objects, starts the intro train in parallel, and then awaits each stage in order: the uzi
 * pickup, the lower-platform wave, a train that unloads enemies, the enemy clear, the player
 * boarding a final train, and the fade to the next level. SpawnMetro builds each train by
 * reconfiguring a VehicleSpawner, and it reports the first car and the full car list through
 * callbacks. Every car runs HandleMetroWagon, which keeps it coupled behind the car spawned before
 * it and ties its animation speed to its motion. Sounds are stored as saved audio instances under
 * string keys, so later steps can fade, cue or kill them by key.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l4_4_metro : SceneScript
{
	/// <summary>
	/// Level handed to LoadLevel by FadeOut once the screen has been darkened.
	/// </summary>
	[Tooltip("Ignored if override false")]
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	/// <summary>
	/// Prefab that spawnUzi clones beside the last fallen uzi enemy, plus a second copy when a
	/// sidekick is present.
	/// </summary>
	public PickablePowerup_Weapon powerup_uzi;
	// CONTROL VARIABVLES ------------------------------------
	private const float TOP_PLATFORM_LINE = 1;
	// CONTROL VARIABVLES END ------------------------------------



	IEnumerator Start()
	{
		// The base initialization runs inside this coroutine, so Start finishes only when it does.
		yield return base.Initialize(Globals.SceneType.FootScene);
	}
	/// <summary>
	/// IntroMetro is started but not awaited, so the intro train and its sound fade overlap the uzi
	/// sequence; each later stage starts only after the previous one returns.
	/// </summary>
	protected override IEnumerator InitialSetup()
	{
		// Get reference to scripted objects in scene
		FindObjectsByName(new string[] {
				"metroSpawner_R",
				"metroSpawner_R2",
				"metroSpawner_L",
				"spawner_B_L_1",
				"spawner_B_L_2",
				"spawner_B_R_1",
				"spawner_B_R_2",
				"uziEnemy",
				"uziEnemy2"
			});

		// Intro
		StartCoroutine(IntroMetro());
		// Uzi cutscene
		yield return UziEnemies();
		// Bottom copters
		yield return BottomSurvival();
		// Bottom metros
		yield return MetroEnemiesArrival();
		// Wait enemy clear
		yield return WaitEnemyClear();

		// When this returns, the player has been deactivated inside the closed car and the train
		// has started moving.
		yield return BottomMetroArrival();
		// Fade out
		yield return FadeOut();
	}
	/// <summary>
	/// The clone is parented under the map's object root, next to the other runtime map objects.
	/// </summary>
	PickablePowerup_Weapon spawnUzi(Vector2 position)
	{
		return Instantiate(powerup_uzi, position, Quaternion.identity, mapEngine.objectsRoot.transform);
	}
	/// <summary>
	/// Starts the metro sound on side 0 and sends a 4-car train from the right spawner at speed 12.
	/// After every car has spawned and 2.5 s have passed, it fades the sound out and kills it. At
	/// 0.75 per second, a volume of 1 takes about 1.33 s to reach 0.
	/// </summary>
	IEnumerator IntroMetro()
	{
		float volume;
		VehicleInput metroEngine = null;
		List<VehicleInput> metroWagons = null;
		AudioHelper.SaveInstance("metro_intro", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));
		AudioHelper.GetSavedInstance("metro_intro").setParameterValue("Side", 0f);
		AudioHelper.GetSavedInstance("metro_intro").start();

		StartCoroutine(SpawnMetro("metroSpawner_R", 4, 12, (engine) => metroEngine = engine, (wagons) => metroWagons = wagons));
		// metroWagons is set only by SpawnMetro's OnFinish, which runs once the spawner has gone
		// inactive, so this waits for every car.
		while (metroWagons == null)
		{
			yield return null;
		}
		yield return new WaitForSeconds(2.5f);
		volume = 0f;
		// The volume is read back each frame before it is lowered, and it is clamped at 0 so the
		// loop is sure to end.
		do
		{
			AudioHelper.GetSavedInstance("metro_intro").getVolume(out volume);
			volume -= Time.deltaTime * 0.75f;
			if (volume<0)
			{
				volume = 0;
			}
			AudioHelper.GetSavedInstance("metro_intro").setVolume(volume);
			yield return null;
		}
		while (volume > 0);
		AudioHelper.KillSavedInstance("metro_intro");
	}
	/// <summary>
	/// Waits for both uzi enemies to die, then drops an uzi where the last one fell, plus a second
	/// uzi for the sidekick if one exists. It then waits until every needed uzi is picked up or all
	/// pickups are gone.
	/// </summary>
	IEnumerator UziEnemies()
	{
		int firstKill = 0;
		// Check to see if first enemy is died

		while (scriptedCharacters["uziEnemy"].Health.HitPoints > 0 || scriptedCharacters["uziEnemy2"].Health.HitPoints > 0)
		{
			if (scriptedCharacters["uziEnemy"].Health.HitPoints <= 0)
			{
				firstKill = 0;
			}
			if (scriptedCharacters["uziEnemy2"].Health.HitPoints <= 0)
			{
				firstKill = 1;
			}
			yield return null;
		}

		// The position chosen is that of the enemy that died last. For example, if uziEnemy fell
		// first (firstKill 0), the drop goes where uziEnemy2 fell.
		Vector2 spawnPosition = firstKill == 0 ? scriptedCharacters["uziEnemy2"].transform.position : scriptedCharacters["uziEnemy"].transform.position;

		// retreive where
		Rect allowedArea = new Rect() { size = new Vector2(10, 1.7f), center = new Vector2(0, -2.75f) };
		if (!allowedArea.Contains(spawnPosition))
		{
			spawnPosition = allowedArea.center;
		}
		// Spawn uzi near
		bool picked = false, picked2 = true;
		PickablePowerup_Weapon uzi = spawnUzi(spawnPosition), uzi2 = null;

		// The second uzi goes one unit to the right; if that lands outside the area, it moves to
		// (1, -2.75).
		spawnPosition += Vector2.right;
		if (!allowedArea.Contains(spawnPosition))
		{
			spawnPosition = allowedArea.center + Vector2.right;
		}
		if (FindSidekick () != null)
		{
			uzi2 = spawnUzi (spawnPosition);
			picked2 = false;
			uzi2.OnTrigger += (arg1, arg2, p) => 
			{
				picked2 = p;
			};
		}
		uzi.OnTrigger += (arg1, arg2, p) => 
		{
			picked = p;
		};
		// The sidekick check is repeated every frame, so a sidekick who disappears no longer holds
		// up the wait. The loop also ends once both pickups are destroyed or inactive.
		while ((!picked || (FindSidekick () != null && !picked2)) &&
			((uzi != null && uzi.gameObject.activeSelf) || 
				(uzi2 != null && uzi2.gameObject.activeSelf)))
		{
			yield return null;
		}
		yield return new WaitForSeconds(2f);
	}
	/// <summary>
	/// Waits until the player's foot x reaches -2, then sets up the four lower spawners. The "_1"
	/// spawners make 3 characters each with waitDeath on; the "_2" spawners make 6 each with
	/// waitDeath off. All use a 2 s delay and spawn armed, already-alerted characters. Each
	/// spawner's triggered flag is cleared only after its settings are in place.
	/// </summary>
	IEnumerator BottomSurvival()
	{
		while (playerCharacter.CharacterInput.FootPosition.x < -2)
		{
			yield return null;
		}
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().spawnCount = 3;
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().spawnDelay = 2f;
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().waitDeath = true;
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().alreadyAwareOfPlayer = true;
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().gunAlreadyDrawn = true;
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().triggered = false;
		// Each spawned character gets a black overlay with the flag false, then a white overlay
		// with the flag true.
		scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().OnSpawn += (c) => 
		{
			c.CharacterInput.SetOvelayColor(Color.black, false);
			c.CharacterInput.SetOvelayColor(Color.white, true);
		};
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().spawnCount = 3;
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().spawnDelay = 2f;
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().waitDeath = true;
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().alreadyAwareOfPlayer = true;
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().gunAlreadyDrawn = true;
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().triggered = false;
		scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().OnSpawn += (c) => 
		{
			c.CharacterInput.SetOvelayColor(Color.black, false);
			c.CharacterInput.SetOvelayColor(Color.white, true);
		};
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().spawnCount = 6;
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().spawnDelay = 2f;
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().waitDeath = false;
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().alreadyAwareOfPlayer = true;
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().gunAlreadyDrawn = true;
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().triggered = false;
		scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().OnSpawn += (c) => 
		{
			c.CharacterInput.SetOvelayColor(Color.black, false);
			c.CharacterInput.SetOvelayColor(Color.white, true);
		};
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().spawnCount = 6;
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().spawnDelay = 2f;
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().waitDeath = false;
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().alreadyAwareOfPlayer = true;
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().gunAlreadyDrawn = true;
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().triggered = false;
		scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().OnSpawn += (c) => 
		{
			c.CharacterInput.SetOvelayColor(Color.black, false);
			c.CharacterInput.SetOvelayColor(Color.white, true);
		};
		// Holds until each of the four spawners has produced at least one character.
		while (scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().SpawnedCharacters.Count == 0 ||
			scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().SpawnedCharacters.Count == 0 ||
			scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().SpawnedCharacters.Count == 0 ||
			scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().SpawnedCharacters.Count == 0)
			{
				yield return null;
			}
		// wait a few seconds
		float elapsed = 0;
		while(elapsed<3f &&
			(
				(scriptedObjects["spawner_B_R_1"] != null && scriptedObjects["spawner_B_R_1"].GetComponent<CharacterSpawner>().SomeoneStillAlive) ||
				(scriptedObjects["spawner_B_R_2"] != null && scriptedObjects["spawner_B_R_2"].GetComponent<CharacterSpawner>().SomeoneStillAlive) ||
				(scriptedObjects["spawner_B_L_1"] != null && scriptedObjects["spawner_B_L_1"].GetComponent<CharacterSpawner>().SomeoneStillAlive) ||
				(scriptedObjects["spawner_B_L_2"] != null && scriptedObjects["spawner_B_L_2"].GetComponent<CharacterSpawner>().SomeoneStillAlive)
			))
		{
			elapsed += .5f;
			yield return new WaitForSeconds(.5f);
		}
	}
	/// <summary>
	/// Starts the metro sound on side 1, waits 1.5 s, and sends a 2-car train from spawner R2 at
	/// speed 6. Only the first car is awaited, since the braking logic steers just that car.
	/// </summary>
	IEnumerator MetroEnemiesArrival()
	{
		AudioHelper.SaveInstance("metro_A", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));
		AudioHelper.GetSavedInstance("metro_A").setParameterValue("Side", 1f);
		AudioHelper.GetSavedInstance("metro_A").start();
		yield return new WaitForSeconds(1.5f); 
		VehicleInput metroEngine = null;
		List<VehicleInput> metroWagons = null;
		StartCoroutine (SpawnMetro ("metroSpawner_R2", 2, 6, (engine) => metroEngine = engine, (wagons) => metroWagons = wagons));
		while (metroEngine == null) 
		{
			yield return null;
		}
		// The stop point is 2.5 units inside the background's left edge. Speed scales with the
		// remaining distance over 4 units, with a floor of 0.04 so the car still arrives. For
		// example, with an initial speed of 6 and 2 units to go, the speed is 6 × 0.5 = 3.
		float stopPoint = mapEngine.backgroundBounds.bounds.min.x + 2.5f;
		float initialSpeed = metroEngine.speed;
		while (metroEngine.transform.position.x > stopPoint)
		{
			metroEngine.speed = Mathf.Max(.04f, initialSpeed * Mathf.Max(0, Mathf.Min(1, (metroEngine.transform.position.x - stopPoint) / 4f)));
			yield return null;
		}
		// Clearing the axis as well as the speed holds the car in place during the door sequence.
		metroEngine.currentAxis = Vector2.zero;
		metroEngine.speed = 0;
		yield return new WaitForSeconds(1f);
		// 1. Open doors
		AudioHelper.GetSavedInstance("metro_A").triggerCue();
		yield return new WaitForSeconds(1f);

		// Set wagons invisible until reach delay

		foreach(VehicleInput wagon in metroWagons)
		{
			// GetComponentInChildren returns only the first masked part, so one part per car is
			// hidden.
			if (wagon.GetComponentInChildren<MapObjectMaskedPart>() != null)
			{
				wagon.GetComponentInChildren<MapObjectMaskedPart>().gameObject.SetActive(false);
			}
		}
		//Retreive spawners
		List<GameCharacter> spawnedEnemies = new List<GameCharacter>();
		// Only top-platform spawners whose triggered flag is still set are taken; clearing that
		// flag is how this script releases a spawner elsewhere too. Their enemies spawn facing
		// angle 270, blind and in scripted mode, and are collected so they can be handed back
		// control later.
		foreach (CharacterSpawner spawner in mapEngine.objectsRoot.GetComponentsInChildren<CharacterSpawner>())
		{
			if (spawner.transform.position.y >= TOP_PLATFORM_LINE && spawner.triggered)
			{
				spawner.spawnAngle = 270;
				spawner.triggered = false;
				spawner.alreadyAwareOfPlayer = true;
				spawner.OnSpawn += (c) => 
				{
					c.CharacterInput.Blind = true;
					c.CharacterInput.SwitchToScriptedMode();
					spawnedEnemies.Add(c);
				};
			}
		}
		AudioHelper.GetSavedInstance("metro_A").triggerCue();
		// 2. Wait a few seconds
		yield return new WaitForSeconds(7f);
		// 3. Close doors
		AudioHelper.GetSavedInstance("metro_A").triggerCue();
		// 4. Go
		while (metroEngine != null && metroEngine.speed < initialSpeed)
		{
			metroEngine.currentAxis = Vector2.left;
			metroEngine.speed += Time.deltaTime * 2;
			yield return null;
		}
		// 5. Restore spawners
		for (int i = 0; i < spawnedEnemies.Count; i++)
		{
			spawnedEnemies[i].CharacterInput.RestoreFromScriptedMode();
		}	
	}
	/// <summary>
	/// Starts the metro sound on side 1, waits 3 s, and sends a 4-car train from the left spawner
	/// at speed 10. It waits for all cars, then brakes the whole train so that the last-spawned car
	/// stops 4.5 units inside the background's right edge. That last car is the one the player
	/// boards.
	/// </summary>
	IEnumerator BottomMetroArrival()
	{
		AudioHelper.SaveInstance("metro_B", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));
		AudioHelper.GetSavedInstance("metro_B").setParameterValue("Side", 1f);
		AudioHelper.GetSavedInstance("metro_B").start();
		yield return new WaitForSeconds(3f);
		List<VehicleInput> metroWagons = null;
		StartCoroutine(SpawnMetro("metroSpawner_L", 4, 10f, null, (wagons) => metroWagons = wagons));
		while (metroWagons == null)
		{
			yield return null;
		}
		float stopPoint = mapEngine.backgroundBounds.bounds.max.x - 4.5f;
		float initialSpeed = metroWagons[metroWagons.Count - 1].speed;
		while (metroWagons[metroWagons.Count - 1].transform.position.x < stopPoint)
		{
			for (int i = 0; i < metroWagons.Count; i++)
			{
				if (metroWagons[i] != null)
				{
					// Every car gets the same speed, computed from the last car's remaining
					// distance over 8 units. For example, with an initial speed of 10 and 4 units
					// left, each car moves at 5.
					metroWagons[i].speed = Mathf.Max(.04f, initialSpeed * Mathf.Max(0, Mathf.Min(1, (stopPoint - metroWagons[metroWagons.Count - 1].transform.position.x) / 8f)));
				}
			}
			yield return null;
		}
		for (int i = 0; i < metroWagons.Count; i++)
		{
			if (metroWagons[i] != null)
			{
				metroWagons[i].currentAxis = Vector2.zero;
				metroWagons[i].currentMode = VehicleInput.ControllerMode.Idle;
				metroWagons[i].speed = 0;
			}
		}
		yield return new WaitForSeconds(1f);
		// 1. Open doors
		AudioHelper.GetSavedInstance("metro_B").triggerCue();
		yield return new WaitForSeconds(1f);
		// The front-door layer is switched on and the door is opened, and the script waits until
		// the animator actually reaches Door_Open.
		metroWagons [metroWagons.Count - 1].speed = 0;
		metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().speed = 1;
		metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().SetLayerWeight (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1);
		metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().SetBool (Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, true);
		while (metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor).shortNameHash != Globals.AnimatorHashes.VehicleAnimator.States.Door_Open) 
		{
			yield return null;
		}
		// Wait until player use the door
		Rect[] activationAreas = {
			new Rect() { 
				size = new Vector2(0.6f, .5f), 
				center = metroWagons[metroWagons.Count - 1].transform.position + new Vector3(-1, -1.1f, 0)
			},
			new Rect() { 
				size = new Vector2(0.6f, .5f),
				center = metroWagons[metroWagons.Count - 1].transform.position + new Vector3(-3, -1.1f, 0)
			},
			new Rect() { 
				size = new Vector2(0.6f, .5f),
				center = metroWagons[metroWagons.Count - 1].transform.position + new Vector3(.95f, -1.1f, 0)
			},
			new Rect() { 
				size = new Vector2(0.6f, .5f),
				center = metroWagons[metroWagons.Count - 1].transform.position + new Vector3(3, -1.1f, 0)
			},
		};
		Rect? enteredArea = null;
		// If the player's foot is in more than one zone, the last matching zone in the array wins.
		while (enteredArea == null)
		{
			for (int i = 0; i < activationAreas.Length; i++)
			{
				if (activationAreas[i].Contains(playerCharacter.CharacterInput.FootPosition))
				{
					enteredArea = activationAreas[i];
				}
			}
			yield return null;
		}
		// The player is taken out of normal control, the gun is holstered, and foot collision is
		// turned off before the scripted walk into the car.
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.HolsterGun(null, false);
		playerCharacter.CharacterInput.EnableFootCollision(false);
		playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = 1;
		AudioHelper.GetSavedInstance("metro_B").triggerCue();
		yield return new WaitForSeconds (.5f);
		// 2. Wait a few seconds
		bool wait = true;
		// GoTo's callback clears wait, so each walk is awaited before the next step. The player
		// first moves to the zone centre, then 0.325 units higher.
		GoTo(playerCharacter, enteredArea.Value.center, true, 2, () => {wait = false;});
		while (wait)
		{
			yield return null;
		}
		// Angles are in radians: the player faces π/2 before stepping in and 3π/2 once inside.
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI/2f, false);
		wait = true;
		GoTo(playerCharacter, enteredArea.Value.center + Vector2.up * .325f, true, 2, () => {wait = false;});
		while (wait)
		{
			yield return null;
		}
		yield return new WaitForSeconds (.5f);
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI*1.5f, false);
		yield return new WaitForSeconds (1f);
		// 3. Close doors
		metroWagons [metroWagons.Count - 1].speed = 0;
		metroWagons [metroWagons.Count - 1].currentAxis = Vector2.zero;
		metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().SetBool (Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, false);
		// For the closing animation, the door's z is moved to the player's z minus 0.5, and its
		// original depth is restored after the door reports Door_Closed.
		float originalDoorsDepth = metroWagons [metroWagons.Count - 1].doorFront.transform.position.z;
		metroWagons [metroWagons.Count - 1].doorFront.transform.position = new Vector3 (
			metroWagons [metroWagons.Count - 1].doorFront.transform.position.x,
			metroWagons [metroWagons.Count - 1].doorFront.transform.position.y,
			playerObject.transform.position.z-.5f);
		playerCharacter.CharacterInput.SetOvelayColor(Color.black, true);
		while (metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor).shortNameHash != Globals.AnimatorHashes.VehicleAnimator.States.Door_Closed) 
		{
			yield return null;
		}
		metroWagons [metroWagons.Count - 1].GetComponent<Animator> ().SetLayerWeight (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 0);
		// The player object is switched off only after the door has fully closed.
		playerCharacter.gameObject.SetActive(false);
		metroWagons [metroWagons.Count - 1].doorFront.transform.position = new Vector3 (
			metroWagons [metroWagons.Count - 1].doorFront.transform.position.x,
			metroWagons [metroWagons.Count - 1].doorFront.transform.position.y,
			originalDoorsDepth);
		// wait
		yield return new WaitForSeconds (1f);
		// 5. Go
		AudioHelper.GetSavedInstance("metro_B").triggerCue();
		// Each remaining car heads right, gaining 1 unit of speed per second, until the last car
		// is back to its starting speed or 3 s pass. Cars already Idle stay Idle; all others are
		// switched to StraightMove.
		float elapsed = 0;
		while (metroWagons[metroWagons.Count - 1] != null && metroWagons[metroWagons.Count - 1].speed < initialSpeed && elapsed < 3)
		{
			elapsed += Time.deltaTime;
			for (int i = 0; i < metroWagons.Count; i++)
			{
				if (metroWagons[i] != null)
				{
					if (metroWagons[i].currentMode != VehicleInput.ControllerMode.Idle)
					{
						metroWagons[i].currentMode = VehicleInput.ControllerMode.StraightMove;
					}
					metroWagons[i].currentAxis = Vector2.right;
					metroWagons[i].speed += Time.deltaTime;
				}
			}
			yield return null;
		}
	}
	/// <summary>
	/// Requests a solid black overlay, waits 2 s, and then loads nextLevelDescriptor.
	/// </summary>
	IEnumerator FadeOut()
	{
		// Fade to black
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(
			UI_Overlay.OverlayType.SolidColor, 
			Color.black,
			1f
		);
		yield return new WaitForSeconds(2f);
		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, true);
	}
	/// <summary>
	/// Configures the named VehicleSpawner to release wagonsCount cars 0.5 s apart and clears its
	/// triggered flag. It waits until the spawner is gone or inactive, then passes the collected
	/// cars to OnFinish. If the key is not in scriptedObjects, nothing is spawned and neither
	/// callback runs.
	/// </summary>
	IEnumerator SpawnMetro(string spawnerID, int wagonsCount, float startingSpeed, System.Action<VehicleInput> OnFirstSpawn, System.Action<List<VehicleInput>> OnFinish)
	{
		List<VehicleInput> wagons = new List<VehicleInput>();
		if (scriptedObjects.ContainsKey(spawnerID))
		{
			VehicleSpawner spawner = scriptedObjects[spawnerID].GetComponent<VehicleSpawner>();
			spawner.spawnCount = wagonsCount;
			spawner.spawnDelay = .5f;
			spawner.OnSpawn += (v) => 
			{
				// HandleMetroWagon is started before Add, so wagons[Count - 1] is still the
				// previous car, which becomes this car's parent. Direction is +1 when the spawn
				// angle is 0 and -1 otherwise.
				StartCoroutine(HandleMetroWagon(v, wagons.Count>0?wagons[wagons.Count - 1]:null, spawner.spawnAngle == 0?1:-1));
				wagons.Add(v);
				v.speed = startingSpeed;
				if (wagons.Count == 1 && OnFirstSpawn != null)
				{
					OnFirstSpawn(v);
				}
			};
			spawner.triggered = false;
			while (spawner != null && spawner.gameObject.activeSelf)
			{
				yield return null;
			}
			OnFinish(wagons);
		}
	}
	/// <summary>
	/// The first car, which has no parent, only scales its animation by speed / cruisingSpeed while
	/// moving, and uses 1 while stopped. A follower ignores collisions with its parent and tracks
	/// it while the follower stays Idle. It stops when its front edge reaches the parent's near
	/// edge; otherwise it copies the parent's speed. If it drifts more than half its own width
	/// behind, its x snaps to the parent's centre minus its width times direction. For example, a
	/// parent centred at 10 and a 4-wide car centred at 7.5 give a new x of 6.
	/// </summary>
	IEnumerator HandleMetroWagon(VehicleInput wagon, VehicleInput parentWagon, float direction)
	{
		SpriteRenderer wagonBounds = wagon.transform.Find("Body").GetComponent<SpriteRenderer>();
		SpriteRenderer wagonBounds_parent = parentWagon!=null?parentWagon.transform.Find("Body").GetComponent<SpriteRenderer>():null;
		if (parentWagon != null)
		{
			Physics2D.IgnoreCollision(wagon.footCollider, parentWagon.footCollider);
		}
		float cruisingSpeed = parentWagon!=null?parentWagon.speed:wagon.speed;
		if (parentWagon == null)
		{
			// Simply send animation speed to be hooked with vehicle's speed
			while (wagon!=null && wagon.gameObject.activeSelf)
			{
				if (wagon.currentAxis != Vector2.zero)
				{
					wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
				}
				else
				{
					wagon.GetComponent<Animator>().speed = 1;
				}
				yield return null;
			}
		}
		else
		{
			while (parentWagon != null && parentWagon.gameObject.activeSelf && wagon.currentMode == VehicleInput.ControllerMode.Idle)
			{
				if (	(direction > 0 && wagonBounds.bounds.max.x >= wagonBounds_parent.bounds.min.x) ||
						(direction < 0 && wagonBounds.bounds.min.x <= wagonBounds_parent.bounds.max.x)
					)
				{
					wagon.speed = 0;
				}
				else
				{					
					wagon.speed = parentWagon.speed;
					if (parentWagon.speed > 0)
					{
						cruisingSpeed = parentWagon.speed;
					}
					if ((direction > 0 && wagonBounds_parent.bounds.center.x - wagonBounds.bounds.center.x > wagonBounds.bounds.extents.x) ||
						(direction < 0 && wagonBounds.bounds.center.x - wagonBounds_parent.bounds.center.x > wagonBounds.bounds.extents.x))
					{
						wagon.transform.position = new Vector3(
							wagonBounds_parent.bounds.center.x - wagonBounds.bounds.size.x * direction,
							wagon.transform.position.y,
							wagon.transform.position.z
						);
					}
				}
				wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
				yield return null;
			}
		}
		// This runs once the car's own loop ends, for example when the parent is gone. The car
		// keeps its last known cruising speed and its animation stays synced while it remains
		// active and Idle.
		if (cruisingSpeed > 0 && wagon != null)
		{
			// Take into account power failures, if any
			wagon.speed = cruisingSpeed;
			while (wagon!=null && wagon.gameObject.activeSelf && wagon.currentMode == VehicleInput.ControllerMode.Idle)
			{
				if (wagon.currentAxis != Vector2.zero)
				{
					wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
				}
				else
				{
					wagon.GetComponent<Animator>().speed = 1;
				}
				yield return null;
			}
		}
	}

}
