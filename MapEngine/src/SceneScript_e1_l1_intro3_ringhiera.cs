/*
 * Sets up an on-foot scene with the gun locked and walking forced. It hides door1, shows door2 and
 * door3 open and passable, and runs only a level-skip listener after initialization.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ringhiera e1_l1_intro-3
/// </summary>
public class SceneScript_e1_l1_intro3_ringhiera : SceneScript
{
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
 
	public Sprite openDoorSprite;

	IEnumerator Start ()
	{
		yield return base.Initialize(Globals.SceneType.FootScene);

		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 1));
	}

	protected override IEnumerator InitialSetup ()
	{

		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;
		FindObjectsByName(new string[]{ "door1", "door2", "door3" });

		// All three doors are indexed directly, so each must be found by the lookup above.
		scriptedObjects["door1"].gameObject.SetActive(false);
		scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = openDoorSprite;
		scriptedObjects["door2"].GetComponent<MapObject>().solidArea.enabled = false;
		scriptedObjects["door3"].GetComponent<SpriteRenderer>().sprite = openDoorSprite;
		scriptedObjects["door3"].GetComponent<MapObject>().solidArea.enabled = false;

		yield return null;
	}
}
