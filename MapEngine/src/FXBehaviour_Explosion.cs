/*
 * When the animator enters the Bullet_Clip Destroy state, calls DestroyPooled on the object's
 * PooledObject.
 */
using UnityEngine;
using Globals;

public class FXBehaviour_Explosion : StateMachineBehaviour
{
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if(stateInfo.shortNameHash == AnimatorHashes.FX.Bullet_Clip.States.Destroy)
		{
			animator.gameObject.GetComponent<PooledObject>().DestroyPooled();
		}
	}
}
