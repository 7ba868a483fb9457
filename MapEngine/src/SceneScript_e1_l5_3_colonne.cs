/*
 * Scripts a boss level as one chain of coroutines. Start sets up the foot scene, may play a
 * walk-in, then runs the boss intro and the fight. If the player survived, it goes on to the
 * outro, the final conversation and the rescue that ends the level. The steps share state through
 * fields: torinese and torineseAIBrain are set in InitialSetup, the cross is stored in
 * scriptedObjects for BossOutro, and currentBossPattern and currentTorineseTargetIndex carry the
 * fight's progress between loop turns. Scripted steps wait on callbacks by polling a local wait
 * flag every frame, and TorineseGoTo drives the boss's AI pathing and reports whether the boss
 * ended near its target.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using Globals;
using static Globals.AnimatorHashes;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Core;
using MotionComic;

public class SceneScript_e1_l5_3_colonne : SceneScript
{
	private const float PRE_SHOOT_WAIT = 0.3f;
	private const float POST_SHOOT_WAIT = 0.3f;
	/// <summary>
	/// Foot height the player is walked up to in Entry and clamped to in BossFight. Entry's first
	/// stop is one unit lower, at -2.55.
	/// </summary>
	private const float ACTIVATION_POINT = -1.55f;

	private GameCharacter torinese;

	public GameObject prop_TorineseStranglePlayer;
	public PooledObject prop_rifleFall;
	public MotionComicData motionComicData;
	/// <summary>
	/// Checked in Start: while true, the outro steps are skipped even if the player is alive.
	/// </summary>
	private bool stranglePlayer;

	/// <summary>
	/// CircularPattern steps the target index by a fixed ±4 and holds the attack stance for 3 s.
	/// RandomPattern steps by -4..3 and holds it for 1 s.
	/// </summary>
	private enum BossPatterns { CircularPattern = 0, RandomPattern = 1 };
	private BossPatterns currentBossPattern;

	/// <summary>
	/// Ring of 17 points the boss walks between during the fight. BossOutro uses entry Length - 4,
	/// (2.84, 1.55), as the boss's final spot.
	/// </summary>
	private readonly Vector2[] SHOOTING_POINTS = new Vector2[]
	{
		new Vector2(-4.95f, -0.41f),
		new Vector2(-4.95f, -1.27f),
		new Vector2(-4.37f, -2.08f),
		new Vector2(-3.17f, -3.02f),
		new Vector2(-0.95f, -3.78f),
		new Vector2(0f, -4.08f),
		new Vector2(1.78f, -3.71f),
		new Vector2(3.17f, -2.96f),
		new Vector2(4.2f, -2f),
		new Vector2(5f, -1.37f),
		new Vector2(5.1f, -0.46f),
		new Vector2(5.05f, 0.47f),
		new Vector2(4.1f, 0.9f),
		new Vector2(2.84f, 1.55f),
		new Vector2(-2.77f, 1.55f),
		new Vector2(-4f, 0.9f),
		new Vector2(-4.97f, 0.21f),
	};

	/// <summary>
	/// Starts at -1, so the first circular step lands on 3 with delta +4, or wraps to 11 with delta
	/// -4.
	/// </summary>
	private int currentTorineseTargetIndex = -1;
	private IdleBrain torineseAIBrain;


	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	// Use this for initialization
	IEnumerator Start ()
	{
		yield return Initialize(Globals.SceneType.FootScene);

		// A null checkpoint position means a fresh start, so the walk-in runs. Otherwise the
		// sequence begins at the boss intro.
		if (FootSceneInitializer.LastLoadedLevel_CheckpointPosition == null)
		{
			yield return Entry();
		}

		yield return BossIntro();
		yield return BossFight();
		// The outro, final conversation and rescue run only if the player has hit points left and
		// stranglePlayer is false. Otherwise Start ends after the fight.
		if (playerCharacter.Health.HitPoints > 0 && !stranglePlayer)
		{
			yield return BossOutro();
			yield return FinalConvo();
			yield return LuciaRescue();
		}
	}

	protected override void OnMapLeave ()
	{
		base.OnMapLeave();

		// Sets the camera's _NightFactor back to 0.7 from the 2 applied in InitialSetup.
		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.7f);
	}

	void OnBossHit (float dmg, float remaining)
	{
		// Once remaining health drops below 10% of the starting value, the boss becomes
		// invulnerable, which ends the BossFight loop. Example: a starting value of 200 gives a
		// threshold of 20. The threshold uses StartingValue, not the doubled HitPoints set when a
		// sidekick is present.
		if (remaining < torinese.Health.StartingValue * 0.1f)
		{
			torinese.Health.Invulnerable = true;
		}
	}

	protected override IEnumerator InitialSetup ()
	{
		torinese = SpawnSingleCharacter ("torineseSpawner", "torinese");
		// Subscribed right after spawning, so OnBossHit is in place before the fight begins.
		torinese.Health.OnHit += OnBossHit;

		torinese.gameObject.AddComponent<CharacterLightTrigger>();

		torinese.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();
		// Collects the solid areas of children of objectsRoot that have a MapObject with a
		// solidArea and a name containing "column", so the boss's firing ignores those colliders.
		// The list is created fresh on each setup.
		foreach (Transform child in mapEngine.objectsRoot.transform)
		{
			if (child.GetComponent<MapObject>() != null &&
				child.name.Contains("column") &&
				child.GetComponent<MapObject>().solidArea != null )
			{
				torinese.CharacterInput.IgnoredCollidersWhenFiring.Add(child.GetComponent<MapObject>().solidArea);
			}
		}

		// An explicit cast, so an AI brain of any other type throws InvalidCastException here.
		// TorineseGoTo and BossOutro rely on this IdleBrain's path API.
		torineseAIBrain = (IdleBrain)torinese.CharacterInput.AIBrain;

		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 2f);

		foreach (Transform child in mapEngine.propsRoot.transform)
		{
			//wind setup
			CableRenderer crCable = child.GetComponent<CableRenderer>();
			if (crCable != null)
			{
				crCable.GetComponent<SpriteRenderer>().material.SetFloat("_WindAmount", 0.15f);
				// continue keeps a cable child from also being tested as the cross.
				continue;
			}

			//cross setup
			if (child.name.Contains("christCross"))
			{
				// Stored under "cross" so BossOutro can look up and animate it.
				scriptedObjects.Add("cross", child.gameObject);
			}
		}

		yield return null;
	}

	IEnumerator Entry ()
	{
		// Puts the player two units above the bottom of the background with foot collision off,
		// then pushes them straight up until their foot passes -2.55, one unit short of
		// ACTIVATION_POINT.
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.DrawGun();
		playerCharacter.CharacterInput.SetLookingDirection((float)( Mathf.PI * 0.5f ));

		playerCharacter.transform.position = new Vector3(0f, mapEngine.backgroundBounds.bounds.min.y + 2f);
		playerCharacter.CharacterInput.EnableFootCollision(false);
		playerCharacter.CharacterInput.currentAxis = Vector2.up;
		while (playerCharacter.CharacterInput.FootPosition.y < ACTIVATION_POINT - 1f)
		{
			yield return null;
		}
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		// The conversation's completion callback clears wait, and the loop below polls it once per
		// frame. Every dialog, camera move and GoTo in this script is awaited the same way.
		bool wait = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left=true,
					portraitID = "piero",
					localizedTextID = "sceneScript_e1_l5_3_colonne-04",
				},
			},
			() => { wait = false; }
		);
		while (wait)
		{
			yield return null;
		}

		// Second leg at half speed up to ACTIVATION_POINT. After it, foot collision is turned back
		// on.
		playerCharacter.CharacterInput.currentAxis = Vector2.up * 0.5f;
		while (playerCharacter.CharacterInput.FootPosition.y < ACTIVATION_POINT)
		{
			yield return null;
		}
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		playerCharacter.CharacterInput.EnableFootCollision(true);
	}

	/// <summary>
	/// Yields one frame and returns.
	/// </summary>
	public IEnumerator WaitActivation ()
	{
		yield return null;
	}

	IEnumerator BossIntro ()
	{
		//setup
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		torinese.CharacterInput.SwitchToScriptedMode();
		torinese.CharacterInput.EnableFootCollision(false);
		torinese.CharacterInput.SetLookingDirection(0f);
		playerCharacter.CharacterInput.SetLookingDirection((float)( Mathf.PI ));
		Vector2 torineseStart = torinese.transform.position;
		// Only x changes and torinese keeps its y. The Vector3 is implicitly narrowed to Vector2.
		Vector2 torineseTarget = new Vector3(-4.21f, torinese.transform.position.y);
		torinese.CharacterInput.SetOvelayColor (Color.white);

		//move tarinese to camera
		bool wait = true;
		// While the camera pans to the target, torinese walks right each frame until it reaches
		// the target x. The camera callback, not torinese's arrival, ends this loop.
		MoveCamera (torineseTarget, 1f, () => { wait = false; }, 2f, true);
		while (wait)
		{
			if (torinese.transform.position.x < torineseTarget.x)
			{
				torinese.CharacterInput.currentAxis = Vector2.right;
			}
			else
			{
				torinese.CharacterInput.currentAxis = Vector2.zero;
			}

			yield return null;
		}

		// On a load whose checkpoint index is 1, torinese is snapped to the target x instead of
		// walking.
		if (FootSceneInitializer.LastLoadedLevel_CheckpointIndex == 1)
		{
			torinese.transform.position = new Vector3(torineseTarget.x, torinese.transform.position.y, torinese.transform.position.z);
		}
		// Finishes the walk if the camera arrived first.
		while (torinese.transform.position.x < torineseTarget.x)
		{
			torinese.CharacterInput.currentAxis = Vector2.right;
			yield return null;
		}
		torinese.CharacterInput.currentAxis = Vector2.zero;

		//cutscene
		if (FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 1)
		{
			// This conversation plays only when the checkpoint index is below 1. SaveCheckpoint at
			// the end of this method stores index 1.
			wait = true;
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[]
				{
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=false,
						portraitID = "torinese",
						localizedTextID = "sceneScript_e1_l5_3_colonne-05",
					},
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=true,
						portraitID = "piero",
						localizedTextID = "sceneScript_e1_l5_3_colonne-11",
					},
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=false,
						portraitID = "torinese",
						localizedTextID = "sceneScript_e1_l5_3_colonne-12",
					},
				},
				() => { wait = false; }
			);
			while (wait)
			{
				yield return null;
			}
		}
		//torinese extinction monologue
		torinese.CharacterInput.SetOvelayColor(Color.black);
		// The quote plays while torinese, now under a black overlay, backs off left at half speed
		// until it is back at its spawn x.
		torinese.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l5_3_colonne-06"), 2f, true);
		while (torinese.transform.position.x > torineseStart.x)
		{
			torinese.CharacterInput.currentAxis = Vector2.left * 0.5f;
			yield return null;
		}
		torinese.CharacterInput.currentAxis = Vector2.zero;

		yield return new WaitForSeconds(1f);
		//restore
		EnableCameraCursorTarget(true);
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		torinese.CharacterInput.RestoreFromScriptedMode();
		torinese.CharacterInput.EnableFootCollision(true);

		// Saves a checkpoint at (0, ACTIVATION_POINT) with index 1, the index this method tests to
		// skip the snap-free walk and the conversation.
		FootSceneInitializer.SaveCheckpoint(new Vector3(0f, ACTIVATION_POINT), 1);
	}

	IEnumerator BossFight ()
	{
		//boss fight loop
		//state var setup
		if (playerCharacter.transform.position.y < (ACTIVATION_POINT - 0.5f))
		{
			// A player whose position is below ACTIVATION_POINT - 0.5 (-2.05) is lifted to (0,
			// ACTIVATION_POINT) before the fight.
			playerCharacter.transform.position = new Vector3(0f, ACTIVATION_POINT);
		}
		if (FindSidekick() != null)
		{
			// With a sidekick, the boss's hit points are doubled and rounded up, e.g. 75 → 150.
			torinese.Health.HitPoints = Mathf.CeilToInt(torinese.Health.HitPoints * 2f);
		}

		UI_HealthBar bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("torinese", torinese);
		torinese.CharacterInput.SetOvelayColor(Color.black);
		torinese.CharacterInput.coarseCollider.enabled = false;
		// Awareness of the player, and of the sidekick when present, is set to 1 before Blind is
		// turned on.
		torinese.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
		if (FindSidekick() != null)
		{
			torinese.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1f;
		}
		torinese.CharacterInput.Blind = true;

		//boss fight loop
		int circularPatternDelta = ((int)(4 * Mathf.Sign(Random.Range(-2, 2))));
		// For circularPatternDelta above, Random.Range(-2, 2) returns -2..1 and Mathf.Sign returns
		// 1 for 0. The circular step is therefore -4 or +4 with equal odds and stays fixed for the
		// whole fight. samePatternRepetitions counts completed stops in the current pattern.
		int samePatternRepetitions = 0;

		float fireTime = 0;

		// Each turn picks a new shooting point, walks there and, if the walk ended near it,
		// attacks. The loop ends when hit points reach zero or OnBossHit has made the boss
		// invulnerable.
		while (torinese.Health.HitPoints > 0 && torinese.Health.Invulnerable == false)
		{
			switch (currentBossPattern)
			{
			case BossPatterns.CircularPattern:
				currentTorineseTargetIndex += circularPatternDelta;
				fireTime = 3f;
				break;
			case BossPatterns.RandomPattern:
				currentTorineseTargetIndex += Random.Range(-4, 4);
				fireTime = 1f;
				break;
			}

			// An index past the end resets to 0 rather than wrapping, e.g. 15 + 4 = 19 → 0. A
			// negative index is added to Length - 1, e.g. -5 → 16 - 5 = 11.
			if (currentTorineseTargetIndex >= SHOOTING_POINTS.Length)
			{
				currentTorineseTargetIndex = 0;
			}
			else if (currentTorineseTargetIndex < 0)
			{
				currentTorineseTargetIndex =  (SHOOTING_POINTS.Length - 1) + currentTorineseTargetIndex;
			}

			if (currentTorineseTargetIndex >= 0)
			{	
				//move to target position
				bool? arrived = null;
				// TorineseGoTo reports through the callback. null means still walking, so this
				// loop waits until true or false arrives.
				StartCoroutine(TorineseGoTo(SHOOTING_POINTS[currentTorineseTargetIndex], (a) => {arrived = a;}));
				while (!arrived.HasValue)
				{
					yield return null;
				}

				// A walk that ended away from the point skips the attack and does not count toward
				// a pattern switch. The loop then picks another point on the next frame.
				if (arrived.Value == true)
				{
					//fire
					yield return new WaitForSeconds(PRE_SHOOT_WAIT);
					// AttackStance is held for fireTime seconds, framed by the 0.3 s pre- and
					// post-waits, and then the boss is set to StandStill.
					torinese.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.AttackStance;
					yield return new WaitForSeconds(fireTime);
					torinese.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.StandStill;
					yield return new WaitForSeconds(POST_SHOOT_WAIT);

					// Switches to RandomPattern after 4 completed circular stops, or back to
					// CircularPattern after 3 random stops, resetting the counter each time.
					samePatternRepetitions++;
					switch (currentBossPattern)
					{
					case BossPatterns.CircularPattern:
						if (samePatternRepetitions >= 4)
						{
							samePatternRepetitions = 0;
							currentBossPattern = BossPatterns.RandomPattern;
						}
						break;
					case BossPatterns.RandomPattern:
						if (samePatternRepetitions >= 3)
						{
							samePatternRepetitions = 0;
							currentBossPattern = BossPatterns.CircularPattern;
						}
						break;
					}
				}
			}

			yield return null;
		}

		//defeat
		bossBar.gameObject.SetActive(false);
		// After defeat, the boss bar is hidden, the player is scripted and the sidekick forbidden
		// while the closing line plays.
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		ForbidSidekick(true);
		yield return new WaitForSeconds(0.75f);
		bool wait = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left=true,
					portraitID = "piero",
					localizedTextID = "sceneScript_e1_l5_3_colonne-07",
				},
			},
			() => { wait = false; },
			true
		);
		while (wait)
		{
			yield return null;
		}
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}

	IEnumerator BossOutro ()
	{
		//semi invulnerable
		playerCharacter.Health.Invulnerable = true;

		//move to point offscreen
		torinese.Health.Invulnerable = true;
		// Both characters are invulnerable from here. The boss's path is cleared, and up to 5 s
		// are allowed for CurrentMovementPath to become null before the new walk starts.
		torineseAIBrain.ClearCurrentPath();
		float elapsed = 0f;

		while (torineseAIBrain.CurrentMovementPath != null
		       && elapsed < 5f)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}

		bool? arrived = null;
		elapsed = 0f;
		float bloodTimer = 0f;
		// Length - 4 is index 13, (2.84, 1.55).
		Vector2 targetPoint = SHOOTING_POINTS[SHOOTING_POINTS.Length - 4];
		StartCoroutine(TorineseGoTo(targetPoint, (a) => {arrived = a;}));
		// Waits up to 10 s for TorineseGoTo, dropping a blood puddle about once a second. arrived
		// stays null until TorineseGoTo finishes, so a timeout leaves it null.
		while (arrived == null && elapsed < 10f)
		{
			elapsed += Time.deltaTime;
			bloodTimer += Time.deltaTime;
			if (bloodTimer > 1f)
			{
				bloodTimer = 0f;
				SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, torinese.gameObject, torinese.transform.position, 0f);
			}

			yield return null;
		}
		// On a timeout or a miss, the boss is teleported: the offset from its foot to its
		// transform is added to the target, so its foot lands on targetPoint.
		if (arrived != true)
		{
			torinese.transform.position = targetPoint + (Vector2)(torinese.transform.position - (Vector3)torinese.CharacterInput.FootPosition);
		}

		//dialog
		torinese.CharacterInput.SwitchToScriptedMode();
		torinese.CharacterInput.EnableFootCollision(false);
		bool wait = true;
		if (torinese.GetComponent<CharacterLightTrigger>() != null)
		{
			torinese.GetComponent<CharacterLightTrigger>().enabled = false;
		}
		torinese.CharacterInput.SetOvelayColor(Color.black);
		// Walks to targetPoint + (0.225, -0.35), i.e. (3.065, 1.2), still bleeding about every
		// second.
		GoTo(torinese, targetPoint + new Vector2(0.225f, -0.35f), false, 2f, () => { wait = false; });
		while (wait)
		{
			bloodTimer += Time.deltaTime;
			if (bloodTimer > 1f)
			{
				bloodTimer = 0f;
				SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, torinese.gameObject, torinese.transform.position, 0f);
			}

			yield return null;
		}
		// Ducks, looks straight down (3π/2) and loses its coarse collider.
		torinese.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, true);
		torinese.CharacterInput.SetLookingDirection( (float)((Mathf.PI * 3f) / 2f) );
		torinese.CharacterInput.coarseCollider.enabled = false;
		SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, torinese.gameObject, torinese.transform.position, 0f);

		//wait for player to reach area near boss
		Rect activationArea = new Rect();
		// Trigger zones: activationArea spans x 1.1..2.1 and y -0.5..0.5; activationArea_2 spans x
		// 1.7..5.5 and y -0.65..0.25; activationArea_3 spans x 1.65..3.55 and y 0.45..1.35.
		activationArea.size = new Vector2(1f, 1f);
		activationArea.center = new Vector2(1.6f, 0f);
		Rect activationArea_2 = new Rect();
		activationArea_2.size = new Vector2(3.8f, 0.9f);
		activationArea_2.center = new Vector2(3.6f, -0.2f);
		Rect activationArea_3 = new Rect();
		activationArea_3.size = new Vector2(1.9f, 0.9f);
		activationArea_3.center = new Vector2(2.6f, 0.9f);

		bloodTimer = 0f;
		// Loops until the player's foot is in activationArea or activationArea_3, dropping a blood
		// puddle about every 2 s.
		while (activationArea.Contains(playerCharacter.CharacterInput.FootPosition) == false &&
			activationArea_3.Contains(playerCharacter.CharacterInput.FootPosition) == false )
		{
			bloodTimer += Time.deltaTime;
			if (bloodTimer > 2f)
			{
				bloodTimer = 0f;
				SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, torinese.gameObject, torinese.transform.position, 0f);
			}

			// A player in activationArea_2 but outside activationArea is walked to
			// activationArea_2's left edge at mid height, (1.7, -0.2), a point inside
			// activationArea's bounds.
			if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition) == false &&
				activationArea_2.Contains(playerCharacter.CharacterInput.FootPosition) == true)
			{
				playerCharacter.CharacterInput.EnableFootCollision(false);
				playerCharacter.CharacterInput.SwitchToScriptedMode();
				playerCharacter.CharacterInput.SetLookingDirection((float)( Mathf.PI ));
				wait = true;
				GoTo(playerCharacter, new Vector2(activationArea_2.min.x, activationArea_2.center.y), true, 4f, () => { wait = false; });
				while (wait)
				{
					yield return null;
				}
			}
			else if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition) == false &&
				activationArea_3.Contains(playerCharacter.CharacterInput.FootPosition) == true)
			{
				playerCharacter.CharacterInput.EnableFootCollision(false);
				playerCharacter.CharacterInput.SwitchToScriptedMode();
				playerCharacter.CharacterInput.SetLookingDirection((float)( Mathf.PI ));
				wait = true;
				GoTo(playerCharacter, new Vector2(activationArea_3.min.x, activationArea_3.min.y), true, 4f, () => { wait = false; });
				while (wait)
				{
					yield return null;
				}
			}
			yield return null;
		}
		// The player is then walked to (1.8, 0.25), turning each frame to face the boss via Atan2
		// of the vector from player to boss.
		playerCharacter.CharacterInput.EnableFootCollision(false);
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		wait = true;
		GoTo(playerCharacter, activationArea.center + new Vector2(0.2f, 0.25f), true, 3f, () => { wait = false; });
		while (wait)
		{
			playerCharacter.CharacterInput.SetLookingDirection( Mathf.Atan2(torinese.transform.position.y - playerCharacter.transform.position.y, torinese.transform.position.x - playerCharacter.transform.position.x) );
			yield return null;
		}

		//zoom on area
		MoveCamera(playerCharacter.transform.position + (torinese.transform.position - playerCharacter.transform.position) * 0.4f, 1f, null, float.MaxValue);
		// The camera was just sent 40% of the way from player to boss. X2 is applied once here to
		// read its orthographic size. The zoom then animates from the old size at 4.5 per second,
		// about 0.22 s; Lerp clamps any progress past 1, and the final X2 call sets the end state.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		float progress = 0f;
		while (progress < 1f)
		{
			progress += Time.deltaTime * 4.5f;
			mapEngine.ChangeCameraZoom( Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
			yield return null;
		}
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

		//player reaction
		wait = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left=true,
					portraitID = "piero",
					localizedTextID = "sceneScript_e1_l5_3_colonne-02",
				},
			},
			() => { wait = false; }
		);
		while (wait)
		{
			yield return null;
		}

		// Cursor targeting is turned off and the camera aimed at (2, 2.2), next to where the
		// boss's shots land.
		EnableCameraCursorTarget(false);
		mapEngine.SetTarget(new Vector3(2f, 2.2f));
		torinese.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, false);
		torinese.CharacterInput.SetOvelayColor(new Color(0.6f, 0.6f, 0.6f, 1f));

		yield return new WaitForSeconds(0.5f);

		torinese.CharacterInput.SetLookingDirection((float)( Mathf.PI * 1 ));
		// Three pistol shots at (2, 2.3), 0.1 s apart, each with a hit effect and impact sound,
		// followed by a flash and a break sound.
		for (int i = 0; i < 3; i++)
		{
			ShootToPoint(torinese.CharacterInput, null, new Vector3(2f, 2.3f, 0f), BulletManager.BulletType.Pistol, true);
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, this.gameObject, new Vector3(1.6f, 2.63f, 0f), 10f);
			AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, new Vector3(2f, 2.3f, 0f), "Material", 0f);
			yield return new WaitForSeconds(0.1f);
		}
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, this.gameObject, new Vector3(1.6f, 2.63f, 0f), 10f);
		AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK, new Vector3(2f, 2.3f, 0f), "Material", 2f);

		yield return new WaitForSeconds(0.5f);

		//showdown
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy, playerObject, playerObject.transform.position + new Vector3(-0f, 0.25f));
		// The cross's one-shot animation is triggered and held with PermanentOneShot, and the
		// camera target shifts 1.5 down.
		Animator crossAnimator = scriptedObjects["cross"].GetComponent<Animator>();
		crossAnimator.SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);
		crossAnimator.SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
		crossAnimator.enabled = true;
		mapEngine.SetTarget(mapEngine.MapCamera.transform.position + Vector3.down * 1.5f);

		// Waits until the animation is a quarter through before the impact.
		while (crossAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime < 0.25f)
		{
			yield return null;
		}

		//bit
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, playerObject.transform.position);
		SpriteFX.SpawnEffects(SpriteFX.FXType.HitEffect_WoodenPlank, this.gameObject,
			new Vector3[]
			{
				playerCharacter.CharacterInput.FootPosition + new Vector3(-0.05f, 1f, 0f),
				playerCharacter.CharacterInput.FootPosition + new Vector3(0.05f, 1f, 0f),
				playerCharacter.CharacterInput.FootPosition + new Vector3(0f, 1f, 0f)
			}, 0f);

		// The player ducks and is then deactivated. playerObject's position is still used for the
		// Uzi drop effect.
		playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, true);
		playerObject.SetActive(false);
		mapEngine.ShakeCamera(10, 3);
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.red, 4f);

		SpriteFX.SpawnEffect(SpriteFX.FXType.WeaponDrop_Uzi, playerObject, playerObject.transform.position);
		// Objects found by the name "destroyedByCross" are wrecked: covers take 1000 damage, and
		// candle stands are set to 1 hit point and hit once.
		GameObject[] destroyedByCross = FindObjectsByName("destroyedByCross", "destroyedByCross");
		foreach (GameObject thing in destroyedByCross)
		{
			if (thing.GetComponent<CoverObject>() != null)
			{
				thing.GetComponent<CoverObject>().ApplyDamage(1000, true);
			}
			else if (thing.GetComponentInChildren<BreakableProp_ChurchCandleStand>() != null)
			{
				thing.GetComponentInChildren<BreakableProp_ChurchCandleStand>().hitPoints = 1;
				thing.GetComponentInChildren<BreakableProp_ChurchCandleStand>().Hit(Vector2.zero);
			}
		}

		yield return new WaitForSeconds(1f);
	}

	IEnumerator FinalConvo ()
	{
		//dramatic pause
		torinese.CharacterInput.SwitchToScriptedMode();
		torinese.CharacterInput.EnableFootCollision(false);
		torinese.CharacterInput.SetLookingDirection((float)( Mathf.PI * 1 ));
		bool wait = true;
		// Torinese steps 0.25 left, then turns to face the player and walks a fifth of the
		// distance toward them.
		GoTo(torinese, torinese.CharacterInput.FootPosition + (Vector3.left * 0.25f), true, 2f, () => { wait = false; });
		while (wait)
		{
			yield return null;
		}

		torinese.CharacterInput.SetOvelayColor(Color.white);
		torinese.CharacterInput.SetLookingDirection( Mathf.Atan2(playerCharacter.transform.position.y - torinese.transform.position.y, playerCharacter.transform.position.x - torinese.transform.position.x) );
		wait = true;
		GoTo(torinese, torinese.CharacterInput.FootPosition + ((playerCharacter.transform.position - torinese.transform.position) * 0.2f), true, 2f, () => { wait = false; });
		while (wait)
		{
			yield return null;
		}

		//torinese rant
		wait = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left=false,
					portraitID = "torinese",
					localizedTextID = "sceneScript_e1_l5_3_colonne-00",
				},
			},
			() => { wait = false; }
		);
		while (wait)
		{
			yield return null;
		}
		yield return new WaitForSeconds(0.6f);

		//storyboard
		motionComic.rootObject.SetActive(true);
		// The comic runs on an instantiated copy, so the frame edits below change the copy and not
		// the motionComicData asset.
		MotionComicData dataInstance = (MotionComicData) GameObject.Instantiate(motionComicData);
		motionComic.Initialize(dataInstance, MotionComicController.MotionComicOnScreenMode.InGameOverlay, new Color(1f ,1f, 1f, 0f));
		yield return null;
		float elapsed = 0f;
		bool flashShown = false;
		// Runs while the comic's root object stays active. After 1 s, whenever the source asset's
		// first-frame multiplier is below 2, the copy's first frame gets speed 4 and slide (-400,
		// 0). At 2.2 s the white flash and revolver sound play once, guarded by flashShown.
		while (motionComic.rootObject.activeSelf)
		{
			elapsed += Time.deltaTime;

			if (elapsed >= 1f &&
				motionComicData.frames[0].transitionSpeedMultiplier < 2f)
			{
				dataInstance.frames[0].transitionSpeedMultiplier = 4f;
				dataInstance.frames[0].slideVector = new Vector2(-400f, 0f);
			}

			if (flashShown == false &&
				elapsed >= 2.2f)
			{
				SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 4.5f);

				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_REVOLVER, playerCharacter.transform.position);
				flashShown = true;
			}

			yield return null;
		}
		// The shot comes from just below the camera's bottom edge, 0.5 right of the boss, toward
		// the boss's position plus firePoints[6].shellExpulsionPoint. The rifle prop is spawned
		// 0.3 below that point.
		Vector2 target = torinese.transform.position + (Vector3)torinese.CharacterInput.WeaponData.firePoints[6].shellExpulsionPoint;
		ShootToPoint(new Vector3(torinese.transform.position.x + 0.5f, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.y), target, BulletManager.BulletType.Pistol, AudioHelper.AUDIO_FX_NAME_WEAPON_PISTOL);
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_REVOLVER, playerCharacter.transform.position);

		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, this.gameObject, target, 1f);
		torinese.CharacterInput.HolsterGun();
		PooledObject fallenRifle = (PooledObject)Instantiate(prop_rifleFall, target + new Vector2(0f, -0.3f), Quaternion.identity, mapEngine.objectsRoot.transform);
		fallenRifle.GetComponent<Animator>().SetInteger("AnimSelector", -100);
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, target);

		//wait until fallen rifle kicks
		yield return new WaitForSeconds(0.35f);
		torinese.CharacterInput.SetLookingDirection((float)( Mathf.PI * 1.5f ));
		torinese.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l5_3_colonne-01"), 1.7f, true);

		// Waits for the fallen rifle to reach its "Wait" state, then disables its Animator to
		// freeze it there.
		while (fallenRifle.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("Wait"))
		{
			yield return null;
		}
		fallenRifle.GetComponent<Animator>().enabled = false;

		yield return new WaitForSeconds(0.55f);
		// A 0.2 s half-speed step down.
		torinese.CharacterInput.currentAxis = Vector2.down * 0.5f;
		yield return new WaitForSeconds(0.2f);
		torinese.CharacterInput.currentAxis = Vector2.zero;

		// Second shot, 0.5 below the rifle. A fresh rifle prop is spawned at the hit point and the
		// first one is hidden.
		target = fallenRifle.transform.position + new Vector3(0f, -0.5f, 0f);
		ShootToPoint(new Vector3(torinese.transform.position.x + 0.5f, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.y), target, BulletManager.BulletType.Pistol, AudioHelper.AUDIO_FX_NAME_WEAPON_PISTOL);

		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, this.gameObject, target, 1f);
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_REVOLVER, playerCharacter.transform.position);
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, target);
		Instantiate(prop_rifleFall, target + new Vector2(0f, -0f), Quaternion.identity, mapEngine.objectsRoot.transform);
		fallenRifle.gameObject.SetActive(false);

		//finale convo
		wait = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left=false,
					portraitID = "torinese",
					localizedTextID = "sceneScript_e1_l5_3_colonne-13",
				},
			},
			() => { wait = false; }
		);
		while (wait)
		{
			yield return null;
		}
		// Torinese moves diagonally up-right for 1 s with a fully transparent overlay, then is
		// deactivated.
		torinese.CharacterInput.currentAxis = new Vector3(1f, 1f);
		torinese.CharacterInput.SetOvelayColor(new Color(0f, 0f, 0f, 0f));
		yield return new WaitForSeconds(1f);
		torinese.CharacterInput.currentAxis = Vector2.zero;
		torinese.gameObject.SetActive(false);
	}

	IEnumerator LuciaRescue ()
	{
		yield return new WaitForSeconds(1f);
		// If the spawn returns null, the whole rescue, including LevelCompletion, is skipped.
		GameCharacter lucia = SpawnSingleCharacter("luciaSpawner", "lucia", Globals.TagDictionary.UNTAGGED);
		yield return null;
		if (lucia != null)
		{
			lucia.CharacterInput.SwitchToScriptedMode();
			lucia.CharacterInput.EnableFootCollision(false);
			lucia.CharacterInput.SetLookingDirection((float)( Mathf.PI * 0.5f ));


			bool wait = true;
			// Lucia walks to 2 right of and 0.75 below the player, then turns toward them and
			// closes to (1.25, -0.5) from the player.
			GoTo(lucia, playerCharacter.transform.position + new Vector3(2f, -0.75f, 0f), true, 5f, () => { wait = false; });
			while (wait)
			{
				yield return null;
			}
			wait = true;
			lucia.CharacterInput.SetLookingDirection( Mathf.Atan2(playerCharacter.transform.position.y - lucia.transform.position.y, playerCharacter.transform.position.x - lucia.transform.position.x) );
			GoTo(lucia, playerCharacter.transform.position + new Vector3(1.25f, -0.5f, 0f), true, 5f, () => { wait = false; });
			while (wait)
			{
				yield return null;
			}

			//gotta lift up camera
			wait = true;
			// The camera keeps its x and moves to 0.9 below Lucia.
			MoveCamera(new Vector2(mapEngine.MapCamera.transform.position.x, lucia.transform.position.y - 0.9f), 1f, () => { wait = false; }, 2f);
			while (wait)
			{
				yield return null;
			}

			//dialog
			wait = true;
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[]
				{
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=true,
						portraitID = "piero",
						localizedTextID = "sceneScript_e1_l5_3_colonne-03",
					},
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=false,
						portraitID = "lucia",
						localizedTextID = "sceneScript_e1_l5_3_colonne-08",
					},
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=true,
						portraitID = "piero",
						localizedTextID = "sceneScript_e1_l5_3_colonne-09",
					},
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=false,
						portraitID = "lucia",
						localizedTextID = "sceneScript_e1_l5_3_colonne-10",
					},
					new MotionComicRPGConvo.RPGCOnvoData
					{
						left=true,
						portraitID = "piero",
						localizedTextID = "sceneScript_e1_l5_3_colonne-14",
					},
				},
				() => { wait = false; }
			);
			while (wait)
			{
				yield return null;
			}

			//level finish
			SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(-1);
			lucia.CharacterInput.SetLookingDirection( Mathf.Atan2(playerCharacter.transform.position.y - lucia.transform.position.y, playerCharacter.transform.position.x - lucia.transform.position.x) );
			GoTo(lucia, playerCharacter.transform.position + new Vector3(0.5f, 0f, 0f), true, 5f);
			SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
			yield return new WaitForSeconds(5f);
			StartCoroutine(LevelCompletion(6, nextLevelDescriptor));
		}
	}

	private IEnumerator TorineseGoTo (Vector2 target, System.Action<bool> OnFinish)
	{
		// Captures the brain's path version plus one. The walk loop below runs only while the
		// brain reports that version, so any other value ends it early.
		uint pathVersion = torineseAIBrain.currentMovementPathVersion + 1;
		// The old path is cleared and its removal awaited before Goto, so the wait for a path
		// below cannot be satisfied by a stale one.
		torineseAIBrain.ClearCurrentPath();
		while (torineseAIBrain.CurrentMovementPath != null)
		{
			yield return null;
		}
		torineseAIBrain.Goto(target.ToPositionClass());

		float elapsed = 0f;
		// Waits up to 3 s for Goto to produce a path. If none appears, the loop below sees a null
		// path and counts it as arrived at once.
		while (torineseAIBrain.CurrentMovementPath == null && elapsed < 3f)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}

		bool arrived = false;
		while (!arrived && torineseAIBrain.currentMovementPathVersion == pathVersion)
		{
			// Arrival means no path, a path of at most one node, or an execution point at or past
			// the path's end.
			if (
				torineseAIBrain.CurrentMovementPath == null ||
				torineseAIBrain.CurrentMovementPath.Count <= 1 ||
				torinese.CharacterInput.AIPathExecutionPoint >= torineseAIBrain.CurrentMovementPath.Count
				)
			{
				arrived = true;
			}

			yield return null;
		}
		if (OnFinish != null)
		{
			// The reported result depends only on distance: true when the foot is within twice
			// FootRadius of the target, e.g. radius 0.1 → within 0.2, whether the loop ended by
			// arrival or by a version change.
			OnFinish( ((Vector2)(torinese.CharacterInput.FootPosition) - target).magnitude <= torinese.CharacterInput.FootRadius * 2 );
		}
	}
}
