/*
 * Animator state callbacks that keep a CharacterInput's coarse collider, cover registration and
 * lock booleans in step with the state being entered or left. Ducking, Rolling and QuickVaultCheck
 * on layer 0 switch the collider to its ducking rectangle, Idle on layer 0 switches it back and
 * clears Ducked, and Dead and Vaulting are matched on any layer. Rolling disables the collider on
 * entry and its exit re-enables it, so the two callbacks work as a pair. Exits from reload and
 * push states on layer 2 call back into CharacterInput.
 */
using UnityEngine;
using Globals;

public class CharacterAnimatorBehaviour : StateMachineBehaviour
{
	public override void OnStateEnter (Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
		// Ducking States
        if ((stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Ducking ||
            stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Rolling ||
            stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.QuickVaultCheck) && (layerIndex == 0))
        {
            CharacterInput character = animator.GetComponent<CharacterInput>();

            if (stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Ducking ||
            stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.QuickVaultCheck)
            {
				if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Ducking)
				{
					animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Ducked, true);
				}
                // Every cover object whose activation area holds the character's foot position
                // registers it, so one character can be registered with several cover objects at
                // once.
                foreach (CoverObject cObj in CoverObject.instances)
                {
					if(cObj.IsPointInsideActivationArea(character.FootPosition))
					{
                    	cObj.RegisterCharacter(character);
					}
                }
                // Cover visibility is checked only for real Ducking under HumanPlayer control, never
                // for the quick vault check.
                if(character.currentMode == CharacterInput.ControllerMode.HumanPlayer 
					&& stateInfo.shortNameHash != AnimatorHashes.CharacterAnimator.States.QuickVaultCheck)
				{
                    character.CheckCoverVisibilitySituation();
				}
            }
            else
            {
                // Rolling gets no cover registration; instead it turns the coarse collider off and
                // sets RollLock and Ducked.
                character.coarseCollider.enabled = false;
                animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.RollLock, true);
				animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Ducked, true);
            }

			if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.QuickVaultCheck)
			{
				animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.SpacebarLock, true);
			}

            if(character.coarseCollider != null)
            {
                // The Rect's position becomes the collider offset and its size the collider size.
                character.coarseCollider.offset = character.ColliderBounds_Ducking.position;
                character.coarseCollider.size =character.ColliderBounds_Ducking.size;
            }
        }
        else if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Idle && (layerIndex == 0))
        {
            CharacterInput character = animator.GetComponent<CharacterInput>();
            if(character.coarseCollider != null)
            {
                // A zero-size normal rectangle counts as unset and leaves the collider's current
                // shape in place.
                if(character.ColliderBounds_Normal.size != Vector2.zero)
                {
                    character.coarseCollider.offset = character.ColliderBounds_Normal.position;
                    character.coarseCollider.size =character.ColliderBounds_Normal.size;
                }
            }

            animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Ducked, false);

        }
        else if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.ShoulderDash && (layerIndex == 0))
        {
            animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.SpacebarLock, true);
        }
        else if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Dead)
        {
            // Dead is matched on every layer, not only layer 0, and clears Strangled.
            animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);
        }
        else if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Vaulting)
        {
             
            animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.RollLock, true);
        }
    }
 
    /// <summary>
    /// On layer 2, leaving Reloading triggers a reload only if the layer has not moved straight
    /// into Reloading_Crouch, while leaving Reloading_Crouch always does. A standing-to-crouched
    /// switch therefore calls ReloadGun once, at the crouched exit.
    /// </summary>
    override public void OnStateExit (Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Gun stuff
		if((layerIndex == 2 && stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Reloading && animator.GetCurrentAnimatorStateInfo(layerIndex).shortNameHash != AnimatorHashes.CharacterAnimator.States.Reloading_Crouch)
            || (layerIndex == 2  && stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Reloading_Crouch))
        {
            CharacterInput character = animator.GetComponent<CharacterInput>();
            character.ReloadGun(0);
            // Clearing DrawGun stops a trigger set during the reload from starting a draw right
            // after it.
            animator.ResetTrigger(AnimatorHashes.CharacterAnimator.Parameters.DrawGun);
        }
		
		// Rolling states
        else if(stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Rolling && (layerIndex == 0))
        {
            CharacterInput character = animator.GetComponent<CharacterInput>();
            // Undoes the collider disable and the Ducked flag set when Rolling was entered.
            character.coarseCollider.enabled = true;
            animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Ducked, false);
        }

        // Pushing states
        else if(layerIndex == 2 && (stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Pushing ||
			stateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Pushing_NoGun))
        {
            CharacterInput character = animator.GetComponent<CharacterInput>();
            // Ending either push state on layer 2 calls Push with a zero vector.
            character.Push(Vector2.zero);
        }
    }
}
