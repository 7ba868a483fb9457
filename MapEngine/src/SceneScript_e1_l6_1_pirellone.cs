/*
 * Scripts a level in which the player rides a rising platform into view, climbs off, fights until
 * enemies are cleared, then climbs back on and rides up out of view before warping to the level in
 * nextLevelDescriptor. Start awaits base initialization, Arrival, WaitEnemyClear and Depart in
 * that order, so each stage begins only when the previous coroutine ends. Arrival, Depart and
 * MaskFade share the "platform" and "mask" entries of scriptedObjects, which InitialSetup requests
 * by name. Enemies are held in scripted mode from InitialSetup until the player has climbed off
 * the platform in Arrival.
 */
using UnityEngine;
using System.Collections;
using Globals;

public class SceneScript_e1_l6_1_pirellone : SceneScript
{
    /// <summary>
    /// Rise rate of the platform in world units per second, because both ride loops multiply it by
    /// Time.deltaTime.
    /// </summary>
    const float PLATFORM_SPEED = 1f;
	/// <summary>
	/// Passed to SimulateWarp once Depart has finished.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	/// <summary>
	/// Unity runs an IEnumerator Start as a coroutine, and each yielded IEnumerator here is run to
	/// completion before the next line.
	/// </summary>
	IEnumerator Start()
	{
		 yield return base.Initialize(SceneType.FootScene);

		yield return Arrival();

		yield return WaitEnemyClear();

		yield return Depart();

        SessionManagement.GameFlow.SimulateWarp(nextLevelDescriptor);
	
	}
	protected override IEnumerator InitialSetup()
	{
		FindObjectsByName(new string[] {"mask","platform"});
		// The platform's foot area is switched off and its height offset set to 10 before either
		// ride loop moves it.
		scriptedObjects["platform"].GetComponent<MapObject>().footArea.enabled = false;
		scriptedObjects["platform"].GetComponent<MapObjectBehaviour>().heightOffset = 10;
		
		// Enemies are switched to scripted mode here and only restored near the end of Arrival,
		// after the player has climbed off the platform.
		foreach (GameObject enemyObject in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
		{
			GameCharacter gameCharacter = enemyObject.GetComponent<GameCharacter>();
			if (gameCharacter != null)
				gameCharacter.CharacterInput.SwitchToScriptedMode();
		}

		// Only direct children of objectsRoot are checked, plus the direct children of a child's
		// "Windows" transform when that child has no BreakableProp itself; each such prop calls
		// SetStat for GLASS_BREAK_COUNT with 1 when destroyed.
		foreach (Transform childObject in mapEngine.objectsRoot.transform)
		{
			BreakableProp breakableProp = childObject.GetComponent<BreakableProp>();
			
			if (breakableProp != null)
			{
				breakableProp.OnDestroy += () =>
				{
					StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
				};
			}
			else if (childObject.Find("Windows") != null)
			{
				foreach (Transform windowProp in childObject.Find("Windows"))
				{
					breakableProp = windowProp.GetComponent<BreakableProp>();
					
					if (breakableProp != null)
					{
						breakableProp.OnDestroy += () =>
						{
							StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
						};
					}
				}
			}
		}

		// A single yield is enough to make this method an iterator that finishes after one frame.
		yield return null;
	}
	IEnumerator Arrival()
	{
		EnableCameraCursorTarget(false,false);

		// Camera centre = background minimum + view extents, which puts the view's lower-left
		// corner on the background's; with min (-10,-8) and extents (4,3) it snaps to (-6,-5).
		mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + mapEngine.MapCamera.OrthographicBounds().extents.x,mapEngine.backgroundBounds.bounds.min.y + mapEngine.MapCamera.OrthographicBounds().extents.y),false,false);

		// The platform starts 4.45 below the top of the view, and cameraOffset keeps that
		// camera-to-platform gap while it rises.
		scriptedObjects["platform"].transform.position = new Vector3(scriptedObjects["platform"].transform.position.x,mapEngine.MapCamera.OrthographicBounds().max.y - 4.45f, scriptedObjects["platform"].transform.position.z);
		
		float cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();		
		playerCharacter.CharacterInput.SetLookingDirection((float)(System.Math.PI/2),false);

		// Sorting order 1 is used while the player stands on the platform; it drops to 0 once the
		// climb-off has risen 0.375, and Depart sets it back to 1.
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
		if (!playerCharacter.CharacterInput.GunDrawn)
			playerCharacter.CharacterInput.DrawGun();
		
		
		// Runs at least one frame even if the platform already starts above -3.6; each frame the
		// player is pinned 0.175 left of and 0.2 above the platform, and the camera target follows
		// at cameraOffset.
		do
		{			
			scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
			playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f,0.2f,0);
			mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x,scriptedObjects["platform"].transform.position.y + cameraOffset));
			yield return null;
		}
		while (scriptedObjects["platform"].transform.position.y < -3.6f);
		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(4,true);
		
		if (!playerCharacter.CharacterInput.GunDrawn)
			playerCharacter.CharacterInput.DrawGun();

		// The wait is capped at 2 seconds so the scene continues even if GunDrawn never turns
		// true.
		float elapsed = 0;
		while (!playerCharacter.CharacterInput.GunDrawn && elapsed < 2)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}
		
		// Four shots, 0.1 s apart, at points 0.5 above the player with x offsets -0.1, -0.05, 0
		// and 0.05.
		for (int i=0;i<4;i++)
		{
			ShootToPoint(playerCharacter.CharacterInput, null, playerCharacter.transform.position + new Vector3 (-0.1f + 0.05f * i, 0.5f, 0), BulletManager.BulletType.Pistol, true);
			yield return new WaitForSeconds(0.1f);
		}
		yield return new WaitForSeconds(0.6f);
		
		float startingY = playerCharacter.CharacterInput.FootPosition.y;
		elapsed = 0;

		playerCharacter.CharacterInput.currentAxis = Vector3.up;
		// Foot collision is off so the feet can pass the platform edge; the loop ends once the
		// feet are 0.5 above startingY or after 4 seconds.
		playerCharacter.CharacterInput.EnableFootCollision(false);

		//Vaulting UP
		playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Vaulting,0);
		playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Vaulting,1);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(1,1);
		playerCharacter.CharacterInput.Animator.SetLayerWeight(2,0);
		while (playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f && elapsed < 4)
		{
			playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.ContinueVault,true);
			playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed,true);			
			
			// The sorting order changes once, at the first frame the rise reaches 0.375.
			if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0)
			{
				if (playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.375f)
				{
					playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
					playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;	
				}
			}
			elapsed += Time.deltaTime;
			yield return null;
		}

		// Places the feet exactly 0.5 above startingY while keeping the transform-to-feet offset:
		// with startingY 1.0, transform y 1.3 and feet 1.2, y becomes 1.0 + 0.5 + 0.1 = 1.6.
		if (playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f)
			playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x,startingY + 0.5f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y),playerCharacter.transform.position.z);

		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.ContinueVault,false);
		playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed,false);
		// Not awaited; alpha falls 1.5 per second, so a fully opaque mask clears in about 0.67 s
		// while the rest of Arrival continues.
		StartCoroutine(MaskFade(-1.5f));		
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
		playerCharacter.CharacterInput.EnableFootCollision(true);
		
		foreach (GameObject enemyObject in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
		{
			GameCharacter gameCharacter = enemyObject.GetComponent<GameCharacter>();
			if (gameCharacter != null)
				gameCharacter.CharacterInput.RestoreFromScriptedMode();
		}
		
		playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(0.75f,0.75f,0));
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		
		EnableCameraCursorTarget();
		
		yield return null;
	}
	
	/// <summary>
	/// Waits for the player to step into a 1x1 area on the platform, climbs them down onto it, then
	/// raises the platform 3 units while the screen fades to black.
	/// </summary>
	IEnumerator Depart()
	{
		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(3, true);

		// Size must be set before center, because Rect's center setter places the corner using the
		// current width and height.
		Rect activationArea = new Rect()
		{
			size = new Vector2(1,1),
			center = scriptedObjects["platform"].transform.position + new Vector3(-0.1f, 0.4f, 0)
		};

		PooledObject downArrow = null;
		PooledObject leftArrow = null;
		// At most one hint arrow is shown at a time: a west arrow while the player's x is above 0,
		// otherwise a south arrow over the area, and the null checks make ShowTempArrow run only
		// when the side changes.
		while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
		{
			if (playerCharacter.transform.position.x > 0)
			{
				if (downArrow != null)
				{
					SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();
					downArrow = null;
				}
				if (leftArrow == null)
					leftArrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(new Vector2(0,0.5f), WarpZone.FixedOutboundDirection.West);
			}
			else
			{
				if (leftArrow != null)
				{
					SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();
					leftArrow = null;
				}
				if (downArrow == null)
					downArrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(activationArea.center + new Vector2(-0.1f, 0.3f), WarpZone.FixedOutboundDirection.South);
			}
			yield return null;
		}		
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection((float)(System.Math.PI*1.5),false);
		
		bool wait = true;

		// GoTo reports arrival through the callback, and the loop polls the captured flag each
		// frame.
		GoTo(playerCharacter, activationArea.center + new Vector2(-0.1f, 0), true, 2f, ()=>{wait = false;}); 
		while (wait)
			yield return null;

		SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();

		yield return new WaitForSeconds(0.6f);
		
		// The loop ends once the feet are 0.7 below startingY or after 4 seconds.
		float startingY = playerCharacter.CharacterInput.FootPosition.y;
		
		float elapsed = 0;

		playerCharacter.CharacterInput.SetLookingDirection((float)(System.Math.PI*1.5),false);
		playerCharacter.CharacterInput.EnableFootCollision(false);
		while (startingY - playerCharacter.CharacterInput.FootPosition.y < 0.7f && elapsed < 4)
		{						
			// The vault animation starts, with a full downward axis, on a frame when the drop is
			// at least 0.21 and no vault is running; on every other frame the axis is
			// half-strength downward.
			if (startingY - playerCharacter.CharacterInput.FootPosition.y >= 0.21000001f && !playerCharacter.CharacterInput.IsVaulting)
			{
				playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Vaulting,0);
				playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Vaulting,1);
				playerCharacter.CharacterInput.Animator.SetLayerWeight(1,1);
				playerCharacter.CharacterInput.Animator.SetLayerWeight(2,0);
				playerCharacter.CharacterInput.currentAxis = Vector3.down;
				playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.ContinueVault,true);
				playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed,true);		
			}
			else
				playerCharacter.CharacterInput.currentAxis = Vector3.down * 0.5f;
				
			// Sorting order returns to 1 once the feet are within 0.05 above the platform origin,
			// or below it.
			if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 1)
			{
				if (playerCharacter.CharacterInput.FootPosition.y <= scriptedObjects["platform"].transform.position.y + 0.05f)
				{
					playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
					playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
				}
			}
			

			elapsed += Time.deltaTime;
			yield return null;
		}
		
		// Same snap as in Arrival: with startingY 2.0 and a transform 0.1 above the feet, y
		// becomes 2.0 - 0.7 + 0.1 = 1.4.
		if (startingY - playerCharacter.CharacterInput.FootPosition.y <= 0.7f)
			playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x,startingY - 0.7f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y),playerCharacter.transform.position.z);
		
		playerCharacter.CharacterInput.currentAxis = Vector3.zero;
		playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.ContinueVault,false);
		playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed,false);
		StartCoroutine(MaskFade(1.5f));		
		playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
		playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
		
		playerCharacter.CharacterInput.SetLookingDirection((float)(System.Math.PI/2),false);
		
		EnableCameraCursorTarget(false,false);
		
		// A Vector2 drops z, so after the cast back the player takes the platform's z.
		Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;
		
		startingY = scriptedObjects["platform"].transform.position.y;
		
		elapsed = 0f;
		// The black overlay is requested once, on the first frame after 1 second; the loop ends
		// after the platform has risen 3 units, about 3 seconds at PLATFORM_SPEED.
		bool fadingOut = false;
		do
		{
			elapsed += Time.deltaTime;
			if (!fadingOut && elapsed > 1f)
			{
				fadingOut = true;
				SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
			}
			
			scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
			playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset;
			// The camera target trails 1 unit below the platform.
			mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x,scriptedObjects["platform"].transform.position.y - 1f));
			yield return null;
		}while(scriptedObjects["platform"].transform.position.y < startingY + 3f);
	}

	/// <summary>
	/// Moves mask alpha by speed per second, toward 1 when speed is positive and toward 0 when
	/// negative; zero speed skips the loop, and the cable sprite, if the platform has a direct
	/// "Cable" child, copies the mask colour.
	/// </summary>
	IEnumerator MaskFade(float speed)
	{
		SpriteRenderer maskRenderer = scriptedObjects["mask"].GetComponent<SpriteRenderer>();
		SpriteRenderer cableRenderer = null;
		
		if (scriptedObjects["platform"].transform.Find("Cable") != null)
		{
			cableRenderer = scriptedObjects["platform"].transform.Find("Cable").GetComponent<SpriteRenderer>();
		}

		// && binds tighter than ||, so each speed sign is paired with its own alpha limit.
		while (speed > 0 && maskRenderer.color.a < 1 || speed < 0 && maskRenderer.color.a > 0)
		{
			// RGB is forced to white, so only alpha carries over between frames.
			maskRenderer.color = new Color(1,1,1,maskRenderer.color.a + Time.deltaTime * speed);
			if (cableRenderer != null)
				cableRenderer.color = maskRenderer.color;
			yield return null;
		}
	}	
}
