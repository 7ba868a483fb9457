/*
 * Scripts a rooftop boss fight against a helicopter, from the player's arrival on a rising
 * platform to the boss's crash and the end of the level. Start runs the coroutines in a fixed
 * order: Arrival and BossIntro only when no checkpoint is saved, then BossFight, then BossDeath
 * and FadeOut if the player is still alive. BossFight only chooses a phase and writes
 * helicopterTarget, and Update turns that target into physics forces every frame. The helicopter's
 * health stays invulnerable except inside GrenadeHit, which Update attaches to the players'
 * grenades. HelicopterHit changes the damage look and tightens the tuning fields that BossFight
 * reads, while reinforcements and grenade pickups come from coroutines running beside the fight.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Globals;
using StatsAndAchievements;

using CA = UnityEngine.Animator;
using C2 = UnityEngine.Collider2D;
using GO = UnityEngine.GameObject;
using SR = UnityEngine.SpriteRenderer;
using CAStates = Globals.AnimatorHashes.CharacterAnimator.States;
using CAParams = Globals.AnimatorHashes.CharacterAnimator.Parameters;
using GenericAnimator = Globals.AnimatorHashes.GenericAnimator;

using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using Input = UnityEngine.Input;

public class SceneScript_e1_l6_8_pirellone : SceneScript {

	/// <summary>
	/// Phases of the loop in BossFight. Idle is set only when the boss dies, and BossFight has no
	/// case for it.
	/// </summary>
	private enum BossPhases {
		Idle,
		SeekAndDestroy,
		Bombrun,
		Wait
	}

	/// <summary>
	/// HELICOPTER_OSCILATION_SPEED and HELICOPTER_MOVEMENT_TOLERANCE_H are also read as plain
	/// numbers elsewhere: as an arrival distance, an aim offset, a fall acceleration, explosion
	/// offsets and a camera shake argument.
	/// </summary>
	private const float PLATFORM_SPEED = 0.15f;
	private const float HELICOPTER_MOVEMENT_TOLERANCE_H = 3.5f; 
	private const float HELICOPTER_MOVEMENT_SPEED = 4.0f;
	private const float HELICOPTER_OSCILATION_AMOUNT = 0.15f;
	private const float HELICOPTER_OSCILATION_SPEED = 0.75f;
	/// <summary>
	/// Base health before scaling. InitialSetup clamps the scaled value to the range 100 to 250.
	/// </summary>
	private const int BOSS_HIT_POINTS = 100;
	/// <summary>
	/// In this class it is read only as the number of explosion sprites in each
	/// HelicopterExplosions burst.
	/// </summary>
	private const int BOSS_GRENADE_HITS_TO_KILL = 10;
	private const float BOSS_AIM_PRECISION = 0.15f;
	private const float BOSS_WAIT_AFTER_BOMB_HIT = 3.0f;
	private const float BOSS_WAIT_AFTER_BOMB_RUN = 3.0f; 

	/// <summary>
	/// Written by BossIntro, BossFight, GrenadeHit and BossDeath, and read only by the switch in
	/// BossFight.
	/// </summary>
	private BossPhases currentBossPhase;

	private GO helicopter;
	/// <summary>
	/// World position the helicopter is pushed toward by Update. The coroutines set it, and nothing
	/// moves the helicopter directly while it is alive.
	/// </summary>
	private Vector2 helicopterTarget;
	private Rigidbody2D helicopterRigidBody;
	/// <summary>
	/// Body sprites indexed by damage phase. The array length also sets how many phases
	/// HelicopterHit can reach.
	/// </summary>
	public Sprite[] helicopterIntegrityStatus;
	private GameCharacter dummyCharacter;
	/// <summary>
	/// Highest damage phase shown so far. It only increases, so each sprite swap and its effects
	/// happen once.
	/// </summary>
	private int helicopterDamagePhase = 0;
	private Transform helicopterDust_root;
	private ParticleSystem.EmissionModule helicopterDust_bottom;
	private ParticleSystem.EmissionModule helicopterDust_top;

	private CharacterInput africanaInput;
	public WeaponData bossWeaponData;
	public ThrowableData bossThrowableData;

	/// <summary>
	/// The variableParam fields drive the reload-count rules in BossFight. HelicopterHit changes
	/// them each time a new damage phase is reached.
	/// </summary>
	private int variableParam_ReloadsBeforeGrenade = 3; 
	private int variableParam_SeekAndDestroyCyclesBeforeBomRun = 2; 
	private int variableParam_ReloadsCyclesBeforeReinforcementEntry = 1;
	private float variableParam_BombRunDuration = 8f;

	/// <summary>
	/// Seconds left in the Wait phase. The BOSS_WAIT constants set it, and the Wait case counts it
	/// down one frame at a time.
	/// </summary>
	private float BossWaitTime;

	public GO fallingBurntBodyProp;
	public Sprite[] doorFrames;
	public CharacterSpawner[] reinforcements;
	/// <summary>
	/// Stays null until the first reinforcement request. True means the left door. It flips only
	/// after an entry actually starts, so the doors take turns.
	/// </summary>
	private bool? reinforcementPositionSwitch;
	/// <summary>
	/// Reinforcements spawned through each door. BossFight removes the dead ones and blocks new
	/// entries on a side while any of its members are alive.
	/// </summary>
	private List<GameCharacter> spawnedReinforcements_Left = new List<GameCharacter>();
	private List<GameCharacter> spawnedReinforcements_Right = new List<GameCharacter>();
	public PickablePowerup_Throwable grenadePowerup;

	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	/// <summary>
	/// Without a saved checkpoint it plays the arrival and intro and then saves checkpoint 1. A
	/// resumed run skips straight to the fight after a short pause.
	/// </summary>
	IEnumerator Start() {
		yield return base.Initialize(SceneType.FootScene);
		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue) {
			yield return Arrival();
			yield return BossIntro();
			FootSceneInitializer.SaveCheckpoint( playerCharacter.transform.position, 1);
		} else {
			if (scriptedObjects["platform"].transform.Find("Cable") != null)
				scriptedObjects["platform"].transform.Find("Cable").gameObject.SetActive(false);
			yield return new WaitForSeconds(1.5f);
		}
		yield return BossFight();
		// BossFight also returns when the boss survives, so this check leaves the death sequence
		// and level completion to a player who is still alive.
		if (playerCharacter.Health.HitPoints > 0) {
			yield return BossDeath();
			yield return FadeOut();
			StartCoroutine(LevelCompletion(7, nextLevelDescriptor));
		}
	}

	/// <summary>
	/// Caches the scripted objects and helicopter parts that the other coroutines and Update depend
	/// on. It also sets up the boss health and weapons and starts one grenade gift per vent area.
	/// </summary>
	protected override IEnumerator InitialSetup () {
		FindObjectsByName(
			"helicopter",
			"roofDoor_L",
			"roofDoor_R",
			"platform"
		);
		helicopter = scriptedObjects["helicopter"];
		helicopterRigidBody = helicopter.GetComponent<Rigidbody2D>();
		helicopterDust_root = helicopter.transform.Find("Dust");
		helicopterTarget = helicopter.transform.position;
		if (helicopterDust_root != null) {
			// Child index 1 is taken as the top dust emitter and index 0 as the bottom one. Update
			// switches each of them on and off separately.
			helicopterDust_top = helicopterDust_root.GetChild(1).GetComponent<ParticleSystem>().emission;
			helicopterDust_bottom = helicopterDust_root.GetChild(0).GetComponent<ParticleSystem>().emission;
		}

		dummyCharacter = helicopter.GetComponent<GameCharacter>();
		// Health is the base times the difficulty factor, doubled when a sidekick is present, then
		// clamped. For example, a factor of 1.5 with a sidekick gives 300, which is clamped to
		// 250. A factor of 0.8 alone gives 80, which is raised to 100.
		int hitPoints = (int)Mathf.Clamp(BOSS_HIT_POINTS * GameSettings.GetDifficultyFactor() * (FindSidekick() != null ? 2 : 1), BOSS_HIT_POINTS, 2.5f * BOSS_HIT_POINTS);
		dummyCharacter.LoadData(new CharacterData() {
			hitPoints = hitPoints,
			allowInstantKill = false
		});
		// HelicopterHit is attached to OnPlayerHit. Marking the health invulnerable here means
		// GrenadeHit's short unlock is the only damage path this class opens.
		dummyCharacter.OnPlayerHit += HelicopterHit;
		dummyCharacter.Health.Invulnerable = true;

		africanaInput = helicopter.transform.Find("Boss05").GetComponent<CharacterInput>();
		africanaInput.ChangeWeapon(bossWeaponData);
		africanaInput.SetThrowableWeapon(bossThrowableData);
		africanaInput.aimPrecision = BOSS_AIM_PRECISION;

		// Waits one frame before searching for covers, so the tagged cover objects are found after
		// this frame's setup.
		yield return null;

		// Gift grenades to players
		var vents = new List<CoverObject>[4];
		var ventsGiftAreas = new Vector2[] {
			new Vector2(-1.8f, -2f),
			new Vector2(2.05f, -2f),
			new Vector2(-1.8f, 1.95f),
			new Vector2(2.05f, 1.95f)
		};

		// Groups the destroyable covers by their distance to four fixed points, within a squared
		// distance of 3 (about 1.73 units). A cover close to two points is added to both lists.
		foreach (var cover_GO in GO.FindGameObjectsWithTag(TagDictionary.COVER)) {
			var cover = cover_GO.GetComponent<CoverObject>();
			if (cover != null && cover.destroyable) {
				for (int i = 0; i < 4; i++) {
					if (((Vector2)cover_GO.transform.position - ventsGiftAreas[i]).sqrMagnitude < 3f) {
						if (vents[i] == null)
							vents[i] = new List<CoverObject>();
						
						vents[i].Add(cover_GO.GetComponent<CoverObject>());
					}
				}
			}
		}
		// vents[i] is read without a null check, so each of the four areas must contain at least
		// one destroyable cover. One cover is picked at random from each area.
		for (int i = 0; i < 4; i++)
			StartCoroutine(GiftGrenade(vents[i][Random.Range(0, vents[i].Count)]));
	}

	/// <summary>
	/// Raises the player on the platform, plays a vault onto the roof, walks the player forward a
	/// little and then hands control back.
	/// </summary>
	private IEnumerator Arrival() {
		EnableCameraCursorTarget(false, false);
		// The platform is placed at a fixed height and the camera snaps to it before the rise
		// begins.
		scriptedObjects["platform"].transform.position = new Vector3( scriptedObjects["platform"].transform.position.x, -4.15f, scriptedObjects["platform"].transform.position.z);
		mapEngine.SnapToPosition(scriptedObjects["platform"].transform.position);
		if (scriptedObjects["platform"].transform.Find("Cable") != null)
			scriptedObjects["platform"].transform.Find("Cable").gameObject.SetActive(false);
		// Keeps the camera's vertical distance to the platform, so the camera follows the rise
		// without jumping.
		var cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
		if (!playerCharacter.CharacterInput.GunDrawn)
			playerCharacter.CharacterInput.DrawGun();
		// At 0.15 units per second, the rise from -4.15 to -3.9 takes about 1.7 seconds. The
		// player is pinned to the platform every frame during it.
		do {
			scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
			playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f, 0.2f, 0f);
			mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y + cameraOffset));
			yield return null;
		} while (scriptedObjects["platform"].transform.position.y < -3.9f);
		yield return new WaitForSeconds(0.2f);
		// The vault lasts until the feet have risen 0.5 units above their start, or until 4
		// seconds have passed.
		var startingY = playerCharacter.CharacterInput.FootPosition.y;
		var elapsed = 0f;
		playerCharacter.CharacterInput.currentAxis = Vector3.up;
		playerCharacter.CharacterInput.EnableFootCollision(false);
		playerCharacter.CharacterInput.Animator.Play(CAStates.Vaulting, 0);
		playerCharacter.CharacterInput.Animator.Play(CAStates.Vaulting, 1);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1f);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0f);
		while (playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f && elapsed < 4f) {
			playerCharacter.CharacterInput.Animator.SetBool(CAParams.ContinueVault, true);
			playerCharacter.CharacterInput.Animator.SetBool(CAParams.DuckingButtonPressed, true);
			// Sorting order 1 keeps the player drawn over the roof edge during the climb. It drops
			// to 0 once the feet are 0.375 units up.
			if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0) {
				if (playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.375f) {
					playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
					playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
				}
			}
			elapsed += Time.deltaTime;
			yield return null;
		}
		// If the timeout ends the vault early, the body is moved so the feet sit exactly 0.5 units
		// above where they started.
		if (playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f)
			playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY + 0.5f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y), playerCharacter.transform.position.z);
		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(CAParams.ContinueVault, false);
		playerCharacter.CharacterInput.Animator.SetBool(CAParams.DuckingButtonPressed, false);
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
		playerCharacter.CharacterInput.EnableFootCollision(true);
		// Enemies are given back their normal control only after the player has landed on the
		// roof.
		foreach (var go in GO.FindGameObjectsWithTag(TagDictionary.ENEMY)) {
			var gc = go.GetComponent<GameCharacter>();
			if (gc != null) {
				gc.CharacterInput.RestoreFromScriptedMode();
			}
		}
		elapsed = 0f;
		// Walks the player upward at half input until the feet pass -2.65, with a 3 second cap.
		while (playerCharacter.CharacterInput.FootPosition.y < -2.65f && elapsed < 3f) {
			playerCharacter.CharacterInput.currentAxis = Vector2.up * 0.5f;
			elapsed += Time.deltaTime;
			yield return null;
		}
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		// Aims 0.75 units up and to the right of the player before input is restored.
		playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(HELICOPTER_OSCILATION_SPEED,HELICOPTER_OSCILATION_SPEED, 0f));
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		EnableCameraCursorTarget(true, true);
		yield return null;
	}

	/// <summary>
	/// Brings the helicopter above the player, plays the three-line conversation, and only then
	/// sets the first attack phase.
	/// </summary>
	private IEnumerator BossIntro() {
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		helicopterTarget = playerCharacter.transform.position + Vector3.up * 3f;
		// Update does the moving. This loop just waits until the helicopter is within 0.75 units
		// of a point 3 units above the player.
		while (((Vector2)helicopter.transform.position - helicopterTarget).magnitude > HELICOPTER_OSCILATION_SPEED)
			yield return null;
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() {
				left = false,
				portraitID = "africana",
				localizedTextID = "sceneScript_e1_l6_6_pirellone-03"
			},
			new MotionComicRPGConvo.RPGCOnvoData() {
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l6_6_pirellone-04"
			},
			new MotionComicRPGConvo.RPGCOnvoData() {
				left = false,
				portraitID = "africana",
				localizedTextID = "sceneScript_e1_l6_6_pirellone-05"
			}
		}, () => waitConvo = false);
		// The conversation's completion callback clears waitConvo, which ends this wait.
		while (waitConvo)
			yield return null;
		yield return new WaitForSeconds(0.5f);
		currentBossPhase = BossPhases.SeekAndDestroy;
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		yield return new WaitForSeconds(0.5f);
	}

	/// <summary>
	/// Runs the boss until its health reaches zero. Each pass reads the current phase, acts on it
	/// and yields one frame, although the Bombrun case yields many frames itself.
	/// </summary>
	private IEnumerator BossFight () {
		if (SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != 5)
			SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic("mus_level_06", 5);
		currentBossPhase = BossPhases.SeekAndDestroy;
		SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("africana", dummyCharacter);
		if (!africanaInput.GunDrawn)
			africanaInput.DrawGun(null, true);

		int reloadCyclesCount = 0;
		bool bombRequest = false;
		var roofAccessTowers = FindObjectsByName("roofAccessTower", "roofAccessTower");
		// Shots from the boss pass through the roof access towers and through every helicopter
		// collider, including inactive ones.
		africanaInput.IgnoredCollidersWhenFiring = new List<C2>();
		for (int i = 0; i < roofAccessTowers.Length; i++)
			africanaInput.IgnoredCollidersWhenFiring.Add(roofAccessTowers[i].GetComponent<MapObject>().solidArea);
		foreach (var helicopterCollider in helicopter.GetComponentsInChildren<Collider2D>(true))
			africanaInput.IgnoredCollidersWhenFiring.Add(helicopterCollider);
		
		while (dummyCharacter.Health.HitPoints > 0) {
			var bossToPlayerVector = (Vector2)(playerObject.transform.position - africanaInput.transform.position);
			switch (currentBossPhase) {
				case BossPhases.SeekAndDestroy:
					// The boss aims and fires only while the player is below it and within 3.5
					// units horizontally. Otherwise it looks straight down.
					if (bossToPlayerVector.y < 0 && Mathf.Abs(bossToPlayerVector.x) <= HELICOPTER_MOVEMENT_TOLERANCE_H) {
						africanaInput.SetLookingDirection(Mathf.Atan2(bossToPlayerVector.y, bossToPlayerVector.x));
						africanaInput.SetAimTarget(playerCharacter.transform);
						// Animator layer 2 must be in the GunReady state, so firing, reloading and
						// throwing wait for the current gun animation to finish.
						if (africanaInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == CAStates.GunReady) {
							if (!bombRequest) {
								if (africanaInput.AmmoCount > 0)
									africanaInput.FireGun();
								else {
									africanaInput.Animator.SetTrigger(CAParams.Reload);
									africanaInput.Animator.ResetTrigger(CAParams.Shoot);
									// Reloads are counted to schedule events. With the default
									// values, every reload asks for reinforcements. The 3rd reload
									// sets a grenade request if health is at or below 75%. The 6th
									// reload resets the count, starts a bomb run if health is at
									// or below 55%, and asks for reinforcements again.
									reloadCyclesCount = reloadCyclesCount + 1;
									bool spawnReinforcementRequest = false;
									if (reloadCyclesCount % variableParam_ReloadsCyclesBeforeReinforcementEntry == 0) {
										spawnReinforcementRequest = true;
									}
									if (reloadCyclesCount % variableParam_ReloadsBeforeGrenade == 0) {
										if (reloadCyclesCount / variableParam_ReloadsBeforeGrenade >= variableParam_SeekAndDestroyCyclesBeforeBomRun) {
											reloadCyclesCount = 0;
											if (dummyCharacter.Health.Percentage <= 0.55f) {
												currentBossPhase = BossPhases.Bombrun;
											}
											spawnReinforcementRequest = true;
										} else if (dummyCharacter.Health.Percentage <= 0.75f) {
											bombRequest = true;
										}
									}
									if (spawnReinforcementRequest) {
										// The first side is picked by the player's x: at 0 or less
										// the left door opens first.
										if (!reinforcementPositionSwitch.HasValue) {
											reinforcementPositionSwitch = (playerCharacter.transform.position.x <= 0f) ? true : false;
										}
										if (reinforcementPositionSwitch.Value) {
											// The loop walks backwards so RemoveAt does not skip
											// entries. A single living member is enough to cancel
											// the request.
											for (int i = spawnedReinforcements_Left.Count - 1; i >= 0; i--) {
												if (spawnedReinforcements_Left[i].Health.HitPoints > 0)
													spawnReinforcementRequest = false;
												else
													spawnedReinforcements_Left.RemoveAt(i);
											}
										} else {
											for (int i = spawnedReinforcements_Right.Count - 1; i >= 0; i--) {
												if (spawnedReinforcements_Right[i].Health.HitPoints > 0)
													spawnReinforcementRequest = false;
												else
													spawnedReinforcements_Right.RemoveAt(i);
											}
										}

										if (spawnReinforcementRequest) {
											StartCoroutine(ReinforcementEntry(reinforcementPositionSwitch.Value));
											reinforcementPositionSwitch = !reinforcementPositionSwitch;
										}
									}
								}
							} else {
								// A pending grenade request replaces the next shot with a quote
								// and a throw.
								SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(
									africanaInput.gameObject,
									Vector2.up * 0.8f,
									Vector2.zero,
									I2.Loc.ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l6_6_pirellone-00"),
									3f,
									null
								);
								africanaInput.Throw();
								bombRequest = false;
							}
						}
					} else
						africanaInput.SetLookingDirection(Mathf.PI * 1.5f);
					helicopterTarget = playerCharacter.transform.position + Vector3.up * 3f;
					break;
					// The whole bomb run runs inside this case, yielding frame by frame. The outer
					// loop does not see phase changes from GrenadeHit until it finishes.
					case BossPhases.Bombrun:
						// First flies to 2 units past the camera edge on the player's side of the
						// camera center, at the player's height plus 3.
						helicopterTarget = new Vector2(playerCharacter.transform.position.x > mapEngine.MapCamera.transform.position.x ? GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x + 2f : GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x - 2f, playerCharacter.transform.position.y + 3f);
						var elapsed = 0f;
						// The approach ends within 1 unit of the target, after 4 seconds, or when
						// the boss dies.
						while (((Vector2)helicopter.transform.position - helicopterTarget).magnitude > 1f && elapsed < 4f && dummyCharacter.Health.HitPoints > 0) {
							yield return null;
							elapsed += Time.deltaTime;
						}
						if (dummyCharacter.Health.HitPoints > 0) {
							SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(
								africanaInput.gameObject,
								Vector2.up * 0.8f,
								Vector2.zero,
								I2.Loc.ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l6_6_pirellone-01"),
								4f,
								null
							);
						}
						elapsed = 0f;
						float bombInterval = 0f;
						while (elapsed < variableParam_BombRunDuration && dummyCharacter.Health.HitPoints > 0) {
							// The target is always the edge opposite the helicopter's current side
							// of the camera center. It flips every time the helicopter crosses the
							// center, which makes it sweep back and forth.
							helicopterTarget = new Vector2(helicopter.transform.position.x > mapEngine.MapCamera.transform.position.x ? GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x - 2f : GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x + 2f, playerCharacter.transform.position.y + 3f);
							yield return null;
							elapsed += Time.deltaTime;
							bombInterval += Time.deltaTime;
							// Throws at most one bomb every 0.5 seconds, and only when the
							// helicopter is more than 1 unit above the player. An 8 second run
							// allows up to 16 throws.
							if (bombInterval >= 0.5f) {
								if (helicopter.transform.position.y > playerCharacter.transform.position.y + 1f) {
									africanaInput.SetAimTarget(playerCharacter.transform);
									africanaInput.Throw();
								}
								bombInterval = 0f;
							}
						}
						// Any run ends in a 3 second Wait, even one that a grenade hit had already
						// switched to Wait.
						BossWaitTime = BOSS_WAIT_AFTER_BOMB_RUN;
						currentBossPhase = BossPhases.Wait;
						break;
				// Counts down one frame at a time. When the time runs out the boss reloads and
				// starts seeking again, while the helicopter keeps hovering above the player.
				case BossPhases.Wait:
					BossWaitTime -= Time.deltaTime;
					if (BossWaitTime <= 0f) {
						africanaInput.ReloadGun();
						BossWaitTime = 0f;
						currentBossPhase = BossPhases.SeekAndDestroy;
					}
					helicopterTarget = playerCharacter.transform.position + Vector3.up * 3f;
					break;
			}
			yield return null;
		}
	}

	/// <summary>
	/// Stops player and enemy control, starts the endless explosions and the falling pilot, then
	/// drops the helicopter until it is below the background.
	/// </summary>
	private IEnumerator BossDeath() {
		playerCharacter.Health.Invulnerable = true;
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
		StartCoroutine(HelicopterExplosions(true));
		StartCoroutine(FallingBody());
		currentBossPhase = BossPhases.Idle;
		StatsManager.SetAchievementStatus(AchievementDictionary.IDs.BOSS_KILL_AFRICANA, true);

		// Drifts toward the map center: from positive x it falls to the left, otherwise to the
		// right.
		var fallDir = helicopter.transform.position.x > 0 ? -1 : 1;
		var fallSpeed = 0f;
		helicopterDust_root.gameObject.SetActive(false);
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.HolsterGun();
		foreach (var go in GO.FindGameObjectsWithTag(TagDictionary.ENEMY)) {
			if (go.GetComponent<CharacterInput>() != null) {
				go.GetComponent<CharacterInput>().SwitchToScriptedMode();
				go.GetComponent<CharacterInput>().SetOvelayColor(Color.clear, true);
			}
		}
		// Update stops pushing once health is zero, so this loop moves the transform directly. The
		// fall speed grows by 0.75 units per second each second.
		while (helicopter.transform.position.y > mapEngine.backgroundBounds.bounds.min.y - 3f) {
			helicopter.transform.Translate(new Vector2(fallDir, -fallSpeed) * Time.deltaTime);
			fallSpeed += Time.deltaTime * HELICOPTER_OSCILATION_SPEED;
			yield return null;
		}
		helicopter.gameObject.SetActive(false);
		Destroy(helicopter.gameObject);

		yield return null;
	}

	/// <summary>
	/// Spawns one burst of explosion sprites spaced 0.05 seconds apart, then pauses for 0.5
	/// seconds. With final set, it repeats until the helicopter is destroyed or inactive.
	/// </summary>
	private IEnumerator HelicopterExplosions(bool final) {
		do {
			for (int i = 0; i < BOSS_GRENADE_HITS_TO_KILL; i++) {
				if (helicopter != null) {
					var fxPosition = helicopter.transform.position + new Vector3(HELICOPTER_OSCILATION_SPEED + i * Mathf.Sin(i * 2) * 0.25f, -Mathf.Sin(i * 2) * 0.5f, 0f);
					SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, helicopter, fxPosition, 3f);
				}
				yield return new WaitForSeconds(0.05f);
			}
			yield return new WaitForSeconds(0.5f);
		} while (final && helicopter != null && helicopter.gameObject.activeSelf);
	}

	/// <summary>
	/// Animates the door open, walks the reinforcements out one by one, then plays the door frames
	/// in reverse to close it.
	/// </summary>
	private IEnumerator ReinforcementEntry(bool left) {
		var doorRenderer = left ? scriptedObjects["roofDoor_L"].GetComponent<SR>() : scriptedObjects["roofDoor_R"].GetComponent<SR>();
		var frame = 0;
		while (frame < doorFrames.Length) {
			doorRenderer.sprite = doorFrames[frame];
			yield return new WaitForSeconds(0.1f);
			frame++;
		}
		yield return new WaitForSeconds(0.25f);
		// The count grows with the damage taken. For example, with 3 spawners and 40% health left,
		// 0.6 times 3 gives 1.8, which rounds to 2. The result is clamped between 1 and the
		// spawner count, and row i uses spawner i.
		int enemiesCount = Mathf.RoundToInt(Mathf.Clamp((1f - dummyCharacter.Health.Percentage) / (1f / reinforcements.Length), 1f, reinforcements.Length));
		int enemiesMultipler = (FindSidekick() != null) ? 2 : 1;
		for (int i = 0; i < enemiesCount; i++) {
			for (int j = 0; j < enemiesMultipler; j++) {
				// Spawning stops once the boss is dead or gone, but the 0.5 second pauses still
				// run.
				if (helicopter != null && helicopter.gameObject.activeSelf && dummyCharacter.Health.HitPoints > 0) {
					var enemy = reinforcements[i].SpawnSingle();
					enemy.transform.SetParent(mapEngine.objectsRoot.transform);
					enemy.CharacterInput.DrawGun();
					enemy.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
					if (FindSidekick() != null)
						enemy.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1f;
					enemy.CharacterInput.SwitchToScriptedMode();
					enemy.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f);
					// Each enemy appears at the door, is invulnerable with foot collision off, and
					// walks down until its feet pass 1 unit below the door. Each row walks a
					// further FootRadius, and the second copy of a pair drifts sideways by 0.25
					// input.
					enemy.transform.position = doorRenderer.transform.position + new Vector3(0f, 0f, 0f);
					yield return null;
					enemy.CharacterInput.EnableFootCollision(false);
					enemy.Health.Invulnerable = true;
					while (enemy.CharacterInput.FootPosition.y > doorRenderer.transform.position.y - 1 - i * enemy.CharacterInput.FootRadius) {
						enemy.CharacterInput.currentAxis = new Vector2(j * 0.25f, -1);
						yield return null;
					}
					enemy.CharacterInput.currentAxis = Vector2.zero;
					enemy.CharacterInput.EnableFootCollision(true);
					enemy.Health.Invulnerable = false;
					enemy.CharacterInput.RestoreFromScriptedMode();
					enemy.CharacterInput.AIBrain.MovementBehaviour = ArtificialIntelligence.DataStructures.MovementBehaviours.Patrol;
					// Dead reinforcements clear their bodies. Only the last row drops a grenade
					// pickup, which gives the players another grenade to throw.
					enemy.OnDeath += (GameCharacter c2) => {
						c2.CharacterInput.StartCoroutine(c2.CharacterInput.ClearBody());
					};
					if (i == enemiesCount - 1)
						enemy.OnDeath += SpawnGrenade;
					if (left)
						spawnedReinforcements_Left.Add(enemy);
					else
						spawnedReinforcements_Right.Add(enemy);
				}
				yield return new WaitForSeconds(0.5f);
			}
		}
		yield return new WaitForSeconds(0.25f);
		frame = doorFrames.Length - 1;
		while (frame >= 0) {
			doorRenderer.sprite = doorFrames[frame];
			yield return new WaitForSeconds(0.1f);
			frame--;
		}
		yield return null;
	}

	/// <summary>
	/// Replaces the pilot with a burnt-body prop and drops it to a landing height chosen from its
	/// position, with the camera zoomed in and following it.
	/// </summary>
	private IEnumerator FallingBody() {
		africanaInput.gameObject.SetActive(false);
		var fallingBody = Instantiate<GO>(fallingBurntBodyProp, helicopter.transform.position + new Vector3(0.6f, 0f, 0f), Quaternion.identity, mapEngine.objectsRoot.transform);
		fallingBody.GetComponent<MapObjectBehaviour>().heightOffset = helicopter.GetComponent<MapObjectBehaviour>().heightOffset + 0.5f;
		var fallingBodyAnimator = fallingBody.GetComponent<Animator>();
		fallingBodyAnimator.SetInteger(GenericAnimator.Parameters.LoopSelector, 1);
		AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_CHARACTERS_DEATH, playerCharacter.transform.position, AudioHelper.PARAMETER_NAME_CHARACTER_GENDER, 1f);
		// The landing height starts 3 units below the body and is capped at 6.05. Near either side
		// edge, a positive value becomes a fixed height, otherwise the background bottom.
		var impactPoint = fallingBody.transform.position.y - 3;
		if (impactPoint > 6.05f) {
			impactPoint = 6.05f;
		}
		if (fallingBody.transform.position.x > 7.94) {
			if (impactPoint > 0) {
				impactPoint = 2.89f;
			} else {
				impactPoint = mapEngine.backgroundBounds.bounds.min.y;
			}
		} else if (fallingBody.transform.position.x < -8.75) {
			if (impactPoint > 0) {
				impactPoint = 2.42f;
			} else {
				impactPoint = mapEngine.backgroundBounds.bounds.min.y;
			}
		} 
		// Heights between -0.585 and 1.74 are snapped to one end. For example, a body at y 4 gives
		// 1, which is 0.648 or more and so becomes 1.74. A body at y 2 gives -1, which is left
		// unchanged.
		if (impactPoint > -0.585 && impactPoint < 1.74) {
			if (impactPoint < 0.648f) {
				impactPoint = -0.585f;
			} else {
				impactPoint = 1.74f;
			}
		} 
		// Landing heights that are too low, or bodies too far out horizontally, fall to the
		// background bottom, which skips the impact below.
		if (impactPoint < -2.915 || fallingBody.transform.position.x < -10.52f || fallingBody.transform.position.x > 9.41f) {
			impactPoint = mapEngine.backgroundBounds.bounds.min.y;
		}
		 
		// ChangeCameraZoom with X4 sets the target size. That size is read back and then eased in
		// from the old size over about 0.5 seconds.
		var cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X4);
		var cameraSize_to = mapEngine.MapCamera.orthographicSize;
		var zoomProgress = 0f;
		EnableCameraCursorTarget(false, false);
		var fallingSpeed = 0.2f;
		while (fallingBody.transform.position.y > impactPoint) {
			fallingBody.transform.Translate(Vector2.down * Time.deltaTime * fallingSpeed);
			fallingSpeed += Time.deltaTime * 4.6f;
			mapEngine.SetTarget(fallingBody.transform.position + Vector3.down);
			if (zoomProgress < 1f) {
				mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, zoomProgress));
				zoomProgress += Time.deltaTime * 2f;
			}
			yield return null;
		}
		// Only a real landing plays the impact animation and damages destroyable covers within
		// about 1.66 units, the square root of 2.75.
		if (impactPoint != mapEngine.backgroundBounds.bounds.min.y) {
			fallingBodyAnimator.SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
			fallingBodyAnimator.SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);
			fallingBody.GetComponent<MapObjectBehaviour>().heightOffset = 0.5f;
			foreach (Transform t in mapEngine.objectsRoot.transform) {
				if ((fallingBody.transform.position - t.position).sqrMagnitude < 2.75f &&
					t.GetComponent<CoverObject>() != null && t.GetComponent<CoverObject>().destroyable) {
					t.GetComponent<CoverObject>().ApplyDamage(100f);
				}
			}
		}
		EnableCameraCursorTarget(true);
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(-1, false);
	}

	/// <summary>
	/// Waits until the chosen vent cover is gone or no longer tagged as cover, then drops a grenade
	/// pickup at the center of its foot area.
	/// </summary>
	private IEnumerator GiftGrenade(CoverObject cover) {
		if (cover == null)
			yield break;

		while (cover != null && cover.CompareTag(TagDictionary.COVER))
			yield return null;

		SpawnGrenade(cover.footArea.bounds.center);
	}

	/// <summary>
	/// Waits for the music callback, with a 20 second limit. If the wait did not time out, it zooms
	/// in on the player and fades to white. On a timeout it returns without either.
	/// </summary>
	private IEnumerator FadeOut() {
		bool syncMusic = true;
		bool timedOut = false;
		// syncMusic is cleared by the callback, and tOut reports whether the limit was reached.
		SingletonMonoBehaviour<MusicPlayer>.instance.WaitPlaybackTime(434000, 20f, (bool tOut) => {
			syncMusic = false;
			timedOut = tOut;
		});
		while (syncMusic)
			yield return null;

		if (!timedOut) {

			var cameraSize_from = mapEngine.MapCamera.orthographicSize;
			mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X4);
			var cameraSize_to = mapEngine.MapCamera.orthographicSize;
			var progress = 0f;
			mapEngine.DisableCameraBoundCheck = true;
			while (progress < 1f) {
				mapEngine.SetTarget(playerCharacter.transform.position);
				// At 4.5 per second the zoom finishes in about 0.22 seconds. Bound checks are
				// turned off so the camera can center on the player.
				progress += Time.deltaTime * 4.5f;
				mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
				yield return null;
			}
			SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.white, 10f);
			yield return new WaitForSeconds(1.0f);
		}
	}

	/// <summary>
	/// Clears the invulnerability that BossDeath gave the player.
	/// </summary>
	protected override void OnMapLeave () {
		base.OnMapLeave();
		playerCharacter.Health.Invulnerable = false;
	}

	/// <summary>
	/// Drives the helicopter by forces while it is alive. It also attaches GrenadeHit to the
	/// players' active grenades.
	/// </summary>
	private void Update() {
		if (helicopter != null && dummyCharacter.Health.HitPoints > 0) {
			// The pull points at the target and its strength is the distance capped at 4. At 10
			// units away the force is 4, and at 2 units away it is 2. A sine force adds a small
			// bob.
			helicopterRigidBody.AddForce((helicopterTarget - (Vector2)helicopter.transform.position).normalized * Mathf.Min((helicopterTarget - (Vector2)helicopter.transform.position).magnitude, HELICOPTER_MOVEMENT_SPEED));
			helicopterRigidBody.AddForce(Vector2.up * Mathf.Sin(Time.timeSinceLevelLoad * HELICOPTER_OSCILATION_SPEED) * HELICOPTER_OSCILATION_AMOUNT);
			// Eases the tilt toward the horizontal speed times -25 degrees, clamped to -17 to 10.
			// A speed of 0.5 gives -12.5 degrees.
			helicopter.transform.rotation = Quaternion.Lerp(helicopter.transform.rotation, Quaternion.Euler(0f, 0f, Mathf.Clamp(-helicopterRigidBody.velocity.x * 25f, -17f, 10f)), Time.deltaTime);
			if (helicopterDust_root != null) {
				helicopterDust_root.rotation = Quaternion.Euler(0f, 0f, -helicopter.transform.rotation.z);
				// Each dust emitter runs only while the helicopter is inside its own fixed
				// rectangle over the roof.
				helicopterDust_bottom.enabled = helicopter.transform.position.x > -10.2f && helicopter.transform.position.x < 8.9f && helicopter.transform.position.y > -1.52f && helicopter.transform.position.y < 5.3f;
				helicopterDust_top.enabled = helicopter.transform.position.x > -10.2f && helicopter.transform.position.x < 8.9f && helicopter.transform.position.y > -2.52f && helicopter.transform.position.y < 4.85f;
			}
		}
		// Only grenades with no OnCharacterHit handler are hooked, so a pooled grenade never gets
		// GrenadeHit twice.
		foreach (Transform t in SingletonMonoBehaviour<BulletManager>.instance.grenadePool.transform) {
			if (t.gameObject.activeSelf) {
				var thrWeapon = t.GetComponent<ThrowableWeapon>();
				if (thrWeapon != null && thrWeapon.OnCharacterHit == null) {
					if (thrWeapon.owner == playerObject || (FindSidekick() != null && thrWeapon.owner == FindSidekick().gameObject))
						thrWeapon.OnCharacterHit += GrenadeHit;
				}
			}
		}
	}

	/// <summary>
	/// Runs each time dummyCharacter raises OnPlayerHit. It turns blood sprays into bullet sparks
	/// with a ricochet sound, and moves the damage phase forward.
	/// </summary>
	private void HelicopterHit() {
		var bloodFX = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacter.gameObject);
		if (bloodFX != null) {
			bloodFX.DestroyPooled();
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacter.gameObject, bloodFX.transform.position, 2f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, bloodFX.transform.position);
		}
		// The phase is the lost fraction of health times the sprite count, rounded down. With 4
		// sprites and 60% health left, that is 0.4 times 4 = 1.6, so phase 1.
		var damagePhase = Mathf.FloorToInt((1f - dummyCharacter.Health.Percentage) * helicopterIntegrityStatus.Length);
		if (damagePhase > helicopterDamagePhase) {
			helicopter.transform.Find("Body").GetComponent<SR>().sprite = helicopterIntegrityStatus[Mathf.Clamp(damagePhase, 0, helicopterIntegrityStatus.Length - 1)];
			helicopterDamagePhase = damagePhase;
			StartCoroutine(HelicopterExplosions(false));
			if (damagePhase == 1 && helicopter.transform.Find("FX_Smoke") != null)
				helicopter.transform.Find("FX_Smoke").gameObject.SetActive(true);
			if (damagePhase == 2 && helicopter.transform.Find("FX_Sparkles") != null)
				helicopter.transform.Find("FX_Sparkles").gameObject.SetActive(true);
			// Each new phase makes bomb runs longer, capped at 10 seconds, so 8 becomes 10.
			// Grenade and bomb-run events also come sooner, with each count going down to a
			// minimum of 1.
			variableParam_BombRunDuration = Mathf.Min(variableParam_BombRunDuration * 1.25f, 10f);
			variableParam_ReloadsBeforeGrenade = Mathf.Max(variableParam_ReloadsBeforeGrenade - 1, 1);
			variableParam_SeekAndDestroyCyclesBeforeBomRun = Mathf.Max(variableParam_SeekAndDestroyCyclesBeforeBomRun - 1, 1);
			// Max with 4 gives 4 after the first phase, then 5, 6 and so on, so reinforcements
			// come after more and more reloads.
			variableParam_ReloadsCyclesBeforeReinforcementEntry = Mathf.Max(variableParam_ReloadsCyclesBeforeReinforcementEntry + 1, 4);
		}
	}

	/// <summary>
	/// The health is unlocked for a single HitHealth call of a tenth of StartingValue, rounded up,
	/// so ten hits remove at least StartingValue. Afterwards the boss is forced into a 3 second
	/// Wait.
	/// </summary>
	private void GrenadeHit(GameCharacter hitCharacter) {
		if (hitCharacter == dummyCharacter) {
			dummyCharacter.Health.Invulnerable = false;
			dummyCharacter.HitHealth(Mathf.CeilToInt(dummyCharacter.Health.StartingValue / 10f), Vector2.zero, Vector2.zero, true);
			dummyCharacter.Health.Invulnerable = true;
			mapEngine.ShakeCamera(12, HELICOPTER_MOVEMENT_TOLERANCE_H);
			SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(new Color(1f, 0.5f, 0.5f), 5f);
			StartCoroutine(HelicopterExplosions(false));
			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(
				africanaInput.gameObject,
				Vector2.up * 0.8f,
				Vector2.zero,
				I2.Loc.ScriptLocalization.Get(Localization.LocCategories.DIALOGUES + "sceneScript_e1_l6_6_pirellone-02"),
				3f,
				null
			);
			currentBossPhase = BossPhases.Wait;
			BossWaitTime = BOSS_WAIT_AFTER_BOMB_HIT;
		}
	}

	/// <summary>
	/// Used as an OnDeath handler, so the grenade pickup appears at the dead character's feet.
	/// </summary>
	private void SpawnGrenade(GameCharacter droppingCharacter) {
		var grenade = Instantiate<PickablePowerup_Throwable>(grenadePowerup, droppingCharacter.CharacterInput.FootPosition, Quaternion.identity, mapEngine.objectsRoot.transform);
	}

	/// <summary>
	/// Used by GiftGrenade to drop a grenade pickup at a fixed world position.
	/// </summary>
	private void SpawnGrenade(Vector2 position) {
		var grenade = Instantiate<PickablePowerup_Throwable>(grenadePowerup, position, Quaternion.identity, mapEngine.objectsRoot.transform);
	}
}
