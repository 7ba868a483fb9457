/*
 * Runs a scripted jail-canteen scene: Start waits for the base initialization and an intro guard
 * line, then starts background coroutines (two guard zones that push the player back, table
 * inmates who call out quotes, and an inmate who walks ahead with his tray) and awaits the counter
 * approach, the punch cutscene and the fade-out that loads the next level, in that order.
 * InitialSetup locks the gun, forces walking, locks ducking, collects named scene objects, untags
 * enemies and darkens the night factor, and OnMapLeave undoes the ducking lock and sets a lighter
 * night factor. TableTalks reads rejectingTables, which InitialSetup fills, so it relies on that
 * having run first. Several coroutines switch the player in and out of scripted mode.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;

public class SceneScript_e1_lc_1a_carcere : SceneScript
{
	/// <summary>
	/// Passed to LoadLevel at the very end of FadeOut.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	/// <summary>
	/// Swapped onto the player in CounterApproach once the player has been walked up to the
	/// counter.
	/// </summary>
	public AnimatorOverrideController char01_jail_trayController;
	/// <summary>
	/// Instantiated next to the player at the moment the punch lands.
	/// </summary>
	public GameObject fallingTrayProp;
	/// <summary>
	/// Filled in InitialSetup; TableTalks builds one trigger rect per entry, index-aligned with
	/// this array.
	/// </summary>
	GameObject[] rejectingTables;
	
	// Use this for initialization
	IEnumerator Start () 
	{
		// Initialize must finish before any scene coroutine reads mapEngine, playerCharacter or
		// the scripted lookups.
		yield return base.Initialize(Globals.SceneType.FootScene);
		// Awaited, so the guard zones and table quotes only start once the intro line is
		// dismissed.
		yield return StartCoroutine(IntroConvo());
		// The first zone is 2.5 wide and 0.5 tall and starts at the background's left edge,
		// covering y 1.0 to 1.5. These loops and TableTalks run while the object is active, so
		// they keep going during the steps awaited below.
		StartCoroutine(GuardBlock(new Rect(){size=new Vector2(2.5f,0.5f),position=new Vector2(mapEngine.backgroundBounds.bounds.min.x,1.0f)}));
		// Second guard zone, from x 0.5 to 2.25 at the same height.
		StartCoroutine(GuardBlock(new Rect(){size=new Vector2(1.75f,0.5f),position=new Vector2(0.5f,1.0f)}));
		StartCoroutine(TableTalks());
		StartCoroutine(TrayGuyAdvance());

		// Each later step starts only after the previous one ends; InmatePunch is run as a nested
		// iterator.
		yield return StartCoroutine(CounterApproach());

		yield return InmatePunch();
		yield return FadeOut();
	}

	protected override void OnMapLeave()
	{
		base.OnMapLeave();
		// 0.700 on leave, against the 0.550 set in InitialSetup.
		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor",0.700f);
		// Passing zero replaces the float.MaxValue ducking lock from InitialSetup.
		playerCharacter.CharacterInput.LockDuckingAction(0.0f);
	}
	
	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;
		playerCharacter.CharacterInput.LockDuckingAction(float.MaxValue);

		// Later code looks these names up in scriptedCharacters and scriptedObjects.
		FindObjectsByName(new string[4]{"inmateTray01","inmateTray02","inmatePunch","counter"});
		rejectingTables = FindObjectsByName("rejectingTable","rejectingTable");

		// Each enemy-tagged object is retagged untagged, and any Rigidbody2D on it gets mass
		// float.MaxValue, so collisions with the player barely move it.
		GameObject[] enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
		foreach (GameObject enemy in enemies)
		{
			enemy.tag = Globals.TagDictionary.UNTAGGED;
			if (enemy.GetComponent<Rigidbody2D>()!=null)
			{
				enemy.GetComponent<Rigidbody2D>().mass = float.MaxValue;
			}
		}
		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor",0.550f);

		yield return null;
	}

	IEnumerator IntroConvo()
	{
		// Player input stays scripted until the conversation callback clears the flag.
		playerCharacter.CharacterInput.SwitchToScriptedMode();

		bool waitConvo = true;

		// The callback clears waitConvo; the loop below polls it once per frame.
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[1]{new MotionComicRPGConvo.RPGCOnvoData(){left=false,portraitID="policeman02",localizedTextID="sceneScript_e1_lc_1a_carcere-00"}},()=>{waitConvo = false;},false,false,0.0f);
		while (waitConvo)
		{
			yield return null;
		}
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}
	
	IEnumerator GuardBlock(Rect activationArea)
	{
		while (gameObject.activeSelf)
		{
			// Checked every frame; once the player's foot enters the rect, the guard line plays
			// and the player is walked back down.
			if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
			{
				playerCharacter.CharacterInput.SwitchToScriptedMode();

				bool wait = true;
				motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[1]{new MotionComicRPGConvo.RPGCOnvoData(){left=false,portraitID="policeman02",localizedTextID="sceneScript_e1_lc_1a_carcere-11"}},()=>{wait = false;},false,false,0.0f);
				while (wait)
				{
					yield return null;
				}

				float elapsed = 0.0f;
				// Pushes the player down at half speed until the foot is 0.5 below the rect's
				// bottom or one second has passed. For the zones built in Start (bottom at y 1.0),
				// that means the foot reaches y 0.5, outside the rect, so the next frame's check
				// does not fire again.
				while (playerCharacter.CharacterInput.FootPosition.y > activationArea.min.y-0.5f && elapsed<1.0f)
				{
					elapsed+=Time.deltaTime;
					playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f;
					yield return null;
				}
				// Zeroed so the player does not keep drifting once control is restored.
				playerCharacter.CharacterInput.currentAxis = Vector2.zero;

				playerCharacter.CharacterInput.RestoreFromScriptedMode();
			}
			yield return null;
		}
		yield break;
	}

	IEnumerator TableTalks()
	{
		// A table whose controller name matches none of the four suffixes keeps a zero-size rect,
		// which Contains never matches.
		Rect[] activationAreas = new Rect[rejectingTables.Length];

		for (int i=0;i<activationAreas.Length;i++)
		{
			// The controller's name suffix picks the area layout; offsets are multiplied by the
			// sign of localScale.x so mirrored tables put the area on the other side. Example: an
			// "01" table at x 3 with scale -1 gets a center at x 2.25, 0.5 below the table.
			if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("01"))
			{
				activationAreas[i] = new Rect(){size=new Vector2(0.75f,0.75f),center=new Vector2(rejectingTables[i].transform.position.x+0.75f*Mathf.Sign(rejectingTables[i].transform.localScale.x),rejectingTables[i].transform.position.y-0.5f)};
			}
			else if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("02"))
			{
				activationAreas[i] = new Rect(){size=new Vector2(0.75f,0.75f),center=new Vector2(rejectingTables[i].transform.position.x+0.70f*Mathf.Sign(rejectingTables[i].transform.localScale.x),rejectingTables[i].transform.position.y-0.4f)};
			}
			else if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("03"))
			{
				activationAreas[i] = new Rect(){size=new Vector2(0.75f,0.75f),center=new Vector2(rejectingTables[i].transform.position.x-0.70f*Mathf.Sign(rejectingTables[i].transform.localScale.x),rejectingTables[i].transform.position.y)};
			}
			else if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("04"))
			{
				activationAreas[i] = new Rect(){size=new Vector2(0.75f,0.75f),center=new Vector2(rejectingTables[i].transform.position.x-0.75f*Mathf.Sign(rejectingTables[i].transform.localScale.x),rejectingTables[i].transform.position.y-0.5f)};
			}
		}

		while (gameObject.activeSelf)
		{
			for (int i=0;i<activationAreas.Length;i++)
			{
				// A table speaks only when the quote pool holds no quote owned by it, so quotes
				// from one table never stack.
				if (activationAreas[i].Contains(playerCharacter.CharacterInput.FootPosition) && GameUI.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(rejectingTables[i])==null)
				{
					Vector2 quoteOffset = Vector2.zero;
					if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("01"))
					{
						// Even odds between a bubble on one side or the other, also mirrored by
						// scale sign.
						if (UnityEngine.Random.Range(0,100)<50)
						{
							quoteOffset = new Vector2(-0.4f * Mathf.Sign(rejectingTables[i].transform.localScale.x),0.85f);
						}
						else
						{
							quoteOffset = new Vector2(0.4f * Mathf.Sign(rejectingTables[i].transform.localScale.x),1.1f);
						}
					}
					else if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("02"))
					{
						if (UnityEngine.Random.Range(0,100)<50)
						{
							quoteOffset = new Vector2(-0.425f * Mathf.Sign(rejectingTables[i].transform.localScale.x),0.65f);
						}
						else
						{
							quoteOffset = new Vector2(0.5f * Mathf.Sign(rejectingTables[i].transform.localScale.x),1.15f);
						}
					}
					else if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("03"))
					{
						quoteOffset = new Vector2(0.55f * Mathf.Sign(rejectingTables[i].transform.localScale.x),1.3f);
					}
					else if (rejectingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("04"))
					{
						if (UnityEngine.Random.Range(0,100)<50)
						{
							quoteOffset = new Vector2(-0.4f * Mathf.Sign(rejectingTables[i].transform.localScale.x),0.85f);
						}
						else
						{
							quoteOffset = new Vector2(0.5f * Mathf.Sign(rejectingTables[i].transform.localScale.x),0.75f);
						}
					}

					// The integer Random.Range excludes its maximum, so the ID ends in a digit
					// from 2 to 6.
					string quoteID = "sceneScript_e1_lc_1a_carcere-0"+UnityEngine.Random.Range(2,7);
					// Shown for three seconds; the second offset sits 0.25 below the first.
					GameUI.instance.root_Conversations.ShowCharacterQuote(rejectingTables[i],quoteOffset,quoteOffset+Vector2.down*0.25f,ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES+quoteID),3.0f,null);

					// This half-second wait also pauses checks for the remaining tables.
					yield return new WaitForSeconds(0.5f);
				}
			}

			yield return null;
		}
	}

	IEnumerator TrayGuyAdvance()
	{
		// The whole tray sequence is skipped if this character is absent.
		if (scriptedCharacters.ContainsKey("inmateTray01"))
		{
			scriptedCharacters["inmateTray01"].CharacterInput.SwitchToScriptedMode();
			scriptedCharacters["inmateTray01"].GetComponent<Rigidbody2D>().mass = 1000.0f;
			// Waits until the player is no more than 1.5 below the inmate.
			while (playerCharacter.transform.position.y<scriptedCharacters["inmateTray01"].transform.position.y-1.5f)
				yield return null;

			scriptedCharacters["inmateTray01"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES+"sceneScript_e1_lc_1a_carcere-07"),3.0f,true);
			yield return new WaitForSeconds(1.0f);

			float startX = scriptedCharacters["inmateTray01"].transform.position.x;
			// First walk: 0.85 to the right of where he stood, at half axis.
			while (scriptedCharacters["inmateTray01"].transform.position.x<startX+0.85f)
			{
				scriptedCharacters["inmateTray01"].CharacterInput.currentAxis = Vector2.right * 0.5f;
				yield return null;
			}
			scriptedCharacters["inmateTray01"].CharacterInput.currentAxis = Vector2.zero;
			scriptedCharacters["inmateTray01"].CharacterInput.SetLookingDirection(Mathf.PI/2.0f,false);

			yield return new WaitForSeconds(2.0f);

			scriptedCharacters["inmateTray01"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES+"sceneScript_e1_lc_1a_carcere-08"),3.0f,true);
			yield return new WaitForSeconds(3.0f);

			// Waits until the player is at least 1.0 to the inmate's right.
			while (playerCharacter.transform.position.x < scriptedCharacters["inmateTray01"].transform.position.x + 1.0f)
				yield return null;

			// Second walk continues to 2.0 past the start, 1.15 beyond the first stop.
			while (scriptedCharacters["inmateTray01"].transform.position.x<startX+2.0f)
			{
				scriptedCharacters["inmateTray01"].CharacterInput.currentAxis = Vector2.right * 0.5f;
				yield return null;
			}
			scriptedCharacters["inmateTray01"].CharacterInput.currentAxis = Vector2.zero;
			scriptedCharacters["inmateTray01"].CharacterInput.SetLookingDirection(Mathf.PI/2.0f,false);

			yield return new WaitForSeconds(1.0f);

			scriptedCharacters["inmateTray01"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES+"sceneScript_e1_lc_1a_carcere-09"),3.0f,true);
		}
	}

	IEnumerator CounterApproach()
	{
		// Trigger 2.0 wide and 1.1 tall, with its left edge 0.1 inside the counter foot area's
		// left edge and its bottom 1.0 below that area's center.
		Rect activationArea = new Rect(){size=new Vector2(2.0f,1.1f),position=new Vector2(scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min.x+0.1f,scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.center.y-1.0f)};

		while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
		{
			yield return null;
		}

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		yield return new WaitForSeconds(0.75f);
		// Foot collision is off while GoTo moves the player into the counter's foot area.
		playerCharacter.CharacterInput.EnableFootCollision(false);


		bool wait = true;
		// The target is 0.5 right of the foot area's min corner and below it by 85% of the foot
		// radius; the loop ends when GoTo reports done or the foot reaches the area's min y,
		// whichever comes first.
		GoTo(playerCharacter,(Vector2)scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min+new Vector2(0.5f,-playerCharacter.CharacterInput.FootRadius*0.85f),true,4.0f,()=>{wait=false;});
		while (wait && playerCharacter.CharacterInput.FootPosition.y<scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min.y)
		{
			yield return null;
		}
		// Collision and a still axis are restored before the tray controller is applied.
		playerCharacter.CharacterInput.EnableFootCollision(true);
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI/2.0f,false);
		yield return new WaitForSeconds(1.00f);

		playerCharacter.ChangeAnimatorController(char01_jail_trayController);
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}

	
	IEnumerator InmatePunch()
	{
		// Trigger 0.5 by 0.25, centered 0.25 left of the punching inmate's foot.
		Rect activationArea = new Rect(){size=new Vector2(0.5f,0.25f),center=new Vector2(scriptedCharacters["inmatePunch"].CharacterInput.FootPosition.x-0.25f,scriptedCharacters["inmatePunch"].CharacterInput.FootPosition.y)};
		// If the player is more than 1.0 away vertically, they are placed at the counter's left
		// edge with the foot at the trigger's height: transform y = center y plus the
		// transform-to-foot gap. Example: center y 2.0 and a foot 0.3 below the transform give
		// transform y 2.3.
		if (Mathf.Abs(playerCharacter.CharacterInput.FootPosition.y - activationArea.center.y)>1.0f)
		{
			playerCharacter.transform.position = new Vector3(scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min.x,activationArea.center.y+(playerCharacter.transform.position.y-playerCharacter.CharacterInput.FootPosition.y),playerCharacter.transform.position.z);
		}

		while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
		{
			yield return null;
		}

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(0.0f,false);
		scriptedCharacters["inmatePunch"].CharacterInput.SetLookingDirection(Mathf.PI,false);
		// Clears any table quotes still on screen before the cutscene.
		GameUI.instance.root_Conversations.ClearAllBalloons();
		
		bool waitCamera = true;
		Vector2 cameraStartingPosition = mapEngine.MapCamera.transform.position;
		Vector2 cameraTarget = scriptedCharacters["inmatePunch"].transform.position;
		float cameraDistance = (cameraTarget-cameraStartingPosition).magnitude;

		EnableCameraCursorTarget(false,false);
		float originalLerpSpeed = mapEngine.LerpSpeed;
		mapEngine.LerpSpeed = originalLerpSpeed * 0.60f;
		// ChangeCameraZoom(X2) is called once here only to read the target orthographic size; the
		// loop then eases from the old size to it.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		float progress = 0.0f;
		while (waitCamera)
		{
			mapEngine.SetTarget(scriptedCharacters["inmatePunch"].transform.position);
			// At 2.5 per second the zoom completes in about 0.4 s, while the camera is retargeted
			// on the inmate every frame.
			progress+= Time.deltaTime*2.5f;
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from,cameraSize_to,progress));
			if (progress>=1.0f)
				waitCamera = false;
			yield return null;
		}

		// Snaps to the exact X2 mode after the interpolation.
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

		//conversation
		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[3]
		{
			new MotionComicRPGConvo.RPGCOnvoData(){left=false,portraitID="inmate03",localizedTextID="sceneScript_e1_lc_1a_carcere-01"},
			new MotionComicRPGConvo.RPGCOnvoData(){left=true,portraitID="piero_jail",localizedTextID="sceneScript_e1_lc_1a_carcere-10"},
			new MotionComicRPGConvo.RPGCOnvoData(){left=false,portraitID="inmate03",localizedTextID="sceneScript_e1_lc_1a_carcere-13"}

		},()=>{wait = false;}
		,false,false,0.0f
		
		);
		while (wait)
		{
			yield return null;
		}

		scriptedCharacters["inmatePunch"].CharacterInput.SetLookingDirection(Mathf.PI,false);
		((Behaviour)scriptedCharacters["inmatePunch"].CharacterInput).enabled = false;

		// Switches the inmate from layer 1 to layer 2 and plays the Shooting state there at normal
		// speed.
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.SetLayerWeight(1,0.0f);
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.SetLayerWeight(2,1.0f);
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.ShootingSpeedMultiplier,1.0f);
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Shooting,2);

		// One frame passes so the Play call is reflected in the state info read below.
		yield return null;
		// 60% through the clip is taken as the moment of impact.
		while (scriptedCharacters["inmatePunch"].CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).normalizedTime<0.6f)
		{
			yield return null;
		}

		mapEngine.ShakeCamera(5,3.0f);
		playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.Dead,true);

		// The tray spawns 0.5 right and 0.05 below the player, parented under objectsRoot.
		GameObject tray = Instantiate(fallingTrayProp,playerObject.transform.position+(new Vector3(0.5f,-0.05f,0.0f)),Quaternion.identity,mapEngine.objectsRoot.transform);
		tray.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot,true);
		tray.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
		scriptedCharacters["inmateTray02"].CharacterInput.SetLookingDirection(Mathf.PI,false);

		float elapsed = 0.0f;
		bool soundsPlayed_tray = false;
		bool soundsPlayed_glass = false;
		// Runs until the clip ends or leaves Shooting; the tray sound fires 0.575 s and the glass
		// sound 0.59 s after impact.
		while(scriptedCharacters["inmatePunch"].CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash==Globals.AnimatorHashes.CharacterAnimator.States.Shooting
		&& scriptedCharacters["inmatePunch"].CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).normalizedTime<1.0f)
		{
			elapsed += Time.deltaTime;
			if (!soundsPlayed_tray && elapsed>=0.575f)
			{
				soundsPlayed_tray = true;
				AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT,playerObject.transform.position,"Material",1.0f);
			}
			if (!soundsPlayed_glass && elapsed>=0.59f)
			{
				soundsPlayed_glass = true;
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK,playerObject.transform.position);
			}
			yield return null;
		}
		
		// If the clip ended before either timing, the missing sound plays now, so each plays
		// exactly once.
		if (!soundsPlayed_tray)
		{
			AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT,playerObject.transform.position,"Material",1.0f);
		}
		if (!soundsPlayed_glass)
		{
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK,playerObject.transform.position);
		}
		// Returns the inmate to layer 1 in Idle.
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.SetLayerWeight(1,1.0f);
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.SetLayerWeight(2,0.0f);
		scriptedCharacters["inmatePunch"].CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Idle,1);
		
		yield break;
	}

	IEnumerator FadeOut()
	{
		yield return new WaitForSeconds(2.00f);

		// The chief spawns untagged and walks right at half axis.
		GameCharacter chief = SpawnSingleCharacter("policeChiefSpawner","policeChief",Globals.TagDictionary.UNTAGGED);
		chief.CharacterInput.SwitchToScriptedMode();
		chief.CharacterInput.currentAxis = Vector2.right*0.5f;
		playerCharacter.CharacterInput.SwitchToScriptedMode();

		yield return new WaitForSeconds(0.5f);
		MusicPlayer.instance.ChangeMusicPart(-1,false);
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor,Color.black,0.275f);
		float elapsed = 0.0f;
		// For four seconds the chief stops once his x is within 0.5 left of the player's.
		while (elapsed<4.0f)
		{
			if (chief.transform.position.x>=playerCharacter.transform.position.x-0.5f)
			{
				chief.CharacterInput.currentAxis = Vector2.zero;
			}
			elapsed += Time.deltaTime;
			yield return null;
		}

		bool waitConvo = true;

		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[1]{new MotionComicRPGConvo.RPGCOnvoData(){left=false,portraitID="policeman01",localizedTextID="sceneScript_e1_lc_1a_carcere-12"}},()=>{waitConvo = false;},false,false,0.0f);
		while (waitConvo)
		{
			yield return null;
		}

		// Loads nextLevelDescriptor once the chief's line is dismissed.
		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor,false,true);

		yield break;
	}
}
