/*
 * Scripts a cutscene that ends the level. The player walks down past an old man, has a short
 * portrait conversation, is steered onto a scooter and hidden; the scooter then revs and rides off
 * left along fixed waypoints while credits show and the camera zooms. After that, a black screen
 * and a motion comic play, timed against the music, before the next level loads. Start runs
 * BikeApproach, BikeDepart and FullThrottleComic in strict order. They share the scriptedObjects
 * entries found in InitialSetup and two FMOD instances saved as "bikeEngine" and "throttleEngine",
 * which OnMapLeave kills.
 */
using UnityEngine;
using System.Collections;
using I2.Loc;
using FMODUnity;

public class SceneScript_e1_l0_4_bar : SceneScript {

	/// <summary>
	/// Bike speed grows by 2 per second from zero and is capped at 7 when moving, so the cap is
	/// reached after 3.5 seconds of riding.
	/// </summary>
	const float BIKE_ACCELERATION = 2f;
	const float BIKE_MAX_SPEED = 7f;

	/// <summary>
	/// The final comic wait lasts until the comic closes or the maximum passes; the music cue can
	/// end it only after the minimum.
	/// </summary>
	const float FINAL_COMIC_MAX_TIME = 20f;
	const float FINAL_COMIC_MIN_TIME = 10f;

	/// <summary>
	/// Sampled by elapsed time to drive the engine's "rpm" parameter through the rev-up and the
	/// ride.
	/// </summary>
	public AnimationCurve scooterEngineRPMCurve;
	public AnimatorOverrideController scooterRearingAnimator;
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public MotionComic.MotionComicData introCreditsMotionComic;

	IEnumerator Start() {

		yield return base.Initialize(Globals.SceneType.FootScene);

		yield return StartCoroutine(BikeApproach());

		yield return StartCoroutine(BikeDepart());

		yield return FullThrottleComic();

		// Reached only after the comic and its 2.5 second tail have finished.
		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, true, true);
	}

	protected override IEnumerator InitialSetup() {

		FindObjectsByName(new string[]{"introBike", "oldMan"});

		playerCharacter.CharacterInput.ForceWalk = true;
		playerCharacter.CharacterInput.LockGunDraw = true;

		// Turns off ricochet on each direct child of objectsRoot whose MapObject has a ricochet
		// type, and hides its ricochet area if it has one.
		foreach (Transform settings in mapEngine.objectsRoot.transform) {
			if (settings.GetComponent<MapObject>() != null && settings.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None) {

				if (settings.GetComponent<MapObject>().ricochetArea != null) {
					settings.GetComponent<MapObject>().ricochetArea.gameObject.SetActive(false);
				}

				settings.GetComponent<MapObject>().ricochetType = RicochetSurface.RicochetSurfaceType.None;
			}
		}

		// Swapped in before BikeApproach and BikeDepart set this animator's parameters and
		// triggers.
		scriptedObjects["introBike"].GetComponent<Animator>().runtimeAnimatorController = scooterRearingAnimator;

		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.5f);

		yield return null;
	}

	protected override void OnMapLeave () {
		base.OnMapLeave();

		AudioHelper.KillSavedInstance("bikeEngine");
		AudioHelper.KillSavedInstance("throttleEngine");

		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
	}

	IEnumerator BikeApproach() {

		// The player walks freely until their feet are half a unit below the old man. Any drawn
		// gun is holstered each frame by lifting the draw lock around HolsterGun and then
		// restoring it.
		while (playerCharacter.CharacterInput.FootPosition.y > scriptedObjects["oldMan"].transform.position.y - 0.5f) {
			if (playerCharacter.CharacterInput.GunDrawn) {
				playerCharacter.CharacterInput.LockGunDraw = false;
				playerCharacter.CharacterInput.HolsterGun(null, false);
				playerCharacter.CharacterInput.LockGunDraw = true;
			}
			yield return null;
		}

		// From here on, movement comes from currentAxis; zeroing it stops the walk while the
		// conversation shows.
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l0_4_bar-00"
			}
		}, () => {waitConvo = false;});

		// The Show callback clears waitConvo when the conversation closes.
		while(waitConvo) {
			yield return null;
		}

		GameUI.instance.root_IntroCredits.ShowText(
				ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_5_top"),
				ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_5_middle"),
				ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_5_bottom"), 
			playerCharacter.CharacterInput.FootPosition + new Vector3(-0.35f, -1f), playerObject.transform, Vector2.zero, 2f,
			1f, null, 1.5f,
			22, 28
		);

		// Steers the player toward the bike at half input while they are left of the bike's x plus
		// 0.2 and the bottom of their feet (foot y minus 1.15 foot radii) is still above the top
		// of the bike's footArea.
		while (	playerObject.transform.position.x < scriptedObjects["introBike"].transform.position.x + 0.2f &&
				playerCharacter.CharacterInput.FootPosition.y - playerCharacter.CharacterInput.FootRadius*1.15f > scriptedObjects["introBike"].GetComponent<MapObject>().footArea.bounds.max.y)
		{
			playerCharacter.CharacterInput.currentAxis = (Vector2)((scriptedObjects["introBike"].transform.position - playerObject.transform.position).normalized * 0.5f);
			yield return null;
		}

		playerCharacter.CharacterInput.currentAxis = Vector2.down;

		float elapsed = 0f;
		
		// Then walks straight down at half input until the feet reach that footArea top or one
		// second passes, whichever comes first.
		do {
			playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f;
			elapsed += Time.deltaTime;
			yield return null;
		} while (	playerCharacter.CharacterInput.FootPosition.y - playerCharacter.CharacterInput.FootRadius*1.15f > scriptedObjects["introBike"].GetComponent<MapObject>().footArea.bounds.max.y &&
					elapsed < 1f);

		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		playerObject.gameObject.SetActive(false);

		scriptedObjects["introBike"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);
		scriptedObjects["introBike"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
		scriptedObjects["introBike"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

		AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
		AudioHelper.GetSavedInstance("bikeEngine").start();

		elapsed = 0f;
		// Revs the engine along the curve for up to 1.2 seconds, stopping early once the animator
		// is in the PermanentSprite state; the null check lets the loop go on if the instance is
		// gone.
		while (scriptedObjects["introBike"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite && elapsed < 1.2f) {

			if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
				AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", this.scooterEngineRPMCurve.Evaluate(elapsed));
			}
			elapsed += Time.deltaTime;

			yield return null;
		}
	}

	IEnumerator BikeDepart() {

		// Leaves the one-shot hold, selects loop 2 and sets its playback speed to zero until the
		// bike starts moving.
		scriptedObjects["introBike"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
		scriptedObjects["introBike"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
		scriptedObjects["introBike"].GetComponent<Animator>().SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, 0f);

		GameObject biker = scriptedObjects["introBike"];

		// Waypoints lie left of the bike's start: 1, 2 and 3 units left while dropping 0.05, 0.15
		// and 0.35, then 4 units past the background's left edge. A start of (10, 0) gives (9,
		// -0.05), (8, -0.15), (7, -0.35) and (minX - 4, -0.55).
		Vector2[] targets = new Vector2[]{
			new Vector2(biker.transform.position.x - 1f, biker.transform.position.y - 0.05f),
			new Vector2(biker.transform.position.x - 2f, biker.transform.position.y - 0.15f),
			new Vector2(biker.transform.position.x - 3f, biker.transform.position.y - 0.35f),
			new Vector2(mapEngine.backgroundBounds.bounds.min.x - 4f, biker.transform.position.y - 0.55f)
		};

		int currentTarget = 0;
		float speed = 0f;
		biker.GetComponent<MapObject>().footArea.enabled = false;

		// Picks up the rev curve near where BikeApproach stopped and idles it for two more
		// seconds, from 1.16 to about 3.16, before the ride; the offset keeps rising during the
		// ride.
		float initialPlayOffset = 1.16f;
		if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
			while (initialPlayOffset < 3.1599998f) {

				if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
					AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", this.scooterEngineRPMCurve.Evaluate(initialPlayOffset));
				}
				initialPlayOffset += Time.deltaTime;

				yield return null;
			}
		}

		GameUI.instance.root_IntroCredits.ShowText(
			ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_6_top"),
			ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_6_middle"),
			ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_6_bottom"), 
			new Vector3(mapEngine.backgroundBounds.bounds.min.x + 3.25f, -1.6f), biker.transform, Vector2.zero, 4f,
			-0.75f, null, 2.5f,
			28, 34
		);

		biker.transform.Find("ExhaustSmoke").gameObject.SetActive(true);

		while (currentTarget < targets.Length) {

			Vector2 direction = Vector2.zero;

			// Set once per waypoint from the speed at arrival. Full animation speed comes at speed
			// 1.75, and speed 0.875 gives 0.5.
			scriptedObjects["introBike"].GetComponent<Animator>().SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.SpeedMultiplier, Mathf.Min(speed / 1.75f, 1f));

			// A segment ends only on x. Direction is clamped so the bike never moves right or up.
			while (biker.transform.position.x > targets[currentTarget].x) {

				if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
					initialPlayOffset += Time.deltaTime;
					AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", this.scooterEngineRPMCurve.Evaluate(initialPlayOffset));
				}

				direction = (targets[currentTarget] - (Vector2)biker.transform.position).normalized;
				if (direction.x > 0) {
					direction.x = 0;
				}
				if (direction.y > 0) {
					direction.y = 0;
				}

				// Moves by the speed from before this frame's increase, capped at BIKE_MAX_SPEED.
				biker.transform.Translate(direction * Mathf.Min(speed, BIKE_MAX_SPEED) * Time.deltaTime);

				speed += Time.deltaTime * BIKE_ACCELERATION;

				mapEngine.SetTarget(biker.transform.position);

				// On the last segment the zoom eases toward the X2 size. The size after the X2
				// call is read, then replaced by a lerp from the size the previous frame left.
				// lerpFactor is 0 at the third waypoint's x and 1 at the final one; halfway
				// between them it is 0.5.
				if (currentTarget == targets.Length-1) {
					float sizeLastStep = mapEngine.MapCamera.orthographicSize;

					mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

					float sizeX2Step = mapEngine.MapCamera.orthographicSize;

					float lerpFactor = 1f - ((biker.transform.position.x - targets[targets.Length-1].x)/(targets[targets.Length-2].x - targets[targets.Length-1].x));

					mapEngine.ChangeCameraZoom(Mathf.Lerp(sizeLastStep, sizeX2Step, lerpFactor));
				}

				yield return null;
			}

			// Takes one more step with the last direction; if the inner loop never ran, direction
			// is zero and nothing moves.
			biker.transform.Translate(direction * Mathf.Min(speed, BIKE_MAX_SPEED) * Time.deltaTime);
			currentTarget += 1;

			// Once the second waypoint is passed, the second one-shot is triggered and held.
			if (currentTarget == 2) {
				biker.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
				biker.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
			}

			yield return null;
		}

		// Fades the engine at 0.45 per second down to 0.15, then at 0.05 per second, sliding its
		// 3D position left by the volume lost. From full volume this takes about 1.9 s plus 3 s.
		// The loop ends early if the instance disappears.
		float initialVolume = 1f;
		if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
			AudioHelper.GetSavedInstance("bikeEngine").getVolume(out initialVolume);

			FMOD.ATTRIBUTES_3D attr;
			AudioHelper.GetSavedInstance("bikeEngine").get3DAttributes(out attr);

			while (initialVolume > 0 && AudioHelper.GetSavedInstance("bikeEngine") != null) {

				AudioHelper.GetSavedInstance("bikeEngine").setVolume(initialVolume);

				AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D{
					position = new FMOD.VECTOR{ x = attr.position.x - (1f - initialVolume), y = attr.position.y, z = attr.position.z}
				});

				if (initialVolume > 0.15f) {
					initialVolume -= Time.deltaTime * 0.45f;
				} else {
					initialVolume -= Time.deltaTime * 0.05f;
				}

				yield return null;
			}

			AudioHelper.KillSavedInstance("bikeEngine");
		}
	}

	IEnumerator FullThrottleComic() {

		// Marks story level 0 complete before the comic, then covers the screen with solid black.
		SessionManagement.GameFlow.CurrentSession.SetStoryLevelCompletion(0, true);
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);

		yield return new WaitForSeconds(0.75f);

		// The throttle sound starts silent at rpm 0.8 and is faded in later.
		AudioHelper.SaveInstance("throttleEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
		AudioHelper.GetSavedInstance("throttleEngine").setParameterValue(AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.8f);
		AudioHelper.GetSavedInstance("throttleEngine").setVolume(0f);
		AudioHelper.GetSavedInstance("throttleEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D{
			position = new FMOD.VECTOR{ x = (-1f)  - (0f)}
		});
		AudioHelper.GetSavedInstance("throttleEngine").start();

		int currentMusicPosition = SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPosition();
		float elapsed = 0f;

		// Picks the smallest break at or above the music position from 157075, 148350, 139625,
		// 130900, 122175 and 113450; a position of 125000 gives 130900. Past 157075 it stays
		// 157075, and the wait below ends at once.
		int closestGuitarTimeBreak = 157075;
		for (int time = 157075; time > 104725; time -= 8725) {
			if (time >= currentMusicPosition) {
				closestGuitarTimeBreak = time;
			}
		}

		// Waits for the music to reach that break, giving up after 8.725 seconds.
		while (currentMusicPosition < closestGuitarTimeBreak && elapsed < 8.725f) {
			currentMusicPosition = SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPosition();

			elapsed += Time.deltaTime;
			yield return null;
		}


		motionComic.rootObject.SetActive(true);
		motionComic.Initialize(introCreditsMotionComic, MotionComic.MotionComicController.MotionComicOnScreenMode.StandAlone, Color.black, true);
		

		bool countingComic = false;
		elapsed = 0f;
		// For 7.8 seconds the throttle rises at 0.25 per second until it reaches 0.5 at 2 s. Music
		// part 7 is requested once, as soon as the next break is within 8725 of the position; if
		// that never happens, it is requested after the loop.
		while (true) {

			if (elapsed >= 7.8f) {
				break;
			}

			AudioHelper.GetSavedInstance("throttleEngine").setVolume(Mathf.Min(elapsed*0.25f, 0.5f));

			currentMusicPosition = SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPosition();
			closestGuitarTimeBreak = 157075;
			for (int time = 157075; time > 104725; time -= 8725) {
				if (time >= currentMusicPosition) {
					closestGuitarTimeBreak = time;
				}
			}

			if (!countingComic && closestGuitarTimeBreak - currentMusicPosition <= 8725) {
				SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(7, true);
				countingComic = true;
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		if (!countingComic) {
			SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(7, true);
		}

		bool waitMusic = true;
		// The callback clears waitMusic whether or not the wait timed out.
		SingletonMonoBehaviour<MusicPlayer>.instance.WaitPlaybackTime(185000, FINAL_COMIC_MAX_TIME, (timedOut) => {
			waitMusic = false;
		});

		elapsed = 0f;
		// Throttle volume falls by 0.0625 per second from 0.5 and holds at 0.2 from 4.8 s onward.
		while (motionComic.gameObject.activeSelf && motionComic.rootObject.activeSelf && elapsed < FINAL_COMIC_MAX_TIME && (waitMusic || elapsed < FINAL_COMIC_MIN_TIME)) {

			AudioHelper.GetSavedInstance("throttleEngine").setVolume(Mathf.Max(0.5f - (0.5f*elapsed*0.125f), 0.2f));

			elapsed += Time.deltaTime;
			yield return null;
		}



		elapsed = 0f;

		// The comic then fades to black over one second while the throttle volume drops linearly
		// from its current value to zero; overlay alpha equals elapsed.
		float initialVolume = 0.2f;
		AudioHelper.GetSavedInstance("throttleEngine").getVolume(out initialVolume);
		while (elapsed < 1f) {

			AudioHelper.GetSavedInstance("throttleEngine").setVolume(Mathf.Max(initialVolume - (initialVolume*elapsed), 0f));

			elapsed += Time.deltaTime;

			motionComic.foregroundOverlay.gameObject.SetActive(true);
			motionComic.foregroundOverlay.color = new Color(0f, 0f, 0f, elapsed);

			yield return null;
		}

		// CleanUp runs only if the comic root is still active, since it may already have been
		// deactivated.
		if (motionComic.rootObject.activeSelf) {
			motionComic.CleanUp();
		}
		AudioHelper.KillSavedInstance("throttleEngine");

		yield return new WaitForSeconds(2.5f);
	}

}
