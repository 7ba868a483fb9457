/*
 * Plays a scripted room: the player rides a platform up into view, vaults off it, fights the
 * enemies, then vaults back onto the platform and rides it out before warping to
 * nextLevelDescriptor. Start runs the phases strictly in order, each nested coroutine finishing
 * before the next begins. InitialSetup fills scriptedObjects with the "platform" and "mask"
 * objects that Arrival, Depart and MaskFade all read, and puts every enemy in scripted mode until
 * Arrival releases them. MaskFade runs alongside the vaults as its own coroutine, fading the mask
 * and the platform's optional Cable child together.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Rewired;
using StatsAndAchievements;

/// <summary>
/// Pirellone: the player arrives on a rising platform, clears the enemies and leaves on it
/// </summary>
public class SceneScript_e1_l6_6_pirellone : SceneScript {
    /// <summary>
    /// This controls how fast the platform moves
    /// </summary>
    private const float PLATFORM_SPEED = 1f;
	
    /// <summary>
    /// The level loader description.
    /// </summary>
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	
	#region ScriptRoutines
	/// <summary>
	/// Each yield return waits for the nested coroutine to end, so the warp only fires after the
	/// departure ride has finished.
	/// </summary>
	private IEnumerator Start() {
        yield return base.Initialize(Globals.SceneType.FootScene);
	    yield return Arrival();
        yield return WaitEnemyClear();
        yield return Depart();
        SessionManagement.GameFlow.SimulateWarp(nextLevelDescriptor);
	}
	#endregion
	#region IEnumerators
    #region JumpSequence
	/// <summary>
	/// The arrival on the platform
	/// </summary>
	private IEnumerator Arrival() {
        EnableCameraCursorTarget(false, false);
        // Snaps the camera so the view's lower-left corner sits on the background's lower-left
        // corner: centre = min + extents, e.g. min (-10, -6) with extents (4, 3) gives (-6, -3).
        mapEngine.SnapToPosition(new Vector2(
                mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x,
                mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y
                ), false, false);
        // Places the platform 4.45 below the top of the view; with a view top of 0 it starts at
        // -4.45, below the -3.6 stop height, so the ride below lasts about 0.85 s at speed 1.
        scriptedObjects["platform"].transform.position = new Vector3(scriptedObjects["platform"].transform.position.x,
                                                                    GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.y - 4.45f,
                                                                    scriptedObjects["platform"].transform.position.z);
        // Fixed gap between camera and platform, kept constant while the platform rises so the
        // camera follows it.
        float cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // 90 degrees converted to radians; the same conversion is used for 270 in Depart.
        playerCharacter.CharacterInput.SetLookingDirection((Mathf.PI / 180) * 90, false);
        // Sorting order 1 during the ride; it drops to 0 once the vault off the platform is three
        // quarters done.
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        if (!playerCharacter.CharacterInput.GunDrawn)
            playerCharacter.CharacterInput.DrawGun();

        // do-while runs at least one frame even if the platform already starts at or above -3.6;
        // the player is pinned at (-0.175, 0.2) from it every frame.
        do
        {
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f,
                                                                                                        0.2f, 0);
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x,
                                            scriptedObjects["platform"].transform.position.y + cameraOffset));
            yield return null;
        }
        while (scriptedObjects["platform"].transform.position.y < -3.6f);

        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(4);

        // Retries DrawGun, then waits up to 2 s for GunDrawn so a draw that never completes cannot
        // stall the scene.
        if (!playerCharacter.CharacterInput.GunDrawn)
            playerCharacter.CharacterInput.DrawGun();

        float elapsed = 0f;
        while (!playerCharacter.CharacterInput.GunDrawn && elapsed < 2f)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Four pistol shots 0.1 s apart at points 0.5 above the player, x offsets -0.1, -0.05, 0
        // and 0.05.
        for (int i = 0; i < 4; ++i) {
            ShootToPoint(playerCharacter.CharacterInput, null,
                playerCharacter.transform.position + new Vector3(-0.1f + 0.05f * i, 0.5f, 0), BulletManager.BulletType.Pistol, true);
            yield return new WaitForSeconds(0.1f);
        }

        yield return new WaitForSeconds(0.6f);

        // The vault ends when the feet have risen 0.5 above startingY or after 4 s; foot collision
        // stays off until it ends.
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        elapsed = 0f;

        playerCharacter.CharacterInput.currentAxis = Vector3.up;
        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
        playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0);
        while
        (
            playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f &&
            elapsed < 4f
        )
        {
            playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
            playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            // At 0.375 (0.5 × 0.75) of rise the player switches to order 0; the != 0 check makes
            // this happen once.
            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0)
            {
                if (playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.5f * 0.75f)
                {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
                }
            }

            elapsed += Time.deltaTime;
            yield return null;
        }
        // Covers the timeout case by snapping the feet to exactly startingY + 0.5 while keeping
        // the transform-to-foot gap: startingY 1, transform y 1.3, foot y 1.2 gives y = 1.5 + 0.1
        // = 1.6.
        if (playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f)
        {
            playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x,
                    startingY + 0.5f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y),
                    playerCharacter.transform.position.z);
        }
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        // Started, not awaited: the mask fades to alpha 0 at 1.5 per second (about 0.67 s) while
        // control returns to the player.
        StartCoroutine(MaskFade(-1.5f));

        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;

        playerCharacter.CharacterInput.EnableFootCollision(true);

        // Releases the enemies held in scripted mode since InitialSetup, so combat only starts
        // once the player has landed.
        foreach (GameObject enemyObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            GameCharacter character = enemyObject.GetComponent<GameCharacter>();
            if (character != null)
                character.CharacterInput.RestoreFromScriptedMode();
        }

        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(0.75f, 0.75f, 0));
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget(true, true);

		yield return null;
	}

    /// <summary>
    /// The departure from the room
    /// </summary>
    private IEnumerator Depart() {
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(3);

		// Size is assigned before center, so setting center moves the 1×1 square without resizing
		// it; the Vector3 sum converts to Vector2, dropping z.
		Rect activationArea = new Rect() { 
			size = new Vector2(1, 1), 
            center = scriptedObjects["platform"].transform.position + new Vector3(-0.1f, 0.5f, 0)
		};
		
        PooledObject downArrow = null;
        PooledObject rightArrow = null;
        // Guides the player with one temporary arrow at a time: above y 1.25 an east arrow,
        // otherwise a south arrow near the area; the old arrow is hidden before the other is
        // shown.
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            if (playerCharacter.transform.position.y > 1.25f)
            {
                if (downArrow != null)
                {
                    SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();
                    downArrow = null;
                }
                if (rightArrow == null)
                    rightArrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(new Vector2(0, 0.5f), WarpZone.FixedOutboundDirection.East);
            }
            else
            {
                if (rightArrow != null)
                {
                    SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();
                    rightArrow = null;
                }
                if (downArrow == null)
                    downArrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(activationArea.center + new Vector2(-0.1f, 0.3f), WarpZone.FixedOutboundDirection.South);
            }
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection((Mathf.PI / 180) * 270, false);
        // GoTo reports arrival through the callback, which clears wait; the loop polls it each
        // frame.
        bool wait = true;
        GoTo(playerCharacter, activationArea.center + new Vector2(-0.1f, 0), true, 2, delegate()
        {
            wait = false;
        });
        while (wait)
            yield return null;
        SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();

        yield return new WaitForSeconds(0.6f);

        // Mirror of the arrival vault, downward: ends after a 0.7 drop or 4 s.
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        float elapsed = 0f;

        playerCharacter.CharacterInput.SetLookingDirection((Mathf.PI / 180) * 270, false);
        playerCharacter.CharacterInput.EnableFootCollision(false);
        while
        (
            startingY - playerCharacter.CharacterInput.FootPosition.y < 0.7f &&
            elapsed < 4f
        )
        {
            // The first 0.21 (0.7 × 0.3) of the drop uses half the downward axis; after that, if
            // not yet vaulting, the vault animation starts with the full axis.
            if (startingY - playerCharacter.CharacterInput.FootPosition.y >= 0.7f * 0.3f && !playerCharacter.CharacterInput.IsVaulting)
            {
                playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
                playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0);
                playerCharacter.CharacterInput.currentAxis = Vector3.down;
                playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
                playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            }
            else
            {
                playerCharacter.CharacterInput.currentAxis = Vector3.down * 0.5f;
            }

            // Once the feet are within 0.05 above the platform's position, the player returns to
            // order 1 so it draws as on the platform.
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
        // Timeout fallback: places the feet exactly 0.7 below startingY, keeping the
        // transform-to-foot gap as in Arrival.
        if (startingY - playerCharacter.CharacterInput.FootPosition.y <= 0.7f)
        {
            playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x,
                    startingY - 0.7f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y),
                    playerCharacter.transform.position.z);
        }
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        // Fades the mask back to alpha 1 in parallel, the reverse of the arrival fade.
        StartCoroutine(MaskFade(1.5f));

        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        playerCharacter.CharacterInput.SetLookingDirection((Mathf.PI / 180) * 90, false);

        EnableCameraCursorTarget(false, false);

        // Offset captured once so the player keeps its landing spot on the platform throughout the
        // ride.
        Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;
        startingY = scriptedObjects["platform"].transform.position.y;
        elapsed = 0f;
        bool fadingOut = false;
        // Rises 3 units at speed 1, about 3 s; the black overlay is requested once after 1 s,
        // guarded by fadingOut, while the camera aims 1 below the platform.
        do
        {
            elapsed += Time.deltaTime;
            if (!fadingOut && elapsed > 1f) {
                fadingOut = true;
                SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
            }

            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset;
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, 
                                            scriptedObjects["platform"].transform.position.y - 1));
            yield return null;
        }
        while (scriptedObjects["platform"].transform.position.y < startingY + 3f);
	}

    /// <summary>
    /// The mask fade.
    /// </summary>
    /// <returns>The fade.</returns>
    /// <param name="speed">Speed.</param>
    private IEnumerator MaskFade(float speed) {
        // The Cable child is optional; when present it copies the mask colour each frame.
        SpriteRenderer maskRenderer = scriptedObjects["mask"].GetComponent<SpriteRenderer>();
        SpriteRenderer cableRenderer = null;

        if (scriptedObjects["platform"].transform.Find("Cable") != null) {
            cableRenderer = scriptedObjects["platform"].transform.Find("Cable").GetComponent<SpriteRenderer>();
        }

        // speed > 0 fades in until alpha reaches 1, speed < 0 fades out until alpha reaches 0, and
        // speed 0 exits at once; alpha is not clamped, so the last step can pass slightly beyond
        // the bound.
        while ((speed > 0 && maskRenderer.color.a < 1) ||
               (speed < 0 && maskRenderer.color.a > 0)) {
            // Colour is forced to white, so only alpha is animated.
            maskRenderer.color = new Color(1, 1, 1, maskRenderer.color.a + Time.deltaTime * speed);
            if (cableRenderer != null)
                cableRenderer.color = maskRenderer.color;
            yield return null;
        }
    }
    #endregion
    /// <summary>
    /// The script initial setup
    /// </summary>
    protected override IEnumerator InitialSetup() {
		// Fills scriptedObjects with the two keys the other coroutines index directly.
		FindObjectsByName(new string[]{"mask", "platform"});

		scriptedObjects["platform"].GetComponent<MapObject>().footArea.enabled = false;		
        scriptedObjects["platform"].GetComponent<MapObjectBehaviour>().heightOffset = 10;

        // Enemies stay in scripted mode until Arrival restores them after the player has vaulted
        // off the platform.
        foreach (GameObject enemyObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            GameCharacter character = enemyObject.GetComponent<GameCharacter>();
            if (character != null)
                character.CharacterInput.SwitchToScriptedMode();
        }
        
        // Only direct children of objectsRoot are checked, plus one level under a child named
        // "Windows"; a child that is itself breakable skips the Windows search.
        foreach (Transform objectTransform in mapEngine.objectsRoot.transform)
		{
            BreakableProp breakable = objectTransform.GetComponent<BreakableProp>();
            if (breakable != null)
			{
                // Each destroyed breakable reports GLASS_BREAK_COUNT to StatsManager with value 1
                // and both flags true.
                breakable.OnDestroy += delegate()
				{
                    StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1, true, true);
                };
            }
            else if(objectTransform.Find("Windows") != null)
            {
                foreach(Transform window in objectTransform.Find("Windows"))
                {
                    breakable = window.GetComponent<BreakableProp>();
                    if (breakable != null)
                    {
                        breakable.OnDestroy += delegate ()
                        {
                            StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1, true, true);
                        };
                    }
                }
            }
		}

        yield return null;
	}
    #endregion
}
