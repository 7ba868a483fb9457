/*
 * Drives a bullet clip effect's animator. Entering the Selector state picks a random AnimSelector
 * value that chooses the animation. Entering the Destroy state sets the selector to -1 and returns
 * the object to its pool through PooledObject.
 */
using UnityEngine;

public class FXBehaviour_BulletClip : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (stateInfo.shortNameHash == Globals.AnimatorHashes.FX.Bullet_Clip.States.Selector)
        {
            animator.SetInteger(Globals.AnimatorHashes.FX.Bullet_Clip.Parameters.AnimSelector, Globals.StaticRandom.RandomNumber(0, 4));
        }
        else if (stateInfo.shortNameHash == Globals.AnimatorHashes.FX.Bullet_Clip.States.Destroy)
        {
            animator.SetInteger(Globals.AnimatorHashes.FX.Bullet_Clip.Parameters.AnimSelector, -1);
            animator.gameObject.GetComponent<PooledObject>().DestroyPooled();
        }
    }
}
