/*
 * Runs a scripted arrival and departure around normal play. First the player rides a platform up
 * into view, fires a short burst and vaults off. Later the player walks back onto the platform,
 * drops onto it and rides it up while the screen goes black. Start runs Arrival, WaitEnemyClear
 * and Depart strictly in order after base initialization, then warps to the next level.
 * InitialSetup fills scriptedObjects with "mask" and "platform", which every later coroutine
 * indexes. MaskFade is started without waiting, so it fades the mask and cable while the sequence
 * carries on.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using SessionManagement;

public class SceneScript_e1_l6_7_pirellone : SceneScript
{
	/// <summary>
	/// Rise rate in world units per second, shared by both ride loops; at 1.0 the platform climbs
	/// one unit per second of frames.
	/// </summary>
	const float PLATFORM_SPEED = 1.0f;

	/// <summary>
	/// Passed to GameFlow.SimulateWarp only after Depart has finished.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription
			nextLevelDescriptor;

	/// <summary>
	/// Each yield return on a coroutine waits for it to complete, so the three phases never overlap
	/// and the warp always comes last.
	/// </summary>
	IEnumerator Start()
	{
		yield return base.Initialize(Globals.SceneType.FootScene);

		yield return Arrival();
		yield return WaitEnemyClear();
		yield return Depart();

		GameFlow.SimulateWarp(nextLevelDescriptor);
	}

	protected override IEnumerator InitialSetup()
	{
		// Must run before any scriptedObjects["mask"] or ["platform"] lookup in this class.
		FindObjectsByName(new string[]{"mask", "platform"});

		scriptedObjects["platform"].GetComponent<MapObject>().footArea
				.enabled = false;

		scriptedObjects["platform"].GetComponent<MapObjectBehaviour>()
				.heightOffset = 10.0f;

		// Tagged enemies are held in scripted mode until Arrival restores them after the player
		// has vaulted off.
		foreach (var co in GameObject.FindGameObjectsWithTag(
				Globals.TagDictionary.ENEMY))
		{
			GameCharacter gc = co.GetComponent<GameCharacter>();

			if (gc != null)
				gc.CharacterInput.SwitchToScriptedMode();
		}

		// A child with its own BreakableProp counts toward GLASS_BREAK_COUNT when destroyed and is
		// not searched further. Otherwise each breakable pane under its "Windows" child counts
		// instead.
		foreach (Transform childMapObject in mapEngine.objectsRoot.transform)
		{
			BreakableProp brkProp = childMapObject.
					GetComponent<BreakableProp>();

			if (brkProp != null)
				brkProp.OnDestroy += () => {
					StatsAndAchievements.StatsManager.SetStat(
							StatsAndAchievements.StatsDictionary.IDs.
							GLASS_BREAK_COUNT, 1, true, true);
				};
			else if (childMapObject.Find("Windows") != null)
				foreach (Transform windowPane in childMapObject.Find("Windows"))
				{
					brkProp = windowPane.
					GetComponent<BreakableProp>();

					if (brkProp != null)
						brkProp.OnDestroy += () => {
							StatsAndAchievements.StatsManager.SetStat(
									StatsAndAchievements.StatsDictionary.IDs.
									GLASS_BREAK_COUNT, 1, true, true);
						};
				}
		}

		yield return null;
	}

	IEnumerator Arrival()
	{
		EnableCameraCursorTarget(false, false);

		// Centers the camera at background min plus half the view size, so the view's lower-left
		// corner lies on the background's lower-left corner.
		mapEngine.SnapToPosition(new Vector2(
				mapEngine.backgroundBounds.bounds.min.x + 
				GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x,
				mapEngine.backgroundBounds.bounds.min.y +
				GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y),
				false, false);

		// Starts the platform 4.45 units below the top edge of the camera view.
		scriptedObjects["platform"].transform.position = new Vector3(
				scriptedObjects["platform"].transform.position.x,
				GraphicsHelper.OrthographicBounds(
				mapEngine.MapCamera).max.y
				- 4.45f,
				scriptedObjects["platform"].transform.position.z);

		// Captured once so the camera keeps this fixed vertical gap above the platform for the
		// whole ride.
		float cameraOffset = 
				mapEngine.MapCamera.transform.position.y -
				scriptedObjects["platform"].transform.position.y;

		playerCharacter.CharacterInput.SwitchToScriptedMode();

		playerCharacter.CharacterInput.SetLookingDirection(
				Mathf.PI / 2.0f, false);

		// Sorting order 1 is used while the player rides the platform; it drops back to 0 partway
		// through the vault.
		playerCharacter.CharacterInput.renderer_Legs
				.sortingOrder = 1;

		playerCharacter.CharacterInput.renderer_Torso
				.sortingOrder = 1;

		if (!playerCharacter.CharacterInput.GunDrawn)
			playerCharacter.CharacterInput.DrawGun(null, false);

		// Do-while runs at least one frame. Each frame the player is pinned at (-0.175, 0.2) from
		// the platform, so the player moves with it until it reaches y = -3.6.
		do
		{
			scriptedObjects["platform"].transform.Translate(
					Vector3.up * Time.deltaTime * PLATFORM_SPEED);

			this.playerObject.transform.position = scriptedObjects["platform"]
				.transform.position
				+ new Vector3(-0.175f, 0.2f, 0.0f);

			mapEngine.SetTarget(
				new Vector2(
						mapEngine.MapCamera.transform.position.x,
						scriptedObjects["platform"].transform.position.y
								+ cameraOffset));

			yield return null;
		}
		while (scriptedObjects["platform"].transform.position.y < -3.6f);

		MusicPlayer.instance.ChangeMusicPart(4, true);

		if (!playerCharacter.CharacterInput.GunDrawn)
			playerCharacter.CharacterInput.DrawGun(null, false);

		// Waits at most 2 seconds for the draw, so the shots still happen if GunDrawn never turns
		// true.
		float elapsed = 0.0f;

		while (!playerCharacter.CharacterInput.GunDrawn && elapsed < 2.0f)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}

		// Four shots at x offsets 0.05*i - 0.1, giving -0.1, -0.05, 0 and 0.05, each 0.5 above the
		// player and 0.1 s apart.
		for (int i = 0; i < 4; i++)
		{
			ShootToPoint(playerCharacter.CharacterInput, null,
					playerCharacter.transform.position
					+ new Vector3(
							0.05f * i - 0.1f,
							0.5f,
							0.0f), BulletManager.BulletType.Pistol, true);

			yield return new WaitForSeconds(0.1f);
		}

		yield return new WaitForSeconds(0.6f);

		float startingY =
				playerCharacter.CharacterInput.FootPosition.y;

		elapsed = 0.0f;

		// With an up axis and foot collision off, the player is moved up by the vault animation.
		// Layer 1 carries the vault at full weight and layer 2 is muted.
		playerCharacter.CharacterInput.currentAxis = Vector3.up;
		playerCharacter.CharacterInput.EnableFootCollision(false);

		playerCharacter.CharacterInput.Animator.Play(Globals.
				AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
		playerCharacter.CharacterInput.Animator.Play(Globals.
				AnimatorHashes.CharacterAnimator.States.Vaulting, 1);

		playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1.0f);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0.0f);

		// Stops once the feet have risen 0.5 or after 4 seconds. The != 0 check makes the sorting
		// drop at 0.375 happen only once.
		while (playerCharacter.CharacterInput.FootPosition.y - startingY
				< 0.5f
				&& elapsed < 4.0f)
		{
			playerCharacter.CharacterInput.Animator.SetBool(
				Globals.AnimatorHashes.CharacterAnimator.Parameters
				.ContinueVault, true);

			playerCharacter.CharacterInput.Animator.SetBool(
				Globals.AnimatorHashes.CharacterAnimator.Parameters
				.DuckingButtonPressed, true);

			if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder
					!= 0)
			{
				if (playerCharacter.CharacterInput.FootPosition.y - startingY
						>= 0.375f)
				{
					playerCharacter.CharacterInput.renderer_Legs
							.sortingOrder = 0;

					playerCharacter.CharacterInput.renderer_Torso
							.sortingOrder = 0;
				}
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		// On timeout the transform is snapped so the feet sit exactly 0.5 above the start. The
		// bracketed term is the transform-to-foot gap: transform y 2.0 with foot y 1.7 gives
		// startingY + 0.8.
		if (playerCharacter.CharacterInput.FootPosition.y - startingY
				<= 0.5f)
			playerCharacter.transform.position =
					new Vector3(
							playerCharacter.transform.position.x,
							startingY + 0.5f + (playerCharacter.transform
									.position.y -
							playerCharacter.CharacterInput.FootPosition.y),
							playerCharacter.transform.position.z);

		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(
			Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault,
				false);

		playerCharacter.CharacterInput.Animator.SetBool(
			Globals.AnimatorHashes.CharacterAnimator.Parameters
			.DuckingButtonPressed, false);

		// Negative speed lowers mask alpha by 1.5 per second, about 0.67 s from opaque to clear.
		StartCoroutine(MaskFade(-1.5f));

		playerCharacter.CharacterInput.renderer_Legs
				.sortingOrder = 0;

		playerCharacter.CharacterInput.renderer_Torso
				.sortingOrder = 0;

		playerCharacter.CharacterInput.EnableFootCollision(true);

		// Releases the enemies held in InitialSetup only now, after the player is on solid ground.
		foreach (var co in GameObject.FindGameObjectsWithTag(
				Globals.TagDictionary.ENEMY))
		{
			GameCharacter gc = co.GetComponent<GameCharacter>();

			if (gc != null)
				gc.CharacterInput.RestoreFromScriptedMode();
		}

		playerCharacter.CharacterInput.SetAimTarget(
				playerCharacter.transform.position
				+ new Vector3(0.75f, 0.75f, 0.0f));

		playerCharacter.CharacterInput.RestoreFromScriptedMode();

		EnableCameraCursorTarget(true, true);

		yield return null;
	}

	IEnumerator Depart()
	{
		MusicPlayer.instance.ChangeMusicPart(3, true);

		// A 1x1 area centered 0.1 left of and 0.5 above the platform pivot; departure starts once
		// the player's feet enter it.
		Rect activationArea = new Rect()
		{
			size = new Vector2(1, 1),
			center = scriptedObjects["platform"].transform.position
					+ new Vector3(-0.1f, 0.5f, 0.0f)
		};

		PooledObject downArrow = null;

		// The arrow is shown while player x is at most 0 and hidden past 0. downArrow records
		// whether one is up, so each show or hide happens once per crossing.
		while (!activationArea.Contains(
				playerCharacter.CharacterInput.FootPosition))
		{
			if (playerCharacter.transform.position.x > 0.0f)
			{
				if (downArrow != null)
				{
					Tutorial.instance.HideTempArrow();
					downArrow = null;
				}
			}
			else if (downArrow == null)
			{
				downArrow = Tutorial.instance.ShowTempArrow(
						activationArea.center
						+ new Vector2(-0.1f, 0.3f),
						WarpZone.FixedOutboundDirection.South);
			}

			yield return null;
		}

		playerCharacter.CharacterInput.SwitchToScriptedMode();

		playerCharacter.CharacterInput.SetLookingDirection(
				1.5f * Mathf.PI, false);

		bool wait = true;

		// The completion callback clears wait, and the loop below polls it each frame.
		GoTo(playerCharacter,
				activationArea.center + new Vector2(-0.1f, 0.0f),
				true, 2.0f, () => wait = false);

		while (wait)
			yield return null;

		Tutorial.instance.HideTempArrow();

		yield return new WaitForSeconds(0.6f);

		float startingY =
				playerCharacter.CharacterInput.FootPosition.y;

		float elapsed = 0.0f;

		playerCharacter.CharacterInput.SetLookingDirection(
				1.5f * Mathf.PI, false);

		playerCharacter.CharacterInput.EnableFootCollision(false);

		// The descent ends after the feet drop 0.7 or after 4 seconds.
		while (startingY - playerCharacter.CharacterInput.FootPosition.y
				< 0.7f
				&& elapsed < 4.0f)
		{
			// Before 0.21 of drop the player slides at half down axis; after that, unless already
			// vaulting, the vault animation plays with a full down axis.
			if (startingY
					- playerCharacter.CharacterInput.FootPosition.y
					>= 0.21f
					&& !playerCharacter.CharacterInput.IsVaulting)
			{
				playerCharacter.CharacterInput.Animator.Play(Globals.
						AnimatorHashes.CharacterAnimator.States.
						Vaulting, 0);

				playerCharacter.CharacterInput.Animator.Play(Globals.
						AnimatorHashes.CharacterAnimator.States.
						Vaulting, 1);

				playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1.0f);
				playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0.0f);

				playerCharacter.CharacterInput.currentAxis = Vector3.down;

				playerCharacter.CharacterInput.Animator.SetBool(
					Globals.AnimatorHashes.CharacterAnimator.Parameters
					.ContinueVault, true);

				playerCharacter.CharacterInput.Animator.SetBool(
					Globals.AnimatorHashes.CharacterAnimator.Parameters
					.DuckingButtonPressed, true);
			}
			else
			{
				playerCharacter.CharacterInput.currentAxis = Vector3.down * 0.5f;
			}

			// Sorting returns to 1 once the feet are within 0.05 above the platform pivot, so the
			// player draws on the platform as during the arrival.
			if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder
					!= 1)
			{
				if (playerCharacter.CharacterInput.FootPosition.y <=
						scriptedObjects["platform"].transform.position.y + 0.05f)
				{
					playerCharacter.CharacterInput.renderer_Legs
							.sortingOrder = 1;

					playerCharacter.CharacterInput.renderer_Torso
							.sortingOrder = 1;
				}
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		// On timeout the player is snapped so the feet sit exactly 0.7 below the start, using the
		// same transform-to-foot correction as the arrival.
		if (startingY - playerCharacter.CharacterInput.FootPosition.y
				<= 0.7f)
			playerCharacter.transform.position =
					new Vector3(
							playerCharacter.transform.position.x,
							startingY - 0.7f + (playerCharacter.transform
									.position.y -
							playerCharacter.CharacterInput.FootPosition.y),
							playerCharacter.transform.position.z);

		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(
			Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault,
				false);

		playerCharacter.CharacterInput.Animator.SetBool(
			Globals.AnimatorHashes.CharacterAnimator.Parameters
			.DuckingButtonPressed, false);

		// Positive speed brings the mask back toward opaque at 1.5 per second.
		StartCoroutine(MaskFade(1.5f));

		playerCharacter.CharacterInput.renderer_Legs
				.sortingOrder = 1;

		playerCharacter.CharacterInput.renderer_Torso
				.sortingOrder = 1;

		playerCharacter.CharacterInput.SetLookingDirection(
				Mathf.PI / 2.0f, false);

		EnableCameraCursorTarget(false, false);

		// Captured after landing so the ride keeps the player wherever they came to rest on the
		// platform.
		Vector2 playerOffset = playerCharacter.transform.position
				- scriptedObjects["platform"].transform.position;

		startingY = scriptedObjects["platform"].transform.position.y;
		elapsed = 0.0f;

		bool fadingOut = false;

		// Rides until the platform has risen 3 units, about 3 seconds at PLATFORM_SPEED 1. The
		// black overlay is requested once, after 1 second, and the camera follows 1 unit below the
		// platform.
		do
		{
			elapsed += Time.deltaTime;

			if (!fadingOut && elapsed > 1.0f)
			{
				fadingOut = true;

				GameUI.instance.root_Overlay.ShowOverlay(
					UI_Overlay.OverlayType.SolidColor, Color.black, 1.0f);
			}

			scriptedObjects["platform"].transform.Translate(
					Vector3.up * Time.deltaTime * PLATFORM_SPEED);

			this.playerObject.transform.position = scriptedObjects["platform"]
				.transform.position + (Vector3)playerOffset;

			mapEngine.SetTarget(
				new Vector2(
						mapEngine.MapCamera.transform.position.x,
						scriptedObjects["platform"].transform.position.y
								- 1.0f));

			yield return null;
		}
		while (scriptedObjects["platform"].transform.position.y < startingY + 3.0f);
	}

	/// <summary>
	/// Each frame alpha moves by speed times deltaTime until it reaches 1 for positive speed or 0
	/// for negative speed; speed 0 ends at once. RGB is forced to white, and the platform's "Cable"
	/// sprite, if present, copies the mask color.
	/// </summary>
	IEnumerator MaskFade(float speed)
	{
		SpriteRenderer maskRenderer = scriptedObjects["mask"]
				.GetComponent<SpriteRenderer>();

		SpriteRenderer cableRenderer = null;

		if (scriptedObjects["platform"].transform.Find("Cable") != null)
			cableRenderer = scriptedObjects["platform"].transform.Find("Cable")
					.GetComponent<SpriteRenderer>();

		while ((speed > 0 && maskRenderer.color.a < 1.0f) ||
				(speed < 0 && maskRenderer.color.a > 0.0f))
		{
			maskRenderer.color = new Color(1.0f, 1.0f, 1.0f,
					maskRenderer.color.a + Time.deltaTime * speed);

			if (cableRenderer != null)
				cableRenderer.color = maskRenderer.color;

			yield return null;
		}
	}
}
