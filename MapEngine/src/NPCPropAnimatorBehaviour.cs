/*
 * On each state entry, unless the Loop bool is set, picks AnimSelector at random from 1 to 4,
 * because the upper bound 5 is excluded.
 */
using UnityEngine;

public class NPCPropAnimatorBehaviour : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!animator.GetBool("Loop"))
        {
            animator.SetInteger("AnimSelector", Random.Range(1,5));
        }
    }
}
