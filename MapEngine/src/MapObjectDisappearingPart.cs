using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MapObject))]
[RequireComponent(typeof(BoxCollider2D))]
public class MapObjectDisappearingPart : MonoBehaviour {

	public enum DisappearingMode {
		Disapperar,
		Switch,
		SwitchInverse
	}

	const float FADE_SPEED = 6;

	public SpriteRenderer baseSprite;
	public SpriteRenderer disappearingSprite;
	public bool fade = true;
	public Collider2D[] disappearingColliders;
	public GameObject[] switchedObjects;
	public DisappearingMode mode;
	public string overrideTriggerID;

	private List<GameCharacter> registeredCharacters;
	private float alphaTarget_disappearing = 1;
	private float alphaTarget_base = 1;

	[Header("Sounds")]
	public string soundFX_OnDisappear;
	public string soundFX_OnAppear;
	public bool oneShot;
	private bool coroutineRunning_FadeFx = false;
	public bool allowEnemyTriggering = false;

	void Start() {

		switch (mode) {
			case DisappearingMode.Switch:
				if (!fade) {
					disappearingSprite.enabled = true;
					baseSprite.enabled = false;
				} else {
					// In Switch mode the swapped sprite starts visible and the base starts hidden;
					// the trigger flips them.
					baseSprite.color = new Color(baseSprite.color.r, baseSprite.color.g, baseSprite.color.b, 0);
					disappearingSprite.color = new Color(disappearingSprite.color.r, disappearingSprite.color.g, disappearingSprite.color.b, 1);
				}

				EnableColliders(true);
				SwitchObjects(false);
				break;
			case DisappearingMode.SwitchInverse:
				if (!fade) {
					disappearingSprite.enabled = false;
					baseSprite.enabled = true;
				} else {
					baseSprite.color = new Color(baseSprite.color.r, baseSprite.color.g, baseSprite.color.b, 1);
					disappearingSprite.color = new Color(disappearingSprite.color.r, disappearingSprite.color.g, disappearingSprite.color.b, 0);
				}

				EnableColliders(true);
				SwitchObjects(true);
				break;
			case DisappearingMode.Disapperar:
				if (!fade) {
					baseSprite.enabled = true;
					disappearingSprite.enabled = true;
				} else {
					baseSprite.color = new Color(baseSprite.color.r, baseSprite.color.g, baseSprite.color.b, 1);
					disappearingSprite.color = new Color(disappearingSprite.color.r, disappearingSprite.color.g, disappearingSprite.color.b, 1);
				}

				EnableColliders(true);
				SwitchObjects(false);
				break;

		}

		// Replaces this trigger box with the bounds of the named HideObject area.
		if (!string.IsNullOrEmpty(overrideTriggerID)) {
			LinkToOverrideArea(overrideTriggerID);
		}
	}

	private void EnableColliders(bool enabled) {
		for(int i = 0; i < disappearingColliders.Length; i++) {
			disappearingColliders[i].enabled = enabled;
		}
	}

	private void SwitchObjects(bool enabled) {
		for(int i = 0; i < switchedObjects.Length; i++) {
			switchedObjects[i].gameObject.SetActive(enabled);
		}
	}

	public void LinkToOverrideArea(string overrideAreaID) {
		// This is a proper type-cast way of setting up this object.
		// Instead of relying on hardcoded platform values, find the proper area trigger and set this object up with it.
		// This is still technically hardcoded, but this time from another point of view.
		MapArea[] allAreas = FindObjectsOfType<MapArea>();
		foreach(MapArea area in allAreas) {
			if(area.areaType == MapArea.AreaType.HideObject && area.areaID == overrideAreaID) {
				// Offset is in local space, so it is the area centre minus this object's position;
				// a rotated or scaled object would not line up.
				GetComponent<BoxCollider2D>().offset = (Vector2)area.bounds.center - (Vector2)this.transform.position;
				GetComponent<BoxCollider2D>().size = area.bounds.size;
			}
		}
	}

	private void OnTriggerEnter2D(Collider2D collider) {
		if(collider == null || allowEnemyTriggering || collider.CompareTag(Globals.TagDictionary.PLAYER) || collider.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK)) {
			GameCharacter triggerCharacter = collider != null ? collider.GetComponent<GameCharacter>() : null;

			// This ensures the player doesn't trigger effects when the player's character is dead or just the main movement bumper has triggered this object
			if (triggerCharacter == null || (collider != null && (collider != triggerCharacter.CharacterInput.movementBumper))) {
				if (registeredCharacters == null) {
					registeredCharacters = new List<GameCharacter>();
				}

				// Adds a colliding character (if there's one) and checks for errors (if there are any, this object will eventually be unable to fade out).
				if (triggerCharacter != null) {
					// The same character can be added more than once if it enters through several
					// colliders; each exit removes one entry.
					registeredCharacters.Add(triggerCharacter);
				}

				// If there's a legit character here, start a death checking sequence
				if (triggerCharacter != null) {
					// Restarting rather than stacking keeps a single death check running.
					StopCoroutine("CheckregisteredDeath");
					StartCoroutine("CheckregisteredDeath");
				}

				switch (mode) {
					case DisappearingMode.Switch:
						if (!fade) {
							disappearingSprite.enabled = false;
							baseSprite.enabled = true;
						} else {
							alphaTarget_base = 1;
							alphaTarget_disappearing = 0;
						}
						EnableColliders(false);
						SwitchObjects(true);

						if (!string.IsNullOrEmpty(soundFX_OnAppear)) {
							AudioHelper.PlaySound(soundFX_OnAppear, this.transform.position);
						}
						break;
					case DisappearingMode.SwitchInverse:
						if (!fade) {
							disappearingSprite.enabled = true;
							baseSprite.enabled = false;
						} else {
							alphaTarget_base = 0;
							alphaTarget_disappearing = 1;
						}
						EnableColliders(false);
						SwitchObjects(false);

						if (!string.IsNullOrEmpty(soundFX_OnDisappear)) {
							AudioHelper.PlaySound(soundFX_OnDisappear, this.transform.position);
						}
						break;
					case DisappearingMode.Disapperar:
						if (!fade) {
							disappearingSprite.enabled = false;
						} else {
							alphaTarget_base = 1;
							alphaTarget_disappearing = 0;
						}
						EnableColliders(false);
						SwitchObjects(true);

						if (!string.IsNullOrEmpty(soundFX_OnDisappear)) {
							AudioHelper.PlaySound(soundFX_OnDisappear, this.transform.position);
						}
						break;
				}

				if (fade) {
					// FadeFX_ exits at once if a fade is already running; the running one picks up
					// the new targets.
					StartCoroutine(FadeFX_());
				}

				if (oneShot) {
					// After a one-shot trigger the state is kept, because the disabled collider
					// makes OnTriggerExit2D do nothing.
					GetComponent<Collider2D>().enabled = false;
					// Just in case there are no registered characters because this object is one-shot and really animates too slow, the registered characters are cleaned up here
					if (registeredCharacters != null) {
						registeredCharacters.Clear();
					}
				}
			}
		}
	}

	private void OnTriggerExit2D(Collider2D collider) {
		// Apparently this operation still occurs even when the parent gameobject or behaviour is disabled.
		if (GetComponent<Collider2D>().enabled) {
			if (collider == null || allowEnemyTriggering || collider.CompareTag(Globals.TagDictionary.PLAYER) || collider.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK)) {
				GameCharacter triggerCharacter = collider != null ? collider.GetComponent<GameCharacter>() : null;

				// This ensures the player doesn't modify the value when the player's character is dead or just the main movement bumper has triggered this object
				if (triggerCharacter == null || (collider != triggerCharacter.CharacterInput.movementBumper) && (triggerCharacter.Health == null || triggerCharacter.Health.HitPoints > 0)) {
					// If there's a chracter in the arguments, remove it from the list
					if (registeredCharacters != null && triggerCharacter != null) {
						if (registeredCharacters.Contains(triggerCharacter)) {
							registeredCharacters.Remove(triggerCharacter);
						}
					}
					
					// Cleanup character list just in case
					if (registeredCharacters != null && registeredCharacters.Count == 0) {
						// Null, not empty, signals that no one is inside; CheckregisteredDeath
						// also stops on null.
						registeredCharacters = null;
					}

					// Only switch active objects once all characters that triggered this object have exited its trigger area and no death checking sequences are active.
					if (registeredCharacters == null) {
						switch (mode) {
							case DisappearingMode.Switch:
								if (!fade) {
									disappearingSprite.enabled = true;
									baseSprite.enabled = false;
								} else {
									alphaTarget_base = 0;
									alphaTarget_disappearing = 1;
								}
								EnableColliders(true);
								SwitchObjects(false);

								if (!string.IsNullOrEmpty(soundFX_OnDisappear)) {
									AudioHelper.PlaySound(soundFX_OnDisappear, this.transform.position);
								}
								break;
							case DisappearingMode.SwitchInverse:
								if (!fade) {
									disappearingSprite.enabled = false;
									baseSprite.enabled = true;
								} else {
									alphaTarget_base = 1;
									alphaTarget_disappearing = 0;
								}
								EnableColliders(true);
								SwitchObjects(true);

								if (!string.IsNullOrEmpty(soundFX_OnAppear)) {
									AudioHelper.PlaySound(soundFX_OnAppear, this.transform.position);
								}
								break;
							case DisappearingMode.Disapperar:
								if (!fade) {
									disappearingSprite.enabled = true;
								} else {
									alphaTarget_base = 1;
									// Both alphas go back to 1, undoing the fade of the
									// disappearing sprite.
									alphaTarget_disappearing = 1;
								}
								EnableColliders(true);
								SwitchObjects(false);

								if (!string.IsNullOrEmpty(soundFX_OnAppear)) {
									AudioHelper.PlaySound(soundFX_OnAppear, this.transform.position);
								}
								break;
						}

						if (fade) {
							StartCoroutine(FadeFX_());
						}
					}

				}
			}
		}
	}

	// Use this when an enemy inside this object's bounds triggers OnTriggerEnter, but shouldn't trigger OnTriggerExit.
	public void ForceTriggeringEnter() {
		OnTriggerEnter2D(null);
	}

	// Use this when an enemy inside this object's bounds triggers OnTriggerEnter, but shouldn't trigger OnTriggerExit.
	public void ForceTriggeringExit() {
		// The collider is enabled for the call because OnTriggerExit2D does nothing while it is
		// disabled, then its previous state is restored.
		bool wasEnabled = GetComponent<Collider2D>().enabled;
		GetComponent<Collider2D>().enabled = true;
		OnTriggerExit2D(null);
		GetComponent<Collider2D>().enabled = wasEnabled;
	}

	IEnumerator FadeFX_() {
		if(coroutineRunning_FadeFx) {
			yield break;
		}

		coroutineRunning_FadeFx = true;

		// The fade stops once each alpha is close to its target, then snaps to it; for a large
		// frame step (deltaTime × 6 ≥ 1) Lerp lands on it immediately.
		while(Mathf.Abs(disappearingSprite.color.a - alphaTarget_disappearing) > 0.01f || ((mode != DisappearingMode.Disapperar || baseSprite != disappearingSprite) && Mathf.Abs(baseSprite.color.a - alphaTarget_base) > 0.01f)) {
			disappearingSprite.color = Color.Lerp(disappearingSprite.color, new Color(disappearingSprite.color.r, disappearingSprite.color.g, disappearingSprite.color.b, alphaTarget_disappearing), Time.deltaTime * FADE_SPEED);
			// When base and disappearing are the same renderer in Disappear mode, only one lerp is
			// applied so the base target doesn't fight it.
			if (mode != DisappearingMode.Disapperar || baseSprite != disappearingSprite) {
				baseSprite.color = Color.Lerp(baseSprite.color, new Color(baseSprite.color.r, baseSprite.color.g, baseSprite.color.b, alphaTarget_base), Time.deltaTime * FADE_SPEED);
			}
			yield return null;
		}

		disappearingSprite.color = new Color(disappearingSprite.color.r, disappearingSprite.color.g, disappearingSprite.color.b, alphaTarget_disappearing);
		if (mode != DisappearingMode.Disapperar || baseSprite != disappearingSprite) {
			baseSprite.color = new Color(baseSprite.color.r, baseSprite.color.g, baseSprite.color.b, alphaTarget_base);
		}

		coroutineRunning_FadeFx = false;
	}

	private void OnDisable() {
		// Deactivating the object stops its coroutines, so the running flag is cleared here.
		coroutineRunning_FadeFx = false;
	}

	//  This sequence ensures the target objects will be destroyed just in case the object can't be unloaded due to character risiding inside its colliders.
	IEnumerator CheckregisteredDeath() {
		while(registeredCharacters != null) {
			// Parse all registered characters, removing any that is gone or has no HP left.
			for (int i = registeredCharacters.Count - 1; i >= 0; i--) {
				// Characters without a Health component would throw here.
				if(registeredCharacters[i] == null || registeredCharacters[i].Health.HitPoints <= 0) {
					registeredCharacters.RemoveAt(i);
				}
			}

			// Clear just in case
			if(registeredCharacters.Count == 0) {
				registeredCharacters = null;
				OnTriggerExit2D(null);
			}

			// Checked every half second, so a dead character inside can delay the restore by up to
			// 0.5 s.
			yield return new WaitForSeconds(0.5f);
		}
	}
}
