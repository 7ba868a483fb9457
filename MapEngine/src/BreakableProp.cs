/*
 * Counts hits on a prop, and when its hit points run out it plays a one-shot break animation,
 * switches off its collision areas, spawns break effects and a sound, and then destroys the
 * animated object once that animation ends. If hitOverrideMethod is set, Hit hands the whole
 * decision to it instead. OnDestroy lets other code react at the moment of breaking. Any collider
 * carrying CharacterInput that enters this object's trigger counts as a hit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BreakableProp : MonoBehaviour
{
    public Animator animator;
    public MapObject mapObject;

    [Header("Effect")]
    public SpriteFX.FXType destroyEffect;
    public int fxCount;
    public float fxSpread;
    public Vector2 fxOffset;
    public float fxHeightOffset;

    public bool droppedFX;
    public float dropHeight;
    public float dropSpeed;

    public string fxSoundEvent;

    public SpriteFX.FXType hitEffect;

    public bool DestroyCompletely = true;

    public int hitPoints = 1;

    // Called externally
    public delegate bool HitOverride(Vector2 hitPoint);
    /// <summary>
    /// When this is set, Hit returns the delegate's result and skips its own counting, its effects
    /// and its break logic.
    /// </summary>
    public HitOverride hitOverrideMethod;

    // Called by the breakableprop
    public System.Action OnDestroy;

    /// <summary>
    /// Returns true on a hit that leaves hit points at zero or below, which is the hit that breaks
    /// the prop. Any other hit returns false.
    /// </summary>
    public bool Hit(Vector2 hitPoint)
    {
        if (hitOverrideMethod != null)
        {
            return hitOverrideMethod.Invoke(hitPoint);
        }

        // With the default of 1, the first hit breaks the prop.
        hitPoints--;

        if (hitPoints <= 0)
        {
            // The animator is enabled before its parameters are set, so the one-shot can play even
            // if the animator started out disabled.
            animator.enabled = true;

            // The permanent one-shot flag and the trigger together start the break animation, and
            // Destroy_ then watches it.
            animator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            animator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

            if (mapObject != null)
            {
                if (mapObject.footArea != null)
                {
                    mapObject.footArea.enabled = false;
                }
                if (mapObject.solidArea != null)
                {
                    mapObject.solidArea.enabled = false;
                }
            }

            // Destruction is deferred to a coroutine, so the object survives until the break
            // animation has played.
            StartCoroutine(Destroy_());

            if (OnDestroy != null)
            {
                OnDestroy();
            }

            // Spawn Destroy Effects
            if (destroyEffect != 0 && fxCount > 0)
            {
                // Effects are scattered only when there is both a spread and more than one effect.
                // Each spawn lands within plus or minus fxSpread of the offset position on x and
                // on y, so a spread of 0.5 allows up to half a unit either way.
                if (fxSpread > 0 && fxCount > 1)
                {
                    for (int i = 0; i < fxCount; i++)
                    {
                        Vector3 spawnPos = new Vector3(transform.position.x + fxOffset.x + UnityEngine.Random.Range(-fxSpread, fxSpread),
                                                        transform.position.y + fxOffset.y + UnityEngine.Random.Range(-fxSpread, fxSpread));
                        if (!droppedFX)
                        {
                            SpriteFX.SpawnEffect(destroyEffect, gameObject, spawnPos, fxHeightOffset);
                        }
                        else
                        {
                            SpriteFX.SpawnDroppedEffect(destroyEffect, gameObject, spawnPos, dropHeight, dropSpeed, fxHeightOffset);
                        }
                    }
                }
                else
                {
                    // This branch spawns exactly one effect at the offset position, even if
                    // fxCount is greater than 1 with zero spread.
                    if(!droppedFX)
                    {
                        SpriteFX.SpawnEffect(destroyEffect, gameObject, (Vector2)transform.position + fxOffset, fxHeightOffset);
                    }
                    else
                    {
                        SpriteFX.SpawnDroppedEffect(destroyEffect, gameObject, (Vector2)transform.position + fxOffset, dropHeight, dropSpeed, fxHeightOffset);
                    }
                }
            }

            if (!string.IsNullOrEmpty(fxSoundEvent))
            {
                AudioHelper.PlaySound(fxSoundEvent, transform.position);
            }

            // Disable collider if any
            if (GetComponent<Collider2D>() != null)
            {
                GetComponent<Collider2D>().enabled = false;
            }
            else if (GetComponent<MapObject>() != null && GetComponent<MapObject>().solidArea != null)
            {
                GetComponent<MapObject>().solidArea.enabled = false;
            }

            return true;
        }

        // A hit that does not break the prop shows the hit effect at the point of impact.
        if (hitEffect != 0)
        {
            SpriteFX.SpawnEffect(hitEffect, gameObject, hitPoint, fxHeightOffset);
        }

        return false;
    }

	/// <summary>
	/// Waits for the animator to enter OneShot1 and then to leave it, so the whole one-shot plays
	/// before the animator's GameObject is destroyed. That GameObject may be a different object
	/// from this one.
	/// </summary>
	private IEnumerator Destroy_()
    {
        while (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.OneShot1)
		{
			yield return null;
		}

        while (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.OneShot1)
		{
			yield return null;
		}

        if (DestroyCompletely)
        {
            Destroy(animator.gameObject);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.GetComponent<CharacterInput>() != null)
        {
            // Contact carries no impact point, so zero is passed.
            Hit(Vector2.zero);
        }
    }
}
