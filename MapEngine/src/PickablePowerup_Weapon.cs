/*
 * Equips a weapon, and the usage type decides how long it lasts. LimitedAmmo listens to the
 * owner's ammo changes and drops the weapon at zero. LimitedTime starts a timer on the owner.
 * Permanent writes the weapon into a cloned CharacterData. Picking up the same weapon again
 * refills ammo for LimitedAmmo and is refused for LimitedTime. Dropping waits for the gun action
 * animation to end, then restores the default weapon and animator and spawns an optional effect.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Globals;
using UnityEngine.UI;

public class PickablePowerup_Weapon : PickablePowerup {
	public WeaponData weaponData;
	
	public enum UsageType
	{
		LimitedAmmo,
		LimitedTime,
		Permanent,
	}
	public UsageType usageType;

	/// <summary>
	/// Seconds for LimitedTime. It is also the length of the invulnerability window when
	/// tempInvulnerability is set.
	/// </summary>
	public float timeLimit;
	
	public UI_GameWarnings.WarningType UIWarningEffect;

	public AnimatorOverrideController animatorOverride;
	public AnimatorOverrideController animatorOverride_sidekick;
	private GameCharacter owner;

	[Header("Special effects")]
	public bool tempInvulnerability = false;

	private void Start () {
		Init ();
	}

	protected override bool PickUp(GameCharacter pickingCharacter) {

		bool acquired = false;

		// A pickup with no weaponData still counts as acquired, so only the warning and
		// invulnerability effects apply.
		if (weaponData != null) {
			if (pickingCharacter.CharacterInput.WeaponData != weaponData) {
				pickingCharacter.CharacterInput.ChangeWeapon (weaponData);

				pickingCharacter.ChangeAnimatorController (
					pickingCharacter.CompareTag(TagDictionary.PLAYER_SIDEKICK) ? animatorOverride_sidekick : animatorOverride
				);
				owner = pickingCharacter;

				if (usageType == UsageType.LimitedAmmo) {
					owner.CharacterInput.OnAmmoChange += HandleUsage;
				} else if (usageType == UsageType.LimitedTime) {
					// Hosted on the owner, so the timer is tied to the owner's lifetime rather
					// than this pickup object's.
					owner.StartCoroutine(TimedUsage_());
				} else if (usageType == UsageType.Permanent) {
					// Instantiate clones the data asset, so the permanent change leaves the source
					// asset untouched.
					CharacterData newCharacterData = (CharacterData)Instantiate(pickingCharacter.CharacterData);
					newCharacterData.weaponData = weaponData;
					newCharacterData.animatorControllers[pickingCharacter.DefaultAnimatorIndex] = pickingCharacter.CompareTag(TagDictionary.PLAYER_SIDEKICK) ? animatorOverride_sidekick : animatorOverride;
					pickingCharacter.ReplaceData(newCharacterData);
				}
				acquired = true;
			}
			else if (usageType == UsageType.LimitedAmmo) {
				// Refills only when below the maximum. For example, 3 of 10 ammo reloads, while 10
				// of 10 is refused.
				if (pickingCharacter.CharacterInput.AmmoCount < weaponData.maxAmmo) {
					pickingCharacter.CharacterInput.ReloadGun(weaponData.maxAmmo);
					acquired = true;
				}
			}
			else if (usageType == UsageType.LimitedTime) {
				acquired = false;
			}
		}
		else {
			acquired = true;
		}

		if (acquired) {

			if (UIWarningEffect != UI_GameWarnings.WarningType.None && pickingCharacter.CharacterInput.currentMode != CharacterInput.ControllerMode.AI) {
				SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UIWarningEffect, pickingCharacter.gameObject, transform.position);
			}

			if (tempInvulnerability) {
				pickingCharacter.Health.TempInvulnerabilityWindow(timeLimit);
			}
		}
		
		return acquired;
	}

	protected override bool CanRetryTriggerStayPickup() {
		if (lastPicker != null) {
			// A retry is allowed while the last picker holds another weapon or is short of this
			// weapon's maximum ammo.
			if (lastPicker.CharacterInput.WeaponData != weaponData || lastPicker.CharacterInput.AmmoCount < weaponData.maxAmmo) {
				return true;
			}
		}

		return false;
	}

	private void HandleUsage(int ammoCount) {

		// If the owner has switched to another weapon, it stops listening instead of dropping
		// anything.
		if (owner.CharacterInput.WeaponData == weaponData) {
			if (ammoCount <= 0) {
				DropWeapon();
			}
		}
		else {
			if (usageType == UsageType.LimitedAmmo) {
				owner.CharacterInput.OnAmmoChange -= HandleUsage;
			}
		}
	}

	private IEnumerator TimedUsage_() {
		yield return new WaitForSeconds(timeLimit);
		
		if (owner.CharacterInput.WeaponData == weaponData) {
			DropWeapon();
		}
	}

	private void DropWeapon() {
		owner.StartCoroutine(DropWeapon_());
	}

	private IEnumerator DropWeapon_() {
		// Polls animator layer 2 each frame so the swap never cuts a gun action animation short.
		while (owner.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).tagHash == AnimatorHashes.CharacterAnimator.Tags.GunAction) {
			yield return null;
		}

		owner.CharacterInput.OnAmmoChange -= HandleUsage;
		owner.CharacterInput.ChangeWeapon(owner.CharacterData.weaponData);
		owner.RestoreDefaultAnimatorController ();

		// A dropFX of 0 means no drop effect is spawned.
		if (weaponData.dropFX != 0) {
			int i;
			Vector3 spawnPos = owner.CharacterInput.CalculateFirePoint(out i);
			
			GameObject instance = SpriteFX.SpawnEffect (weaponData.dropFX, owner.gameObject, spawnPos,
			                                          ((Renderer)owner.CharacterInput.renderer_Legs).bounds.extents.y)
				.gameObject;

			// Flips the effect's X scale by the sign of the legs renderer's X scale, so the effect
			// faces the same way as the character.
			instance.transform.localScale = new Vector3(instance.transform.localScale.x * Mathf.Sign(owner.CharacterInput.renderer_Legs.transform.localScale.x),
			                                          instance.transform.localScale.y, instance.transform.localScale.z);
		}
	}
}
