/*
 * Copies a map object's sprite onto this caster and packs data into the sprite color for the
 * shadow material: red and green hold the sprite's width and height in pixels divided by 255, blue
 * holds a sort height, and alpha holds the angle. SetAngle reuses the red, green and blue channels
 * that Setup writes, so Setup has to run first.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(BoxCollider2D))]
public class BoxShadowCaster : ObjectShadowCaster {
	private SpriteRenderer spriteRenderer;
	// Use this for initialization
	private void OnEnable() {
		// The renderer is cached only once, because OnEnable runs again every time the component
		// is re-enabled.
		if (spriteRenderer == null) {
			spriteRenderer = GetComponent<SpriteRenderer>();
		}
		
		if (linkedObject != null) {
			Setup(linkedObject);
		}
	}
	public override void SwitchEnabled(bool enabled)
	{
		if (this.enabled != enabled)
		{
			this.enabled = enabled;
			GetComponent<SpriteRenderer>().enabled = enabled;
		}
	}
	public override void Setup(MapObject mapObject, float angle = 0f) {
		spriteRenderer.sprite = mapObject.GetComponent<SpriteRenderer>().sprite;
        // The sort height is the sprite's height in pixels divided by 255. When the object has a
        // foot area, the foot area's height is subtracted first.
        float sortHeight = spriteRenderer.bounds.size.y * Globals.Globals.DEFAULT_PPU / 255f;
        
        if (mapObject.footArea != null)
        {
            sortHeight = (spriteRenderer.bounds.size.y - mapObject.footArea.bounds.size.y) * Globals.Globals.DEFAULT_PPU / 255f;
        }
		
        // Each caster gets its own material instance, so the render queue set on the next line
        // does not touch the shadowMaterial asset.
        spriteRenderer.material = new Material(shadowMaterial);
        spriteRenderer.material.renderQueue = 1501;
        // Alpha stays 0 here, and SetAngle fills it in straight after.
        spriteRenderer.color = new Color(spriteRenderer.bounds.size.x * Globals.Globals.DEFAULT_PPU / 255f, spriteRenderer.bounds.size.y * Globals.Globals.DEFAULT_PPU / 255f, sortHeight, 0);
		spriteRenderer.transform.position = new Vector3(mapObject.transform.position.x, mapObject.transform.position.y, 0);
		
		SetAngle(angle);
		
		if (spriteRenderer.sprite != null)
		{
			GetComponent<BoxCollider2D>().size = spriteRenderer.sprite.bounds.size;
		}
	}
	public override void SetAngle(float angle)
	{
		// Mirror
		if (linkedObject.transform.localScale.x < 0)
		{
			// For a mirrored object the angle is reflected. For example, 30 becomes 270 + 60 =
			// 330, and 120 becomes 180 + 60 = 240.
			if (angle < 90)
			{
				angle = 270 + (90 - angle);
			}
			else
			{
				angle = 180 + (180 - angle);
			}
		}
        // Alpha is the angle as a fraction of a full turn. For example, 450 wraps to 90, which
        // gives 0.25.
        spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, (angle % 360) / 360);
	}
}
