/*
 * Scripts a level scene. The player rides a platform up into view, fires a few shots and vaults
 * off it. Once the enemies are cleared, the player walks back, climbs down onto the platform and
 * rides it up out of view as the screen fades to black, and the scene then warps to the next
 * level. Start runs the phases in order and waits for each to finish. The phases share the "mask"
 * and "platform" entries of scriptedObjects, which InitialSetup looks up by name. MaskFade runs
 * alongside them to fade the mask sprite and the platform's optional Cable child together.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
public class SceneScript_e1_l6_3_pirellone : SceneScript {
	
	/// <summary>
	/// Upward speed of the platform in units per second; both ride loops multiply it by
	/// Time.deltaTime.
	/// </summary>
	private const float PLATFORM_SPEED = 1.0f;
	/// <summary>
	/// Passed to SimulateWarp once Depart has finished.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	
	IEnumerator Start()
	{
		yield return Initialize(Globals.SceneType.FootScene);
		yield return Arrival();
		yield return WaitEnemyClear();
		yield return Depart();
		
		SessionManagement.GameFlow.SimulateWarp(nextLevelDescriptor);
	}
	
	protected override IEnumerator InitialSetup()
	{
		base.FindObjectsByName(new string[] { "mask", "platform" });
		
		scriptedObjects["platform"].GetComponent<MapObject>().footArea.enabled = false;
		scriptedObjects["platform"].GetComponent<MapObjectBehaviour>().heightOffset = 10.0f;

		// Enemies are put in scripted mode so they stay idle while the player arrives; Arrival
		// restores them right after the climb.
		foreach(GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
			GameCharacter enemyCharacter = enemy.GetComponent<GameCharacter>();
			if(enemyCharacter != null) {
				enemyCharacter.CharacterInput.SwitchToScriptedMode();
			}
		}
		
		// Only direct children of objectsRoot are scanned. A child that is itself a BreakableProp
		// gets the handler and skips the Windows lookup. Otherwise each direct child of its
		// "Windows" child that has a BreakableProp gets it. Each handler sets GLASS_BREAK_COUNT to
		// 1 when that prop raises OnDestroy.
		foreach(Transform offscreen in mapEngine.objectsRoot.transform) {
			BreakableProp tempProp = offscreen.GetComponent<BreakableProp>();
			if(tempProp != null) {
				tempProp.OnDestroy += delegate {
					StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
				};
				continue;
			}
			if(offscreen.Find("Windows") != null) {
				foreach(Transform window in offscreen.Find("Windows")) {
					tempProp = window.GetComponent<BreakableProp>();
					if(tempProp != null) {
						tempProp.OnDestroy += delegate {
							StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
						};
					}
				}
			}
		}
		
		yield return null;
	}
	
	IEnumerator Arrival()
	{
		EnableCameraCursorTarget(false);
		// A camera centred at the bounds' minimum plus the view's half-size puts the bottom-left
		// corner of the view on the bottom-left corner of the background.
		mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));
		// Keeps the platform's x and z and puts it 4.45 units below the top edge of the camera
		// view.
		scriptedObjects["platform"].transform.position = new Vector3(scriptedObjects["platform"].transform.position.x, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.y - 4.45f, scriptedObjects["platform"].transform.position.z);
		// Captured once so the camera follows the rising platform at the same vertical distance.
		float cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2);
		// Order 1 while the player stands on the platform; it drops to 0 partway through the climb
		// off.
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
		if(!playerCharacter.CharacterInput.GunDrawn) playerCharacter.CharacterInput.DrawGun();
		
		// The player is pinned to the platform at offset (-0.175, 0.2) every frame. The body runs
		// at least once and stops on the first frame the platform's y reaches -3.6.
		do
		{
			scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
			playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f, 0.2f, 0);
			mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y + cameraOffset));
			yield return null;
		} while (scriptedObjects["platform"].transform.position.y < -3.6f);
			
		MusicPlayer.instance.ChangeMusicPart(4, true);
		
		if(!playerCharacter.CharacterInput.GunDrawn) playerCharacter.CharacterInput.DrawGun();
		
		float elapsed = 0.0f;
		// Waits at most two seconds for the draw to complete, so the shots below fire even if
		// GunDrawn never turns true.
		while(!playerCharacter.CharacterInput.GunDrawn && elapsed < 2.0f) {
			elapsed += Time.deltaTime;
			yield return null;
		}
		
		// Four pistol shots at targets 0.5 above the player, with x offsets -0.1, -0.05, 0 and
		// 0.05, fired 0.1 seconds apart.
		for(int i = 0; i < 4; i++)
		{
			ShootToPoint(playerCharacter.CharacterInput, null, playerCharacter.transform.position + new Vector3(-0.1f + 0.05f * i, 0.5f, 0), BulletManager.BulletType.Pistol);
			yield return new WaitForSeconds(0.1f);
		}
			
		yield return new WaitForSeconds(0.6f);
		
		float startingY = playerCharacter.CharacterInput.FootPosition.y;
		elapsed = 0.0f;
		
		playerCharacter.CharacterInput.currentAxis = Vector3.up;
		// Foot collision is off during the climb and is re-enabled only after the feet have been
		// placed.
		playerCharacter.CharacterInput.EnableFootCollision(false);
		playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
		playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1.0f);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0.0f);
		
		// Ends when the feet have risen 0.5 or after four seconds. Sorting order drops to 0 once
		// they have risen 0.375.
		while(playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f && elapsed < 4.0f) {

			playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
			playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
			if(playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0) {
				if(playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.375f) {
					playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
					playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
				}
			}
			
			elapsed += Time.deltaTime;
			yield return null;
		}
		
		if(playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f) {
			// Places the feet exactly at startingY + 0.5 by adding the transform-to-foot gap. For
			// example, start 1.0, transform 2.0 and feet 1.6 give a new y of 1.5 + 0.4 = 1.9.
			playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY + 0.5f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y),  playerCharacter.transform.position.z);
		}
		
		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
		playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
		
		// Not awaited: at -1.5 per second the mask goes from fully opaque to clear in about 0.67
		// seconds while the script continues.
		StartCoroutine(MaskFade(-1.5f));
		
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;

		playerCharacter.CharacterInput.EnableFootCollision(true);
		
		foreach(GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
			GameCharacter enemyCharacter = enemy.GetComponent<GameCharacter>();
			if(enemyCharacter != null) {
				enemyCharacter.CharacterInput.RestoreFromScriptedMode();
			}
		}
		
		playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(0.75f, 0.75f, 0));
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		EnableCameraCursorTarget(true, true);
		yield return null;
	}
	
	IEnumerator Depart()
	{
		MusicPlayer.instance.ChangeMusicPart(3, true);
		
		// Size is set before center, so the rect ends up 1x1 around platform + (-0.1, 0.5); in the
		// other order the size change would move the center.
		Rect activationArea = new Rect()
		{
			size = new Vector2(1.0f, 1.0f),
			center = scriptedObjects["platform"].transform.position + new Vector3(-0.1f, 0.5f, 0),
		};
		
		PooledObject downArrow = null;
		PooledObject leftArrow = null;

		// Polls each frame until the feet enter the rect. Right of x = 0 a west arrow is shown,
		// otherwise a south arrow above the rect. The two references only record which arrow is
		// up, since HideTempArrow takes no argument.
		while (activationArea.Contains(playerCharacter.CharacterInput.FootPosition) == false)
		{
			if(playerCharacter.transform.position.x > 0) {
				if(downArrow != null) {
					Tutorial.instance.HideTempArrow();
					downArrow = null;
				}
				if(leftArrow == null) {
					leftArrow = Tutorial.instance.ShowTempArrow(new Vector2(0, 0.5f), WarpZone.FixedOutboundDirection.West);
				}
			}
			else {
				if(leftArrow != null) {
					Tutorial.instance.HideTempArrow();
					leftArrow = null;
				}
				if(downArrow == null) {
					downArrow = Tutorial.instance.ShowTempArrow(activationArea.center + new Vector2(-0.1f, 0.3f), WarpZone.FixedOutboundDirection.South);
				}
			}
			yield return null;
		}
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 3 / 2);
		
		bool wait = true;

		// GoTo calls the callback on completion; wait is polled each frame until then.
		GoTo(playerCharacter, (activationArea.center + new Vector2(-0.1f, 0)), true, 2.0f, () => { wait = false; });
		while(wait) {
			yield return null;
		}
		Tutorial.instance.HideTempArrow();
		
		yield return new WaitForSeconds(0.6f);
		
		float startingY = playerCharacter.CharacterInput.FootPosition.y;
		float elapsed = 0.0f;

		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 3 / 2);
		playerCharacter.CharacterInput.EnableFootCollision(false);
		
		// Ends after a 0.7 drop or four seconds. Until the feet drop 0.21 the axis is half
		// strength downward. After that, any frame where IsVaulting is false replays the vault and
		// sets a full downward axis.
		while(startingY - playerCharacter.CharacterInput.FootPosition.y < 0.7f && elapsed < 4.0f) {
			
			if(startingY - playerCharacter.CharacterInput.FootPosition.y >= 0.21f && playerCharacter.CharacterInput.IsVaulting == false) {
				playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
				playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
				playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1.0f);
				playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0.0f);
				playerCharacter.CharacterInput.currentAxis = Vector3.down;
				playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
				playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
			}
			else {
				playerCharacter.CharacterInput.currentAxis = Vector3.down * 0.5f;
			}
			
			if(playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 1) {
				// Returns to order 1 once the feet are within 0.05 above the platform's origin.
				if(playerCharacter.CharacterInput.FootPosition.y <= scriptedObjects["platform"].transform.position.y + 0.05f) {
					playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
					playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
				}
			}
			
			elapsed += Time.deltaTime;
			yield return null;
		}
		
		if(startingY - playerCharacter.CharacterInput.FootPosition.y <= 0.7f) {
			// Mirrors the climb snap: places the feet exactly 0.7 below where the descent started.
			playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY - 0.7f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y), playerCharacter.transform.position.z);
		}
		
		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
		playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
		
		StartCoroutine(MaskFade(1.5f));
		
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;

		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2);

		EnableCameraCursorTarget(false);
		
		// The player's offset from the platform is kept for the ride, so they rise with it from
		// wherever the descent left them.
		Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;
		
		startingY = scriptedObjects["platform"].transform.position.y;
		elapsed = 0;
		bool fadingOut = false;
		// The platform rises 3 units, about three seconds at speed 1. The black overlay is
		// requested once, after the first second. The camera targets one unit below the platform.
		do
		{
			elapsed += Time.deltaTime;
			if(fadingOut == false && elapsed > 1.0f) {
				fadingOut = true;
				GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1);
			}
			
			scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
			playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset;
			mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y - 1));
			yield return null;
		} while (scriptedObjects["platform"].transform.position.y < startingY + 3.0f);
			
	}
	
	/// <summary>
	/// The sign of speed picks the direction, and a speed of zero returns at once. Alpha is not
	/// clamped, so the last step can pass 1 or 0 slightly. RGB is always reset to white, and the
	/// cable, when present, copies the mask colour each frame.
	/// </summary>
	IEnumerator MaskFade(float speed)
	{
		SpriteRenderer maskRenderer = scriptedObjects["mask"].GetComponent<SpriteRenderer>();
		SpriteRenderer cableRenderer = null;
		
		if(scriptedObjects["platform"].transform.Find("Cable") != null) {
			cableRenderer = scriptedObjects["platform"].transform.Find("Cable").GetComponent<SpriteRenderer>();
		}
		
		while((speed > 0 && maskRenderer.color.a < 1.0f) || (speed < 0 && maskRenderer.color.a > 0.0f))
		{
			maskRenderer.color = new Color(1, 1, 1, maskRenderer.color.a + Time.deltaTime * speed);
			if(cableRenderer != null) cableRenderer.color = maskRenderer.color;
			yield return null;
		}
	}
}
