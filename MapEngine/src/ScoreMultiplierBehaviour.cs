/*
 * Resets the MultiplierValue integer parameter to zero whenever the state carrying this behaviour
 * is entered.
 */
using UnityEngine;

public class ScoreMultiplierBehaviour : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.SetInteger("MultiplierValue", 0); 
    }
}
