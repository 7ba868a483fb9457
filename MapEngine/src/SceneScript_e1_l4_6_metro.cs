/*
 * Runs a scripted metro arrival: the player is hidden below the map while a train spawned from the
 * left spawner brakes to a stop near the right edge. The player is then placed at the last wagon's
 * door and walked out once the doors open. SpawnMetro reports the engine and the full wagon list
 * through callbacks that MetroArrival polls. HandleMetroWagon runs per wagon, keeping each
 * follower behind the wagon spawned before it and matching animator speed to movement. The metro
 * sound is saved under "metro_B", its cues mark each phase, and OnDestroy kills it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l4_6_metro : SceneScript
{
	IEnumerator Start()
	{
		yield return Initialize(Globals.SceneType.FootScene);

		yield return MetroArrival();
	}

	// -------------------------------------------------------------------------
	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;

		FindObjectsByName(new string[]{"metroSpawner_L" });

		// Puts the player 2 units below the background's lower edge, off the map, until the train
		// delivers them.
		playerCharacter.transform.position = new Vector3(0f, mapEngine.backgroundBounds.bounds.min.y - 2f, 0f);

		yield return null;
	}

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The saved metro sound outlives the coroutine, so it is released here when this object is
        // destroyed.
        AudioHelper.KillSavedInstance("metro_B");
    }

    private IEnumerator MetroArrival()
    {
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		EnableCameraCursorTarget(false, false);

		mapEngine.SnapToPosition(Vector2.up * 1.35f, false, false);

		yield return new WaitForSeconds(1.25f);

		// Start beeping.
		AudioHelper.SaveInstance("metro_B", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));
		AudioHelper.GetSavedInstance("metro_B").setParameterValue("Side", 1f);
		AudioHelper.GetSavedInstance("metro_B").start();
		yield return new WaitForSeconds(4f);

		VehicleInput engine = null;
		List<VehicleInput> wagons = null;
		// SpawnMetro runs as its own coroutine so the camera move below starts at once; engine and
		// wagons are filled only by its callbacks.
		StartCoroutine(SpawnMetro("metroSpawner_L", 2, 8f,
			(e) =>
			{
				engine = e;
			},
			(w) =>
			{
				wagons = w;
			}));

		MoveCamera(Vector2.down, 0.05f);

		// engine is set on the first spawn, but wagons only when the spawner finishes, so this
		// waits for the whole train.
		while (engine == null || wagons == null)
		{
			yield return null;
		}


		float stopPoint = mapEngine.backgroundBounds.bounds.max.x - 2.5f;
		float initialSpeed = engine.speed;
		while (engine.transform.position.x < stopPoint)
		{
			// Braking: speed falls linearly over the last 5 units before stopPoint, with a floor
			// of 0.04 so the engine still reaches it. With initialSpeed 8 and 2.5 units left,
			// speed is 8 * 0.5 = 4; with 0.02 units left, 8 * 0.004 = 0.032 is raised to 0.04.
			engine.speed = Mathf.Max(0.04f, initialSpeed * Mathf.Max(0f,Mathf.Min(1f, (stopPoint - engine.transform.position.x) / 5f)));
			yield return null;
		}

		engine.currentAxis = Vector2.zero;
		engine.speed = 0f;
		// While the screen is black, the player is moved in front of the last wagon with foot
		// collision off, raised by the height offset and facing 270 degrees.
		playerCharacter.CharacterInput.SetOvelayColor(Color.black);
		playerCharacter.CharacterInput.EnableFootCollision(false);
		playerCharacter.transform.position = wagons[wagons.Count - 1].transform.position + new Vector3(3f, -0.325f, 0.1f);
		playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = 0.4f;
		playerCharacter.CharacterInput.SetLookingDirection(270f * Mathf.Deg2Rad);
		float originalDoorsDepth = wagons[wagons.Count - 1].doorFront.transform.position.z;
		// The door's depth is set 0.5 in front of the player; originalDoorsDepth is restored after
		// the doors close.
		wagons[wagons.Count - 1].doorFront.transform.position = new Vector3(wagons[wagons.Count - 1].doorFront.transform.position.x, wagons[wagons.Count - 1].doorFront.transform.position.y, playerCharacter.transform.position.z - 0.5f);


		AudioHelper.GetSavedInstance("metro_B").triggerCue();
		yield return new WaitForSeconds(2.5f);

		// Every surviving wagon is halted, set Idle and told to open its front door.
		for (int i = 0; i < wagons.Count; i++)
		{
			if (wagons[i] != null)
			{
				wagons[i].currentAxis = Vector2.zero;
				wagons[i].currentMode = VehicleInput.ControllerMode.Idle;
				wagons[i].speed = 0f;

				wagons[i].GetComponent<Animator>().speed = 1f;
				wagons[i].GetComponent<Animator>().SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
				wagons[i].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, true);
			}
		}

		// Only the last wagon, where the player stands, is watched until its front door layer
		// reaches Door_Open.
		while (wagons[wagons.Count-1].GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor).shortNameHash != Globals.AnimatorHashes.VehicleAnimator.States.Door_Open)
		{
			yield return null;
		}
		playerCharacter.CharacterInput.SetOvelayColor(Color.white, true);

		// Go out and align to camera grid.
		bool wait = true;
		// The player walks one unit down; the callback clears wait when GoTo finishes.
		GoTo(playerCharacter, playerCharacter.transform.position + Vector3.down,true,2f,()=> { wait = false; });
		while (wait)
		{
			yield return null;
		}

		playerCharacter.CharacterInput.EnableFootCollision(true);
		playerCharacter.CharacterInput.RestoreFromScriptedMode();

		EnableCameraCursorTarget(true, true);
		yield return new WaitForSeconds(1.75f);

		AudioHelper.GetSavedInstance("metro_B").triggerCue();
		yield return new WaitForSeconds(2.9f);

		for (int i = 0; i < wagons.Count; i++)
		{
			if (wagons[i] != null)
			{
				wagons[i].GetComponent<Animator>().speed = 1f;
				wagons[i].GetComponent<Animator>().SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
				wagons[i].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, false);
			}
		}

		// Height offset and door depth are only restored after the last wagon's door reaches
		// Door_Closed.
		while (wagons[wagons.Count - 1].GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor).shortNameHash != Globals.AnimatorHashes.VehicleAnimator.States.Door_Closed)
		{
			yield return null;
		}
		playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = 0f;
		wagons[wagons.Count - 1].doorFront.transform.position = new Vector3(wagons[wagons.Count - 1].doorFront.transform.position.x, wagons[wagons.Count - 1].doorFront.transform.position.y, originalDoorsDepth);


		yield return new WaitForSeconds(1f);

		// Resume movement.
		AudioHelper.GetSavedInstance("metro_B").triggerCue();
		float elapsed = 0f;
		// Each wagon gains 1 unit of speed per second until the engine is back at initialSpeed, or
		// for at most 10 seconds. From 0 with initialSpeed 8 this takes about 8 seconds. engine is
		// wagons[0], so it is included in this loop.
		while (engine.speed < initialSpeed && elapsed < 10f)
		{
			elapsed += Time.deltaTime;
			for (int i = 0; i < wagons.Count; i++)
			{
				if (wagons[i] != null)
				{
					if (wagons[i].currentMode != VehicleInput.ControllerMode.Idle)
					{
						wagons[i].currentMode = VehicleInput.ControllerMode.StraightMove;
					}
					wagons[i].currentAxis = Vector2.right;
					wagons[i].speed += Time.deltaTime;
				}
			}
			yield return null;
		}

	}

	/// <summary>
	/// If spawnerID is not in scriptedObjects, nothing is spawned and neither callback runs.
	/// </summary>
	private IEnumerator SpawnMetro(string spawnerID, int wagonsCount, float startingSpeed, System.Action<VehicleInput> OnFirstSpawn, System.Action<List<VehicleInput>> OnFinish)
	{
		List<VehicleInput> wagons = new List<VehicleInput>();
		if (scriptedObjects.ContainsKey(spawnerID))
		{
			VehicleSpawner spawner = (VehicleSpawner)scriptedObjects[spawnerID].GetComponent<VehicleSpawner>();

			spawner.spawnCount = wagonsCount;
			spawner.spawnDelay = 0.5f;

			spawner.OnSpawn += (v) => {

				// The wagon is handled before it is added, so wagons[Count - 1] is its predecessor
				// (null for the engine). Direction is +1 when spawnAngle is 0 and -1 otherwise.
				StartCoroutine(HandleMetroWagon(v, wagons.Count > 0 ? wagons[wagons.Count - 1] : null, spawner.spawnAngle == 0f ? 1 : -1));
				wagons.Add(v);

				v.speed = startingSpeed;

				if (wagons.Count == 1)
				{
					if (OnFirstSpawn != null)
					{
						OnFirstSpawn(v);
					}
				}
			};

			spawner.triggered = false;

			// The spawner counts as finished once its object is inactive or destroyed; only then
			// does OnFinish get the list.
			while (spawner != null && spawner.gameObject.activeSelf)
			{
				yield return null;
			}

			if (OnFinish != null)
			{
				OnFinish(wagons);
			}
		}
	}

	private IEnumerator HandleMetroWagon(VehicleInput wagon, VehicleInput parentWagon, float direction)
	{
		SpriteRenderer wagonBounds = wagon.transform.Find("Body").GetComponent<SpriteRenderer>();
		SpriteRenderer wagonBounds_parent = parentWagon != null ? parentWagon.transform.Find("Body").GetComponent<SpriteRenderer>() : null;


		if (parentWagon != null)
		{
			// Neighbouring wagons ignore each other's foot colliders so contact does not push them
			// apart.
			Physics2D.IgnoreCollision(wagon.footCollider, parentWagon.footCollider);
		}

		float cruisingSpeed = parentWagon != null ? parentWagon.speed : wagon.speed;

		if (parentWagon == null)
		{
			while (wagon != null && wagon.gameObject.activeSelf)
			{
				if (wagon.currentAxis != Vector2.zero)
				{
					// Animator speed follows speed relative to cruising: at cruising 8 and speed 4
					// the animation plays at 0.5.
					wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
				}
				else
				{
					wagon.GetComponent<Animator>().speed = 1f;
				}
				yield return null;
			}
		}
		else
		{
			// Follower loop: the wagon stops while its near edge touches the parent's. Otherwise
			// it copies the parent's speed and snaps back when the gap between centres exceeds its
			// half width. Example with direction 1, parent centre 10 and width 4: a centre below 8
			// moves the wagon to x = 6.
			while (parentWagon != null && parentWagon.gameObject.activeSelf && wagon.currentMode == VehicleInput.ControllerMode.Idle)
			{
				// Catch-up
				if ((direction > 0f && wagonBounds.bounds.max.x >= wagonBounds_parent.bounds.min.x) ||
					(direction < 0f && wagonBounds.bounds.min.x <= wagonBounds_parent.bounds.max.x))
				{
					wagon.speed = 0f;
				}
				else
				{
					wagon.speed = parentWagon.speed;
					if (parentWagon.speed > 0f)
					{
						// cruisingSpeed keeps the parent's last nonzero speed, so a stopped parent
						// does not reset it.
						cruisingSpeed = parentWagon.speed;
					}
					// Aling tighter.
					if ((direction > 0f && wagonBounds_parent.bounds.center.x - wagonBounds.bounds.center.x > wagonBounds.bounds.extents.x) ||
					(direction < 0f && wagonBounds.bounds.center.x - wagonBounds_parent.bounds.center.x > wagonBounds.bounds.extents.x))
					{
						
						wagon.transform.position = new Vector3(wagonBounds_parent.bounds.center.x - wagonBounds.bounds.size.x * direction, wagon.transform.position.y, wagon.transform.position.z);
					}
				}
				wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
				yield return null;
			}
		}

		// Stop.
		if (cruisingSpeed > 0f && wagon != null)
		{
			wagon.speed = cruisingSpeed;
			while (wagon != null && wagon.gameObject.activeSelf && wagon.currentMode == VehicleInput.ControllerMode.Idle)
			{
				if (wagon.currentAxis != Vector2.zero)
				{
					wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
				}
				else
				{
					wagon.GetComponent<Animator>().speed = 1f;
				}
				yield return null;
			}
		}


	}
}
