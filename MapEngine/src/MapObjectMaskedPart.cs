/*
 * Switches the object renderer to the mask material while a GameCharacter is inside the trigger,
 * and restores the default material once no registered character is alive.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(BoxCollider2D))]
public class MapObjectMaskedPart : MonoBehaviour {

	private const float CHARACTER_FOOT_RADIUS = 0.2f;
	private const float CHARACTER_HEIGHT = 0.76f;

	public Material defaultMaterial;
	public Material maskMaterial;
	public SpriteRenderer objectRenderer;
	
	private List<GameCharacter> registeredColliders = new List<GameCharacter>();

	void Start () {
		this.GetComponent<BoxCollider2D>().isTrigger = true;
		gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS); // So object never triggers bullets and applies proper sorting order
		objectRenderer.material = defaultMaterial;

		// Transform the shape to a similar size of a character footprint, so enemies will only trigger the effect with their "real" collider.
		Vector2 boxSize = new Vector2(GetComponent<BoxCollider2D>().size.x - (CHARACTER_FOOT_RADIUS * 2), GetComponent<BoxCollider2D>().size.y - CHARACTER_HEIGHT);
		// With the width cut by a foot diameter and the height by a character height, the center
		// drops by half that height: a 2 by 2 box at offset zero becomes 1.6 by 1.24 at offset (0,
		// -0.38).
		Vector2 boxOffset = new Vector2(GetComponent<BoxCollider2D>().offset.x, GetComponent<BoxCollider2D>().offset.y - (CHARACTER_HEIGHT / 2));
		GetComponent<BoxCollider2D>().offset = boxOffset;
		GetComponent<BoxCollider2D>().size = boxSize;
	}
	
	private void OnTriggerEnter2D(Collider2D other) {
		if (other.GetComponent<GameCharacter>() != null) {
			if(objectRenderer.material != maskMaterial) {
				objectRenderer.material = maskMaterial;
			}
			// Each enter adds an entry, even for a character already listed, and each exit removes
			// one.
			registeredColliders.Add(other.GetComponent<GameCharacter>());
		}
	}

	private void OnTriggerExit2D(Collider2D other) {
		if (other.GetComponent<GameCharacter>() != null) {
			registeredColliders.Remove(other.GetComponent<GameCharacter>());
		}

		// An empty list counts as all dead, and the check also runs when a non-character collider
		// leaves.
		bool allDead = true;
		for(int i = 0; i < registeredColliders.Count && allDead; i++) {
			if(registeredColliders[i].Health.HitPoints > 0) {
				allDead = false;
			}
		}

		if(allDead) {
			objectRenderer.material = defaultMaterial;
		}

	}
}
