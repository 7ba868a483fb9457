/*
 * Keeps a two-sprite shadow copy of a linked character, made of a legs renderer and a torso
 * renderer. Each frame it copies their sprites, scales and positions from the character. Each
 * renderer's color works as a data channel rather than a tint. Red holds the sprite's texture-rect
 * yMin as a fraction of the texture height, green holds xMin as a fraction of the width, blue is
 * zero, and alpha holds the shadow angle as a fraction of a full turn.
 */
using UnityEngine;

[RequireComponent(typeof(CircleCollider2D))]
public class CharacterShadowCaster : ShadowCaster
{
    public SpriteRenderer renderer_torso;
    public SpriteRenderer renderer_legs;

	public CharacterInput linkedObject;
	public Vector3 legsOffset;

	/// <summary>
	/// Setup runs only when a character is already linked. Update reads linkedObject every frame
	/// without checking it.
	/// </summary>
	void OnEnable()
	{
		if (linkedObject != null)
		{
			Setup(linkedObject);
		}
	}

	// Update is called once per frame
	void Update () 
	{
		renderer_legs.sprite = linkedObject.renderer_Legs.sprite;
		renderer_legs.transform.localScale = linkedObject.renderer_Legs.transform.localScale;
		// Only the legs get the extra legsOffset. The torso copies the character's local position
		// unchanged.
		renderer_legs.transform.localPosition = linkedObject.renderer_Legs.transform.localPosition + legsOffset;
		// For example, a sprite whose rect starts at yMin 128 in a 512-pixel-tall texture gives
		// red = 0.25.
		renderer_legs.color = new Color(renderer_legs.sprite.textureRect.yMin / renderer_legs.sprite.texture.height, renderer_legs.sprite.textureRect.xMin / renderer_legs.sprite.texture.width, 0f, 0f);

		renderer_torso.sprite = linkedObject.renderer_Torso.sprite;
		renderer_torso.transform.localScale = linkedObject.renderer_Torso.transform.localScale;
		renderer_torso.transform.localPosition = linkedObject.renderer_Torso.transform.localPosition;
		renderer_torso.color = new Color(renderer_torso.sprite.textureRect.yMin / renderer_torso.sprite.texture.height, renderer_torso.sprite.textureRect.xMin / renderer_torso.sprite.texture.width, 0f, 0f);

        // The color assignments above reset alpha to 0, so the angle, taken from the inherited
        // angle field, must be written back after them each frame.
        SetAngle(angle);
	}

    public override void SwitchEnabled(bool enabled)
    {
        // The component and both renderers switch together, and only when the requested state
        // differs from the current one.
        if (this.enabled != enabled)
        {
            this.enabled = enabled;
            renderer_torso.enabled = enabled;
            renderer_legs.enabled = enabled;
        }
    }

    public void Setup(CharacterInput character, float angle = 0f)
    {
        renderer_legs.sprite = character.renderer_Legs.sprite;
        renderer_torso.sprite = character.renderer_Torso.sprite;

        // This changes the sharedMaterial, so the render queue applies to every renderer using
        // that material, not just this one.
        renderer_legs.sharedMaterial.renderQueue = 1501;
        renderer_legs.color = new Color(renderer_legs.sprite.textureRect.yMin / renderer_legs.sprite.texture.height, renderer_legs.sprite.textureRect.xMin / renderer_legs.sprite.texture.width, 0f, 0f);

        renderer_torso.sharedMaterial.renderQueue = 1501;
        renderer_torso.color = new Color(renderer_torso.sprite.textureRect.yMin / renderer_torso.sprite.texture.height, renderer_torso.sprite.textureRect.xMin / renderer_torso.sprite.texture.width, 0f, 0f);

        SetAngle(angle);

        // The shadow's collider is sized to the character's foot radius.
        GetComponent<CircleCollider2D>().radius = character.FootRadius;
    }

    /// <summary>
    /// The angle is in degrees and is wrapped into a 0–1 fraction. For example, 450 gives 450 % 360
    /// = 90, which becomes 0.25. A negative angle keeps its sign under %, so -90 gives -0.25.
    /// </summary>
    public override void SetAngle(float angle)
    {
        renderer_legs.color = new Color(renderer_legs.color.r, renderer_legs.color.g, renderer_legs.color.b,
                                    angle % 360f / 360f);

        renderer_torso.color = new Color(renderer_torso.color.r, renderer_torso.color.g, renderer_torso.color.b,
                                    angle % 360f / 360f);
    }
}
