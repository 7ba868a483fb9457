/*
 * Scripts a jail-cell opening scene: a motion comic plays, a guard walks to the cell, speaks and
 * opens the door, and then the player, who first appears as a randomly chosen animated prop near
 * the bed, gains control. Start runs the steps in order. SetIntroProp runs alongside from the
 * beginning and waits on the enableIntroPropInput flag, which Start sets only after CellDoorOpen.
 * After ZoomOut, three coroutines run at once: an inmate conversation queue, GuardBlock, which
 * walks the player back off a strip of floor, and GuardFollow, which keeps the player behind the
 * guard. They share the policeman1 and cellDoor3 entries looked up in InitialSetup, and each
 * switches the player between scripted and normal control.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using Rewired;

public class SceneScript_e1_lc_0f_carcere : SceneScript {
	const float CELL_DOOR_LINE = 0.5f;
	/// <summary>
	/// Prefab that CellDoorOpen instantiates in place of the closed cell door.
	/// </summary>
	public MapObject cellDoor_open;

	/// <summary>
	/// Instance of the chosen intro prefab; it is hidden once its one-shot animation ends and the
	/// player takes its place.
	/// </summary>
	private MapObjectBehaviour introProp;
	/// <summary>
	/// Candidate intro prefabs. One is picked with Random.Range(0, Length), whose upper bound is
	/// exclusive, so the array must hold at least one entry or the indexing throws.
	/// </summary>
	public MapObjectBehaviour[] jailIntroProps;
	/// <summary>
	/// Gate for SetIntroProp. It stays false until the guard has opened the door, so stick input
	/// during the comic and the guard's lines is ignored.
	/// </summary>
	private bool enableIntroPropInput;

	public MotionComic.MotionComicData motionComicData;

	/// <summary>
	/// Each of the comic, guard walk, dialogue and door steps finishes before the next begins.
	/// SetIntroProp is started without being awaited because its input loop must keep spinning
	/// until enableIntroPropInput is set below.
	/// </summary>
	IEnumerator Start () {
		yield return Initialize (Globals.SceneType.FootScene);
		StartCoroutine(SetIntroProp());
		yield return MotionComic ();
		yield return GuardArrival ();
		yield return IntroConvo ();
		yield return CellDoorOpen ();

		enableIntroPropInput = true;
		// ZoomOut waits until the player has walked down past y = 0.5, so the coroutines below
		// start only after that.
		yield return ZoomOut ();
		StartCoroutine (ConversationQueue (new string[] { "inmate1" },
			new string[] {
				"sceneScript_e1_lc_0f_carcere-03"
			},
			3f,
			new float[] {
				4f
			}));
		// Trigger strip 2.5 wide and 0.5 tall, centred horizontally on the background; e.g. with a
		// background centre x of 0 and bottom y of -5, it spans x -1.25..1.25 and y -2.25..-1.75.
		StartCoroutine(GuardBlock(new Rect() {
			size = new Vector2(2.5f, 0.5f),
			position = new Vector2(
				mapEngine.backgroundBounds.bounds.center.x - (2.5f * 0.5f),
				mapEngine.backgroundBounds.bounds.min.y + 2.75f
			)
		}));
		StartCoroutine(GuardFollow());

	}

	/// <summary>
	/// Locks the gun and forces walking, caches the named scene objects that the coroutines index
	/// by name, and turns every enemy-tagged object into inert scenery that acts only when
	/// scripted.
	/// </summary>
	protected override IEnumerator InitialSetup () {
		ForcePlayerGunLock ();
		playerCharacter.CharacterInput.ForceWalk = true;

		FindObjectsByName (new string[] { "cellDoor1", "cellDoor2", "cellDoor3", "cellDoor_door_3", "policeman1", "cellBed1", "inmate1" });

		GameObject[] enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
		foreach(GameObject g in enemies) {
			// The objects are untagged and their AI stopped; a mass of float.MaxValue makes them
			// effectively immovable when bumped.
			g.tag = Globals.TagDictionary.UNTAGGED;
			if (g.GetComponent<CharacterInput>() != null) {
				if (g.GetComponent<CharacterInput>().AIBrain != null) {
					g.GetComponent<CharacterInput>().AIBrain.Alive = false;
				}
				if (g.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.AI) {
					g.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.Idle;
				}
			}
			if (g.GetComponent<Rigidbody2D>() != null) {
				g.GetComponent<Rigidbody2D>().mass = float.MaxValue;
			}
		}

		yield return null;
	}

	IEnumerator SetIntroProp() {
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		// Parks the player above the top of the background and pins the camera at (0, 3) while the
		// prop stands in for the character.
		playerCharacter.transform.position = new Vector3(0f, mapEngine.backgroundBounds.bounds.max.y + 4, 0f);
		EnableCameraCursorTarget(false, false);
		mapEngine.SetTarget(new Vector2(0, 3));

		int randomIndex = UnityEngine.Random.Range(0, jailIntroProps.Length);
		introProp = GameObject.Instantiate<MapObjectBehaviour>(
			jailIntroProps[randomIndex],
			mapEngine.objectsRoot.transform);
		// Instantiate appends "(Clone)" to the name, so it is stripped before matching prefab
		// names.
		switch(introProp.gameObject.name.Replace("(Clone)", string.Empty)) {
			case "char01_jail_getup": {
				introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(0.875f, 0.65f);
				introProp.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

				// && binds tighter than ||, so the loop exits only once input is enabled and x >=
				// 0.5 or y <= -0.5; e.g. x = 0.7, y = 0 leaves the loop.
				while (
					!enableIntroPropInput ||
					playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f &&
					playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f
				) {
					yield return null;
				}
				playerCharacter.CharacterInput.SetLookingDirection(0, false);
				introProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
				introProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

				// Waits for the one-shot to settle in the PermanentSprite state before swapping
				// the real character in at a fixed offset from the prop.
				while (introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite) {
					yield return null;
				}
				playerCharacter.transform.position = introProp.transform.position + new Vector3(-0.45f,-0.45f);
				introProp.gameObject.SetActive(false);
				break;
			}
			case "char01_jail_smoke01":
			case "char01_jail_smoke02": {
				Vector3 entryOffset = Vector3.zero;
				// Random.Range(0, 100) yields 0..99, so smoke01 takes this branch for 51 of 100
				// values. Both smoke01 branches place the prop in the same spot and differ only by
				// 0.02 in entry offset. smoke02 fails the first test and falls through to the last
				// branch.
				if (introProp.gameObject.name.Replace("(Clone)", string.Empty) != "char01_jail_smoke02" && UnityEngine.Random.Range(0, 100) <= 50) {
					introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f);
					entryOffset = new Vector3(0.5f, -0.45f);
				} else if (introProp.gameObject.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01") {
					introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f);
					entryOffset = new Vector3(0.48f, -0.45f);
				} else {
					introProp.transform.position = scriptedObjects["cellBed1"].transform.position + new Vector3(-0.335f, 0.6f);
					entryOffset = new Vector3(0.795f, -0.365f);
				}
				// The integer Range excludes its upper bound, so the loop variant is 1 or 2.
				introProp.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, UnityEngine.Random.Range(1, 3));
				if (introProp.gameObject.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01") {
					// smoke01 waits only for y <= -0.5 and smoke02 only for x >= 0.5; each is also
					// gated on enableIntroPropInput.
					while (
						!enableIntroPropInput ||
						playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f
					) {
						yield return null;
					}
				} else {
					while (
						!enableIntroPropInput ||
						playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f
					) {
						yield return null;
					}
				}

				if (introProp.gameObject.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01") {
					// 1.5π radians is 270 degrees; the other props face angle 0.
					playerCharacter.CharacterInput.SetLookingDirection(1.5f * Mathf.PI, false);
				} else {
					playerCharacter.CharacterInput.SetLookingDirection(0, false);
				}
				introProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
				introProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
				
				while (introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite) {
					yield return null;
				}
				playerCharacter.transform.position = introProp.transform.position + entryOffset;
				introProp.gameObject.SetActive(false);
				break;
			}
		}

		// A short pause after the swap, then control, the cursor-following camera and the next
		// music part are restored together.
		yield return new WaitForSeconds(0.25f);
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		EnableCameraCursorTarget(true, true);
		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(2, true);
	}

	/// <summary>
	/// Runs for as long as the scene object is active and can fire any number of times. Each frame
	/// the player's foot is inside activationArea, control is taken, the guard's line is shown, and
	/// the player is walked upward.
	/// </summary>
	IEnumerator GuardBlock(Rect activationArea) {
		while (gameObject.activeSelf) {
			if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition)) {
				playerCharacter.CharacterInput.SwitchToScriptedMode();

				bool wait = true;
				motionComic.rpgConvoRoot.Show(
					new MotionComicRPGConvo.RPGCOnvoData[] {
						new MotionComicRPGConvo.RPGCOnvoData() {
							left = false,
							portraitID = "policeman02",
							localizedTextID = "sceneScript_e1_lc_0f_carcere-04"
						}
					},
					delegate {
						wait = false;
					},
					false,
					false,
					0
				);
				while (wait) {
					yield return null;
				}

				float elapsed = 0;
				// Walks the player up at half axis until the foot is 0.5 above the strip's top or
				// one second passes, whichever comes first, so a blocked player cannot hold the
				// loop forever.
				while (playerCharacter.CharacterInput.FootPosition.y < activationArea.max.y + 0.5f && elapsed < 1f) {
					elapsed += Time.deltaTime;
					playerCharacter.CharacterInput.currentAxis = Vector2.up * 0.5f;
					yield return null;
				}
				playerCharacter.CharacterInput.currentAxis = Vector2.zero;
				playerCharacter.CharacterInput.RestoreFromScriptedMode();
			}
			yield return null;
		}
	}

	/// <summary>
	/// Walks the guard right at half axis until his foot is within 1 unit left of cellDoor3, then
	/// stops him facing π/2 radians.
	/// </summary>
	IEnumerator GuardArrival() {
		EnableCameraCursorTarget(false, false);
		mapEngine.SetTarget(new Vector2(0, 3));
		scriptedCharacters["policeman1"].CharacterInput.SwitchToScriptedMode();
		while (scriptedCharacters["policeman1"].CharacterInput.FootPosition.x <
			scriptedObjects["cellDoor3"].transform.position.x - 1f) {
			scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.right * 0.5f;
			yield return null;
		}
		scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
		scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection((1.0f / 2.0f) * Mathf.PI, false);
	}

	/// <summary>
	/// GoTo's completion callback clears wait. The door swap happens only after the guard arrives
	/// and a half-second pause.
	/// </summary>
	IEnumerator CellDoorOpen() {
		bool wait = true;
		GoTo(scriptedCharacters["policeman1"],
			scriptedObjects["cellDoor3"].transform.position + new Vector3(-1.1f, -0.75f), true, 3, delegate {
				wait = false;
			});
		while (wait) {
			yield return null;
		}
		scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(0, false);
		yield return new WaitForSeconds(0.5f);
		// The open-door prefab is placed at a fixed offset from the closed door, which is then
		// hidden rather than destroyed.
		GameObject.Instantiate<MapObject>(cellDoor_open,
			scriptedObjects["cellDoor_door_3"].transform.position + new Vector3(-0.30f, -0.135f),
			Quaternion.identity,
			mapEngine.objectsRoot.transform);
		scriptedObjects["cellDoor_door_3"].gameObject.SetActive(false);
	}

	/// <summary>
	/// Pans the camera to the guard, shows his line, then pans back to (0, 3); each step waits on
	/// its completion callback.
	/// </summary>
	IEnumerator IntroConvo() {
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		bool wait = true;
		MoveCamera(scriptedCharacters["policeman1"].transform.position, 1f, delegate() { wait = false; }, 3f, false);
		while (wait) { yield return null; }
		wait = true;
		motionComic.rpgConvoRoot.Show(
			new MotionComicRPGConvo.RPGCOnvoData[] {
				new MotionComicRPGConvo.RPGCOnvoData() {
					left = false,
					portraitID = "policeman01",
					localizedTextID = "sceneScript_e1_lc_0f_carcere-00"
				}
			},
			delegate {
				wait = false;
			},
			false,
			false,
			0
		);
		while (wait) {
			yield return null;
		}
		wait = true;
		MoveCamera(new Vector2(0, 3), 1f, delegate() { wait = false; }, 3f, false);
		while (wait) { yield return null; }
	}

	IEnumerator ZoomOut() {
		while (playerCharacter.CharacterInput.FootPosition.y > 0.5f) {
			yield return null;
		}

		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		// Native is applied here only to read its orthographic size. The loop then sets the eased
		// value before the first yield, so the camera starts from the old size.
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		float progress = 0;
		bool waitCamera = true;
		while (waitCamera) {
			// A rate of 1.25 per second makes the zoom take 0.8 s; at 60 fps, progress grows by
			// about 0.021 a frame. Mathf.Lerp clamps t above 1, and the call after the loop
			// re-applies Native mode.
			progress += Time.deltaTime * 1.25f;
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
			if (progress >= 1f) {
				waitCamera = false;
			}
			yield return null;
		}
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
	}

	/// <summary>
	/// Phase one lasts until the player is more than 1 unit left of the guard. Phase two then keeps
	/// the guard between the player and the exit for as long as the scene object is active.
	/// </summary>
	IEnumerator GuardFollow() {
		scriptedCharacters["policeman1"].CharacterInput.SwitchToScriptedMode();

		while (playerCharacter.transform.position.x > scriptedCharacters["policeman1"].CharacterInput.FootPosition.x - 1f) {
			// Walking more than 1.5 past cellDoor3 triggers a warning. Collisions with the guard
			// are ignored so the player can be walked back left through him to the door's x.
			if (playerCharacter.transform.position.x > scriptedObjects["cellDoor3"].transform.position.x + 1.5f) {
				playerCharacter.CharacterInput.SwitchToScriptedMode();
				scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);
				bool wait = true;
				motionComic.rpgConvoRoot.Show(
					new MotionComicRPGConvo.RPGCOnvoData[] {
						new MotionComicRPGConvo.RPGCOnvoData() {
							left = false,
							portraitID = "policeman01",
							localizedTextID = "sceneScript_e1_lc_0f_carcere-01"
						}
					},
					delegate {
						wait = false;
					},
					false,
					false,
					0
				);
				while (wait) {
					yield return null;
				}

				while (playerCharacter.transform.position.x > scriptedObjects["cellDoor3"].transform.position.x) {
					playerCharacter.CharacterInput.currentAxis = Vector2.left * 0.5f;
					yield return null;
				}
				playerCharacter.CharacterInput.currentAxis = Vector2.zero;
				playerCharacter.CharacterInput.RestoreFromScriptedMode();
				scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, false);
			}
			yield return null;
		}

		// The exit point is read once; the guard moves only while his foot is more than 3 units
		// right of it.
		Vector2 exitPoint = FindWarpZone("exitPoint").transform.position;
		while (gameObject.activeSelf) {
			if (scriptedCharacters["policeman1"].CharacterInput.FootPosition.x > exitPoint.x + 3f) {
				// If the player is over 1.5 left of the guard, the guard walks left at -0.5.
				// Otherwise his axis eases toward zero by deltaTime per frame, e.g. -0.5 + 0.016 =
				// -0.484, and is cut to zero once it turns positive or he is less than 0.2 right
				// of the player.
				if (playerCharacter.transform.position.x < scriptedCharacters["policeman1"].CharacterInput.FootPosition.x - 1.5f) {
					scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.left * 0.5f;
				} else {
					scriptedCharacters["policeman1"].CharacterInput.currentAxis = new Vector2(scriptedCharacters["policeman1"].CharacterInput.currentAxis.x + Time.deltaTime, 0);
					if (
						scriptedCharacters["policeman1"].CharacterInput.currentAxis.x > 0 ||
						scriptedCharacters["policeman1"].transform.position.x < playerCharacter.transform.position.x + 0.2f
					) {
						scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
					}
				}
				// While above the exit's y, the guard also drifts down at -0.25.
				if (scriptedCharacters["policeman1"].CharacterInput.FootPosition.y > exitPoint.y) {
					scriptedCharacters["policeman1"].CharacterInput.currentAxis.y = -0.25f;
				}
			} else {
				scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
			}

			// Getting past the guard on the right stops him and shows a line. The player is then
			// walked left until 0.25 left of him or until 2 seconds pass.
			if (playerCharacter.transform.position.x > scriptedCharacters["policeman1"].transform.position.x) {
				scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
				playerCharacter.CharacterInput.SwitchToScriptedMode();
				bool wait = true;
				motionComic.rpgConvoRoot.Show(
					new MotionComicRPGConvo.RPGCOnvoData[] {
						new MotionComicRPGConvo.RPGCOnvoData() {
							left = false,
							portraitID = "policeman01",
							localizedTextID = "sceneScript_e1_lc_0f_carcere-02"
						}
					},
					delegate {
						wait = false;
					},
					false,
					false,
					0
				);
				while (wait) {
					yield return null;
				}

				float elapsed = 0;
				while (playerCharacter.transform.position.x > scriptedCharacters["policeman1"].transform.position.x - 0.25f && elapsed < 2f) {
					playerCharacter.CharacterInput.currentAxis = Vector2.left * 0.5f;
					elapsed += Time.deltaTime;
					yield return null;
				}
				playerCharacter.CharacterInput.currentAxis = Vector2.zero;
				playerCharacter.CharacterInput.RestoreFromScriptedMode();
			}

			yield return null;
		}
	}

	/// <summary>
	/// Plays the comic at the camera's position over a dark grey backdrop (RGB 31, 33, 33 out of
	/// 255) and waits for its callback, whose int argument is unused.
	/// </summary>
	IEnumerator MotionComic() {
		bool finished = false;
		ShowMotionComic_InGame(
			motionComicData,
			mapEngine.MapCamera.transform.position,
			new Color(31 / 255.0f, 33 / 255.0f, 33 / 255.0f, 1),
			delegate(int obj) {
				finished = true;
			});
		while (!finished) {
			yield return null;
		}
		// Keeps the player under script control for the guard sequence that follows, switching
		// only if not already in that mode.
		if (playerCharacter.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled) {
			playerCharacter.CharacterInput.SwitchToScriptedMode();
		}
	}
}
