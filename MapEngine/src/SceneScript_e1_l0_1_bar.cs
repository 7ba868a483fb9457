/*
 * Runs the bar interior scene: setup sets the night factor to 0.6, forces walking and locks the
 * toilet warp zone. Start launches three coroutines side by side without awaiting them.
 * IntroCredits shows two credit blocks, the second once the first has finished and the player has
 * walked up to y -0.1. BartenderTalk waits for the player near the bartender, walks them into
 * place and plays a two-line conversation. DoorApproach waits for the player at the green door,
 * removes it and unlocks the warp zone. Leaving restores the night factor to 0.7.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l0_1_bar : SceneScript
{
	IEnumerator Start()
	{
		//intro credits, intro cutscene
		yield return base.Initialize (Globals.SceneType.FootScene);

		StartCoroutine (IntroCredits ());
		StartCoroutine (BartenderTalk ());
		StartCoroutine (DoorApproach ());
	}
	//linked to Start()
	protected override IEnumerator InitialSetup ()
	{
		FindObjectsByName (new string[] {"bartender", "greenDoor"});

		playerCharacter.CharacterInput.ForceWalk = true;
		ForcePlayerGunLock ();
		// Stays locked until DoorApproach opens the green door.
		EnableWarpZone ("toiletDoor", false);
		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.6f);

		yield return null;
	}
	protected override void OnMapLeave ()
	{
		base.OnMapLeave ();
		mapEngine.MapCamera.GetComponent<ImagePostProcess> ().material.SetFloat ("_NightFactor", 0.7f);
	}
	IEnumerator IntroCredits()
	{
		// Cleared by the completion callback of the first credits block.
		bool wait = true;
		Vector2[] creditsPos = new Vector2[] { new Vector2 (0f, -2.75f), new Vector2 (-1.2f, -0.1f) };
		GameUI.instance.root_IntroCredits.ShowText (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.CREDITS + "introCredits_1_top"),
	                                            I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.CREDITS + "introCredits_1_middle"),
	                                            I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.CREDITS + "introCredits_1_bottom"),
		                                        creditsPos [0], playerObject.transform, Vector2.zero, 2f, -1f, () => wait = false,
		                                        1.75f, 22, 28);
		while (wait)
		{
			yield return null;
		}
		// The second block also waits for the player to walk up to creditsPos[1].y, which is -0.1.
		while (playerCharacter.transform.position.y < creditsPos[1].y)
		{
			yield return null;
		}
		GameUI.instance.root_IntroCredits.ShowText (I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.CREDITS + "introCredits_2_top"),
		                                            I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.CREDITS + "introCredits_2_middle"),
		                                            I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.CREDITS + "introCredits_2_bottom"),
		                                            creditsPos[1], playerObject.transform, Vector2.zero, 2f, 1f, () => wait = false,
		                                            1.75f, 22, 28);
	}
	IEnumerator BartenderTalk()
	{
		if (!scriptedObjects.ContainsKey ("bartender"))
		{
			FindObjectByName ("bartender", "bartender");
		}
		if (scriptedObjects.ContainsKey ("bartender"))
		{
			// Waits until the player's y is between 0.15 below and 0.6 above the bartender's and x
			// is no more than 1.8 units to his left.
			while (playerObject.transform.position.y < scriptedObjects["bartender"].transform.position.y - 0.15f || playerObject.transform.position.y > scriptedObjects["bartender"].transform.position.y + 0.6f || playerObject.transform.position.x < scriptedObjects["bartender"].transform.position.x - 1.8f)
			{
				yield return null;
			}

			playerCharacter.CharacterInput.SwitchToScriptedMode ();
			playerCharacter.CharacterInput.EnableFootCollision (false);

			//move onto target position
			float elapsed = 0f;
			// Target is 0.9 left of and 0.25 above the bartender; the player walks at half axis
			// until the feet are within 0.25 of it or 3 s pass.
			Vector2 targetPoint = (Vector2)scriptedObjects["bartender"].transform.position + new Vector2 (-0.9f, 0.25f);
			while (((Vector2)playerCharacter.CharacterInput.FootPosition - targetPoint).magnitude > 0.25f && elapsed < 3f)
			{
				playerCharacter.CharacterInput.currentAxis = (targetPoint - (Vector2)playerCharacter.CharacterInput.FootPosition).normalized * 0.5f;
				elapsed += Time.deltaTime;
				yield return null;
			}

			//look at target
			playerCharacter.CharacterInput.currentAxis = Vector2.zero;
			playerCharacter.CharacterInput.SetLookingDirection (0f);
			playerCharacter.CharacterInput.SetAimTarget ((Vector2)scriptedObjects["bartender"].transform.position);

			//subdue camera snapping speed
			float originalCameraSpeed = mapEngine.LerpSpeed;
			// Halved for a gentler camera move during the talk; the saved speed is put back after
			// the conversation.
			mapEngine.LerpSpeed *= 0.5f;

			//wait for intro credits to be offscreen (or wait 1.75s)
			elapsed = 0f;
			// Ends when the credits root is hidden or after 1.75 s, whichever comes first.
			while (GameUI.instance.root_IntroCredits.gameObject.activeSelf && elapsed < 1.75f)
			{
				yield return null;
				elapsed += Time.deltaTime;
			}

			//show convo
			bool waitConvo = true;
			// Player portrait on the left speaks first, bartender on the right second; the
			// callback releases the wait below.
			motionComic.rpgConvoRoot.Show (new MotionComicRPGConvo.RPGCOnvoData[]{
				new MotionComicRPGConvo.RPGCOnvoData()
				{
					left = true,
					portraitID = "char00",
					localizedTextID = "sceneScript_e1_l0_1_bar-00"
				},
				new MotionComicRPGConvo.RPGCOnvoData()
				{
					left = false,
					portraitID = "bartender",
					localizedTextID = "sceneScript_e1_l0_1_bar-01"
				}
			}, () => waitConvo = false);
			while (waitConvo)
			{
				yield return null;
			}

			playerCharacter.CharacterInput.RestoreFromScriptedMode ();
			playerCharacter.CharacterInput.EnableFootCollision (true);
			mapEngine.LerpSpeed = originalCameraSpeed;
		}
	}
	IEnumerator DoorApproach()
	{
		if (!scriptedObjects.ContainsKey ("greenDoor"))
		{
			FindObjectByName ("greenDoor", "greenDoor");
		}
		if (scriptedObjects.ContainsKey ("greenDoor"))
		{
			// Triggers once the player is no lower than 0.35 below the door and within 0.2 of its
			// x.
			while (playerCharacter.transform.position.y < scriptedObjects["greenDoor"].transform.position.y - 0.35f || playerCharacter.transform.position.x < scriptedObjects["greenDoor"].transform.position.x - 0.2f || playerCharacter.transform.position.x > scriptedObjects["greenDoor"].transform.position.x + 0.2f)
			{
				yield return null;
			}
			// The door object is hidden before the sound plays at its position and the toilet warp
			// zone opens.
			scriptedObjects["greenDoor"].gameObject.SetActive (false);
			AudioHelper.PlaySound (AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, scriptedObjects["greenDoor"].transform.position);
			EnableWarpZone ("toiletDoor", true);
		}
	}
}
