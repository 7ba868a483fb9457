using UnityEngine;
using MapEngine.Serialization;

[MapSerialization(MapSerialization.MapSerializationType.MapArea)]
public class MapArea : MonoBehaviour {

	public enum AreaType {
		NoWalk,
		HideObject
	}

	public AreaType areaType;
	public string areaID;
	public Rect bounds;
	/// <summary>
	/// This field hides Component.tag.
	/// </summary>
	public string tag; // Can be used as a way to group spawn-points

	void Awake() {
	}

	void OnDrawGizmos() {
		Gizmos.color = Color.magenta;
		Gizmos.DrawWireCube(bounds.center, bounds.size);
	}
}
