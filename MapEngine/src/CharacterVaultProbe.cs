/*
 * Probes for obstacles over one physics step. Setup sizes the trigger circle to three quarters of
 * the character's foot radius and places it on the foot-collider layer. Enabling the component
 * resets the contact count and CollisionChecked. The first FixedUpdate then disables the component
 * and sets CollisionChecked. collisionFound is public and is not cleared in OnEnable, so it keeps
 * any earlier value.
 */
using UnityEngine;
[RequireComponent(typeof(CircleCollider2D))]
public class CharacterVaultProbe : MonoBehaviour
{
    public CircleCollider2D ProbeCollider { get; private set; }
    public bool CollisionChecked { get; private set; }
    public bool collisionFound;
    private int collisionCount;

    public void Setup(CharacterInput character)
    {
        ProbeCollider = GetComponent<CircleCollider2D>();
        ProbeCollider.isTrigger = true;
        ProbeCollider.enabled = false;
        ProbeCollider.radius = character.FootRadius * 0.75f;
        gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
    }

    void OnEnable()
    {
        CollisionChecked = false;
        collisionCount = 0;
    }

    void FixedUpdate()
    {
        enabled = false;
        CollisionChecked = true;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.isTrigger && other.GetComponent<CharacterInput>() == null)
        {
            // A solid, non-character collider counts at once if it contains the probe centre;
            // otherwise it takes two such contacts. Because || short-circuits, a centre hit does
            // not increment the count.
            if (other.OverlapPoint(ProbeCollider.bounds.center) || ++collisionCount >= 2)
            {
                collisionFound = true;
            }
        }
    }
}
