/*
 * Gives a throwable weapon to a character who holds none and returns true only when it equipped
 * one. For human players it updates the inventory UI. It swaps the animator if an override is set
 * and shows an optional warning for non-AI pickers. CanRetryTriggerStayPickup allows a retry while
 * the last picker still has no throwable.
 */
using UnityEngine;
using Globals;
using UnityEngine.UI;

public class PickablePowerup_Throwable : PickablePowerup {
	public ThrowableData weaponData;
	public UI_GameWarnings.WarningType UIWarningEffect;

	public AnimatorOverrideController animatorOverride;

	private GameCharacter owner;
	
	private void Start () {
		Init ();
	}

	protected override bool PickUp(GameCharacter pickingCharacter) {

		if (pickingCharacter.CharacterInput.ThrowableWeapon == null) {
				
			pickingCharacter.CharacterInput.SetThrowableWeapon (weaponData);

			if (pickingCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer) {
				// The colour label is filled in only when a PlayerSidekickSpawner exists: red for
				// the PLAYER tag, blue otherwise. In any other case it stays empty.
				string player = string.Empty;
					if (FindObjectOfType<PlayerSidekickSpawner>() != null) {
						player = pickingCharacter.CompareTag (TagDictionary.PLAYER) ? "red" : "blue";
					}
					
				SingletonMonoBehaviour<GameUI>.instance.root_Inventory.SetThrowable(pickingCharacter.CompareTag(TagDictionary.PLAYER), weaponData.throwableType, player);
			}

			if (animatorOverride != null) {
				pickingCharacter.ChangeAnimatorController (animatorOverride);
			}
			owner = pickingCharacter;

			if (UIWarningEffect != UI_GameWarnings.WarningType.None && pickingCharacter.CharacterInput.currentMode != CharacterInput.ControllerMode.AI) {
				SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UIWarningEffect, pickingCharacter.gameObject, transform.position);
			}

			return true;
		}
		return false;
	}

	protected override bool CanRetryTriggerStayPickup() {
		if (lastPicker != null && lastPicker.CharacterInput.ThrowableWeapon == null) {
			return true;
		}
		return false;
	}
}
