/*
 * Scripts one level's opening sequence as a chain of coroutines that `Start` runs in order. It
 * walks the player to a confrontation with two conversations, then waits at the back-room door and
 * saves a checkpoint; both steps are skipped when resuming from a checkpoint. A second character
 * vaults in, with a slow-motion intro the first time, then flees through two doors while the enemy
 * starts a shooting loop, and aim, fire and reload tutorial popups follow. When the enemy's hit
 * points reach zero, the exit warp zone opens and two reinforcement spawners are armed a second
 * apart. The coroutines share the `scriptedObjects` and `scriptedCharacters` entries that
 * `InitialSetup` looks up by name, plus two fields: `forceReloadTutorial` links `Start` to
 * `ReloadTutorial`, and `closedDoorCollider` is created by one coroutine and disabled by another.
 */
using ArtificialIntelligence.DataStructures;
using Globals;
using I2.Loc;
using SessionManagement;
using System.Collections;
using UnityEngine;
using CharacterAnimator = Globals.AnimatorHashes.CharacterAnimator;
using LocCategories = Globals.Localization.LocCategories;

public class SceneScript_e1_l1_1_ringhiera : SceneScript {
	/// <summary>
	/// Vertical edge collider that `AfricanaEscape` adds to a new child of the bathroom door once
	/// she has passed through it. The second reinforcement's script disables it when that door is
	/// shot open. It stays null if the escape never reaches that step, which is why the
	/// reinforcement checks it for null first.
	/// </summary>
	private EdgeCollider2D closedDoorCollider;
	/// <summary>
	/// Set by `Start` once the bath enemy dies. It makes `ReloadTutorial` stop waiting for an empty
	/// magazine and show the reload hint with whatever ammo is left.
	/// </summary>
	private bool forceReloadTutorial = false;

	/// <summary>
	/// Each scripted step is awaited in turn. `ReloadTutorial` is started without waiting, so it
	/// runs alongside the poll for the enemy's death and can finish before or after it.
	/// </summary>
	private IEnumerator Start() {
		yield return Initialize(Globals.SceneType.FootScene);

		// When a checkpoint position exists, the intro walk and the back-room wait are skipped, so
		// play resumes at the fight. `BackRoomApproach` is the step that saves checkpoint 1.
		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue) { // Not loading from checkpoints
			yield return StartCoroutine(BathWomanApproach());
			yield return StartCoroutine(BackRoomApproach());
		}
		yield return StartCoroutine(BathWomanFight());
		yield return StartCoroutine(LookAroundTutorial());
		yield return StartCoroutine(FireTutorial());
		StartCoroutine(ReloadTutorial());
		// The tutorials above can also end early, because their loops stop when the enemy's hit
		// points drop to zero. This poll then passes on its first frame.
		while (scriptedCharacters["bathEnemy"].Health.HitPoints > 0) {
			yield return null;
		}
		// The exit was deactivated in `InitialSetup`, so the level cannot be left before the enemy
		// is dead.
		FindWarpZone("exitPoint").gameObject.SetActive(true);
		// From here `ReloadTutorial` no longer needs an empty magazine to show its hint.
		forceReloadTutorial = true;
		// Reinforcements are staggered: spawner 1 is armed 2 s after the death and spawner 2 one
		// second later. `ReinforcementEntry` only arms the spawner and returns after a frame, so
		// it is not awaited.
		yield return new WaitForSeconds(2);
		StartCoroutine(ReinforcementEntry(1));
		yield return new WaitForSeconds(1);
		StartCoroutine(ReinforcementEntry(2));
	}

	/// <summary>
	/// Undoes the camera and gun-lock changes the scene makes, so leaving mid-sequence does not
	/// carry a locked gun, a non-native zoom or disabled camera bound checks onward.
	/// </summary>
	protected override void OnMapLeave() {
		base.OnMapLeave();
		mapEngine.DisableCameraBoundCheck = false;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		scriptedCharacters["player"].CharacterInput.LockGunDraw = false;
	}

	/// <summary>
	/// The player's gun starts locked, and on a fresh start walking is forced until
	/// `BathWomanFight` clears it. Every door, character and warp zone the coroutines later read by
	/// key is looked up here.
	/// </summary>
	protected override IEnumerator InitialSetup() {
		ForcePlayerGunLock();

		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue) { // Not loading from checkpoints
			playerCharacter.CharacterInput.ForceWalk = true;
		}
		FindObjectByName("redDoor", "redDoor");
		FindObjectByName("backRoomDoor", "backRoomDoor");
		FindObjectByName("bathroomDoor", "bathroomDoor");
		// The two names serve both as object names and as the keys later used in `scriptedObjects`
		// and `scriptedCharacters`.
		FindObjectsByName(new string[] { "bathEnemy", "africana" }, new string[] { "bathEnemy", "africana" });
		FindWarpZone("exitPoint").gameObject.SetActive(false);
		scriptedCharacters["bathEnemy"].CharacterInput.EnableFootCollision(false);
		// The third room's fog trigger starts disabled. `BackRoomApproach` enables it and
		// `BathWomanFight` deactivates that overlay.
		FindObjectByName("room3FOW", "overlayFX_FOW_e1_l1_1_03").GetComponent<BoxCollider2D>().enabled = false;
		// At X2 zoom the horizontal border is limited to 7.85 and the camera is snapped so that
		// its view's lower-left corner meets the background's lower-left corner: centre =
		// background min + view extents. Example: background min (0,0) with view extents (2, 1.2)
		// snaps the camera to (2, 1.2).
		if(mapEngine.zoomMode == MapRenderer.ZoomMode.X2) {
			mapEngine.ChangeBorderBoundsDirect(0, 0, 7.85f, mapEngine.backgroundBounds.bounds.size.y);
			mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x,
				mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));
		}

		yield return null;
	}

	/// <summary>
	/// Waits until the player is within 2 units of the bath enemy, or until their foot enters a 0.5
	/// × 0.75 rectangle centred 0.8 units right of the bathroom door. After 2 s without either, one
	/// east-pointing arrow is shown if the player is still left of the door. Because `arrow` then
	/// stays non-null, it is created at most once. The rest is a cutscene with two conversations
	/// and two camera pans.
	/// </summary>
	private IEnumerator BathWomanApproach() {
		float elapsed = 0;
		PooledObject arrow = null;
		Rect activationArea = new Rect() { size = new Vector2(0.5f, 0.75f), center = scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.8f, 0, 0) };
		while (((Vector2)playerObject.transform.position - (Vector2)scriptedObjects["bathEnemy"].transform.position).magnitude > 2f && !activationArea.Contains(playerCharacter.CharacterInput.FootPosition)) {
			elapsed += Time.deltaTime;
			if (arrow == null && elapsed > 2) {
				if (playerCharacter.transform.position.x < scriptedObjects["bathroomDoor"].transform.position.x) {
					arrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(scriptedObjects["bathroomDoor"].transform.position + new Vector3(-0.5f, 0, 0), WarpZone.FixedOutboundDirection.East);
				}
			}
			yield return null;
		}
		if (arrow != null) {
			SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();
		}

		// Control is taken over, and foot collision is turned off so the scripted walk toward the
		// enemy is not blocked by scene colliders. A drawn gun is holstered.
		scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.EnableFootCollision(false);
		if (scriptedCharacters["player"].CharacterInput.GunDrawn) {
			scriptedCharacters["player"].CharacterInput.HolsterGun();
		}
		bool cameraFinished = false;
		// The pan starts without waiting. Its callback only sets a flag, which is awaited after
		// the walk, so camera and player move at the same time.
		MoveCamera(scriptedCharacters["bathEnemy"].transform.position, 0.25f, delegate {
			cameraFinished = true;
		});
		Vector2 target;
		Vector2 direction;

		// Steers at half stick toward a point 0.25 left of the enemy's upper sprite centre and 0.5
		// below its lower edge. The point is recomputed every frame in case the enemy moves. The
		// distance is measured after the yield, so the 0.5-unit stop test uses the foot position
		// produced by that frame's input.
		do {
			target = new Vector2(scriptedCharacters["bathEnemy"].renderer_top.bounds.center.x - 0.25f, scriptedCharacters["bathEnemy"].renderer_top.bounds.min.y - 0.5f);
			scriptedCharacters["player"].CharacterInput.currentAxis = (target - (Vector2)scriptedCharacters["player"].CharacterInput.FootPosition).normalized * 0.5f;
			yield return null;
			direction = (Vector2)scriptedCharacters["player"].CharacterInput.FootPosition - target;
		} while (direction.magnitude > 0.5f);
		// One frame of upward input turns the player to face the enemy before the stick is
		// released.
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
		yield return null;
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero * 0.5f;
		while (!cameraFinished) {
			yield return null;
		}
		scriptedCharacters["player"].CharacterInput.SetAimTarget(scriptedCharacters["bathEnemy"].transform.position + Vector3.down);

		bool waitConvo = true;
		// A three-line exchange. `waitConvo` is cleared only by the close callback, so the
		// coroutine holds here until the player finishes reading.
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] { new MotionComicRPGConvo.RPGCOnvoData() {
				left = false,
				portraitID = "enm08",
				localizedTextID = "sceneScript_e1_l1_1_ringhiera-00"
			},
			new MotionComicRPGConvo.RPGCOnvoData() {
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l1_1_ringhiera-01"
			},new MotionComicRPGConvo.RPGCOnvoData() {
				left = false,
				portraitID = "enm08",
				localizedTextID = "sceneScript_e1_l1_1_ringhiera-02"
			} }, delegate {
				waitConvo = false;
			});
		while (waitConvo) {
			yield return null;
		}

		// The flag is reset before each pan so every wait covers only its own pan. The camera goes
		// to the back-room door, holds for 1 s, then returns to the enemy.
		cameraFinished = false;
		MoveCamera(scriptedObjects["backRoomDoor"].transform.position + Vector3.up * 0.5f, 0.45f, delegate {
			cameraFinished = true;
		}, 2f);
		while (!cameraFinished) {
			yield return null;
		}
		yield return new WaitForSeconds(1);
		cameraFinished = false;
		MoveCamera(scriptedCharacters["bathEnemy"].transform.position, 0.45f, delegate {
			cameraFinished = true;
		}, 2f);
		while (!cameraFinished) {
			yield return null;
		}
		EnableCameraCursorTarget(true);
		// 1.5π radians (270°) matches the aim target placed one unit below the player.
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f);
		playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.down);
		waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] { new MotionComicRPGConvo.RPGCOnvoData() {
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l1_1_ringhiera-06"
			} }, delegate {
				waitConvo = false;
			});
		while (waitConvo) {
			yield return null;
		}

		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		playerCharacter.CharacterInput.EnableFootCollision(true);
		// Camera follow speed is restored gradually instead of snapping after the pans. Each frame
		// adds 2 × original × deltaTime, so the speed is back to the original after about 0.5 s.
		// The final assignment removes any overshoot from the last step.
		float originalCameraSpeed = mapEngine.LerpSpeed;
		mapEngine.LerpSpeed = 0;
		while(mapEngine.LerpSpeed < originalCameraSpeed) {
			mapEngine.LerpSpeed += originalCameraSpeed * 2 * Time.deltaTime;
			yield return null;
		}
		mapEngine.LerpSpeed = originalCameraSpeed;
	}

	/// <summary>
	/// Enables the third room's fog trigger, then waits until the player's x lies within the
	/// back-room door sprite's span (0.1 of slack on the right) and their foot is at least 0.1
	/// below the sprite's bottom edge. Reaching that spot saves checkpoint 1 at the player's
	/// position, which is what lets `Start` skip the approach on a reload.
	/// </summary>
	private IEnumerator BackRoomApproach() {
		FindObjectByName("room3FOW", "overlayFX_FOW_e1_l1_1_03").GetComponent<BoxCollider2D>().enabled = true;
		Bounds doorBounds = scriptedObjects["backRoomDoor"].GetComponent<SpriteRenderer>().bounds;
		while (playerObject.transform.position.x < doorBounds.min.x || playerObject.transform.position.x > doorBounds.max.x + 0.1f || scriptedCharacters["player"].CharacterInput.FootPosition.y > doorBounds.min.y - 0.1f) {
			yield return null;
		}
		FootSceneInitializer.SaveCheckpoint(playerObject.transform.position, 1);
	}
	
	private IEnumerator BathWomanFight() {
		playerCharacter.CharacterInput.ForceWalk = false;
		FindObjectByName("room2FOW", "overlayFX_FOW_e1_l1_1_02").gameObject.SetActive(false);
		FindObjectByName("room3FOW", "overlayFX_FOW_e1_l1_1_03").gameObject.SetActive(false);
		// If the bathroom door is drawn with its base sprite, that sprite is swapped for the
		// disappearing one. When it is already swapped, nothing changes.
		if(scriptedObjects["bathroomDoor"].GetComponent<MapObjectDisappearingPart>().baseSprite.enabled) {
			scriptedObjects["bathroomDoor"].GetComponent<MapObjectDisappearingPart>().disappearingSprite.enabled = true;
			scriptedObjects["bathroomDoor"].GetComponent<MapObjectDisappearingPart>().baseSprite.enabled = false;
		}
		scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();
		bool waitCamera = true;
		MoveCamera(scriptedObjects["africana"].transform.position + Vector3.right * 0.5f, 0.5f, delegate {
			waitCamera = false;
		}, 3f, true);
		while (waitCamera) {
			yield return null;
		}
		// Three small splashes around the `africana` object and one splash sound 4 units above it
		// come 0.15 s before her spawn.
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WaterSplashSmall,
			gameObject, scriptedObjects["africana"].transform.position + new Vector3(0, -0.2f, 0), 0.8f);
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WaterSplashSmall,
			gameObject, scriptedObjects["africana"].transform.position + new Vector3(-0.1f, -0.18f, 0), 0.8f);
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WaterSplashSmall,
			gameObject, scriptedObjects["africana"].transform.position + new Vector3(0.1f, -0.18f, 0), 0.8f);
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_WATER_SPLASH, scriptedObjects["africana"].transform.position + Vector3.up * 4);
		yield return new WaitForSeconds(0.15f);
		GameCharacter africana = null;
		// Clearing `triggered` lets the spawner fire again, and the `OnSpawn` handler captures the
		// spawned character. The loop below waits for that capture with no timeout.
		scriptedObjects["africana"].GetComponent<CharacterSpawner>().triggered = false;
		scriptedObjects["africana"].GetComponent<CharacterSpawner>().OnSpawn += delegate (GameCharacter spawned) {
			africana = spawned;
		};

		while (africana == null) {
			yield return null;
		}

		// She is driven by script: height offset 1, no foot collision, moving down at 0.9 stick,
		// with the vault state started on animator layers 0 and 1. `ContinueVault` is cleared
		// after the layer-0 clip completes.
		africana.GetComponent<MapObjectBehaviour>().heightOffset = 1;
		africana.CharacterInput.SwitchToScriptedMode();
		africana.CharacterInput.EnableFootCollision(false);
		africana.CharacterInput.currentAxis = Vector2.down * 0.9f;
		africana.CharacterInput.Animator.Play(CharacterAnimator.States.Vaulting, 0);
		africana.CharacterInput.Animator.Play(CharacterAnimator.States.Vaulting, 1);
		africana.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.ContinueVault, true);
		yield return null;
		// The slow-motion intro runs only if neither intro key is already recorded. Time scale
		// falls by 4 per real second down to a floor of 0.5 until the vault clip is a quarter
		// done; from 1.0 that takes 0.125 s of real time. `unscaledDeltaTime` keeps the rate
		// independent of the slowing clock. Time then freezes at 0 while the warning is up, and
		// coroutines still resume each frame because `yield return null` does not depend on time
		// scale.
		if (!GameFlow.CurrentSession.CharactersIntroShown.ContainsKey("africana") &&
			!GameFlow.CurrentSession.CharactersIntroShown.ContainsKey("africana_it")) { // Only slow down when the intro hasn't played yet
			while (africana.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 0.25f) {
				if (Time.timeScale > 0.5f) {
					Time.timeScale -= 4 * Time.unscaledDeltaTime;
					if (Time.timeScale < 0.5f)
						Time.timeScale = 0.5f;
				}
				yield return null;
			}

			Time.timeScale = 0;

			africana.CharacterInput.currentAxis = Vector2.down * 0;
			bool wait = true;
			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
            // The intro key passed to the warning depends on the language setting; either key
            // counts as seen in the check above.
            if (GameSettings.LANGUAGE != GameSettings.SupportedLanguages.Italian) {
                SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro,
                    gameObject, Vector3.zero, delegate () { wait = false; }, "africana");
            } else {
                SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro,
                    gameObject, Vector3.zero, delegate () { wait = false; }, "africana_it");
            }

            // The music restarts, jumps to a fixed timeline position and switches part, using the
            // values as given.
            SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(MusicPlayer.CurrentMusicName, 2);
			MusicPlayer.CurrentMusicInstance.setTimelinePosition(48000);
			SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(3, true);
			while (wait) {
				yield return null;
			}

			// Normal speed returns only after the warning's callback clears `wait`.
			Time.timeScale = 1;
		}

		// Zoom, border bounds, cursor targeting and camera bound checks are set for free play
		// before the fight.
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		mapEngine.ChangeBorderBounds(1.0f, 1.0f, 0.5f, 0.5f);
		EnableCameraCursorTarget(true);
		mapEngine.DisableCameraBoundCheck = false;
		scriptedCharacters["player"].CharacterInput.SetAimTarget(scriptedObjects["bathEnemy"].transform.position + Vector3.down);
		africana.CharacterInput.currentAxis = Vector2.down * 0.6f;
		// As in the approach, one frame of upward input turns the player before the stick is
		// released.
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
		
		yield return null;
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
		// Waits for the layer-0 vault clip to reach normalized time 1.0, the end of its first
		// play, before releasing `ContinueVault`.
		while(africana.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f) {
			yield return null;
		}
		africana.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.ContinueVault, false);
		// The escape runs in parallel. The 1.45 s wait spaces her line and the enemy's reply, and
		// the enemy draws right after speaking.
		StartCoroutine(AfricanaEscape(africana));
		africana.CharacterInput.SayQuote(ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_1_ringhiera-03"), 2f);
		yield return new WaitForSeconds(1.45f);
		scriptedCharacters["bathEnemy"].CharacterInput.SayQuote(ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_1_ringhiera-04"), 3f);
		scriptedCharacters["bathEnemy"].CharacterInput.DrawGun();
		scriptedCharacters["bathEnemy"].CharacterInput.SetAimTarget(scriptedObjects["backRoomDoor"].transform.position);
		// The shooting loop starts only once the enemy's gun is drawn, so its first `FireGun` call
		// has a drawn weapon.
		while(!scriptedCharacters["bathEnemy"].CharacterInput.GunDrawn) {
			yield return null;
		}
		StartCoroutine(BathroomLadyShootingLoop(scriptedCharacters["bathEnemy"]));
		// The player is forced into a rightward roll for 0.5 s, then gets control back. The gun
		// lock from `InitialSetup` is lifted here and the gun drawn, which is what lets
		// `FireTutorial` continue.
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector3.right;
		scriptedCharacters["player"].CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, true);
		scriptedCharacters["player"].CharacterInput.Animator.Play(CharacterAnimator.States.Rolling, 0);
		scriptedCharacters["player"].CharacterInput.Animator.Play(CharacterAnimator.States.Rolling, 1);
		yield return new WaitForSeconds(0.5f);
		scriptedCharacters["player"].CharacterInput.RestoreFromScriptedMode();
		scriptedCharacters["player"].CharacterInput.LockGunDraw = false;
		scriptedCharacters["player"].CharacterInput.DrawGun();
		// With a sidekick present, the enemy's hit points are multiplied by 1.5 and truncated: 30
		// becomes 45, and 15 becomes 22.
		if(FindSidekick() != null) {
			scriptedCharacters["bathEnemy"].Health.HitPoints = (int)(scriptedCharacters["bathEnemy"].Health.HitPoints * 1.5f);
		}
	}

	/// <summary>
	/// Shows the aim popup every frame until any one of these holds: the crosshair has travelled 8
	/// units in total, 6 s have passed, the crosshair is within 0.5 of the enemy's collider centre,
	/// or the enemy is dead.
	/// </summary>
	private IEnumerator LookAroundTutorial() {
		float totalCrossHairMovement = 0;
		Vector2 lastCrossHairPos = scriptedCharacters["player"].CharacterInput.aimCrosshair.position;
		float elapsed = 0;
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
		while (totalCrossHairMovement < 8 && elapsed < 6 && ((Vector2)scriptedCharacters["bathEnemy"].CharacterInput.coarseCollider.bounds.center - (Vector2)scriptedCharacters["player"].CharacterInput.aimCrosshair.position).magnitude > 0.5f && scriptedCharacters["bathEnemy"].Health.HitPoints > 0) {
			// The offset is 1.1 × the upper sprite's half-height. The popup sits 1.3 units right
			// of the player and half that offset down, and is passed the player's transform with
			// the same offset.
			var headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
			SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Aim_R",
				playerObject.transform.position + new Vector3(1.3f, -headOffset * 0.5f, 0),
				playerObject.transform, new Vector3(1.3f, -headOffset * 0.5f, 0));
			// Only movement made while the crosshair is more than 1 unit from the player counts.
			// `lastCrossHairPos` is updated every frame regardless, so movement close to the
			// player is dropped rather than carried over.
			if (((Vector2)playerObject.transform.position - (Vector2)scriptedCharacters["player"].CharacterInput.aimCrosshair.position).magnitude > 1) {
				totalCrossHairMovement += (lastCrossHairPos - (Vector2)scriptedCharacters["player"].CharacterInput.aimCrosshair.position).magnitude;
			}
			lastCrossHairPos = scriptedCharacters["player"].CharacterInput.aimCrosshair.position;
			elapsed += Time.deltaTime;
			yield return null;
		}
		SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Aim_R");
	}

	/// <summary>
	/// Waits for a drawn gun, then 0.5 s, then shows the fire popup until two rounds are spent
	/// (ammo ≤ maxAmmo − 2) or the enemy dies. With a maximum of 6, the popup shows at 6 and 5
	/// rounds and goes at 4.
	/// </summary>
	private IEnumerator FireTutorial() {
		while (!scriptedCharacters["player"].CharacterInput.GunDrawn) {
			yield return null;
		}
		yield return new WaitForSeconds(0.5f);
		while (scriptedCharacters["player"].CharacterInput.AmmoCount > (scriptedCharacters["player"].CharacterInput.WeaponData.maxAmmo - 2) && scriptedCharacters["bathEnemy"].Health.HitPoints > 0) {
			var headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
			SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Fire_R",
				playerObject.transform.position + new Vector3(1.3f, -headOffset * 0.5f, 0),
				playerObject.transform, new Vector3(1.3f, -headOffset * 0.5f, 0)); 
			yield return null;
		}
		SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Fire_R");
	}

	/// <summary>
	/// Waits for an empty magazine, or for `forceReloadTutorial`, then 0.35 s more. After that it
	/// shows a popup above the player's head until the ammo count rises, then records the reload
	/// tutorial as completed in the session.
	/// </summary>
	private IEnumerator ReloadTutorial() {
		while (scriptedCharacters["player"].CharacterInput.AmmoCount > 0 && !forceReloadTutorial) {
			yield return null;
		}
		// The lowest ammo since the wait ended is kept, so any reload that raises it above that
		// level, even a partial one, finishes the hint.
		int currentAmmo = scriptedCharacters["player"].CharacterInput.AmmoCount;
		yield return new WaitForSeconds(0.35f);
		// Example: the hint is forced with 3 rounds left and the player fires down to 1, so
		// `currentAmmo` becomes 1; any reload to 2 or more ends the loop.
		while(scriptedCharacters["player"].CharacterInput.AmmoCount <= currentAmmo) {
			float headOffset = scriptedCharacters["player"].renderer_top.bounds.extents.y * 1.1f;
			SingletonMonoBehaviour<Tutorial>.instance.ShowPopup("TutorialPopup_Reload", 
				playerObject.transform.position + Vector3.up * headOffset, playerObject.transform, Vector2.up * headOffset);
			yield return null;
			currentAmmo = Mathf.Min(currentAmmo, scriptedCharacters["player"].CharacterInput.AmmoCount);
		}
		GameFlow.CurrentSession.TutorialCompleted_Reload = true;
		SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Reload");
	}

	/// <summary>
	/// Moves the fleeing character through five waypoints. At each one she is steered at full stick
	/// until her feet are within `FootRadius` of the target or 4 s pass, then usually snapped onto
	/// it. The distance is taken before the yield, so each stop test uses the previous frame's
	/// position. Between the waypoints the bathroom door is closed off behind her, and the red door
	/// is hidden before she is deactivated at the end.
	/// </summary>
	private IEnumerator AfricanaEscape(GameCharacter africanaCharacter) {
		Vector2 target = scriptedObjects["bathroomDoor"].transform.position;
		float elapsed = 0;
		Vector2 movementVector;
		float distance;
		do {
			elapsed += Time.deltaTime;
			movementVector = target - (Vector2)africanaCharacter.CharacterInput.FootPosition;
			distance = movementVector.magnitude;
			africanaCharacter.CharacterInput.currentAxis = movementVector.normalized;
			yield return null;
		} while (distance > africanaCharacter.CharacterInput.FootRadius && elapsed < 4);
		// The snap puts the foot exactly on the target while keeping the transform-to-foot offset.
		// Example: transform (2, 1), foot (2, 0.8) and target (5, 3) give a new transform of (5,
		// 3.2).
		africanaCharacter.transform.position = (Vector3)target + (africanaCharacter.transform.position - africanaCharacter.CharacterInput.FootPosition);
		africanaCharacter.transform.position = (Vector3)target + (africanaCharacter.transform.position - africanaCharacter.CharacterInput.FootPosition);

		// The bathroom door stops reacting to enemies and is forced out of its triggered state;
		// its component and collider are turned off. In their place a 4-unit vertical edge (y from
		// 2 to −2), shifted 0.75 right, is added on the foot-collider layer. It blocks walkers
		// until reinforcement 2 disables it.
		scriptedObjects["bathroomDoor"].GetComponent<MapObjectDisappearingPart>().allowEnemyTriggering = false;
		scriptedObjects["bathroomDoor"].GetComponent<MapObjectDisappearingPart>().ForceTriggeringExit();
		scriptedObjects["bathroomDoor"].GetComponent<MapObjectDisappearingPart>().enabled = false;
		scriptedObjects["bathroomDoor"].GetComponent<Collider2D>().enabled = false;
		var doorColl = new GameObject("doorCollider");
		doorColl.transform.SetParent(scriptedObjects["bathroomDoor"].transform);
		doorColl.transform.localPosition = Vector3.zero;
		doorColl.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
		closedDoorCollider = doorColl.AddComponent<EdgeCollider2D>();
		closedDoorCollider.points = new Vector2[]{ new Vector2(0, 2),
			new Vector2(0, -2) };
		closedDoorCollider.offset = new Vector2(0.75f, 0);
		
		elapsed = 0;
		// The next three waypoints lead to the red door: first 0.5 right of it at her current
		// height, then 0.25 right and 0.5 higher, then to the door's x at the bottom of its
		// sprite.
		target = new Vector2(scriptedObjects["redDoor"].transform.position.x + 0.5f, africanaCharacter.CharacterInput.FootPosition.y);
		do {
			elapsed += Time.deltaTime;
			movementVector = target - (Vector2)africanaCharacter.CharacterInput.FootPosition;
			distance = movementVector.magnitude;
			africanaCharacter.CharacterInput.currentAxis = movementVector.normalized;
			yield return null;
		} while (distance > africanaCharacter.CharacterInput.FootRadius && elapsed < 4);
		africanaCharacter.transform.position = (Vector3)target + (africanaCharacter.transform.position - africanaCharacter.CharacterInput.FootPosition);

		elapsed = 0;
		target = new Vector2(scriptedObjects["redDoor"].transform.position.x + 0.25f, africanaCharacter.CharacterInput.FootPosition.y + 0.5f);
		do {
			elapsed += Time.deltaTime;
			movementVector = target - (Vector2)africanaCharacter.CharacterInput.FootPosition;
			distance = movementVector.magnitude;
			africanaCharacter.CharacterInput.currentAxis = movementVector.normalized;
			yield return null;
		} while (distance > africanaCharacter.CharacterInput.FootRadius && elapsed < 4);
		africanaCharacter.transform.position = (Vector3)target + (africanaCharacter.transform.position - africanaCharacter.CharacterInput.FootPosition);

		elapsed = 0;
		target = new Vector2(scriptedObjects["redDoor"].transform.position.x, scriptedObjects["redDoor"].GetComponent<SpriteRenderer>().bounds.min.y);
		do {
			elapsed += Time.deltaTime;
			movementVector = target - (Vector2)africanaCharacter.CharacterInput.FootPosition;
			distance = movementVector.magnitude;
			africanaCharacter.CharacterInput.currentAxis = movementVector.normalized;
			yield return null;
		} while (distance > africanaCharacter.CharacterInput.FootRadius && elapsed < 4);
		africanaCharacter.transform.position = (Vector3)target + (africanaCharacter.transform.position - africanaCharacter.CharacterInput.FootPosition);
		// The red door is hidden once she reaches its base, so the final step of 0.25 above the
		// sprite's bottom edge takes her through the opening before she is deactivated.
		scriptedObjects["redDoor"].gameObject.SetActive(false);

		elapsed = 0;
		target = new Vector2(scriptedObjects["redDoor"].transform.position.x, scriptedObjects["redDoor"].GetComponent<SpriteRenderer>().bounds.min.y + 0.25f);
		do {
			elapsed += Time.deltaTime;
			movementVector = target - (Vector2)africanaCharacter.CharacterInput.FootPosition;
			distance = movementVector.magnitude;
			africanaCharacter.CharacterInput.currentAxis = movementVector.normalized;
			yield return null;
		} while (distance > africanaCharacter.CharacterInput.FootRadius && elapsed < 4);
		africanaCharacter.gameObject.SetActive(false);
	}

	/// <summary>
	/// Each cycle fires two shots 0.7 s apart, then reloads with two ejected shells and a sound and
	/// pauses 1.2 s, about 2.6 s per cycle. Hit points are checked again before the second shot.
	/// When neither the player nor the sidekick is above the back-room door, the shots go 0.25
	/// right of that door.
	/// </summary>
	private IEnumerator BathroomLadyShootingLoop(GameCharacter bahtroomLady) {
		bool firstShot = true;
		while (bahtroomLady.Health.HitPoints > 0) {
			GameCharacter sidekick = FindSidekick();
			// If either one is above the door, the closer of the two is aimed at, compared by
			// squared distance to avoid a square root. Player distance uses their collider centre
			// and sidekick distance uses the sidekick's transform, while the aim point for the
			// sidekick is its collider centre.
			if (playerObject.transform.position.y > scriptedObjects["backRoomDoor"].transform.position.y || (sidekick != null && sidekick.transform.position.y > scriptedObjects["backRoomDoor"].transform.position.y)) {
				Vector2 playerShotOrSidekickPos = playerCharacter.CharacterInput.coarseCollider.bounds.center;
				if (sidekick != null) {
					if (((Vector2)bahtroomLady.transform.position - playerShotOrSidekickPos).sqrMagnitude > ((Vector2)bahtroomLady.transform.position - (Vector2)sidekick.transform.position).sqrMagnitude) {
						playerShotOrSidekickPos = sidekick.CharacterInput.coarseCollider.bounds.center;
					}
				}
				bahtroomLady.CharacterInput.SetAimTarget(playerShotOrSidekickPos);
			} else {
				bahtroomLady.CharacterInput.SetAimTarget(scriptedObjects["backRoomDoor"].transform.position + Vector3.right * 0.25f);
			}
			bahtroomLady.CharacterInput.FireGun();
			mapEngine.ShakeCamera(4, 3);
			// Only the first shot breaks the back-room door: the door is hidden, eight plank
			// effects spawn around its lower half, and a break sound plays.
			if(firstShot) {
				scriptedObjects["backRoomDoor"].gameObject.SetActive(false);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.2f, -0.5f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.26f, -0.5f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.2f, -0.6f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.26f, -0.6f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.2f, -0.7f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.26f, -0.7f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.1f, -1.0f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["backRoomDoor"].transform.position + new Vector3(0.3f, -1.0f, 0), 0);
				firstShot = false;
				AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK, scriptedObjects["backRoomDoor"].transform.position, "Material", 2);
			}
			yield return new WaitForSeconds(0.7f);
			if (bahtroomLady.Health.HitPoints > 0) {
				// `sidekick` is the one found at the top of this cycle; it is not looked up again
				// for the second shot.
				if (playerObject.transform.position.y > scriptedObjects["backRoomDoor"].transform.position.y || (sidekick != null && sidekick.transform.position.y > scriptedObjects["backRoomDoor"].transform.position.y)) {
					Vector2 playerShotOrSidekickPos = playerCharacter.CharacterInput.coarseCollider.bounds.center;
					if (sidekick != null) {
						if (((Vector2)bahtroomLady.transform.position - playerShotOrSidekickPos).sqrMagnitude > ((Vector2)bahtroomLady.transform.position - (Vector2)sidekick.transform.position).sqrMagnitude) {
							playerShotOrSidekickPos = sidekick.CharacterInput.coarseCollider.bounds.center;
						}
					}
					bahtroomLady.CharacterInput.SetAimTarget(playerShotOrSidekickPos);
				} else {
					bahtroomLady.CharacterInput.SetAimTarget(scriptedObjects["backRoomDoor"].transform.position + Vector3.right * 0.25f);
				}
				bahtroomLady.CharacterInput.FireGun();
				mapEngine.ShakeCamera(5, 3);
				yield return new WaitForSeconds(0.7f);
				bahtroomLady.CharacterInput.Animator.SetTrigger(CharacterAnimator.Parameters.Reload);
				bahtroomLady.CharacterInput.ReloadGun();
				SpriteFX.SpawnEffect(SpriteFX.FXType.BulletShell_Shotgun,
					bahtroomLady.gameObject, bahtroomLady.CharacterInput.transform.position + bahtroomLady.CharacterInput.WeaponData.firePoints[0].shellExpulsionPoint * 0.98f, 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.BulletShell_Shotgun,
					bahtroomLady.gameObject, bahtroomLady.CharacterInput.transform.position + bahtroomLady.CharacterInput.WeaponData.firePoints[0].shellExpulsionPoint * 1.02f, 0);
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_RELOAD_DOUBLESHOTGUN, bahtroomLady.transform.position);
				yield return new WaitForSeconds(1.2f);
			}
		}
		// Once the shooter is dead, her torso renderer's scale is reset to 1.
		bahtroomLady.CharacterInput.renderer_Torso.transform.localScale = new Vector3(1,1,1);
	}

	/// <summary>
	/// While the given character is alive, watches for the player going above the back-room door at
	/// a positive x. When that happens and the player is alive, it sets their hit points to 1,
	/// removes the invulnerability window, plays the bath enemy's shooting animation and fires a
	/// shotgun bullet from its first fire point at the player. It then applies a 100-point hit and
	/// waits 0.5 s before checking again.
	/// </summary>
	private IEnumerator PreventPlayerEscape(GameCharacter bahtroomLady) {
		while(bahtroomLady.Health.HitPoints > 0) {
			if(playerObject.transform.position.y > scriptedObjects["backRoomDoor"].transform.position.y) {
				if(playerObject.transform.position.x > 0) {
					if(scriptedCharacters["player"].Health.HitPoints > 0) {
						scriptedCharacters["player"].Health.HitPoints = 1;
						scriptedCharacters["player"].Health.InvulnerabilityWindow = 0;
						scriptedCharacters["bathEnemy"].CharacterInput.SetAimTarget(((Vector2)scriptedCharacters["player"].transform.position + Vector2.left * 0.2f));
						scriptedCharacters["bathEnemy"].CharacterInput.Animator.Play(CharacterAnimator.States.Shooting, 2);
						SingletonMonoBehaviour<BulletManager>.instance.Fire(gameObject, 
							(Vector2)scriptedCharacters["bathEnemy"].transform.position + scriptedCharacters["bathEnemy"].CharacterInput.WeaponData.firePoints[0].firePoint, 
							(Vector2)playerObject.transform.position, 10, BulletManager.BulletType.Shotgun, scriptedCharacters["bathEnemy"].CharacterInput.coarseCollider);
						scriptedCharacters["player"].HitHealth(100, Vector2.zero, Vector2.zero, true, true);
						yield return new WaitForSeconds(0.5f);
					}
				}
			}
			yield return null;
		}
	}

	/// <summary>
	/// Arms the spawner named "reinforcement" plus the index: seek-enemy behaviour, trigger reset,
	/// 90° spawn angle and gun already drawn. It returns after one frame; the scripted behaviour
	/// runs only when the spawner calls `OnSpawn`. A missing object or spawner component makes the
	/// call do nothing.
	/// </summary>
	private IEnumerator ReinforcementEntry(int reinforcementIndex) {
		GameObject obj = FindObjectByName("reinforcement" + reinforcementIndex, "reinforcement" + reinforcementIndex);
		if(obj != null) {
			CharacterSpawner cs = obj.GetComponent<CharacterSpawner>();
			if (cs != null) {
				cs.startingBehaviour = MovementBehaviours.SeekEnemy;
				cs.triggered = false;
				cs.spawnAngle = 90.0f;
				cs.gunAlreadyDrawn = true;
				// Each spawned character gets its gun draw locked. Index 1 is put in scripted mode
				// facing π/2 and speaks a line; any other index is muted. `HandleReinforcement`
				// then takes over for that index.
				cs.OnSpawn += delegate (GameCharacter chara) {
					chara.CharacterInput.LockGunDraw = true;
					if (reinforcementIndex == 1) {
						chara.CharacterInput.SwitchToScriptedMode();
						chara.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
						chara.CharacterInput.SayQuote(ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_1_ringhiera-07"), 3f);
					} else {
						chara.CharacterInput.Mute = true;
					}
					StartCoroutine(HandleReinforcement(chara, reinforcementIndex));
				};
			}
		}
		yield return null;
	}

	/// <summary>
	/// Scripted entrances for each reinforcement index; an index other than 1, 2 or 3 ends at once.
	/// </summary>
	private IEnumerator HandleReinforcement(GameCharacter chara, int reinforcementIndex) {
		switch (reinforcementIndex) {
			case 1: // Left main reinforcement
				// Walks up 4.5 foot radii and clears the AI's awareness. It then waits up to 3 s
				// for the player to be noticed; if not, it faces 0 rad and walks right until 0.775
				// left of the bathroom door. After up to 1 s more, if the player is still
				// unnoticed, it faces π/2, waits 0.5 s and holsters. It then stays unmuted until
				// the bathroom door is deactivated.
				float startY = chara.transform.position.y;
				while (chara.transform.position.y < startY + chara.CharacterInput.FootRadius * 4.5f) {
					chara.CharacterInput.currentAxis = Vector2.up * 0.5f;
					yield return null;
				}
				chara.CharacterInput.currentAxis = Vector2.zero;
				chara.CharacterInput.AIBrain.AwarnessMap.Clear();
				float elapsed = 0;
				while(elapsed < 3 && !chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID())) {
					yield return null;
					elapsed += Time.deltaTime;
				}
				if (!chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID())) {
					chara.CharacterInput.SetLookingDirection(0);
					while (chara.transform.position.x < scriptedObjects["bathroomDoor"].transform.position.x - 0.775f) {
						chara.CharacterInput.currentAxis = Vector2.right * 0.5f;
						yield return null;
					}
					chara.CharacterInput.currentAxis = Vector2.zero;
				}
				elapsed = 0;
				while (elapsed < 1 && !chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID())) {
					yield return null;
					elapsed += Time.deltaTime;
				}
				if (!chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID())) {
					chara.CharacterInput.SetLookingDirection(Mathf.PI *0.5f);
					yield return new WaitForSeconds(0.5f);
					chara.CharacterInput.LockGunDraw = false;
					chara.CharacterInput.HolsterGun();
				}
				chara.CharacterInput.Mute = false;
				while (scriptedObjects["bathroomDoor"].gameObject.activeSelf) {
					yield return null;
				}
				// After the door is gone, AI control returns. The player is written into the
				// awareness map at 0.75 before `Blind` and seeking are set.
				chara.CharacterInput.Mute = true;
				chara.CharacterInput.RestoreFromScriptedMode();
				chara.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 0.75f;
				chara.CharacterInput.Blind = true;
				chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
				yield break;
			// Invulnerable while scripted. Walks up 0.25 and goes to two points left of and below
			// the bathroom door. It then faces 0 rad, speaks, and fires two pistol shots at the
			// door 0.5 s apart. The second shot removes the door and the edge collider added by
			// `AfricanaEscape`, turns off invulnerability and spawns eight plank effects.
			case 2: // Left reinforcement crazy enemy
				chara.CharacterInput.SwitchToScriptedMode();
				chara.Health.Invulnerable = true;
				float startPos = chara.CharacterInput.FootPosition.y;
				while (chara.CharacterInput.FootPosition.y - startPos < 0.25f) {
					chara.CharacterInput.currentAxis = Vector2.up * 0.5f;
					yield return null;
				}
				chara.CharacterInput.currentAxis = Vector2.zero;
				chara.CharacterInput.SetLookingDirection(Mathf.PI * 0.25f);
				bool waitMovement = true;
				GoTo(chara, scriptedObjects["bathroomDoor"].transform.position + new Vector3(-1f, -1.75f, 0), true, 4f, delegate {
					waitMovement = false;
				});
				while (waitMovement) {
					yield return null;
				}
				chara.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
				waitMovement = true;
				GoTo(chara, scriptedObjects["bathroomDoor"].transform.position + new Vector3(-1f, -0.5f, 0), true, 4f, delegate {
					waitMovement = false;
				});
				while (waitMovement) {
					yield return null;
				}
				chara.CharacterInput.SetLookingDirection(0);
				yield return new WaitForSeconds(0.7f);
				chara.CharacterInput.SayQuote(ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_1_ringhiera-09"), 2, false);
				ShootToPoint(chara.CharacterInput, null, scriptedObjects["bathroomDoor"].transform.position, BulletManager.BulletType.Pistol, true);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.5f, -0.1f, 0), 0);
				AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, scriptedObjects["bathroomDoor"].transform.position, "Material", 2);
				yield return new WaitForSeconds(0.5f);
				ShootToPoint(chara.CharacterInput, null, scriptedObjects["bathroomDoor"].transform.position, BulletManager.BulletType.Pistol, true);
				scriptedObjects["bathroomDoor"].gameObject.SetActive(false);
				chara.Health.Invulnerable = false;
				if (closedDoorCollider != null) {
					closedDoorCollider.enabled = false;
				}
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.5f, -0f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.56f, -0f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.5f, -0.1f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.56f, -0.1f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.5f, -0.2f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.56f, -0.2f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.4f, -0.5f, 0), 0);
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank,
					gameObject, scriptedObjects["bathroomDoor"].transform.position + new Vector3(0.6f, -0.5f, 0), 0);
				AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK, scriptedObjects["bathroomDoor"].transform.position, "Material", 2);
				chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
				chara.CharacterInput.RestoreFromScriptedMode();
				elapsed = 0;
				// Runs while the character is left of the door or still seeking. Once it is more
				// than 1 unit past the door, it stands still with cleared awareness for 1 s. It
				// then idle-rotates (1, 90) if the player was not noticed, or is made `Blind` if
				// they were. The loop ends once it is right of the door and no longer seeking.
				while (chara.transform.position.x < scriptedObjects["bathroomDoor"].transform.position.x || chara.CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.SeekEnemy) {
					if(chara.transform.position.x > scriptedObjects["bathroomDoor"].transform.position.x + 1) {
						chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.StandStill;
						chara.CharacterInput.AIBrain.AwarnessMap.Clear();
						yield return new WaitForSeconds(1f);
						if (!chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID())) {
							chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.IdleRotation;
							chara.CharacterInput.StartCoroutine(chara.CharacterInput.InPlaceIdleRotation(1f, 90.0f));
						} else {
							chara.CharacterInput.Blind = true;
						}
					}
					yield return null;
				}
				// Up to 5 s of idle rotation are allowed before it is sent back to seeking with
				// the player at 0.75 awareness. `elapsed` was zeroed before the previous loop and
				// only counts here.
				while(chara.CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.IdleRotation && elapsed < 5) {
					elapsed += Time.deltaTime;
					yield return null;
				}
				if (chara.CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.IdleRotation) {
					chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
					chara.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 0.75f;
				}
				yield break;
			// Walks up 4.5 foot radii, waits for the bathroom door to be gone and 0.5 s more, then
			// seeks. Once it is right of the door and more than 0.5 below the back-room door's y,
			// it stands still with cleared awareness for 0.6 s. If the player is still unnoticed,
			// it unmutes, speaks and idle-rotates (2, 90).
			case 3: // Right reinforcement
				chara.CharacterInput.SwitchToScriptedMode();
				float start = chara.transform.position.y;
				while (chara.transform.position.y < start + chara.CharacterInput.FootRadius * 4.5f) {
					chara.CharacterInput.currentAxis = Vector2.up * 0.5f;
					yield return null;
				}
				while (scriptedObjects["bathroomDoor"].gameObject.activeSelf) {
					yield return null;
				}
				yield return new WaitForSeconds(0.5f);
				chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
				chara.CharacterInput.RestoreFromScriptedMode();
				// The loop ends only when the character is right of the bathroom door, below the
				// back-room door's y, and no longer seeking.
				while(chara.transform.position.x < scriptedObjects["bathroomDoor"].transform.position.x || chara.transform.position.y >= scriptedObjects["backRoomDoor"].transform.position.y || chara.CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.SeekEnemy) {
					if (chara.transform.position.x > scriptedObjects["bathroomDoor"].transform.position.x) {
						if(chara.transform.position.y < scriptedObjects["backRoomDoor"].transform.position.y - 0.5f) {
							chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.StandStill;
							chara.CharacterInput.AIBrain.AwarnessMap.Clear();
							yield return new WaitForSeconds(0.6f);
							if (!chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID())) {
								chara.CharacterInput.Mute = false;
								chara.CharacterInput.SayQuote(ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_1_ringhiera-08"), 2, false);
								chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.IdleRotation;
								chara.CharacterInput.StartCoroutine(chara.CharacterInput.InPlaceIdleRotation(2f, 90.0f));
							}
						}
					}
					yield return null;
				}
				yield break;
		}
	}

	/// <summary>
	/// Waits until the player is within 1 unit vertically and 2 horizontally of the door, then
	/// takes control and walks them at half stick until within 0.075 of the door's x. One frame of
	/// upward input follows, then the door is hidden between two 0.5 s pauses, and the player walks
	/// up for `upTime` seconds. Every wait also checks the player's hit points, so a death ends the
	/// walk and skips the door steps.
	/// </summary>
	private IEnumerator DoorApproach(GameObject doorObject, float upTime) {
		while ((Mathf.Abs(playerObject.transform.position.y - doorObject.transform.position.y) > 1 || Mathf.Abs(playerObject.transform.position.x - doorObject.transform.position.x) > 2) && scriptedCharacters["player"].Health.HitPoints > 0) {
			yield return null;
		}
		scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();
		if (doorObject.transform.position.x < playerObject.transform.position.x) {
			while (doorObject.transform.position.x + 0.075f < playerObject.transform.position.x && scriptedCharacters["player"].Health.HitPoints > 0) {
				scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.left * 0.5f;
				yield return null;
			}
		} else {
			while (doorObject.transform.position.x - 0.075f > playerObject.transform.position.x && scriptedCharacters["player"].Health.HitPoints > 0) {
				scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.right * 0.5f;
				yield return null;
			}
		}
		if (scriptedCharacters["player"].Health.HitPoints > 0) {
			scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
			yield return null;
			scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
			yield return new WaitForSeconds(0.5f);
			doorObject.gameObject.SetActive(false);
			yield return new WaitForSeconds(0.5f);
			scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
			yield return new WaitForSeconds(upTime);
			scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
		}
	}
}
