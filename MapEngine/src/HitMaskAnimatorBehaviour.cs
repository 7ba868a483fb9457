/*
 * Drives the hit-mask screen effect through the main camera's ImagePostProcess material while an
 * animator state plays. The animator's "Index" integer selects entries from the UI_HitMask
 * grayscale and tint arrays. Forward playback blends the tint from entry Index-1 to Index, and
 * reverse playback from Index+1 to Index. Update fires "Finished" once normalized time reaches
 * "AnimationTarget", or 1 minus it when reversed.
 */
using UnityEngine;

public class HitMaskAnimatorBehaviour : StateMachineBehaviour
{
    /// <summary>
    /// Normalized time at state entry; the blend measures progress from this point.
    /// </summary>
    float startingTime;
    Color startingColor;
    Color targetColor;

    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (stateInfo.speed > 0)
        {
            // Forward entry sets grayscale at once, with Index clamped into the array; with Index
            // 0 both tints clamp to entry 0.
            Camera.main.gameObject.GetComponent<ImagePostProcess>().material.SetFloat("_GrayscaleFactor", animator.GetComponent<UI_HitMask>().grayscaleValues[Mathf.Clamp(animator.GetInteger("Index"), 0, animator.GetComponent<UI_HitMask>().grayscaleValues.Length - 1)]);

            startingColor = animator.GetComponent<UI_HitMask>().colorTint[Mathf.Clamp(animator.GetInteger("Index") - 1, 0, animator.GetComponent<UI_HitMask>().colorTint.Length - 1)];
            targetColor = animator.GetComponent<UI_HitMask>().colorTint[Mathf.Clamp(animator.GetInteger("Index"), 0, animator.GetComponent<UI_HitMask>().colorTint.Length - 1)];
            startingTime = stateInfo.normalizedTime;
        }
        else
        {
            startingColor = animator.GetComponent<UI_HitMask>().colorTint[animator.GetInteger("Index") + 1];
            targetColor = animator.GetComponent<UI_HitMask>().colorTint[animator.GetInteger("Index")];
            startingTime = stateInfo.normalizedTime;
        }

    }

    // OnStateExit is called when a transition ends and the state machine finishes evaluating this state
    override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // In reverse, grayscale is applied only on exit, after the tint blend has run.
        if (stateInfo.speed < 0)
            Camera.main.gameObject.GetComponent<ImagePostProcess>().material.SetFloat("_GrayscaleFactor", animator.GetComponent<UI_HitMask>().grayscaleValues[Mathf.Clamp(animator.GetInteger("Index"), 0, animator.GetComponent<UI_HitMask>().grayscaleValues.Length - 1)]);
    }

    // OnStateUpdate is called on each Update frame between OnStateEnter and OnStateExit callbacks
    override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (stateInfo.speed > 0)
        {
            if (stateInfo.normalizedTime >= animator.GetFloat("AnimationTarget"))
            {
                animator.SetTrigger("Finished");
            }

            // Blend factor is elapsed time over the remaining span: start 0, target 0.5 and time
            // 0.25 give 0.5.
            Camera.main.gameObject.GetComponent<ImagePostProcess>().material.SetColor("_Color", Color.Lerp(startingColor, targetColor,
                (stateInfo.normalizedTime - startingTime) / (animator.GetFloat("AnimationTarget") - startingTime)));
        }
        else
        {
            if (stateInfo.normalizedTime >= 1 - animator.GetFloat("AnimationTarget"))
            {
                animator.SetTrigger("Finished");
            }

            Camera.main.gameObject.GetComponent<ImagePostProcess>().material.SetColor("_Color", Color.Lerp(startingColor, targetColor,
                Mathf.Abs((stateInfo.normalizedTime - startingTime) / (1 - animator.GetFloat("AnimationTarget") - startingTime))));
        }
    }
}
