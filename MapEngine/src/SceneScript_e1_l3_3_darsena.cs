/*
 * Runs a whole foot level as one coroutine chain. Start calls the standard initialization, then
 * plays the boss intro and first row, the second row and the third-row boss fight, and saves the
 * next checkpoint after each stage. Every row loops until its sidekick spawners have no spawns
 * left and nothing alive, while support-boss coroutines run beside it and read the shared
 * secondRowCleared flag to know when to retreat. After the boss dies, SetActorsPositions stages an
 * execution prop. FinalComic turns the player's input into choiceIndex, and Epilogue plays the
 * matching ending.
 */
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;
using Globals;
using MotionComic;
using StatsAndAchievements;

public class SceneScript_e1_l3_3_darsena : SceneScript {

	#region ATTRIBUTES
	/// <summary>
	/// Fractions of the background height passed to ChangeBorderBounds for each row. SecondRow also
	/// reuses the first-row value to work out how high the player must climb before the second row
	/// starts.
	/// </summary>
	private const float AREA_HEIGHT_FIRST_ROW = 0.38f;
	private const float AREA_HEIGHT_SECOND_ROW = 0.53f;
	private const float AREA_HEIGHT_THIRD_ROW = 0.352f;
	/// <summary>
	/// Seconds that must pass with no support boss alive before the next one spawns. The timer only
	/// counts down while the support spawners have nobody alive, and it carries any overshoot into
	/// the next wait.
	/// </summary>
	private const float SUPPORT_BOSS_DELAY = 3f;

	/// <summary>
	/// Checkpoint positions saved with indices 2 and 3 once the first and second rows are finished.
	/// </summary>
	private Vector3 CHECKPOINT_POS_SECOND_ROW = new Vector3(-1.95f, -4.54f, 0f);
	private Vector3 CHECKPOINT_POS_THIRD_ROW = new Vector3(0f, 0.1f, 0f);

	/// <summary>
	/// Names that InitialSetup looks up and registers as keys in scriptedObjects. FirstRow and
	/// SecondRow later read the spawners through these keys.
	/// </summary>
	private string[] SPAWNERS_LOW_NAMES = new string[] { "spawner_sidekick_l-1", "spawner_sidekick_l-2", "spawner_sidekick_l-3", "spawner_sidekick_l-4" };
	private string[] SPAWNERS_HIGH_NAMES = new string[] { "spawner_sidekick_h-1", "spawner_sidekick_h-2", "spawner_sidekick_h-3", "spawner_sidekick_h-4", "spawner_sidekick_h-5", "spawner_sidekick_h-6" };
	private Vector3[] spawnersPositions_high;
	/// <summary>
	/// Entries 0 and 1 are alternated by FirstRow (entry 0 gets leftPosition true), and entry 2 is
	/// the only one SecondRow uses.
	/// </summary>
	private string[] SPAWNERS_BOSS_SUPPORT_NAMES = new string[] { "spawner_boss_support_l1", "spawner_boss_support_l2", "spawner_boss_support_h1" };
	private string SPAWNERS_BOSS_NAME = "spawner_boss";
	private string SPAWNERS_BOSSINTRO_NAME = "spawner_boss_intro";

	public MotionComicData finalComicData;
	public GameObject bossExecutionPropPrefab;
	/// <summary>
	/// Created in SetActorsPositions and then read by FinalComic and Epilogue, so it stays null
	/// until the staging step has run.
	/// </summary>
	private Animator bossExecutionAnimator;

	/// <summary>
	/// Filled by InitialSetup and scanned every frame by FirstRow to find the nearest tram spawner.
	/// </summary>
	private VehicleSpawner[] spawners_tram;
	private GameCharacter boss;
	/// <summary>
	/// Set by SecondRow as soon as its spawners are exhausted, and by Start after the second-row
	/// stage. HandleSupportBoss_high checks it every frame and stops firing once it is true.
	/// </summary>
	private bool secondRowCleared = false;
	/// <summary>
	/// Stays 0 until FinalComic sets it to 1 when the player fires or to 2 when the player walks
	/// away. Epilogue treats 1 as the death ending and any other value as the comeback ending.
	/// </summary>
	private int choiceIndex = 0;
	#endregion

	#region UNITY_METHODS
	private System.Collections.IEnumerator Start() {
		//our initialization coroutine is the standard one
		yield return Initialize(Globals.SceneType.FootScene);

		// A stage runs when no checkpoint position was loaded, so a fresh start plays all three.
		// Otherwise only the stage whose index matches the loaded checkpoint index runs.
		if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue || FootSceneInitializer.LastLoadedLevel_CheckpointIndex == 1) {
			yield return StartCoroutine(BossIntro());
			yield return new WaitForSeconds(1f);
			yield return StartCoroutine(FirstRow());
			FootSceneInitializer.SaveCheckpoint(CHECKPOINT_POS_SECOND_ROW, 2);
		}
		if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue || FootSceneInitializer.LastLoadedLevel_CheckpointIndex == 2) {
			yield return StartCoroutine(SecondRow());
			FootSceneInitializer.SaveCheckpoint(CHECKPOINT_POS_THIRD_ROW, 3);
		}
		// Set after the second-row block whether or not that block ran, so any
		// HandleSupportBoss_high loop still running leaves its firing loop.
		secondRowCleared = true;
		if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue || FootSceneInitializer.LastLoadedLevel_CheckpointIndex == 3) {
			yield return StartCoroutine(ThirdRow());
		}

		// Must finish before FinalComic, because FinalComic reads bossExecutionAnimator, which is
		// created here.
		yield return SetActorsPositions();

		yield return StartCoroutine(FinalComic());
		yield return StartCoroutine(Epilogue(choiceIndex));
	}

	/// <summary>
	/// Subscribed to the boss's Health.OnHit in ThirdRow. Every hit plays the body-hit sound. The
	/// second sound plays only when the remaining health, truncated to an int, is a multiple of 4:
	/// 12.7 truncates to 12 and plays it, 13.2 truncates to 13 and does not, and 0 plays it.
	/// </summary>
	private void OnBossHit(float starting, float remaining) {
		if(boss != null) {
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_BODY_HIT, boss.transform.position);
			if((int)remaining % 4 == 0) {
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_STRANGLED, boss.transform.position);
			}
		}
	}
	#endregion

	#region OVERRIDES
	protected override void OnMapLeave() {
		base.OnMapLeave();
		// Clears the gun-draw lock that the walk-away branch of FinalComic sets.
		playerCharacter.CharacterInput.LockGunDraw = false;
	}
	#endregion

	#region SCENE SETUP
	protected override System.Collections.IEnumerator InitialSetup() {
		// Each call registers the found objects in scriptedObjects under the given keys. The
		// spawner position loop below indexes scriptedObjects directly, so every high spawner name
		// must have been found here.
		FindObjectsByName(SPAWNERS_LOW_NAMES, SPAWNERS_LOW_NAMES);
		FindObjectsByName(SPAWNERS_HIGH_NAMES, SPAWNERS_HIGH_NAMES);
		FindObjectByName(SPAWNERS_BOSS_NAME, SPAWNERS_BOSS_NAME);
		FindObjectByName(SPAWNERS_BOSSINTRO_NAME, SPAWNERS_BOSSINTRO_NAME);
		FindObjectsByName(SPAWNERS_BOSS_SUPPORT_NAMES, SPAWNERS_BOSS_SUPPORT_NAMES);

		spawnersPositions_high = new Vector3[SPAWNERS_HIGH_NAMES.Length];
		for(int i = 0; i < SPAWNERS_HIGH_NAMES.Length; i++) {
			spawnersPositions_high[i] = scriptedObjects[SPAWNERS_HIGH_NAMES[i]].transform.position;
		}

		//prepare to find tram spawners
		while(spawners_tram == null) {
			spawners_tram = FindObjectsOfType<VehicleSpawner>();
			yield return null;
		}

		//remove border windows from reflections
		GameObject[] disabledSigns = FindObjectsByName("disabledSign", "disabledSign_");
		// Objects without a MapObject are skipped. The others get the None ricochet type, and
		// their ricochet area object is switched off if they have one.
		for(int i = 0; i < disabledSigns.Length; i++) {
			MapObject mapObj = disabledSigns[i].GetComponent<MapObject>();
			if(mapObj != null) {
				mapObj.ricochetType = RicochetSurface.RicochetSurfaceType.None;
				if(mapObj.ricochetArea != null) {
					mapObj.ricochetArea.gameObject.SetActive(false);
				}
			}
		}

		// Starts only when the session has not recorded the tutorial as completed. The flag is set
		// only when the callback reports success, so an unsuccessful run is offered again on a
		// later load.
		if(!SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Molotov && Tutorial.instance != null) {
			Tutorial.instance.StartCoroutine(Tutorial.instance.MolotovTutorial(playerCharacter, null, (bool success) => {
				if(success) {
					SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Molotov = true;
				}
			}));
		}

		// Skips restarting the track when it is already playing, for example when the level is
		// reloaded from a checkpoint.
		if(MusicPlayer.CurrentMusicName != "mus_level_03") {
			MusicPlayer.instance.PlayMusic("mus_level_03", 3);
		}

		yield return null;
	}

	/// <summary>
	/// Sets the first-row bounds, arms the intro spawner with triggered = false, turns the player
	/// toward it and waits for the spawn. It then plays the scripted ambush: three shots, the
	/// player ducking, and the boss walking off upward. Control goes back to the player and
	/// checkpoint 1 is saved.
	/// </summary>
	private System.Collections.IEnumerator BossIntro() {
		mapEngine.ChangeBorderBounds(1, AREA_HEIGHT_FIRST_ROW, 0.5f, 0.19f);
		GameCharacter introBoss = null;
		// The spawn happens outside this coroutine, so the handler stores the spawned character in
		// introBoss and the loop below polls that variable until it is set.
		scriptedObjects[SPAWNERS_BOSSINTRO_NAME].GetComponent<CharacterSpawner>().OnSpawn += (GameCharacter boss) => {
			boss.Health.Invulnerable = true;
			boss.CharacterInput.SwitchToScriptedMode();
			introBoss = boss;
		};
		scriptedObjects[SPAWNERS_BOSSINTRO_NAME].GetComponent<CharacterSpawner>().triggered = false;
		Vector2 playerToBossVector = (Vector2)scriptedObjects[SPAWNERS_BOSSINTRO_NAME].transform.position - (Vector2)playerObject.transform.position;
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		// Atan2 gives the angle in radians from the player to the spawner. A spawner straight
		// above the player gives π/2, and one straight to the right gives 0.
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(playerToBossVector.y, playerToBossVector.x));
		while(introBoss == null) {
			yield return null;
		}

		// The conversation plays only on a fresh start. When the level resumes from checkpoint 1
		// it is skipped.
		if(!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue) {
			bool waitConvo = true;
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[] {
					new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "ciro", localizedTextID = "sceneScript_e1_l3_3_darsena-04" },
					new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_3_darsena-05" }
				},
				() => { waitConvo = false; }
			);
			while(waitConvo) {
				yield return null;
			}
		}

		//start the intro convo
		yield return new WaitForSeconds(0.15f);
		introBoss.CharacterInput.SayQuote(ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_3_darsena-02"), 2f, true);
		yield return new WaitForSeconds(0.5f);
		// While in scripted mode, this axis moves the player right and slightly upward during the
		// volley.
		playerCharacter.CharacterInput.currentAxis = new Vector2(0.75f, 0.25f);
		yield return null;
		introBoss.CharacterInput.SetAimTarget(playerObject.transform.position);
		introBoss.CharacterInput.FireGun();
		// Each wait is 1 / (fireRate × 0.98), a little longer than one fire interval. For example,
		// a fireRate of 5 gives 1/4.9 ≈ 0.204 s instead of 0.2 s.
		yield return new WaitForSeconds(1f / (introBoss.CharacterInput.WeaponData.fireRate * 0.98f));
		playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
		introBoss.CharacterInput.FireGun();
		yield return new WaitForSeconds(1f / (introBoss.CharacterInput.WeaponData.fireRate * 0.98f));
		introBoss.CharacterInput.FireGun();
		yield return new WaitForSeconds(1f / (introBoss.CharacterInput.WeaponData.fireRate * 0.98f));
		// After the third shot the boss loses its collider and movement bumper, faces up (π/2) and
		// walks straight up. HandleBossIntroKill watches for that climb.
		introBoss.GetComponent<Collider2D>().enabled = false;
		introBoss.CharacterInput.SetLookingDirection(Mathf.PI*0.5f);
		introBoss.CharacterInput.movementBumper.enabled = false;
		introBoss.CharacterInput.currentAxis = Vector2.up;
		yield return new WaitForSeconds(0.3f);
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		if(!playerCharacter.CharacterInput.GunDrawn) {
			playerCharacter.CharacterInput.DrawGun();
		}
		// The gun is drawn before scripted mode is released, so the player takes back control
		// already armed.
		playerCharacter.CharacterInput.RestoreFromScriptedMode();

		// Started without waiting, so the intro ends and the first row begins while the boss is
		// still walking away.
		StartCoroutine(HandleBossIntroKill(introBoss.CharacterInput));

		//save checkpoint after boss intro
		FootSceneInitializer.SaveCheckpoint(new Vector3(-5.4375f, -6.6875f), 1);//pos does not matter, only index value
	}

	private System.Collections.IEnumerator CiroIntroduction(GameCharacter ciro) {
		yield return new WaitForSeconds(0.5f);
		GameUI.instance.root_Conversations.ClearAllBalloons();

		bool waitCamera = true;
		Vector2 cameraStartingPosition = mapEngine.MapCamera.transform.position;
		Vector2 cameraTarget = (Vector2)ciro.transform.position + Vector2.right;
		float cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
		MoveCamera(cameraTarget, 0.65f, () => { waitCamera = false; }, 2f);
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		while(waitCamera) {
			float progress = (((Vector2)mapEngine.MapCamera.transform.position) - cameraStartingPosition).magnitude / cameraDistance;
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
			if(progress >= 1f) {
				waitCamera = false;
			}
			yield return null;
		}

		//present NPC with their warning. Start by setting up the proper timewarping
		Time.timeScale = 0.55f;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		Time.timeScale = 0;

		bool wait = true;
		GameUI.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, this.gameObject, Vector3.zero, () => {
			wait = false;
		}, "ciro");
		while(wait) {
			yield return null;
		}

		Time.timeScale = 1f;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		waitCamera = true;
		MoveCamera(cameraStartingPosition, 0.5f, () => { waitCamera = false; }, 2.5f);

		while(waitCamera) {
			yield return null;
		}

		EnableCameraCursorTarget(true);
	}

	/// <summary>
	/// Polls the foot height every frame until it reaches the top edge of the background bounds,
	/// then kills the character and deactivates it.
	/// </summary>
	private System.Collections.IEnumerator HandleBossIntroKill(CharacterInput bossIntroCharaInput) {
		//order of the day: wait for the boss to reach the top of the background
		while(bossIntroCharaInput.FootPosition.y < mapEngine.backgroundBounds.bounds.max.y) {
			yield return null;
		}
		//then, kill him
		bossIntroCharaInput.KillCharacter();
		bossIntroCharaInput.gameObject.SetActive(false);
	}

	/// <summary>
	/// Drives one first-row support shooter. It enters from the top with collisions off, then fires
	/// a 2-second sweeping burst that stops early on any hit. It then retreats above the top edge
	/// and is destroyed. leftPosition picks which edge the sweep starts from.
	/// </summary>
	private System.Collections.IEnumerator HandleSupportBoss_low(GameCharacter bossSupportCharacter, bool leftPosition) {
		// The sign is looked up on first use and cached in scriptedObjects. If it is still
		// missing, both ricochet calls are skipped.
		if(!scriptedObjects.ContainsKey("centralSign")) {
			FindObjectByName("centralSign", "centralSign");
		}
		// The shooter is added to the sign's ignore list here and removed again just before it is
		// destroyed.
		if(scriptedObjects.ContainsKey("centralSign") && scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>() != null) scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>().AddIgnoredCharacter(bossSupportCharacter);

		bossSupportCharacter.Health.Invulnerable = true;
		bossSupportCharacter.CharacterInput.EnableFootCollision(false);
		bossSupportCharacter.CharacterInput.SwitchToScriptedMode();
		// Walks down until its foot is 2 units below the top of the background bounds.
		while(bossSupportCharacter.CharacterInput.FootPosition.y > ((mapEngine.backgroundBounds.bounds.max.y)-2f)) {
			bossSupportCharacter.CharacterInput.currentAxis = Vector3.down;
			yield return null;
		}
		bossSupportCharacter.CharacterInput.currentAxis = Vector3.zero;
		yield return null;
		yield return new WaitForSeconds(0.75f);
		bossSupportCharacter.CharacterInput.EnableFootCollision(true);
		bossSupportCharacter.CharacterInput.SayQuote(ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_3_darsena-03"), 2f, true);
		yield return new WaitForSeconds(2f);

		float fireTimeout = 0.1f;
		float spreadProgress = 0f;
		// Hit points are reset to 100, and the loop runs only while they are above 99, so any hit
		// that removes at least one point ends the burst. For example, a 1-damage hit leaves 99
		// and stops it.
		bossSupportCharacter.Health.HitPoints = 100;
		bossSupportCharacter.Health.Invulnerable = false;
		while(spreadProgress < 1f && bossSupportCharacter.Health.HitPoints > 99) {
			bossSupportCharacter.CharacterInput.ReloadGun(100);
			// When the player's foot is more than 0.5 below the shooter, the aim sweeps along the
			// bottom edge across 80% of the width. Otherwise it aims at the player with ±0.1 of
			// horizontal jitter. Example with min.x −10 and width 20: at progress 0.5 the left
			// shooter aims at −10 + 20×0.8×0.5 = −2, and the right one at 10 − 8 = 2.
			if(playerCharacter.CharacterInput.FootPosition.y < (bossSupportCharacter.transform.position.y - 0.5f)) {
				if(leftPosition)
					bossSupportCharacter.CharacterInput.SetAimTarget(new Vector2((mapEngine.backgroundBounds.bounds.min.x + (mapEngine.backgroundBounds.bounds.size.x * 0.8f * spreadProgress)), mapEngine.backgroundBounds.bounds.min.y));
				else
					bossSupportCharacter.CharacterInput.SetAimTarget(new Vector2((mapEngine.backgroundBounds.bounds.max.x - (mapEngine.backgroundBounds.bounds.size.x * 0.8f * spreadProgress)), mapEngine.backgroundBounds.bounds.min.y));
			} else {
				bossSupportCharacter.CharacterInput.SetAimTarget(new Vector2(playerCharacter.transform.position.x + UnityEngine.Random.Range(-0.1f, 0.1f), playerCharacter.transform.position.y));
			}
			// Adding 0.1 back instead of resetting keeps the average at ten shots per second when
			// frame times vary. For example, a 0.25 s frame turns 0.1 into −0.15, fires, leaves
			// −0.05, and fires again on the next frame. At most one shot is fired per frame.
			fireTimeout -= Time.deltaTime;
			if(fireTimeout <= 0) {
				bossSupportCharacter.CharacterInput.FireGun();
				fireTimeout += 0.1f;
			}
			// Progress grows by 0.5 per second, so a full sweep takes 2 seconds.
			spreadProgress += (Time.deltaTime * 0.5f);
			yield return null;
		}

		// Made invulnerable again before retreating, so it cannot be shot while it climbs to 1
		// unit above the top edge.
		bossSupportCharacter.Health.HitPoints = 100;
		bossSupportCharacter.Health.Invulnerable = true;
		bossSupportCharacter.CharacterInput.EnableFootCollision(false);
		while(bossSupportCharacter.CharacterInput.FootPosition.y < ((mapEngine.backgroundBounds.bounds.max.y)+1f)) {
			bossSupportCharacter.CharacterInput.currentAxis = Vector2.up;
			yield return null;
		}

		bossSupportCharacter.CharacterInput.KillCharacter();
		bossSupportCharacter.Health.HitPoints = 0;
		bossSupportCharacter.gameObject.SetActive(false);
		// Waits one frame after deactivating before removing it from the ricochet ignore list and
		// destroying it.
		yield return null;
		if(scriptedObjects.ContainsKey("centralSign") && scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>() != null) scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>().RemoveIgnoredCharacter(bossSupportCharacter);
		Destroy(bossSupportCharacter.gameObject);
	}

	/// <summary>
	/// The second-row version of the support shooter. It takes no instant kills, stops 3 units
	/// below the top, and repeats 4-unit sweeps at the player's height, each followed by a reload.
	/// This continues until it is hit or secondRowCleared becomes true. It then climbs out and is
	/// destroyed.
	/// </summary>
	private System.Collections.IEnumerator HandleSupportBoss_high(GameCharacter bossSupportCharacter) {
		if(!scriptedObjects.ContainsKey("centralSign")) {
			FindObjectByName("centralSign", "centralSign");
		}
		if(scriptedObjects.ContainsKey("centralSign") && scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>() != null) scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>().AddIgnoredCharacter(bossSupportCharacter);

		bossSupportCharacter.Health.Invulnerable = true;
		bossSupportCharacter.Health.AllowInstantKill = false;
		bossSupportCharacter.CharacterInput.EnableFootCollision(false);
		bossSupportCharacter.CharacterInput.SwitchToScriptedMode();
		while(bossSupportCharacter.CharacterInput.FootPosition.y > ((mapEngine.backgroundBounds.bounds.max.y)-3f)) {
			bossSupportCharacter.CharacterInput.currentAxis = Vector3.down;
			yield return null;
		}
		bossSupportCharacter.CharacterInput.currentAxis = Vector3.zero;
		yield return null;
		yield return new WaitForSeconds(0.75f);
		bossSupportCharacter.CharacterInput.SayQuote(ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_3_darsena-03"), 2f, true);
		yield return new WaitForSeconds(2f);

		bossSupportCharacter.Health.HitPoints = 100;
		bossSupportCharacter.Health.Invulnerable = false;
		float fireTimeout = 0.1f;
		float spreadProgress = 0f;
		// keep firing until this character gets hit or the second row is cleared
		while(bossSupportCharacter.Health.HitPoints > 99 && !secondRowCleared) {
			spreadProgress = 0f;
			// Each sweep starts 2 units inside the edge on the player's side of x = 0 and runs 4
			// units inward. With min.x −10 and the player at x −1, it covers −8 to −4. With max.x
			// 10 and the player at x 3, it covers 8 to 4.
			float startPoint = playerObject.transform.position.x < 0f ? mapEngine.backgroundBounds.bounds.min.x + 2f : mapEngine.backgroundBounds.bounds.max.x - 2f;
			float endpoint = playerObject.transform.position.x < 0f ? startPoint + 4f : startPoint - 4f;
			bossSupportCharacter.CharacterInput.ReloadGun(100);
			while(spreadProgress < 1f && bossSupportCharacter.Health.HitPoints > 99 && !secondRowCleared) {
				bossSupportCharacter.CharacterInput.SetAimTarget(new Vector2(startPoint + (endpoint - startPoint) * spreadProgress, playerCharacter.transform.position.y));
				fireTimeout -= Time.deltaTime;
				if(fireTimeout <= 0) {
					bossSupportCharacter.CharacterInput.FireGun();
					fireTimeout += 0.1f;
				}
				spreadProgress += (Time.deltaTime * 0.5f);
				yield return null;
			}
			// Plays the reload state on animator layer 2 after each sweep.
			bossSupportCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Reloading, 2);
			bossSupportCharacter.CharacterInput.ReloadGun(0);
			//after firing the clip, pause before starting again
			if(bossSupportCharacter.Health.HitPoints > 99 && !secondRowCleared) {
				yield return new WaitForSeconds(1f);
			} else {
				yield return null;
			}
		}

		// Here the shooter climbs until its foot is 1 unit above the top edge, and then it is
		// killed and cleaned up as in the low version.
		while(bossSupportCharacter.CharacterInput.FootPosition.y < ((mapEngine.backgroundBounds.bounds.max.y)+1f)) {
			bossSupportCharacter.CharacterInput.currentAxis = Vector2.up;
			yield return null;
		}

		bossSupportCharacter.CharacterInput.KillCharacter();
		bossSupportCharacter.Health.HitPoints = 0;
		bossSupportCharacter.gameObject.SetActive(false);
		yield return null;
		if(scriptedObjects.ContainsKey("centralSign") && scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>() != null) scriptedObjects["centralSign"].GetComponentInChildren<RicochetSurface>().RemoveIgnoredCharacter(bossSupportCharacter);
		Destroy(bossSupportCharacter.gameObject);
	}

	/// <summary>
	/// Sets the first-row bounds, prepares the low spawners, and then checks once per frame until
	/// the row is over. Each frame it works out whether enemies remain, triggers the nearest tram
	/// spawner when no tram exists, and spawns alternating support shooters.
	/// </summary>
	private System.Collections.IEnumerator FirstRow() {
		mapEngine.ChangeBorderBounds(1, AREA_HEIGHT_FIRST_ROW, 0.5f, 0.19f);
		List<CharacterSpawner> spawners = new List<CharacterSpawner>();
		for(int i = 0; i < SPAWNERS_LOW_NAMES.Length; i++) {
			CharacterSpawner spawner = scriptedObjects[SPAWNERS_LOW_NAMES[i]].GetComponent<CharacterSpawner>();
			if(spawner != null) {
				// Scales the spawn count by the difficulty factor, doubles it when a sidekick is
				// present, clamps it between the original count and 5, and rounds up. For example,
				// a count of 2 at factor 1.5 with a sidekick gives 6, clamped to 5. A count of 2
				// at factor 0.8 without a sidekick gives 1.6, clamped up to 2.
				spawner.spawnCount = Mathf.CeilToInt(Mathf.Clamp(spawner.spawnCount * GameSettings.GetDifficultyFactor() * (FindSidekick() != null ? 2 : 1), spawner.spawnCount, 5));
				spawner.triggered = false;
				spawner.gunAlreadyDrawn = true;
				spawner.OnSpawn += (GameCharacter spawnedChar) => {
					//temp timer while the enemy has not discovered the player yet
					spawnedChar.Health.TempInvulnerabilityWindow(0.5f);
					spawnedChar.CharacterInput.Blind = true;
					spawnedChar.CharacterInput.Deaf = true;
				};
				HandleOutOfBoundsCharacterSpawner(spawner);
				spawners.Add(spawner);
			}
		}

		bool enemiesLeft = true;
		int supportBossIndex = 0;
		CharacterSpawner supportBossSpawner_l = null;
		CharacterSpawner supportBossSpawner_r = null;
		float supportBossTimer = SUPPORT_BOSS_DELAY;
		// The support block below runs only when both support spawners were registered. If either
		// is missing, no support shooters appear in this row.
		if(scriptedObjects.ContainsKey(SPAWNERS_BOSS_SUPPORT_NAMES[0])) supportBossSpawner_l = scriptedObjects[SPAWNERS_BOSS_SUPPORT_NAMES[0]].GetComponent<CharacterSpawner>();
		if(scriptedObjects.ContainsKey(SPAWNERS_BOSS_SUPPORT_NAMES[1])) supportBossSpawner_r = scriptedObjects[SPAWNERS_BOSS_SUPPORT_NAMES[1]].GetComponent<CharacterSpawner>();

		while(enemiesLeft) {
			enemiesLeft = false;
			// Stops at the first spawner that still has spawns left or a living character.
			for(int i = 0; !enemiesLeft && i < spawners.Count; i++) {
				enemiesLeft = spawners[i].RemainingSpawns > 0 || spawners[i].SomeoneStillAlive;
			}
			float minDistance = float.MaxValue;
			VehicleSpawner closestSpawner = null;
			bool activeTram = false;
			// activeTram becomes true if any spawner holds a non-null vehicle. The distance is
			// measured from the player to the spawner position plus the first vehicle prefab's
			// foot-collider offset. The closest spawner is triggered only when no tram exists at
			// all.
			foreach(var tramSpawner in spawners_tram) {
				for(int i = 0; !activeTram && i < tramSpawner.SpawnedVehicles.Count; i++) {
					if(tramSpawner.SpawnedVehicles[i] != null) activeTram = true;
				}
				float distance = ((Vector2)playerCharacter.transform.position - ((Vector2)tramSpawner.transform.position + tramSpawner.vehiclePrefabs[0].footCollider.offset)).magnitude;
				if(distance < minDistance) {
					minDistance = distance;
					closestSpawner = tramSpawner;
				}
			}
			if(!activeTram && closestSpawner != null) {
				closestSpawner.SetTrigger();
			}

			//handle support boss
			if(supportBossSpawner_l != null && supportBossSpawner_r != null) {
				if(!supportBossSpawner_l.SomeoneStillAlive && !supportBossSpawner_r.SomeoneStillAlive) {
					supportBossTimer -= Time.deltaTime;
					if(supportBossTimer <= 0f) {
						StartCoroutine(HandleSupportBoss_low(SpawnSingleCharacter(SPAWNERS_BOSS_SUPPORT_NAMES[(supportBossIndex % 2)], "supportBoss_" + supportBossIndex), (supportBossIndex % 2) == 0));
						supportBossIndex++;
						supportBossTimer += SUPPORT_BOSS_DELAY;
					}
				} else {
					enemiesLeft = true;
				}
			}
			yield return null;
		}

		yield return null;
	}
	/// <summary>
	/// Widens the bounds and waits for the player to climb out of the first-row band. It then
	/// prepares the high spawners the same way FirstRow does and loops until they are exhausted and
	/// the single support shooter is gone.
	/// </summary>
	private System.Collections.IEnumerator SecondRow() {
		mapEngine.ChangeBorderBounds(1, AREA_HEIGHT_SECOND_ROW, 0.5f, 0.2915f);

		//first down, then up
		while(playerCharacter.transform.position.y < -mapEngine.backgroundImage.bounds.extents.y + (mapEngine.backgroundImage.bounds.size.y * AREA_HEIGHT_FIRST_ROW * 0.5f)) {
			yield return null;
		}

		List<CharacterSpawner> spawners = new List<CharacterSpawner>();
		for(int i = 0; i < SPAWNERS_HIGH_NAMES.Length; i++) {
			CharacterSpawner spawner = scriptedObjects[SPAWNERS_HIGH_NAMES[i]].GetComponent<CharacterSpawner>();
			if(spawner != null) {
				spawner.spawnCount = Mathf.CeilToInt(Mathf.Clamp(spawner.spawnCount * GameSettings.GetDifficultyFactor() * (FindSidekick() != null ? 2 : 1), spawner.spawnCount, 5));
				spawner.triggered = false;
				spawner.gunAlreadyDrawn = true;
				spawner.OnSpawn += (GameCharacter spawnedChar) => {
					//temp timer while the enemy has not discovered the player yet
					spawnedChar.Health.TempInvulnerabilityWindow(0.5f);
					spawnedChar.CharacterInput.Blind = true;
					spawnedChar.CharacterInput.Deaf = true;
				};
				HandleOutOfBoundsCharacterSpawner(spawner);
				spawners.Add(spawner);
			}
		}

		bool enemiesLeft = true;
		CharacterSpawner supportBossSpawner = null;
		float supportBossTimer = SUPPORT_BOSS_DELAY;
		if(scriptedObjects.ContainsKey(SPAWNERS_BOSS_SUPPORT_NAMES[2])) supportBossSpawner = scriptedObjects[SPAWNERS_BOSS_SUPPORT_NAMES[2]].GetComponent<CharacterSpawner>();
		while(enemiesLeft) {
			enemiesLeft = false;
			for(int i = 0; !enemiesLeft && i < spawners.Count; i++) {
				enemiesLeft = spawners[i].RemainingSpawns > 0 || spawners[i].SomeoneStillAlive;
			}

			// Set as soon as the spawners are exhausted, even if a support shooter is alive. That
			// shooter then stops firing and retreats, and its SomeoneStillAlive keeps the loop
			// running until it is gone.
			if(!enemiesLeft) {
				secondRowCleared = true;
			}

			//handle support boss
			if(supportBossSpawner != null && !supportBossSpawner.SomeoneStillAlive) {
				supportBossTimer -= Time.deltaTime;
				if(supportBossTimer <= 0f) {
					// Only one support shooter exists at a time, because the timer runs only while
					// the spawner has nobody alive.
					StartCoroutine(HandleSupportBoss_high(SpawnSingleCharacter(SPAWNERS_BOSS_SUPPORT_NAMES[2], "supportBoss")));
					supportBossTimer += SUPPORT_BOSS_DELAY;
				}
			} else if(supportBossSpawner != null && supportBossSpawner.SomeoneStillAlive) {
				enemiesLeft = true;
			}

			yield return null;
		}

		yield return null;
	}
	/// <summary>
	/// Waits until the player's foot reaches y −0.5. It then detaches the camera from the player,
	/// pans it to the background centre at half speed, narrows the bounds, and re-attaches the
	/// camera with speeds ramped back up. It then spawns the boss and waits for it to die.
	/// </summary>
	private System.Collections.IEnumerator ThirdRow() {
		MusicPlayer.instance.ChangeMusicPart(4);
		while(playerCharacter.CharacterInput.FootPosition.y < -0.5f) {
			yield return null;
		}

		Tutorial.instance.HideActivePopup(true);
		mapEngine.DisableCameraBoundCheck = true;
		playerObject.GetComponent<CameraTarget>().enabled = false;
		mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 0.5f;
		mapEngine.LerpSpeed_Multiplier_Normal = 0.5f;

		mapEngine.ChangeBorderBounds(1, AREA_HEIGHT_THIRD_ROW, 0.5f, 0.63f);
		mapEngine.SetTarget((Vector2)mapEngine.backgroundBounds.bounds.center);

		if(FindSidekick() != null) {
			// A sidekick whose foot is within 0.35 of the bottom bound is moved to 0.75 above it,
			// keeping its x and z.
			if(FindSidekick().CharacterInput.FootPosition.y < mapEngine.backgroundBounds.bounds.min.y + 0.35f) {
				FindSidekick().transform.position = new Vector3(FindSidekick().transform.position.x, mapEngine.backgroundBounds.bounds.min.y + 0.75f, FindSidekick().transform.position.z);
			}
		}


		// The camera must get within 0.25 of the centre before it is re-attached to the player.
		while(((Vector2)mapEngine.MapCamera.transform.position - (Vector2)mapEngine.backgroundBounds.bounds.center).magnitude > 0.25f) {
			yield return null;
		}

		mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 0.025f;
		playerObject.GetComponent<CameraTarget>().enabled = true;
		mapEngine.DisableCameraBoundCheck = false;
		
		// Starts from 0.5 and adds 2 per second, so both speeds reach 1 after about 0.25 s.
		while(mapEngine.LerpSpeed_Multiplier_Normal < 1f) {
			mapEngine.LerpSpeed_Multiplier_Normal += Time.deltaTime * 2f;
			mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = mapEngine.LerpSpeed_Multiplier_Normal;
			yield return null;
		}

		// Crates named bossCrate lose vaulting if they have a CoverObject.
		foreach(var p in FindObjectsByName("bossCrate", "bossCrate")) {
			if(p.GetComponent<CoverObject>() != null) p.GetComponent<CoverObject>().canVault = false;
		}

		CharacterSpawner bossSpawner = scriptedObjects[SPAWNERS_BOSS_NAME].GetComponent<CharacterSpawner>();
		// Boss hit points are tripled with a sidekick, then multiplied by a difficulty factor
		// above 1 and rounded up. For example, 100 HP with a sidekick at factor 1.5 gives 300 and
		// then 450, and a factor of 1 or less leaves 300. The name Boss01 is how
		// SetActorsPositions finds it later.
		bossSpawner.OnSpawn += (GameCharacter character) => {
			character.gameObject.name = "Boss01";
			character.CharacterInput.Blind = true;
			if(FindSidekick() != null) {
				character.Health.HitPoints *= 3;
			}
			if(GameSettings.GetDifficultyFactor() > 1) {
				character.Health.HitPoints = Mathf.CeilToInt(character.Health.HitPoints * GameSettings.GetDifficultyFactor());
			}
			GameUI.instance.root_BossHealthBars.ShowBar("ciro", character);
			character.Health.OnHit += OnBossHit;
			boss = character;
		};
		bossSpawner.triggered = false;
		HandleOutOfBoundsCharacterSpawner(bossSpawner);
		// Ends only when the boss spawner has no spawns left and nothing alive.
		while(bossSpawner.RemainingSpawns > 0 || bossSpawner.SomeoneStillAlive) {
			yield return null;
		}

		// These are the same speeds FinalComic restores at the end of its sequence.
		mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 6f;
		mapEngine.LerpSpeed_Multiplier_Normal = 1f;

		yield return new WaitForSeconds(1.2f);
	}

	/// <summary>
	/// Behind a one-second black overlay, it hides the defeated boss and places the execution prop
	/// at the comeback spawner. It puts the player to the left of the prop with the gun drawn and
	/// aimed, clears active blood puddles, and fades back in.
	/// </summary>
	private System.Collections.IEnumerator SetActorsPositions() {
		//fade to black
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
		yield return new WaitForSeconds(1f);

		mapEngine.ChangeBorderBounds(1f, AREA_HEIGHT_THIRD_ROW, 0.5f, 0.63f);

		//destroy boss
		try {
			GameObject boss = FindObjectByName("Boss01", "Boss01");
			if(boss != null) {
				boss.gameObject.SetActive(false);
			}
		} catch(System.NullReferenceException) {
		}

		//remove tutorial popups if any
		Tutorial.instance.HideActivePopup(false);

		//place player and boss. Draw animation and place corpse in advance
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		CharacterSpawner bossComebackSpawner = FindObjectByName("spawner_boss_comeback", "spawner_boss_comeback").GetComponent<CharacterSpawner>();
		bossExecutionAnimator = this.InstantiateComponent<Animator>(bossExecutionPropPrefab);
		// Shifts the prop from the spawner position left by (torso half-width − 1) and up by the
		// torso height. For example, a half-width of 1.5 and a height of 0.8 move it 0.5 left and
		// 0.8 up. The scale of −1 that follows mirrors it horizontally.
		bossExecutionAnimator.transform.position = bossComebackSpawner.transform.position - new Vector3((bossExecutionAnimator.transform.Find("Torso").GetComponent<SpriteRenderer>().bounds.extents.x-1f), -bossExecutionAnimator.transform.Find("Torso").GetComponent<SpriteRenderer>().bounds.size.y);
		bossExecutionAnimator.transform.localScale = new Vector3(-1,1,1);
		// Puts the player 0.75 torso half-widths to the left of the torso's left edge and 0.25
		// above its centre. With min.x 4 and a half-width of 1.5, x becomes 2.875.
		playerCharacter.transform.position = new Vector3(bossExecutionAnimator.transform.Find("Torso").GetComponent<SpriteRenderer>().bounds.min.x - (bossExecutionAnimator.transform.Find("Torso").GetComponent<SpriteRenderer>().bounds.extents.x*0.75f), bossExecutionAnimator.transform.Find("Torso").GetComponent<SpriteRenderer>().bounds.center.y + (0.25f));
		playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, 1);
		playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, 0);
		playerCharacter.CharacterInput.DrawGun();
		playerCharacter.CharacterInput.SetAimTarget(bossExecutionAnimator.transform.position);
		playerCharacter.CharacterInput.SetLookingDirection(-Mathf.PI * 0.25f);
		// LoopSelector is 1 while the prop is staged. The shooting branch later switches it to 2,
		// and Epilogue checks for that value.
		bossExecutionAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
		//remove other blood puddles
		try {
			// A failure to find the puddle container is logged and does not stop the coroutine.
			PooledObject[] puddles = SpriteFX.instance.transform.Find("FloorEffects/BloodPuddle").GetComponentsInChildren<PooledObject>();
			for(int i = 0; i < puddles.Length; i++) {
				if(puddles[i].gameObject.activeSelf) puddles[i].DestroyPooled();
			}
		} catch(System.NullReferenceException e) {
			Debug.LogError("Exception caught: " + e);
		}

		//fade scene back in
		GameUI.instance.root_Overlay.HideOverlay(1f);
		yield return new WaitForSeconds(1f);
	}

	/// <summary>
	/// Freezes the camera at a fixed point, plays a conversation, and then reads raw input until
	/// the player either presses fire or walks away from the prop. Firing sets choiceIndex 1 and
	/// plays the comic with three synced flashes. Walking away sets choiceIndex 2, holsters and
	/// locks the gun, and plays a short conversation. Both paths end by restoring live camera and
	/// player control.
	/// </summary>
	private System.Collections.IEnumerator FinalComic() {
		MusicPlayer.instance.PlayMusic("mus_story", 3);
		if(GameObject.FindObjectOfType<PlayerSidekickSpawner>() != null) {
			// Sets ForbiddenZone on the sidekick spawner for the ending; Epilogue clears it again.
			GameObject.FindObjectOfType<PlayerSidekickSpawner>().ForbiddenZone = true;
		}
		//enable free movmement
		playerCharacter.GetComponent<CameraTarget>().enabled = false;
		mapEngine.DisableCameraBoundCheck = true;
		mapEngine.LerpSpeed_Multiplier_Normal = 0f;
		mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 0f;
		mapEngine.SetTarget( new Vector2(mapEngine.backgroundBounds.bounds.center.x, mapEngine.backgroundBounds.bounds.center.y - 1f));
		mapEngine.CurrentMode = MapRenderer.PlayMode.Scripted;

		//convo before choice
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[] {
				new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "ciro_wounded", localizedTextID = "comic_lv03-boss_01-00" },
				new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "comic_lv03-boss_01-01" },
				new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "ciro_wounded", localizedTextID = "comic_lv03-boss_01-02" }
			},
			() => { waitConvo = false; }
		);
		while(waitConvo) { yield return null; }

		bool escaped = false;
		bool gun = false;
		bool releasedMovement = false;
		float elapsedTime = 0;
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.ForceWalk = true;
		playerCharacter.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);
		while(!escaped && !gun) {
			// The stick direction is normalized and scaled by the smaller of its length and 0.5,
			// so the player can only walk slowly. For example, (0.6, 0.8) has length 1 and becomes
			// (0.3, 0.4).
			float inputMagnitude = Mathf.Sqrt(Mathf.Pow(Mathf.Abs(playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X)), 2) + (Mathf.Pow(Mathf.Abs(playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y)),2)));
			playerCharacter.CharacterInput.currentAxis = new Vector2(playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X), playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y)).normalized * Mathf.Min(inputMagnitude,0.5f);
			// Blocks moving right once the player is within 1 unit left of the prop, and moving
			// down once the foot is more than 1 unit below the prop.
			if(playerCharacter.CharacterInput.currentAxis.x > 0) {
				if(playerCharacter.CharacterInput.transform.position.x > bossExecutionAnimator.transform.position.x - 1f) {
					playerCharacter.CharacterInput.currentAxis.x = 0f;
				}
			}
			if(playerCharacter.CharacterInput.currentAxis.y < 0) {
				if(playerCharacter.CharacterInput.FootPosition.y < bossExecutionAnimator.transform.position.y - 1f) {
					playerCharacter.CharacterInput.currentAxis.y = 0f;
				}
			}
			Vector2 bossToPlayer = (Vector2)bossExecutionAnimator.transform.position + new Vector2(-0.5f, -0.9f) - (Vector2)playerCharacter.transform.position;
			float bossToPlayerDistance = bossToPlayer.magnitude;
			// Latches true the first frame the X axis reads below 0.5. Escape then needs X at −0.5
			// or less and a distance of at least 1.75 from the aim point. Fire is checked first,
			// so it wins when both happen on the same frame.
			releasedMovement = releasedMovement || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f;
			if(playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) || playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0) {
				gun = true;
			} else if(releasedMovement && playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) <= -0.5f && bossToPlayerDistance >= 1.75f) {
				escaped = true;
			}
			elapsedTime += Time.deltaTime;

			// Aim and facing both follow the point at offset (−0.5, −0.9) from the prop.
			playerCharacter.CharacterInput.SetAimTarget((Vector2)bossExecutionAnimator.transform.position + new Vector2( -0.5f, -0.9f));
			playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(bossToPlayer.y, bossToPlayer.x));
			playerCharacter.CharacterInput.LockDirectionUntilRelease(playerCharacter.CharacterInput.FootPosition.y < bossToPlayer.y + 0.5f ? -1 : 0, 1f);
			yield return null;
		}
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		if(gun) {
			choiceIndex = 1;
			motionComic.rootObject.SetActive(true);
			motionComic.Initialize(finalComicData, MotionComicController.MotionComicOnScreenMode.InGameOverlay, new Color(0f, 0f, 0f, 0.75f), true);
			yield return null;
			// The first flash fires 0.68 s after the comic reaches index 1, and the next come 0.45
			// s and 0.4 s after the one before, for flashes at 0.68, 1.13 and 1.53 s. Leftover
			// time carries over through the subtraction. After the third flash it waits 0.25 s,
			// switches the prop to LoopSelector 2, un-mirrors it, moves it one unit left, spawns a
			// puddle and waits another 0.25 s.
			int shootFXCount = 0;
			float shootFXSynchronizer = 0;
			float[] delays = new float[] { 0.68f, 0.45f, 0.4f };
			float[] durations = new float[] { 0.22f, 0.12f, 0.5f };
			while(motionComic.rootObject.activeSelf) {
				yield return null;
				if(shootFXCount == 0) {
					if(motionComic.CurrentIndex == 1) {
						shootFXSynchronizer += Time.deltaTime;
						if(shootFXSynchronizer >= delays[0]) {
							motionComic.FlashEffect(durations[shootFXCount]);
							mapEngine.ShakeCamera(5, 4f);
							shootFXCount++;
							shootFXSynchronizer -= delays[0];
						}
					}
				} else if(shootFXCount < 3) {
					shootFXSynchronizer += Time.deltaTime;
					if(shootFXSynchronizer >= delays[shootFXCount]) {
						motionComic.FlashEffect(durations[shootFXCount]);
						mapEngine.ShakeCamera(5, 4f);
						shootFXSynchronizer -= delays[shootFXCount];
						shootFXCount++;
						if(shootFXCount >= 3) {
							yield return new WaitForSeconds(durations[2] * 0.5f);
							bossExecutionAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
							bossExecutionAnimator.transform.localScale = new Vector3(1, 1, 1);
							bossExecutionAnimator.transform.Translate(Vector2.left);
							SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, bossExecutionAnimator.gameObject, (Vector2)bossExecutionAnimator.transform.position + new Vector2(0.55f,-0.55f));
							yield return new WaitForSeconds(durations[2] * 0.5f);
						}
					}
				}
			}
			//re-enable normal player movement
			playerCharacter.CharacterInput.ForceWalk = false;
		} else { 
			//play convo where Piero suggests that was not what you wanted to do
			playerCharacter.CharacterInput.SwitchToScriptedMode();
			// The gun stays locked until the comeback branch of Epilogue or OnMapLeave clears
			// LockGunDraw. ForceWalk stays on until that same branch turns it off.
			playerCharacter.CharacterInput.HolsterGun();
			playerCharacter.CharacterInput.LockGunDraw = true;
			choiceIndex = 2;
			waitConvo = true;
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[] {
				new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "comic_lv03-boss_02-00" }
				},
				() => { waitConvo = false; }
			);
			while(waitConvo) { yield return null; }
		}
		playerCharacter.GetComponent<CameraTarget>().enabled = true;
		mapEngine.LerpSpeed_Multiplier_Normal = 1f;
		mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 6f;
		mapEngine.DisableCameraBoundCheck = false;
		mapEngine.CurrentMode = MapRenderer.PlayMode.Live;
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		playerCharacter.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(false);
	}

	/// <summary>
	/// With choiceIndex 1, it advances the music, makes sure the prop is in the shot pose and
	/// awards the kill achievement. Otherwise it waits for the player to step away, plays the
	/// prop's one-shot, spawns a one-hit enemy boss after a conversation, and waits for its death
	/// before awarding the same achievement. Both paths then reset the bounds and lift the sidekick
	/// ForbiddenZone.
	/// </summary>
	private System.Collections.IEnumerator Epilogue(int choiceIndex) {
		mapEngine.ChangeBorderBounds(1f, AREA_HEIGHT_THIRD_ROW, 0.5f, 0.63f);
		if(choiceIndex == 1) {
			//--------------------------------------
			//	SCRIPT PLAYER CHOICE = DEATH
			//--------------------------------------
			MusicPlayer.instance.AdvanceMusicPart();

			// Skipped when FinalComic already switched the pose. Translate is relative, so
			// repeating it would move the prop a second unit left.
			if(bossExecutionAnimator.GetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector) != 2) {
				bossExecutionAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
				bossExecutionAnimator.transform.localScale = new Vector3(1, 1, 1);
				bossExecutionAnimator.transform.Translate(Vector2.left);
			}
			// The CiroTeabag spot is offset (0.6, −1) from the prop.
			StartCoroutine(CiroTeabag(bossExecutionAnimator.transform.position + new Vector3(0.6f, -1f)));
			StatsManager.SetAchievementStatus(AchievementDictionary.IDs.BOSS_KILL_CIRO, true);
		} else {
			//--------------------------------------
			//	SCRIPT PLAYER CHOICE = COMEBACK
			//--------------------------------------
			//play out a fade back to action and convos
			while((((Vector2)playerCharacter.transform.position) - (Vector2)bossExecutionAnimator.transform.position).magnitude <= 2.5f) {
				yield return null;
			}

			//make that bitch cry
			bossExecutionAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
			// Waits one frame so the animator has entered OneShot1 before the loop polls it.
			// Otherwise the first check could see the previous state and end at once.
			yield return null;
			while(bossExecutionAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.OneShot1) {
				yield return null;
			}
			bossExecutionAnimator.gameObject.SetActive(false);

			//boss recovery from multiple bullet wounds XD
			FindObjectByName("spawner_boss_comeback", "spawner_boss_comeback").GetComponent<CharacterSpawner>().characterData = Instantiate(FindObjectByName("spawner_boss_comeback", "spawner_boss_comeback").GetComponent<CharacterSpawner>().characterData);
			scriptedObjects["spawner_boss_comeback"].GetComponent<CharacterSpawner>().characterData.AIBrain = CharacterData.ArtificialIntelligenceBrain.Enemy;
			scriptedObjects["spawner_boss_comeback"].GetComponent<CharacterSpawner>().characterData.hitPoints = 1;
			scriptedObjects["spawner_boss_comeback"].GetComponent<CharacterSpawner>().triggered = false;
			scriptedObjects["spawner_boss_comeback"].GetComponent<CharacterSpawner>().characterName = "bossComeback";
			// The spawner is raised by half a unit before it is re-armed with triggered = false.
			scriptedObjects["spawner_boss_comeback"].transform.Translate(Vector3.up * 0.5f);

			bool waitSpawn = true;
			// The handler puts the new character in scripted mode and releases the wait.
			scriptedObjects["spawner_boss_comeback"].GetComponent<CharacterSpawner>().OnSpawn += (chara) => { chara.CharacterInput.SwitchToScriptedMode(); waitSpawn = false; };
			while(waitSpawn) {
				yield return null;
			}
			playerCharacter.CharacterInput.SwitchToScriptedMode();

			//convo paying homage to Planescape convo
			bool waitConvo = true;
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[] {
					new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "ciro_wounded", localizedTextID = "sceneScript_e1_l3_3_darsena-00" }
				},
				() => { waitConvo = false; }
			);
			while(waitConvo) {
				yield return null;
			}

			playerCharacter.CharacterInput.RestoreFromScriptedMode();
			playerCharacter.CharacterInput.LockGunDraw = false;
			playerCharacter.CharacterInput.ForceWalk = false;
			//end fight
			GameCharacter boss = FindObjectByName("bossComeback", "bossComeback").GetComponent<GameCharacter>();
			boss.CharacterInput.RestoreFromScriptedMode();
			// With 1 hit point, any damaging hit ends this wait.
			while(boss.Health.HitPoints > 0) {
				yield return null;
			}
			MusicPlayer.instance.AdvanceMusicPart();
			//boss laughs at Piero and asks to Piero to step on him again!
			boss.CharacterInput.SayQuote(ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_3_darsena-01"), 2f, false);

			StartCoroutine(CiroTeabag(boss.CharacterInput.FootPosition));
			StatsManager.SetAchievementStatus(AchievementDictionary.IDs.BOSS_KILL_CIRO, true);
		}

		// Resets the border bounds to 1, 1, 0.5, 0.5 once either ending has played.
		mapEngine.ChangeBorderBounds(1f, 1f, 0.5f, 0.5f);

		if(GameObject.FindObjectOfType<PlayerSidekickSpawner>() != null) {
			GameObject.FindObjectOfType<PlayerSidekickSpawner>().ForbiddenZone = false;
		}

		//end of Level
		yield return null;
	}

	/// <summary>
	/// Counts ducks made while the player's foot is within 0.3 of the given spot. Each count needs
	/// the player to stand up again inside that radius, because waitStandUp is only cleared there.
	/// For example, duck, stand, duck, stand, duck gives 3, awards the achievement and ends the
	/// loop. The loop also stops if this object is deactivated.
	/// </summary>
	private System.Collections.IEnumerator CiroTeabag(Vector3 ciroPosition) {
		int teabagCount = 0;
		bool waitStandUp = false;
		while(gameObject.activeSelf && teabagCount < 3) {
			if(((Vector2)playerCharacter.CharacterInput.FootPosition - (Vector2)ciroPosition).magnitude <= 0.3f) {
				if(!waitStandUp) {
					if(playerCharacter.CharacterInput.IsDucking) {
						waitStandUp = true;
						teabagCount++;
						if(teabagCount >= 3) {
							StatsManager.SetAchievementStatus(AchievementDictionary.IDs.CIRO_TEABAG, true);
						}
					}
				} else {
					if(!playerCharacter.CharacterInput.IsDucking) {
						waitStandUp = false;
					}
				}
			}
			yield return null;
		}
	}

	#endregion
}
