/*
 * Runs a scene's scripted tram crashes, from arming four triggers in a fixed order to the crash
 * effects and the optional unloading of enemy reinforcements. Start awaits each TramTrigger in
 * turn, so a trigger is only watched after the previous one has finished or aborted. Each trigger
 * waits for the player or sidekick to enter a zone near its spawner, then spawns a tram that
 * drives until it touches a tram stop, crashes, rebounds and may release reinforcements.
 * InitialSetup makes low-lying enemies deaf, and each trigger's OnTrigger un-deafens the enemies
 * from the next tram upward, so enemies wake up in stages.
 */
using UnityEngine;
using System.Collections;

using ArtificialIntelligence.Runtime;
using System;

public class SceneScript_e1_l2_3_deposito : SceneScript {
	
	/// <summary>
	/// Rebound distance in world units for a crash; TramTrigger multiplies it by reboundMultiplier,
	/// so 0.55 becomes 0.1375 for trigger #3.
	/// </summary>
	private static float TRAM_CRASH_REBOUND_SPACE = 0.55f;
	public Sprite crashedTramSprite_front = null;
	public Sprite crashedTramSprite_back = null;
	
	/// <summary>
	/// Spawner pool for reinforcements; TramReinforcements picks one at random for each enemy.
	/// </summary>
	public CharacterSpawner[] tramReinforcements = null;
	
	#region INITIALIZATION METHODS
	
	private IEnumerator Start() {
		
		// The base initialization has to finish before the triggers read mapEngine bounds or
		// scriptedObjects.
		yield return base.Initialize(Globals.SceneType.FootScene);
		
		#region TRIGGER #1
		
		// X limits are fractions of the background width counted from -extents.x. With a width of
		// 20, minX is -10 + 15 = 5 and maxX is 10, so this zone is the rightmost quarter.
		yield return StartCoroutine(TramTrigger(
			spawnerID: "crashingTram_1",
			minX: -mapEngine.backgroundBounds.bounds.extents.x + 0.75f * mapEngine.backgroundBounds.bounds.size.x,
			maxX: mapEngine.backgroundBounds.bounds.extents.x,
			distance: 1f,
			speed: 7.5f,
			reboundMultiplier: 1f,
			allowSidekick: true,
			reinforcements: false,
			abortDistance: 2f,
			OnTrigger: () => {
				// Wakes enemies standing at or above the next tram, which releases one band of
				// enemies per crash.
				makeEnemyDeaf_IfOver(
					ifOverYCoordinate: scriptedObjects["crashingTram_2"].transform.position.y,
					deafSwitch: false
				);
			}
		));
		
		#endregion
		
		#region TRIGGER #2
		
		yield return StartCoroutine(TramTrigger(
			spawnerID: "crashingTram_2",
			minX: -mapEngine.backgroundBounds.bounds.extents.x + 0f * mapEngine.backgroundBounds.bounds.size.x,
			maxX: -mapEngine.backgroundBounds.bounds.extents.x + 0.25f * mapEngine.backgroundBounds.bounds.size.x,
			distance: 0.7f,
			speed: 7.5f,
			reboundMultiplier: 1f,
			allowSidekick: true,
			reinforcements: false,
			abortDistance: 2f,
			OnTrigger: () => {
				makeEnemyDeaf_IfOver(
					ifOverYCoordinate: scriptedObjects["crashingTram_3"].transform.position.y,
					deafSwitch: false
				);
			}
		));
		#endregion
		
		#region TRIGGER #3
		
		// This trigger alone sends reinforcements, and its lower reboundMultiplier keeps the tram
		// near the stop where the enemies step out.
		yield return StartCoroutine(TramTrigger(
			spawnerID: "crashingTram_3",
			minX: -mapEngine.backgroundBounds.bounds.extents.x + 0.75f * mapEngine.backgroundBounds.bounds.size.x,
			maxX: mapEngine.backgroundBounds.bounds.extents.x,
			distance: 1f,
			speed: 9f,
			reboundMultiplier: 0.25f,
			allowSidekick: true,
			reinforcements: true,
			abortDistance: 2f,
			OnTrigger: () => {
				makeEnemyDeaf_IfOver(
					ifOverYCoordinate: scriptedObjects["crashingTram_4"].transform.position.y,
					deafSwitch: false
				);
			}
		));
		
		#endregion
		
		#region TRIGGER #4
		
		// Trigger #4 sets allowSidekick to false, so only the player's position can fire it.
		yield return StartCoroutine(TramTrigger(
			spawnerID: "crashingTram_4",
			minX: -mapEngine.backgroundBounds.bounds.extents.x + 0.3f * mapEngine.backgroundBounds.bounds.size.x,
			maxX: -mapEngine.backgroundBounds.bounds.extents.x + 1f * mapEngine.backgroundBounds.bounds.size.x,
			distance: -0.5f,
			speed: 6f,
			reboundMultiplier: 1f,
			allowSidekick: false,
			reinforcements: false,
			abortDistance: 2f,
			OnTrigger: () => {
				// Using the background's minimum y makes every remaining enemy hear again.
				makeEnemyDeaf_IfOver(
					ifOverYCoordinate: mapEngine.backgroundBounds.bounds.min.y,
					deafSwitch: false
				);
			}
		));
		
		#endregion
		
	}
	
	protected override IEnumerator InitialSetup() {

		// The tram spawners are looked up up front because the next statement reads crashingTram_1
		// from scriptedObjects and would fail without it.
		FindObjectsByName(
			"crashingTram_1",
			"crashingTram_2",
			"crashingTram_3",
			"crashingTram_4"
		);
		// Enemies at or below the first tram start deaf, and the triggers later switch this off
		// band by band.
		makeEnemyDeaf_IfUnder(
			ifUnderYCoordinate: scriptedObjects["crashingTram_1"].transform.position.y,
			deafSwitch: true
		);
		
		GameObject[] showcaseObjects_on = FindObjectsByName(
			"showcase_ON",
			"showcaseObj_on"
		);
		// Both looked-up showcase objects are hidden at scene start.
		foreach (GameObject showcaseObj in showcaseObjects_on) {
			showcaseObj.gameObject.SetActive(false);
		}
		
		yield return null;
	}
	
	/// <summary>
	/// Sets Deaf on every enemy-tagged object whose y is at or below the limit (inclusive). Enemies
	/// without a CharacterInput are skipped.
	/// </summary>
	private void makeEnemyDeaf_IfUnder(
		float ifUnderYCoordinate,
		bool deafSwitch
	) {
		foreach (GameObject obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
			if (obj.GetComponent<CharacterInput>() != null) {
				if (obj.transform.position.y <= ifUnderYCoordinate) {
					obj.GetComponent<CharacterInput>().Deaf = deafSwitch;
				}
			}
		}
	}
	/// <summary>
	/// Mirror of makeEnemyDeaf_IfUnder that uses an inclusive at-or-above test on y.
	/// </summary>
	private void makeEnemyDeaf_IfOver(
		float ifOverYCoordinate,
		bool deafSwitch
	) {
		foreach (GameObject obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
			if (obj.GetComponent<CharacterInput>() != null) {
				if (obj.transform.position.y >= ifOverYCoordinate) {
					obj.GetComponent<CharacterInput>().Deaf = deafSwitch;
				}
			}
		}
	}
	
	#endregion
	#region TRAM METHODS
	
	/// <summary>
	/// Arms a VehicleSpawner and hooks its spawn event. The spawned vehicle is registered under
	/// tramName, which is what TramTrigger polls for before it continues.
	/// </summary>
	private void SpawnCrashingTram(string spawnerID, string tramName) {
		
		VehicleSpawner spawner = null;
		if (scriptedObjects.ContainsKey(spawnerID) && scriptedObjects[spawnerID] != null && scriptedObjects[spawnerID].GetComponent<VehicleSpawner>() != null) {
			spawner = scriptedObjects[spawnerID].GetComponent<VehicleSpawner>();
		} else {
			// Relies on the lookup registering the object under spawnerID, since the next line
			// reads it back from scriptedObjects.
			if (FindObjectByName(spawnerID, spawnerID) != null) {
				spawner = scriptedObjects[spawnerID].GetComponent<VehicleSpawner>();
			} else {
				spawner = null;
			}
		}
		
		if (spawner != null) {
			// Every tram from this spawner gets HandleTramCollision, so covers and pickups along
			// its path react to it.
			spawner.OnSpawn += (VehicleInput v) => {
				scriptedObjects.Add(tramName, v.gameObject);
				v.OnCollision += HandleTramCollision;
			};
			spawner.triggered = false;
		}
	}
	
	/// <summary>
	/// A hit cover has its parent's sprite hidden and plays a crash sound. A hit weapon pickup is
	/// destroyed.
	/// </summary>
	private void HandleTramCollision(GameObject collidedObject) {
		if (collidedObject.transform.parent != null && collidedObject.transform.parent.GetComponent<CoverObject>() != null) {
			// Cover object is hit
			collidedObject.transform.parent.GetComponent<SpriteRenderer>().enabled = false;
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, collidedObject.transform.position);
		} else if (collidedObject.GetComponent<PickablePowerup_Weapon>() != null) {
			// Pickable weapon is hit
			Destroy(collidedObject.gameObject);
		}
	}
	
	/// <summary>
	/// Drives one crash from start to end: wait for the zone, spawn, run until a tram stop, crash
	/// effects, rebound, then the optional reinforcements. If the player drops more than
	/// abortDistance below the spawner first, it ends without spawning and OnTrigger never runs.
	/// </summary>
	private IEnumerator TramTrigger(
		string spawnerID,
		float minX,
		float maxX,
		float distance,
		float speed,
		bool reinforcements,
		bool allowSidekick = true,
		float reboundMultiplier = 1f,
		System.Action OnTrigger = null,
		float abortDistance = 2f
	) {
		GameObject spawner = null;
		if (scriptedObjects.ContainsKey(spawnerID)) {
			spawner = scriptedObjects[spawnerID];
		} else {
			spawner = FindObjectByName(spawnerID, spawnerID);
		}
		if (spawner != null) {
			// The wait holds while the player is above spawner.y + distance or outside minX..maxX,
			// and the sidekick, if allowed and present, is outside the zone as well. A
			// negative distance, as in trigger #4, means the player must be below the spawner.
			while ((playerCharacter.CharacterInput.FootPosition.y > spawner.transform.position.y + distance ||
				playerCharacter.CharacterInput.FootPosition.x < minX ||
				playerCharacter.CharacterInput.FootPosition.x > maxX) &&
				(!allowSidekick || FindSidekick() == null || FindSidekick().CharacterInput.FootPosition.y > spawner.transform.position.y + distance ||
				FindSidekick().CharacterInput.FootPosition.x < minX || FindSidekick().CharacterInput.FootPosition.x > maxX)) {
				if (playerCharacter.CharacterInput.FootPosition.y < spawner.transform.position.y - abortDistance) {
					yield break;
				}
				yield return null;
			}
			
			// The "_v" suffix keeps the spawned tram's key apart from its spawner's key.
			SpawnCrashingTram(spawnerID, (spawnerID + "_v"));
			
			// The spawn is asynchronous, so this loop waits until the OnSpawn handler has added
			// the tram.
			while (!scriptedObjects.ContainsKey(spawnerID + "_v")) {
				yield return null;
			}
			VehicleInput tram = scriptedObjects[spawnerID + "_v"].GetComponent<VehicleInput>();
			GameObject collidedObject = null;
			float direction = 0f;
			if (tram != null) {
				
				// OnTrigger fires only once a VehicleInput tram exists, not when the zone is
				// entered.
				if (OnTrigger != null) {
					OnTrigger();
				}
				
				tram.speed = speed;
				
				// Recognize tram stop
				Action<GameObject> collDelegate = (GameObject obj) => {
					// A collider counts as a stop if it or its parent is named with the "tramStop"
					// prefix. The first such collider is kept for placing the crash sprite.
					if (obj.name.StartsWith("tramStop") || (obj.transform.parent != null && obj.transform.parent.name.StartsWith("tramStop"))) {
						collidedObject = obj;
					}
				};
				tram.OnCollision += collDelegate;
				// direction is -1 when the tram drives left and +1 when it drives right. It picks
				// the crash sprite and offset and mirrors every effect offset toward the tram's
				// front.
				direction = Math.Sign(tram.currentAxis.x);
				AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE, tram.gameObject);
				
				// Wait for recognizing
				while (collidedObject == null) {
					yield return null;
				}
				tram.OnCollision -= collDelegate;
				
				mapEngine.ShakeCamera(5, 2.5f);
				
				GameObject crashFXObj = new GameObject("CrashSprite");
				SpriteRenderer crashFX = crashFXObj.AddComponent<SpriteRenderer>();
				crashFX.sprite = direction < 0 ? crashedTramSprite_front : crashedTramSprite_back;
				// Parented to the stop, so the wreck sprite stays at the stop rather than moving
				// with the tram's rebound.
				crashFXObj.transform.SetParent(collidedObject.transform);
				if (direction < 0) {
					crashFXObj.transform.localPosition = new Vector3(3.225f, -0.38f, -0.01f);
				} else {
					crashFXObj.transform.localPosition = new Vector3(-3.41f, -0.4f, -0.01f);
				}
				
				// Create FX
				SpriteFX.SpawnEffects(
					SpriteFX.FXType.HitEffect_TramDebries,
					tram.gameObject,
					new Vector3[] { tram.transform.position
						+ new Vector3(2.8f * direction, UnityEngine.Random.Range(-1.1f, -0.85f), 0f),
						tram.transform.position
						+ new Vector3(2.8f * direction, UnityEngine.Random.Range(-1.55f, -1.25f), 0f) },
					0.25f
				);
				SpriteFX.SpawnEffects(
					SpriteFX.FXType.HitEffect_GlassParticles,
					tram.gameObject,
					new Vector3[] { tram.transform.position
						+ new Vector3(UnityEngine.Random.Range(3.1f, 3.2f) * direction, UnityEngine.Random.Range(-1.75f, -1.55f), 0f),
						tram.transform.position
						+ new Vector3(UnityEngine.Random.Range(3.1f, 3.2f) * direction, UnityEngine.Random.Range(-1.75f, -1.55f), 0f),
						tram.transform.position
						+ new Vector3(UnityEngine.Random.Range(3.1f, 3.2f) * direction, UnityEngine.Random.Range(-1.75f, -1.55f), 0f) },
					0.75f
				);
				SpriteFX.SpawnEffect(
					SpriteFX.FXType.HitEffect_WhiteFlash,
					tram.gameObject,
					tram.transform.position + new Vector3(3f * direction, UnityEngine.Random.Range(-0.2f, -0.1f), 1.5f),
					0f
				);
				SpriteFX.SpawnEffect(
					SpriteFX.FXType.HitEffect_MetalPlates2,
					tram.gameObject,
					tram.transform.position + new Vector3(2.8f * direction, UnityEngine.Random.Range(-1.1f, -0.85f), 0f),
					0f
				);
				
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, tram.transform.position + new Vector3(2.8f * direction, 0f, 0f));
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK, tram.transform.position + new Vector3(2.8f * direction, 0f, 0f));
				// The tram's animator, VehicleInput and axis are all switched off, so only the
				// rigidbody velocity set below moves it.
				tram.GetComponent<Animator>().enabled = false;
				if (tram.transform.Find("Driver") != null) {
					Animator driverAnimator = tram.transform.Find("Driver").GetComponent<Animator>();
					if (driverAnimator != null) {
						// Plays the driver's one-shot at normal speed; the reinforcement branch
						// later waits for that animation to reach its PermanentSprite state.
						driverAnimator.speed = 1f;
						driverAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
						driverAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
					}
				}
				tram.enabled = false;
				tram.currentAxis = Vector2.zero;
				
				float collisionX = tram.transform.position.x;
				// Pushes the tram back against its travel at 1 unit per second, set every frame,
				// until it is the rebound distance from the impact point. At a multiplier of 1
				// this is 0.55 units, or about 0.55 seconds.
				while (Mathf.Abs(tram.transform.position.x - collisionX) < TRAM_CRASH_REBOUND_SPACE * reboundMultiplier) {
					tram.GetComponent<Rigidbody2D>().velocity = (Vector2.right * -direction);
					yield return null;
				}
				
				// Once the push stops, drag lets the tram slide to a halt.
				tram.GetComponent<Rigidbody2D>().drag = 1f;
				
				#region Reinforcements
				
				if (reinforcements) {
					
					if (tram.transform.Find("Driver") != null) {
						
						Animator driverAnimator = tram.transform.Find("Driver").GetComponent<Animator>();
						if (driverAnimator != null) {
							// Doors open only after the driver's crash animation has settled.
							while (
								driverAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash
								!= Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite
							) {
								yield return null;
							}
						}
					}
					
					AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_OPEN, tram.transform.position);
					
					Animator tramAnimator = tram.GetComponent<Animator>();
					tramAnimator.enabled = true;
					tramAnimator.SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
					tramAnimator.SetTrigger(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front);
					
					while (
							tramAnimator.GetCurrentAnimatorStateInfo(
								Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor
							).shortNameHash != Globals.AnimatorHashes.VehicleAnimator.States.Door_Open
						) {
						yield return null;
					}
					
					// The animator is turned off once the door reaches Door_Open, which leaves the
					// door frozen open.
					tramAnimator.enabled = false;
					
					int reinforcementsCount = 3;
					// The base count of 3 is scaled by difficulty, clamped to 3..5 and truncated,
					// so a factor of 1.5 gives 4.5 and then 4. A sidekick doubles it, to 6..10.
					reinforcementsCount = (int) Mathf.Clamp(reinforcementsCount * GameSettings.GetDifficultyFactor(), 3, 5);
					if (FindSidekick() != null) {
						reinforcementsCount *= 2;
					}
					
					// Started without being awaited, so TramTrigger returns and Start arms the
					// next trigger while enemies are still stepping out.
					StartCoroutine(TramReinforcements(tram, reinforcementsCount));
				}
				
				#endregion
			}
		}
	}
	
	private IEnumerator TramDriverShooting(VehicleInput tram) {
		if (tram.transform.Find("Driver") != null) {
			Animator driverAnimator = tram.transform.Find("Driver").GetComponent<Animator>();
			
			GameCharacter genericEnemy = driverAnimator.GetComponent<GameCharacter>();
			genericEnemy.LoadData(new CharacterData() {
				hitPoints = 1,
				allowInstantKill = false,
				factionID = AIFactions.ENEMIES_1,
				specialAction = CharacterInput.SpecialAction.None,
				AIBrain = CharacterData.ArtificialIntelligenceBrain.None
			});
			genericEnemy.enabled = false;
			genericEnemy.CharacterInput.enabled = false;
			
			if (driverAnimator != null) {
				driverAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
				driverAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
				yield return null;
				
				bool waitShoot = true;
				bool shot = false;
				while (genericEnemy.Health.HitPoints > 0) {
					float animProgress = driverAnimator.GetCurrentAnimatorStateInfo(
						0
					).normalizedTime - ((int) driverAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime);
					
					if (animProgress < 12.0 / 36 && waitShoot) {
						driverAnimator.speed = 0f;
						shot = false;
						if (playerCharacter.transform.position.y < driverAnimator.transform.position.y) {
							if (Mathf.Abs(playerCharacter.transform.position.y - driverAnimator.transform.position.y) < playerCharacter.CharacterInput.WeaponData.range) {
								if (Mathf.Abs(playerCharacter.transform.position.x - driverAnimator.transform.position.x) < 1f) {
									waitShoot = false;
									driverAnimator.speed = 1f;
								}
							}
						}
					} else if (animProgress >= (12f / 36) && !shot) {
						shot = true;
						waitShoot = true;
						SingletonMonoBehaviour<BulletManager>.instance.Fire(
							driverAnimator.gameObject,
							(Vector2) driverAnimator.transform.position + new Vector2(0.1f, -0.75f),
							(Vector2) playerCharacter.transform.position,
							playerCharacter.CharacterInput.WeaponData.range,
							BulletManager.BulletType.Pistol,
							driverAnimator.GetComponent<Collider2D>()
						);
						AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_PISTOL, driverAnimator.transform.position);
					}
					yield return null;
				}
				if (genericEnemy.Health.HitPoints <= 0) {
					driverAnimator.speed = 1f;
					driverAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
					driverAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
					PooledObject bloodPool = SpriteFX.GetPool(SpriteFX.FXType.FloorEffect_BloodPuddle).GetObjectByOwner(driverAnimator.gameObject);
					if (bloodPool != null) {
						bloodPool.DestroyPooled();
					}
					
					AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_CHARACTERS_DEATH, driverAnimator.transform.position);
				}
			}
		}
	}
	
	/// <summary>
	/// Releases count enemies one at a time. Each spawns at the door, walks straight down through
	/// the tram with foot collision off and invulnerability on, then gets its AI back. Spawns are
	/// at least 1.5 seconds apart, plus walking time.
	/// </summary>
	private IEnumerator TramReinforcements(VehicleInput tram, int count) {
		for (int k = 0; k < count; k++) {
			int index = Globals.StaticRandom.RandomNewNumber(0, tramReinforcements.Length);
			GameCharacter chara = tramReinforcements[index].SpawnSingle();
			chara.transform.position = tram.transform.position + new UnityEngine.Vector3(-0.85f, -0.9f);
			chara.CharacterInput.SwitchToScriptedMode();
			chara.CharacterInput.DrawGun(null, false);
			// Full awareness of the player means each reinforcement is alerted to the player as it
			// leaves the tram.
			chara.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
			chara.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 270f, false);
			// The overlay starts black and is then set to white with the second argument true,
			// presumably as a transition while the enemy leaves the dark interior.
			chara.CharacterInput.SetOvelayColor(new Color(0f, 0f, 0f, 1f), false);
			yield return null;
			// Waiting one frame after spawning lets the spawn settle before collision and movement
			// change.
			chara.CharacterInput.EnableFootCollision(false);
			chara.CharacterInput.currentAxis = Vector2.down;
			chara.Health.Invulnerable = true;
			chara.GetComponent<MapObjectBehaviour>().heightOffset = 0.3f;
			chara.CharacterInput.SetOvelayColor(new Color(1f, 1f, 1f, 1f), true);
			// Walks until the feet are four foot-radii below the bottom of the tram's foot
			// collider, clear of the vehicle.
			while (chara.CharacterInput.FootPosition.y > tram.footCollider.bounds.min.y - (chara.CharacterInput.FootRadius * 4f)) {
				yield return null;
			}
			chara.CharacterInput.currentAxis = Vector2.zero;
			chara.CharacterInput.EnableFootCollision(true);
			chara.Health.Invulnerable = false;
			chara.GetComponent<MapObjectBehaviour>().heightOffset = 0f;
			// The enemy stays scripted for half a second on the ground before its own AI takes
			// over.
			yield return new WaitForSeconds(0.5f);
			chara.CharacterInput.RestoreFromScriptedMode();
			yield return new WaitForSeconds(1f);
		}
	}
	
	#endregion
}
