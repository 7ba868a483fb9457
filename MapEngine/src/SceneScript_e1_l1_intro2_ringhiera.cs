/*
 * Runs an on-foot cutscene: a conversation, a walk to a parked bike, and the bike riding off
 * screen, after which the screen fades to black and the next level loads. Start runs
 * TorineseConvo, BikeApproach and BikeDepart in that order, with a level-skip listener running
 * beside them. All three rely on scriptedObjects entries found in InitialSetup. BikeDepart must
 * follow BikeApproach, because BikeApproach creates the saved "bikeEngine" sound and freezes the
 * bike's animator. OnMapLeave kills that sound if the map is left before the fade ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ringhiera e1_l1_intro2
/// </summary>
public class SceneScript_e1_l1_intro2_ringhiera : SceneScript
{
	/// <summary>
	/// Gives the engine "rpm" value over time. BikeApproach samples it from 0 to 1.2 s, capped at
	/// 1.16, and BikeDepart continues it from 1.16 upward.
	/// </summary>
	public AnimationCurve scooterEngineRPMCurve;

	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	/// <summary>
	/// Speed rises 2 m/s every second, so the bike needs 3.5 s to reach the 7 m/s top speed.
	/// </summary>
	const float BIKE_ACCELERATION = 2f;       // in m/s/s;
	const float BIKE_MAX_SPEED = 7.0f;        // in m/s;

	/// <summary>
	/// Kept as a field so the tutorial arrow is created at most once and can be hidden when the
	/// player reaches the bike.
	/// </summary>
	PooledObject arrow;

	IEnumerator Start ()
	{
		yield return base.Initialize(Globals.SceneType.FootScene);

		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 1));

		//Call cutscene functions
		yield return TorineseConvo();
		yield return BikeApproach();
		yield return BikeDepart();

		// The overlay goes fully black before the music fades and the level loads behind it.
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);

		yield return new WaitForSeconds(1f);

		MusicPlayer.instance.FadeOutMusic(2f);

		yield return new WaitForSeconds(2f);

		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, true, true);
	}

	protected override void OnMapLeave()
	{
		base.OnMapLeave();
		AudioHelper.KillSavedInstance("bikeEngine");
	}

	protected override IEnumerator InitialSetup ()
	{
		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;

		// Later steps index "introBike" without a ContainsKey check, so it has to be found here.
		FindObjectsByName(new string[]{ "introBike", "torinese" });

		// Clears the static event flags stored on the intro1 scene script, so those events count
		// as not yet shown.
		SceneScript_e1_l1_intro1_ringhiera.eventShown_bartenderQuote1 = false;
		SceneScript_e1_l1_intro1_ringhiera.eventShown_bartenderQuote2 = false;
		SceneScript_e1_l1_intro1_ringhiera.eventShown_bossIntro = false;
		SceneScript_e1_l1_intro1_ringhiera.eventShown_bossConvo = false;
		yield return null;
	}

	IEnumerator TorineseConvo()
	{
		// Retries the lookup. If "torinese" is still missing, the whole conversation is skipped.
		if (!scriptedObjects.ContainsKey("torinese"))
		{
			FindObjectByName("torinese", "torinese");
		}
		if (scriptedObjects.ContainsKey("torinese"))
		{
			// A 2 x 1.5 area centred 0.25 right of and 1 below the NPC. With the NPC at (10, 5),
			// it spans x 9.25 to 11.25 and y 3.25 to 4.75.
			Rect torineseActivatioRect = new Rect{ size = new Vector2(2f, 1.5f), center = scriptedObjects["torinese"].transform.position + new Vector3 (0.25f, -1f)};
			while (!torineseActivatioRect.Contains(playerCharacter.CharacterInput.FootPosition))
			{
				yield return null;
			}

			playerCharacter.CharacterInput.SwitchToScriptedMode ();
			playerCharacter.CharacterInput.SetLookingDirection (Mathf.PI, false);

			// The close callback clears this flag, and the loop below polls it once per frame.
			bool waitConvo = true;
			motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
				new MotionComicRPGConvo.RPGCOnvoData {left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro2_ringhiera-00" },
				new MotionComicRPGConvo.RPGCOnvoData { left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l1_intro2_ringhiera-01" } 
			}, 
				() =>
				{
					waitConvo = false;
				});
			while (waitConvo)
				yield return null;

			//Restore player control
			playerCharacter.CharacterInput.RestoreFromScriptedMode ();
			// Aims just below the bike so the player is turned toward it.
			playerCharacter.CharacterInput.SetAimTarget(scriptedObjects["introBike"].transform.position + Vector3.down * 0.5f);
		}
	}

	IEnumerator BikeApproach()
	{
		// WaitUntil the player steps next to the bike
		float elapsed = 0f;

		// Two 0.3 x 0.4 zones, centred 0.1 and 0.6 below the bike. The zone the player enters
		// chooses the mount animation.
		Rect activationArea = new Rect(){ size = new Vector2(0.3f, 0.4f), center = scriptedObjects["introBike"].transform.position + new Vector3(0f, -0.1f)};
		Rect activationArea_South = new Rect(){ size = new Vector2(0.3f, 0.4f), center = scriptedObjects["introBike"].transform.position + new Vector3(0f, -0.6f)};

		while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition) && !activationArea_South.Contains(playerCharacter.CharacterInput.FootPosition))
		{
			elapsed += Time.deltaTime;
			// The arrow appears only after a quarter second without reaching the bike.
			if (arrow == null && elapsed >= 0.25f)
			{
				arrow = Tutorial.instance.ShowTempArrow(scriptedObjects["introBike"].transform.position + Vector3.up, WarpZone.FixedOutboundDirection.South);
			}
			yield return null;
		}

		if (arrow != null)
		{
			Tutorial.instance.HideTempArrow();
		}

		// Zeroes the input axis so no leftover movement carries into scripted mode.
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		playerCharacter.CharacterInput.SwitchToScriptedMode();

		// The player object is not reactivated anywhere in this script.
		playerObject.gameObject.SetActive(false);

		scriptedObjects["introBike"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 0);
		scriptedObjects["introBike"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);

		// If both zones contain the feet, the near zone wins and OneShotTrigger1 fires. Otherwise
		// OneShotTrigger2 fires.
		if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
		{
			scriptedObjects["introBike"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
		}
		else
		{
			scriptedObjects["introBike"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
		}

		// Start playing the bike ignition, then start the animation and wait until the PermanentSprite state is on
		elapsed = 0f;

		AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
		if (AudioHelper.GetSavedInstance("bikeEngine")  != null)
		{
			AudioHelper.GetSavedInstance("bikeEngine").start();
		}

		// Stops when the animator reaches PermanentSprite or after 1.2 s, whichever comes first.
		while ( scriptedObjects["introBike"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite
			&& elapsed < 1.2f)
		{
			// Apply the bike engine RPM curve
			if (AudioHelper.GetSavedInstance("bikeEngine") != null)
			{
				// The cap at 1.16 matches the point where BikeDepart resumes the curve.
				AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", Mathf.Min(scooterEngineRPMCurve.Evaluate(elapsed), 1.16f));
			}
			elapsed += Time.deltaTime;

			yield return null;
		}

		// Freeze the bike into the PermanentSprite state
		scriptedObjects["introBike"].GetComponent<Animator>().speed = 0f;
	}

	IEnumerator BikeDepart()
	{
		// Switches to loop 2. The animator speed, frozen at 0 earlier, is driven again inside the
		// movement loop.
		scriptedObjects["introBike"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
		scriptedObjects["introBike"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
		GameObject bike = scriptedObjects["introBike"];

		// Three waypoints 1, 2 and 3 units to the right, each lower than the last, then a final
		// one 4 units past the background's right edge.
		Vector2[] paths = {
			new Vector2(bike.transform.position.x + 1, bike.transform.position.y - 0.05f),
			new Vector2(bike.transform.position.x + 2, bike.transform.position.y - 0.15f),
			new Vector2(bike.transform.position.x + 3, bike.transform.position.y - 0.35f),
			new Vector2(mapEngine.backgroundBounds.bounds.max.x + 4, bike.transform.position.y - 0.55f)
		};

		int currentPath = 0;
		float currentBikeSpeed = 0f;

		bike.GetComponent<MapObject>().footArea.enabled = false;
		bike.transform.Find("ExhaustSmoke").gameObject.SetActive(true);

		float currentRPM = 0f;
		while (currentPath < paths.Length)
		{
			Vector2 travelDir = Vector2.zero;
			// Only x is tested, so a waypoint counts as reached once the bike passes it
			// horizontally.
			while (bike.transform.position.x < paths[currentPath].x)
			{
				// Speed keeps growing without a cap, so after 3.5 s the animation plays faster
				// than 1x.
				scriptedObjects["introBike"].GetComponent<Animator>().speed = currentBikeSpeed / BIKE_MAX_SPEED;

				// Apply the bike engine RPM curve
				if (AudioHelper.GetSavedInstance("bikeEngine") != null)
				{
					currentRPM += Time.deltaTime;
					AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", scooterEngineRPMCurve.Evaluate(1.16f + currentRPM));
				}

				travelDir = (paths[currentPath] - (Vector2)bike.transform.position).normalized;

				// Clamp x axis to [0, +inf)
				if (travelDir.x < 0)
					travelDir.x = 0;

				// Clamp y axis to (-inf, 0]
				if (travelDir.y > 0)
					travelDir.y = 0;

				bike.transform.Translate(travelDir * Mathf.Min(currentBikeSpeed, BIKE_MAX_SPEED) * Time.deltaTime);

				// After 1 s the speed is 2. Movement uses min(speed, 7), so the uncapped value
				// only affects animator speed and the camera.
				currentBikeSpeed += Time.deltaTime * BIKE_ACCELERATION;

				// Lerp clamps t, so the camera fully follows x at speed 3.5 (after 1.75 s) and
				// fully follows y at speed 7 (after 3.5 s).
				mapEngine.SetTarget(new Vector2(Mathf.Lerp(mapEngine.MapCamera.transform.position.x, bike.transform.position.x, currentBikeSpeed/3.5f), Mathf.Lerp(mapEngine.MapCamera.transform.position.y, bike.transform.position.y, currentBikeSpeed/BIKE_MAX_SPEED)));

				yield return null;
			}

			// One extra step along the last direction before moving to the next waypoint.
			bike.transform.Translate(travelDir * Mathf.Min(currentBikeSpeed, BIKE_MAX_SPEED) * Time.deltaTime);

			currentPath++;

			yield return null;
		}

		// Fade out engine sound
		float volume;
		FMOD.ATTRIBUTES_3D engineAttributes;

		if (AudioHelper.GetSavedInstance("bikeEngine") != null)
		{
			AudioHelper.GetSavedInstance("bikeEngine").getVolume(out volume);
			AudioHelper.GetSavedInstance("bikeEngine").get3DAttributes(out engineAttributes);

			while (volume > 0 && AudioHelper.GetSavedInstance("bikeEngine") != null)
			{
				AudioHelper.GetSavedInstance("bikeEngine").setVolume(volume);
				// Moves the sound left by (1 - volume) from its saved position. At volume 0.4 it
				// is 0.6 left.
				AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D() { position = new FMOD.VECTOR() { x = engineAttributes.position.x - (1f - volume), y = engineAttributes.position.y, z = engineAttributes.position.z }});

				// Starting from volume 1, the fade lasts about 1.54 s.
				volume -= Time.deltaTime * 0.65f;
				yield return null;
			}
			AudioHelper.KillSavedInstance("bikeEngine");
		}
	}
}
