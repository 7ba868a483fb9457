/*
 * Scripts a foot scene in which the players fight a boss who drives a tram. Start awaits a fixed
 * chain of coroutines: intro cutscene, fight loop, tram stop, driver outro and, if the player
 * survived, a closing arrival cutscene. InitialSetup spawns the tram and caches its two hidden hit
 * targets: one holds the tram's health and one stands for the driver. BossFight loads their
 * health, hooks hit and collision events to the feedback methods, and runs a per-frame phase
 * machine that sets the tram's speed and axis and starts shooting and floor-fire coroutines. These
 * coroutines share state through fields such as bossPhase, chargeIndex, fireIndex and the two
 * shooting flags. BossIntro reads bossVehicle at once, so the spawn callback must have run first.
 */
using UnityEngine;
using Globals;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l2_4_deposito : SceneScript {
	/// <summary>
	/// Head sprites picked by damage stage: index 0 is shown at full health and the last index at
	/// zero health (see TramHitFeedback).
	/// </summary>
	public Sprite[] tramDamagePhases;
	/// <summary>
	/// Controllers swapped onto the Driver's Animator: the no-gun one while driving, the gun one
	/// while CiroShooting fires, and the jump-out one for the intro and outro animations.
	/// </summary>
	public RuntimeAnimatorController boss_noGunAnimator;
	public RuntimeAnimatorController boss_gunAnimator;
	public RuntimeAnimatorController boss_jumpOutAnimator;
	// Showcase
	[Header("Showcase stuff")]
	public PickablePowerup_Weapon powerup_uzi;

	// Boss fight
	const float UPPER_BOUND = 0.23f;
	/// <summary>
	/// Street limits in world y. Floor edge colliders lying exactly at LOWER_BOUND are stretched in
	/// BossIntro. A player whose feet are at or above UPPER_BOUND is off the street, which sends
	/// the fight into ForcePlayerReturn and exposes them to floor fire.
	/// </summary>
	const float LOWER_BOUND = -1.3125f;

	/// <summary>
	/// The tram's health starts from 80 and is capped per player count before burst scaling. For
	/// example, two players with a difficulty factor of 1 get ceil(80 * 1.45) = 116; with a factor
	/// of 1.6 they get 186, which is capped to 180.
	/// </summary>
	const int BOSS_VEHICLE_HITPOINTS = 80;
	const int BOSS_VEHICLE_MAX_HITPOINTS_1P = 125;
	const int BOSS_VEHICLE_MAX_HITPOINTS_2P = 180;
	const float BOSS_VEHICLE_INVULNERABILITY_WINDOW = .25f;

	/// <summary>
	/// Speeds are signed along currentAxis, which is left during the fight, so a negative speed
	/// backs the tram to the right. Each hit takes off 0.3, clamped to [2.3, 3.25], and the fight
	/// loop adds back 0.2 per second up to the base.
	/// </summary>
	const float BOSS_VEHICLE_SPEED_BASE = 3.25f;
	const float BOSS_VEHICLE_SPEED_MINIMUM = 2.3f;
	const float BOSS_VEHICLE_SPEED_CHARGE = 4;
	const float BOSS_VEHICLE_SPEED_HIT_MALUS = 0.3f;
	const float BOSS_VEHICLE_SPEED_REVERSE = -2;

	const float BOSS_VEHICLE_SPEED_HIT_RECOVER = 0.2f;
	/// <summary>
	/// A charge is armed when the tram's left foot edge comes within 6 units of the next charge
	/// point. After the charge, the tram reverses until its edge is 4 units right of that point.
	/// </summary>
	const float BOSS_VEHICLE_CHARGE_DISTANCE = 6f;
	const float BOSS_VEHICLE_CHARGERETURN_DISTANCE = 4f;
	const float BOSS_VEHICLE_PLAYER_MINIMUM_DISTANCE = 4f;
	/// <summary>
	/// X positions in descending order, taken one by one through chargeIndex as the tram advances
	/// left; once all six are used, no more charges start.
	/// </summary>
	float[] chargePoints = new float[] { 14.2f, 5.25f, -3.71f, -12.9f, -21.65f, -28.43f };
	
	/// <summary>
	/// Damage dealt to the tram's health, not the driver's, each time the driver target is hit (see
	/// CiroHitFeedBack).
	/// </summary>
	const int BOSS_DRIVER_DAMAGEPOINTS = 8;
	const float BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS = .25f;
	const float BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS_HARD = .2f;
    /// <summary>
    /// Fight-loop phases. Normal can move to PrepareCharge, then Charging, then ReturnFromCharge.
    /// Normal can also move to TakeDistance, which ends in ReturnFromCharge. ReturnFromCharge goes
    /// back to Normal or to ForcePlayerReturn, which later goes back to Normal.
    /// </summary>
    enum BossPhase {
        Normal,
        PrepareCharge,
		Charging,
		ReturnFromCharge,
		ForcePlayerReturn,
		TakeDistance
    }

	/// <summary>
	/// Assigned in the SpawnVehicle callback; every coroutine after InitialSetup reads it.
	/// </summary>
	VehicleInput bossVehicle;
	/// <summary>
	/// Hidden character whose health is the tram's health. Its Percentage drives the damage stage,
	/// window breaking, shooting thresholds and the end of the fight.
	/// </summary>
	GameCharacter dummyCharacter;
	/// <summary>
	/// Character placed on the Driver; its hits are routed to CiroHitFeedBack.
	/// </summary>
	GameCharacter dummyCharacter_ciro;
	UI_HealthBar bossBar;
	/// <summary>
	/// Starts at Normal, the enum default; only BossFight changes it, and TramStop reads it to pick
	/// a braking rate.
	/// </summary>
	BossPhase bossPhase;
	/// <summary>
	/// Counts tram hits that pass the sprite-array and null checks; flashes and cracks are timed by
	/// its parity and by multiples of four.
	/// </summary>
	int tramHits = 0;
	int lastDamagePhase = 0;
    /// <summary>
    /// Index into chargePoints of the next charge; after a charge it is one past the charge just
    /// made.
    /// </summary>
    int chargeIndex = 0;
	/// <summary>
	/// Stops ForcePlayerReturn from lighting a second floor fire for the same charge until
	/// HandleFireDamage lowers it again.
	/// </summary>
	int fireIndex = 0;
    /// <summary>
    /// Level time of the last crash sound, used to limit crash sounds to one per second.
    /// </summary>
    float lastCollisionInstant = 0;
    /// <summary>
    /// Handshake with CiroShooting: setting abortCiroShooting makes the running shooting loop exit.
    /// ciroShootingRoutine stays true until that loop has reset the animator, so callers wait on it
    /// before starting another.
    /// </summary>
    bool abortCiroShooting = false;
    bool ciroShootingRoutine = false;

	// Unique strings
	readonly string TRAM_OBJECT_NAME = "bossTram";

	//---------------------------------------------------------------
	// Init -----------------------------------------------------
	//---------------------------------------------------------------
	IEnumerator Start() {
        // Each stage is awaited before the next, so the fight cannot begin before the intro has
        // put the players in the arena, and the outro starts only after TramStop has brought the
        // tram to rest.
        yield return base.Initialize(SceneType.FootScene);
		yield return BossIntro();
		yield return BossFight();
		yield return TramStop();
		yield return CiroOutro();
		
		// If the player died during the fight or outro, the scene ends here and the exit warp is
		// never opened.
		if (playerCharacter.Health.HitPoints > 0) {
			yield return TonyArrival();
			// Check if clear crate was cleared
			bool clear = false;
			// Looks for an active crate named "clearedCrate" lying left of the player; only the
			// first match is needed.
			foreach (Transform t in mapEngine.objectsRoot.transform) {
				if (playerCharacter.transform.position.x > t.position.x && t.name == "clearedCrate" && t.gameObject.activeSelf) {
					clear = true;
					break;
				}
			}
			
			// Clear the crates
			if (clear) {
				// The black flash covers the screen during the 0.7 second wait, so the crates
				// vanish while it is still near full strength.
				SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.black, 0.8f);
				yield return new WaitForSeconds(0.7f);
				ClearPath();
			}
			EnableWarpZone("exitPoint", true);
		}
   
		
	}

	protected override void OnMapLeave() {
		base.OnMapLeave();
		// Forces the gun away without waiting, so the player does not leave the map with it drawn.
		playerCharacter.CharacterInput.HolsterGun(null, true);
		// Kill rain sound
		AudioHelper.KillSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN);
	}

	//---------------------------------------------------------------
	// Feedbacks ------------------------------------------------------
	//---------------------------------------------------------------
	void TramHitFeedback() {
		// Handler for dummyCharacter.OnPlayerHit. It maps the tram's remaining health to a damage
		// stage, swaps the head sprite, turns the hit's blood effect into bullet-hit and crack
		// effects, and slows the tram during the Normal phase.
		int damageStage = 0;
		if (tramDamagePhases.Length > 0 && dummyCharacter != null) {
			tramHits++;
			// Stage grows as health drops. With five sprites and 60% health left: (1 - 0.6) * 4 =
			// 1.6, which rounds to stage 2.
			damageStage = Mathf.RoundToInt((1f - dummyCharacter.Health.Percentage) * (tramDamagePhases.Length - 1));
			// The clamp keeps the index inside the array even if Percentage falls outside 0..1.
			damageStage = Mathf.Clamp(damageStage, 0, tramDamagePhases.Length - 1);
			scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Body/Head").GetComponent<SpriteRenderer>().sprite = tramDamagePhases[damageStage];

			// Bullet hit
			PooledObject bulletHit = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacter.gameObject);
			if (bulletHit != null) {
				bulletHit.DestroyPooled();
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, scriptedObjects[TRAM_OBJECT_NAME].gameObject, bulletHit.transform.position, 2);
				// A white flash on every fourth counted hit.
				if (tramHits % 4 == 0) {
					SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, scriptedObjects[TRAM_OBJECT_NAME].gameObject, bulletHit.transform.position, 2);
				}
				
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_HIT, bulletHit.transform.position);

				bool doCrack = (tramHits % 2) == 0;
				// Cracks come on every second hit. An impact more than 2 units below the tram's
				// origin always leaves debris at the tram's base height. A higher impact gets
				// glass or debris with even odds, both placed at the impact's x.
				if (doCrack) {
					// Add crack below if too high
					if (bulletHit.transform.position.y < scriptedObjects[TRAM_OBJECT_NAME].transform.position.y - 2) {
						SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_TramDebries, scriptedObjects[TRAM_OBJECT_NAME].gameObject, new Vector2(bulletHit.transform.position.x, scriptedObjects[TRAM_OBJECT_NAME].transform.position.y - 1.7f - Random.Range(0, 0.1f)));
					} else if (Random.Range(0, 100) < 50) {
						SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, scriptedObjects[TRAM_OBJECT_NAME].gameObject, new Vector2(bulletHit.transform.position.x, scriptedObjects[TRAM_OBJECT_NAME].transform.position.y - 1.4f - Random.Range(0, 0.1f)), 2);
					} else {
						SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_TramDebries, scriptedObjects[TRAM_OBJECT_NAME].gameObject, new Vector2(bulletHit.transform.position.x, scriptedObjects[TRAM_OBJECT_NAME].transform.position.y - 1.7f - Random.Range(0, 0.1f)));
					}
				}
			}

			// Continuous damage effects
			if (damageStage > lastDamagePhase) {
				// Runs only when the stage rises, since lastDamagePhase is stored after this
				// block; a single hit that skips several stages still triggers one burst.
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, scriptedObjects[TRAM_OBJECT_NAME].gameObject, bulletHit != null ? bulletHit.transform.position : scriptedObjects[TRAM_OBJECT_NAME].transform.position, 2);
				mapEngine.ShakeCamera(8, 2);
				StartCoroutine(TramExplosions());
				scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Driver").GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, bulletHit != null ? bulletHit.transform.position : scriptedObjects[TRAM_OBJECT_NAME].transform.position);

				// In the upper half of stages each new stage switches off one headlight, the
				// second child first and then the first.
				if (damageStage >= tramDamagePhases.Length / 2) {
					if (bossVehicle.transform.Find("Headlights").transform.GetChild(1).gameObject.activeSelf) {
						bossVehicle.transform.Find("Headlights").transform.GetChild(1).gameObject.SetActive(false);
					} else {
						bossVehicle.transform.Find("Headlights").transform.GetChild(0).gameObject.SetActive(false);
					}
				}
			}
			// Scans every window, starting at a random index and wrapping around. It counts the
			// active windows and keeps the last active one in that order as the window to break.
			int windowsCount = scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Body/BreakableWindows").childCount;
			int randomIndex = Random.Range(0, windowsCount);
			BreakableProp breakableWindow = null;
			int checkedWindows = 0;
			for (int i = 0; i < windowsCount; i++) {
				if (scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Body/BreakableWindows").GetChild((i + randomIndex) % windowsCount).gameObject.activeSelf) {
					breakableWindow = scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Body/BreakableWindows").GetChild((i + randomIndex) % windowsCount).GetComponent<BreakableProp>();
					checkedWindows++;
				}
			} 
			// One window breaks per hit while the active windows outnumber health * 11. At 50%
			// health, 5.5 is the threshold, so hits keep breaking windows until 5 are left intact.
			if (checkedWindows > dummyCharacter.Health.Percentage * 11 && breakableWindow != null) {
				breakableWindow.Hit(Vector2.zero);
			}
			

			// Store last stage processed
			lastDamagePhase = damageStage;

			// Change speed a bit
			if (bossPhase == BossPhase.Normal) {
				// Only the Normal phase is slowed, so charges and reversals keep their scripted
				// speeds. For example, 3.25 drops to 2.95, and then to no less than 2.3.
				bossVehicle.speed = Mathf.Clamp(bossVehicle.speed - BOSS_VEHICLE_SPEED_HIT_MALUS, BOSS_VEHICLE_SPEED_MINIMUM, BOSS_VEHICLE_SPEED_BASE);
			}
		}
	}


	void CiroHitFeedBack() {

		// A hit on the driver costs the tram 8 health. The driver's own large health pool only
		// makes it a hit target.
		dummyCharacter.HitHealth(BOSS_DRIVER_DAMAGEPOINTS, Vector2.zero, Vector2.zero, true, true);

		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(new Color(1, 1, 1), 4.5f);

		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_DEATH, mapEngine.MapCamera.transform.position);

		// Any shooting coroutine is stopped when the driver is hit; this is skipped if the hit
		// emptied the tram's health.
		if (dummyCharacter.Health.HitPoints > 0) {
			abortCiroShooting = true;
		}

		// Change animation in case it's holding the gun
		if (scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Driver").GetComponent<Animator>().runtimeAnimatorController == boss_gunAnimator) {
			// The gun controller uses OneShotTrigger2 to play the flinch animation while the gun
			// is held.
			scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Driver").GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
		}
    }

    void TramCollisionFeedback(GameObject collidedObject) {
		// Only objects whose parent carries a MapObject react. The whole parent prop is switched
		// off, and three plank effects appear jittered around the contact point.
		if (collidedObject.transform.parent != null && collidedObject.transform.parent.GetComponent<MapObject>() != null) {
			collidedObject.transform.parent.gameObject.SetActive(false);
			SpriteFX.SpawnEffects(SpriteFX.FXType.HitEffect_WoodenPlank, gameObject, new Vector3[] {
				collidedObject.transform.position + new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.1f, 0.1f)),
				collidedObject.transform.position + new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.1f, 0.1f)),
				collidedObject.transform.position + new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.1f, 0.1f))
			});

            // The crash sound and the driver's reaction play at most once per second of level
            // time, however many props are hit.
            if (Time.timeSinceLevelLoad - lastCollisionInstant > 1.0f) {
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, collidedObject.transform.position);
				scriptedObjects["bossTram"].transform.Find("Driver").GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
				lastCollisionInstant = Time.timeSinceLevelLoad;
            }
		}
	}

	void StartFire() {
		// Search for closest spawn point
		float minDistance = float.MaxValue;
		// Finds the "oil" spot nearest the player and, separately, the one nearest the sidekick,
		// comparing squared distances to avoid square roots.
		float minDistance2 = float.MaxValue;
		Vector2? bestSpawn = null;
		Vector2? bestSpawn2 = null;
		// The "oil" entries are the objects InitialSetup registered with FindObjectsByName("oil",
		// "oil").
		foreach (KeyValuePair<string, GameObject> kg in scriptedObjects) {
			if (kg.Key.StartsWith("oil")) {
				if (((Vector2)playerCharacter.CharacterInput.FootPosition - (Vector2)kg.Value.transform.position).sqrMagnitude < minDistance) {
					bestSpawn = kg.Value.transform.position;
					minDistance = ((Vector2)playerCharacter.CharacterInput.FootPosition - (Vector2)kg.Value.transform.position).sqrMagnitude;
				}
				if (FindSidekick() != null) {
					if (((Vector2)FindSidekick().CharacterInput.FootPosition - (Vector2)kg.Value.transform.position).sqrMagnitude < minDistance2) {
						bestSpawn2 = kg.Value.transform.position;
						minDistance2 = ((Vector2)FindSidekick().CharacterInput.FootPosition - (Vector2)kg.Value.transform.position).sqrMagnitude;
					}
				}
			}
		}

		// Spawn effect
		if (bestSpawn != null) {
			if (bestSpawn2 != null) {
				// The sidekick's spot wins if it is closer to the sidekick than the player's spot
				// is to the player, or if it lies further right.
				if (minDistance2 < minDistance || bestSpawn2.Value.x > bestSpawn.Value.x) {
					bestSpawn = bestSpawn2;
				}
			}
			// A single list of persistent floor fires is shared by both HandleFireDamage
			// coroutines, so flames one of them removes are gone for the other too.
			List<PooledObject> flames = new List<PooledObject>();
			// Two explosions, then twelve small fires in a patch about 1.5 units wide and 0.45
			// units tall centred on the spot.
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MolotovExplosion, gameObject, bestSpawn.Value);
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MolotovExplosion, gameObject, bestSpawn.Value + new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(-0.15f, 0.15f)));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(-0.75f, Random.Range(0f, -0.15f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(-0.625f, Random.Range(-0.2f, -0.3f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(-0.5f, Random.Range(0f, -0.15f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(-0.25f, Random.Range(-0.1f, -0.2f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0, Random.Range(0, -0.15f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0.25f, Random.Range(-0.2f, -0.3f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0.5f, Random.Range(0f, -0.15f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0.625f, Random.Range(-0.2f, -0.3f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0.75f, Random.Range(0f, -0.15f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(-0.25f, Random.Range(0f, 0.15f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0, Random.Range(-0.2f, 0.1f))));
			flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire_persistent, gameObject, bestSpawn.Value + new Vector2(0.25f, Random.Range(0f, 0.15f))));
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, bestSpawn.Value);
			// One damage coroutine per character, both tied to the same spot and flame list.
			StartCoroutine(HandleFireDamage(playerCharacter, bestSpawn.Value, flames));
			if (FindSidekick() != null) {
				StartCoroutine(HandleFireDamage(FindSidekick(), bestSpawn.Value, flames));
			}
		}

	}
	//---------------------------------------------------------------
	// Internal functions -----------------------------------------------------
	//---------------------------------------------------------------
	
	void ClearPath() {
		// Every crate named "clearedCrate" is hidden, not only the ones left of the player that
		// Start checked.
		foreach (Transform t in mapEngine.objectsRoot.transform) {
			if (t.name == "clearedCrate") {
				t.gameObject.SetActive(false);
			}
		}
		EnableCameraCursorTarget(true, false);
	}
	PickablePowerup_Weapon spawnUzi(Vector2 position) {
		return Instantiate(powerup_uzi, position, Quaternion.identity, mapEngine.objectsRoot.transform);
	}
	
	//---------------------------------------------------------------
	// Coroutines -----------------------------------------------------
	//---------------------------------------------------------------
	protected override IEnumerator InitialSetup() {
		// Registers the driver spawner and the door by name, so later code can look them up in
		// scriptedObjects.
		FindObjectsByName(new string[] { "ciroSpawner", "tonyDoor" });
		FindObjectsByName("oil", "oil");

		// The exit stays closed until the end of the scene reopens it.
		EnableWarpZone("exitPoint", false);
		

		// The tram is parked: its health target is hidden so it cannot be hurt before BossFight,
		// the driver target is invulnerable, the Driver object is off, and speed, axis and physics
		// velocity are zero.
		SpawnVehicle("bossTramSpawner", TRAM_OBJECT_NAME, (v) => {
			bossVehicle = v;
			dummyCharacter = v.transform.Find("DummyCharacter").GetComponent<GameCharacter>();
			dummyCharacter.gameObject.SetActive(false);
			dummyCharacter_ciro = v.transform.Find("Driver/DummyCharacter").GetComponent<GameCharacter>();
			dummyCharacter_ciro.Health.Invulnerable = true;
			v.transform.Find("Driver").gameObject.SetActive(false);
			v.speed = 0f;
			v.currentMode = VehicleInput.ControllerMode.Idle;
			v.currentAxis = Vector2.zero;
			v.GetComponent<Rigidbody2D>().velocity = Vector2.zero;

			// The tram's foot collider ignores the background bounds and the side walls, so it can
			// drive past the walkable edges and through the door's foot area.
			Physics2D.IgnoreCollision(mapEngine.backgroundBounds, v.footCollider);
			Physics2D.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_R").GetComponent<Collider2D>(), v.footCollider);
			Physics2D.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>(), v.footCollider);
			Physics2D.IgnoreCollision(bossVehicle.footCollider, scriptedObjects["tonyDoor"].GetComponent<MapObject>().footArea);
		});
		yield return null;
		
	}
	IEnumerator BossIntro() {
		Animator tramWindowAnimator = null;
		tramWindowAnimator = bossVehicle.transform.Find("AnimatedWindow").GetComponent<Animator>();
		// The window animation runs only if the driver's intro has not yet been shown this
		// session. It starts once the player has moved more than 2 units left of the background's
		// right edge; otherwise the window object is hidden.
		if (tramWindowAnimator != null && !SessionManagement.GameFlow.CurrentSession.CharactersIntroShown.ContainsKey("ciro")) {
			while (playerCharacter.transform.position.x > mapEngine.backgroundBounds.bounds.max.x - 2) {
				yield return null;
			}
			tramWindowAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
			tramWindowAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
			tramWindowAnimator.enabled = true;
		} else if (SessionManagement.GameFlow.CurrentSession.CharactersIntroShown.ContainsKey("ciro") && tramWindowAnimator != null) {
			tramWindowAnimator.gameObject.SetActive(false);
		}
		// Make border bound until the player arrives at a set position
		mapEngine.ChangeBorderBoundsBySides(21.47f, mapEngine.backgroundBounds.bounds.max.x, mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);
		// Wait until the players are on the street inside the fight area
		while (playerCharacter.CharacterInput.FootPosition.y < LOWER_BOUND + playerCharacter.CharacterInput.FootRadius || playerCharacter.transform.position.x > 21.47f + 3 ||
			(FindSidekick() != null && (FindSidekick().CharacterInput.FootPosition.y < LOWER_BOUND + FindSidekick().CharacterInput.FootRadius || 
			FindSidekick().transform.position.x > 21.47f + 3))) {
			// Waits until both players have their feet at least a foot radius above LOWER_BOUND
			// and stand no more than 3 units right of the 21.47 border set just above.
			yield return null;
		}

		// Correct border bounds
		mapEngine.ChangeBorderBounds(1, 1, 0.5f, 0.5f);
		
		// Player input is taken over until RestoreFromScriptedMode at the end of the intro.
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		bool cameraFinished = false;
		MoveCamera(bossVehicle.transform.position, 1, () => {
			cameraFinished = true;
		}, 3);
		while (!cameraFinished) {
			yield return null;
		}


		// The do-while yields before reading the state, so the animator has a frame to enter
		// OneShot2 before the loop waits for it to leave.
		if (tramWindowAnimator != null && !SessionManagement.GameFlow.CurrentSession.CharactersIntroShown.ContainsKey("ciro")) {
			tramWindowAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
			tramWindowAnimator.Play(AnimatorHashes.GenericAnimator.States.OneShot2);
			AnimatorStateInfo animatorInfo;
			do {
				yield return null;
				animatorInfo = tramWindowAnimator.GetCurrentAnimatorStateInfo(0);
			} while (animatorInfo.shortNameHash == AnimatorHashes.GenericAnimator.States.OneShot2);
		}


		// Ciro appears
		Animator ciroAnimator = bossVehicle.transform.Find("Driver").GetComponent<Animator>();
		ciroAnimator.runtimeAnimatorController = boss_jumpOutAnimator;
		bossVehicle.transform.Find("Driver").gameObject.SetActive(true);
		// The sprite stays hidden while the animator is forced to Idle and one frame passes, so
		// the pose change is never drawn.
		bossVehicle.transform.Find("Driver").GetComponent<SpriteRenderer>().enabled = false;
		ciroAnimator.Play(AnimatorHashes.GenericAnimator.States.Idle, 0); // Force rest pose, to avoid jankyness in transition
		yield return null;
		while (ciroAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.Idle) {
			yield return null;
		}
		
		bossVehicle.transform.Find("Driver").GetComponent<SpriteRenderer>().enabled = true;
		ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
		ciroAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

		// Adjust floor colliders
		foreach (EdgeCollider2D ec in mapEngine.staticCollidersRoot.GetComponentsInChildren<EdgeCollider2D>()) {
			// Any two-point floor edge at LOWER_BOUND is stretched across the full background
			// width, so the street floor covers the whole fight.
			if (ec.pointCount == 2 && ec.points[0].y == LOWER_BOUND && ec.points[1].y == LOWER_BOUND) {
				ec.points = new Vector2[] { new Vector2(mapEngine.backgroundBounds.bounds.min.x, LOWER_BOUND), new Vector2(mapEngine.backgroundBounds.bounds.max.x, LOWER_BOUND) };
			}
		}

		// The jump-out animation ends in PermanentSprite; only then is the driving controller
		// swapped in.
		while (ciroAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite) {
			yield return null;
		}
	
		ciroAnimator.runtimeAnimatorController = boss_noGunAnimator;
		ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
		

		playerCharacter.CharacterInput.SetLookingDirection(0, false);
		playerCharacter.CharacterInput.SetAimTarget(ciroAnimator.transform.position);

		// The conversation and the character intro play only the first time; CiroIntroduction
		// handles the camera zoom and the intro banner.
		if (!SessionManagement.GameFlow.CurrentSession.CharactersIntroShown.ContainsKey("ciro")) {
			bool waitConvo = true;
			motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
					new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "ciro", localizedTextID = "sceneScript_e1_l2_4_deposito-02"},
					new MotionComicRPGConvo.RPGCOnvoData(){left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l2_4_deposito-07"},
					new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "ciro", localizedTextID = "sceneScript_e1_l2_4_deposito-08"}
				},
				() => {
					waitConvo = false;
				}
			);
			while (waitConvo) {
				yield return null;
			}
			yield return CiroIntroduction(dummyCharacter_ciro);
		}

		// Change music
		if (SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != 5) {
			SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(MusicPlayer.CurrentMusicName, 5);
		}
		// If the tram is missing it is spawned again, and the loop below waits for its callback
		// before speed is set.
		if (bossVehicle == null) {
			SpawnVehicle("bossTramSpawner", TRAM_OBJECT_NAME, (v) => {
				bossVehicle = v;
			});
		}

		while (bossVehicle == null) {
			yield return null;
		}
		// Make ciro start moving
		bossVehicle.speed = BOSS_VEHICLE_SPEED_BASE;
		yield return null;

		// Sfx
		AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE, bossVehicle.gameObject);

		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI);
		playerCharacter.CharacterInput.SetAimTarget(new Vector2(playerCharacter.transform.position.x + 4f, playerCharacter.transform.position.y));

		// Start fighting sequence

		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		// Gives control back and turns on the headlights, which TramHitFeedback later knocks out.
		EnableCameraCursorTarget(true, true);
		bossVehicle.transform.Find("Headlights").gameObject.SetActive(true);
	}
	IEnumerator CiroIntroduction(GameCharacter ciro) {
		// Clear balloons
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
		
		// Wait until camera has arrived
		bool waitCamera = true;
		Vector2 cameraStartingPosition = mapEngine.MapCamera.transform.position;
		// The camera target is 1 unit right of and 0.2 below the driver. It is set again every
		// frame while zooming, in case the driver moves.
		Vector2 cameraTarget = (Vector2)ciro.transform.position + new Vector2(1, -0.2f);
		float cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
		// Move camera to ciro's position and turn off border bound camera checks
		mapEngine.DisableCameraBoundCheck = true;
		EnableCameraCursorTarget(false, false);

		float originalLerpSpeed = mapEngine.LerpSpeed;
		mapEngine.LerpSpeed = originalLerpSpeed * 0.6f;
		// The sizes before and after an instant X2 zoom are read, then the loop eases from the old
		// size to the new one. At 4.5 progress per second this takes about 0.22 seconds.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		float progress = 0f;
		while (waitCamera) {
			mapEngine.SetTarget((Vector2)ciro.transform.position + new Vector2(1, -0.2f));
			progress += Time.deltaTime * 4.5f;
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
			if (progress >= 1f) {
				waitCamera = false;
			}
			yield return null;
		}

		Time.timeScale = 0.55f;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		
		// The game freezes during the intro banner. Scaled deltaTime is then zero, so the wait
		// below counts unscaled time to hide the window after one real second.
		Time.timeScale = 0;

		// Stop rain sound
		bool wait = true;
		bool rainStopped = true;
		if (AudioHelper.GetSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN) != null) {
			AudioHelper.KillSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN);
			rainStopped = true;
		}
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, gameObject, Vector3.zero, () => {
			wait = false;
		}, "ciro");
		GameObject tramWindows = bossVehicle.transform.Find("AnimatedWindow").gameObject;
		float elapsed = 0;
		while(wait) {
			elapsed += Time.unscaledDeltaTime;
			if (tramWindows != null && tramWindows.activeSelf && elapsed >= 1) {
				tramWindows.SetActive(false);
			}
			yield return null;
		}
		
		Time.timeScale = 1;
		if (rainStopped) {
			// The rain instance killed above is recreated and started again, after time resumes.
			AudioHelper.SaveInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN, AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN));
			AudioHelper.GetSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN).start();
		}

		progress = 0f;
		while (progress < 1f) {
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_to, cameraSize_from, progress));
			// While zooming back out, the camera is pushed left whenever its right edge would pass
			// the background's right edge, since bound checks are still off.
			if (GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x > mapEngine.backgroundBounds.bounds.max.x) {
				mapEngine.MapCamera.transform.position = new Vector3(mapEngine.backgroundBounds.bounds.max.x - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.MapCamera.transform.position.y, mapEngine.MapCamera.transform.position.z);
			}
			progress += Time.deltaTime * 4.5f;
			yield return null;
		}
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		if (GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x > mapEngine.backgroundBounds.bounds.max.x) {
			mapEngine.MapCamera.transform.position = new Vector3(mapEngine.backgroundBounds.bounds.max.x - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.MapCamera.transform.position.y, mapEngine.MapCamera.transform.position.z);
		}
		// Restores the bound checks and the lerp speed saved before the zoom.
		mapEngine.DisableCameraBoundCheck = false;
		mapEngine.LerpSpeed = originalLerpSpeed;
		waitCamera = true;
		EnableCameraCursorTarget(true, true);
	}

	IEnumerator BossFight() {
		VehicleInput bossVehicle = scriptedObjects[TRAM_OBJECT_NAME].GetComponent<VehicleInput>();
		// Stops any coroutines running on the tram itself before the fight takes over its
		// movement.
		bossVehicle.StopAllCoroutines();
		if (dummyCharacter == null) {
			dummyCharacter = bossVehicle.transform.Find("DummyCharacter").GetComponent<GameCharacter>();
		}
		dummyCharacter.gameObject.SetActive(true);
		if (dummyCharacter_ciro == null) {
			dummyCharacter_ciro = bossVehicle.transform.Find("Driver/DummyCharacter").GetComponent<GameCharacter>();
		}
		bossVehicle.transform.Find("Driver").gameObject.SetActive(true);

		// Health is 80, scaled by 1.45 with a sidekick and by the difficulty factor, but never
		// below 80. It is then capped at 125 for one player or 180 for two.
		int bossHitPoints = Mathf.CeilToInt(Mathf.Max(BOSS_VEHICLE_HITPOINTS, BOSS_VEHICLE_HITPOINTS * (FindSidekick() != null ? 1.45f : 1) * GameSettings.GetDifficultyFactor()));
		if (FindSidekick() == null && bossHitPoints > BOSS_VEHICLE_MAX_HITPOINTS_1P) {
			bossHitPoints = BOSS_VEHICLE_MAX_HITPOINTS_1P;
		} else if (FindSidekick() != null && bossHitPoints > BOSS_VEHICLE_MAX_HITPOINTS_2P) {
			bossHitPoints = BOSS_VEHICLE_MAX_HITPOINTS_2P;
		}

		// Correct health for weapon bullet count
		if (playerCharacter.CharacterInput.WeaponData.burstCount > 1) {
			if (FindSidekick() != null) {
				bossHitPoints *= playerCharacter.CharacterInput.WeaponData.burstCount;
			} else {
				bossHitPoints *= Mathf.Min(playerCharacter.CharacterInput.WeaponData.burstCount, 3);
			}
		}

		dummyCharacter.LoadData(new CharacterData { hitPoints = bossHitPoints, invulnerabilityWindow = BOSS_VEHICLE_INVULNERABILITY_WINDOW, allowInstantKill = false });
		// The driver's 1000 health only lets it take hits; the damage lands on the tram through
		// CiroHitFeedBack.
		dummyCharacter_ciro.LoadData(new CharacterData { hitPoints = 1000, invulnerabilityWindow = 2, allowInstantKill = false });
		dummyCharacter_ciro.Health.Invulnerable = false;
		// The three handlers subscribed here are removed after the post-fight reversal;
		// CiroShootout later resubscribes CiroHitFeedBack itself.
		dummyCharacter.OnPlayerHit += TramHitFeedback;
		bossVehicle.OnCollision += TramCollisionFeedback;
		dummyCharacter_ciro.OnPlayerHit += CiroHitFeedBack;
		
		// Sort out ricochet stuff
		foreach(Transform t in mapEngine.objectsRoot.transform) {
			// Ricochet surfaces ignore the tram's health target, so rebounding bullets do not hit
			// it.
			if (t.GetComponent<MapObject>() != null && t.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None && t.GetComponent<MapObject>().ricochetArea != null) {
				((t.GetComponent<MapObject>().ricochetArea).GetComponent<RicochetSurface>()).AddIgnoredCharacter(dummyCharacter);
			}
		}
		// The tram's foot collider ignores every static collider, so it drives through the level
		// geometry.
		foreach (Collider2D c in mapEngine.staticCollidersRoot.GetComponentsInChildren<Collider2D>()) {
			Physics2D.IgnoreCollision(bossVehicle.footCollider, c);
		}


		// Loop selector 1 is the driving loop; CiroShooting switches to 2 while firing and back to
		// 1 when done.
		scriptedObjects[TRAM_OBJECT_NAME].transform.Find("Driver").GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

		// Show boss bar
		bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("ciro_tram", dummyCharacter);

		// The fight opens at 75% of base speed, driving left; the speed-restore step then brings
		// it up to base.
		bossVehicle.speed = BOSS_VEHICLE_SPEED_BASE * 0.75f;
		bossVehicle.currentMode = VehicleInput.ControllerMode.StraightMove;
		bossVehicle.currentAxis = Vector2.left;
		mapEngine.ChangeBorderBoundsBySides(GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x - 2, mapEngine.backgroundBounds.bounds.max.x, mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);
		// The camera width is measured once, after the zoom-out, and used for the left border
		// every frame.
		float cameraWidth = GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x;
		int takeDistanceCount = 0;
		// Each frame restores speed, fits the border bounds to the tram, measures the gap to the
		// players, then runs one phase step. The left border is the tram's left edge minus a
		// camera width or the camera's left minus 2, whichever is larger, limited to the
		// background's range. The right border is at most 2 past the tram's right edge.
		while (dummyCharacter.Health.HitPoints > 0) {

			// Restore speed
			if (bossVehicle.speed < BOSS_VEHICLE_SPEED_BASE) {
				bossVehicle.speed += Time.deltaTime * BOSS_VEHICLE_SPEED_HIT_RECOVER;
			}

			// Adjust bounds
			mapEngine.ChangeBorderBoundsBySides(
				Mathf.Max(
						Mathf.Min(mapEngine.backgroundBounds.bounds.min.x, 
							Mathf.Max((bossVehicle.renderer_body).bounds.min.x - cameraWidth, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x - 2)
						), 
					mapEngine.backgroundImage.bounds.min.x),
					Mathf.Min(mapEngine.backgroundBounds.bounds.max.x, (bossVehicle.renderer_body).bounds.max.x + 2),
				mapEngine.backgroundBounds.bounds.max.y,
				mapEngine.backgroundBounds.bounds.min.y);

			// Find position of objectives
			float distanceFromPlayers = bossVehicle.footCollider.bounds.min.x - playerCharacter.CharacterInput.FootPosition.x;
			// distanceFromPlayers is the smaller gap between the tram's left foot edge and either
			// player's foot x. It is negative when a player is beyond that edge.
			if (FindSidekick() != null) {
				if (bossVehicle.footCollider.bounds.min.x - FindSidekick().CharacterInput.FootPosition.x < distanceFromPlayers) {
					distanceFromPlayers = bossVehicle.footCollider.bounds.min.x - FindSidekick().CharacterInput.FootPosition.x;
				}
			}

			switch (bossPhase) {
				case BossPhase.Normal:
					// Far from the player, the tram speeds up by 0.2 per second, up to 1.5 times
					// base, which is 4.875.
					if (Mathf.Abs(playerCharacter.transform.position.x - (bossVehicle.renderer_body).bounds.min.x) >= BOSS_VEHICLE_PLAYER_MINIMUM_DISTANCE && bossVehicle.speed < BOSS_VEHICLE_SPEED_BASE * 1.5f) {
						bossVehicle.speed += Time.deltaTime * 0.2f;
					}

					// Start charge
					if (chargeIndex < chargePoints.Length) {
						// For example, the first point 14.2 arms a charge once the tram's left
						// edge is below 20.2. The random line of dialogue plays with the brake
						// sound.
						if (bossVehicle.footCollider.bounds.min.x - BOSS_VEHICLE_CHARGE_DISTANCE < chargePoints[chargeIndex]) {
							bossPhase = BossPhase.PrepareCharge;
							AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE, this.bossVehicle.gameObject);
							if (UnityEngine.Random.Range(0f, 1f) < 0.5f) {
								SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(dummyCharacter_ciro.gameObject, new Vector2(0, 0.5f), Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_4_deposito-00"), 2);
							} else {
								SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(dummyCharacter_ciro.gameObject, new Vector2(0, 0.5f), Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_4_deposito-01"), 2);
							}
							// This break leaves the switch, so the take-distance check is skipped
							// on the frame a charge is armed.
							break;
						}
					}


					// take distance if necessary
					if (bossVehicle.footCollider.bounds.min.x < playerCharacter.CharacterInput.FootPosition.x || (FindSidekick() != null && bossVehicle.footCollider.bounds.min.x < FindSidekick().CharacterInput.FootPosition.x)) {
						// A player past the tram's left edge makes it back off. takeDistanceCount
						// decides whether that retreat ends with shooting and fire.
						takeDistanceCount++;
						bossPhase = BossPhase.TakeDistance;
					}
					break;

				case BossPhase.TakeDistance:
					// With a gap under 3 units, the tram brakes at 5 per second and goes into
					// reverse, down to -2.
					if (distanceFromPlayers < 3f) {
						if (bossVehicle.speed > BOSS_VEHICLE_SPEED_REVERSE) {
							bossVehicle.speed -= Time.deltaTime * 5;
						}
					} else {
						// Start shooting in cool spots
						int startingFireMoment = 1;
						// On Hard and above, shooting starts from the first retreat after a
						// charge; below Hard, from the second.
						if (GameSettings.DIFFICULTY < GameSettings.DifficultyLevel.Hard) {
							startingFireMoment = 2;
						}
						if (takeDistanceCount >= startingFireMoment) {
							// Four shots that all use the first angle offset, -2. The 0.25 second
							// wait stalls the whole fight loop before the floor fire is lit.
							StartCoroutine(CiroShooting(0f, 4, (GameSettings.DIFFICULTY <= GameSettings.DifficultyLevel.Medium) ? BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS : BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS_HARD, new int[] { -2, 0, 2 }, false));
							yield return new WaitForSeconds(0.25f);
							StartFire();
						}

						// If done, return to path
						bossPhase = BossPhase.ReturnFromCharge;
					}
					break;

				case BossPhase.PrepareCharge:
					// Brakes at 2 per second down to half base (1.625), then jumps to charge speed
					// 4 and resets the retreat count.
					if (bossVehicle.speed > BOSS_VEHICLE_SPEED_BASE * 0.5f) {
						bossVehicle.speed -= Time.deltaTime * 2;
					} else {
						bossVehicle.speed = BOSS_VEHICLE_SPEED_CHARGE;
						takeDistanceCount = 0;
						bossPhase = BossPhase.Charging;
					}
					break;

				case BossPhase.Charging:
					// The charge ends once the tram's left edge is 0.5 past the charge point. The
					// tram idles and chargeIndex moves on, so ReturnFromCharge measures against
					// the point just used.
					if (bossVehicle.footCollider.bounds.min.x < chargePoints[chargeIndex] - 0.5f) {
						bossPhase = BossPhase.ReturnFromCharge;
						bossVehicle.currentAxis = Vector2.zero;
						bossVehicle.currentMode = VehicleInput.ControllerMode.Idle;
						chargeIndex++;
						
						// Long volleys follow charges from the second charge on Hard and above, or
						// from the third below Hard. They also follow any charge once the tram is
						// under half health.
						int kgc = 2;
						if (GameSettings.DIFFICULTY < GameSettings.DifficultyLevel.Hard) {
							kgc = 3;
						}
						if (chargeIndex >= kgc || dummyCharacter.Health.Percentage < 0.5f) {
							StartCoroutine(CiroShooting(1, 20, (GameSettings.DIFFICULTY <= GameSettings.DifficultyLevel.Medium) ? BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS : BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS_HARD, new int[] { -2, 0, 5 }, false));
						}
					}
					break;

				case BossPhase.ReturnFromCharge:
					// The tram reverses until it is at least 4 units right of the charge point
					// just used. With chargeIndex still 0 no charge was used, so it resumes at once.
					if (chargeIndex > 0 && bossVehicle.footCollider.bounds.min.x < chargePoints[chargeIndex - 1] + BOSS_VEHICLE_CHARGERETURN_DISTANCE) {
						
						// With the axis left and speed falling below zero, the tram backs to the
						// right at up to 2 units per second.
						bossVehicle.currentAxis = Vector2.left;
						if (bossVehicle.speed > BOSS_VEHICLE_SPEED_REVERSE) {
							bossVehicle.speed -= Time.deltaTime * 4;
						}
					} else {
						// If both players are back on the street, driving resumes at base speed.
						// Otherwise the driver taunts and the phase becomes ForcePlayerReturn.
						if (playerCharacter.CharacterInput.FootPosition.y < UPPER_BOUND && (FindSidekick() == null || (FindSidekick().CharacterInput.FootPosition.y < UPPER_BOUND))) {
							bossVehicle.currentMode = VehicleInput.ControllerMode.StraightMove;
							bossVehicle.speed = BOSS_VEHICLE_SPEED_BASE;
							bossPhase = BossPhase.Normal;
						}else {
							SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(dummyCharacter_ciro.gameObject, new Vector2(0, 0.5f), Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l2_4_deposito-03"), 2);
							bossPhase = BossPhase.ForcePlayerReturn;
							abortCiroShooting = true;
							// The abort flag is set again each frame because a shooting coroutine
							// that has just started clears it; the wait lasts until that coroutine
							// ends.
							while(ciroShootingRoutine) {
								yield return null;
								abortCiroShooting = true;
							}
							// Open-ended aimed fire that also shoots at close range; it runs until
							// a later abort. Above Medium the delay is 0.1 seconds.
							StartCoroutine(CiroShooting(0, int.MaxValue, (GameSettings.DIFFICULTY <= GameSettings.DifficultyLevel.Medium) ? BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS : 0.1f, null, true));
							// A floor fire is lit at most once per charge. For example, after
							// charge 1, fireIndex becomes 1; it returns to 0 only when
							// HandleFireDamage ends, which allows another fire.
							if (fireIndex < chargeIndex) {
								fireIndex = chargeIndex;
								yield return new WaitForSeconds(0.75f);
								StartFire();
							}
						}
					}
					break;

				case BossPhase.ForcePlayerReturn:
					if (playerCharacter.CharacterInput.FootPosition.y < UPPER_BOUND && (FindSidekick() == null || (FindSidekick().CharacterInput.FootPosition.y < UPPER_BOUND))) {
						bossVehicle.currentMode = VehicleInput.ControllerMode.StraightMove;
						bossVehicle.speed = BOSS_VEHICLE_SPEED_BASE;
						abortCiroShooting = true;
						// The long volley restarts only from the second charge on, or below half
						// health, after the aimed fire has fully stopped.
						if (chargeIndex >= 2 || dummyCharacter.Health.Percentage < 0.5f) {
							while (ciroShootingRoutine) {
								yield return null;
								abortCiroShooting = true;
							}
							StartCoroutine(CiroShooting(1f, 20, (GameSettings.DIFFICULTY <= GameSettings.DifficultyLevel.Medium) ? BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS : BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS_HARD, new int[] { -2, 0, 5 }, false));
						}

						bossPhase = BossPhase.Normal;
					} else {
						if (distanceFromPlayers >= 3f) {
							// While the players are still off the street and at least 3 units
							// away, the tram brakes toward zero from either direction at 10 per
							// second.
							if (Mathf.Abs(bossVehicle.speed) > 0) {
								bossVehicle.speed -= Time.deltaTime * 10 * Mathf.Sign(bossVehicle.speed);
							}

							if (playerCharacter.CharacterInput.FootPosition.y < UPPER_BOUND && (FindSidekick() == null || (FindSidekick().CharacterInput.FootPosition.y < UPPER_BOUND))) {
								abortCiroShooting = true;
								bossPhase = BossPhase.Normal;
								bossVehicle.speed = BOSS_VEHICLE_SPEED_BASE;
							}
						}
					}
					break;

			}
			yield return null;
		}
		abortCiroShooting = true;
		// After the tram is beaten, the shooting stops and the tram reverses. It stops once the
		// driver is more than 3 units right of the player and at least 5 units right of the
		// background's left edge.
		while (dummyCharacter_ciro.transform.position.x - 3f < playerObject.transform.position.x || dummyCharacter_ciro.transform.position.x < mapEngine.backgroundBounds.bounds.min.x + 5) {
			bossVehicle.currentAxis = Vector2.left;
			if (bossVehicle.speed > BOSS_VEHICLE_SPEED_REVERSE) {
				bossVehicle.speed -= Time.deltaTime * 4;
			}
			yield return null;
		}
		dummyCharacter.OnPlayerHit -= TramHitFeedback; 
		bossVehicle.OnCollision -= TramCollisionFeedback;
		dummyCharacter_ciro.OnPlayerHit -= CiroHitFeedBack; 
		
	}
	/// <summary>
	/// Draws the gun if needed, then fires up to shootCount shots until the driver dies or
	/// abortCiroShooting is set. Volleys use angleOffsets; allowCloseShoot adds aimed shots when
	/// the player is not clearly to the left.
	/// </summary>
	IEnumerator CiroShooting(float startingDelay, int shootCount, float shootsDelay, int[] angleOffsets, bool allowCloseShoot) {
		ciroShootingRoutine = true;
		// Clearing the abort flag here is why callers that want to stop a coroutine set the flag
		// again on each frame they wait.
		abortCiroShooting = false;
		int shoots = 0;
		Animator ciroAnimator = bossVehicle.transform.Find("Driver").GetComponent<Animator>();
		yield return new WaitForSeconds(startingDelay);
		// The draw animation plays only when the gun controller is not already loaded; a running
		// gun pose skips straight to firing.
		if (ciroAnimator.runtimeAnimatorController != boss_gunAnimator) {
			ciroAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
			while (ciroAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.OneShot2) {
				yield return null;
			}
			ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);

			while (ciroAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite) {
				yield return null;
			}
		}
		ciroAnimator.runtimeAnimatorController = boss_gunAnimator;
		ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);

		while (dummyCharacter_ciro.Health.HitPoints > 0 && !abortCiroShooting && shoots < shootCount) {

			// Volleys fire only while the driver is more than 1 unit right of the player.
			if (dummyCharacter_ciro.transform.position.x > playerCharacter.transform.position.x + 1 && angleOffsets!=null) {
				ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
				ciroAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
				yield return new WaitForSeconds(shootsDelay + (shoots % 5 == 0 ? 0.2f : 0));
				Vector2 firePos = dummyCharacter_ciro.transform.position + new Vector3(-0.2f, -0.05f, 0);
				float scatterFactor = GameSettings.DIFFICULTY <= GameSettings.DifficultyLevel.Medium ? 0.2f : 2f;
				// The angle is 180 plus the offset for the current group of five shots. With {-2,
				// 0, 2}, shots 0-4 go at 178°, shots 5-9 at 180°, shots 10-14 at 182°, and then
				// the cycle repeats. Every fifth shot also waits an extra 0.2 seconds.
				Vector2 fireDir = Quaternion.Euler(0, 0, 180 + angleOffsets[(shoots / 5) % 3] + UnityEngine.Random.Range(-scatterFactor, scatterFactor)) * Vector3.right;
				SingletonMonoBehaviour<BulletManager>.instance.Fire(dummyCharacter_ciro.gameObject, firePos, firePos + fireDir, 10, BulletManager.BulletType.Pistol, dummyCharacter.CharacterInput.coarseCollider);
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_INGRAM, firePos);
				shoots++;
			} else {
				// Without close shooting, the loop idles in the driving pose and counts no shots
				// until the player moves left again.
				if (!allowCloseShoot) {
					ciroAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
				} else {
					ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
					ciroAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
					yield return new WaitForSeconds(shootsDelay);
					Vector2 firePos = dummyCharacter_ciro.transform.position + new Vector3(-0.2f, -0.05f, 0);
					Vector2 shootVector = (Vector2)playerCharacter.transform.position - firePos;
					if (shootVector.x < 0) {
						// The integer Random.Range gives -10 to 9 degrees of spread around the
						// direction to the player. A shot is fired only if the player is to the
						// left, but the count goes up either way.
						Vector2 fireDir = Quaternion.Euler(0, 0, (Mathf.Atan2(shootVector.y, shootVector.x) * Mathf.Rad2Deg) + UnityEngine.Random.Range(-10, 10)) * Vector3.right;
						SingletonMonoBehaviour<BulletManager>.instance.Fire(dummyCharacter_ciro.gameObject, firePos, firePos + fireDir, 10, BulletManager.BulletType.Pistol, dummyCharacter.CharacterInput.coarseCollider);
						AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_INGRAM, firePos);
					}
					shoots++;
				}
			}


			yield return null;
		}
		// Resets the pose and then clears the running flag, so waiters resume only after the
		// animator is back in driving mode.
		ciroAnimator.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
		ciroShootingRoutine = false;
	}
	IEnumerator TramStop() {
		bossVehicle.currentAxis = Vector2.left;
		// Brakes toward zero from whichever side the speed is on: at 1.5 per second normally, or
		// at 4 per second if the fight ended mid-charge. For example, a speed of 3 takes 2 seconds
		// to stop at 1.5 per second.
		float direction = Mathf.Sign(bossVehicle.speed);
		float stopMultiplier = 1.5f;
		if (bossPhase == BossPhase.Charging) {
			stopMultiplier = 4f;
		}
		bool crossedZero = false;
		while (Mathf.Abs(bossVehicle.speed) >= 0.01f && !crossedZero) {
			bossVehicle.speed -= Time.deltaTime * direction * stopMultiplier;
			// Stops as soon as the sign flips, so the speed never overshoots into the other
			// direction.
			if (direction * bossVehicle.speed <= 0) {
				crossedZero = true;
			}
			yield return null;
		}
		bossVehicle.speed = 0;
		bossVehicle.currentMode = VehicleInput.ControllerMode.Idle;
		bossVehicle.currentAxis = Vector2.zero;
		// The tram's own coroutines are stopped, then the component is disabled a frame later.
		bossVehicle.StopAllCoroutines();
		yield return null;
		bossVehicle.enabled = false;
	}

	IEnumerator CiroShootout() {
		// Wait until boss bar is gone
		while (bossBar != null && bossBar.gameObject.activeSelf) {
			yield return null;
		}

		int hitPoints = 3;
		// Correct health for weapon bullet count
		if (playerCharacter.CharacterInput.WeaponData.burstCount > 1) {
			if (FindSidekick() != null) {
				hitPoints *= playerCharacter.CharacterInput.WeaponData.burstCount;
			} else {
				hitPoints *= Mathf.Min(playerCharacter.CharacterInput.WeaponData.burstCount, 3);
			}
		}

		dummyCharacter_ciro.LoadData(new CharacterData { hitPoints = hitPoints, invulnerabilityWindow = 0.25f, allowInstantKill = false, keepAnimatorEnabledAfterDeath = true});
		dummyCharacter_ciro.Health.Invulnerable = false;
		if (!dummyCharacter_ciro.CharacterInput.coarseCollider.enabled) {
			dummyCharacter_ciro.CharacterInput.coarseCollider.enabled = true;
		}
		bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("ciro", dummyCharacter_ciro);

		StartCoroutine(CiroShooting(0f, int.MaxValue, (GameSettings.DIFFICULTY <= GameSettings.DifficultyLevel.Medium) ? BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS : BOSS_DRIVER_FIRE_DELAY_BETWEEN_SHOTS_HARD, new int[] { -5, 0, 10 }, true));
		dummyCharacter_ciro.OnPlayerHit += CiroHitFeedBack;
		// Force drivers to go to this spot
		if (playerCharacter.CharacterInput.FootPosition.y > UPPER_BOUND) {
			if (playerCharacter.transform.position.x > (bossVehicle.renderer_body).bounds.min.x) {
				playerCharacter.transform.position = new Vector3((bossVehicle.renderer_body).bounds.min.x - 3, UPPER_BOUND, 0);
			}
		}

		while (dummyCharacter_ciro.Health.HitPoints > 0) {

			// Camera bounds
			if (mapEngine.backgroundBounds.bounds.max.x < scriptedObjects[TRAM_OBJECT_NAME].transform.position.x) {
				mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x, scriptedObjects[TRAM_OBJECT_NAME].transform.position.x, mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);
			}
			if (scriptedObjects[TRAM_OBJECT_NAME].GetComponent<Animator>().enabled) {
				scriptedObjects[TRAM_OBJECT_NAME].GetComponent<Animator>().enabled = false;
			}
			if (dummyCharacter_ciro.CharacterInput.transform.position.x > mapEngine.backgroundBounds.bounds.min.x + (GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x - 2)) {
				scriptedObjects[TRAM_OBJECT_NAME].transform.Translate(Vector2.left * Time.deltaTime);
			}

			yield return null;
		}
		dummyCharacter_ciro.OnPlayerHit -= CiroHitFeedBack;

		abortCiroShooting = true;
		yield return null;
	}
	IEnumerator CiroOutro() {
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		// Any shooting is aborted and the outro waits for it to end, so CiroShooting cannot swap
		// the controller during the jump-out.
		while (ciroShootingRoutine) {
			abortCiroShooting = true;
			yield return null;
		}
		// The right border is set to the tram's right edge, and the camera pans to the driver's x.
		mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x, bossVehicle.renderer_body.bounds.max.x, mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);
		Animator ciroAnimator = bossVehicle.transform.Find("Driver").GetComponent<Animator>();
		bool wait = true;
		MoveCamera(new Vector2(ciroAnimator.transform.position.x, mapEngine.MapCamera.transform.position.y), 1, () => { wait = false; }, 4);
		while (wait) {
			yield return null;
		}
		
		// The same forced-Idle trick as the intro, but OneShotTrigger1 plays the exit jump instead
		// of the entrance.
		ciroAnimator.runtimeAnimatorController = boss_jumpOutAnimator;
		ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
		ciroAnimator.Play(AnimatorHashes.GenericAnimator.States.Idle, 0); // Force rest pose, to avoid jankyness in transition
		yield return null;
		while (ciroAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.Idle) {
			yield return null;
		}

		ciroAnimator.SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
		ciroAnimator.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

		while (ciroAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.PermanentSprite) {
			yield return null;
		}

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
				new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "ciro_wounded", localizedTextID = "sceneScript_e1_l2_4_deposito-04"},
			},
			() => { waitConvo = false; }
		);
		while (waitConvo) {
			yield return null;
		}
		// Put Ciro at full health for playthrough
		if (!scriptedCharacters.ContainsKey("ciroFoot")) {
			// If the on-foot character does not exist yet, it is spawned under script control.
			scriptedObjects["ciroSpawner"].GetComponent<CharacterSpawner>().controllerMode = CharacterInput.ControllerMode.ScriptControlled;
			SpawnSingleCharacter("ciroSpawner", "ciroFoot");
		}

		GameCharacter ciro = scriptedCharacters["ciroFoot"];
		ciro.CharacterInput.SwitchToScriptedMode();
		// The on-foot character replaces the Driver sprite, 0.9 units lower, with foot collision
		// off so it can walk through the tram and off screen.
		ciro.transform.position = dummyCharacter_ciro.transform.position + new Vector3(0, -0.9f, 0);
		ciroAnimator.gameObject.SetActive(false);
		ciro.CharacterInput.SetLookingDirection(0);
		ciro.CharacterInput.EnableFootCollision(false);
		bossVehicle.GetComponent<MapObjectBehaviour>().heightOffset = 0;
		// It walks right until its feet are 2 units past the camera's right edge, then it is
		// hidden.
		while (ciro.CharacterInput.FootPosition.x < GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x + 2) {

			ciro.CharacterInput.currentAxis = Vector2.right;
			yield return null;
		}
		ciro.CharacterInput.currentAxis = Vector2.zero;
		ciro.gameObject.SetActive(false);
		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(6, false);
	}
	IEnumerator TramExplosions() {
		for (int i = 0; i < 10; i++) {
			// Ten bursts spaced 0.05 seconds apart, about 0.5 seconds in all. For i = 1, sin(2) ≈
			// 0.909 gives an offset of about (-0.52, -0.45) from the tram.
			Vector3 pos = scriptedObjects[TRAM_OBJECT_NAME].transform.position + new Vector3(-0.75f + i * Mathf.Sin(i * 2) * 0.25f, -Mathf.Sin(i * 2) * 0.5f);
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, scriptedObjects[TRAM_OBJECT_NAME].gameObject, pos, 3);
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_TramDebries, scriptedObjects[TRAM_OBJECT_NAME].gameObject, new Vector3(pos.x, scriptedObjects[TRAM_OBJECT_NAME].transform.position.y - 1.7f - Random.Range(0, 0.1f)));
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, scriptedObjects[TRAM_OBJECT_NAME].gameObject, new Vector3(pos.x + Random.Range(-0.1f, 0.1f), scriptedObjects[TRAM_OBJECT_NAME].transform.position.y - 1.3f - Random.Range(0, 0.1f)), 2);
			yield return new WaitForSeconds(0.05f);
		}
	}
	IEnumerator TonyArrival() {
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		
		// The left border opens to the background image so the camera can reach the door.
		mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundImage.bounds.min.x, mapEngine.backgroundBounds.bounds.max.x, mapEngine.backgroundBounds.bounds.max.y, mapEngine.backgroundBounds.bounds.min.y);

		bool waitCamera = true;
		MoveCamera(new Vector2(scriptedObjects["tonyDoor"].transform.position.x, mapEngine.MapCamera.transform.position.y), 1, () => {
			waitCamera = false;
		}, 5);
		while (waitCamera) {
			yield return null;
		}


		yield return new WaitForSeconds(0.5f);
		scriptedObjects["tonyDoor"].gameObject.SetActive(false);
		yield return new WaitForSeconds(0.5f);
		GameCharacter tony = SpawnSingleCharacter("tonySpawner", "tony");
		Vector3 tonySpawnPosition = tony.transform.position;
		tony.CharacterInput.SwitchToScriptedMode();
		float elapsed = 0;
		// The overlay colour ramps from black to white over one second of game time.
		while (elapsed < 1) {
			tony.CharacterInput.SetOvelayColor(new Color(elapsed, elapsed, elapsed, 1));
			elapsed += Time.deltaTime;
			yield return null;
		}

		// Walks down at half speed until the feet are 1 unit below the spawn point.
		tony.CharacterInput.currentAxis = Vector2.down * 0.5f;
		while (tony.CharacterInput.FootPosition.y > tonySpawnPosition.y - 1) {
			yield return null;
		}
		tony.CharacterInput.currentAxis = Vector2.zero;
		// Faces the player using the angle from this character to the player.
		tony.CharacterInput.SetLookingDirection(Mathf.Atan2(playerCharacter.transform.position.y - tony.transform.position.y, playerCharacter.transform.position.x - tony.transform.position.x));
		yield return new WaitForSeconds(0.5f);
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
				new MotionComicRPGConvo.RPGCOnvoData(){left = true, portraitID = "tony", localizedTextID = "sceneScript_e1_l2_4_deposito-05"},
			},
			() => { waitConvo = false; }
		);
		while (waitConvo) {
			yield return null;
		}
		tony.CharacterInput.currentAxis = Vector2.up * 0.5f;
		elapsed = 0;
		// Walks back up, stopping after one second or on reaching four foot radii below the spawn
		// point, then fades out the same way it faded in.
		while (tony.CharacterInput.FootPosition.y < tonySpawnPosition.y - tony.CharacterInput.FootRadius * 4f && elapsed < 1) {
			elapsed += Time.deltaTime;
			yield return null;
		}
		tony.CharacterInput.currentAxis = Vector2.zero;
		elapsed = 0;
		while (elapsed < 1) {
			tony.CharacterInput.SetOvelayColor(new Color(1 - elapsed, 1 - elapsed, 1 - elapsed, 1));
			elapsed += Time.deltaTime;
			yield return null;
		}
		tony.gameObject.SetActive(false);

		// A drawn gun is holstered first, waiting up to 1.5 seconds, and then gun drawing is
		// locked while control returns.
		if (playerCharacter.CharacterInput.GunDrawn) {
			playerCharacter.CharacterInput.LockGunDraw = false;
			playerCharacter.CharacterInput.HolsterGun();
			elapsed = 0;
			while (playerCharacter.CharacterInput.GunDrawn && elapsed < 1.5f) {
				elapsed += Time.deltaTime;
				yield return null;
			}
		}
		playerCharacter.CharacterInput.LockGunDraw = true;
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		
		EnableCameraCursorTarget(true, false);
		EnableWarpZone("exitPoint", true);

	}

	IEnumerator HandleFireDamage(GameCharacter character, Vector2 position, List<PooledObject> flames) {
		float damageCoolDown = 0.15f;
		// Runs until the tram's left edge comes within 2 units of the fire spot, or until every
		// flame is gone.
		while (bossVehicle.renderer_body.bounds.min.x > position.x - 2 && flames.Count > 0) {
			damageCoolDown -= Time.deltaTime;
			// Only a character raised off the street, with feet above UPPER_BOUND minus 1.5 foot
			// radii, and within 0.85 units of the spot's x, takes damage. The first tick comes
			// after 0.15 seconds and later ones every 0.25 seconds.
			if (character.CharacterInput.FootPosition.y >= UPPER_BOUND - character.CharacterInput.FootRadius * 1.5) {
				if (Mathf.Abs(character.CharacterInput.FootPosition.x - position.x) <= 0.85f && damageCoolDown <= 0) {
					// Fire takes 1 health at a time down to the last point; after that it sets the
					// character on fire instead.
					if (character.Health.HitPoints > 1) {
						character.HitHealth(1, Vector2.zero, Vector2.zero, true, false);
					} else {
						character.SetOnFire();
					}
					damageCoolDown = 0.25f;
				}
			}
			// Walks backwards so RemoveAt leaves earlier indices intact. A flame is removed once
			// the tram's left edge is more than 0.25 left of it.
			for (int i = flames.Count - 1; i >=0; i--) {
				if (flames[i] != null) {
					if (bossVehicle.renderer_body.bounds.min.x < flames[i].transform.position.x - 0.25f) {
						flames[i].DestroyPooled();
						flames.RemoveAt(i);
					}
				}
			}
			yield return null;
		}
		// Lowers fireIndex below chargeIndex, so ForcePlayerReturn may light a new fire for the
		// current charge.
		fireIndex = chargeIndex - 1;
		foreach (PooledObject po in flames) {
			po.DestroyPooled();
		}
	}
}
