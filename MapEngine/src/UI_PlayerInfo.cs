using System.Collections;
using UnityEngine;
using UnityEngine.UI;


// temporary fix until we have the proper UI system in place
public class UI_PlayerInfo : MonoBehaviour 
{
	public GameCharacter player;		// player object we'll listen to
	
	public Slider					lifeBar;			// the slider that represents "life" level
	public HorizontalLayoutGroup	ammoBar;			// horizontal layout which contains single ammo units (like squares)
	
	private IEnumerator Start()
	{
		// Polls once per frame until a character in HumanPlayer mode exists; if several match, the
		// last one found wins.
		while (player == null)
		{
			if (player == null)
			{
				GameCharacter[] characters = FindObjectsOfType<GameCharacter>();
				foreach (GameCharacter character in characters)
				{
					if (character.CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer)
					{
						player = character;
					}
				}
			}
			
			yield return null;
		}
		
		// Subscribes once; nothing here unsubscribes.
		player.CharacterInput.OnAmmoChange += SetAmmoBar;
	}
	
	private void Update()
	{	
		if (player != null)
		{
			lifeBar.value = player.Health.Percentage;
		}
	}
	
	public void SetAmmoBar( int ammoCount)
	{
		int i = 0;
		// Each child of the layout is one ammo unit; the first ammoCount children stay visible.
		foreach (Transform T in ammoBar.transform)
		{
			T.gameObject.SetActive( (i < ammoCount));
			i++;
		}
	}
}
