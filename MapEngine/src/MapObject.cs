using System.Linq;
using UnityEngine;

using MapEngine.Serialization;

/// <summary>
/// Objects placed in a level. They consist of 3 colliders: A solid one, a "Foot" one, and the ricochet reference.
/// The solid area is, logically, the area where the character won't be able to go or shoot through (unless it's destroyable).
/// The foot area is where the character will walk on top of, and it's used to determine the character's sorting layer order.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(MapObjectBehaviour))]
[RequireComponent(typeof(SpriteRenderer))]
[MapSerialization(MapSerialization.MapSerializationType.MapObject)]
public class MapObject : MonoBehaviour {

	[HideInInspector]
	public int id; // Assigned by the editor.

	public Collider2D solidArea;
	public Collider2D footArea;	

	public Collider2D ricochetArea; // This will be overriden
	public RicochetSurface.RicochetSurfaceType ricochetType;

	public ObjectShadowCaster shadowCasterPrefab;
	public Vector3 shadowCasterOffset;

	/// <summary>
	/// Pivot height above the foot-area centre; 0 when there is no foot area.
	/// </summary>
	public float FootOffset {
		get {
			if (footArea != null) {
				return transform.position.y - footArea.bounds.center.y;
			}

			return 0;
		}
	}

	private void Awake() {

		// Apply foot layer to the map object's foot area
		if (footArea != null) {
			// Layers are set at runtime, so the prefab's own layers on these child colliders get
			// overwritten.
			footArea.gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
		}

		// Apply solid object layer to the map object's solid area
		if (solidArea != null) {
			solidArea.gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
		}

		// Create shadow caster object (if there's caster data)
		if(shadowCasterPrefab != null) {
			CreateShadowCaster(shadowCasterPrefab);
		}

		// Congifure ricochet area (if there's a ricochet)
		if(ricochetType != RicochetSurface.RicochetSurfaceType.None) {
			CreateRicochetSurface();
		}

		// Apply random animation offset
		if (GetComponent<Animator>() != null && GetComponent<Animator>().enabled) {
			foreach (AnimatorControllerParameter param in GetComponent<Animator>().parameters) {
				// Only animators that declare the loop selector parameter get a random cycle
				// offset, so identical props don't animate in sync.
				if (param.nameHash == Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector) {
					GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
					GetComponent<Animator>().SetFloat(Globals.AnimatorHashes.GenericAnimator.Parameters.CycleOffset, Random.Range(0,1f));
					break;
				}
			}
		}

	}

	/// <summary>
	/// The shadowCasterPrefab field is checked, but the casterPrefab argument is the one
	/// instantiated, so a non-null field is needed even when passing another prefab.
	/// </summary>
	public ObjectShadowCaster CreateShadowCaster(ObjectShadowCaster casterPrefab) {

		ObjectShadowCaster caster = null;

		// Create shadow caster object (if there's caster data)
		if (shadowCasterPrefab != null) {
			caster = Instantiate(casterPrefab.gameObject).GetComponent<ObjectShadowCaster>();
			caster.transform.SetParent(transform);
			caster.linkedObject = this;
			caster.Setup(this, 0);
			// Created disabled; ObjectShadowCaster turns it on itself.
			caster.SwitchEnabled(false); // This will be enabled by the update function in ObjectshadowCaster.
		}

		return caster;
	}

	public RicochetSurface CreateRicochetSurface() {

		RicochetSurface ricochetSurface = null;

		// If there's no ricochet area object or is dettached, create a new one from prefab
		if (ricochetArea == null || ricochetArea.GetComponent<RicochetSurface>() == null) {
			ricochetSurface = Instantiate(Resources.Load<GameObject>(MapEngine.Serialization.PathNames.UniformSlashes("Prefabs\\Game Logic/RicochetArea", '/'))).GetComponent<RicochetSurface>();
			if (ricochetSurface != null) {
				ricochetSurface.transform.SetParent(transform);
				ricochetSurface.transform.localPosition = Vector3.zero;
			}
		} else {
			// if therre's already a ricochetarea gameobject, fetch it and configure it
			ricochetSurface = ricochetArea.GetComponent<RicochetSurface>();
		}

		// Configure ricochet area
		ricochetSurface.Setup(this, GetComponent<SpriteRenderer>().sprite, ricochetArea, ricochetType);
		// After setup ricochetArea points at the surface's own collider, so a second call reuses
		// it instead of instantiating another.
		ricochetArea = ricochetSurface.GetComponent<Collider2D>(); // Reset this variable just in case.

		// Return RicochetSurface component
		return ricochetSurface;
	}

	public Bounds GetBounds() {
		return GetComponent<SpriteRenderer>().bounds;
	}

}
