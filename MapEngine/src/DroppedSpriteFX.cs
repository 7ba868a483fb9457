/*
 * Settles a dropped sprite down onto whatever it lands on. Each enable resets the fall targets and
 * turns the circle collider on for one frame, so OnTriggerEnter2D can measure a drop to the bottom
 * of a sprite it overlaps. If no contact set a target and forceFall is on, the sprite falls by the
 * collider's offset instead. LerpDown_ then eases the y position from startY to endY along
 * fallCurve.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(CircleCollider2D))]
[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(Rigidbody2D))]
public class DroppedSpriteFX : MonoBehaviour
{
    public float fallSpeed = 0.2f;
    public AnimationCurve fallCurve;
    public bool forceFall;
    /// <summary>
    /// The first enable records the inspector values of fallSpeed and forceFall; later enables
    /// restore them, so changes made during one use do not carry into the next.
    /// </summary>
    private bool firstEnable = true;
    private float startY;
    private float endY;
    private float colliderOffset;
    private CircleCollider2D coll;
    private bool original_forceFall;
    private float original_fallSpeed;

    private void OnEnable()
    {
        if (firstEnable)
        {
            original_fallSpeed = fallSpeed;
            original_forceFall = forceFall;

            firstEnable = false;
        }
        else
        {
            fallSpeed = original_fallSpeed;
            forceFall = original_forceFall;
        }

        startY = 0f;
        endY = 0f;
        if (coll == null) coll = GetComponent<CircleCollider2D>();
        colliderOffset = coll.offset.y;
        coll.enabled = false;
        StartCoroutine(CollisionCheckRoutine_());
    }

    private IEnumerator CollisionCheckRoutine_()
    {
        // Waits one frame before enabling the collider, then keeps it on for exactly one frame,
        // which is the only window in which trigger contacts can set startY and endY.
        yield return null;
        coll.enabled = true;
        yield return null;
        coll.enabled = false;
        // Both values still being zero means no trigger contact set a target during that frame.
        if (forceFall && startY == 0f && endY == 0f)//Force descend despite collider of target not being on trigger yet, descend regardless.
        {
            startY = transform.position.y;
            endY = transform.position.y - Mathf.Abs(colliderOffset);
            StartCoroutine(LerpDown_());
        }
    }

    private IEnumerator LerpDown_()
    {
        float elapsedTime = 0f;
        float fallDistance = startY - endY;
        // With fallDistance 0.4 and fallSpeed 0.2 the fall lasts 2 seconds. A curve value of 1
        // keeps startY and 0 reaches endY, and the last frame may evaluate the curve slightly past
        // 1.
        float fallTime = fallDistance / fallSpeed;
        while (elapsedTime < fallTime)
        {
            elapsedTime += Time.deltaTime;
            float heightValue = fallCurve.Evaluate(elapsedTime / fallTime);
            transform.position = new Vector3(transform.position.x, startY - fallDistance * (1f - heightValue), transform.position.z);
            yield return null;
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        //Position must be below that of the colliding object
        if (transform.position.z < other.transform.position.z)
        {
            if (!other.CompareTag(Globals.TagDictionary.IGNOREDROPPEDFX))
            {
                SpriteRenderer otherSprite = other.transform.GetComponentInParent<SpriteRenderer>();
                if (otherSprite != null)
                {
                    // The drop runs from the top of this collider's circle to the bottom of the
                    // other sprite's bounds, and that sprite may sit on the other object or on a
                    // parent.
                    float distance = (coll.bounds.center.y + coll.radius) - otherSprite.bounds.min.y;
                    startY = transform.position.y;
                    endY = transform.position.y - distance;
                    StartCoroutine(LerpDown_());
                }
            }
        }
    }

    /// <summary>
    /// coll is assigned only in OnEnable, so this needs a prior enable; the offset it stores
    /// becomes the forced fall distance on the next collision check.
    /// </summary>
    public void SetDropHeight(float height)
    {
        coll.offset = Vector2.down * Mathf.Abs(height);
        colliderOffset = coll.offset.y;
    }
}
