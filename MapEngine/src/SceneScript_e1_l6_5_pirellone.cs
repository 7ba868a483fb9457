/*
 * Scripts a level where the player rides a platform up into view, fights until the enemies are
 * cleared, then rides the platform back out and warps to the next level. Start runs three phases
 * strictly in order: Arrival lifts the player on the platform and vaults them off, WaitEnemyClear
 * blocks, and Depart guides the player back and lifts the platform away. All phases share the
 * "platform" and "mask" entries of scriptedObjects, and MaskFade fades the mask in or out
 * depending on the sign of its speed. Enemies stay in scripted mode from setup until the player
 * lands. Breakable props report a stat when destroyed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Globals;
using static Globals.AnimatorHashes;
using StatsAndAchievements;
using SessionManagement;

public class SceneScript_e1_l6_5_pirellone : SceneScript {

    /// <summary>
    /// Rise speed of the platform in world units per second, used by both ride loops.
    /// </summary>
    private const float PLATFORM_SPEED = 1f;

    /// <summary>
    /// Passed to GameFlow.SimulateWarp, which is reached only after Depart finishes.
    /// </summary>
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	/// <summary>
	/// Each yield return on a nested coroutine waits for it to complete, so the phases never
	/// overlap.
	/// </summary>
	IEnumerator Start () {
		yield return base.Initialize (SceneType.FootScene);
		
		// Play Scene
		yield return Arrival ();
		yield return WaitEnemyClear ();
		yield return Depart ();

        GameFlow.SimulateWarp(nextLevelDescriptor);
    }

    protected override IEnumerator InitialSetup() {
        // Every later lookup of "mask" and "platform" in scriptedObjects relies on these names
        // being registered here.
        FindObjectsByName(new string[] { "mask", "platform" });
        scriptedObjects["platform"].GetComponent<MapObject>().footArea.enabled = false;
        scriptedObjects["platform"].GetComponent<MapObjectBehaviour>().heightOffset = 10f;
        // Enemies are switched to scripted mode here and only restored near the end of Arrival,
        // after the player's vault.
        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY)) {
            GameCharacter component = enemy.GetComponent<GameCharacter>();
            if (component != null) {
                component.CharacterInput.SwitchToScriptedMode();
            }
        }
        // Only direct children of objectsRoot are scanned, plus one level under a child named
        // "Windows".
        foreach (Transform obj in mapEngine.objectsRoot.transform) {
            BreakableProp prop = obj.GetComponent<BreakableProp>();
            if (prop != null) {
                prop.OnDestroy += delegate {
                    StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
                };
            } else if (obj.Find("Windows") != null) {
                foreach (Transform window in obj.Find("Windows")) {
                    prop = window.GetComponent<BreakableProp>();
                    if (prop != null) {
                        prop.OnDestroy += delegate {
                            StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
                        };
                    }
                }
            }
        }
        yield return null;
	}

    private IEnumerator Arrival() {

        EnableCameraCursorTarget(false, false);

        // Centre = background min + half the camera extents, which puts the view's lower-left
        // corner on the background's lower-left corner.
        mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));

        // The platform starts 4.45 units below the top edge of the camera view.
        scriptedObjects["platform"].transform.position = new Vector3(scriptedObjects["platform"].transform.position.x, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.y - 4.45f, scriptedObjects["platform"].transform.position.z);
        // Keeps the camera's vertical gap to the platform constant while the ride loop follows it.
        float cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2);
        // Sorting order 1 keeps the player in front while on the platform; it drops to 0 partway
        // through the vault.
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        if (!playerCharacter.CharacterInput.GunDrawn) {
            playerCharacter.CharacterInput.DrawGun(null, false);
        }

        // As a do-while, this moves the platform at least one frame even if it already starts at
        // or above -3.6. Each frame the player is pinned at offset (-0.175, 0.2) from it.
        do {
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f, 0.2f, 0f);
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y + cameraOffset));
            yield return null;
        } while (scriptedObjects["platform"].transform.position.y < -3.6f);

        MusicPlayer.instance.ChangeMusicPart(4);

        // The draw is requested again, then the loop waits at most 2 seconds for GunDrawn.
        if (!playerCharacter.CharacterInput.GunDrawn) {
            playerCharacter.CharacterInput.DrawGun(null, false);
        }
        float elapsed = 0f;
        while (!playerCharacter.CharacterInput.GunDrawn && elapsed < 2f) {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Four shots 0.1 s apart at x offsets -0.1, -0.05, 0 and 0.05, each 0.5 above the player.
        for (int i = 0; i < 4; ++i) {
            ShootToPoint(playerCharacter.CharacterInput, null, playerCharacter.transform.position + new Vector3(-0.1f + 0.05f * i, 0.5f), BulletManager.BulletType.Pistol, true);
            yield return new WaitForSeconds(0.1f);
        }

        yield return new WaitForSeconds(0.6f);

        // Vault up: with foot collision off, the player is pushed upward until the feet rise 0.5
        // or 4 seconds pass.
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        elapsed = 0f;
        playerCharacter.CharacterInput.currentAxis = Vector3.up;
        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.CharacterInput.Animator.Play(CharacterAnimator.States.Vaulting, 0);
        playerCharacter.CharacterInput.Animator.Play(CharacterAnimator.States.Vaulting, 1);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1f);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0f);
        while (playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f && elapsed < 4f) {
            playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.ContinueVault, true);
            playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, true);
            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0) {
                // Switch to sorting order 0 once the feet have risen 0.375, which is 75% of the
                // 0.5 climb.
                if (playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.5f * 0.75f) {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
                }
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Sets the transform so the feet land exactly 0.5 above the start. Adding the
        // body-minus-feet gap converts foot height to transform height. Example: start 0, feet
        // 0.3, body 0.8 gives y = 0 + 0.5 + 0.5 = 1.0, putting the feet at 0.5.
        if (playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f) {
            playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY + 0.5f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y), playerCharacter.transform.position.z);
        }
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, false);
        // A negative speed fades the mask alpha toward 0. It runs as its own coroutine, so the
        // code below does not wait for it.
        StartCoroutine(MaskFade(-1.5f));
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
        playerCharacter.CharacterInput.EnableFootCollision(true);

        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY)) {
            GameCharacter component = enemy.GetComponent<GameCharacter>();
            if (component != null) {
                component.CharacterInput.RestoreFromScriptedMode();
            }
        }
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(0.75f, 0.75f, 0f));
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget(true, true);

        yield return null;
    }

    private IEnumerator Depart() {
        MusicPlayer.instance.ChangeMusicPart(3);

        // 1×1 area centred just above the platform; assigning a Vector3 to the Vector2 centre
        // drops z.
        Rect activationArea = new Rect() { size = new Vector2(1f, 1f), center = scriptedObjects["platform"].transform.position + new Vector3(-0.1f, 0.5f, 0f) };
        PooledObject downArrow = null, leftArrow = null;
        // While the player's x is above 0, a west arrow shows at (0, 0.5); otherwise a south arrow
        // shows over the area. Switching sides hides the current arrow first, so at most one is
        // shown.
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition)) {
            if (playerCharacter.transform.position.x > 0f) {
                if (downArrow != null) {
                    Tutorial.instance.HideTempArrow();
                    downArrow = null;
                }
                if (leftArrow == null) {
                    leftArrow = Tutorial.instance.ShowTempArrow(new Vector2(0f, 0.5f), WarpZone.FixedOutboundDirection.West);
                }

            } else {
                if (leftArrow != null) {
                    Tutorial.instance.HideTempArrow();
                    leftArrow = null;
                }
                if (downArrow == null) {
                    downArrow = Tutorial.instance.ShowTempArrow(activationArea.center + new Vector2(-0.1f, 0.3f), WarpZone.FixedOutboundDirection.South);
                }
            }
            yield return null;
        }
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(3f * Mathf.PI / 2);
        bool wait = true;
        // The completion callback clears wait, which the loop below polls every frame.
        GoTo(playerCharacter, activationArea.center + new Vector2(-0.1f, 0f), true, 2f, delegate {
            wait = false;
        });
        while (wait) {
            yield return null;
        }



        Tutorial.instance.HideTempArrow();
        yield return new WaitForSeconds(0.6f);

        // Descent target is 0.7 (0.5 × 1.4). For the first 0.21 (30%) the player is pushed at half
        // strength; after that the vault animation starts.
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        float elapsed = 0f;
        playerCharacter.CharacterInput.SetLookingDirection(3f * Mathf.PI / 2);
        playerCharacter.CharacterInput.EnableFootCollision(false);
        while (startingY - playerCharacter.CharacterInput.FootPosition.y < 0.5f * 1.4f && elapsed < 4f) {
            // The IsVaulting check keeps the vault state from being replayed every frame.
            if (startingY - playerCharacter.CharacterInput.FootPosition.y >= 0.5f * 1.4f * 0.3f && !playerCharacter.CharacterInput.IsVaulting) {
                playerCharacter.CharacterInput.Animator.Play(CharacterAnimator.States.Vaulting, 0);
                playerCharacter.CharacterInput.Animator.Play(CharacterAnimator.States.Vaulting, 1);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1f);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0f);
                playerCharacter.CharacterInput.currentAxis = Vector2.down;
                playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.ContinueVault, true);
                playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, true);
            } else {
                playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f;
            }
            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 1) {
                // Restores sorting order 1 once the feet are within 0.05 above the platform's
                // position.
                if (playerCharacter.CharacterInput.FootPosition.y <= scriptedObjects["platform"].transform.position.y + 0.05f) {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
                }
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Mirror of the arrival correction: the feet are placed exactly 0.7 below where the
        // descent began.
        if (startingY - playerCharacter.CharacterInput.FootPosition.y <= (0.5f * 1.4f)) {
            playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY - 0.5f * 1.4f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y), playerCharacter.transform.position.z);
        }
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(CharacterAnimator.Parameters.DuckingButtonPressed, false);
        // A positive speed fades the mask alpha up toward 1.
        StartCoroutine(MaskFade(1.5f));
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2);

        EnableCameraCursorTarget(false, false);

        // Captured once so the player keeps whatever position they landed at relative to the
        // platform during the ride.
        Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;

        startingY = scriptedObjects["platform"].transform.position.y;
        elapsed = 0f;
        bool fadingOut = false;
        // The platform rises 3 units from its current height, about 3 seconds at speed 1. The
        // black overlay starts once elapsed passes 1 second and is requested only once thanks to
        // fadingOut.
        do {
            elapsed += Time.deltaTime;
            if (!fadingOut && elapsed > 1f) {
                fadingOut = true;
                SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
            }
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset;
            // The camera target stays 1 unit below the platform while it rises.
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y - 1f));
            yield return null;
        } while (scriptedObjects["platform"].transform.position.y < startingY + 3f);

    }

    /// <summary>
    /// Alpha moves by speed per second until it passes 1 or 0; with speed 1.5 a full fade takes
    /// about two-thirds of a second. RGB is forced to white. A speed of 0 exits immediately.
    /// </summary>
    private IEnumerator MaskFade(float speed) {
        SpriteRenderer maskRenderer = scriptedObjects["mask"].GetComponent<SpriteRenderer>();
        SpriteRenderer cableRenderer = null;
        if (scriptedObjects["platform"].transform.Find("Cable") != null) {
            cableRenderer = scriptedObjects["platform"].transform.Find("Cable").GetComponent<SpriteRenderer>();
        }
        while (speed > 0f && maskRenderer.color.a < 1f
			|| speed < 0f && maskRenderer.color.a > 0f) {
            maskRenderer.color = new Color(1f, 1f, 1f, maskRenderer.color.a + Time.deltaTime * speed);
            if (cableRenderer != null) {
                // The platform's optional "Cable" child copies the mask colour each frame, so it
                // fades in step with the mask.
                cableRenderer.color = maskRenderer.color;
            }
            yield return null;
        }
    }
}
