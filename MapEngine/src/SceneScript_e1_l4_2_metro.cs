/*
 * Scripts a top-down level in which the player and two scripted, invulnerable sidekicks hold three
 * horizontal strips of the map against timed enemy waves. The sidekicks then run to a parked car,
 * a vehicle arrives and throws a molotov at it, and the exit opens. Start runs the strips one
 * after another, then starts the escape and car-approach coroutines and waits only on the
 * explosion. These coroutines coordinate through the bool fields. InitialSetup fills the sidekick
 * and spawner lists that every later step reads. The camera and border bounds are narrowed for
 * each stage and widened again when it ends.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

using ArtificialIntelligence.Core;
using ArtificialIntelligence.Runtime;

public class SceneScript_e1_l4_2_metro : SceneScript
{
	const float ZOOMOUT_POINT = 3.0f;

	/// <summary>
	/// Bounds for the clamped suffix of the first-spawn quote key; survivalFirstSpawnQuoteIndex
	/// starts at the lower one.
	/// </summary>
	const float FIRST_SPAWN_QUOTE_INDEX_MIN = 5.0f;
	const float FIRST_SPAWN_QUOTE_INDEX_MAX = 7.0f;

	public ParticleSystem carExplodeSmoke;
	public VehicleInput molotovBike;

	/// <summary>
	/// Floor y of each survival strip, descending as the player moves down. Entry i pairs with
	/// rowDuration[i] and rowSpawnsInterval[i], and the last entry is also the line EscapeApproach
	/// waits for.
	/// </summary>
	float[] blockingPoints = new float[3] { -2.0f, -8.0f, -13.0f };
	/// <summary>
	/// Seconds each strip keeps spawning before it waits for the survivors to die.
	/// </summary>
	float[] rowDuration = new float[3] { 10.0f, 10.0f, 10.0f };
	/// <summary>
	/// Seconds between spawn waves in each strip, shrinking from 3.5 to 3.0 so later strips spawn
	/// slightly more often.
	/// </summary>
	float[] rowSpawnsInterval = new float[3] { 3.5f, 3.25f, 3.0f };

	/// <summary>
	/// The index in this list matters: index 0 keeps to the player's left and index 1 to the right,
	/// and the same index picks each sidekick's escape route and escaped flag.
	/// </summary>
	List<GameCharacter> sidekicks = new List<GameCharacter>();
	/// <summary>
	/// Filled in InitialSetup by sorting the "reinforcementSpawner" objects by where they sit
	/// relative to the background.
	/// </summary>
	List<CharacterSpawner> reinforcementSpawners_left = new List<CharacterSpawner>();
	List<CharacterSpawner> reinforcementSpawners_top = new List<CharacterSpawner>();
	List<CharacterSpawner> reinforcementSpawners_right = new List<CharacterSpawner>();

	/// <summary>
	/// Set once by EscapeApproach; each SidekickFollow loop checks it every frame and stops.
	/// </summary>
	bool abortSidekickFollow = false;
	bool abortReinforcements = false;

	/// <summary>
	/// Raised after each strip's first spawn quote, so successive strips use successive keys up to
	/// the maximum.
	/// </summary>
	int survivalFirstSpawnQuoteIndex = (int)FIRST_SPAWN_QUOTE_INDEX_MIN;

	/// <summary>
	/// Range in seconds for the random pause between sidekick shots; SidekickFollow also uses the
	/// maximum as the upper bound of a position offset.
	/// </summary>
	const float SIDEKICK_SHOOT_INTERVAL_MIN = 0.5f;
	const float SIDEKICK_SHOOT_INTERVAL_MAX = 1.5f;
	const float ESCAPE_POINT = -1.5f;

	/// <summary>
	/// Set by SidekickEscape when each sidekick reaches its spot by the car; CarExplode and
	/// EscapeApproach wait on both.
	/// </summary>
	bool sidekick1escaped = false;
	bool sidekick2escaped = false;
	/// <summary>
	/// Set by PlayerCarApproach when the player reaches the car. It releases CarExplode and stops
	/// the first sidekick's repeated quote.
	/// </summary>
	bool pieroescaped = false;

	/// <summary>
	/// With no saved checkpoint, the zoom-out runs first and saves one. When loading from that
	/// checkpoint, the zoom is set at once and the sidekicks are placed one unit to the left and
	/// right of the player. The three strips run strictly in order, and each returns only after its
	/// enemies are dead and the camera has moved on. The exit opens once CarExplode completes.
	/// </summary>
	IEnumerator Start ()
	{
		yield return base.Initialize (Globals.SceneType.FootScene);
		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
		{
			yield return ZoomOut ();
			playerCharacter.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-08"), 3.0f, true);
		}
		else
		{
			mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);
			for (int sk = 0; sk < sidekicks.Count; ++sk)
			{
				sidekicks [sk].transform.position = playerCharacter.transform.position + (sk == 0 ? Vector3.left : Vector3.right);
			}
		}

		// The gun lock applied in InitialSetup is lifted only here, right before the first strip.
		AbortPlayerGunLock ();
		playerCharacter.CharacterInput.LockGunDraw = false;
		yield return SurvivalRow (0);
		yield return SurvivalRow (1);
		yield return SurvivalRow (2);

		// These two are started, not awaited; CarExplode waits on the flags they and
		// SidekickEscape set.
		StartCoroutine (EscapeApproach ());
		StartCoroutine (PlayerCarApproach ());
		yield return CarExplode ();

		EnableExit ();
		yield break;
	}

	#region Setup

	/// <summary>
	/// Prepares the scene before Start's sequence: locks the player's gun, parks the car, spawns
	/// and configures both sidekicks, sorts the reinforcement spawners, hides the exit and sets the
	/// night shading.
	/// </summary>
	protected override IEnumerator InitialSetup ()
	{
		ForcePlayerGunLock ();

		// The car spawns switched off, stationary and mirrored on x, with its headlight and
		// exhaust objects hidden, so it stays a parked prop until CarExplode.
		SpawnVehicle ("escapeCarSpawner", "escapeCar", (vehicle) => {
			vehicle.enabled = false;
			vehicle.speed = 0.0f;
			vehicle.transform.localScale = new Vector3 (-1, 1, 1);
			vehicle.transform.Find ("Headlight").gameObject.SetActive (false);
			vehicle.transform.Find ("ExhaustSmoke").gameObject.SetActive (false);
		}, true);

		// Native zoom is applied first so the width read below is the native camera width; the
		// zoom switches to Half only at the end of setup.
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);

		// Limits the area to the native camera width plus one unit on either side of x = 0, with
		// the full background height.
		mapEngine.ChangeBorderBoundsBySides (
			-GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.x - 1.0f,
			GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.x + 1.0f,
			mapEngine.backgroundBounds.bounds.max.y,
			mapEngine.backgroundBounds.bounds.min.y);

		for (int sk = 0; sk < 2; ++sk)
		{
			sidekicks.Add (SpawnSingleCharacter (string.Format ("sidekick{0}Spawner", sk + 1), string.Format ("sidekick{0}", sk + 1), Globals.TagDictionary.UNTAGGED));
			// The sidekick is put under AI control with Blind, Deaf and Invulnerable set; its
			// movement and shooting come from the coroutines started below.
			sidekicks [sidekicks.Count - 1].CharacterInput.currentMode = CharacterInput.ControllerMode.AI;
			sidekicks [sidekicks.Count - 1].CharacterInput.Blind = true;
			sidekicks [sidekicks.Count - 1].CharacterInput.Deaf = true;
			sidekicks [sidekicks.Count - 1].Health.Invulnerable = true;
			// Collisions are ignored with the player and with each sidekick spawned before this
			// one, so the group can overlap without pushing each other.
			sidekicks [sidekicks.Count - 1].CharacterInput.IgnoreCollision (playerCharacter.CharacterInput, true);
			sidekicks [sidekicks.Count - 1].CharacterInput.SetLookingDirection (Mathf.PI * 1.5f, false);
			for (int prev_sk = sidekicks.Count - 2; prev_sk >= 0; --prev_sk)
			{
				sidekicks [sidekicks.Count - 1].CharacterInput.IgnoreCollision (sidekicks [prev_sk].CharacterInput, true);
			}
			// The top border collider is ignored as well, so the sidekick can pass beyond the
			// background's top edge.
			sidekicks [sidekicks.Count - 1].CharacterInput.IgnoreCollision (mapEngine.backgroundBounds.transform.Find ("Bound_T").GetComponent<Collider2D> (), true);
			// Each side's shots skip the other's coarse collider. The sidekick ignores the
			// player's collider, and the sidekick's collider is added to the player's list, which
			// is created here only if absent. OnMapLeave undoes the player's side.
			sidekicks [sidekicks.Count - 1].CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D> ();
			sidekicks [sidekicks.Count - 1].CharacterInput.IgnoredCollidersWhenFiring.Add (playerCharacter.CharacterInput.coarseCollider);

			if (playerCharacter.CharacterInput.IgnoredCollidersWhenFiring == null)
			{
				playerCharacter.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D> ();
			}
			playerCharacter.CharacterInput.IgnoredCollidersWhenFiring.Add (sidekicks [sidekicks.Count - 1].CharacterInput.coarseCollider);

			// If FindSidekick returns a character, its collider is excluded from this sidekick's
			// shots too.
			if (FindSidekick () != null)
			{
				sidekicks [sidekicks.Count - 1].CharacterInput.IgnoredCollidersWhenFiring.Add (FindSidekick ().CharacterInput.coarseCollider);
			}
			// An IdleBrain is created at the sidekick's foot position and registered with the
			// AIExecutor singleton. SidekickFollow and SidekickEscape cast AIBrain back to
			// IdleBrain, so the brain type must stay.
			sidekicks [sidekicks.Count - 1].CharacterInput.ImplantBrain (new IdleBrain (0, 0, sidekicks [sidekicks.Count - 1].CharacterInput.GetInstanceID (),
				((Vector2)sidekicks [sidekicks.Count - 1].CharacterInput.FootPosition).ToPositionClass (), null));
			AIExecutor.RegisteredBrain sk_rb = new AIExecutor.RegisteredBrain ();
			sk_rb.brain = sidekicks [sidekicks.Count - 1].CharacterInput.AIBrain;
			sk_rb.character = sidekicks [sidekicks.Count - 1];
			sk_rb.instanceID = sidekicks [sidekicks.Count - 1].CharacterInput.GetInstanceID ();
			SingletonMonoBehaviour<AIExecutor>.instance.RegisterBrain (sk_rb);

			// The gun is drawn at once and the player's entry in the awareness map is preset. The
			// sidekick's y is then snapped to the player's, and SidekickFollow repeats that snap.
			sidekicks [sidekicks.Count - 1].CharacterInput.DrawGun (null, true);
			sidekicks [sidekicks.Count - 1].CharacterInput.AIBrain.AwarnessMap [playerCharacter.GetInstanceID ()] = 0.89f;
			sidekicks [sidekicks.Count - 1].transform.position = new Vector3 (
				sidekicks [sidekicks.Count - 1].transform.position.x,
				playerCharacter.transform.position.y,
				sidekicks [sidekicks.Count - 1].transform.position.z
			);
			sidekicks [sidekicks.Count - 1].CharacterInput.SetLookingDirection (Mathf.PI * 1.5f, false);
			StartCoroutine (SidekickFollow (sidekicks [sidekicks.Count - 1].CharacterInput, sk));

			mapEngine.SnapToPosition (playerObject.transform.position, false, false);
		}

		// Spawners above the background top go to the top list; otherwise x < 0 goes to the left
		// list and x > 0 to the right. A spawner at exactly x = 0 below the top, or an object
		// without a CharacterSpawner, lands in no list and is never used.
		GameObject[] spawnerObjs = FindObjectsByName ("reinforcementSpawner", "reinforcementSpawner");
		for (int s = 0; s < spawnerObjs.Length; ++s)
		{
			CharacterSpawner spawner = spawnerObjs [s].GetComponent<CharacterSpawner> ();

			if (spawner != null)
			{
				spawner.alreadyAwareOfPlayer = true;
				spawner.gunAlreadyDrawn = true;

				if (spawner.transform.position.y > mapEngine.backgroundBounds.bounds.max.y)
				{
					reinforcementSpawners_top.Add (spawner);
					HandleOutOfBoundsCharacterSpawner (spawner, 1.75f);
				}
				else if (spawner.transform.position.x < 0)
				{
					reinforcementSpawners_left.Add (spawner);
					HandleOutOfBoundsCharacterSpawner (spawner, 3.0f);
				}
				else if (spawner.transform.position.x > 0)
				{
					reinforcementSpawners_right.Add (spawner);
					HandleOutOfBoundsCharacterSpawner (spawner, 3.0f);
				}
			}
		}

		// The exit warp zone stays hidden until EnableExit; its arrow flag is set while it is
		// inactive.
		FindWarpZone ("exitPoint").gameObject.SetActive (false);
		FindWarpZone ("exitPoint").arrowIgnoreEnemies = true;

		// Half zoom and the tighter border margins apply until ZoomOut switches back to Native.
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Half);
		mapEngine.ChangeBorderBounds (1.0f, 1.0f, 0.5f, 0.5f);

		// Night shading is 0.8 on this map; OnMapLeave sets it to 0.7.
		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.8f);

		yield return null;
	}

	/// <summary>
	/// Opens the area from the background's left edge to three units past the exit zone, at full
	/// height, then shows the exit. Start calls it once, after CarExplode finishes.
	/// </summary>
	void EnableExit ()
	{
		mapEngine.ChangeBorderBoundsBySides (mapEngine.backgroundBounds.bounds.min.x,
		                                     FindWarpZone ("exitPoint").transform.position.x + 3.0f,
		                                     mapEngine.backgroundBounds.bounds.max.y,
		                                     mapEngine.backgroundBounds.bounds.min.y);

		FindWarpZone ("exitPoint").gameObject.SetActive (true);
	}

	/// <summary>
	/// Undoes the player-side firing exclusions added in InitialSetup. Each sidekick collider is
	/// removed, and if that leaves the list empty it is set back to null, the state InitialSetup
	/// treats as absent.
	/// </summary>
	protected override void OnMapLeave ()
	{
		base.OnMapLeave ();

		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.7f);

		if (playerCharacter.CharacterInput.IgnoredCollidersWhenFiring != null)
		{
			for (int sk = 0; sk < sidekicks.Count; ++sk)
			{
				if (playerCharacter.CharacterInput.IgnoredCollidersWhenFiring.Contains (sidekicks [sk].CharacterInput.coarseCollider))
				{
					playerCharacter.CharacterInput.IgnoredCollidersWhenFiring.Remove (sidekicks [sk].CharacterInput.coarseCollider);
				}
			}

			if (playerCharacter.CharacterInput.IgnoredCollidersWhenFiring.Count == 0)
			{
				playerCharacter.CharacterInput.IgnoredCollidersWhenFiring = null;
			}
		}
	}

	#endregion

	#region Routines

	/// <summary>
	/// Waits for the player to walk down to the point where the first strip would fill the camera.
	/// It then eases the camera from its current size to Native size over about one second and
	/// saves a checkpoint one unit above that point.
	/// </summary>
	IEnumerator ZoomOut ()
	{
		// Example: with a camera 10 units tall, -2 + 5 + 1 = 4, so the zoom starts once the
		// player's foot y is at or below 4.
		float zoomoutPoint = blockingPoints [0] + GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).size.y * 0.5f + 1.0f;
		while (playerCharacter.CharacterInput.FootPosition.y > zoomoutPoint)
		{
			yield return null;
		}

		// The sidekick spawner is flagged ForbiddenZone only for the transition and cleared after
		// it.
		if (sidekickSpawner != null && FindSidekick () != null)
		{
			sidekickSpawner.ForbiddenZone = true;
		}

		// Native is applied just to read the target size; within the same frame, the lerp below
		// starts again from the saved old size.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;

		float progress = 0;
		while (progress < 1.0f)
		{
			mapEngine.ChangeCameraZoom (Mathf.Lerp (cameraSize_from, cameraSize_to, progress));
			// progress grows by the scaled frame time, so the zoom takes about one second; the
			// final call snaps exactly to Native.
			progress += Time.deltaTime;
			yield return null;
		}

		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);

		if (sidekickSpawner != null)
		{
			sidekickSpawner.ForbiddenZone = false;
		}

		// When this checkpoint position exists, Start skips this routine on the next load and
		// places the sidekicks around the player instead.
		FootSceneInitializer.SaveCheckpoint (new Vector3 (0, zoomoutPoint + 1.0f, 0), 1);
	}

	/// <summary>
	/// Row dentro del foco de la cámara con X cantidad de tiempo.
	/// </summary>
	IEnumerator SurvivalRow (int rowIndex)
	{
		// Bounds for one strip: the camera width plus one unit on each side, the bottom at the
		// strip's blocking point, and the top at the blocking point plus camera height plus one.
		// The top is kept at least at the current camera top and at most at the background image
		// top. Example: strip 0, a 10-unit camera whose top is at 6, and an image top at 8 give
		// max(9, 6) = 9, clamped to 8.
		mapEngine.ChangeBorderBoundsBySides (
			0 - GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.x - 1.0f,
			GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.x + 1.0f,
			Mathf.Min (Mathf.Max (blockingPoints [rowIndex] + GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).size.y + 1.0f,
		                                      GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y),
		                                      mapEngine.backgroundImage.bounds.max.y),
		blockingPoints [rowIndex]);

		float elapsed = 0;
		// Starting the timer at half the interval puts the first wave half an interval in; strip 0
		// gets waves at 1.75, 5.25 and 8.75 s within its 10 s.
		float spawnTimer = rowSpawnsInterval [rowIndex] * 0.5f;
		bool firstSpawn = true;

		//Reinforcements that come from the sides

		while (elapsed < rowDuration [rowIndex])
		{
			elapsed += Time.deltaTime;
			spawnTimer += Time.deltaTime;
			if (spawnTimer >= rowSpawnsInterval [rowIndex])
			{
				// Each wave tries up to ten random picks from the left list for a spawner with at
				// most one living enemy and a y inside the background bounds. ri reaching 10 means
				// no pick matched and the left side skips this wave. An empty list never matches
				// because Count is checked before indexing.
				int ri = 0, rs = 0;
				do
				{
					//Como mínimo ha de haber uno en el array
					rs = UnityEngine.Random.Range (0, reinforcementSpawners_left.Count);
					if (reinforcementSpawners_left.Count > 0 && reinforcementSpawners_left [rs].AliveCount <= 1)
					{
						if (reinforcementSpawners_left [rs].transform.position.y >= mapEngine.backgroundBounds.bounds.min.y)
						{
							if (reinforcementSpawners_left [rs].transform.position.y <= mapEngine.backgroundBounds.bounds.max.y)
							{
								break;
							}
						}
					}
					++ri;
				} while(ri < 10);

				if (ri < 10)
				{
					GameCharacter enemy = reinforcementSpawners_left [rs].SpawnSingle ();

					// Only the first enemy spawned in the strip, from either side, speaks. The key
					// ends in the clamped index, so three strips use 5, 6 and 7, and any later use
					// stays at 7.
					if (firstSpawn)
					{
						enemy.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-0" +
						                               Mathf.Clamp (survivalFirstSpawnQuoteIndex++, FIRST_SPAWN_QUOTE_INDEX_MIN, FIRST_SPAWN_QUOTE_INDEX_MAX)), 3.0f, true);
						firstSpawn = false;
					}
				}

				// The same search and spawn runs on the right list.
				ri = 0;
				do
				{
					//Como mínimo ha de haber uno en el array
					rs = UnityEngine.Random.Range (0, reinforcementSpawners_right.Count);
					if (reinforcementSpawners_right.Count > 0 && reinforcementSpawners_right [rs].AliveCount <= 1)
					{
						if (reinforcementSpawners_right [rs].transform.position.y >= mapEngine.backgroundBounds.bounds.min.y)
						{
							if (reinforcementSpawners_right [rs].transform.position.y <= mapEngine.backgroundBounds.bounds.max.y)
							{
								break;
							}
						}
					}
					++ri;
				} while(ri < 10);

				if (ri < 10)
				{
					GameCharacter enemy = reinforcementSpawners_right [rs].SpawnSingle ();
					if (firstSpawn)
					{
						enemy.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-0" +
						                               Mathf.Clamp (survivalFirstSpawnQuoteIndex++, FIRST_SPAWN_QUOTE_INDEX_MIN, FIRST_SPAWN_QUOTE_INDEX_MAX)), 3.0f, true);
						firstSpawn = false;
					}
				}

				// From the second strip on, one random top spawner is tried per wave, and only if
				// none of its enemies is alive. It is first moved half a unit above the camera top
				// so the enemy enters from just off screen.
				if (rowIndex >= 1)
				{
					rs = UnityEngine.Random.Range (0, reinforcementSpawners_top.Count);
					if (reinforcementSpawners_top.Count > 0 && !reinforcementSpawners_top [rs].SomeoneStillAlive)
					{
						reinforcementSpawners_top [rs].transform.position = new Vector3 (reinforcementSpawners_top [rs].transform.position.x,
							GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y + 0.5f,
							reinforcementSpawners_top [rs].transform.position.z);
						reinforcementSpawners_top [rs].SpawnSingle ();
					}
				}
				spawnTimer = 0;
			}
			yield return null;
		}

		elapsed = 0;
		bool enemisAlive;
		// After the spawning time, the strip waits until no left or right spawner has anyone
		// alive; enemies from top spawners are not counted.
		do
		{
			enemisAlive = false;
			elapsed += Time.deltaTime;

			for (int rs = 0; rs < reinforcementSpawners_left.Count; ++rs)
			{
				enemisAlive |= reinforcementSpawners_left [rs].SomeoneStillAlive;
			}

			for (int rs = 0; rs < reinforcementSpawners_right.Count; ++rs)
			{
				enemisAlive |= reinforcementSpawners_right [rs].SomeoneStillAlive;
			}

			yield return null;
		} while(enemisAlive);

		// Restores full width and lowers the bottom border to the next strip's blocking point, or
		// to the background image bottom after the last strip.
		mapEngine.ChangeBorderBoundsBySides (mapEngine.backgroundBounds.bounds.min.x,
		                                     mapEngine.backgroundBounds.bounds.max.x,
		                                     mapEngine.backgroundBounds.bounds.max.y,
		                                     rowIndex + 1 < blockingPoints.Length ? blockingPoints [rowIndex + 1] : mapEngine.backgroundImage.bounds.min.y);

		//En el caso de que ya se huya es al tercer caso, donde es directo con la acción SidekickEscape, del resto de cubetas, bien a la próxima cubeta, bien
		//al punto de la acción del coche
		if (rowIndex < 2)
		{
			// Runs for the first two strips only. It waits for the player to cross below the
			// current blocking point, shows a south arrow after 4 s, then moves the camera so its
			// bottom edge sits on the next blocking point. After the last strip, EscapeApproach
			// does this instead.
			elapsed = 0;
			PooledObject arrow = null;
			while (playerCharacter.CharacterInput.FootPosition.y > blockingPoints [rowIndex])
			{
				elapsed += Time.deltaTime;
				if (elapsed > 4.0f && arrow == null)
				{
					arrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow (new Vector2 (0, blockingPoints [rowIndex] + 1.0f), WarpZone.FixedOutboundDirection.South);
				}
				yield return null;
			}

			if (arrow != null)
			{
				SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow ();
			}

			bool waitCamera = true;
			// The camera's centre y is the next blocking point plus half the camera height; the
			// completion callback clears waitCamera.
			MoveCamera (new Vector2 (mapEngine.MapCamera.transform.position.x, blockingPoints [rowIndex + 1] + GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.y),
				0.5f, () => {
					waitCamera = false;
				}, float.MaxValue, false);
			while (waitCamera)
			{
				yield return null;
			}

			EnableCameraCursorTarget (true, true);
		}
	}

	/// <summary>
	/// Keeps one sidekick near the player and firing at enemies until abortSidekickFollow is set,
	/// the sidekick or its brain is gone, or this object is deactivated. It first aligns to the
	/// player's y and waits for the player to walk one unit below it.
	/// </summary>
	IEnumerator SidekickFollow (CharacterInput chara, int sidekickIndex)
	{
		if (chara != null)
		{
			chara.transform.position = new Vector3 (chara.transform.position.x, playerCharacter.transform.position.y, chara.transform.position.z);

			while (playerCharacter.CharacterInput.FootPosition.y > chara.transform.position.y - 1.0f)
			{
				yield return null;
			}

			float timeout = UnityEngine.Random.Range (SIDEKICK_SHOOT_INTERVAL_MIN, SIDEKICK_SHOOT_INTERVAL_MAX);
			float timer = 0;
			IdleBrain brain = (IdleBrain)chara.AIBrain;
			while (brain != null && gameObject.activeSelf && chara != null && !abortSidekickFollow)
			{
				// A new path is chosen only when the current one is missing, empty or fully
				// walked.
				if (brain.CurrentMovementPath == null || brain.CurrentMovementPath.Count == 0 || chara.AIPathExecutionPoint >= brain.CurrentMovementPath.Count)
				{
					// A sidekick more than 0.2 above the camera top is pulled down to that line,
					// with foot collision turned off and its path cleared.
					if (chara.FootPosition.y > GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y + 0.2f)
					{
						chara.EnableFootCollision (false);
						chara.AIBrain.ClearCurrentPath ();
						chara.transform.position = new Vector3 (chara.transform.position.x, GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y + 0.2f, chara.transform.position.z);
					}
					else if ((chara.FootPosition - playerCharacter.CharacterInput.FootPosition).sqrMagnitude >= 3 ||
					         chara.FootPosition.y > mapEngine.backgroundBounds.bounds.max.y - 2.0f)
					{
						// Otherwise it walks back when at least √3 (about 1.73) units from the
						// player, or within two units of the background top. The target is the
						// player's foot plus 1 to 1.5 units on x (left for index 0, right for
						// index 1). On y it adds +0.1 to +0.5 for index 0 or -0.2 to -1.0 for
						// index 1.
						brain.Goto (((Vector2)playerCharacter.CharacterInput.FootPosition + new Vector2 (
							                       UnityEngine.Random.Range (1, SIDEKICK_SHOOT_INTERVAL_MAX) * (sidekickIndex == 0 ? -1 : 1),
							                       UnityEngine.Random.Range (0.2f, 1.0f) * (sidekickIndex == 0 ? 0.5f : -1))).ToPositionClass ());
					}
				}

				timer += Time.deltaTime;
				// On each timeout it picks the nearest enemy-tagged object that is alive,
				// AI-controlled, has entered the screen and lies within the weapon's range; the
				// squared-distance test runs first.
				if (timer >= timeout)
				{
					float minDist = float.MaxValue;
					GameCharacter nearestEnemy = null;

					foreach (GameObject cp in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
					{
						if ((cp.transform.position - chara.transform.position).sqrMagnitude < minDist)
						{
							GameCharacter gc = cp.GetComponent<GameCharacter> ();
							if (gc != null && gc.Health.HitPoints > 0 && gc.CharacterInput.currentMode == CharacterInput.ControllerMode.AI && gc.CharacterInput.EverEnteredScreen)
							{
								if ((cp.transform.position - chara.transform.position).magnitude <= chara.WeaponData.range)
								{
									minDist = (cp.transform.position - chara.transform.position).sqrMagnitude;
									nearestEnemy = gc;
								}
							}
						}
					}

					if (nearestEnemy != null)
					{
						// Scripted mode is used to aim and fire: burstCount shots 0.2 s apart when
						// positive, otherwise one. It then waits for animator layer 2 to return to
						// GunReady, plus 0.2 s, before handing back to AI.
						chara.SwitchToScriptedMode ();

						chara.SetLookingDirection (Mathf.Atan2 (nearestEnemy.transform.position.y - chara.transform.position.y,
							nearestEnemy.transform.position.x - chara.transform.position.x), false);
						if (chara.WeaponData.burstCount > 0)
						{
							for (int b = 0; b < chara.WeaponData.burstCount; ++b)
							{
								ShootToCharacter (chara, nearestEnemy, chara.WeaponData.bulletType);
								yield return new WaitForSeconds (0.2f);
							}
						}
						else
						{
							ShootToCharacter (chara, nearestEnemy, chara.WeaponData.bulletType);
						}
						yield return null;
						while (chara.Animator.GetCurrentAnimatorStateInfo (2).shortNameHash !=
						       Globals.AnimatorHashes.CharacterAnimator.States.GunReady)
						{
							yield return null;
						}
						yield return new WaitForSeconds (0.2f);
						chara.RestoreFromScriptedMode ();
					}

					timer = 0;
					// Random.Range(1, 100) on ints returns 1 to 99, so 19 of 99 values set a zero
					// timeout, meaning another shot on the next check; otherwise a new 0.5 to 1.5
					// s pause is drawn.
					if (UnityEngine.Random.Range (1, 100) > 80)
					{
						timeout = 0;
					}
					else
					{
						timeout = UnityEngine.Random.Range (SIDEKICK_SHOOT_INTERVAL_MIN, SIDEKICK_SHOOT_INTERVAL_MAX);
					}
				}

				yield return null;
			}
		}
	}

	/// <summary>
	/// Begins the final stage once the player passes below the last blocking point. It moves the
	/// camera to the bottom of the background and stops the follow loops. It then confines the
	/// player to the bottom camera-sized area, sends both sidekicks to the car and turns on the
	/// final spawners.
	/// </summary>
	IEnumerator EscapeApproach ()
	{
		float elapsed = 0;
		PooledObject arrow = null;
		while (playerCharacter.CharacterInput.FootPosition.y > blockingPoints [blockingPoints.Length - 1])
		{
			elapsed += Time.deltaTime;
			if (elapsed > 4.0f && arrow == null)
			{
				arrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow (new Vector2 (0, blockingPoints [blockingPoints.Length - 1] + 1.0f), WarpZone.FixedOutboundDirection.South);
			}
			yield return null;
		}

		if (arrow != null)
		{
			SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow ();
		}

		bool waitCamera = true;
		// The camera's centre y is the background image bottom plus half the camera height, so its
		// bottom edge meets the image bottom.
		MoveCamera (new Vector2 (mapEngine.MapCamera.transform.position.x, mapEngine.backgroundImage.bounds.min.y + GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.y),
			0.5f, () => {
			waitCamera = false;
		}, float.MaxValue, false);
		while (waitCamera)
		{
			yield return null;
		}

		EnableCameraCursorTarget (true, true);

		// Each follow loop exits at its next condition check, before it can issue another Goto
		// that would compete with the escape paths.
		abortSidekickFollow = true;

		mapEngine.ChangeBorderBoundsBySides (
			0 - GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.x - 1.0f,
			GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).extents.x + 1.0f,
			Mathf.Min (Mathf.Max (mapEngine.backgroundImage.bounds.min.y + GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).size.y + 1.0f,
		                                      GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).max.y),
		                                      mapEngine.backgroundImage.bounds.max.y),
		mapEngine.backgroundImage.bounds.min.y);

		for (int sk = 0; sk < sidekicks.Count; ++sk)
		{
			// Each sidekick's path is cleared, one frame apart, until it stays empty, and only
			// then does its escape start; sidekick 1 starts after sidekick 0.
			while (sidekicks [sk].CharacterInput.AIBrain.CurrentMovementPath != null && sidekicks [sk].CharacterInput.AIBrain.CurrentMovementPath.Count > 0)
			{
				sidekicks [sk].CharacterInput.AIBrain.ClearCurrentPath ();
				yield return null;
			}

			StartCoroutine (SidekickEscape (sidekicks [sk], sk));
		}

		// The final spawners allow up to 100 spawns with a 2 s delay, with waitDeath set and
		// triggered reset, and they arrive aware of the player with guns drawn.
		GameObject[] spawnerObjs = FindObjectsByName ("reinforcementSpawner_final", "reinforcementSpawner_final");
		for (int s = 0; s < spawnerObjs.Length; ++s)
		{
			CharacterSpawner spawner = spawnerObjs [s].GetComponent<CharacterSpawner> ();

			if (spawner != null)
			{
				spawner.alreadyAwareOfPlayer = true;
				spawner.gunAlreadyDrawn = true;
				spawner.spawnCount = 100;
				spawner.waitDeath = true;
				spawner.spawnDelay = 2.0f;
				spawner.triggered = false;

				HandleOutOfBoundsCharacterSpawner (spawner, 1.75f);
			}
		}

		// Ends once both sidekicks have reached the car.
		while (!sidekick1escaped || !sidekick2escaped)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Waits until the player's foot enters a 0.5 by 0.5 area centred 0.175 left of and 0.65 below
	/// the car. It then sets pieroescaped and switches off the collider on the car's Body child if
	/// it has one.
	/// </summary>
	IEnumerator PlayerCarApproach ()
	{
		Rect activationArea = new Rect () {
			size = new Vector2 (0.5f, 0.5f),
			center = (Vector2)scriptedObjects ["escapeCar"].transform.position + new Vector2 (-0.175f, -0.65f)
		};

		while (!activationArea.Contains (playerCharacter.CharacterInput.FootPosition))
		{
			yield return null;
		}

		pieroescaped = true;
		if (scriptedObjects ["escapeCar"].transform.Find ("Body") != null && scriptedObjects ["escapeCar"].transform.Find ("Body").GetComponent<Collider2D> () != null)
		{
			scriptedObjects ["escapeCar"].transform.Find ("Body").GetComponent<Collider2D> ().enabled = false;
		}
	}

	/// <summary>
	/// Plays the ending once the player is at the car and both sidekicks are in place. A vehicle
	/// drives in and throws a molotov at the car, explosions play, the sidekicks catch fire, the
	/// player dives away and a dialogue follows. The player stays invulnerable from reaching the
	/// car until the end.
	/// </summary>
	IEnumerator CarExplode ()
	{
		while (!pieroescaped)
		{
			yield return null;
		}

		playerCharacter.Health.Invulnerable = true;

		playerCharacter.CharacterInput.LockMovement = true;

		if (sidekickSpawner != null && FindSidekick () != null)
		{
			sidekickSpawner.ForbiddenZone = true;
		}

		// At least four seconds pass before the vehicle appears, even if both sidekicks are
		// already in place.
		yield return new WaitForSeconds (4.0f);

		while (!sidekick1escaped || !sidekick2escaped)
		{
			yield return null;
		}

		// The vehicle starts half its body width beyond the background's right edge, half a unit
		// above the bottom, driving left at speed 6.
		VehicleInput bike = Instantiate<VehicleInput> (molotovBike);
		bike.transform.position = new Vector3 (mapEngine.backgroundBounds.bounds.max.x + bike.renderer_body.bounds.extents.x, mapEngine.backgroundBounds.bounds.min.y + 0.5f, 0);
		bike.currentAxis = Vector2.left;
		bike.speed = 6.0f;

		playerCharacter.CharacterInput.SwitchToScriptedMode ();

		EnableCameraCursorTarget (false, false);

		// Same measuring step as ZoomOut: X2 is applied only to read its size, then Native is
		// restored and the lerp runs from the saved size.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);
		float fxProgress = 0f;
		while (fxProgress < 1.0f)
		{
			mapEngine.ChangeCameraZoom (Mathf.Lerp (cameraSize_from, cameraSize_to, fxProgress));
			mapEngine.SetTarget (bike.transform.position + Vector3.up * 0.5f);
			// Time.timeScale drops by twice the frame time while above 0.5. Because deltaTime is
			// scaled, the zoom-in slows as the slow motion deepens, so it takes longer than its
			// nominal third of a second.
			fxProgress += Time.deltaTime * 3f;
			if (Time.timeScale > 0.5f)
			{
				Time.timeScale -= Time.deltaTime * 2f;
			}
			yield return null;
		}

		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.X2);

		bike.GetComponent<Animator> ().SetLayerWeight (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 0.0f);
		// The camera follows the vehicle until it is within half a unit to the right of the car.
		// The front door layer stays off until the vehicle comes within 2.45 units, then it is
		// turned on once with the open-door parameter; the weight check stops that from repeating.
		while (bike.transform.position.x > scriptedObjects ["escapeCar"].transform.position.x + 0.5f)
		{
			yield return null;

			if (bike.GetComponent<Animator> ().GetLayerWeight (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor) == 0.0f)
			{
				if (bike.transform.position.x <= scriptedObjects ["escapeCar"].transform.position.x + 2.45f)
				{
					bike.GetComponent<Animator> ().SetLayerWeight (Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1.0f);
					bike.GetComponent<Animator> ().SetBool (Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, true);
				}
			}

			mapEngine.SetTarget (bike.transform.position + Vector3.up * 0.5f);
		}

		if (scriptedObjects ["escapeCar"].GetComponentInChildren<ShadowCaster> () != null)
		{
			scriptedObjects ["escapeCar"].GetComponentInChildren<ShadowCaster> ().gameObject.SetActive (false);
		}

		Vector3 launchPosition = bike.transform.position + new Vector3 (-0.175f, 0.4f, 0f);

		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning (UI_GameWarnings.WarningType.SpottedByEnemy, playerObject, playerObject.transform.position + Vector3.up * 0.7f, null, string.Empty);
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (bike.gameObject, Vector2.up * 0.75f, Vector2.zero,
			I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-02"), 2.0f);

		// The game freezes for one real second, which a scaled wait could not measure at timeScale
		// 0; then the molotov is thrown and time resumes at normal speed.
		Time.timeScale = 0f;
		yield return new WaitForSecondsRealtime (1f);

		ThrowableWeapon molotovBullet = SingletonMonoBehaviour<BulletManager>.instance.Throw (gameObject, launchPosition,
			                                scriptedObjects ["escapeCar"].transform.position, 10.0f, BulletManager.ThrowableType.Molotov);
		AudioHelper.PlaySound (AudioHelper.AUDIO_FX_NAME_WEAPON_MOLOTOV_THROW);
		Time.timeScale = 1f;
		// Continues once the thrown molotov object is deactivated.
		while (molotovBullet.gameObject.activeSelf)
		{
			yield return null;
		}

		mapEngine.ShakeCamera (5, 1f);

		StartCoroutine (CarExplodeAnimation (scriptedObjects ["escapeCar"]));

		// Three explosions play 0.05 s apart around the car. Offsets: i=0 gives (-0.15, 0); i=1
		// gives about (0.26, -0.23); i=2, with sin 4 ≈ -0.76, gives about (-0.83, 0.19).
		for (int i = 0; i < 3; ++i)
		{
			Vector3 pos = scriptedObjects ["escapeCar"].transform.position +
				new Vector3 (-0.15f + i * Mathf.Sin (i * 2) * 0.45f, -Mathf.Sin (i * 2) * 0.25f, 0);
			SpriteFX.SpawnEffect (SpriteFX.FXType.HitEffect_MediumExplosion, scriptedObjects ["escapeCar"],
				pos, 3f);
			yield return new WaitForSeconds (0.05f);
		}

		fxProgress = 0;
		// The sidekicks lose invulnerability, are set on fire and pushed along x, index 0 right
		// and index 1 left; SidekickEscape keeps them shooting until their hit points reach zero.
		for (int sk = 0; sk < sidekicks.Count; ++sk)
		{
			sidekicks [sk].Health.Invulnerable = false;
			sidekicks [sk].SetOnFire ();
			sidekicks [sk].CharacterInput.currentAxis = new Vector2 (sk == 0 ? 1f : -1f, 0);
		}

		playerCharacter.CharacterInput.LockMovement = false;
		playerCharacter.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-03"), 2f, false);
		// The player is pushed down-right. Once the animator's speed reaches 0.1, ducking is set,
		// while the camera eases from the X2 size back to the saved size at twice the frame time.
		playerCharacter.CharacterInput.currentAxis = new Vector2 (0.75f, -0.25f);
		while (playerCharacter.CharacterInput.Animator.GetFloat (Globals.AnimatorHashes.CharacterAnimator.Parameters.CurrentSpeed) < 0.1f)
		{
			if (fxProgress < 1.0f)
			{
				mapEngine.ChangeCameraZoom (Mathf.Lerp (cameraSize_to, cameraSize_from, fxProgress));
				fxProgress += Time.deltaTime * 2f;
			}
			yield return null;
		}
		playerCharacter.CharacterInput.Animator.SetBool (Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);

		while (fxProgress < 1.0f)
		{
			mapEngine.ChangeCameraZoom (Mathf.Lerp (cameraSize_to, cameraSize_from, fxProgress));
			fxProgress += Time.deltaTime * 2f;
			yield return null;
		}
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);

		// Movement stops after 0.6 s, and another 0.6 s pass before the dialogue.
		yield return new WaitForSeconds (0.6f);
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		yield return new WaitForSeconds (0.6f);

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData (){
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l4_2_metro-04",
			},
		}, () => {
			waitConvo = false;
		}, true, false);
		while (waitConvo)
		{
			yield return null;
		}

		// After the dialogue, the player aims down-right and regains control and vulnerability,
		// and the camera cursor and sidekick spawner are restored.
		playerCharacter.CharacterInput.SetAimTarget (playerCharacter.transform.position + new Vector3 (1.0f, -1.0f, 0f));
		playerCharacter.CharacterInput.RestoreFromScriptedMode ();

		playerCharacter.Health.Invulnerable = false;

		EnableCameraCursorTarget (true, true);

		if (sidekickSpawner != null)
		{
			sidekickSpawner.ForbiddenZone = false;
		}

		yield break;
	}

	/// <summary>
	/// Tilts the car's Body child up to about 2.1 degrees (sin 1.75 × 2.14) and sinks it 0.04 units
	/// over about 0.57 s (1 / 1.75). It then spawns the smoke as a child of the car at offset (-1,
	/// -0.2, -1).
	/// </summary>
	IEnumerator CarExplodeAnimation (GameObject car)
	{
		float progress = 0f;
		while (progress < 1f)
		{
			car.transform.Find ("Body").transform.rotation = Quaternion.Euler (0f, 0f, Mathf.Sin (progress * 1.75f) * 2.14f);
			car.transform.Find ("Body").transform.localPosition = new Vector3 (0f, -progress * 0.04f, 0f);
			progress += Time.deltaTime * 1.75f;
			yield return null;
		}
		
		Instantiate (carExplodeSmoke, car.transform.position + new Vector3 (-1f, -0.2f, -1f), Quaternion.identity, car.transform);
	}

	/// <summary>
	/// Moves one sidekick from its strip position to the car and then keeps it shooting until it
	/// dies; the first sidekick also speaks on start.
	/// </summary>
	IEnumerator SidekickEscape (GameCharacter chara, int sidekickIndex)
	{
		if (sidekickIndex == 0)
		{
			chara.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-00"), 4.0f, true);
		}

		IdleBrain brain = (IdleBrain)chara.CharacterInput.AIBrain;
		brain.ClearCurrentPath ();

		float elapsed = 0f;
		bool wait = true;
		// For up to 3 s the AI walks toward x = 0, one unit below its feet, re-pathing whenever a
		// path ends. If it is still more than 0.5 from x = 0, a scripted GoTo with foot collision
		// off finishes the move.
		while (Math.Abs (chara.transform.position.x) > 0.5f && elapsed < 3f)
		{
			if (brain.CurrentMovementPath == null || brain.CurrentMovementPath.Count == 0 || chara.CharacterInput.AIPathExecutionPoint >= brain.CurrentMovementPath.Count)
			{
				brain.Goto (new Vector2 (0f, chara.CharacterInput.FootPosition.y - 1.0f).ToPositionClass ());
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		if (elapsed >= 3f)
		{
			chara.CharacterInput.SwitchToScriptedMode ();
			chara.CharacterInput.EnableFootCollision (false);
			wait = true;
			GoTo (chara, new Vector2 (0, chara.CharacterInput.FootPosition.y - 1.0f), false, 10f, () => {
				wait = false;
			});
			while (wait)
			{
				yield return null;
			}
		}

		// The rest of the route is scripted with foot collision off. The sidekick first goes to x
		// = 0, one unit above the car (index 0) or 0.6 below it (index 1), then to its spot beside
		// the car, stopping after each leg.
		chara.CharacterInput.SwitchToScriptedMode ();
		chara.CharacterInput.EnableFootCollision (false);

		wait = true;
		if (sidekickIndex == 0)
		{
			GoTo (chara, new Vector2 (0, scriptedObjects ["escapeCar"].transform.position.y + 1.0f), false, 10f, () => {
				wait = false;
			});
		}
		else
		{
			GoTo (chara, new Vector2 (0, scriptedObjects ["escapeCar"].transform.position.y - 0.6f), false, 10f, () => {
				wait = false;
			});
		}
		while (wait)
		{
			yield return null;
		}

		chara.CharacterInput.currentAxis = Vector2.zero;

		wait = true;
		if (sidekickIndex == 0)
		{
			GoTo (chara, (Vector2)scriptedObjects ["escapeCar"].transform.position + new Vector2 (-0.4f, 0.4f), false, 10f, () => {
				wait = false;
			});
		}
		else
		{
			GoTo (chara, (Vector2)scriptedObjects ["escapeCar"].transform.position + new Vector2 (0.25f, -0.6f), false, 10f, () => {
				wait = false;
			});
		}
		while (wait)
		{
			yield return null;
		}

		chara.CharacterInput.currentAxis = Vector2.zero;

		// Only indices 0 and 1 set a flag, and CarExplode and EscapeApproach need both.
		if (sidekickIndex == 0)
		{
			sidekick1escaped = true;
		}
		else if (sidekickIndex == 1)
		{
			sidekick2escaped = true;
		}

		float timeout = UnityEngine.Random.Range (SIDEKICK_SHOOT_INTERVAL_MIN, SIDEKICK_SHOOT_INTERVAL_MAX);
		float timer = 0;
		// quoteTimer starts at 2, so the first sidekick speaks after about 3 s, then every 8 s
		// (reset to -3) while the player has not reached the car.
		float quoteTimer = 2;
		while (chara.Health.HitPoints > 0)
		{
			timer += Time.deltaTime;
			quoteTimer += Time.deltaTime;
			if (sidekickIndex == 0 && quoteTimer > 5f && !pieroescaped)
			{
				chara.CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_2_metro-01"), 3f, true);
				quoteTimer = -3;
			}

			if (timer >= timeout)
			{
				float minDist = float.MaxValue;
				GameCharacter nearestEnemy = null;

				// Unlike SidekickFollow, there is no range limit and no scripted-mode switch, and
				// the shot always uses the pistol bullet type.
				foreach (GameObject cp in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
				{
					if ((cp.transform.position - chara.transform.position).sqrMagnitude < minDist)
					{
						GameCharacter gc = cp.GetComponent<GameCharacter> ();
						if (gc != null && gc.Health.HitPoints > 0 && gc.CharacterInput.currentMode == CharacterInput.ControllerMode.AI && gc.CharacterInput.EverEnteredScreen)
						{
							minDist = (cp.transform.position - chara.transform.position).sqrMagnitude;
							nearestEnemy = gc;
						}
					}
				}

				if (nearestEnemy != null)
				{
					chara.CharacterInput.SetLookingDirection (Mathf.Atan2 (nearestEnemy.transform.position.y - chara.transform.position.y,
						nearestEnemy.transform.position.x - chara.transform.position.x), false);
					ShootToCharacter (chara, nearestEnemy, BulletManager.BulletType.Pistol);
					yield return null;
					while (chara.CharacterInput.Animator.GetCurrentAnimatorStateInfo (2).shortNameHash !=
						Globals.AnimatorHashes.CharacterAnimator.States.GunReady)
					{
						yield return null;
					}
					yield return new WaitForSeconds (0.2f);
				}

				timer = 0;
				// Same 19-in-99 chance of an immediate follow-up shot as in SidekickFollow.
				if (UnityEngine.Random.Range (1, 100) > 80)
				{
					//Ráfaga muy seguida en susto
					timeout = 0;
				}
				else
				{
					timeout = UnityEngine.Random.Range (SIDEKICK_SHOOT_INTERVAL_MIN, SIDEKICK_SHOOT_INTERVAL_MAX);
				}
			}

			yield return null;
		}
	}

	#endregion
}
