/*
 * Plays a short on-foot sequence that ends the level. The player walks to the "pieroBike" object,
 * disappears into its mount animation, and the bike accelerates left along a waypoint path past
 * the background bounds. A black fade and a level load follow. Start runs BikeApproach and then
 * BikeDepart in order. The scooter sound is one FMOD instance saved under "bikeEngine":
 * BikeApproach creates it, both methods drive its "rpm" parameter from scooterEngineRPMCurve, and
 * BikeDepart fades and kills it. The arrow field holds the hint arrow that CarApproach or
 * BikeApproach shows after a delay. InitialSetup also spawns a car, parked silent and idle;
 * CarApproach holds a comparable walk-up sequence for it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SceneScript_e1_l2_intro1_deposito : SceneScript {

	public AnimationCurve scooterEngineRPMCurve;
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	/// <summary>
	/// Units per second added to speed each second; from rest, speed reaches BIKE_MAX_SPEED after 7
	/// / 4 = 1.75 s.
	/// </summary>
	private const float BIKE_ACCELERATION = 4f;
	private const float BIKE_MAX_SPEED = 7f;

	/// <summary>
	/// Set only when no arrow is showing yet, so each approach shows at most one hint until it is
	/// hidden.
	/// </summary>
	private PooledObject arrow;

	private Vector3 PlayerStartPosition = new Vector3(-6.77f, -2.86f, 0f);

	IEnumerator Start() {
		yield return this.Initialize(Globals.SceneType.FootScene);

		this.StartCoroutine(this.ListenForLevelSkip(nextLevelDescriptor, 2));

		yield return this.BikeApproach();
		yield return this.BikeDepart();

		// Fades to solid black, then waits 3 s before loading the next level.
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1);
		yield return new WaitForSeconds(3);

		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, true, true);
	}

	protected override IEnumerator InitialSetup() {
		this.ForcePlayerGunLock();
		this.playerCharacter.CharacterInput.ForceWalk = true;

		this.FindObjectsByName("pieroBike");
		// The spawn callback parks the car: idle mode, zero axis, headlight off if one exists,
		// animator disabled, exhaust emission off and sound emitter stopped.
		this.SpawnVehicle("pieroCarSpawner", "pieroCar", v => {
			v.currentMode = VehicleInput.ControllerMode.Idle;
			v.currentAxis = Vector2.zero;
			if (v.transform.Find("Headlight") != null && v.transform.Find("Headlight").GetComponent<LightSource>() != null) {
				v.transform.Find("Headlight").GetComponent<LightSource>().Switch(false);
			}
			v.GetComponent<Animator>().enabled = false;
			var headlight = v.transform.Find("ExhaustSmoke").GetComponent<ParticleSystem>().emission;
			headlight.enabled = false;
			v.StopSoundEmitter();
		}, true);

		yield return null;
	}

	IEnumerator CarApproach() {
		float elapsed = 0;
		// The area is 6 by 4 foot radii; with a FootRadius of 0.1 that gives 0.6 by 0.4, centred
		// 0.057 right and 0.6 below the car.
		Rect carActivationArea = new Rect(0, 0, this.playerCharacter.CharacterInput.FootRadius * 6, this.playerCharacter.CharacterInput.FootRadius * 4);
		carActivationArea.center = this.scriptedObjects["pieroCar"].transform.position + new Vector3(0.057f, -0.6f);
		this.debugArea = carActivationArea;
		while (!carActivationArea.Contains(this.playerCharacter.CharacterInput.FootPosition)) {
			elapsed += Time.deltaTime;
			if (this.arrow == null && elapsed >= 7f)
				this.arrow = Tutorial.instance.ShowTempArrow(carActivationArea.center + Vector2.down * 0.5f, WarpZone.FixedOutboundDirection.North);
			yield return null;
		}
		if (this.arrow != null)
			Tutorial.instance.HideTempArrow();

		this.playerCharacter.CharacterInput.SwitchToScriptedMode();
		this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		elapsed = 0;
		// Steers at half axis toward the area centre and stops when within one foot radius or
		// after 1 s, whichever comes first.
		while ((carActivationArea.center - (Vector2)(this.playerCharacter.CharacterInput.FootPosition)).magnitude > this.playerCharacter.CharacterInput.FootRadius && elapsed < 1f) {
			elapsed += Time.deltaTime;
			this.playerCharacter.CharacterInput.currentAxis = ((carActivationArea.center - (Vector2)(this.playerCharacter.CharacterInput.FootPosition)).normalized * 0.5f);
			yield return null;
		}
		this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		this.playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
		yield return new WaitForSeconds(0.6f);

		// The player object is hidden, and the Driver animation below carries the visual instead.
		this.playerObject.gameObject.SetActive(false);

		// Wait for sprite to activate...
		if (this.scriptedObjects["pieroCar"].transform.Find("Driver") != null) {
			this.scriptedObjects["pieroCar"].transform.Find("Driver").GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
			this.scriptedObjects["pieroCar"].transform.Find("Driver").GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
			// Loops until the Driver animator reaches the PermanentSprite state.
			while (this.scriptedObjects["pieroCar"].transform.Find("Driver").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
				yield return null;
		}
	}

	IEnumerator BikeApproach() {
		float elapsed = 0;
		Rect activationArea = new Rect();
		activationArea.size = new Vector2(0.5f, 0.5f);
		// Two trigger zones: 0.5 by 0.5 on the bike itself, and 0.3 by 0.4 centred 0.6 below it;
		// entering either one ends the wait.
		activationArea.center = (Vector2)this.scriptedObjects["pieroBike"].transform.position + new Vector2(0f, 0f);
		Rect activationArea_South = new Rect();
		activationArea_South.size = new Vector2(0.3f, 0.4f);
		activationArea_South.center = this.scriptedObjects["pieroBike"].transform.position + new Vector3(0, -0.6f);
		while (!activationArea.Contains(this.playerCharacter.CharacterInput.FootPosition) && !activationArea_South.Contains(this.playerCharacter.CharacterInput.FootPosition)) {
			elapsed += Time.deltaTime;
			// After 3 s without reaching a zone, an arrow appears 0.5 above the bike.
			if (this.arrow == null && elapsed >= 3f)
				this.arrow = Tutorial.instance.ShowTempArrow(this.scriptedObjects["pieroBike"].transform.position + Vector3.up * 0.5f, WarpZone.FixedOutboundDirection.South);
			yield return null;
		}
		if (this.arrow != null)
			Tutorial.instance.HideTempArrow();

		// Every ENEMY-tagged object that has a CharacterInput is set Blind before the player
		// object is hidden.
		foreach (GameObject enemyObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
			if (enemyObject.GetComponent<CharacterInput>() != null)
				enemyObject.GetComponent<CharacterInput>().Blind = true;
		}

		this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		this.playerObject.gameObject.SetActive(false);

		// Wait for sprite to activate...
		this.scriptedObjects["pieroBike"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);
		this.scriptedObjects["pieroBike"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
		// The on-bike zone is checked first and picks trigger 1; otherwise the south zone picks
		// trigger 2. If both zones contain the foot, trigger 1 wins.
		if (activationArea.Contains(this.playerCharacter.CharacterInput.FootPosition))
			this.scriptedObjects["pieroBike"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
		else
			this.scriptedObjects["pieroBike"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
		elapsed = 0;

		// Sfx
		AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
		// Each later use fetches the saved instance again and checks it for null, so a failed
		// creation only leaves the scene silent.
		if (AudioHelper.GetSavedInstance("bikeEngine") != null)
			AudioHelper.GetSavedInstance("bikeEngine").start();

		// Stops when the sprite state is reached or after 1.2 s. The rpm is capped at 1.16, the
		// curve point at which BikeDepart continues sampling.
		while (this.scriptedObjects["pieroBike"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite && elapsed < 1.2f) {
			if (AudioHelper.GetSavedInstance("bikeEngine") != null)
				AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", Mathf.Min(this.scooterEngineRPMCurve.Evaluate(elapsed), 1.16f));
			elapsed += Time.deltaTime;
			yield return null;
		}
	}

	IEnumerator BikeDepart() {
		this.scriptedObjects["pieroBike"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
		this.scriptedObjects["pieroBike"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
		// Starts frozen; each frame the speed is then set to speed / BIKE_MAX_SPEED, so the
		// animation reaches normal speed at top speed.
		this.scriptedObjects["pieroBike"].GetComponent<Animator>().speed = 0f;

		GameObject bike = this.scriptedObjects["pieroBike"];

		// Each waypoint lies further left and lower; the last one is 4 units left of the
		// background's minimum x, so the bike leaves the view.
		Vector2[] path = new Vector2[] {
			new Vector2(bike.transform.position.x - 1f, bike.transform.position.y - 0.05f),
			new Vector2(bike.transform.position.x - 2f, bike.transform.position.y - 0.15f),
			new Vector2(bike.transform.position.x - 3f, bike.transform.position.y - 0.35f),
			new Vector2(this.mapEngine.backgroundBounds.bounds.min.x - 4f, bike.transform.position.y - 0.55f)
		};
		int i = 0;

		float speed = 0;
		bike.GetComponent<MapObject>().footArea.enabled = false;

		float engineRpm = 0f;
		while (i < path.Length) {
			Vector2 direction = Vector2.zero;
			// A waypoint counts as reached once the bike's x is no longer greater than the
			// waypoint's x.
			while (bike.transform.position.x > path[i].x) {
				bike.GetComponent<Animator>().speed = speed / BIKE_MAX_SPEED;

				if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
					engineRpm += Time.deltaTime;
					AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", this.scooterEngineRPMCurve.Evaluate(1.16f + engineRpm));
				}

				direction = (path[i] - (Vector2)bike.transform.position).normalized;
				// Positive components are zeroed, so the bike never moves right or up, even if it
				// dips below a waypoint.
				if (direction.x > 0)
					direction.x = 0;
				if (direction.y > 0)
					direction.y = 0;
				// Each step is min(speed, 7) × deltaTime; at speed 2 and a 0.02 s frame, that is
				// 0.04 units.
				bike.transform.Translate((Vector3)(direction * Mathf.Min(speed, BIKE_MAX_SPEED) * Time.deltaTime));
				speed += Time.deltaTime * BIKE_ACCELERATION;
				// Keeps the camera following the bike.
				this.mapEngine.SetTarget(bike.transform.position);
				yield return null;
			}
			// One extra step in the last direction after the crossing; if the inner loop never
			// ran, direction is zero and nothing moves.
			bike.transform.Translate((Vector3)(direction * Mathf.Min(speed, BIKE_MAX_SPEED) * Time.deltaTime));
			i++;
			yield return null;
		}

		// Fading out
		if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
			float volume = 0f;
			AudioHelper.GetSavedInstance("bikeEngine").getVolume(out volume);
			FMOD.ATTRIBUTES_3D attr3d;
			AudioHelper.GetSavedInstance("bikeEngine").get3DAttributes(out attr3d);
			// Volume falls by 0.65 per second, so a full volume of 1 fades in about 1.54 s. The
			// source is shifted left by (1 − volume) from its starting x, about 1 unit by the end.
			while (volume > 0) {
				AudioHelper.GetSavedInstance("bikeEngine").setVolume(volume);
				AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D { position = new FMOD.VECTOR { x = attr3d.position.x - (1f - volume), y = attr3d.position.y, z = attr3d.position.z } });
				volume -= Time.deltaTime * 0.65f;
				yield return null;
			}
			// Releases the saved instance only after the volume has reached zero.
			AudioHelper.KillSavedInstance("bikeEngine");
		}
	}
}
