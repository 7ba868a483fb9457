/*
 * Scripts one scene as a single sequence. The player rides a rising platform into view, fires
 * upward and vaults off, then has control back until the enemies are cleared. After that the
 * player is steered back to the platform, vaults down onto it and rides it up under a black fade
 * before warping on. InitialSetup stores the "mask" and "platform" objects in scriptedObjects, and
 * Arrival, Depart and MaskFade all read them from there. Enemies stay in scripted mode from setup
 * until the end of the arrival vault. MaskFade runs as a separate coroutine alongside the main
 * sequence.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using static UI_LevelSelector;
using StatsAndAchievements;

/// <summary>
/// Lvl 6 Scene 2 Script - Schiavi Pirellone Arrival
/// </summary>
public class SceneScript_e1_l6_2_pirellone : SceneScript
{
    //Constants
    const float PLATFORM_SPEED = 1f;

    //Public Fields
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    #region Scene Functions

    /// <summary>
    /// Each step is awaited before the next, so enemies are active only after Arrival returns,
    /// Depart begins only once WaitEnemyClear finishes, and the warp happens once, after the
    /// platform ride ends.
    /// </summary>
    IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);
        yield return Arrival();
        yield return WaitEnemyClear();
        yield return Depart();
        // Moves on using the public nextLevelDescriptor field once the platform has risen out of
        // view.
        SessionManagement.GameFlow.SimulateWarp(nextLevelDescriptor);
    }

    /// <summary>
    /// Looks up the mask and platform by name, prepares the platform, puts enemies in scripted mode
    /// and hooks glass breakage to a stat; the final yield waits one frame before returning.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        FindObjectsByName(new string[] { "mask", "platform" });

        //setup the platform
        scriptedObjects["platform"].GetComponent<MapObject>().footArea.enabled = false;
        scriptedObjects["platform"].GetComponent<MapObjectBehaviour>().heightOffset = 10;

        // FindGameObjectsWithTag returns only active objects, and tagged objects without a
        // GameCharacter are skipped. Arrival later runs the same search and calls
        // RestoreFromScriptedMode on each match.
        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            GameCharacter character = enemy.GetComponent<GameCharacter>();
            if (character != null)
            {
                character.CharacterInput.SwitchToScriptedMode();
            }
        }


        //Setup the achievements: glass breakage count
        foreach (Transform root in mapEngine.objectsRoot.transform)
        {
            // A direct child of the objects root counts if it is breakable itself; otherwise only
            // the direct children of its "Windows" child are checked, and deeper nesting is not
            // searched. Each destruction sends a SetStat call for GLASS_BREAK_COUNT with 1 and two
            // true flags.
            var bProp = root.GetComponent<BreakableProp>();
            if (bProp != null)
                bProp.OnDestroy += () => StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1, true, true);
            else if (root.Find("Windows"))
                foreach (Transform windo in root.Find("Windows"))
                {
                    bProp = windo.GetComponent<BreakableProp>();
                    if (bProp != null)
                        bProp.OnDestroy += () => StatsManager.SetStat(StatsDictionary.IDs.GLASS_BREAK_COUNT, 1, true, true);
                }
        }

        yield return null;
    }

    IEnumerator Arrival()
    {
        // Cursor targeting stays off until the vault ends, so only the SetTarget calls below move
        // the camera. The snap centres the camera at background min plus its half-extents, which
        // puts its lower-left corner on the background's. For example, min (-10,-6) with extents
        // (4,3) gives a centre of (-6,-3).
        EnableCameraCursorTarget(false);

        //snap the camera to the platform
        mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x, mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));

        //set the platform position
        scriptedObjects["platform"].transform.position = new Vector3(scriptedObjects["platform"].transform.position.x, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).max.y - 4.45f, scriptedObjects["platform"].transform.position.z);
        // The platform was just placed 4.45 units below the top of the view. cameraOffset records
        // the camera's height above it so the loop keeps that same gap while the platform rises.
        float cameraOffset = mapEngine.MapCamera.transform.position.y - scriptedObjects["platform"].transform.position.y;

        //setup the player
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Faces a quarter turn (0.5π). Sorting order 1 is used while riding and is lowered to 0
        // partway through the vault.
        playerCharacter.CharacterInput.SetLookingDirection(0.5f * Mathf.PI, false);
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        if (!playerCharacter.CharacterInput.GunDrawn)
        {
            playerCharacter.CharacterInput.DrawGun();
        }

        //sync with the platform arrival
        do
        {
            // Each frame the platform rises PLATFORM_SPEED × deltaTime, about 0.0167 units at 60
            // fps. The player is pinned at a fixed offset from it and the camera target follows.
            // The do-while makes at least one step even if the platform already starts at or above
            // -3.6.
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + new Vector3(-0.175f, 0.2f, 0);
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y + cameraOffset));
            yield return null;

        } while (scriptedObjects["platform"].transform.position.y < -3.6f);

        //fire a few shots upwards
        MusicPlayer.instance.ChangeMusicPart(4);
        if (!playerCharacter.CharacterInput.GunDrawn)
        {
            playerCharacter.CharacterInput.DrawGun();
        }
        float elapsedTime = 0;
        // Waits up to 2 seconds for the gun to be drawn and then fires regardless.
        while (!playerCharacter.CharacterInput.GunDrawn && elapsedTime < 2.0f)
        {
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        // Four shots aim 0.5 up and at x offsets -0.1, -0.05, 0 and 0.05, spaced 0.1 s apart,
        // followed by a 0.6 s pause.
        for (int i = 0; i < 4; ++i)
        {
            ShootToPoint(playerCharacter.CharacterInput, null, playerCharacter.transform.position + new Vector3(-0.1f + 0.05f * i, 0.5f, 0), BulletManager.BulletType.Pistol, true);
            yield return new WaitForSeconds(0.1f);
        }
        yield return new WaitForSeconds(0.6f);

        //Vault onto platform
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        // The up axis drives the climb, and foot collision is off so the platform edge does not
        // block it. Vaulting is played on animator layers 0 and 1 with layer weights 1 and 0. The
        // loop runs until the feet rise 0.5 or 4 seconds pass, and the sorting order drops to 0
        // once they have risen 0.375.
        elapsedTime = 0;
        playerCharacter.CharacterInput.currentAxis = Vector3.up;
        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
        playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1.0f);
        playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0.0f);
        while (playerCharacter.CharacterInput.FootPosition.y - startingY < 0.5f && elapsedTime < 4f)
        {
            playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
            playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 0)
            {
                if (playerCharacter.CharacterInput.FootPosition.y - startingY >= 0.375f)
                {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
                }
            }
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        //ensure the player is on the right height
        if (playerCharacter.CharacterInput.FootPosition.y - startingY <= 0.5f)
        {
            // Runs when the climb timed out short of 0.5, and at exactly 0.5 it changes nothing.
            // It places the feet at startingY + 0.5 by adding the transform-to-foot gap. For
            // example, startingY -3.5, transform -3.2 and feet -3.3 give -3.0 + 0.1 = -2.9.
            playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY + 0.5f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y), playerCharacter.transform.position.z);
        }
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
        // Fades the mask out at 1.5 alpha per second, about 0.67 s from full opacity, while the
        // script continues.
        StartCoroutine(MaskFade(-1.5f));
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 0;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 0;
        playerCharacter.CharacterInput.EnableFootCollision(true);
        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            GameCharacter character = enemy.GetComponent<GameCharacter>();
            if (character != null)
            {
                character.CharacterInput.RestoreFromScriptedMode();
            }
        }
        // An aim point up and to the right is set before the player regains control.
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + new Vector3(0.75f, 0.75f, 0));
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        EnableCameraCursorTarget(enable: true);

        yield return null;
    }

    IEnumerator Depart()
    {
        //get ready for departure
        MusicPlayer.instance.ChangeMusicPart(3);
        // The object initializer sets size first and then center, which moves the rect's position
        // so the 1×1 square is centred 0.1 left of and 0.5 above the platform.
        Rect activationArea = new Rect()
        {
            size = new Vector2(1, 1f),
            center = scriptedObjects["platform"].transform.position + new Vector3(-0.1f, 0.5f, 0)
        };

        // Tracks which hint arrow is showing so that only one exists at a time; HideTempArrow
        // takes no argument and removes the current one.
        PooledObject downArrow = null;
        PooledObject leftArrow = null;

        //wait for the player to reach the edge
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            // Right of x = 0 the player gets a west arrow at (0, 0.5), otherwise a south arrow
            // just above the area. Crossing sides hides the old arrow before the new one is shown,
            // and each arrow is created once per visit to its side.
            if (playerCharacter.transform.position.x > 0)
            {
                if (downArrow != null)
                {
                    Tutorial.instance.HideTempArrow();
                    downArrow = null;
                }
                if (leftArrow == null)
                    leftArrow = Tutorial.instance.ShowTempArrow(new Vector2(0, 0.5f), WarpZone.FixedOutboundDirection.West);
            }
            else
            {
                if (leftArrow != null)
                {
                    Tutorial.instance.HideTempArrow();
                    leftArrow = null;
                }
                if (downArrow == null)
                    downArrow = Tutorial.instance.ShowTempArrow(activationArea.center + new Vector2(-0.1f, 0.3f), WarpZone.FixedOutboundDirection.South);
            }

            yield return null;
        }
        // Once the feet enter the area the player is taken over and turned to 1.5π, the opposite
        // of the arrival facing.
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(1.5f * Mathf.PI, false);

        //move the player to the edge of the platform
        bool wait = true;
        // The completion callback clears wait, and the loop below polls it once per frame.
        GoTo(playerCharacter, activationArea.center + new Vector2(-0.1f, 0.0f), true, 2, () => wait = false);
        while (wait)
        {
            yield return null;
        }
        Tutorial.instance.HideTempArrow();


        //Vault down
        yield return new WaitForSeconds(0.6f);
        // The loop stops after a 0.7 drop or 4 s. Before the feet drop 0.21 (0.35 - 0.14) the
        // half-strength down axis walks the player off the edge. Frames past that depth where
        // IsVaulting is still false start Vaulting with a full down axis, and once vaulting the
        // else branch goes back to half strength.
        float startingY = playerCharacter.CharacterInput.FootPosition.y;
        float elapsedTime = 0;
        playerCharacter.CharacterInput.SetLookingDirection(1.5f * Mathf.PI, false);
        playerCharacter.CharacterInput.EnableFootCollision(false);
        while (startingY - playerCharacter.CharacterInput.FootPosition.y < 0.7f && elapsedTime < 4)
        {
            if (startingY - playerCharacter.CharacterInput.FootPosition.y >= (0.35f - 0.14f) && !playerCharacter.CharacterInput.IsVaulting)
            {
                playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
                playerCharacter.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1.0f);
                playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0.0f);
                playerCharacter.CharacterInput.currentAxis = Vector3.down;
                playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
                playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            }
            else playerCharacter.CharacterInput.currentAxis = Vector3.down * 0.5f;
            // Switches back to ride order 1 once the feet are within 0.05 above the platform's y
            // or below it.
            if (playerCharacter.CharacterInput.renderer_Legs.sortingOrder != 1)
            {
                if (playerCharacter.CharacterInput.FootPosition.y <= scriptedObjects["platform"].transform.position.y + 0.05f)
                {
                    playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
                    playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
                }
            }
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        //ensure the player is on the right height
        if (startingY - playerCharacter.CharacterInput.FootPosition.y <= 0.7f)
        {
            // Uses the same correction as the arrival, placing the feet exactly 0.7 below where
            // the descent began.
            playerCharacter.transform.position = new Vector3(playerCharacter.transform.position.x, startingY - 0.7f + (playerCharacter.transform.position.y - playerCharacter.CharacterInput.FootPosition.y), playerCharacter.transform.position.z);
        }
        playerCharacter.CharacterInput.currentAxis = Vector3.zero;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
        // Brings the mask back to opaque at 1.5 alpha per second.
        StartCoroutine(MaskFade(1.5f));
        playerCharacter.CharacterInput.renderer_Legs.sortingOrder = 1;
        playerCharacter.CharacterInput.renderer_Torso.sortingOrder = 1;
        playerCharacter.CharacterInput.SetLookingDirection(0.5f * Mathf.PI, false);

        //push the platform around while fading out
        EnableCameraCursorTarget(false);
        // The player keeps the offset measured here for the whole ride. The platform climbs 3
        // units, about 3 s at speed 1, with the camera target 1 unit below it. The black overlay
        // is requested once, after 1 s.
        Vector2 playerOffset = playerCharacter.transform.position - scriptedObjects["platform"].transform.position;
        startingY = scriptedObjects["platform"].transform.position.y;
        elapsedTime = 0;
        bool fadingOut = false;
        do
        {
            elapsedTime += Time.deltaTime;
            if (!fadingOut && elapsedTime > 1.0f)
            {
                fadingOut = true;
                SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
            }
            scriptedObjects["platform"].transform.Translate(Vector3.up * Time.deltaTime * PLATFORM_SPEED);
            playerObject.transform.position = scriptedObjects["platform"].transform.position + (Vector3)playerOffset;
            mapEngine.SetTarget(new Vector2(mapEngine.MapCamera.transform.position.x, scriptedObjects["platform"].transform.position.y - 1f));
            yield return null;

        } while (scriptedObjects["platform"].transform.position.y < startingY + 3f);

    }

    /// <summary>
    /// The sign of speed picks the direction, and a speed of 0 skips the loop entirely. The colour
    /// is rebuilt as white with the new alpha, and the cable copies it. Alpha can overshoot on the
    /// last frame, for example 0.98 + 0.025 = 1.005.
    /// </summary>
    IEnumerator MaskFade(float speed)
    {
        SpriteRenderer maskRenderer = scriptedObjects["mask"].GetComponent<SpriteRenderer>();
        SpriteRenderer cableRenderer = null;
        if (scriptedObjects["platform"].transform.Find("Cable") != null)
        {
            cableRenderer = scriptedObjects["platform"].transform.Find("Cable").GetComponent<SpriteRenderer>();
        }
        while ((speed > 0 && maskRenderer.color.a < 1.0f) || (speed < 0 && maskRenderer.color.a > 0.0f))
        {
            maskRenderer.color = new Color(1, 1, 1, maskRenderer.color.a + Time.deltaTime * speed);
            if (cableRenderer != null)
                cableRenderer.color = maskRenderer.color;
            yield return null;
        }
    }

    #endregion

}
