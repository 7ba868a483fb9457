/*
 * Runs a tram scene in fixed order: wait for the party to step near the tram, hold a timed enemy
 * shootout, then carry the player on a short tram ride that ends in a crash. During the shootout,
 * enemies spawn about once a second into free shooting points. Each enemy is handled by its own
 * coroutine, which frees its point when it dies. The positionAssigned array is that shared slot
 * table, so InitialSetup must size it before the shootout starts.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l2_2a_deposito : SceneScript {
	/// <summary>
	/// These are the shooting spots, one per positionAssigned slot; a spawned shooter walks to the
	/// spot at its slot index.
	/// </summary>
	Vector2[] TramEnemyShootingPoints = {
		new Vector2(-1.353f, -1.937f),
		new Vector2( 0.188f, -2.625f),
		new Vector2( 1.894f, -2.221f),
		new Vector2( 3.252f, -2.836f),
		new Vector2( 4.564f, -2.019f),
	};
	const float TRAM_SHOOTOUT_SPAWN_INTERVAL = 1f;
	const int TRAM_SHOOTOUT_SPAWN_COUNT = 10;

	/// <summary>
	/// An entry is true while a living shooter holds that point. TramShootout sets it and
	/// HandleTramShooter clears it on death.
	/// </summary>
	bool[] positionAssigned;
	bool tutorialShown;

	IEnumerator Start() {
		yield return base.Initialize(Globals.SceneType.FootScene);

		yield return StartCoroutine(WaitTramShootoutActivation());

		yield return StartCoroutine(TramShootout());

		yield return StartCoroutine(TramMoving());
	}

	override protected IEnumerator InitialSetup() {
		// Later code reads these three names from scriptedObjects.
		FindObjectsByName("shootoutTram", "stopTram", "tramShootoutSpawner_1");

		positionAssigned = new bool[TramEnemyShootingPoints.Length];
		StartCoroutine(LightSwitch(false));

		bool showTutorial = !SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Molotov;

		if (showTutorial) {
			Tutorial.instance.StartCoroutine(
				Tutorial.instance.MolotovTutorial(playerCharacter, null, (bool success) => {
					if (success) {
						SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Molotov = true;
					}
				}
				)
			);
		}

		yield return null;
	}

	IEnumerator WaitTramShootoutActivation() {
		Rect activationArea = new Rect ();

		// Size is set before center because Unity's Rect size setter keeps the minimum corner
		// fixed. Setting size afterwards would shift the area off the tram.
		activationArea.size = new Vector2 (5.74f, 1f);
		activationArea.center = (Vector2)scriptedObjects["shootoutTram"].transform.position + Vector2.down * 0.7f;

		// The player's feet must be inside the area, and so must the sidekick's if one exists.
		while (
			!activationArea.Contains (playerCharacter.CharacterInput.FootPosition) ||
			(FindSidekick() != null && !activationArea.Contains (FindSidekick().CharacterInput.FootPosition))
		) {
			yield return null;
		}
	}

	IEnumerator TramShootout() {
		mapEngine.ChangeBorderBoundsDirect(0f, -2.19f, 11.55f, 6.5f);

		MoveCamera (new Vector2 (5.57f, -2.7f), 1f, null, 2f, true);

		EnableCameraCursorTarget (false, false);

		bool finished = false;

		// Living enemies left of the background bounds are killed, and those standing below the
		// tram's y are sent off screen downward.
		foreach (GameObject go in GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY)) {
			GameCharacter chara = go.GetComponent <GameCharacter> ();

			if (chara != null && chara.Health != null && chara.Health.HitPoints > 0) {
				if (chara.transform.position.x < mapEngine.backgroundBounds.bounds.min.x) {
					chara.CharacterInput.KillCharacter ();
				} else if (chara.CharacterInput.FootPosition.y < scriptedObjects["shootoutTram"].transform.position.y) {
					GoOutOfScreen (chara.CharacterInput, Vector2.down, true, true);
				}
			}
		}

		Tutorial.instance.HideActivePopup (true);

		StartCoroutine(LightSwitch(true));
		MusicPlayer.instance.ChangeMusicPart (4, false);

		float spawnTimeout = TRAM_SHOOTOUT_SPAWN_INTERVAL;
		int spawnCount = 0;

		// The target is never below 10. A factor of 1.5 gives ceil(15) = 15, while 0.5 gives 5,
		// which is raised to 10. A sidekick doubles the result, for example to 30.
		int targetSpawnCount = Mathf.Max (TRAM_SHOOTOUT_SPAWN_COUNT, Mathf.CeilToInt (TRAM_SHOOTOUT_SPAWN_COUNT * GameSettings.GetDifficultyFactor ()));

		if (FindSidekick () != null) {
			targetSpawnCount *= 2;
		}

		while (!finished) {
			spawnTimeout -= Time.deltaTime;

			if (spawnTimeout < 0f) {
				spawnTimeout = TRAM_SHOOTOUT_SPAWN_INTERVAL;

				// The spawner picks a random slot, and if it is taken, the lowest free one
				// instead. For example, with slots 0 and 1 taken, a roll of 1 becomes 2. If all
				// five are taken, nothing spawns and the count stays put until a shooter dies.
				int spawnPoint = UnityEngine.Random.Range (0, positionAssigned.Length);

				if (positionAssigned [spawnPoint]) {
					spawnPoint = -1;

					for (int i = 0; i < positionAssigned.Length && spawnPoint == -1; ++i) {
						if (!positionAssigned [i]) {
							spawnPoint = i;
						}
					}
				}

				if (spawnPoint != -1) {
					positionAssigned [spawnPoint] = true;

					GameCharacter sp = SpawnSingleCharacter ("tramShootoutSpawner_1", "enemy", null);

					StartCoroutine (HandleTramShooter (sp, spawnPoint));

					if (spawnCount == 0) {
						sp.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_2_deposito-00"), 3.5f, true);
					}

					spawnCount += 1;

					// The loop ends after enough spawns, not kills; the wait below covers the
					// survivors.
					if (spawnCount >= targetSpawnCount) {
						finished = true;
					}
				}
			}

			yield return null;
		}

		CharacterSpawner sp1 = scriptedObjects["tramShootoutSpawner_1"].GetComponent <CharacterSpawner> ();

		while (sp1.SomeoneStillAlive) {
			yield return null;
		}

		mapEngine.DisableCameraBoundCheck = false;

		EnableCameraCursorTarget (true, true);

		mapEngine.ChangeBorderBounds(1f, 1f, 0.5f, 0.5f);
	}

	IEnumerator TramMoving() {
		Rect activationArea = new Rect ();

		// This area is wider than the activation area but shares its center.
		activationArea.size = new Vector2 (6.8f, 1f);
		activationArea.center = (Vector2)scriptedObjects["shootoutTram"].transform.position + Vector2.down * 0.7f;

		while (
			!activationArea.Contains (playerCharacter.CharacterInput.FootPosition) ||
			(FindSidekick() != null && !activationArea.Contains (FindSidekick().CharacterInput.FootPosition))
		) {
			yield return null;
		}

		playerCharacter.CharacterInput.SwitchToScriptedMode ();

		playerCharacter.CharacterInput.HolsterGun (null, false);
		playerCharacter.CharacterInput.SetLookingDirection (0f, false);

		yield return new WaitForSeconds (1f);

		if (playerCharacter.CharacterInput.IsDucking || playerCharacter.CharacterInput.Animator.GetBool (Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed)) {
			playerCharacter.CharacterInput.Animator.SetBool (Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
		}

		// The player ignores the tram's foot-area colliders during the ride, and the colliders are
		// restored at the end.
		Collider2D[] colliders = scriptedObjects["shootoutTram"].GetComponent <MapObject> ().footArea.GetComponentsInChildren <Collider2D> ();
		bool waitMove;

		for (int i = 0; i < colliders.Length; ++i) {
			playerCharacter.CharacterInput.IgnoreCollision (colliders [i], true);
		}

		waitMove = true;

		// The callback clears waitMove, and the loop polls it each frame.
		GoTo(playerCharacter, new Vector2(activationArea.max.x, activationArea.center.y), true, 5f, () => { waitMove = false; });

		while (waitMove) {
			yield return null;
		}

		playerCharacter.CharacterInput.SetLookingDirection (0f, false);

		if (playerCharacter.CharacterInput.GunDrawn) {
			playerCharacter.CharacterInput.HolsterGun (null, false);
		}

		yield return new WaitForSeconds (1.2f);

		// The brake sound starts silent, and its volume then follows tram speed, capped at 1.
		FMOD.Studio.EventInstance sound = AudioHelper.CreateInstance (AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE);

		if (sound != null) {
			sound.setVolume (0f);
			sound.start ();
		}

		yield return new WaitForSeconds (0.5f);

		float tramStartingX = scriptedObjects["shootoutTram"].transform.position.x;
		float elapsed = 0f;
		float tramSpeed = 0f;

		// Speed grows by 0.2 per second, so distance is 0.1·t². The 0.55 limit is reached near t ≈
		// 2.35 s at speed ≈ 0.47, before the 3 s cap. The player is moved by the same amount so
		// they ride along.
		while (scriptedObjects["shootoutTram"].transform.position.x - tramStartingX < 0.55f && elapsed < 3f) {
			scriptedObjects["shootoutTram"].transform.Translate (Vector2.right * Time.deltaTime * tramSpeed);
			playerCharacter.transform.Translate (Vector2.right * Time.deltaTime * tramSpeed);

			tramSpeed += Time.deltaTime * 0.2f;
			elapsed += Time.deltaTime;

			if (sound != null) {
				sound.setVolume (Mathf.Min (tramSpeed, 1f));
			}

			yield return null;
		}

		if (sound != null) {
			sound.stop (FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
		}

		AudioHelper.PlaySound (AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, playerCharacter.transform.position);

		elapsed = 0f;

		// After the crash, stopTram takes 55% of the speed (about 0.26) and slows by 0.175 per
		// second, about 1.5 s. The loop lasts at least 1 s.
		tramSpeed *= 0.55f;

		while (elapsed < 1f || tramSpeed > 0f) {
			if (tramSpeed > 0f) {
				scriptedObjects["stopTram"].transform.Translate (Vector2.right * Time.deltaTime * tramSpeed);
			}

			tramSpeed -= Time.deltaTime * 0.175f;
			elapsed += Time.deltaTime;

			yield return null;
		}

		waitMove = true;

		// The player is walked to 2 units left of the tram sprite's right edge.
		GoTo(playerCharacter, new Vector2(scriptedObjects["shootoutTram"].GetComponent <SpriteRenderer> ().bounds.max.x - 2f, activationArea.center.y), true, 3f, () => { waitMove = false; });

		while (waitMove) {
			yield return null;
		}

		// This fallback places the player inside the area if the walk ended outside it.
		if (!activationArea.Contains (playerCharacter.CharacterInput.FootPosition)) {
			playerCharacter.transform.position = activationArea.center + Vector2.up * 0.4f;
		}

		playerCharacter.CharacterInput.RestoreFromScriptedMode ();

		playerCharacter.CharacterInput.EnableFootCollision (true);

		colliders = scriptedObjects["shootoutTram"].GetComponent <MapObject> ().footArea.GetComponentsInChildren <Collider2D> ();

		for (int i = 0; i < colliders.Length; ++i) {
			playerCharacter.CharacterInput.IgnoreCollision (colliders [i], false);
		}

		CharacterSpawner[] spawners = mapEngine.objectsRoot.GetComponentsInChildren <CharacterSpawner> ();

		// Triggered spawners above the area center are reset, with one frame yielded after each
		// reset.
		foreach (CharacterSpawner spawner in spawners) {
			if (spawner.triggered) {
				if (spawner.transform.position.y > activationArea.center.y) {
					spawner.triggered = false;

					yield return null;
				}
			}
		}
	}

	/// <summary>
	/// The shooter is scripted and invulnerable while entering. It walks down until 1 unit below
	/// the camera top, then goes to its point. Only then is it made vulnerable and given normal
	/// control. It frees its slot once its hit points reach 0.
	/// </summary>
	IEnumerator HandleTramShooter(GameCharacter chara, int assignedPosition) {
		chara.CharacterInput.SwitchToScriptedMode ();

		if (!chara.CharacterInput.GunDrawn) {
			chara.CharacterInput.DrawGun (null, false);
		}

		chara.Health.Invulnerable = true; 

		float cameraTop = GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y - 1f;

		while (chara.transform.position.y > cameraTop) {
			chara.CharacterInput.currentAxis = Vector2.down;

			yield return null;
		}

		bool wait = true;

		chara.CharacterInput.currentAxis = Vector2.zero;

		GoTo(chara, TramEnemyShootingPoints[assignedPosition], false, 3f, () => { wait = false; } );

		while (wait) {
			yield return null;
		}

		chara.Health.Invulnerable = false;

		chara.CharacterInput.RestoreFromScriptedMode ();

		while (chara.Health.HitPoints > 0) {
			yield return null;
		}

		positionAssigned [assignedPosition] = false;
	}

	/// <summary>
	/// This affects only lights named scriptedLight, and they are fetched again every frame.
	/// </summary>
	IEnumerator LightSwitch(bool lightsOn) {
		if (lightsOn) {
			AudioHelper.PlaySound (AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_SPOTLIGHT);
		}

		float progress = 0f;

		int repetition = 0;

		while (progress < 1f) {
			LightSource[] lightSources = mapEngine.lightSourcesRoot.GetComponentsInChildren <LightSource> ();

			foreach (LightSource lightSource in lightSources) {
				if (lightSource.gameObject.name == "scriptedLight") {
					if (!lightsOn) {
						// progress is shared across all matching lights and advances once per
						// light, so several lights fade out faster together.
						progress += Time.deltaTime;

						if (progress < 1f) {
							lightSource.SetIntensity (1f - progress);
						} else {
							lightSource.Switch (false);
						}
					} else {
						if (!lightSource.enabled) {
							lightSource.Switch (true);
						}

						lightSource.SetIntensity (progress);

						// The first pass climbs at 1 per second and takes about 1 s. It then drops
						// to 0.25 once and climbs at 2 per second (about 0.375 s), giving a single
						// flicker before full light.
						progress += Time.deltaTime * 0.5f * ((repetition + 1) * 2);

						if (progress >= 1f && repetition < 1) {
							progress = 0.25f;
							repetition += 1;
						}
					}
				}
			}

			yield return null;
		}
	}
}
