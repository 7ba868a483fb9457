/*
 * Runs a scripted car-scene boss level. Start awaits Initialize, optionally restores the
 * checkpoint layout, waits for the barge to enter the street, and then plays either the sailor
 * intro or a short checkpoint setup. It then runs BossFight, in which pushers roll barrels off the
 * barge while the player lands grenades on its hit point, and FinalJump, before loading FootScene
 * with an override level. Most coroutines index scriptedVehicles and scriptedObjects by BARGE_ID
 * and PUSHER_IDS, which InitialSetup registers, so they rely on it having run first. The static
 * bossCheckpoint carries progress across scene reloads, and bossdummyHealthCharacter holds the
 * boss health that ends the fight loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Globals;

/// <summary>
/// Boss sequences are coroutines chained from Start, and per-barrel and effect coroutines run
/// alongside them through StartCoroutine.
/// </summary>
public class SceneScript_e1_l3_c0_darsena : SceneScript {

	/// <summary>
	/// Static, so it outlives a scene reload. It becomes true just before BossFight and is cleared
	/// on a first try, after the finish and in OnMapLeave, so a restart during the fight or the
	/// jump skips the intro.
	/// </summary>
	public static bool bossCheckpoint = false;
	/// <summary>
	/// Used as the pause after the barge arrives and as the tail pause at the end of every barrel
	/// pattern.
	/// </summary>
	private const float DELAY_AFTER_BARREL_PATTERN = 1.5f;
	/// <summary>
	/// Lerp rate per second for the spotlight aim. At 60 fps each frame closes about 2.5% of the
	/// remaining distance.
	/// </summary>
	private const float SPOTLIGHT_SPEED = 1.5f;
	public StreetObstacle floatingBarrelPrefab;
	public Sprite rampSprite;
	public AnimationCurve jumpCurve;
	public LightSource_SpotCone spotlight;
	/// <summary>
	/// Current aim point of the spotlight cone, eased toward the player in SpotLightFollow.
	/// </summary>
	private Vector3 spotTarget;
	/// <summary>
	/// SpotLightFollow keeps tracking the player while this is false.
	/// </summary>
	private bool killSpotlight;
	public Grenade_Chase chaseGrenadePrefab;
	public TextAsset levelToLoadAfterFinish;
	public Sprite emptyGumboatSprite;
	public CharacterSpawner playerSpawner;
	public string music_name;

	/// <summary>
	/// Inactive character that only holds the boss health shown on the boss bar, because grenade
	/// hits on the barge are tallied here.
	/// </summary>
	private GameCharacter bossdummyHealthCharacter;
	/// <summary>
	/// CarInput on the barge's GrenadeHitPoint child. Its OnExplosionHit event drives the boss
	/// damage.
	/// </summary>
	private CarInput bossHitPoint;
	public DroppedSpriteFX bargeDebries;
	private UI_HealthBar bossBar;
	/// <summary>
	/// Base boss health, scaled by difficulty in InitialSetup.
	/// </summary>
	private int BOSS_HITPOINTS = 25;

	private readonly string BARGE_ID = "barge";
	private readonly string BARGE_NAME = "Vehicle_Chase_Barge";
	/// <summary>
	/// Order matters: the barrel patterns walk these indices forward or backward, and index 1 is
	/// the pusher used in both cutscenes.
	/// </summary>
	private string[] PUSHER_IDS = new string[] { "pusher_B", "pusher_M", "pusher_T" };
	public int music_part = 2;

	/// <summary>
	/// Sequence matters here: setup, barge arrival, intro, fight, jump, then scene change. The flag
	/// is set true only at the fight, so a death earlier still replays the intro.
	/// </summary>
	private IEnumerator Start() {
		yield return Initialize(SceneType.CarScene);

		// A fresh attempt discards any checkpoint left over from an earlier run.
		if (carEngine.FirstLevelTry) {
			bossCheckpoint = false;
		}

		// Runs before WaitBargeReach so the barge starts just off the street edge and the wait is
		// short.
		if (bossCheckpoint) {
			CheckpointSetup();
		}
		yield return WaitBargeReach();

		yield return new WaitForSeconds(DELAY_AFTER_BARREL_PATTERN);

		// SailorAnimation switches the music part and spawns the spotlight itself. The checkpoint
		// branch repeats those two steps without the cutscene.
		if (!bossCheckpoint) {
			yield return SailorAnimation();
			GameUI.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.GrenadePickup, gameObject, Vector3.zero);
		} else {
			MusicPlayer.instance.ChangeMusicPart(3);
			// Replaces the field holding the prefab with the spawned instance. SpotLightFollow
			// drives this.spotlight, so this assignment must come before it starts.
			spotlight = (InstantiateObject(spotlight.gameObject, Vector2.zero)as GameObject).GetComponent<LightSource_SpotCone>();
			StartCoroutine(SpotLightFollow(spotlight));
		}

		// Set before the fight so a retry from here on resumes at the boss.
		bossCheckpoint = true;
		yield return BossFight();
		yield return FinalJump();
		bossCheckpoint = false;

		// The override must be registered before LoadScene so FootScene picks up the level asset.
		FootSceneInitializer.SetLevelLoadOverride(levelToLoadAfterFinish);
		SceneManager.LoadScene("FootScene");
	}

	protected override IEnumerator InitialSetup() {
		// Becomes true only when a music instance exists and is not in the PLAYING state.
		bool musicStopped = false;
		if (MusicPlayer.CurrentMusicInstance != null) {
			FMOD.Studio.PLAYBACK_STATE playbackState;
			MusicPlayer.CurrentMusicInstance.getPlaybackState(out playbackState);
			if (playbackState != FMOD.Studio.PLAYBACK_STATE.PLAYING) {
				musicStopped = true;
			}
		}

		// Music restarts only when a name is configured and either nothing is playing, a different
		// part is active, or playback stopped. On a checkpoint Start sets part 3 instead.
		if (!string.IsNullOrEmpty(music_name)) {
			if (string.IsNullOrEmpty(MusicPlayer.CurrentMusicName) || MusicPlayer.instance.GetCurrentMusicPart() != music_part || musicStopped) {
				if (!bossCheckpoint) {
					MusicPlayer.instance.PlayMusic(music_name, music_part);
				}
			}
		}

		// Registers the barge under BARGE_ID. The next line registers its three spawner children
		// under the PUSHER_IDS keys.
		FindObjectByName(BARGE_ID, BARGE_NAME);

		FindChildObjectsByType<CharacterSpawner>(scriptedObjects[BARGE_ID].transform, PUSHER_IDS);

		// Grenade explosions are detected through this child's CarInput rather than through the
		// barge itself.
		bossHitPoint = scriptedVehicles[BARGE_ID].transform.Find("GrenadeHitPoint").GetComponent<CarInput>();

		// Difficulty scaling is clamped to between one and two times the base. A factor of 1.5
		// gives 37.5, which rounds up to 38. A factor of 0.5 gives 12.5, which is clamped to 25.
		int hitpoints = Mathf.CeilToInt(Mathf.Clamp(BOSS_HITPOINTS * GameSettings.GetDifficultyFactor(), BOSS_HITPOINTS, BOSS_HITPOINTS * 2));
		bossHitPoint.hitPoints = hitpoints;
		bossHitPoint.Health.HitPoints = hitpoints;
		// The hit point itself takes no damage. Boss hits are counted on the dummy character
		// through BossGrenadeHit.
		bossHitPoint.Health.Invulnerable = true;

		carEngine.camera.GetComponent<ImagePostProcess>().material.SetFloat("_LightWhiteFactor", 1f);

		// Pre-allocates ten chase grenades in the bullet manager.
		BulletManager.instance.SetupExtraPool(chaseGrenadePrefab, 10);
		// The player cannot shoot until BossFight enables the module.
		scriptedVehicles["player"].ShootingModule.enabled = false;
		yield return null;
	}

	/// <summary>
	/// Waits until the barge is inside the street, then makes it follow the player and clears
	/// pursuing cars.
	/// </summary>
	IEnumerator WaitBargeReach() {
		// With Left rolling it waits while the barge's max bound is still left of -width/2. With
		// Right rolling it waits while the min bound is beyond +width/2. For a street 20 wide, a
		// barge max bound of -12 keeps waiting and -9 ends the wait. Any other direction ends the
		// wait at once.
		while ((carEngine.rollingDirection == CarSceneRenderer.Direction.Left && (scriptedVehicles[BARGE_ID].GetMaxBound() < -carEngine.street.transform.localScale.x * 0.5f))
			|| (carEngine.rollingDirection == CarSceneRenderer.Direction.Right && (scriptedVehicles[BARGE_ID].GetMinBound() > carEngine.street.transform.localScale.x * 0.5f))) {
			yield return null;
		}

		// The barge starts tracking the player's position from here on.
		scriptedVehicles[BARGE_ID].alignWithPlayerForce = 4f;
		// Only pursuer-mode cars are killed. Other vehicles on the layer stay.
		foreach (Transform child in carEngine.carsLayer) {
			if (child.GetComponent<CarInput>() != null) {
				if (child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.AIPursuer || child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.AIPursuer_Armed) {
					child.GetComponent<CarInput>().Kill(true, false, 3);
				}
			}
		}
		// Shooting stays disabled until BossFight.
		scriptedVehicles["player"].ShootingModule.enabled = false;
	}

	/// <summary>
	/// Cutscene: the player steers to the barge, a ramp slides in, the vehicle jumps onto the
	/// barge, then the screen fades to black.
	/// </summary>
	IEnumerator FinalJump() {
		// The player is made invulnerable and put under script control. The barge stops aligning,
		// so both hold still while the cutscene drives their axes.
		scriptedVehicles["player"].Health.Invulnerable = true;
		scriptedVehicles["player"].ignoreCollisionPenalties = true;
		scriptedVehicles[BARGE_ID].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles["player"].currentAxis = Vector2.zero;
		scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles[BARGE_ID].alignWithPlayerForce = 0f;
		scriptedVehicles["player"].currentAxis = Vector2.zero;
		scriptedVehicles["player"].GravityToCenter = true;

		// Holds the axis at zero while GravityToCenter pulls the player to within 1.5 units of the
		// movement area's centre.
		while (((Vector2)scriptedVehicles["player"].transform.position - scriptedVehicles["player"].GetMovementArea().center).magnitude > 1.5f) {
			scriptedVehicles["player"].currentAxis = Vector2.zero;
			yield return null;
		}

		// Drives upward until the top bound is within 0.1 of the area's top. The vertical input is
		// capped at 0.75 and shrinks as the gap closes, while the barge drifts down slowly.
		var topDistance = scriptedVehicles["player"].GetMovementArea().max.y - scriptedVehicles["player"].GetTopBound();
		while (topDistance > 0.1f) {
			topDistance = scriptedVehicles["player"].GetMovementArea().max.y - scriptedVehicles["player"].GetTopBound();
			scriptedVehicles["player"].currentAxis = new Vector2(0.25f, Mathf.Min(topDistance, 0.75f));
			scriptedVehicles[BARGE_ID].currentAxis = Vector2.down * 0.05f;
			yield return null;
		}

		scriptedVehicles["player"].currentAxis = Vector2.right;
		// Respawns the middle pusher, who walks to the barge edge and repeats the intro's first
		// line.
		GameCharacter pusher = scriptedObjects[PUSHER_IDS[1]].GetComponent<CharacterSpawner>().SpawnSingle();
		if (pusher != null) {
			pusher.transform.Find("Mask").gameObject.SetActive(false);
			pusher.GetComponent<MapObjectBehaviour>().heightOffset = 1.5f;
			pusher.GetComponent<Rigidbody2D>().isKinematic = true;
			pusher.GetComponent<CircleCollider2D>().enabled = false;
			pusher.CharacterInput.movementBumper.enabled = false;
			// The sign of the parent's x scale flips the translation, so the walk stays rightward
			// under a mirrored parent.
			while (Mathf.Abs(pusher.transform.position.x - scriptedVehicles[BARGE_ID].GetMaxBound()) > 0.75f) {
				pusher.CharacterInput.currentAxis = new Vector2(1f, 0f);
				pusher.transform.Translate(Vector2.right * Mathf.Sign(pusher.transform.parent.localScale.x) * Time.deltaTime * pusher.CharacterInput.speed);
				yield return null;
			}

			yield return null;
			pusher.CharacterInput.currentAxis = Vector2.zero;
			pusher.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_c0_darsena-00"), 1.2f, true);
		}

		bool waitJump = true;
		// Narrows the allowed area to 0.675 wide from the origin before the run-up.
		scriptedVehicles["player"].allowedMovementArea.min = Vector2.zero;
		scriptedVehicles["player"].allowedMovementArea.width = 0.675f;
		float elapsed = 0f;
		Rigidbody2D playerRigidBody = scriptedVehicles["player"].GetComponent<Rigidbody2D>();
		scriptedVehicles["player"].GravityToCenter = false;
		playerRigidBody.velocity = new Vector3(playerRigidBody.velocity.x, 0f, 0f);
		// Pushes right until horizontal speed reaches 1.5 or seven seconds pass, then sets the
		// velocity to 1.5 leftward.
		while (Mathf.Abs(playerRigidBody.velocity.x) < 1.5f && elapsed < 7f) {
			scriptedVehicles["player"].currentAxis = Vector3.right;
			elapsed += Time.deltaTime;
			yield return null;
		}
		playerRigidBody.velocity = Vector3.left * 1.5f;

		GameObject ramp = new GameObject("ramp");

		SpriteRenderer rampRenderer = ramp.AddComponent<SpriteRenderer>();

		ramp.transform.SetParent(carEngine.carsLayer.transform);
		rampRenderer.sprite = rampSprite;
		// Spawns the ramp off the left side. For a street 20 wide and a sprite 4 wide, x = -14 - 4
		// = -18. y sits 0.5 below the street's top half-height.
		ramp.transform.position = new Vector3((-carEngine.street.transform.localScale.x * 0.7f) - rampRenderer.bounds.size.x, carEngine.street.transform.localScale.y * 0.5f - 0.5f, -0.5f);

		// MoveRamp slides the ramp right at the street's rolling speed for as long as this object
		// exists.
		StartCoroutine(MoveRamp(ramp.transform));
		scriptedVehicles["player"].transform.position = new Vector3(scriptedVehicles["player"].transform.position.x, scriptedVehicles["player"].transform.position.y, -1f);
		scriptedVehicles["player"].GetComponent<MapObjectBehaviour>().enabled = false;
		// Creeps right at 0.7 until the player's min bound touches the ramp's right edge.
		while (waitJump) {
			scriptedVehicles["player"].currentAxis = new Vector2(0.7f, 0f);
			if (scriptedVehicles["player"].GetMinBound() <= rampRenderer.bounds.max.x) {
				waitJump = false;
			}
			yield return null;
		}
		// The half-width is read before CarInput and the collider are turned off. The jump math
		// below needs it.
		scriptedVehicles["player"].enabled = false;
		var playerBoarExtents = scriptedVehicles["player"].boundaries.bounds.extents.x;
		scriptedVehicles["player"].GetComponent<Collider2D>().enabled = false;


		bool jumpCompleted = false;
		// Starts slightly negative, so the first fall frames lift the vehicle a little. It grows
		// by 0.45 per second, about 0.0075 per frame at 60 fps, crossing zero after roughly three
		// frames. The per-frame step is not scaled by deltaTime.
		var gravity = -0.025f;

		foreach (var parts in scriptedVehicles["player"].transform.GetComponentsInChildren<ParticleSystem>()) {
			parts.gameObject.SetActive(false);
		}

		var npcFell = false;
		while (!jumpCompleted) {
			// Fraction of the ramp that has passed under the player. With ramp max x 2, player x
			// 0, extents 1 and ramp width 4 this is 0.75, which gives a 9 degree tilt.
			float angleProgress = (rampRenderer.bounds.max.x - scriptedVehicles["player"].transform.position.x + playerBoarExtents) / rampRenderer.bounds.size.x;
			float angle = Mathf.Lerp(0f, 12f, Mathf.Min(angleProgress, 1f));

			scriptedVehicles["player"].transform.rotation = Quaternion.Euler(0f, 0f, -angle);

			// Once, at 90% progress, the driver's animator is detached to the street, straightened
			// and set to Driver_Dead.
			if (!npcFell && angleProgress >= 0.9f) {
				scriptedVehicles["player"].ShootingModule.enabled = false;
				scriptedVehicles["player"].ShootingModule.parentAnimator.transform.SetParent(carEngine.street);
				scriptedVehicles["player"].ShootingModule.parentAnimator.transform.rotation = Quaternion.identity;
				scriptedVehicles["player"].ShootingModule.parentAnimator.Play(AnimatorHashes.CarAnimator.States.Driver_Dead);
				npcFell = true;
			}

			// After leaving the ramp the vehicle falls until its base, 0.5 below its position, is
			// no higher than 0.3 above the barge's position. It then shakes the camera and ends
			// the loop.
			if (angleProgress >= 1f) {
				scriptedVehicles["player"].transform.Find("FX_1").gameObject.SetActive(false);
				scriptedVehicles["player"].transform.Find("FX_2").gameObject.SetActive(false);
				scriptedVehicles["player"].GetComponent<Animator>().enabled = false;

				gravity += Time.deltaTime * 0.45f;

				var finalheight = (scriptedVehicles["player"].transform.position.y - 0.5f) - (scriptedVehicles[BARGE_ID].transform.position.y + 0.3f);
				if (finalheight > 0f) {
					scriptedVehicles["player"].transform.Translate(Vector2.down * gravity);
				} else {
					jumpCompleted = true;
					carEngine.ShakeCamera(0.55f, 1.5f);
				}
			}

			// Keeps the pusher 0.01 behind the player in z throughout the jump.
			if (pusher != null) {
				pusher.transform.position = new Vector3(pusher.transform.position.x, pusher.transform.position.y, scriptedVehicles["player"].transform.position.z + 0.01f);
			}


			yield return null;
		}
		// On landing the pusher is hidden and a blood puddle is spawned. The puddle is parented to
		// the barge so it travels with it.
		if (pusher != null) {
			pusher.gameObject.SetActive(false);

			var bloodPuddle = SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, gameObject, new Vector3(scriptedVehicles["player"].transform.position.x - 1.45f, scriptedVehicles["player"].transform.position.y - 0.17f, scriptedVehicles["player"].transform.position.z + 0.01f), 0f);
			bloodPuddle.transform.localScale = new Vector3(2f, 2f, 1f);
			bloodPuddle.transform.SetParent(scriptedVehicles[BARGE_ID].transform);
			bloodPuddle.GetComponent<SpriteRenderer>().color = new Color(0.8f, 0.8f, 0.8f, 0.75f);
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, scriptedVehicles["player"].transform.position);
			if (scriptedVehicles["player"].vehicularSounds != null) {
				scriptedVehicles["player"].vehicularSounds.StopEngine();
			}
		}

		// Because elapsed grows six times faster, the tilt returns from -12 to 0 degrees in about
		// 1/6 second.
		elapsed = 0f;
		while (elapsed < 1f) {
			elapsed += Time.deltaTime * 6f;
			float angle = Mathf.Lerp(-12f, 0f, Mathf.Min(elapsed, 1f));
			scriptedVehicles["player"].transform.rotation = Quaternion.Euler(0f, 0f, angle);
			scriptedVehicles["player"].transform.Find("Body").rotation = Quaternion.Euler(0f, 0f, angle);
			yield return null;
		}

		scriptedVehicles["player"].transform.rotation = Quaternion.Euler(0f, 0f, 0f);
		scriptedVehicles["player"].transform.Find("Body").rotation = Quaternion.Euler(0f, 0f, 0f);
		scriptedVehicles["player"].currentAxis = Vector2.zero;
		// The leap-over animation runs alongside the 2.5 second wait.
		StartCoroutine(GumBoatLeapoverAnimation());

		yield return new WaitForSeconds(2.5f);

		// After the fade to black, player and barge move left at one unit per second until the
		// barge's max bound passes the street's left edge, or for at most four seconds.
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
		elapsed = 0f;
		while (scriptedVehicles[BARGE_ID].GetMaxBound() > -carEngine.street.localScale.x * 0.5f && elapsed < 4f) {
			scriptedVehicles["player"].transform.Translate(Vector2.left * Time.deltaTime);
			scriptedVehicles[BARGE_ID].transform.Translate(Vector2.left * Time.deltaTime);
			elapsed += Time.deltaTime;
			yield return null;
		}
		yield return new WaitForSeconds(1f);
		// A culling mask of zero makes the camera render nothing until the scene changes.
		carEngine.camera.backgroundColor = Color.black;
		carEngine.camera.cullingMask = 0;
		carEngine.dynamicLightCamera.enabled = false;
	}

	/// <summary>
	/// Drops from the last pusher ID to the first, waiting the delay after each drop. With a delay
	/// of 1 the pattern takes 3 + 1.5 = 4.5 seconds.
	/// </summary>
	IEnumerator BarrelPattern_TopToBottom(float delay) {
		for (int i = PUSHER_IDS.Length - 1; i >= 0; i--) {
			DropBarrel(PUSHER_IDS[i]);
			yield return new WaitForSeconds(delay);
		}
		yield return new WaitForSeconds(DELAY_AFTER_BARREL_PATTERN);
	}

	/// <summary>
	/// Same timing as the reverse pattern, walking the pusher IDs from first to last.
	/// </summary>
	IEnumerator BarrelPattern_BottomToTop(float delay) {
		for (int i = 0; i < PUSHER_IDS.Length; i++) {
			DropBarrel(PUSHER_IDS[i]);
			yield return new WaitForSeconds(delay);
		}
		yield return new WaitForSeconds(DELAY_AFTER_BARREL_PATTERN);
	}

	/// <summary>
	/// Drops every barrel in the same frame except at one index. Random.Range with ints excludes
	/// the upper bound, so the hole is 0 to 2. A hole of 1 drops pushers 0 and 2.
	/// </summary>
	IEnumerator BarrelPattern_Hole(int hole = -1) {
		if (hole == -1) hole = UnityEngine.Random.Range(0, (PUSHER_IDS.Length));
		for (int i = 0; i < PUSHER_IDS.Length; i++) {
			if (i != hole) {
				DropBarrel(PUSHER_IDS[i]);
			}
		}
		yield return new WaitForSeconds(DELAY_AFTER_BARREL_PATTERN);
	}

	/// <summary>
	/// Effects scale with damage taken. Health is read after the hit has landed, so at 60% health
	/// there are 4 flashes and two debris pieces (1.6 rounded). Debris is capped at 4.
	/// </summary>
	IEnumerator BossExplosionFeedback(float remainingHealth, Vector2 position) {
		int flashesCount = Mathf.RoundToInt((1f - bossdummyHealthCharacter.Health.Percentage) / 0.1f);
		int debriesCount = Mathf.Min(Mathf.RoundToInt((1f - bossdummyHealthCharacter.Health.Percentage) / 0.25f), 4);

		AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK, position, "Material", 2f);
		for (int i = 0; i < debriesCount; i++) {
			// Debris is kept near the barge: x at most 3 right of it, y between 0.25 below and 2
			// above it, and z just in front.
			Vector3 spawnPosition = new Vector3(
				Mathf.Min(position.x + UnityEngine.Random.Range(-0.3f, 0.3f), scriptedVehicles[BARGE_ID].transform.position.x + 3f),
				Mathf.Clamp(position.y + UnityEngine.Random.Range(-0.3f, 0.3f), scriptedVehicles[BARGE_ID].transform.position.y - 0.25f, scriptedVehicles[BARGE_ID].transform.position.y + 2f),
				scriptedVehicles[BARGE_ID].transform.position.z - 0.02f
			);
			Instantiate(bargeDebries, spawnPosition, Quaternion.identity);
		}

		yield return new WaitForSeconds(0.5f);

		for (int i = 0; i < 2; i++) {
			var fxPos = new Vector3(
				Mathf.Min(position.x + UnityEngine.Random.Range(-0.3f, 0.3f), scriptedVehicles[BARGE_ID].transform.position.x + 3f),
				Mathf.Clamp(position.y + UnityEngine.Random.Range(-0.3f, 0.3f), scriptedVehicles[BARGE_ID].transform.position.y - 0.25f, scriptedVehicles[BARGE_ID].transform.position.y + 2f),
				scriptedVehicles[BARGE_ID].transform.position.z - 0.02f
			);

			// Two plank and metal effect pairs are spawned, each kept pinned to the moving barge
			// by HandleBargeDebries.
			StartCoroutine(HandleBargeDebries(SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WoodenPlank, null, fxPos, 0f).gameObject));
			StartCoroutine(HandleBargeDebries(SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MetalPlates2, null, fxPos, 0f).gameObject));
			yield return new WaitForSeconds(0.1f);
		}

		for (int i = 0; i < flashesCount; i++) {
			var randompos = new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(-0.3f, 0.3f));
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, null, position + randompos, 2.1f);
			yield return new WaitForSeconds(0.1f);
		}
	}

	/// <summary>
	/// Preserves the effect's spawn offset from the barge until the effect is destroyed or
	/// deactivated.
	/// </summary>
	IEnumerator HandleBargeDebries(GameObject debries) {
		var offset = debries.transform.position - scriptedObjects[BARGE_ID].transform.position;
		while (debries != null && debries.activeSelf) {
			debries.transform.position = scriptedObjects[BARGE_ID].transform.position + offset;
			yield return null;
		}
	}

	/// <summary>
	/// Handler for OnExplosionHit. Each call removes exactly one point from the dummy, whatever the
	/// damage, so 25 hit points need 25 grenade hits.
	/// </summary>
	void BossGrenadeHit(float remaining, Vector2 position) {
		bossdummyHealthCharacter.HitHealth(1, Vector2.zero, Vector2.zero, false, false);
		StartCoroutine(BossExplosionFeedback(remaining, position));
	}

	/// <summary>
	/// Leaving the map clears the checkpoint, so the next entry plays from the start.
	/// </summary>
	protected override void OnMapLeave() {
		base.OnMapLeave();
		bossCheckpoint = false;
	}

	void CheckpointSetup() {
		foreach (Transform child in carEngine.carsLayer) {
			// On a checkpoint, every vehicle except the players' and the barge is hidden and
			// obstacle spawners are destroyed. This puts the road in its post-approach state.
			if (child.GetComponent<CarInput>() != null && child.GetComponent<CarInput>().currentMode != CarInput.ControllerMode.HumanPlayer && child.gameObject != scriptedObjects[BARGE_ID]) {
				child.gameObject.SetActive(false);
			}
			if (child.GetComponent<StreetObstacleSpawner>() != null) {
				Destroy(child.gameObject);
			}
		}
		// Parks the barge five units left of the street's left edge. For a width of 20 that is x =
		// -15.
		scriptedVehicles[BARGE_ID].transform.position = new Vector3(-carEngine.street.transform.localScale.x * 0.5f - 5f, 0f, 0f);
	}

	/// <summary>
	/// Spawns one pusher with a barrel. If the spawner returns null, no barrel is created.
	/// </summary>
	void DropBarrel(string pusherID) {
		GameCharacter pusher = scriptedObjects[pusherID].GetComponent<CharacterSpawner>().SpawnSingle();
		if (pusher != null) {
			pusher.transform.Find("Mask").gameObject.SetActive(false);
			pusher.GetComponent<MapObjectBehaviour>().heightOffset = 1.5f;
			StreetObstacle barrel = Instantiate(floatingBarrelPrefab);
			// Kinematic and ignoring the barge collider, so the barrel can be carried across the
			// barge without being pushed by it.
			Physics2D.IgnoreCollision(barrel.GetComponent<Collider2D>(), scriptedVehicles[BARGE_ID].GetComponent<Collider2D>());
			barrel.GetComponent<Rigidbody2D>().isKinematic = true;
			StartCoroutine(HandlePush_(pusher, barrel));
		}
	}

	/// <summary>
	/// Intro: the middle pusher walks to the barge edge, speaks two lines, then walks back to the
	/// centre once the spotlight has spawned.
	/// </summary>
	IEnumerator SailorAnimation() {
		MusicPlayer.instance.ChangeMusicPart(3);

		GameCharacter pusher = scriptedObjects[PUSHER_IDS[1]].GetComponent<CharacterSpawner>().SpawnSingle();
		if (pusher != null) {
			pusher.transform.Find("Mask").gameObject.SetActive(false);
			pusher.GetComponent<MapObjectBehaviour>().heightOffset = 1.5f;
			pusher.GetComponent<Rigidbody2D>().isKinematic = true;
			pusher.GetComponent<CircleCollider2D>().enabled = false;
			pusher.CharacterInput.movementBumper.enabled = false;
			while (Mathf.Abs(pusher.transform.position.x - scriptedVehicles[BARGE_ID].GetMaxBound()) > 0.75f) {
				pusher.CharacterInput.currentAxis = Vector2.right;
				pusher.transform.Translate(Vector2.right * Mathf.Sign(pusher.transform.parent.localScale.x) * Time.deltaTime * pusher.CharacterInput.speed);
				yield return null;
			}

			yield return null;
			pusher.CharacterInput.currentAxis = Vector2.zero;
			pusher.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_c0_darsena-00"), 1.2f, true);
			yield return new WaitForSeconds(1.5f);
			pusher.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_c0_darsena-01"), 2f, true);
			// The faster walk is used on the way back to the barge centre.
			pusher.CharacterInput.speed = 1.75f;
			yield return new WaitForSeconds(1f);

			spotlight = (InstantiateObject(spotlight.gameObject, Vector2.zero) as GameObject).GetComponent<LightSource_SpotCone>();
			StartCoroutine(SpotLightFollow(spotlight));

			while (pusher.transform.position.x > scriptedVehicles[BARGE_ID].GetCenterPosition().x) {
				pusher.CharacterInput.currentAxis = Vector2.left;
				pusher.transform.Translate(Vector2.left * Mathf.Sign(pusher.transform.parent.localScale.x) * Time.deltaTime * pusher.CharacterInput.speed);
				yield return null;
			}
		}
	}

	/// <summary>
	/// Creates the dummy health holder and boss bar, enables aiming and runs barrel patterns until
	/// the dummy's health reaches zero.
	/// </summary>
	IEnumerator BossFight() {
		bossdummyHealthCharacter = new GameObject("bossDummyHealth").AddComponent<GameCharacter>();
		bossdummyHealthCharacter.CharacterInput.enabled = false;
		bossdummyHealthCharacter.gameObject.SetActive(false);
		bossdummyHealthCharacter.CharacterInput.currentMode = CharacterInput.ControllerMode.ScriptControlled;
		// The dummy gets the hit points already scaled in InitialSetup, so the bar and the hit
		// count agree.
		bossdummyHealthCharacter.LoadData(new CharacterData() { hitPoints = bossHitPoint.hitPoints });

		bossBar = GameUI.instance.root_BossHealthBars.ShowBar(string.Empty, bossdummyHealthCharacter);
		bossHitPoint.OnExplosionHit += BossGrenadeHit;

		// The terms reduce to street x plus the barge's back bound. With street x 0 and a back
		// bound of -6, the water rect starts at -6 and spans a full street width and height.
		carEngine.waterArea = new Rect(carEngine.street.position.x + (carEngine.street.transform.localScale.x * -0.5f) + (scriptedVehicles[BARGE_ID].GetBackBound() - (carEngine.street.transform.localScale.x * -0.5f)), carEngine.street.position.y + (carEngine.street.transform.localScale.y * -0.5f), carEngine.street.transform.localScale.x, carEngine.street.transform.localScale.y);

		scriptedVehicles["player"].ShootingModule.enabled = true;
		scriptedVehicles["player"].ShootingModule.circularAimModeBaseDistance = 5.5f;
		scriptedVehicles["player"].ShootingModule.aimCrosshair.GetComponent<Animator>().SetBool("GunDrawn", true);

		// Keeps the crosshair ahead of the player until FinalJump turns the shooting module off.
		StartCoroutine(CrosshairPadding());

		// Shows the grenade icon on the left slot when there is no sidekick, or on the right slot
		// otherwise. If several entries match, the last one wins.
		if (FindSidekick() == null) {
			GameUI.instance.root_Inventory.leftImage.gameObject.SetActive(true);
			for (int i = 0; i < GameUI.instance.root_Inventory.leftImages.Length; i++) {
				if (GameUI.instance.root_Inventory.leftImages[i].throwable == BulletManager.ThrowableType.Grenade && string.IsNullOrEmpty(GameUI.instance.root_Inventory.leftImages[i].colorTag)) {
					GameUI.instance.root_Inventory.leftImage.sprite = GameUI.instance.root_Inventory.leftImages[i].image;
				}
			}
		} else {
			GameUI.instance.root_Inventory.rightImage.gameObject.SetActive(true);
			for (int i = 0; i < GameUI.instance.root_Inventory.rightImages.Length; i++) {
				if (GameUI.instance.root_Inventory.rightImages[i].throwable == BulletManager.ThrowableType.Grenade) {
					GameUI.instance.root_Inventory.rightImage.sprite = GameUI.instance.root_Inventory.rightImages[i].image;
				}
			}
		}

		// One cycle is 17 patterns that speed up. Health is checked before each pattern, so the
		// fight ends within one pattern of the last hit. Barrels already in flight finish in their
		// own coroutines.
		while (bossdummyHealthCharacter.Health.HitPoints > 0) {
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_TopToBottom(1f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_TopToBottom(1f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_BottomToTop(1f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_BottomToTop(1f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_Hole();
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_Hole();
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_TopToBottom(0.75f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_TopToBottom(0.75f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_BottomToTop(0.75f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_BottomToTop(0.75f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_Hole();
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_Hole();
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_Hole();
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_TopToBottom(0.55f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_BottomToTop(0.55f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_TopToBottom(0.35f);
			}
			if (bossdummyHealthCharacter.Health.HitPoints > 0) {
				yield return BarrelPattern_BottomToTop(0.35f);
			}
			yield return null;
		}
		// Unsubscribing stops further hits from reaching the dummy before the cutscene starts.
		bossHitPoint.OnExplosionHit -= BossGrenadeHit;
		scriptedVehicles[BARGE_ID].Health.Invulnerable = true;
	}

	/// <summary>
	/// Runs each frame while the shooting module is enabled.
	/// </summary>
	IEnumerator CrosshairPadding() {
		var crosshairModule = scriptedVehicles["player"].ShootingModule;
		while (crosshairModule.enabled) {
			// Only for non-keyboard stick aiming: local x is held between 5.5 and 6.5. y is
			// clamped to ±0.5 only when x was below 5.5.
			if (scriptedVehicles["player"].ControlInterface_fire.UsedSuffix != CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD && crosshairModule.joypadControlMode == CarInputCrosshairModule.JoypadMode.Stick) {
				if (crosshairModule.aimCrosshair.transform.localPosition.x < 5.5f) {
					crosshairModule.aimCrosshair.transform.localPosition = new Vector3(5.5f, Mathf.Clamp(crosshairModule.aimCrosshair.transform.localPosition.y, -0.5f, 0.5f), crosshairModule.aimCrosshair.transform.localPosition.z);
				}

				if (crosshairModule.aimCrosshair.transform.localPosition.x > 6.5f) {
					crosshairModule.aimCrosshair.transform.localPosition = new Vector3(6.5f, crosshairModule.aimCrosshair.transform.localPosition.y, crosshairModule.aimCrosshair.transform.localPosition.z);
				}
			}

			// For every input type, the world x of the crosshair is kept at or right of 45% of the
			// street's half-left extent.
			if (crosshairModule.aimCrosshair.transform.position.x < -carEngine.street.localScale.x * 0.45f) {
				crosshairModule.aimCrosshair.transform.position = new Vector3(-carEngine.street.localScale.x * 0.45f, crosshairModule.aimCrosshair.transform.position.y, crosshairModule.aimCrosshair.transform.position.z);
			}
			yield return null;
		}
	}

	/// <summary>
	/// After half a second the vehicle shows its empty sprite, and a scripted copy of the player
	/// vaults from the driver's seat onto the barge.
	/// </summary>
	IEnumerator GumBoatLeapoverAnimation() {
		yield return new WaitForSeconds(0.5f);
		scriptedVehicles["player"].transform.Find("Body").GetComponent<SpriteRenderer>().sprite = emptyGumboatSprite;
		scriptedVehicles["player"].transform.Find("Body").transform.localPosition = new Vector3(1f, -0.5f, 0f);
		CharacterSpawner spawner = (Instantiate(playerSpawner.gameObject) as GameObject).GetComponent<CharacterSpawner>();
		spawner.transform.position = playerObject.transform.position;
		spawner.controllerMode = CharacterInput.ControllerMode.ScriptControlled;
		spawner.triggered = true;
		// The copy comes from a cloned playerSpawner placed at the player and already triggered,
		// so SpawnSingle produces the character at once.
		GameCharacter playerProp = spawner.SpawnSingle();

		scriptedVehicles["player"].transform.Find("Driver").gameObject.SetActive(false);
		playerProp.transform.Find("Mask").gameObject.SetActive(false);
		playerProp.GetComponent<MapObjectBehaviour>().enabled = false;
		playerProp.GetComponent<CircleCollider2D>().enabled = false;
		playerProp.CharacterInput.movementBumper.enabled = false;
		playerProp.transform.SetParent(scriptedVehicles[BARGE_ID].transform);
		// The driver child is inactive but its transform still gives the anchor. The copy is
		// offset 0.7 left and 0.3 down from it.
		playerProp.transform.position = scriptedVehicles["player"].transform.Find("Driver").transform.position + new Vector3(-0.7f, -0.3f, -0.05f);
		playerProp.CharacterInput.enabled = false;
		playerProp.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
		// The vault state is restarted on both animator layers 0 and 1.
		playerProp.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Vaulting, 0, 0f);
		playerProp.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Vaulting, 1, 0f);
		float elapsed = 0f;
		// Slides down-left until the vault clip completes or one second passes, whichever comes
		// first.
		while (playerProp.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f && elapsed < 1f) {
			playerProp.transform.Translate(new Vector3(-0.1f, -1f, 0f) * Time.deltaTime * 1.5f);
			elapsed += Time.deltaTime;
			yield return null;
		}

		playerProp.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
	}

	/// <summary>
	/// Three phases: carry the barrel to the barge edge, nudge it down over the edge, then release
	/// it to physics while the pusher walks back and is destroyed.
	/// </summary>
	IEnumerator HandlePush_(GameCharacter pusher, StreetObstacle barrel) {
		if (pusher != null) {
			pusher.GetComponent<Rigidbody2D>().isKinematic = true;
			pusher.GetComponent<CircleCollider2D>().enabled = false;
			pusher.CharacterInput.movementBumper.enabled = false;
			pusher.CharacterInput.speed = 0.75f;
			barrel.GetComponent<SpriteRenderer>().sortingOrder = 0;
			while (Mathf.Abs(pusher.transform.position.x - scriptedVehicles[BARGE_ID].GetMaxBound()) > 0.75f) {
				barrel.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
				pusher.CharacterInput.currentAxis = Vector2.right * 0.5f;
				pusher.transform.Translate(Vector2.right * Mathf.Sign(pusher.transform.parent.localScale.x) * Time.deltaTime * pusher.CharacterInput.speed);
				// The barrel rides in front of the pusher at 85% of the torso's half-width.
				barrel.transform.position = pusher.transform.position + ((Vector3.right) * pusher.CharacterInput.renderer_Torso.bounds.extents.x * 0.85f);
				yield return null;
			}

			float barrelHeight = barrel.transform.position.y;
			pusher.CharacterInput.currentAxis = Vector2.zero;
			pusher.CharacterInput.speed = 1.5f;
			barrel.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
			// Lowers the barrel at 4.2 units per second until it has dropped more than 0.3, which
			// takes about 0.07 seconds.
			while (barrelHeight - barrel.transform.position.y <= 0.3f) {
				barrel.transform.position = new Vector3(barrel.transform.position.x, barrel.transform.position.y - Time.deltaTime * 4.2f, pusher.transform.position.z);
				pusher.CharacterInput.currentAxis = Vector2.left;
				pusher.transform.Translate(Vector2.left * Mathf.Sign(pusher.transform.parent.localScale.x) * Time.deltaTime * pusher.CharacterInput.speed);
				yield return null;
			}

			barrel.GetComponent<SpriteRenderer>().sortingOrder = -1;
			barrel.GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
			// One frame passes between the trigger and the loop change, so the trigger is
			// processed first.
			yield return null;
			barrel.GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
			// From here physics moves the barrel.
			barrel.GetComponent<Rigidbody2D>().isKinematic = false;

			while (pusher.transform.position.x > scriptedVehicles[BARGE_ID].GetCenterPosition().x) {
				pusher.CharacterInput.currentAxis = Vector2.left;
				pusher.transform.Translate(Vector2.left * Mathf.Sign(pusher.transform.parent.localScale.x) * Time.deltaTime * pusher.CharacterInput.speed);
				yield return null;
			}
			Destroy(pusher.gameObject);
			// The barrel is destroyed once it passes 60% of the street width. For a width of 20
			// that is x = 12.
			while (barrel.transform.position.x < carEngine.street.localScale.x * 0.6f) {
				yield return null;
			}
			Destroy(barrel.gameObject);
		}
	}

	/// <summary>
	/// Moves the ramp right by rolling speed divided by DEFAULT_PPU each second, for as long as
	/// this object exists.
	/// </summary>
	IEnumerator MoveRamp(Transform rampTransform) {
		while (gameObject != null) {
			rampTransform.transform.Translate(Vector2.right * (carEngine.rollingSpeed * Time.deltaTime) / Globals.Globals.DEFAULT_PPU);
			yield return null;
		}
	}

	/// <summary>
	/// Blinks the spotlight on the barge, then aims it at the player. The loop works on
	/// this.spotlight, the spawned instance assigned by its callers.
	/// </summary>
	IEnumerator SpotLightFollow(LightSource_SpotCone spotlight) {
		spotTarget = Vector3.zero;

		this.spotlight.gameObject.SetActive(false);
		int blinkCount = 4;
		// Trace: hidden for 1 s, on after that with a sound, 0.55 s later off, 0.3 s later on, and
		// the loop exits after 0.35 s more. The entry at index 0 is used only for the first wait.
		float[] timeouts = new float[] { 1f, 0.55f, 0.3f, 0.35f };
		float timeout = timeouts[0];
		while (blinkCount > 0) {
			this.spotlight.UpdateMesh(scriptedVehicles[BARGE_ID].transform.position, Vector3.zero, 0.75f);

			timeout -= Time.deltaTime;
			if (timeout <= 0f) {
				blinkCount--;
				if (blinkCount > 0) {
					timeout = timeouts[timeouts.Length - blinkCount];
					this.spotlight.gameObject.SetActive(!this.spotlight.gameObject.activeSelf);
				}
				if (blinkCount == 3) {
					AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_SPOTLIGHT);
				}
			}

			yield return null;
		}
		this.spotlight.gameObject.SetActive(true);

		while (!killSpotlight) {
			// Aims at a point half a unit below and left of the player, eased by SPOTLIGHT_SPEED.
			spotTarget = Vector3.Lerp(spotTarget, ((Vector2)scriptedVehicles["player"].transform.position - Vector2.one * 0.5f), Time.deltaTime * SPOTLIGHT_SPEED);
			this.spotlight.UpdateMesh(scriptedVehicles[BARGE_ID].transform.position, spotTarget, 0.75f);
			yield return null;
		}
	}
}
