using UnityEngine;
using MapEngine.Serialization;

/// <summary>
/// A hanging cable prop: its sprite (a wind-swayed material) is stretched and turned each frame to
/// span its two ends. An end hung on a MapObject sits at that object's position plus its offset
/// and follows it; an end without one is the offset itself, in world space.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
[MapSerialization(MapSerialization.MapSerializationType.CableRenderer)]
public class CableRenderer : MonoBehaviour
{
	public MapObject startObject;
	public MapObject endObject;
	public Vector2 startOffset;
	public Vector2 endOffset;

	SpriteRenderer spriteRenderer;

	void Awake()
	{
		spriteRenderer = GetComponent<SpriteRenderer>();
	}

	void LateUpdate()
	{
		Vector2 start = startObject != null ? (Vector2)startObject.transform.position + startOffset : startOffset;
		Vector2 end = endObject != null ? (Vector2)endObject.transform.position + endOffset : endOffset;
		Vector2 span = end - start;

		// The sprite is centred between the ends and its width scaled to their distance, e.g. a
		// 2 unit wide sprite between ends 6 units apart gets an x scale of 3.
		transform.position = new Vector3((start.x + end.x) * 0.5f, (start.y + end.y) * 0.5f, transform.position.z);
		transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
		if (spriteRenderer.sprite != null)
			transform.localScale = new Vector3(span.magnitude / spriteRenderer.sprite.bounds.size.x, transform.localScale.y, transform.localScale.z);
	}
}
