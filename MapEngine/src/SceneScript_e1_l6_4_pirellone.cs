/*
 * Scripts a level as a fixed chain of coroutines: Start initializes a foot scene, plays the
 * arrival, waits for the enemies to be cleared, plays the departure and then warps to
 * nextLevelDescriptor. InitialSetup puts every enemy into scripted mode and hooks each breakable
 * glass prop to a stat. Arrival rides the player up on the "platform" object, fires a short volley
 * and vaults the player onto the rooftop before handing control back to enemies and player. Depart
 * guides the player back onto the platform with arrows, vaults them down and rides the platform up
 * under a black fade. MaskFade runs beside both to fade the "mask" sprite and the platform's
 * cable.
 */
using UnityEngine;
using System.Collections;
using SessionManagement;
using StatsAndAchievements;

public class SceneScript_e1_l6_4_pirellone : SceneScript {
    
    /// <summary>
    /// Distance per second that the platform moves in both ride loops; each frame it moves
    /// Time.deltaTime * PLATFORM_SPEED, so about 0.0167 units at 60 fps.
    /// </summary>
    private const float PLATFORM_SPEED = 1f;

    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
    
    /// <summary>
    /// Unity runs Start as a coroutine, so each step begins only when the one before it has
    /// finished; enemies stay scripted until the end of Arrival, so they are released before
    /// WaitEnemyClear starts.
    /// </summary>
    private IEnumerator Start() {
        yield return Initialize(Globals.SceneType.FootScene);
        yield return Arrival();
        yield return WaitEnemyClear();
        yield return Depart();
        // The warp happens only after Depart's ride loop has ended.
        GameFlow.SimulateWarp(nextLevelDescriptor);
    }

    protected override IEnumerator InitialSetup() {
        // Every later lookup of scriptedObjects uses the keys "mask" and "platform", so both names
        // are expected to be found here.
        FindObjectsByName(new string[] { "mask", "platform" });

        // The platform's foot area is disabled and its heightOffset is set to 10 before any
        // scripted movement.
        scriptedObjects["platform"].GetComponent<MapObject>().footArea.enabled = false;
        scriptedObjects["platform"].GetComponent<MapObjectBehaviour>().heightOffset = 10;

        // Switch enemies to scripted mode
        GameObject[] enemyObjects = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
        // Objects tagged as enemies but without a GameCharacter are skipped; the rest stay in
        // scripted mode until Arrival restores them after the rooftop vault, so they don't act
        // during the elevator ride.
        foreach (GameObject enemyObject in enemyObjects) {
            GameCharacter enemy = enemyObject.GetComponent<GameCharacter>();
            if (enemy != null) {
                enemy.CharacterInput.SwitchToScriptedMode();
            }
        }
        
        // Find glass objects for stat tracking
        foreach (Transform rootChild in mapEngine.objectsRoot.transform) {
            // Check if the object itself is a glass object
            BreakableProp prop = rootChild.GetComponent<BreakableProp>();
            // Only direct children of objectsRoot are checked; a child that is itself a
            // BreakableProp does not have its "Windows" child searched.
            if (prop != null) {
                // Register with stats tracking
                prop.OnDestroy += () => {
                    // Each destroyed prop passes the constant 1 to SetStat; what that value does
                    // to the stored count is up to StatsManager.
                    StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
                };
            } else {
                // Check if the child has windows that are glass objects
                Transform windows = rootChild.Find("Windows");
                
                // Find matches a direct child named "Windows", and only that child's direct
                // children are checked for props.
                if (windows != null) {
                    // Go through each window for stat tracking
                    foreach (Transform windowTransform in windows) {
                        prop = windowTransform.GetComponent<BreakableProp>();
                        if (prop != null) {
                            // Register with stats tracking
                            prop.OnDestroy += () => {
                                StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1);
                            };
                        }
                    }    
                }
            }
        }

        // Yielding once makes this a coroutine that ends on the next frame.
        yield return null;
    }

    private IEnumerator Arrival() {
        // Setup camera for arrival
        EnableCameraCursorTarget(false, false);
        // Places the camera so its lower-left corner sits on the background's lower-left corner:
        // for a background min of (-10, -8) and view extents of (6, 4), the camera snaps to (-4,
        // -4).
        mapEngine.SnapToPosition(new Vector2(
            mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x,
            mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y),
            false, false);
        
        // Make sure platform is in correct starting position
        scriptedObjects["platform"].transform.position = new Vector3(
            scriptedObjects["platform"].transform.position.x,
            GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.y - 4.45f,
            scriptedObjects["platform"].transform.position.z);

        // The platform was just placed 4.45 below the top of the view; this gap is kept so the
        // camera can follow at a fixed distance, e.g. camera y -4 and platform y -6 give an offset
        // of 2.
        float cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;

        // Setup player
        // -----------------
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // PI/2 makes the player face up, toward the rooftop.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);
        // Sorting order 1 is used while the player stands on the platform; the vault below lowers
        // it to 0, and Depart raises it again.
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        if (!playerCharacter.CharacterInput.GunDrawn) {
            playerCharacter.CharacterInput.DrawGun();
        }

        // Elevate - bring player with platform (riding up to y = -3.6)
        // --------------------------------------------
        do
        {
            // Move platform up
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
        
            // Move player to platform (riding)
            playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f, 0.2f, 0);
        
            // Move camera with platform
            mapEngine.SetTarget(new Vector2(
                mapEngine.MapCamera.transform.position.x, 
                scriptedObjects["platform"].transform.position.y + cameraOffset));
            
            // Being a do-while, the body runs at least once even if the platform already starts at
            // or above -3.6; the player is placed at a fixed offset from the platform each frame,
            // so riding does not depend on physics.
            yield return null;
        } while (scriptedObjects["platform"].transform.position.y < -3.6f);

        // Platform reached the level y position --> enable shooting
        MusicPlayer.instance.ChangeMusicPart(4, true);

        // Asks for the gun again in case the earlier draw has not finished yet.
        if (!playerCharacter.CharacterInput.GunDrawn) {
            playerCharacter.CharacterInput.DrawGun();
        }
        // wait until the gun is drawn to ensure animations normal playback speed is applied
        float elapsed = 0f;
        // Waits at most 2 seconds; if GunDrawn never turns true, the volley starts anyway.
        while (!playerCharacter.CharacterInput.GunDrawn && elapsed < 2f) {
            elapsed += Time.deltaTime;
            yield return null;
        }
        // Shoot multiple times upward
        for (int i = 0; i < 4; i++) {
            // Four shots aim 0.5 above the player, with x offsets of -0.1, -0.05, 0 and 0.05; with
            // the 0.1 s gaps and the 0.6 s pause the volley lasts about one second.
            ShootToPoint(playerCharacter.CharacterInput, null, 
                playerCharacter.transform.position + 0.5f * Vector3.up + new Vector3(-0.1f + 0.05f * i, 0f, 0f),
                BulletManager.BulletType.Pistol);
            yield return new WaitForSeconds(0.1f);
        }
        yield return new WaitForSeconds(0.6f);

        // Exit the platform to reach the rooftop
        // --------------------------------
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        elapsed = 0f;

        // An upward axis drives the vault up; foot collision is disabled first so the player can
        // cross the edge between platform and rooftop.
        playerCharacter.CharacterInput.currentAxis = Vector3.up;
        
        // Vaulting with foot collision disabled during movement
        playerCharacter.CharacterInput.EnableFootCollision(false);
        // The Vaulting state is played on layers 0 and 1, with layer 1 at full weight and layer 2
        // muted, for the whole climb.
        playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
        playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1f);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0f);

        // The climb ends when the feet have risen 0.5 or after 4 seconds, whichever comes first;
        // the vault booleans are set again each frame.
        while (playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f && elapsed < 4f) {
            playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
            playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);

            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0) {
                // The threshold is 0.25 * 1.5 = 0.375, so the renderers drop to order 0 once the
                // feet are 0.375 above the start.
                if (playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.25f * 1.5f) {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
                }
            }
            
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Ensure proper final positioning - snap to exact rooftop level
        if (playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f) {
            // exitCF adds the gap between transform and feet to the 0.5 target, so the feet land
            // exactly 0.5 above startingY: with startingY -3.4, transform y -3.0 and feet at -3.2,
            // exitCF is 0.7 and the new y is -2.7, which puts the feet at -2.9. It snaps only when
            // the climb is short or exact, not when it overshoots.
            float exitCF = 0.5f + playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y;
            playerCharacter.transform.position = new Vector3(
                playerCharacter.transform.position.x,
                startingY + exitCF,
                playerCharacter.transform.position.z);
        }
        
        // Complete transition to standing state
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        // Mask disappearing animation
        StartCoroutine(MaskFade(-1.5f));

        // Set again in case the 4 second timeout ended the climb before the 0.375 threshold.
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;

        // Foot collision comes back only after the position has been snapped onto the rooftop.
        playerCharacter.CharacterInput.EnableFootCollision(true);

        // Switch enemies back to normal mode
        GameObject[] enemyObjects = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
        foreach (GameObject enemyObject in enemyObjects) {
            GameCharacter enemy = enemyObject.GetComponent<GameCharacter>();
            if (enemy != null) {
                enemy.CharacterInput.RestoreFromScriptedMode();
            }
        }

        // Give player back control in advance
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(0.75f, 0.75f, 0f));
        // The player gets an up-right aim target, then player control and camera cursor tracking
        // are restored.
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget(true, true);

        yield return null;
    }

    private IEnumerator Depart() {
        MusicPlayer.instance.ChangeMusicPart(3, true);

        // Create activation area at exit
        Rect activationArea = new Rect() {
            size = new Vector2(1, 1),
            center = scriptedObjects["platform"].transform.position + new Vector3(-0.1f, 0.5f, 0)
        };
        
        // Each handle is null while its arrow is hidden; the exit area is a 1 by 1 rect centred at
        // the platform plus (-0.1, 0.5), and size is set before center so the rect ends up centred
        // there.
        PooledObject downArrow = null;
        PooledObject leftArrow = null;

        // Polls each frame until the feet enter the area: to the right of x = 0 a west arrow is
        // shown at (0, 0.5), otherwise a south arrow just above the area, with at most one arrow
        // on screen.
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition)) {
            if (playerCharacter.transform.position.x > 0) {
                if (downArrow != null) {
                    // HideTempArrow takes no handle, so it hides whichever arrow is current;
                    // clearing the handle lets the other arrow be shown.
                    Tutorial.instance.HideTempArrow();
                    downArrow = null;
                }
                if (leftArrow == null) {
                    leftArrow = Tutorial.instance.ShowTempArrow(new Vector2(0, 0.5f), WarpZone.FixedOutboundDirection.West);
                }
            }
            else {
                if (leftArrow != null) {
                    Tutorial.instance.HideTempArrow();
                    leftArrow = null;
                }
                if (downArrow == null) {
                    downArrow = Tutorial.instance.ShowTempArrow(
                        activationArea.center + new Vector2(-0.1f, 0.3f), WarpZone.FixedOutboundDirection.South);
                }
            }
            yield return null;
        }

        // Switch player to scripted mode for exit sequence
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // The lambda captures this flag, and the loop below waits until GoTo runs the callback.
        bool wait = true;
        GoTo(playerCharacter, activationArea.center + new Vector2(-0.1f, 0), true, 2f, () => {
            wait = false;
        });
        while (wait) {
            yield return null;
        }
        // Hides whichever arrow is still showing.
        Tutorial.instance.HideTempArrow();
        yield return new WaitForSeconds(0.6f);
        
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        float elapsed = 0f;
        // 3PI/2 faces down, toward the platform.
        playerCharacter.CharacterInput.SetLookingDirection(3 * Mathf.PI / 2);
        playerCharacter.CharacterInput.EnableFootCollision(false);

        // Exit going downward
        while (startingY - playerCharacter.CharacterInput.FootPosition.y < 0.7f && elapsed < 4f) {
            // Handle vaulting animation
            if (startingY - playerCharacter.CharacterInput.FootPosition.y >= 0.3f * 0.7f && !playerCharacter.CharacterInput.IsVaulting) {
                // Once the feet have dropped 0.3 * 0.7 = 0.21 and no vault is running, the vault
                // starts with a full downward axis; before that the player walks down at half
                // axis.
                playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
                playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1f);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0f);
                
                playerCharacter.CharacterInput.currentAxis = Vector3.down;
                
                playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
                playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            }
            else {
                playerCharacter.CharacterInput.currentAxis = 0.5f * Vector3.down;
            }

            
            // Make looking forward when reached platform level
            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 1) {
                // Order 1 is restored once the feet are within 0.05 of the platform's y.
                if (playerCharacter.CharacterInput.FootPosition.y <= scriptedObjects["platform"].transform.position.y + 0.05f) {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
                }
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Ensure proper final positioning - snap to exact platform level
        if (startingY - playerCharacter.CharacterInput.FootPosition.y <= 0.7f) {
            // Mirrors the rooftop snap: with startingY -2.9, transform y -2.7 and feet at -2.9,
            // exitCF is 0.5 and the new y is -3.4, which puts the feet at -3.6, 0.7 below the
            // start.
            float exitCF = 0.7f - playerCharacter.transform.position.y + playerCharacter.CharacterInput.FootPosition.y;
            playerCharacter.transform.position = new Vector3(
                playerCharacter.transform.position.x,
                startingY - exitCF,
                playerCharacter.transform.position.z);
        }
        
        // Complete transition to standing state
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        // At speed 1.5 the mask goes from alpha 0 to 1 in about 0.67 seconds, reversing the
        // fade-out started in Arrival.
        StartCoroutine(MaskFade(1.5f));

        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2); // upwards

        // Ride elevator upwards while player is there
        // ---------------------------------------------
        EnableCameraCursorTarget(false, false);
        // The player's current offset from the platform is kept during the ride, and startingY is
        // reused to hold the platform's y.
        Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;
        startingY = scriptedObjects["platform"].transform.position.y;
        elapsed = 0f;
        bool fadingOut = false;
        
        // After one second a single black overlay is requested, guarded by fadingOut; the loop
        // ends when the platform has risen 3 units, about 3 seconds at speed 1, with the camera 1
        // unit below the platform.
        do {
            elapsed += Time.deltaTime;
            if (!fadingOut && elapsed > 1) {
                fadingOut = true;
                GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1);
            }

            // Move platform
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            
            // Move player to platform
            playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset;
            
            // Move camera with platform
            mapEngine.SetTarget(new Vector2(
                mapEngine.MapCamera.transform.position.x, 
                scriptedObjects["platform"].transform.position.y - 1f));
            
            yield return null;
        } while (scriptedObjects["platform"].transform.position.y < startingY + 3f);
    }

    /// <summary>
    /// Moves the mask alpha by speed * deltaTime each frame: positive speeds run until alpha
    /// reaches 1, negative speeds until it reaches 0, and a speed of 0 ends at once; the platform's
    /// optional "Cable" child copies the mask color.
    /// </summary>
    private IEnumerator MaskFade(float speed) {
        SpriteRenderer maskRenderer = scriptedObjects["mask"].GetComponent<SpriteRenderer>();
        SpriteRenderer cableRenderer = null;
        if (scriptedObjects["platform"].transform.Find("Cable") != null) {
            cableRenderer = scriptedObjects["platform"].transform.Find("Cable").GetComponent<SpriteRenderer>();
        }

        while ((speed > 0 && maskRenderer.color.a < 1) || (speed < 0 && maskRenderer.color.a > 0)) {
            // RGB is forced to white each frame; only alpha carries the fade, and the last step
            // can go slightly past 0 or 1.
            maskRenderer.color = new Color(1, 1, 1, maskRenderer.color.a + Time.deltaTime * speed);
            if (cableRenderer != null) {
                cableRenderer.color = maskRenderer.color;
            }
            yield return null;
        }
    }
}
