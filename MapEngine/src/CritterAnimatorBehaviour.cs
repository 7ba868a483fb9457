/*
 * On entering the Idle Selector state, writes a random idle index to the IdleSelector parameter;
 * the exit callback does nothing.
 */
using UnityEngine;
using Globals;

public class CritterAnimatorBehaviour : StateMachineBehaviour
{
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (stateInfo.shortNameHash == AnimatorHashes.CritterAnimator.States.IdleSelector)
		{
			// Integer Random.Range excludes its upper bound, so an IdleAnimationCount of 3 yields
			// 0, 1 or 2.
			animator.SetInteger(
				AnimatorHashes.CritterAnimator.Parameters.IdleSelector,
				Random.Range(0, animator.GetInteger(AnimatorHashes.CritterAnimator.Parameters.IdleCount)));
		}
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
	}
}
