/*
 * Stages a night arrival cutscene. Setup dims the scene, locks the player into scripted walking
 * and removes ricochet from map objects. Start then runs a background pedestrian alongside the car
 * sequence but waits only for the car. The car is spawned and driven right with a throttle that
 * eases off near the player's x, snapped into place, and has its engine sound wound down before
 * the player is lifted out above its bumper. TARGET_ARRIVAL is set during setup, which has to run
 * before CarArrival reads it. Leaving the map returns the night factor to 0.7.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l0_0_bar : SceneScript
{
	/// <summary>
	/// Stop point for the car: x from the player's position, y from the vehicle spawner; filled in
	/// InitialSetup.
	/// </summary>
	Vector2 TARGET_ARRIVAL;
	/// <summary>
	/// Distance before TARGET_ARRIVAL.x over which the throttle is reduced.
	/// </summary>
	float ARRIVAL_CAR_BRAKE_DISTANCE = 2.2f;
	IEnumerator Start()
	{
		//intro credits, intro cutscene
		yield return base.Initialize (Globals.SceneType.FootScene);

		// Not awaited, so the pedestrian walks on independently; Start finishes when CarArrival
		// does.
		StartCoroutine (WalkingDude ());
		yield return StartCoroutine (CarArrival ());
	}
	//linked to Start()
	protected override IEnumerator InitialSetup ()
	{
		FindObjectsByName (new string[] {"playerSpawner", "arrivalVehicleSpawner", "walkingDude"});

		if (playerCharacter.CharacterInput.GunDrawn)
		{
			playerCharacter.CharacterInput.HolsterGun ();
		}
		playerCharacter.CharacterInput.LockMovement = true;
		playerCharacter.CharacterInput.LockGunDraw = true;
		playerCharacter.CharacterInput.ForceWalk = true;

		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		// The car drives along its spawner's y and stops level with the player's x, where the
		// player is later placed on it.
		TARGET_ARRIVAL = new Vector2 (playerObject.transform.position.x, scriptedObjects["arrivalVehicleSpawner"].transform.position.y);

		// Every map object with a ricochet type loses it, and its ricochet area is hidden when one
		// exists.
		foreach (Transform obj in mapEngine.objectsRoot.transform)
		{
			if (obj.GetComponent<MapObject> () != null && obj.GetComponent<MapObject> ().ricochetType != RicochetSurface.RicochetSurfaceType.None)
			{
				if (obj.GetComponent<MapObject> ().ricochetArea != null)
				{
					obj.GetComponent<MapObject> ().ricochetArea.gameObject.SetActive (false);
				}
				obj.GetComponent<MapObject> ().ricochetType = RicochetSurface.RicochetSurfaceType.None;
			}
		}
		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.5f);
		
		//save game
		if (SessionManagement.GameFlow.CurrentSession != null)
		{
			SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart (0);
		}

		yield return null;
	}
	protected override void OnMapLeave ()
	{
		base.OnMapLeave ();
		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.7f);
	}
	IEnumerator CarArrival()
	{
		VehicleInput car = null;
		//generate vehicle
		if (!scriptedObjects.ContainsKey ("arrivalVehicle"))
		{
			// car is assigned only inside this callback, so the loop below waits frame by frame
			// until it is set.
			SpawnVehicle ("arrivalVehicleSpawner", "arrivalVehicle", (VehicleInput v) =>
			{
				car = v;
				car.currentMode = VehicleInput.ControllerMode.StraightMove;
				car.footCollider.enabled = false;
			}, true);
		}
		while (car == null)
		{
			yield return null;
		}
		if (car.transform.Find("Headlight") != null && car.transform.Find("Headlight").GetComponent<LightSource>() != null)
		{
			car.transform.Find("Headlight").GetComponent<LightSource>().Switch(false);
		}

		//intro credits
		GameUI.instance.root_IntroCredits.ShowText(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_0_middle"),
		                                           I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_0_top"),
		                                           I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_0_bottom"),
		                                           new Vector2 (-5f, car.transform.position.y), car.transform, Vector2.left * 0.5f, 2f, 1f, null, 2.5f, 26, 26);

		//this is where the car should be stopped, by the bar
		float elapsed = 0f;
		EnableCameraCursorTarget (false);
		// The 10 s cap ends the drive even if the car never reaches the stop x.
		while (car.transform.position.x < TARGET_ARRIVAL.x && elapsed < 10f)
		{
			// Example: 1.1 units short gives 1 - 1.1/2.2 = 0.5, so axis 0.5; 0.1 short gives about
			// 0.955, so axis 0.045, raised to 0.05; more than 2.2 short gives a negative value,
			// leaving the axis unchanged.
			float brakeProgress = 1f - (TARGET_ARRIVAL.x - car.transform.position.x) / ARRIVAL_CAR_BRAKE_DISTANCE;
			if (brakeProgress > 0f)
			{
				car.currentAxis.x = Mathf.Max (0.05f, 1f - brakeProgress);
			}
			elapsed += Time.deltaTime;
			mapEngine.SetTarget (car.transform.position);
			yield return null;
		}

		//force brake the vehicle
		car.currentMode = VehicleInput.ControllerMode.Idle;
		car.currentAxis = Vector2.zero;
		// Snaps the car exactly to the stop x whether it stopped short, timed out or overshot
		// within a frame.
		car.transform.position = new Vector3 (TARGET_ARRIVAL.x, car.transform.position.y, car.transform.position.z);
		yield return new WaitForSeconds (0.75f);

		//vehicle stop up close
		car.GetComponent<Animator> ().enabled = false;
		car.transform.Find ("ExhaustSmoke").gameObject.SetActive (false);
		// rpm falls by 1 per second from its current value, so 0.8 fades out in 0.8 s before the
		// emitter is stopped.
		float rpmValue = car.GetSoundEmitter ().Params [0].Value;
		while (rpmValue > 0f)
		{
			car.GetSoundEmitter ().SetParameter ("rpm", rpmValue);
			rpmValue -= Time.deltaTime;
			yield return null;
		}
		car.StopSoundEmitter ();
		
		//corner text
		GameUI.instance.root_Overlay.ShowCornerText (I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l0_0_bar"), 3f);

		if (playerCharacter.CharacterInput.GunDrawn)
		{
			playerCharacter.CharacterInput.HolsterGun ();
		}
		//restore driver
		car.GetComponent<MapObjectBehaviour> ().heightOffset = 1.5f;
		playerCharacter.CharacterInput.EnableFootCollision (false);
		playerCharacter.CharacterInput.LockMovement = true;
		playerCharacter.CharacterInput.Animator.SetFloat (Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, 1f);
		playerCharacter.CharacterInput.Animator.SetFloat (Globals.AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, 1f);
		playerCharacter.CharacterInput.Animator.SetFloat (Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 0f);
		playerCharacter.CharacterInput.Animator.SetFloat (Globals.AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, 0f);
		// Foot collision is off so the player can start overlapping the car body, slightly above
		// it.
		playerObject.transform.position = car.transform.position + new Vector3(0f, 0.3f, 0.1f);
		elapsed = 0f;
		// Lifts the player at 0.9 units/s until the bottom of the foot circle clears 0.52 of the
		// collider height above its center, just past its top edge, or for at most 3 s.
		while (playerCharacter.CharacterInput.FootPosition.y - playerCharacter.CharacterInput.FootRadius <= car.transform.position.y + car.footCollider.offset.y + ((BoxCollider2D)car.footCollider).size.y * 0.52f && elapsed < 3f) //part allows the player to get below the bumper line of the car
		{
			playerCharacter.transform.Translate (Vector2.up * Time.deltaTime * 0.9f);
			elapsed += Time.deltaTime;
			yield return null;
		}
		
		//cleanup
		EnableCameraCursorTarget (true);
		playerCharacter.CharacterInput.EnableFootCollision (true);
		playerCharacter.CharacterInput.RestoreFromScriptedMode ();
		playerCharacter.CharacterInput.LockMovement = false;
		car.footCollider.enabled = true;
		car.GetComponent<MapObjectBehaviour> ().heightOffset = 0f;
	}
	IEnumerator WalkingDude()
	{
		if (!scriptedObjects.ContainsKey ("walkingDude"))
		{
			FindObjectByName ("walkingDude", "walkingDude");
		}
		if (scriptedObjects.ContainsKey ("walkingDude"))
		{
			// Walks right at 1 unit per second until 2 units past the background's right edge,
			// then is hidden; does nothing if walkingDude is not found.
			while (scriptedObjects["walkingDude"].transform.position.x < mapEngine.backgroundBounds.bounds.max.x + 2f)
			{
				scriptedObjects["walkingDude"].transform.Translate (Vector2.right * Time.deltaTime);
				yield return null;
			}
			scriptedObjects["walkingDude"].gameObject.SetActive (false);
		}
	}
}
