/*
 * Plays a scripted jail visit on foot. Start waits for the base setup, starts the guard's timed
 * quote without waiting for it, then runs the approach, the conversation, the fade and the level
 * change strictly one after another. InitialSetup blocks combat and both warp zones and spawns the
 * sitting prop. VisitApproach later animates and may mirror that prop, so setup must finish first.
 */
using UnityEngine;
using System.Collections;
using SessionManagement;

public class SceneScript_e1_lc_2b_carcere : SceneScript {
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public MapObjectBehaviour char01_jail_sitsdownProp;

	private MapObjectBehaviour sitsProp;

	/// <summary>
	/// Shared by the prop spawn and both activation areas; the cast drops z, giving (-0.5, -0.5).
	/// </summary>
	private Vector2 PROP_POSITION = (Vector2) new Vector3(-0.5f, -0.5f);

	IEnumerator Start()
	{
		yield return Initialize (Globals.SceneType.FootScene);
		// Not yielded, so the quote appears about 1.5 s after setup while the player is already
		// free to walk.
		StartCoroutine (DoorGuardTalk ());
		yield return VisitApproach ();
		yield return VisitTalk ();
		yield return FadeOut ();
		yield return OutroComic ();
	}

	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock ();
		playerCharacter.CharacterInput.ForceWalk = true;

		FindObjectsByName ("doorGuard");

		var enemisGameObjects = GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY);
		foreach (var g in enemisGameObjects) 
		{
			// Retagging means later lookups by the enemy tag no longer find these objects, and the
			// maximal mass keeps the player from pushing them.
			g.tag = Globals.TagDictionary.UNTAGGED;
			if (g.GetComponent<Rigidbody2D> () != null) {
				g.GetComponent<Rigidbody2D> ().mass = float.MaxValue;
			}
		}

		FindWarpZone ("entryPoint").gameObject.SetActive (false);
		FindWarpZone ("exitPoint").gameObject.SetActive (false);

		// The instance is kept because VisitApproach animates it and may flip its scale.
		sitsProp = (MapObjectBehaviour)Instantiate (char01_jail_sitsdownProp, (Vector3)PROP_POSITION, Quaternion.identity, mapEngine.objectsRoot.transform);

		yield return null;
	}

	IEnumerator DoorGuardTalk()
	{
		yield return new WaitForSeconds (1.5f);
		GameUI.instance.root_Conversations.ShowCharacterQuote (scriptedObjects["doorGuard"], Vector2.up * 0.75f, Vector2.zero, I2.Loc.ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_2b_carcere-05"), 3f, null);
	}

	IEnumerator VisitApproach()
	{
		//if the player enters the center of the cell, the prop turns on, if the player approaches from the left/right correct the position of the prop-looking direction
		Rect activationArea_R = new Rect { 
			size = new Vector2(0.55f, 0.75f),
			center = PROP_POSITION + new Vector2(0.5f, -0.2f)
		};
		Rect activationArea_L = new Rect {
			size = new Vector2(0.55f, 0.75f),
			center = PROP_POSITION + new Vector2(-0.5f, -0.2f)
		};

		// Worked example: the right area is centred at (0, -0.7), spanning x -0.275..0.275 and y
		// -1.075..-0.325. The left area is centred at (-1, -0.7), spanning x -1.275..-0.725. The
		// loop polls once per frame until the foot position enters either one.
		while (!activationArea_R.Contains (playerCharacter.CharacterInput.FootPosition) &&
		       !activationArea_L.Contains (playerCharacter.CharacterInput.FootPosition)) {
			yield return null;
		}

		Vector2 target;
		if (activationArea_R.Contains (playerCharacter.CharacterInput.FootPosition)) {
			// For the right area the target is (-0.245, -0.755), near its inner edge. The left
			// case mirrors this to (-0.755, -0.755).
			target = new Vector2 (activationArea_R.min.x + 0.03f, activationArea_R.center.y - 0.055f);
		} else {
			target = new Vector2 (activationArea_L.max.x - 0.03f, activationArea_L.center.y - 0.055f);
			// Mirrors the prop horizontally so it matches an approach from the left.
			sitsProp.transform.localScale = new Vector3 (-1, 1, 1);
		}

		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		playerCharacter.CharacterInput.EnableFootCollision (false);

		bool wait = true;
		// The callback is the only thing that clears wait, so the coroutine stays in the loop
		// below until GoTo reports completion.
		GoTo (playerCharacter, target, true, 2, () => {
			wait = false;
		});

		while (wait) {
			yield return null;
		}

		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);

		sitsProp.GetComponent<Animator> ().enabled = true;
		sitsProp.GetComponent<Animator> ().SetBool (Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
		sitsProp.GetComponent<Animator> ().SetTrigger (Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

		//we wait until we enter oneshot1 and then until we get to the provided time (here we use 0.1)
		while (
				sitsProp.GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.OneShot1 ||
				sitsProp.GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).normalizedTime < 0.1f)
		{
			yield return null;
		}

		// After the one-shot clip is 10% through, the player object is hidden and the prop
		// animation shows the character from then on.
		EnableCameraCursorTarget (false, false);
		playerCharacter.gameObject.SetActive (false);

		//now we wait until we get back to the permanent sprite
		while (sitsProp.GetComponent<Animator> ().GetCurrentAnimatorStateInfo (0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite) {
			yield return null;
		}

		// Also removes the guard's quote if it is still on screen.
		GameUI.instance.root_Conversations.ClearAllBalloons ();
	}

	IEnumerator VisitTalk()
	{
		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		bool waitConvo = true;

		motionComic.rpgConvoRoot.Show (
			new MotionComicRPGConvo.RPGCOnvoData[] 
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{ 
					left = false, portraitID = "lawyer", localizedTextID = "sceneScript_e1_lc_2b_carcere-00" 
				},
				new MotionComicRPGConvo.RPGCOnvoData
				{ 
					left = true, portraitID = "piero_jail", localizedTextID = "sceneScript_e1_lc_2b_carcere-01" 
				},
				new MotionComicRPGConvo.RPGCOnvoData
				{ 
					left = false, portraitID = "lawyer", localizedTextID = "sceneScript_e1_lc_2b_carcere-02" 
				},
				new MotionComicRPGConvo.RPGCOnvoData
				{ 
					left = true, portraitID = "piero_jail", localizedTextID = "sceneScript_e1_lc_2b_carcere-03"  
				},
				new MotionComicRPGConvo.RPGCOnvoData
				{ 
					left = false, portraitID = "lawyer", localizedTextID = "sceneScript_e1_lc_2b_carcere-04"   
				},
			},	
			() => {
				waitConvo = false;
			},
			false, false, 0f
		);

		// The convo's completion callback is the only exit from this loop. Scripted mode is lifted
		// only after it fires.
		while (waitConvo) {
			yield return null;
		}

		playerCharacter.CharacterInput.RestoreFromScriptedMode ();
	}

	IEnumerator FadeOut()
	{
		// Input is taken again for the fade and is not restored before the level changes.
		playerCharacter.CharacterInput.SwitchToScriptedMode ();
		GameUI.instance.root_Overlay.ShowOverlay (UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
		yield return new WaitForSeconds (4f);

		if (GameFlow.CurrentSession != null) {
			// Completion is recorded only when a session exists; without one the scene still moves
			// on.
			GameFlow.CurrentSession.SetStoryLevelCompletion (3, true);
		}
	}

	IEnumerator OutroComic()
	{
		yield return null;

		// With no level set in the descriptor, the game returns to the level-select menu instead
		// of loading a level.
		if (nextLevelDescriptor.levelToLoad == null) {
			GameFlow.ReturnToMenu ("levelSelect");
		} else {
			GameFlow.LoadLevel (nextLevelDescriptor, true, true);
		}
	}
}
