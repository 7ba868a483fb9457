/*
 * Places the object through SetMapPosition on whichever MapRenderer or CarSceneRenderer exists,
 * shifted by heightOffset minus the foot offset taken at Start. In play mode static objects are
 * placed once and the component is disabled, while other objects, and all objects in edit mode,
 * are placed each frame.
 */
using UnityEngine;

[ExecuteInEditMode]
[DisallowMultipleComponent]
public class MapObjectBehaviour : MonoBehaviour {

	public float heightOffset;
	/// <summary>
	/// Shared by all instances and searched for only while null, so the first Start that finds one
	/// serves the rest.
	/// </summary>
	static MapRenderer mapRenderer = null;
	static CarSceneRenderer carRenderer = null;
	public Collider2D footArea;
	[HideInInspector]
	public bool castStaticShadows = true;

	private float footAreaOffset;

	public float FootOffset {
		get {
			return footArea.bounds.center.y - transform.position.y;
		}
	}

	private void Start() {
		
		if(mapRenderer == null) {
			mapRenderer = FindObjectOfType<MapRenderer>();
		}
		if(carRenderer == null) {
			carRenderer = FindObjectOfType<CarSceneRenderer>();
		}

		if(footArea != null) {
			footAreaOffset = footArea.bounds.center.y - transform.position.y;
		}
		
		FixPosition();

		if(gameObject.isStatic && Application.isPlaying) {
			this.enabled = false;
		}
	}

	private void Update() {
		if(!gameObject.isStatic || !Application.isPlaying) {
			FixPosition();
		}
	}

	public void FixPosition() {
		if (mapRenderer != null) {
			this.transform.SetMapPosition(mapRenderer, this.transform.position, heightOffset - footAreaOffset);
		}

		if (carRenderer != null) {
			this.transform.SetMapPosition(carRenderer, this.transform.position, heightOffset - footAreaOffset);
		}
	}
}
