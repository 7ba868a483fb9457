/*
 * On click, starts the level selector's DelayedLevelLoad coroutine for this button's descriptor
 * with a 1.0 delay.
 */
using UnityEngine;

public class UI_Button_LevelLauncher : MonoBehaviour {

	public UI_LevelSelector levelSelectorRoot;
	public UI_LevelSelector.LevelLoaderDescription levelLoadDescriptor;

	//Lo chiama l'OnClick
	public void ButtonClick()
	{
		levelSelectorRoot.StartCoroutine(levelSelectorRoot.DelayedLevelLoad(levelLoadDescriptor, 1.0F));
	}
}
