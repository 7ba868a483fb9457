/*
 * Shows the overlay's loading screen with the localized title of the static levelToLoad, waits
 * three seconds, then loads that level through GameFlow, so levelToLoad must be set beforehand.
 */
using System.Collections;
using static Globals.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UI_LoadingScreen : MonoBehaviour
{
    public static UI_LevelSelector.LevelLoaderDescription levelToLoad;
    public UI_Overlay overlayRoot;

    IEnumerator Start()
    {
        overlayRoot.ShowLoadingScreen(I2.Loc.ScriptLocalization.Get(LocCategories.LEVELS + levelToLoad.title), 3f);

        yield return new WaitForSeconds(3f);

        SessionManagement.GameFlow.LoadLevel(levelToLoad, false, true);
    }
}
