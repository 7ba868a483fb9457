/*
 * Runs a scripted intro cutscene. Start initializes a foot scene and listens for a level skip in
 * parallel. It then runs the arrival, the checkpoint walk and the closing line in order, and
 * finally loads nextLevelDescriptor. The lucia field is assigned in InitialSetup and read by the
 * later coroutines, which switch Lucia and the player in and out of scripted mode to move them.
 * ZoomIn and ZoomOut animate the camera size while keeping the view inside the left edge of the
 * background.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l6_intro0_pirellone : SceneScript 
{
	/// <summary>
	/// Level loaded at the end of Start; the skip listener is given the same descriptor.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	
	private GameCharacter lucia;
	/// <summary>
	/// Lucia walks to these points in array order inside LuciaWalk, and each reached point plays
	/// the conversation with the same index, so the array length sets the number of rounds.
	/// </summary>
	private Vector2[] luciaCheckpoint = {
		new Vector2(4.5f, 0.20f),
		new Vector2(4.5f, -2.5f)
	};

	
	/// <summary>
	/// Each yield return waits for the nested coroutine to finish, so arrival, walk and closing
	/// line run strictly one after another.
	/// </summary>
	private IEnumerator Start() 
	{
		yield return Initialize(Globals.SceneType.FootScene);
		// Started rather than yielded so the skip listener runs alongside the whole cutscene.
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 7));

		yield return CharactersArrival();
		yield return LuciaWalk();

		yield return LuciaConvo();

		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor);
	}

	/// <summary>
	/// Locks the gun and forces walking, then spawns Lucia and puts her in scripted mode so only
	/// script calls move her.
	/// </summary>
	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;
		lucia = SpawnSingleCharacter("luciaSpawner", "lucia", Globals.TagDictionary.UNTAGGED);
		lucia.CharacterInput.SwitchToScriptedMode();
		yield return null;
	}

	//-----------------------------------------------------------------------
	private IEnumerator CharactersArrival()
	{
		// Lucia starts on the background's left edge and the player 2 units further left, beyond
		// that edge.
		lucia.transform.position = new Vector3(mapEngine.backgroundBounds.bounds.min.x, lucia.transform.position.y, lucia.transform.position.z);
		playerCharacter.transform.position = new Vector3(mapEngine.backgroundBounds.bounds.min.x - 2f, playerCharacter.transform.position.y, playerCharacter.transform.position.z);

		// Both start at or past the left bound, so its collider must be ignored or it would block
		// them from entering.
		playerCharacter.CharacterInput.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>(), true);
		lucia.CharacterInput.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>(), true);

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		lucia.CharacterInput.SwitchToScriptedMode();

		playerCharacter.CharacterInput.currentAxis = Vector2.right * 0.5f;
		lucia.CharacterInput.currentAxis = Vector2.right * 0.5f;

		EnableCameraCursorTarget(false);


		// Walks until the player is 3 units past the left edge, about 5 units from the start. Each
		// frame the camera aims 65% of the way from the player to Lucia: player x 0 and Lucia x 2
		// give target x 1.3, with the camera's y kept.
		while (playerCharacter.transform.position.x < mapEngine.backgroundBounds.bounds.min.x + 3f)
		{
			mapEngine.SetTarget(new Vector2(playerCharacter.transform.position.x + (lucia.transform.position.x - playerCharacter.transform.position.x) * 0.65f, mapEngine.MapCamera.transform.position.y));
			yield return null;
		}

		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		lucia.CharacterInput.currentAxis = Vector2.zero;


		// An angle of PI faces left, toward the trailing player.
		lucia.CharacterInput.SetLookingDirection(Mathf.PI);

		// The conversation's completion callback clears wait; the loop below polls it once per
		// frame.
		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-00"},
			new MotionComicRPGConvo.RPGCOnvoData(){left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-01"}
		}, () =>
		{
			wait = false;
		}, false);
		while (wait)
			yield return null;


		lucia.CharacterInput.speed = 2.5f;
		// Not yielded, so the player regains control while the camera widens.
		StartCoroutine(ZoomOut());
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		playerCharacter.CharacterInput.SetAimTarget(mapEngine.MapCamera.transform.position);
		EnableCameraCursorTarget(true, true);
	}

	// ------------------------------------------------------------
	private IEnumerator ZoomIn()
	{
		// Applying the zoom mode once reveals its target size; the loop then lerps from the old
		// size to it.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;

		float progress = 0f;
		while (progress < 1f)
		{
			// At 1.2 per second the zoom takes about 0.83 s. Progress may pass 1, but Mathf.Lerp
			// clamps t, so the size never overshoots.
			progress += Time.deltaTime * 1.2f;

			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to,  progress));
			// If the view's left edge crosses the background's left edge, the camera is snapped
			// right by half the view width. For example, edge -10 and half-width 6 put the camera
			// at x -4.
			if (GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x < mapEngine.backgroundBounds.bounds.min.x)
			{
				mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.MapCamera.transform.position.y), false, false);
			}
			
			yield return null;
		}
		// Re-applies the mode so the final state comes from the mode itself rather than the last
		// lerped size.
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

	}
	// ------------------------------------------------------------
	private IEnumerator ZoomOut()
	{
		// Same scheme as ZoomIn, heading toward the Native zoom.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;

		float progress = 0f;
		while (progress < 1f)
		{
			progress += Time.deltaTime * 1.2f;

			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to,  progress));
			if (GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).min.x < mapEngine.backgroundBounds.bounds.min.x)
			{
				mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.MapCamera.transform.position.y), false, false);
			}
			
			yield return null;
		}
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);

	}

	// ------------------------------------------------------------
	private IEnumerator WaitFirstActivation()
	{
		// Returns once the player is 4 units right of the background's left edge.
		while (playerCharacter.transform.position.x < mapEngine.backgroundBounds.bounds.min.x + 4f)
		{
			yield return null;
		}
	}

	//-----------------------------------------------------------------------
	private IEnumerator LuciaWalk()
	{
		// finished becomes true only after every checkpoint has had its conversation.
		bool finished = false;
		int currentIndex = 0;

		while (!finished)
		{
			bool walking = true;
			bool waitPiero = false;
			bool wait = false;

			// GoTo's callback clears walking when Lucia arrives; 20f is passed as is.
			GoTo(lucia, luciaCheckpoint[currentIndex], true, 20f, () => walking = false);
			while (walking)
			{
				// Lucia breaks off if the player's feet are more than 4 units from hers, or if she
				// is more than 1 unit past the camera's right edge. She stops and keeps turning
				// toward the player until they are within 2 units.
				if ((playerCharacter.CharacterInput.FootPosition - lucia.CharacterInput.FootPosition).magnitude > 4f || lucia.transform.position.x >= GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.x + 1f)
				{
					walking = false;
					lucia.CharacterInput.currentAxis = Vector2.zero;
					// waitPiero skips this round's conversation and index step, so the outer loop
					// sends Lucia to the same checkpoint again.
					waitPiero = true;

					while ((playerCharacter.CharacterInput.FootPosition - lucia.CharacterInput.FootPosition).magnitude > 2f)
					{
						lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(playerCharacter.transform.position.y - lucia.transform.position.y,
						                                                     playerCharacter.transform.position.x - lucia.transform.position.x), false);
						yield return null;
					}
				}
				yield return null;
			}

			// After arrival she faces the player until they are within 4 units. This check uses
			// transform positions, not foot positions.
			while ((lucia.transform.position - playerCharacter.transform.position).magnitude > 4f)
			{
				lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(playerCharacter.transform.position.y - lucia.transform.position.y,
				                                                     playerCharacter.transform.position.x - lucia.transform.position.x), false);
				yield return null;
			}

			if (!waitPiero)
			{
				playerCharacter.CharacterInput.SwitchToScriptedMode();
				EnableCameraCursorTarget(false);
				// Unlike the arrival, this target is a fixed 0.65 units from the player toward
				// Lucia, because the direction is normalized.
				mapEngine.SetTarget(playerCharacter.transform.position + (lucia.transform.position - playerCharacter.transform.position).normalized * 0.65f);
				// Yielded so the conversation opens only after the zoom-in ends.
				yield return ZoomIn();

				SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();

				lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(playerCharacter.transform.position.y - lucia.transform.position.y, playerCharacter.transform.position.x - lucia.transform.position.x), false);
				playerCharacter.CharacterInput.SwitchToScriptedMode();
				playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(lucia.transform.position.y - playerCharacter.transform.position.y, lucia.transform.position.x - playerCharacter.transform.position.x), false);
				
				
				// Indexes 0 and 1 match the two checkpoints; any other index would show no
				// conversation.
				switch (currentIndex)
				{
					case 0:
						wait = true;
						motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
							new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-02"},
							new MotionComicRPGConvo.RPGCOnvoData(){left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-03"}
						}, () =>
						{
							wait = false;
						}, false);
						while (wait)
							yield return null;
						break;
					case 1:
						wait = true;
						motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
							new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-04"},
							new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-05"}
						}, () =>
						{
							wait = false;
						}, false);
						while (wait)
							yield return null;
						break;
				}
				playerCharacter.CharacterInput.SetAimTarget(mapEngine.MapCamera.transform.position);
				EnableCameraCursorTarget(true, true);

				StartCoroutine(ZoomOut());
				playerCharacter.CharacterInput.RestoreFromScriptedMode();
				// With two checkpoints, reaching index 2 ends the loop.
				currentIndex ++;
				if (currentIndex >= luciaCheckpoint.Length)
					finished = true;

			}

			// Every outer round yields at least one frame, including rounds retried after
			// waitPiero.
			yield return null;
		}
	}

	//-----------------------------------------------------------------------
	private IEnumerator LuciaPan()
	{
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		bool wait = true;
		// Pans the camera to Lucia and waits for the callback; the arguments are passed as is.
		MoveCamera(lucia.transform.position, 1f, () => {wait = false;}, 5f, false);
			while (wait) 
				yield return null;

		yield return new WaitForSeconds(0.25f);



		wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData(){left = false, portraitID = "lucia", localizedTextID = "sceneScript_e1_l6_intro0_pirellone-00"}
		}, () =>
		{
			wait = false;
		}, false, false, 0f);
		while (wait)
			yield return null;
			
		yield return new WaitForSeconds(0.25f);


		EnableCameraCursorTarget(true);
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}

	//-----------------------------------------------------------------------
	private IEnumerator LuciaApproach()
	{
		// Waits until the two are within 2 units by foot position, then turns each to face the
		// other.
		while ((playerCharacter.CharacterInput.FootPosition - lucia.CharacterInput.FootPosition).magnitude > 2f)
			yield return null;
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(lucia.transform.position.y - playerObject.transform.position.y, lucia.transform.position.x - playerObject.transform.position.x), false);
		lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(playerObject.transform.position.y - lucia.transform.position.y, playerObject.transform.position.x - lucia.transform.position.x), false);
	}

	//-----------------------------------------------------------------------
	private IEnumerator LuciaConvo()
	{
		yield return new WaitForSeconds(0.75f);

		// Lucia speaks a localized line, looked up by dialogue category plus key; 3f is passed as
		// is.
		lucia.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l6_intro0_pirellone-06"),
		                              3f, true);
		
		lucia.CharacterInput.currentAxis = Vector2.right*0.5f;
		playerCharacter.CharacterInput.currentAxis = Vector2.right*0.5f;
		// Turns off Lucia's foot collision while both walk right at half speed.
		lucia.CharacterInput.EnableFootCollision(false);


		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(lucia.transform.position.y-playerObject.transform.position.y, lucia.transform.position.x-playerObject.transform.position.x), false);
		
		yield return new WaitForSeconds(0.5f);
		// Fades to black over 0.5 s. The 1.75 s wait then lets the fade finish before Start loads
		// the next level.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
		yield return new WaitForSeconds(1.75f);
	}


	
}
