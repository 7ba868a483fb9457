/*
 * A candle stand that needs three hits. Hits closer together than 0.3 seconds of level time are
 * ignored, and each accepted hit swaps in the next animator controller. On the third accepted hit
 * it clears the override and calls the base Hit, which then runs the normal break path.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BreakableProp_ChurchCandleStand : BreakableProp
{
    private const float INVULNERABILITY_WINDOW = 0.3f;

    public AnimatorOverrideController[] integrityAnimators;

    public LightSource mainLightSource;

    public Transform fallingCandlesRoot; 

    float lastHitMoment;

    private void Awake()
    {
        hitPoints = 3;
        // Installing the override makes the base Hit route every hit, including trigger contacts,
        // through Hit_.
        hitOverrideMethod = Hit_;
    }

    private IEnumerator Start()
    {
        // The main light is activated one frame after start.
        yield return null;
        mainLightSource.gameObject.SetActive(true);
    }

    private bool Hit_(Vector2 hitPoint)
    {
        // For example, hits at 1.0 s and 1.2 s are 0.2 s apart, which is within the window, so the
        // second one only spawns the hit effect.
        if (Time.timeSinceLevelLoad - lastHitMoment > INVULNERABILITY_WINDOW && hitPoints >0)
        {
            hitPoints--;
            lastHitMoment = Time.timeSinceLevelLoad;

            if (hitPoints <= 0)
            {
                // The override is cleared first, so the base Hit call below runs its own logic
                // instead of coming back here. Hit points go from 0 to -1 there, which still
                // breaks the prop.
                hitOverrideMethod = null;

                StartCoroutine(FinalLoopAnimation_());

                mainLightSource.GetComponentInChildren<Collider2D>().enabled = true;
                mapObject.footArea.enabled = false;

                AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK,transform.position,"Material",2);

                return Hit(hitPoint);
            }
            else
            {
                SpriteFX.SpawnEffect(hitEffect, gameObject, hitPoint, fxHeightOffset);
                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MetalPlates, gameObject, hitPoint, fxHeightOffset);
                // After the first hit, hitPoints is 2 and the controller at index 1 is used. After
                // the second, index 2 is used. Index 0 is not picked here.
                animator.runtimeAnimatorController = integrityAnimators[3 - hitPoints];

                AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, transform.position, "Material", 2);
            }
        }
        else
        {
            SpriteFX.SpawnEffect(hitEffect, gameObject, hitPoint, fxHeightOffset);
        }

        return false;
    }

    /// <summary>
    /// Waits for the PermanentSprite state, then stops the stand's animator and starts every child
    /// under fallingCandlesRoot on loop 1.
    /// </summary>
    private IEnumerator FinalLoopAnimation_()
    {
        while (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            yield return null;
        }

        animator.enabled = false;
        foreach (Transform fallingCandleAnimRoot in fallingCandlesRoot)
        {
            fallingCandleAnimRoot.GetComponent<Animator>().enabled = true;
            fallingCandleAnimRoot.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
        }
    }
}
