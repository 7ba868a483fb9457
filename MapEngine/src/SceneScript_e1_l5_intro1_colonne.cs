/*
 * Runs the second intro map on foot with the gun locked, walking forced and the night factor at
 * full. The exit warp stays hidden until the player has taken the stairs. A local warp starts a
 * slow camera pan that lasts as long as the player is script-controlled, then re-enables the exit.
 * On leaving the map, the night factor drops to 0.7.
 */
using UnityEngine;
using System.Collections;
public class SceneScript_e1_l5_intro1_colonne : SceneScript
{
    IEnumerator Start()
    {
        yield return base.Initialize(Globals.SceneType.FootScene);

        StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 6));
    }

    /// <summary>
    /// The handler is attached only while the component is enabled, so a disabled scene never
    /// reacts to the static warp event.
    /// </summary>
    void OnEnable()
    {
        WarpZone.OnPlayerWarpCompleted += OnPlayerWarpComplete;
    }

    void OnDisable()
    {
        WarpZone.OnPlayerWarpCompleted -= OnPlayerWarpComplete;
    }

    void OnPlayerWarpComplete(string fromID, string toID, WarpZone.WarpMode warpMode, Vector3 pos)
    {
        // Only in-map warps, such as the stairs, trigger the camera pan; map loads are ignored.
        if (warpMode == WarpZone.WarpMode.Local)
        {
            StartCoroutine(StairsPan());
        }
    }

    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
    }

    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();

        playerCharacter.CharacterInput.ForceWalk = true;

        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 1f);

        FindWarpZone("exitPoint").gameObject.SetActive(false);

        // Sets the stairs warp to take 2 seconds, so the slow pan below has time to follow it.
        FindWarpZone("warp_stairsTop").localWarp_WarpTime = 2f;

        yield return null;
    }

    /// <summary>
    /// Saves the camera's lerp speed first so it can be restored after the pan. During the pan the
    /// speed is 0.5 and the x axis is locked, until the warp releases scripted control.
    /// </summary>
    IEnumerator StairsPan()
    {
        float originalCameraSpeed = mapEngine.LerpSpeed;

        mapEngine.LerpSpeed = 0.5f;

        mapEngine.lockX = true;

        while (playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled)
        {
            yield return null;
        }

        mapEngine.LerpSpeed = originalCameraSpeed;

        mapEngine.lockX = false;

        FindWarpZone("exitPoint").gameObject.SetActive(true);
    }
}
