/*
 * Copies a map object's sprite onto this caster and packs shadow data into its color. Red and
 * green hold the sprite's vertical start and height as fractions of its texture's height, blue
 * holds a sort height, and alpha holds the angle. SetAngle also moves the caster relative to the
 * object, using the angle's cosine and the object's foot area.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(BoxCollider2D))]
public class CardboardShadowCaster : ObjectShadowCaster {
	private SpriteRenderer spriteRenderer;
	// Use this for initialization
	private void OnEnable() {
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
        float sortHeight = spriteRenderer.bounds.size.y * Globals.Globals.DEFAULT_PPU / 255f;
        if (mapObject.footArea != null)
        {
            sortHeight = (spriteRenderer.bounds.size.y - mapObject.footArea.bounds.size.y) * Globals.Globals.DEFAULT_PPU / 255f;
        }
		// For example, a textureRect with yMin 64 and height 128 on a 512-pixel-high texture gives
		// red 0.125 and green 0.25.
		float newX = spriteRenderer.sprite.textureRect.yMin / spriteRenderer.sprite.texture.height;
		float newY = spriteRenderer.sprite.textureRect.height / spriteRenderer.sprite.texture.height;
		// This edits the shared material, so the render queue changes for every renderer that uses
		// that material.
		spriteRenderer.sharedMaterial.renderQueue = 1501;
        spriteRenderer.color = new Color(newX, newY, sortHeight, 0);
		spriteRenderer.transform.position = new Vector3(mapObject.transform.position.x, mapObject.transform.position.y, 0);
		
		SetAngle(angle);
		GetComponent<BoxCollider2D>().size = spriteRenderer.sprite.bounds.size;
	}
	public override void SetAngle(float angle)
	{
        // Alpha is the angle as a fraction of a full turn, the same encoding the box caster uses.
        spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, (angle % 360) / 360);

        // The cosine is negative between 90 and 270 degrees. At 180 it is -1, which is flipped to
        // 1, so the caster shifts by the foot area's full vertical extent on top of the offset.
        float angleShift = Mathf.Cos(angle * Mathf.Deg2Rad);
        if (angleShift < 0 && linkedObject != null && linkedObject.footArea != null)
        {
            // Reverse the shift on the footsteps
            angleShift *= -1;

            float mirrorScale = 1;
            // A mirrored object flips the x offset, but only for angles below 180.
            if (linkedObject.transform.localScale.x < 0 && angle < 180)
            {
                mirrorScale = -1;
            }

            transform.localPosition = new Vector3(linkedObject.shadowCasterOffset.x * mirrorScale, angleShift * linkedObject.footArea.bounds.extents.y + linkedObject.shadowCasterOffset.y, transform.localPosition.z);
        }
        else
        {
            angleShift = 0;
            // Mathf.Sign returns 1 for zero, so only a negative angle flips the x offset here.
            transform.localPosition = new Vector3(linkedObject.shadowCasterOffset.x * Mathf.Sign(angle), linkedObject.shadowCasterOffset.y, transform.localPosition.z);
        }
    }
}
