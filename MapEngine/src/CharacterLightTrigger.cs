/*
 * Counts how many light-source triggers the character is inside, recognised by the other
 * collider's parent being on the light-sources layer. Entering one lights the character: the
 * overlay turns white and the coarse collider is enabled. Leaving the last one turns the overlay
 * black and disables the collider again.
 */
using UnityEngine;

[RequireComponent(typeof(CharacterInput))]
public class CharacterLightTrigger : MonoBehaviour 
{
    private CharacterInput characterInput;
    private int lightSourcesCount;

	private void Awake()
	{
        characterInput = GetComponent<CharacterInput>();
	}

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.transform.parent != null &&
            other.transform.parent.gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.LIGHT_SOURCES))
        {
            lightSourcesCount++;
            characterInput.SetOvelayColor(Color.white, true);
            characterInput.coarseCollider.enabled = true;
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (other.transform.parent != null &&
            other.transform.parent.gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.LIGHT_SOURCES))
        {
            lightSourcesCount--;
            // Unmatched exits can push the count below zero, so it is reset to zero here. The next
            // entry then starts counting from one again.
            if (lightSourcesCount <= 0)
            {
                characterInput.SetOvelayColor(Color.black, true);
                lightSourcesCount = 0;
                characterInput.coarseCollider.enabled = false;
            }
        }
    }
}
