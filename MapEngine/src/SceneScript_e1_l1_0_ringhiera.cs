/*
 * Scripts one on-foot level as a set of Unity coroutines. Start waits for base initialization and
 * then branches. On a fresh entry (no checkpoint position) it plays the scooter intro and the
 * prelude conversation and starts ambient NPC chatter, while on a checkpoint reload it skips them
 * and sets the scenery to its later state. Both paths then run the strangle and vault tutorials in
 * order, trigger the last enemy's quote, walk the player through the green door and load the next
 * level. Local warps save checkpoints and start staged events, and any enemy spotting the player
 * runs PlayerSpot_, which ends in a scene restart. The static tutorialCompleted_Strangle map and
 * originalPlayerSpeed are the state shared between these paths.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SceneScript_e1_l1_0_ringhiera : SceneScript {
	/// <summary>
	/// Level loaded by Start once the player has gone through the green door.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public MotionComic.MotionComicData preludeData;

	/// <summary>
	/// Player speed before the 15% walk boost applied in InitialSetup on a fresh entry. It stays 0
	/// on a checkpoint reload, so the restore in OnPlayerWarpComplete (guarded by &gt; 0) is
	/// skipped then.
	/// </summary>
	float originalPlayerSpeed;
	/// <summary>
	/// Static, so entries outlive this component instance. Only the presence of a key matters; the
	/// value is always true. It is reset in OnMapLeave and just before loading the next level.
	/// </summary>
	static Dictionary<string, bool> tutorialCompleted_Strangle = new Dictionary<string, bool> ();

	/// <summary>
	/// Unity runs Start as a coroutine, so each yield return below holds the scene script at that
	/// step while the other started coroutines keep running.
	/// </summary>
	IEnumerator Start()
	{
		// Nothing below may touch playerCharacter, scriptedCharacters or scriptedObjects until
		// this has finished.
		yield return base.Initialize (Globals.SceneType.FootScene);

		// No stored checkpoint position means the level was entered from the start rather than
		// reloaded after a restart.
		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue) {
			// -- Force sidekick spawn AFTER player falls -- //
			if (sidekickSpawner != null)
				sidekickSpawner.ForbiddenZone = true;

			// -- Intro -- //
			yield return StartCoroutine (Intro ());

			// This and the ConversationQueue calls below are started without yield, so they run
			// alongside the intro instead of delaying it.
			StartCoroutine (CrowdAnimation ("scriptedChar1"));


			// The chatter starts while the intro motion comic is still waiting for the player to
			// reach its trigger area.
			StartCoroutine(ConversationQueue(new string[]{"animatedWindow_frontBuilding"},
				new string[]{"sceneScript_e1_l1_0_ringhiera-12"}, 1.25f, new float[]{4f}));
			StartCoroutine(ConversationQueue(new string[]{"smokingMan"},
				new string[]{"sceneScript_e1_l1_0_ringhiera-11"}, 2f, new float[]{4f}));

			// This returns only after the prelude conversation and the gun draw and holster. The
			// sidekick therefore cannot spawn until the player has been led onto the walkway.
			yield return StartCoroutine (IntroMotionComic ());
			// Spawning is allowed again once the scripted prelude is over.
			if (sidekickSpawner != null)
				sidekickSpawner.ForbiddenZone = false;

			// -- Entering Arrow -- //
			StartCoroutine(EntryArrow());

			// None of these ambient coroutines is awaited, so Start goes straight on to the first
			// strangle tutorial while they wait for their own triggers.
			StartCoroutine (SmokerLadyQuote ());
			StartCoroutine (BlockingDudes ());
			StartCoroutine (ConversationQueue (new string[] {"NPC_talkLadyLeft", "talkLadyRight"}, new string[]{ "sceneScript_e1_l1_0_ringhiera-23", "sceneScript_e1_l1_0_ringhiera-24" }, 2.25f, new float[]{ 4f, 4f }));
			StartCoroutine (ConversationQueue (new string[] {"broomMan"}, new string[]{ "sceneScript_e1_l1_0_ringhiera-25" }, 1f, new float[]{ 4f }));
			StartCoroutine (ConversationQueue (new string[] {"NPC_drinkingLeft", "NPC_drinkingRight"}, new string[]{ "sceneScript_e1_l1_0_ringhiera-26", "sceneScript_e1_l1_0_ringhiera-27" }, 2f, new float[]{ 4f, 4f }));
			StartCoroutine (ConversationQueue (new string[] { "NPC_group1", "NPC_group2", "NPC_group3" }, new string[]{ "sceneScript_e1_l1_0_ringhiera-28", "sceneScript_e1_l1_0_ringhiera-29", "sceneScript_e1_l1_0_ringhiera-30" }, 2f, new float[]{ 4f, 4f, 4f }));
			StartCoroutine (ConversationQueue (new string[] {"NPC_oldWoman"}, new string[]{ "sceneScript_e1_l1_0_ringhiera-31" }, 1f, new float[]{ 4f }));

		} else {
			// On reload the window character is hidden outright instead of walking away as
			// CrowdAnimation would do.
			scriptedCharacters ["scriptedChar1"].gameObject.SetActive (false); // Window dude
			// From checkpoint 2 onward the window is jumped to the end of its animation, so it
			// appears already opened.
			if (FootSceneInitializer.LastLoadedLevel_CheckpointIndex >= 2)
				StartCoroutine (WindowAnimation_Porno (true));
			
			// The arrow on W1 is also cleared after the first W1 to W2 warp, so a reload keeps it
			// off.
			FindWarpZone ("warpzone_W1").showTutorialArrow = WarpZone.FixedOutboundDirection.None;
		}

		// ------- STRANGLE TUTORIAL ------- //
		if (!tutorialCompleted_Strangle.ContainsKey ("tutorialEnemy1") || FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 2)
			yield return StartCoroutine (StrangleTutorial ("tutorialEnemy1", 3.5f));

		// ------- /STRANGLE TUTORIAL ------- //

		StartCoroutine (WindowAnimation_Porno (false));



		// -- Vault tutorial 1/2 -- //
		if (!SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Vault.ContainsKey (1))
			yield return StartCoroutine (Tutorial.instance.VaultTutorial (playerCharacter, 5f, delegate(bool success) {
				// Only a successful vault records key 0 and plays the walking-man window. Key 1,
				// which gates this step, is added only by the second vault step, so this first
				// step runs again on every pass until that happens.
				if (success) {
					if (!SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Vault.ContainsKey (0))
						SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Vault.Add (0, true);
					StartCoroutine (WindowAnimation_WalkingMan("animatedWindow_0_0"));
				}
			}));

		// ------- STRANGLE TUTORIAL ------- //
		if (!tutorialCompleted_Strangle.ContainsKey ("tutorialEnemy2") || FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 2)
			yield return StartCoroutine (StrangleTutorial ("tutorialEnemy2", 2.5f));
		// ------- /STRANGLE TUTORIAL ------- //


		// -- Vault tutorial 2/2 -- //
		if (!SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Vault.ContainsKey (1))
			StartCoroutine (Tutorial.instance.VaultTutorial (playerCharacter, 8f, delegate(bool success) {
				// Key 1 is what both vault steps test, so recording it here skips both of them on
				// later passes.
				if (success) SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Vault.Add (1, true);
			}));

		// ------- STRANGLE TUTORIAL ------- //
		if (!tutorialCompleted_Strangle.ContainsKey ("tutorialEnemy1"))
			yield return StartCoroutine (StrangleTutorial ("tutorialEnemy2", 2.5f));
		// ------- /STRANGLE TUTORIAL ------- //



		// Last enemy before booty
		StartCoroutine(EnemyConvo2());

		// 1. Approach and open greendoor
		yield return StartCoroutine (DoorApproach (scriptedObjects ["greenDoor"], 0.2f));

		// 2. Head to next scene
		tutorialCompleted_Strangle = new Dictionary<string, bool> ();
		// The dictionary is cleared before this call so the next visit to this level starts every
		// strangle tutorial fresh.
		SessionManagement.GameFlow.LoadLevel (nextLevelDescriptor, false, false);
	}

	/// <summary>
	/// The warp events are static. Pairing += here with -= in OnDisable keeps a disabled or
	/// destroyed instance from receiving warps.
	/// </summary>
	void OnEnable() {
		WarpZone.OnPlayerWarpBegin += OnPlayerWarpBegin;
		WarpZone.OnPlayerWarpCompleted += OnPlayerWarpComplete;
	}
	void OnDisable() {
		WarpZone.OnPlayerWarpBegin -= OnPlayerWarpBegin;
		WarpZone.OnPlayerWarpCompleted -= OnPlayerWarpComplete;
	}

	/// <summary>
	/// Clears the strangle record so the next entry starts over. It also turns off the
	/// vault-direction snapping that InitialSetup enabled for the player and the sidekick.
	/// </summary>
	protected override void OnMapLeave ()
	{
		base.OnMapLeave ();
		tutorialCompleted_Strangle = new Dictionary<string, bool> ();
		GameObject.Destroy (playerObject);
		playerCharacter.CharacterInput.SnapVaultDirection = false;
		if (FindSidekick() != null)
			FindSidekick().CharacterInput.SnapVaultDirection = false;
	}

	/// <summary>
	/// Registered in InitialSetup on every tagged enemy. Each call starts its own PlayerSpot_
	/// coroutine.
	/// </summary>
	void OnPlayerSpot(CharacterInput enemy) {
		StartCoroutine (PlayerSpot_ (enemy));
	}

	/// <summary>
	/// Only local warps inside this map update checkpoints; map-loading warps are handled in
	/// OnPlayerWarpBegin.
	/// </summary>
	void OnPlayerWarpComplete(string fromID, string toID, WarpZone.WarpMode warpMode, Vector3 pos) {
		if (warpMode == WarpZone.WarpMode.Local) {
			bool updateCheckpoint = true;

			if (updateCheckpoint) {

				// The checkpoint is stored 0.2 units below the warp exit position.
				var nextCheckpointPos = pos + Vector3.down * 0.2f;
				// The index only ever moves forward. Each branch below checks that it is still
				// below the value it would set.
				var nextCheckpointLevel = FootSceneInitializer.LastLoadedLevel_CheckpointIndex;


				// The first W1 to W2 warp (index 0) ends the forced slow walk, lights a window,
				// plays the no-weapon line and removes the W1 tutorial arrow. Repeating the warp
				// at index 1 or higher does none of this.
				if (fromID == "W1" && toID == "W2" && nextCheckpointLevel < 1) {
					if (originalPlayerSpeed > 0.0f) {
						playerCharacter.CharacterInput.speed = originalPlayerSpeed;
						if (FindSidekick() != null)
							FindSidekick().CharacterInput.speed = originalPlayerSpeed;
					}

					nextCheckpointLevel = 1;

					StartCoroutine (WindowAnimation_LightsOn ());
					StartCoroutine (PlayerNoWeaponIntro ());
					FindWarpZone ("warpzone_W1").showTutorialArrow = WarpZone.FixedOutboundDirection.None;
					FindWarpZone ("warpzone_W1").HideArrow ();
				}
				// Example: at index 1, E2 to E5 pans upstairs and sets 2. A later E5 to E2 sets 3.
				// Going E2 to E5 again at 3 leaves the index at 3.
				if (fromID == "E2" && toID == "E5" && nextCheckpointLevel < 2) {
					StartCoroutine (UpstairsPan ());
					nextCheckpointLevel = 2;
				}
				else if (fromID == "E5" && toID == "E2" && nextCheckpointLevel < 3) {
					nextCheckpointLevel = 3;
				}

				// The position is saved on every local warp even when the index is unchanged, so a
				// respawn uses the latest warp exit.
				FootSceneInitializer.SaveCheckpoint (nextCheckpointPos, nextCheckpointLevel);
			}
		}
	}

	/// <summary>
	/// This keeps the player from being carried into the next map while still in scripted mode.
	/// </summary>
	void OnPlayerWarpBegin (string fromID, string toID, WarpZone.WarpMode warpMode, Vector3 pos) {
		if (warpMode == WarpZone.WarpMode.LoadMap)
			scriptedCharacters ["player"].CharacterInput.RestoreFromScriptedMode ();
	}

	protected override IEnumerator InitialSetup() {
		// Paired with AbortPlayerGunLock and LockGunDraw in IntroMotionComic, which briefly allow
		// the gun to be drawn.
		ForcePlayerGunLock ();

		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue) {
			// Example: a base speed of 2 becomes 2.3. The sidekick is given the same boosted
			// speed, and both get 2 back on the first W1 to W2 warp.
			originalPlayerSpeed = playerCharacter.CharacterInput.speed;
			playerCharacter.CharacterInput.ForceWalk = true;
			playerCharacter.CharacterInput.speed *= 1.15f;

			if (FindSidekick() != null)
				FindSidekick().CharacterInput.speed = playerCharacter.CharacterInput.speed;
		}

		// Register enemies
		foreach (var enemyGO in GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY)) {
			// Every tagged enemy that has a CharacterInput ends the scene through OnPlayerSpot
			// when it spots the player.
			if (enemyGO.GetComponent<CharacterInput> () != null)
				enemyGO.GetComponent<CharacterInput> ().OnPlayerSpot += OnPlayerSpot;
		}

		// -- Find doors and walkers -- //
		FindObjectByName("greenDoor", "greenDoor");
		FindObjectByName("redDoor", "redDoor");
		// The entries without a CharacterInput, such as the windows and the bike, are skipped by
		// the null check in the loop below.
		GameObject[] enemies = FindObjectsByName (new string[] { "tutorialEnemy1", "tutorialEnemy2", "tutorialEnemy3", "tutorialEnemy4", "tutorialEnemy7",
			"scriptedChar1", "smokingMan", "animatedWindow_3_0", "animatedWindow_1_0", "animatedWindow_0_0", "animatedWindow_1_1", "animatedWindow_2_0", "animatedWindow_4_1",
			"blockingDude", "blockingDude2", "introBike"});
		GameObject[] escapees = FindObjectsByName (new string[] {"NPC_talkLadyLeft", "talkLadyRight", "broomMan", "NPC_drinkingRight",
			"NPC_drinkingLeft", "NPC_group1", "NPC_group2","NPC_group3", "NPC_oldWoman"});

		// The vision cones of the listed characters are hidden.
		for (int e = 0; e < enemies.Length; e++)
		if (enemies [e].GetComponent<CharacterInput> () != null)
			enemies [e].GetComponent<CharacterInput> ().DisableVisionCone = true;

		// Enable ARROW to the screen
		FindWarpZone("warpzone_W1").arrowIgnoreEnemies = true;

		// NO RICOCHET
		FindWarpZone("warpzone_E2").localWarp_WarpTime = 4f;
		foreach (Transform child in mapEngine.objectsRoot.transform) {
			if (child.GetComponent<MapObject> () != null)
				if (child.GetComponent<MapObject> ().ricochetType != RicochetSurface.RicochetSurfaceType.None) {
					if (child.GetComponent<MapObject> ().ricochetArea != null)
						child.GetComponent<MapObject> ().ricochetArea.gameObject.SetActive (false);
					child.GetComponent<MapObject> ().ricochetType = RicochetSurface.RicochetSurfaceType.None;
				}
		}

		// Kept hidden until UpstairsPan and WindowAnimation_OldLady turn it on.
		scriptedObjects ["animatedWindow_3_0"].gameObject.SetActive (false);
		// Frozen on its Idle pose with the animator off. BlockingDudes turns the animator on only
		// while it speaks.
		scriptedObjects ["blockingDude"].GetComponent<Animator> ().Play("Idle");
		scriptedObjects ["blockingDude"].GetComponent<Animator> ().enabled = false;

		// Turned off again in OnMapLeave.
		playerCharacter.CharacterInput.SnapVaultDirection = true;
		if (FindSidekick() != null)
			FindSidekick().CharacterInput.SnapVaultDirection = true;

		// Skipped when there is no current session.
		if (SessionManagement.GameFlow.CurrentSession != null)
			SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart (1, true);

		yield return null;
	}

	// -------------- ACTUAL SCENE

	IEnumerator Intro() {

		// Falls back to a name lookup when the bike is not registered. If both fail, the player
		// walks in on foot instead.
		GameObject introBike = scriptedObjects ["introBike"];
		if (introBike == null)
			introBike = FindObjectByName ("introBike", "introBike");

		// The player is put under script control facing left with the cursor locked until the
		// intro ends.
		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		playerCharacter.CharacterInput.SetAimTarget ((Vector2)playerObject.transform.position + Vector2.left);
		playerCharacter.CharacterInput.CursorLock = CharacterInput.AimCursorLock.Locked;
		EnableCameraCursorTarget (false, false);

		if (introBike != null) {
			introBike.transform.Find ("ExhaustSmoke").gameObject.SetActive(true);
			Vector2 MOVEMENT_TARGET = new Vector2 (-2.93f, -11.07f);

			// The audio listener rides on the bike during the drive so the engine sound follows
			// it. It is reset to the player at the end.
			var listener = playerCharacter.transform.GetComponentInChildren<FMODUnity.StudioListener> ();

			AudioHelper.SaveInstance("bikeEngine", AudioHelper.CreateInstance (AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER));
			if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
				AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", 0.5f);
				AudioHelper.GetSavedInstance("bikeEngine").start ();
			}
			var introBikeAnimator = introBike.GetComponent<Animator> ();
			introBikeAnimator.SetInteger (Animator.StringToHash ("LoopSelector"), 2);
			// Only the x distance to the stop point is tracked; the bike moves straight left.
			float distance = introBike.transform.position.x - MOVEMENT_TARGET.x;
			float elapsed = 0.0f;
			float brakeStrength = 0.0f;
			// The drive stops on arrival, after 10 seconds, or when the brake is fully on,
			// whichever comes first.
			while (distance > 0.0f && elapsed < 10.0f && brakeStrength < 1.0f) {
				// The bike moves at 5 units per second, scaled down by the brake. At brake 0.4 it
				// moves 3 units per second.
				introBike.transform.Translate (Vector2.left * Time.deltaTime * 5.0f * (1.0f - brakeStrength));
				elapsed += Time.deltaTime;
				distance = introBike.transform.position.x - MOVEMENT_TARGET.x;

				mapEngine.SetTarget (introBike.transform.position);
				listener.transform.position = introBike.transform.position;

				// Within 1.5 units of the stop point the brake builds at 1.4 per second, reaching
				// 1 in about 0.71 s. The engine rpm falls as 0.5 - 0.25 × brake; at brake 0.4 that
				// gives 0.4.
				if (distance <= 1.5f) {
					brakeStrength += Time.deltaTime * 1.4f;
					introBikeAnimator.SetFloat (Animator.StringToHash ("SpeedMultiplier"), 1.0f - brakeStrength);

					if (AudioHelper.GetSavedInstance("bikeEngine") != null) {
						AudioHelper.GetSavedInstance("bikeEngine").setParameterValue("rpm", Mathf.Max(0.5f - brakeStrength * 0.25f, 0.1f));
						AudioHelper.GetSavedInstance("bikeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D { position = new FMOD.VECTOR { x = playerObject.transform.position.x, y = playerObject.transform.position.y } });
					}
				}
				yield return null;
			}
			// Holds the bike still for a quarter second before the stopping sequence.
			introBikeAnimator.SetFloat (Animator.StringToHash ("SpeedMultiplier"), 0.0f);
			yield return new WaitForSeconds(0.25f);
			introBike.transform.Find ("ExhaustSmoke").gameObject.SetActive(false);
			AudioHelper.KillSavedInstance ("bikeEngine");

			// Play stopping sequence
			introBikeAnimator.SetFloat (Animator.StringToHash ("SpeedMultiplier"), -1.0f);
			introBikeAnimator.Play (Animator.StringToHash ("OneShot1"), 0, 0.3f);

			// The loop waits until the reversed clip has run back to its start.
			while (introBikeAnimator.GetCurrentAnimatorStateInfo (0).normalizedTime > 0.0f)
				yield return null;

			introBikeAnimator.Play (Animator.StringToHash ("Idle"), 0, 0.0f);
			introBikeAnimator.SetFloat (Animator.StringToHash ("SpeedMultiplier"), 1.0f);
			introBikeAnimator.SetInteger (Animator.StringToHash ("LoopSelector"), 1);

			// The player is dropped just up and to the right of the bike.
			playerObject.transform.position = introBike.transform.position + new Vector3 (0.1f, 0.1f, 0.0f);
			listener.transform.localPosition = Vector3.zero;

		} else {
			
			// Without a bike, the player walks to the target for up to 3 seconds. Any gun is
			// holstered on every frame so it cannot be drawn during the walk.
			Vector2 MOVEMENT_TARGET = new Vector2 (7.5f, -11.07f);

			float elapsed = 0.0f;
			while (((Vector2)playerObject.transform.position - MOVEMENT_TARGET).magnitude > playerCharacter.CharacterInput.FootRadius && elapsed < 3.0f) {
				playerCharacter.CharacterInput.currentAxis = (MOVEMENT_TARGET - (Vector2)playerObject.transform.position).normalized * 0.5f; 
				elapsed += Time.deltaTime;
				if (playerCharacter.CharacterInput.GunDrawn || playerCharacter.CharacterInput.IsDrawingGun)
					playerCharacter.CharacterInput.HolsterGun (null, true);
				yield return null;
			}
		}

		// The player gets control back and the cursor is freed on either branch.
		playerCharacter.CharacterInput.RestoreFromScriptedMode ();
		playerCharacter.CharacterInput.CursorLock = CharacterInput.AimCursorLock.Free;
		EnableCameraCursorTarget (true, true);

	}


	IEnumerator IntroMotionComic() {
		var MOVEMENT_TARGET = new Vector2 (-6.97f, -11.0f);

		// Waits until the player is inside the trigger box: x between -7.8 and -6.18, and y at
		// least -11.75.
		while ((playerObject.transform.position.x > -6.18f || playerObject.transform.position.x < -7.8f || playerObject.transform.position.y < -11.75f))
			yield return null;
			
		CharacterInput chara = scriptedCharacters ["player"].CharacterInput;
		chara.SwitchToScriptedMode ();
		chara.SetAimTarget (MOVEMENT_TARGET);
		chara.CursorLock = CharacterInput.AimCursorLock.Locked;

		float elapsed = 0.0f;
		// Walks the player to the target until within FootRadius, or for up to 3 seconds, then
		// stops them.
		while (((Vector2)playerObject.transform.position - MOVEMENT_TARGET).magnitude > chara.FootRadius && elapsed < 3.0f) {
			chara.currentAxis = (MOVEMENT_TARGET - (Vector2)playerObject.transform.position).normalized * 0.5f; 
			elapsed += Time.deltaTime;
			yield return null;
		}
		chara.currentAxis = Vector2.zero;
		// Angles are in radians, matching the Atan2 use in PlayerSpot_. PI/2 faces up and PI faces
		// left.
		playerCharacter.CharacterInput.SetLookingDirection (Mathf.PI * 0.5f, false);

		yield return new WaitForSeconds(0.7f);

		// The callback clears this captured flag, so the loop below waits for the conversation to
		// close.
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show (new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData{ left=true, portraitID="piero", localizedTextID="comic_lv01-prelude_02-00" },
		}, () => {
			waitConvo = false;
		});
		while (waitConvo)
			yield return null;

		// Notify piero can't use gun
		playerCharacter.CharacterInput.SetLookingDirection (Mathf.PI * 1f, false);
		playerCharacter.CharacterInput.SetAimTarget ((Vector2)((Vector3)(playerCharacter.transform.position) + Vector3.left));

		// The gun lock is lifted just long enough to show the player drawing. The wait below gives
		// up after 2 seconds even if the gun never comes out.
		AbortPlayerGunLock ();
		playerCharacter.CharacterInput.LockGunDraw = false;
		playerCharacter.CharacterInput.DrawGun ();

		elapsed = 0.0f;
		while (!playerCharacter.CharacterInput.GunDrawn && elapsed < 2.0f) {
			elapsed += Time.deltaTime;
			yield return null;
		}
		// ----- Talk to Africana ----- //
		waitConvo = true;
		motionComic.rpgConvoRoot.Show (new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData{ left=true, portraitID="africana_picture", localizedTextID="comic_lv01-prelude_03-00" },
		}, () => {
			waitConvo = false;
		});
		while (waitConvo)
			yield return null;
		// -------------------------- //

		yield return new WaitForSeconds(0.7f);

		// The loop waits at least 1 second and at most 2. Example: if the gun is holstered after
		// 0.6 s, the loop still runs to 1.0 s. If it is still drawn, the loop ends at 2.0 s.
		playerCharacter.CharacterInput.HolsterGun(null, false);
		elapsed = 0.0f;
		while ((elapsed < 1.0f || playerCharacter.CharacterInput.GunDrawn) && elapsed < 2.0f) {
			elapsed += Time.deltaTime;
			yield return null;
		}
		// Drawing is locked again for the rest of the gun-free section.
		playerCharacter.CharacterInput.LockGunDraw = true;

		playerCharacter.CharacterInput.SetLookingDirection (Mathf.PI * 0.5f,false);
		playerCharacter.CharacterInput.SetAimTarget ((Vector2)((Vector3)(playerCharacter.transform.position) + Vector3.up));
		// End: safety measure for forgetting to reset cursor lock to free!
		chara.CursorLock = CharacterInput.AimCursorLock.Free;

		chara.RestoreFromScriptedMode ();

		// The corner text is shown for 3 seconds.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowCornerText(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l1_0_ringhiera"), 3.0f);
	}


	IEnumerator EntryArrow() {
		Vector2 MOVEMENT_TARGET = new Vector2 (-6.97f, -11.0f);
		float elapsed = 0.0f;
		bool arrowShown = false;

		// Runs until the player's feet are 1.75 units above the target, at y -9.25. The arrow
		// appears only if this takes more than 3 seconds.
		while ((playerCharacter.CharacterInput.FootPosition.y) < MOVEMENT_TARGET.y + 1.75f) {
			elapsed += Time.deltaTime;
			if (elapsed > 3.0f && arrowShown == false) {
				Tutorial.instance.ShowTempArrow (new Vector2(MOVEMENT_TARGET.x, MOVEMENT_TARGET.y), WarpZone.FixedOutboundDirection.North);
				arrowShown = true;
			}
			yield return null;
		}
		// The arrow is hidden only if this coroutine showed it.
		if (arrowShown)
			Tutorial.instance.HideTempArrow ();
	}

	IEnumerator CrowdAnimation(string characterID) {
		// Only scriptedChar1 has a sequence; any other ID returns at once.
		if (characterID == "scriptedChar1") {
			scriptedCharacters [characterID].CharacterInput.SwitchToScriptedMode ();
			float startingPos = scriptedCharacters [characterID].CharacterInput.FootPosition.x;
			// The character waits until the player is within 2 units vertically, pauses 1 second,
			// walks 2 units left, and is then deactivated.
			while (Mathf.Abs (playerObject.transform.position.y - scriptedCharacters [characterID].CharacterInput.FootPosition.y) > 2.0f) {
				yield return null;
			}
			yield return new WaitForSeconds (1.0f);
			while (startingPos - scriptedCharacters [characterID].CharacterInput.FootPosition.x < 2.0f) {
				scriptedCharacters [characterID].CharacterInput.currentAxis = Vector2.left * 0.5f;
				yield return null;
			}
			scriptedCharacters [characterID].CharacterInput.currentAxis = Vector2.zero;
			scriptedCharacters [characterID].gameObject.SetActive (false);
		}
	}

	IEnumerator StrangleTutorial(string enemyID, float distance) {
		
		// Active enemy and then wait for player
		FindObjectByName(enemyID, enemyID);
		// If the enemy cannot be found, nothing is recorded, so Start's check will run this
		// tutorial again on the next pass.
		if (!scriptedCharacters.ContainsKey (enemyID) || scriptedCharacters [enemyID] == null)
			yield break;
		
		int playerInstanceID = scriptedCharacters ["player"].GetInstanceID ();
		// The enemy is muted while the prompts are shown. PlayerSpot_ unmutes whichever enemy
		// spots the player.
		scriptedCharacters [enemyID].CharacterInput.Mute = true;

		bool tutorialComplete = false;
		bool tutorialSucceeded = false;

		// SHOW POPUP
		while (!tutorialComplete) {
			// The prompt phase ends when the enemy dies, becomes aware of the player, or when
			// either of them is strangling.
			if ((scriptedCharacters [enemyID].Health.HitPoints <= 0 ||
				(scriptedCharacters [enemyID].CharacterInput.AIBrain.AwarnessMap.ContainsKey (playerInstanceID) &&
				scriptedCharacters [enemyID].CharacterInput.AIBrain.AwarnessMap [playerInstanceID] > 0.0f) ||
				scriptedCharacters ["player"].CharacterInput.IsStrangling || scriptedCharacters[enemyID].CharacterInput.IsStrangling)) {
				
				tutorialComplete = true;
				// It counts as a success only if the player is strangling at the frame the phase
				// ends. A kill or a detection without a strangle is not recorded.
				tutorialSucceeded = scriptedCharacters ["player"].CharacterInput.IsStrangling;

			}
				
			// The strangle prompt shows only while the player is within distance horizontally (3.5
			// or 2.5 as passed from Start) and within 1.5 units vertically.
			if (Mathf.Abs (playerObject.transform.position.x - scriptedCharacters [enemyID].transform.position.x) < distance &&
				Mathf.Abs (playerObject.transform.position.y - scriptedCharacters [enemyID].transform.position.y) <= 1.5f) {
				// The popup sits 10% above the top of the enemy's upper renderer, that is 1.1 ×
				// its half-height.
				float headOffset = scriptedCharacters [enemyID].renderer_top.bounds.extents.y * 1.1f;
				Tutorial.instance.ShowPopup ("TutorialPopup_Strangle", 
					scriptedCharacters [enemyID].transform.position + Vector3.up * headOffset,
					scriptedCharacters [enemyID].transform,
					Vector2.up * headOffset, false, false);
			} else {
				Tutorial.instance.HideActivePopup ("TutorialPopup_Strangle");
			}
			yield return null;
		}
		Tutorial.instance.HideActivePopup ("TutorialPopup_Strangle");

		// SHOW PRESS DIRECTION TO MOVE
		while (scriptedCharacters["player"].CharacterInput.IsStrangling && scriptedCharacters [enemyID].Health.HitPoints > 0) {
			float headOffset = scriptedCharacters ["player"].renderer_top.bounds.extents.y * 1.1f;
			Tutorial.instance.ShowPopup ("TutorialPopup_StranglePush", 
				playerObject.transform.position + Vector3.up * headOffset,
				playerObject.transform,
				Vector2.up * headOffset, false, false);
			yield return null;
		}
		Tutorial.instance.HideActivePopup ("TutorialPopup_StranglePush");

		// The ContainsKey guard keeps Add from throwing when the same enemy is recorded twice.
		if (tutorialSucceeded && !tutorialCompleted_Strangle.ContainsKey (enemyID))
			tutorialCompleted_Strangle.Add (enemyID, true);
	}

	IEnumerator PlayerSpot_(CharacterInput enemy) {
		float elapsed = 0.0f;

		// The spotter's own vision and AI are shut off, so the rest is fully scripted.
		enemy.ForceVisionCone = false;
		enemy.DisableVisionCone = true;
		enemy.visionCone.gameObject.SetActive (false);

		enemy.Blind = true;
		enemy.AIBrain.Alive = false;

		// Every tagged enemy goes under script control and turns to aim at the player. Those that
		// have entered the screen and are within 5 units of the spotter also draw their guns.
		foreach (var cgo in GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY)) {
			var chara = cgo.GetComponent<GameCharacter> ();
			if (chara != null) {
				chara.CharacterInput.SwitchToScriptedMode ();
				if (chara.CharacterInput.EverEnteredScreen) {
					// Alert guards nearby
					if ((chara.transform.position - enemy.transform.position).magnitude < 5.0f)
						chara.CharacterInput.DrawGun ();
				}
				chara.CharacterInput.SetAimTarget (playerCharacter.transform);
				Vector2 fp = (Vector2)(playerObject.transform.position - chara.transform.position);
				chara.CharacterInput.SetLookingDirection (Mathf.Atan2 (fp.y, fp.x), false);
			}
		}

		enemy.SwitchToScriptedMode ();

		// Waits for any vault to finish before moving the camera.
		while (playerCharacter.CharacterInput.IsVaulting)
			yield return null;

		// The camera moves to the midpoint between the player and the spotter.
		Vector2 midPoint = playerCharacter.transform.position + (enemy.transform.position - playerCharacter.transform.position) * 0.5f;
		MoveCamera (midPoint, 1.0f, null, 4f);

		// While closer than 0.5 units, the spotter backs away for up to 1.75 seconds. After 0.35
		// seconds the player's movement is locked.
		while (((Vector2)enemy.FootPosition - (Vector2)scriptedCharacters ["player"].CharacterInput.FootPosition).magnitude < 0.5f && elapsed < 1.75f) {
			enemy.currentAxis = ((Vector2)enemy.FootPosition - (Vector2)scriptedCharacters ["player"].CharacterInput.FootPosition).normalized * 0.5f;
			elapsed += Time.deltaTime;
			if (elapsed > 0.35f && playerCharacter.CharacterInput.LockMovement == false)
				playerCharacter.CharacterInput.LockMovement = true;
			yield return null;
		}
		enemy.currentAxis = Vector2.zero;

		// If the player has died in the meantime, the dialogue and restart are skipped.
		if (!scriptedCharacters.ContainsKey ("player") || scriptedCharacters ["player"] == null || scriptedCharacters ["player"].Health.HitPoints <= 0)
			yield break;

		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		playerCharacter.GetComponent<Rigidbody2D> ().velocity = Vector2.zero;
		playerCharacter.CharacterInput.LockMovement = true;
		playerCharacter.CharacterInput.Animator.SetBool ("DuckingButtonPressed", false);

		enemy.DrawGun ();
		enemy.aimPrecision = 1f;
		// Waits until the gun is fully drawn before aiming and speaking.
		while (!enemy.GunDrawn)
			yield return null;
		enemy.SetAimTarget ((Vector2)playerObject.transform.position);
		enemy.Mute = false;

		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
		bool waitConvo = true;

		// The portrait is the torso sprite's name up to the first underscore, with two prefixes
		// remapped. For example, a sprite named enm05_x gives enm01. Any exception keeps the enm01
		// default.
		var enemyPortraitID = "enm01";
		try {
			enemyPortraitID = enemy.renderer_Torso.sprite.name.Split ('_') [0];
			if (enemyPortraitID == "enm05")
				enemyPortraitID = "enm01";
			else if (enemyPortraitID == "enm33")
				enemyPortraitID = "enm02";
		} catch {

		}
		motionComic.rpgConvoRoot.Show (new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData{ left=false, portraitID=enemyPortraitID, localizedTextID="sceneScript_e1_l1_0_ringhiera-19" },
			new MotionComicRPGConvo.RPGCOnvoData{ left=true, portraitID="piero", localizedTextID="sceneScript_e1_l1_0_ringhiera-20" },
		}, () => {
			waitConvo = false;
		});
		while (waitConvo)
			yield return null;

		// The screen fades to black over 1 second, then the scene restarts. StopAllCoroutines then
		// stops every coroutine on this component.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay (UI_Overlay.OverlayType.SolidColor, Color.black, 1.0f);
		yield return new WaitForSeconds (1.0f);
		SingletonMonoBehaviour<FootSceneInitializer>.instance.RestartCurrentScene (false);
		base.StopAllCoroutines ();
	}


	IEnumerator PlayerNoWeaponIntro () {
		float elapsed = 0.0f;

		// Get back control from scripted mode...
		while (playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled && elapsed < 2.0f) {
			elapsed += Time.deltaTime;
			yield return null;
		}
		playerCharacter.CharacterInput.LockMovement = true;

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show (new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData{ left=true, portraitID="piero", localizedTextID="sceneScript_e1_l1_0_ringhiera-18" },
		}, () => {
			waitConvo = false;
		}, true, false, 0f);
		while (waitConvo)
			yield return null;

		// This ends the forced walk set in InitialSetup and gives movement back.
		playerCharacter.CharacterInput.ForceWalk = false;
		playerCharacter.CharacterInput.LockMovement = false;


	}

	IEnumerator EnemyConvo2() {
		// Exits without a quote if tutorialEnemy7 cannot be found.
		FindObjectByName ("tutorialEnemy7", "tutorialEnemy7");
		if (!scriptedCharacters.ContainsKey ("tutorialEnemy7") || scriptedCharacters ["tutorialEnemy7"] == null)
			yield break;
		
		// The quote fires once the player is within 3 units vertically and 3.5 horizontally.
		while (Mathf.Abs (playerObject.transform.position.y - scriptedCharacters ["tutorialEnemy7"].transform.position.y) > 3.0f ||
			Mathf.Abs (playerObject.transform.position.x - scriptedCharacters ["tutorialEnemy7"].transform.position.x) > 3.5f)
			yield return null;
				
		if (CanSayConversationQuote(scriptedCharacters ["tutorialEnemy7"]))
		    scriptedCharacters ["tutorialEnemy7"].CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-32"), 3.0f, true);
		// The coroutine stays alive slightly longer than the 3-second quote.
		yield return new WaitForSeconds (3.1f);
	}			

	IEnumerator DoorApproach(GameObject doorObject, float upTime) {
		// Waits until the player is within 2 units horizontally and 1 vertically of the door, then
		// takes control.
		while (Mathf.Abs (playerObject.transform.position.y - doorObject.transform.position.y) > 1.0f ||
			Mathf.Abs (playerObject.transform.position.x - doorObject.transform.position.x) > 2.0f)
			yield return null;

		scriptedCharacters ["player"].CharacterInput.SwitchToScriptedMode ();

		// Approach:
		if (doorObject.transform.position.x < playerObject.transform.position.x) {
			// The player walks toward the door until within 0.075 units of its x, or until the
			// player dies.
			while (doorObject.transform.position.x + 0.075f < playerObject.transform.position.x && scriptedCharacters ["player"].Health.HitPoints > 0) {
				scriptedCharacters ["player"].CharacterInput.currentAxis = Vector2.left * 0.5f;
				yield return null;
			}
		} 
		else {
			while (doorObject.transform.position.x - 0.075f > playerObject.transform.position.x && scriptedCharacters ["player"].Health.HitPoints > 0) {
				scriptedCharacters ["player"].CharacterInput.currentAxis = Vector2.right * 0.5f;
				yield return null;
			}
		}

		if (scriptedCharacters ["player"].Health.HitPoints > 0) {
			// The checkpoint is saved at the door with the next index before the door opens.
			FootSceneInitializer.SaveCheckpoint (playerObject.transform.position, FootSceneInitializer.LastLoadedLevel_CheckpointIndex + 1);
			
			// A single frame of upward input turns the player toward the door.
			scriptedCharacters ["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
			yield return null;
			scriptedCharacters ["player"].CharacterInput.currentAxis = Vector2.zero;

			// Open door:
			yield return new WaitForSeconds (0.5f);
			// The door is opened by deactivating it. The player then walks up for upTime seconds
			// and is left in scripted mode while Start loads the next level.
			doorObject.gameObject.SetActive (false);
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, doorObject.transform.position);
			yield return new WaitForSeconds (0.5f);		
			scriptedCharacters ["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
			yield return new WaitForSeconds (upTime);		
			scriptedCharacters ["player"].CharacterInput.currentAxis = Vector2.zero;

		}
	}

	IEnumerator SmokerQuote() {
		// Registers the smoker if needed, waits until the player is within 1.5 units to the right
		// of it or further left, then shows one quote.
		if (!scriptedObjects.ContainsKey("smokingMan"))	
			FindObjectByName("smokingMan", "smokingMan");
		if (scriptedObjects.ContainsKey ("smokingMan")) {
			while (playerObject.transform.position.x > scriptedObjects["smokingMan"].transform.position.x + 1.5f)
				yield return null;
			
			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["smokingMan"], 
				new Vector2 (0.0f, 0.7f), new Vector2 (0.0f, 0.0f),
				I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-11"), 3.1f);
		}
	}

	IEnumerator SmokerLadyQuote() {
		if (!scriptedObjects.ContainsKey ("NPC_smokingWoman"))	
			FindObjectByName("NPC_smokingWoman", "NPC_smokingWoman");
		if (scriptedObjects.ContainsKey ("NPC_smokingWoman")) {
			// Waits until the player is no more than 1.25 units right of the woman and no lower
			// than 1 unit below her.
			while (playerObject.transform.position.x > scriptedObjects["NPC_smokingWoman"].transform.position.x + 1.25f ||
				playerObject.transform.position.y < scriptedObjects["NPC_smokingWoman"].transform.position.y - 1.0f)
				yield return null;


			// The conversation plays only if the player is also no more than 1 unit above her at
			// that point.
			if (playerObject.transform.position.y <= scriptedObjects ["NPC_smokingWoman"].transform.position.y + 1.0f) {
				SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["NPC_smokingWoman"], 
					new Vector2 (0.0f, 0.7f), new Vector2 (0.0f, 0.0f),
					I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-15"), 2.25f);
				yield return new WaitForSeconds (2.5f);
				// The second line waits until the player has climbed over 1 unit above her and the
				// game is not paused (timeScale 0), then 1 second more.
				while (playerObject.transform.position.y <= scriptedObjects ["NPC_smokingWoman"].transform.position.y + 1.0f ||
					Time.timeScale == 0.0f) {
					yield return null;
				}
				yield return new WaitForSeconds (1.0f);
				SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["NPC_smokingWoman"], 
					new Vector2 (0.0f, 0.7f), new Vector2 (0.0f, 0.0f),
					I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-17"), 2.7f);
			}
		}
	}

	IEnumerator WindowAnimation_OldLady() {
		scriptedObjects ["animatedWindow_3_0"].gameObject.SetActive (true);
		// Waits until the camera's top edge reaches the window, so the animation starts on screen.
		while (GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y < scriptedObjects ["animatedWindow_3_0"].transform.position.y)
			yield return null;
		
		scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash("PermanentOneShot"), true);
		scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash("OneShotTrigger2"));
		scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().enabled = true;

		// The first quote waits until the opening clip settles on PermanentSprite.
		while (scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("PermanentSprite"))
			yield return null;
				
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["animatedWindow_3_0"], 
			new Vector2 (0.0f, 0.6f), new Vector2 (0.0f, 0.0f),
			I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-14"), 3.1f);
				
		yield return new WaitForSeconds (3.0f);

		// Clearing PermanentOneShot and firing trigger 1 plays the closing clip. Setting it again
		// once OneShot1 starts holds the window on its final sprite.
		scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash("PermanentOneShot"), false);
		scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash("OneShotTrigger1"));

		while (scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("OneShot1"))
			yield return null;
		
		scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash("PermanentOneShot"), true);
		while (scriptedObjects ["animatedWindow_3_0"].gameObject.GetComponent<Animator> ().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("PermanentSprite"))
			yield return null;


	}

	IEnumerator WindowAnimation_Porno(bool startClosed) {
		// false waits until the player reaches 0.45 units left of the window and then plays the
		// clip. true jumps straight to the clip's end (normalized time 1) for checkpoint reloads.
		if (!startClosed) {
			while (playerObject.transform.position.x < scriptedObjects["animatedWindow_1_0"].transform.position.x - 0.45f)
				yield return null;

			scriptedObjects ["animatedWindow_1_0"].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash("PermanentOneShot"), true);
			scriptedObjects ["animatedWindow_1_0"].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash("OneShotTrigger1"));
		}
		else {
			scriptedObjects ["animatedWindow_1_0"].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash("PermanentOneShot"), true);
			scriptedObjects ["animatedWindow_1_0"].gameObject.GetComponent<Animator> ().Play(Animator.StringToHash("OneShot1"), 0, 1.0f);
		}
	}

	IEnumerator WindowAnimation_WalkingMan(string windowName) {
		// Starts 1 second after a successful first vault. The window runs open, idle and trigger
		// 2, then plays trigger 1 with the animator speed at -1.
		yield return new WaitForSeconds (1.0f);
		scriptedObjects [windowName].gameObject.SetActive (true);
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash ("PermanentOneShot"), true);
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash ("OneShotTrigger1"));
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().enabled = true;

		while (scriptedObjects [windowName].gameObject.GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).shortNameHash != Animator.StringToHash ("PermanentSprite"))
			yield return null;
		
		yield return new WaitForSeconds (1.0f);

		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash ("PermanentOneShot"), false);
		while (scriptedObjects [windowName].gameObject.GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).shortNameHash != Animator.StringToHash ("Idle"))
			yield return null;
		
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash ("PermanentOneShot"), true);
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash ("OneShotTrigger2"));

		yield return new WaitForSeconds (4.0f);

		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash ("PermanentOneShot"), false);
		while (scriptedObjects [windowName].gameObject.GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).shortNameHash != Animator.StringToHash ("Idle"))
			yield return null;
		
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash ("PermanentOneShot"), true);
		// With speed -1 the OneShot1 clip runs backwards.
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().speed = -1.0f;
		scriptedObjects [windowName].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash ("OneShotTrigger1"));
	}

	IEnumerator WindowAnimation_LightsOn() {
		// Lights the window 1 second after the first W1 to W2 warp.
		yield return new WaitForSeconds (1.0f);
		scriptedObjects ["animatedWindow_1_1"].gameObject.SetActive (true);
		scriptedObjects ["animatedWindow_1_1"].gameObject.GetComponent<Animator> ().SetBool (Animator.StringToHash ("PermanentOneShot"), true);
		scriptedObjects ["animatedWindow_1_1"].gameObject.GetComponent<Animator> ().SetTrigger (Animator.StringToHash ("OneShotTrigger1"));
		scriptedObjects ["animatedWindow_1_1"].gameObject.GetComponent<Animator> ().enabled = true;
	}

	IEnumerator BlockingDudes() {

		// Loops while no checkpoint position is stored. Each pass waits for the player to come
		// back near the blocking pair and replays the exchange.
		while (FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue == false) {
			// The trigger is the player being no more than 1 unit left of the first dude and
			// within 1 unit vertically.
			while(playerCharacter.transform.position.x  < scriptedObjects ["blockingDude"].transform.position.x - 1.0f  || 
				Mathf.Abs(playerCharacter.transform.position.y  - scriptedObjects ["blockingDude"].transform.position.y) > 1.0f)
				yield return null;

			scriptedObjects ["blockingDude"].GetComponent<Animator> ().enabled = true;
			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["blockingDude"], 
				new Vector2 (0.0f, 0.7f), new Vector2 (0.0f, 0.0f),
				I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-21"), 3.25f);

			while (scriptedObjects ["blockingDude"].GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).shortNameHash != Animator.StringToHash ("Idle"))
				yield return null;
			
			// The animator is rewound to the start of Idle and disabled one frame later, which
			// freezes the pose as InitialSetup does.
			scriptedObjects ["blockingDude"].GetComponent<Animator> ().Play ("Idle", 0, 0.0f);
			yield return null;
			scriptedObjects ["blockingDude"].GetComponent<Animator> ().enabled = false;


			// PlayerTalk
			float elapsed = 0.0f;
			bool secondDudeTalked = false;
			// For 8 seconds, after the first 3.25 s, the second dude answers once if the player is
			// within 0.5 units left of the first dude and within 1 vertically.
			while (elapsed < 8.0f) {
				if (!secondDudeTalked && elapsed > 3.25f) {
					if (playerCharacter.transform.position.x >= scriptedObjects ["blockingDude"].transform.position.x - 0.5f) {
						if (Mathf.Abs (playerCharacter.transform.position.y - scriptedObjects ["blockingDude"].transform.position.y) < 1.0f) {
							SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["blockingDude2"], 
								new Vector2 (0.0f, 0.7f), new Vector2 (0.0f, 0.0f),
								I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-22"), 2.25f);
							secondDudeTalked = true;
						}
					}
				}
				elapsed += Time.deltaTime;
				yield return null;
			}
			// If he has not answered, one last check with the looser 1-unit margin is made at 8
			// seconds.
			if (!secondDudeTalked) {
				
				if (playerCharacter.transform.position.x >= scriptedObjects ["blockingDude"].transform.position.x - 1.0f) {
					if (Mathf.Abs (playerCharacter.transform.position.y - scriptedObjects ["blockingDude"].transform.position.y) < 1.0f) {
						SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (scriptedObjects ["blockingDude2"], 
							new Vector2 (0.0f, 0.7f), new Vector2 (0.0f, 0.0f),
							I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-22"), 2.25f);
						yield return new WaitForSeconds (2.25f);
					}
				}
			}

			yield return null;
		}
	}

	IEnumerator UpstairsPan() {
		// Runs on the first E2 to E5 warp. The camera lerp is slowed to 0.5 while the player is
		// under script control, then restored to its saved speed.
		StartCoroutine (WindowAnimation_OldLady ());
		scriptedObjects ["animatedWindow_3_0"].gameObject.SetActive (true);
		float originalCameraSpeed = mapEngine.LerpSpeed;
		mapEngine.LerpSpeed = 0.5f;

		while (playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled)
			yield return null;
		
		mapEngine.LerpSpeed = originalCameraSpeed;
	}
}
