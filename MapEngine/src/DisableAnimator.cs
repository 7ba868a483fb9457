/*
 * Switches the whole Animator component off as soon as the state carrying this behaviour is
 * entered.
 */
using UnityEngine;

public class DisableAnimator : StateMachineBehaviour
{
	override public void OnStateEnter (Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.enabled = false;
	}
}
