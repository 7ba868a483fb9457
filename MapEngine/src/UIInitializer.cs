/*
 * Loads the UI scene in the chosen mode, then disables itself.
 */
using UnityEngine;

public class UIInitializer : MonoBehaviour
{
    public GameUI.UIMode mode;

	void Awake ()
    {
        GameUI.LoadUI(mode, this, () =>
        {
            this.enabled = false;
        });
	}
}
