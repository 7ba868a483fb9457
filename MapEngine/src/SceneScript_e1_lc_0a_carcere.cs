/*
 * Stages a jail-cell opening on foot: a randomly chosen intro prop plays the player's character
 * while a guard's line is shown, then control returns and scripted guard behaviour runs. Start
 * waits for base initialisation, starts SetIntroProp without waiting, and runs IntroConvo to the
 * end. It then sets enableIntroPropInput, which releases the input wait inside SetIntroProp. After
 * that, ZoomOut, WalkBlock and PolicemanTalk run side by side, each polling positions every frame.
 * They share the character and object lookups by the names passed to FindObjectsByName.
 */
using System;
using System.Collections;
using I2.Loc;
using Rewired;
using UnityEngine;

public class SceneScript_e1_lc_0a_carcere : SceneScript
{
	private IEnumerator Start()
	{
		yield return base.Initialize(Globals.SceneType.FootScene);
		// Not awaited, so the prop is spawned and animating while the camera pans and the guard
		// speaks.
		base.StartCoroutine(this.SetIntroProp());
		yield return base.StartCoroutine(this.IntroConvo());
		// Set only after the conversation, so input during the dialogue cannot start the prop's
		// one-shot animation early.
		this.enableIntroPropInput = true;
		base.StartCoroutine(this.ZoomOut());
		base.StartCoroutine(this.WalkBlock());
		base.StartCoroutine(this.PolicemanTalk());
		yield break;
	}

	protected override IEnumerator InitialSetup()
	{
		// Locks the gun, forces walking and neutralises every object tagged as an enemy so nothing
		// in the scene fights.
		this.ForcePlayerGunLock();
		this.playerCharacter.CharacterInput.ForceWalk = true;
		base.FindObjectsByName(new string[]
		{
			"cellDoor3",
			"policeman1",
			"policeman2",
			"inmate1",
			"cellBed1"
		});
		foreach (GameObject gameObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
		{
			// Untagging removes these objects from anything that later looks them up by the enemy
			// tag.
			gameObject.tag = Globals.TagDictionary.UNTAGGED;
			if (gameObject.GetComponent<CharacterInput>() != null)
			{
				if (gameObject.GetComponent<CharacterInput>().AIBrain != null)
				{
					gameObject.GetComponent<CharacterInput>().AIBrain.Alive = false;
				}
				if (gameObject.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.AI)
				{
					gameObject.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.Idle;
				}
			}
			if (gameObject.GetComponent<Rigidbody2D>() != null)
			{
				// With maximum mass, the walking player cannot push them out of place.
				gameObject.GetComponent<Rigidbody2D>().mass = float.MaxValue;
			}
		}
		// Keeps the inmate still so PolicemanTalk can anchor quotes and the guard's walk on its
		// position.
		this.scriptedCharacters["inmate1"].CharacterInput.SwitchToScriptedMode();
		if (SessionManagement.GameFlow.CurrentSession != null)
		{
			// Skipped when there is no current session.
			SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart(3, true);
		}
		yield return null;
		yield break;
	}

	private IEnumerator SetIntroProp()
	{
		this.playerCharacter.CharacterInput.SwitchToScriptedMode();
		// Parks the player 4 units above the top of the background bounds while the prop stands in
		// for the character.
		this.playerCharacter.transform.position = new Vector3(0f, this.mapEngine.backgroundBounds.bounds.max.y + 4f, 0f);
		base.EnableCameraCursorTarget(false, false);
		this.mapEngine.SetTarget(new Vector2(0f, 3f));
		// Random.Range with ints excludes the upper bound, so any element can be picked; the array
		// needs at least one entry.
		int introPropIndex = UnityEngine.Random.Range(0, this.jailIntroProps.Length);
		this.introProp = UnityEngine.Object.Instantiate<MapObjectBehaviour>(this.jailIntroProps[introPropIndex], this.mapEngine.objectsRoot.transform);
		string a;
		// Unity appends "(Clone)" to instantiated names, so it is stripped to compare against
		// prefab names. A prop matching none of the three names skips straight to the 0.25 s wait.
		if ((a = this.introProp.name.Replace("(Clone)", string.Empty)) != null)
		{
			if (!(a == "char01_jail_getup"))
			{
				if (a == "char01_jail_smoke01" || a == "char01_jail_smoke02")
				{
					Vector3 entryOffset = Vector3.zero;
					// Range(0,100) <= 50 is true for 51 of 100 values. smoke02 always takes the
					// last branch, and smoke01 takes one of the first two.
					if (this.introProp.name.Replace("(Clone)", string.Empty) != "char01_jail_smoke02" && UnityEngine.Random.Range(0, 100) <= 50)
					{
						this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f, 0f);
						entryOffset = new Vector3(0.5f, -0.45f, 0f);
					}
					else if (this.introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
					{
						// Same prop position as the branch above; only the player's offset differs
						// (0.48 instead of 0.5 on x).
						this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f, 0f);
						entryOffset = new Vector3(0.48f, -0.45f, 0f);
					}
					else
					{
						// For smoke02 the player ends at the bed plus (-0.335+0.795, 0.6-0.365),
						// i.e. (0.46, 0.235).
						this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(-0.335f, 0.6f, 0f);
						entryOffset = new Vector3(0.795f, -0.365f, 0f);
					}
					// The int overload returns 1 or 2, choosing one of two idle loops.
					this.introProp.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, UnityEngine.Random.Range(1, 3));
					if (this.introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
					{
						// The axis is read directly from the Rewired player, so input is seen even
						// though the character is in scripted mode. smoke01 waits for a downward
						// push (Y at or below -0.5).
						while (!this.enableIntroPropInput || this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f)
						{
							yield return null;
						}
					}
					else
					{
						// The other smoke prop continues on a rightward push (X at or above 0.5)
						// or a downward push.
						while (!this.enableIntroPropInput || (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f && this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f))
						{
							yield return null;
						}
					}
					if (this.introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
					{
						// 4.712389 is 3π/2 radians.
						this.playerCharacter.CharacterInput.SetLookingDirection(4.712389f, false);
					}
					else
					{
						this.playerCharacter.CharacterInput.SetLookingDirection(0f, false);
					}
					this.introProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
					this.introProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
					// The PermanentSprite state marks the end of the one-shot. The player is moved
					// in and the prop hidden only after it, so the swap happens on the last frame.
					while (this.introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
					{
						yield return null;
					}
					this.playerCharacter.transform.position = this.introProp.transform.position + entryOffset;
					this.introProp.gameObject.SetActive(false);
				}
			}
			else
			{
				// For the get-up prop, the player ends at the bed plus (0.875-0.45, 0.65-0.45),
				// i.e. (0.425, 0.2).
				this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(0.875f, 0.65f, 0f);
				this.introProp.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
				while (!this.enableIntroPropInput || (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f && this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f))
				{
					yield return null;
				}
				this.playerCharacter.CharacterInput.SetLookingDirection(0f, false);
				this.introProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
				this.introProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
				while (this.introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
				{
					yield return null;
				}
				this.playerCharacter.transform.position = this.introProp.transform.position + new Vector3(-0.45f, -0.45f, 0f);
				this.introProp.gameObject.SetActive(false);
			}
		}
		yield return new WaitForSeconds(0.25f);
		// This restore also undoes the scripted mode set by IntroConvo, because SetIntroProp
		// cannot get here until IntroConvo has finished.
		this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
		base.EnableCameraCursorTarget(true, true);
		MusicPlayer.instance.ChangeMusicPart(2, true);
		yield break;
	}

	private IEnumerator IntroConvo()
	{
		yield return new WaitForSeconds(1f);
		this.playerCharacter.CharacterInput.SwitchToScriptedMode();
		bool wait = true;
		// Each step sets the captured wait flag false in its completion callback, and the loop
		// below polls it once per frame.
		base.MoveCamera(this.scriptedCharacters["policeman2"].transform.position, 1f, delegate
		{
			wait = false;
		}, 3f, false);
		while (wait)
		{
			yield return null;
		}
		wait = true;
		this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID = "policeman01",
				localizedTextID = "sceneScript_e1_lc_0a_carcere-00"
			}
		}, delegate()
		{
			wait = false;
		}, false, false, default(float));
		while (wait)
		{
			yield return null;
		}
		wait = true;
		// Pans back to (0,3), the same point SetIntroProp gave the map engine as its target.
		base.MoveCamera(new Vector2(0f, 3f), 1f, delegate
		{
			wait = false;
		}, 3f, false);
		while (wait)
		{
			yield return null;
		}
		GameUI.instance.root_Overlay.ShowCornerText(ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + "menu_levelSelect_levelDesc_3"), 3f);
		yield break;
	}

	private IEnumerator ZoomOut()
	{
		// Waits until the player's feet drop below the bottom of the cell door's foot area, i.e.
		// they leave the cell.
		while (this.playerCharacter.CharacterInput.FootPosition.y > this.scriptedObjects["cellDoor3"].GetComponent<MapObjectBehaviour>().footArea.bounds.min.y)
		{
			yield return null;
		}
		float cameraSize_from = this.mapEngine.MapCamera.orthographicSize;
		// Applying Native only to read the target size; the loop immediately resets the zoom,
		// starting from the old size.
		this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		float cameraSize_to = this.mapEngine.MapCamera.orthographicSize;
		float progress = 0f;
		bool waitCamera = true;
		while (waitCamera)
		{
			// At a rate of 1.25 per second, progress reaches 1 after about 0.8 s.
			progress += Time.deltaTime * 1.25f;
			this.mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
			if (progress >= 1f)
			{
				waitCamera = false;
			}
			yield return null;
		}
		// Reapplies Native so the final size is exact, whatever the progress overshoot on the last
		// frame.
		this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		yield break;
	}

	private IEnumerator WalkBlock()
	{
		int rep = 0;
		// Runs for as long as the scene object is active, so it can trigger any number of times.
		while (base.gameObject.activeSelf)
		{
			// Only triggers while the player's mode is Idle, so it never fires while another
			// script holds the player in scripted mode.
			if (this.playerObject.transform.position.x < this.scriptedObjects["policeman1"].transform.position.x && this.playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.Idle)
			{
				this.playerCharacter.CharacterInput.SwitchToScriptedMode();
				bool waitConvo = true;
				if (rep == 0)
				{
					this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
					{
						new MotionComicRPGConvo.RPGCOnvoData
						{
							left = false,
							portraitID = "policeman02",
							localizedTextID = "sceneScript_e1_lc_0a_carcere-01"
						}
					}, delegate()
					{
						waitConvo = false;
					}, false, false, default(float));
				}
				else
				{
					this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
					{
						new MotionComicRPGConvo.RPGCOnvoData
						{
							left = false,
							portraitID = "policeman02",
							localizedTextID = "sceneScript_e1_lc_0a_carcere-02"
						}
					}, delegate()
					{
						waitConvo = false;
					}, false, false, default(float));
				}
				rep++;
				while (waitConvo)
				{
					yield return null;
				}
				float elapsed = 0f;
				// Pushes the player right at half input until they are 0.5 past the guard or 1 s
				// has passed, whichever comes first.
				while (this.playerObject.transform.position.x < this.scriptedObjects["policeman1"].transform.position.x + 0.5f && elapsed < 1f)
				{
					this.playerCharacter.CharacterInput.currentAxis = Vector2.right * 0.5f;
					if (this.playerCharacter.CharacterInput.FootPosition.y > this.scriptedObjects["policeman1"].transform.position.y)
					{
						this.playerCharacter.CharacterInput.currentAxis.y = -0.3f;
						// (0.5,-0.3) normalised and scaled to 0.5 is about (0.43,-0.26), so adding
						// the downward part keeps the speed unchanged.
						this.playerCharacter.CharacterInput.currentAxis = this.playerCharacter.CharacterInput.currentAxis.normalized * 0.5f;
					}
					elapsed += Time.deltaTime;
					yield return null;
				}
				this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
			}
			yield return null;
		}
		yield break;
	}

	private IEnumerator PolicemanTalk()
	{
		// Starts once the player is 1.5 units right of policeman2.
		while (this.playerCharacter.transform.position.x < this.scriptedCharacters["policeman2"].transform.position.x + 1.5f)
		{
			yield return null;
		}
		this.scriptedCharacters["policeman2"].CharacterInput.SwitchToScriptedMode();
		// Collision with the player is ignored so the player cannot block the guard's scripted
		// walk.
		this.scriptedCharacters["policeman2"].CharacterInput.IgnoreCollision(this.playerCharacter.CharacterInput, true);
		while (this.scriptedCharacters["policeman2"].transform.position.x < this.scriptedObjects["inmate1"].transform.position.x - 0.5f)
		{
			this.scriptedCharacters["policeman2"].CharacterInput.currentAxis = Vector2.right * 0.5f;
			yield return null;
		}
		this.scriptedCharacters["policeman2"].CharacterInput.currentAxis = Vector2.zero;
		// 1.5707964 is π/2 radians.
		this.scriptedCharacters["policeman2"].CharacterInput.SetLookingDirection(1.5707964f, false);
		// Collision is restored only when the camera's right edge is at least 1 unit past the
		// guard and the two feet are more than the player's foot radius apart. This way the
		// characters are never solid while overlapping.
		while (GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).max.x < this.scriptedCharacters["policeman2"].transform.position.x + 1f || (this.playerCharacter.CharacterInput.FootPosition - this.scriptedCharacters["policeman2"].CharacterInput.FootPosition).magnitude <= this.playerCharacter.CharacterInput.FootRadius)
		{
			yield return null;
		}
		this.scriptedCharacters["policeman2"].CharacterInput.IgnoreCollision(this.playerCharacter.CharacterInput, false);
		// Each wait below is 0.2 s longer than the quote it follows (4/4.2, 4/4.5, 4.5/4.7,
		// 4.25/4.45), so lines never overlap.
		yield return new WaitForSeconds(0.75f);
		this.scriptedCharacters["policeman2"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0a_carcere-03"), 4f, true);
		yield return new WaitForSeconds(4.2f);
		GameUI.instance.root_Conversations.ShowCharacterQuote(this.scriptedObjects["inmate1"], new Vector2(0f, 0.6f), new Vector2(0f, 0f), ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0a_carcere-04"), 4f, null);
		yield return new WaitForSeconds(4.5f);
		this.scriptedCharacters["policeman2"].CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0a_carcere-05"), 4.5f, true);
		yield return new WaitForSeconds(4.7f);
		GameUI.instance.root_Conversations.ShowCharacterQuote(this.scriptedObjects["inmate1"], new Vector2(0f, 0.6f), new Vector2(0f, 0f), ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_0a_carcere-06"), 4.25f, null);
		yield return new WaitForSeconds(4.45f);
		yield break;
	}

	/// <summary>
	/// Prefabs the intro prop is chosen from. Only the three names checked in SetIntroProp get the
	/// animated hand-off.
	/// </summary>
	public MapObjectBehaviour[] jailIntroProps;

	/// <summary>
	/// The spawned instance is deactivated, not destroyed, once the player takes its place.
	/// </summary>
	private MapObjectBehaviour introProp;

	/// <summary>
	/// Set only by Start after IntroConvo ends; it gates every input wait in SetIntroProp.
	/// </summary>
	private bool enableIntroPropInput;
}
