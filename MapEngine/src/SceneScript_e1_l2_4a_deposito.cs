/*
 * Runs a foot-scene setup and a scripted tutorial for the octagonal sign. Start waits for
 * Initialize with the foot scene type, and InitialSetup only waits one frame. The tutorial waits
 * until the player's feet enter a small area, then makes the player invulnerable and takes over
 * their input. It zooms and pans the camera to the sign and freezes time while an overlay is
 * shown. When the overlay's callback fires, it restores input, time, zoom and health.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Linq;
using System.Collections.Generic;

public class SceneScript_e1_l2_4a_deposito : SceneScript
{
    public PickablePowerup_Weapon powerup_uzi;
    public GameObject[] octagonalSignPrefabs;

    // Use this for initialization
    IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);
    }

    protected override IEnumerator InitialSetup()
    {
        yield return null;
    }

    PickablePowerup_Weapon spawnUzi(Vector2 position)
    {
        return Instantiate(powerup_uzi, position, Quaternion.identity, mapEngine.objectsRoot.transform);
    }

    IEnumerator ContinuousSignTutorial()
    {
        // Size is set before center, so this 1x2 box spans x 14.35 to 15.35 and y -2.65 to -0.65.
        var activationArea = new Rect
        {
            size = new Vector2(1, 2),
            center = new Vector2(14.85f, -1.65f)
        };

        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            yield return null;
        }
        
        playerCharacter.Health.Invulnerable = true;
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        var cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        // Reading the size after the switch gives the zoom end point, and the loop below animates
        // toward it from the old size.
        var cameraSize_to = mapEngine.MapCamera.orthographicSize;
        var cameraOriginalSpeed = mapEngine.LerpSpeed;
        mapEngine.LerpSpeed *= 0.5f;
        EnableCameraCursorTarget(false);
        var progress = 0f;
        var target = (Vector2)(scriptedObjects["octSign"].transform.position + new Vector3(0.5f, -0.4f));
        var elapsed = 0f;

        // Progress rises 6 per real second, so the zoom finishes in about 0.17 s. The loop keeps
        // going until the camera is within 0.5 units of the target, capped at 4 seconds of scaled
        // time.
        while ((progress < 1 || ((Vector2)mapEngine.MapCamera.transform.position - target).magnitude > 0.5f) && elapsed < 4)
        {
            mapEngine.SetTarget(target);
            progress += Time.unscaledDeltaTime * 6;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            elapsed += Time.deltaTime;
            yield return null;
        }

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        mapEngine.LerpSpeed = cameraOriginalSpeed;

        yield return new WaitForSeconds(0.6f);
        // The 0.6 s wait runs on scaled time, so it has to come before the pause.
        Time.timeScale = 0;

        bool wait = true;

        GameUI.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.OverlayIntro, gameObject, default, () => wait = false, 
            "sign_continuous");

        while (wait) yield return null;

        playerCharacter.Health.Invulnerable = false;
        // After the flag is cleared, one more second of protection follows.
        playerCharacter.Health.TempInvulnerabilityWindow(1);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        Time.timeScale = 1f;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        EnableCameraCursorTarget(true);
    }


}
