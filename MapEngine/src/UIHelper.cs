using UnityEngine;
using UnityEngine.UI;

public static class UIHelper {
	/// <summary>
	/// Both the up and down neighbours must be set, or this throws.
	/// </summary>
	public static void EnableButton(Button button, bool enable) {
		button.interactable = enable;
		// The upper neighbour's down link skips this button when disabled, and its up link is kept.
		Navigation newNavUp = new Navigation(); 
		// Make a copy
		newNavUp.mode = button.navigation.mode;
		newNavUp.selectOnDown = enable ? button : button.navigation.selectOnDown;
		// Modify the one we don't need
		newNavUp.selectOnUp = button.navigation.selectOnUp.navigation.selectOnUp;
		// Set it
		button.navigation.selectOnUp.navigation = newNavUp;
		Navigation newNavDown = new Navigation();
		newNavDown.mode = button.navigation.mode;
		newNavDown.selectOnUp = enable ? button : button.navigation.selectOnUp;
		newNavDown.selectOnDown = button.navigation.selectOnDown.navigation.selectOnDown;
		button.navigation.selectOnDown.navigation = newNavDown;
	}
}
