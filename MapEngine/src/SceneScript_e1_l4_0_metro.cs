/*
 * Scripts a level opening in which a car drives in, the two sidekicks climb out of it, and the
 * player is placed beside it. InitialSetup spawns the sidekicks as blind, deaf, invulnerable AI
 * walkers with idle brains and parks them and the player below the background bounds; CarArrival
 * then stages the arrival and hands control back. Start waits for the player to walk up past y =
 * -8, shows corner text, and starts one SidekickFollow per sidekick plus PieroQuote. PieroQuote
 * sets sidekickQuotes after its conversation, which turns on random chatter in SidekickFollow;
 * sidekickQuotes_first is shared so that only one sidekick says the first line.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.Runtime;
using I2.Loc;

public class SceneScript_e1_l4_0_metro : SceneScript
{
	bool sidekickQuotes;
	bool sidekickQuotes_first;
	float ARRIVAL_CAR_SPEED = 7f;
	/// <summary>
	/// Braking starts this far before the target x. For example, at x = 1, brakeProgress = 1 - 1/2
	/// = 0.5, so the axis becomes -0.5; at x = 4, brakeProgress is -1 and no braking is applied.
	/// </summary>
	float ARRIVAL_CAR_BRAKE_DISTANCE = 2f;
	/// <summary>
	/// Filled by InitialSetup. CarArrival and Start index into it, so later code assumes both
	/// sidekicks exist.
	/// </summary>
	List<GameCharacter> sidekicks = new List<GameCharacter>();

	IEnumerator Start() {
		yield return base.Initialize(Globals.SceneType.FootScene);
		yield return CarArrival();
		while (playerCharacter.CharacterInput.FootPosition.y < -8f)
		{
			yield return null;
		}
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowCornerText(ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "cornerText_e1_l4_0_metro"), 3f);

		for (int i = 0; i < sidekicks.Count; i++)
			StartCoroutine(SidekickFollow(sidekicks[i].CharacterInput));

		StartCoroutine(PieroQuote());
	}

	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;
		for (int i = 0; i < 2; i++)
		{
			// Uses the spawner and object names "sidekick1Spawner"/"sidekick1" and
			// "sidekick2Spawner"/"sidekick2".
			sidekicks.Add(SpawnSingleCharacter("sidekick" + (i + 1) + "Spawner", "sidekick" + (i + 1), Globals.TagDictionary.UNTAGGED));
			sidekicks[sidekicks.Count - 1].CharacterInput.currentMode = CharacterInput.ControllerMode.AI;
			sidekicks[sidekicks.Count - 1].CharacterInput.Blind = true;
			// Only the first sidekick can speak; the second is muted.
			sidekicks[sidekicks.Count - 1].CharacterInput.Mute = (i != 0);
			sidekicks[sidekicks.Count - 1].CharacterInput.Deaf = true;
			sidekicks[sidekicks.Count - 1].Health.Invulnerable = true;
			sidekicks[sidekicks.Count - 1].CharacterInput.ForceWalk = true;
			sidekicks[sidekicks.Count - 1].CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);
			// Each new sidekick ignores collisions with every sidekick spawned before it, so the
			// second ignores the first.
			for (int b = sidekicks.Count - 2; b >= 0; b--)
				sidekicks[sidekicks.Count - 1].CharacterInput.IgnoreCollision(sidekicks[b].CharacterInput, true);
			sidekicks[sidekicks.Count - 1].CharacterInput.LockGunDraw = true;
			// SidekickFollow casts AIBrain back to IdleBrain, so the brain implanted here must
			// stay of that type.
			sidekicks[sidekicks.Count - 1].CharacterInput.ImplantBrain(new ArtificialIntelligence.Core.IdleBrain(0, 0, sidekicks[sidekicks.Count - 1].CharacterInput.GetInstanceID(), ((Vector2)sidekicks[sidekicks.Count - 1].CharacterInput.FootPosition).ToPositionClass()));
			SingletonMonoBehaviour<AIExecutor>.instance.RegisterBrain(new AIExecutor.RegisteredBrain()
			{
				brain = sidekicks[sidekicks.Count - 1].CharacterInput.AIBrain,
				character = sidekicks[sidekicks.Count - 1],
				instanceID = sidekicks[sidekicks.Count - 1].CharacterInput.GetInstanceID()
			});

			// Parks the sidekick 2 units below the bottom edge of the background bounds until
			// CarArrival moves it into the car.
			sidekicks[sidekicks.Count - 1].transform.position = new Vector3(0f, mapEngine.backgroundBounds.bounds.min.y - 2f, 0f);
		}
		SingletonMonoBehaviour<AIExecutor>.instance.CleanDeadBrains();

		playerObject.transform.position = new Vector3(0f, mapEngine.backgroundBounds.bounds.min.y - 2f, 0f);
		playerCharacter.CharacterInput.SwitchToScriptedMode();

		FindObjectsByName(new string[] { "hooker" });
		scriptedObjects["hooker"].GetComponent<Animator>().enabled = false;

		if (SessionManagement.GameFlow.CurrentSession != null)
		{
			SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart(5, true);
		}

		yield return null;
	}

	IEnumerator CarArrival()
	{
		VehicleInput car = null;
		// The callback sets car. Until the spawn invokes it, car stays null and the loop below
		// keeps waiting.
		if (!scriptedObjects.ContainsKey("arrivalVehicle"))
			SpawnVehicle("arrivalVehicleSpawner", "arrivalVehicle", (VehicleInput v) => { car = v; car.currentMode = VehicleInput.ControllerMode.StraightMove; car.footCollider.enabled = false; car.speed = ARRIVAL_CAR_SPEED; }, true);

		while (car == null)
			yield return null;

		float elapsed = 0f;

        EnableCameraCursorTarget(false);

        float carTarget = 0f;
		float brakeProgress = 0f;
		// Ends when the car reaches x <= 0, after 6 seconds, or when the brake has fully engaged.
		while (car.transform.position.x > carTarget && elapsed < 6f && brakeProgress < 1)
		{
			brakeProgress = 1 - ((car.transform.position.x - carTarget) / ARRIVAL_CAR_BRAKE_DISTANCE);
			if (brakeProgress > 0)
			{
				// The leftward throttle shrinks as the car nears the target but never drops below
				// 0.02, so the car still creeps the last distance.
				car.currentAxis.x = -Mathf.Max(0.02f, 1 - brakeProgress);
			}
			elapsed += Time.deltaTime;
			mapEngine.SetTarget(new Vector2(car.transform.position.x, car.transform.position.y));
			yield return null;
		}

		car.currentMode = VehicleInput.ControllerMode.Idle;
		car.currentAxis = Vector2.zero;
		// Snaps the car exactly to the target in case it overshot or timed out short of it.
		car.transform.position = new Vector3(carTarget, car.transform.position.y, car.transform.position.z);
		yield return new WaitForSeconds(.3f);

		// Turn off headlight
		if (car.transform.Find("Headlight") != null && car.transform.Find("Headlight").GetComponent<LightSource>() != null)
			car.transform.Find("Headlight").GetComponent<LightSource>().Switch(false);

		yield return new WaitForSeconds(.4f);

        // Disable animator
        car.GetComponent<Animator>().enabled = false;

        // Stop smoke effect
        ParticleSystem.EmissionModule smokeEmitter = car.transform.Find("ExhaustSmoke").GetComponent<ParticleSystem>().emission;
		smokeEmitter.enabled = false;

		// Phase the motor sound down
		float rpmValue = car.GetSoundEmitter().Params[0].Value;
		while (rpmValue > 0)
		{
			car.GetSoundEmitter().SetParameter("rpm", rpmValue);
			rpmValue -= Time.deltaTime;
			yield return null;
		}
		car.StopSoundEmitter();

		bool sidekicksPositioned = false;
		// Trigger animation for exit
		if (car.transform.Find("Driver") != null)
		{
			car.transform.Find("Driver").GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
			car.transform.Find("Driver").GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

			elapsed = 0f;
			// Waits for the driver's exit animation to reach its final state. From 0.7 seconds
			// into it, the sidekicks appear on the car and start rising.
			while (car.transform.Find("Driver").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
			{
				elapsed += Time.deltaTime;
				if (elapsed >= 0.7f && !sidekicksPositioned)
				{
					for (int i = 0; i < sidekicks.Count; i++)
					{
						sidekicks[i].CharacterInput.SwitchToScriptedMode();
						sidekicks[i].CharacterInput.EnableFootCollision(false);
						// The first sidekick goes 0.25 left of the car and the second 0.4 right,
						// both 0.4 up.
						sidekicks[i].transform.position = car.transform.position + new Vector3(i == 0 ? -0.25f : 0.4f, 0.4f);
						sidekicksPositioned = true;
					}
				}
				if (sidekicksPositioned)
				{
					for (int i = 0; i < sidekicks.Count; i++)
					{
						sidekicks[i].CharacterInput.SetLookingDirection((float)System.Math.PI / 2f, false);
						// Each sidekick rises at 0.7 or 0.5 units per second until it is 0.65
						// above the car.
						if (sidekicks[i].transform.position.y - car.transform.position.y < 0.65f)
							sidekicks[i].transform.Translate(Vector2.up * Time.deltaTime * (i == 0 ? .7f : .5f));
					}
				}
				yield return null;
			}
		}

		// Fallback for a car without a Driver child, or when the animation finished in under 0.7
		// seconds.
		if (!sidekicksPositioned)
		{
			for (int i = 0; i < sidekicks.Count; i++)
			{
				sidekicks[i].CharacterInput.SwitchToScriptedMode();
				sidekicks[i].CharacterInput.EnableFootCollision(false);
				sidekicks[i].transform.position = car.transform.position + new Vector3(i == 0 ? -0.25f : 0.4f, 0.4f);
				sidekicksPositioned = true;
			}
		}

		if (sidekicksPositioned)
		{
			bool bothExited = false;
			for (int i = 0; i < sidekicks.Count; i++)
			{
				sidekicks[i].CharacterInput.SetLookingDirection((float)System.Math.PI / 2f, false);
			}
			// Finishes the climb. The loop exits only once every sidekick is at least 0.65 above
			// the car.
			while (!bothExited)
			{
				bothExited = true;

				for (int i = 0; i < sidekicks.Count; i++)
				{
					sidekicks[i].transform.Translate(Vector2.up * Time.deltaTime * (i == 0 ? .7f : .5f));
					if (sidekicks[i].transform.position.y - car.transform.position.y < 0.65f)
						bothExited = false;
				}
				yield return null;
			}
		}

		if (playerCharacter.CharacterInput.GunDrawn)
			playerCharacter.CharacterInput.HolsterGun(null, true);
		playerCharacter.CharacterInput.SetLookingDirection((float)System.Math.PI, false);
		// Places the player at a fixed offset from the car, which now sits at x = 0.
		playerObject.transform.position = car.transform.position + new Vector3(0.1035f, -0.26425f);

		// Hide driver
		if (car.transform.Find("Driver") != null)
			car.transform.Find("Driver").gameObject.SetActive(false);

		// Re-enables the foot collider that the spawn callback turned off.
		car.footCollider.enabled = true;
		playerCharacter.CharacterInput.RestoreFromScriptedMode();

        EnableCameraCursorTarget(true);

        for (int i = 0; i < sidekicks.Count; i++)
		{
			sidekicks[i].CharacterInput.RestoreFromScriptedMode();
			sidekicks[i].CharacterInput.EnableFootCollision(true);
		}
	}

	IEnumerator SidekickFollow(CharacterInput chara)
	{
		if (chara != null)
		{
			// A random 0.5 to 1.5 second delay staggers the two sidekicks so they don't move in
			// lockstep.
			yield return new WaitForSeconds(UnityEngine.Random.Range(.5f, 1.5f));
			ArtificialIntelligence.Core.IdleBrain brain = (ArtificialIntelligence.Core.IdleBrain)chara.AIBrain;
			float quoteTimer = UnityEngine.Random.Range(3f, 6f);
			// Runs until the brain or character is gone or this scene object is deactivated.
			while (brain != null && gameObject.activeSelf && chara != null)
			{
				// A new Goto is issued only when there is no path or the current path has been
				// fully walked, so paths aren't replaced mid-walk.
				if (brain.CurrentMovementPath == null || brain.CurrentMovementPath.Count == 0 || chara.AIPathExecutionPoint >= brain.CurrentMovementPath.Count)
				{
					// sqrMagnitude 4 means 2 units. Before the first quote has been said, a
					// sidekick already follows at 1 unit, which triggers that quote.
					if ((chara.FootPosition - playerCharacter.CharacterInput.FootPosition).sqrMagnitude >= 4f || (!sidekickQuotes_first && (chara.FootPosition - playerCharacter.CharacterInput.FootPosition).sqrMagnitude >= 1f))
					{
						// Targets a random point within 1 unit of the player on each axis, so both
						// sidekicks don't converge on one spot.
						brain.Goto(((Vector2)playerCharacter.CharacterInput.FootPosition + new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f))).ToPositionClass());

						if (!sidekickQuotes_first)
						{
							chara.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_0_metro-04"), 3f, true);
							sidekickQuotes_first = true;
						}
					}
				}
				if (sidekickQuotes)
				{
					quoteTimer -= Time.deltaTime;
					if (quoteTimer < 0)
					{
						// The integer Range excludes 4, so the key suffix is "-01", "-02" or
						// "-03".
						int rand = UnityEngine.Random.Range(1, 4);
						chara.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_0_metro-0" + rand), 4f, false);
						// The 4 extra seconds cover the quote's 4-second display, giving 7 to 10
						// seconds between quotes.
						quoteTimer = UnityEngine.Random.Range(3f, 6f) + 4f;
					}
				}
				yield return null;
			}
		}
	}

	IEnumerator PieroQuote()
	{
		// Fires once the player walks up to y >= 0, which is later than Start's y = -8 check.
		while (playerCharacter.CharacterInput.FootPosition.y < 0f)
		{
			yield return null;
		}

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		bool waitConvo = true;
		// The completion callback clears waitConvo, which releases the loop below.
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] { new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l4_0_metro-00" } }, () => { waitConvo = false; });
		while(waitConvo)
		{
			yield return null;
		}

		// Enables the random chatter in every SidekickFollow coroutine.
		sidekickQuotes = true;
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}
}
