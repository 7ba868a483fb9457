/*
 * Plays the menu click sound, using the fire sound when the button (or a supplied flag) is
 * interactable and the empty-weapon sound when it is not.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class UI_MenuButton
  : MonoBehaviour
{
  public void PlayClickSound()
  {
    if (GetComponent<Button>().IsInteractable())
    {
      AudioHelper.PlaySound("event:/Weapons/revolver_shot");
    }
    else
    {
      AudioHelper.PlaySound("event:/Weapons/weapon_empty");
    }
  }

  public static void PlayClickSound(bool interactable)
  {
    if (interactable)
    {
      AudioHelper.PlaySound("event:/Weapons/revolver_shot");
    }
    else
    {
      AudioHelper.PlaySound("event:/Weapons/weapon_empty");
    }
  }
}
