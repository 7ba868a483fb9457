/*
 * Hides the objects named tutorialCover and tutorialObject. If the session has not finished the
 * Molotov tutorial, it runs that tutorial for the player and, when a sidekick exists, for the
 * sidekick. Only the player's successful run marks the tutorial as completed.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l2_2_deposito : SceneScript {

	IEnumerator Start() {
		yield return base.Initialize(Globals.SceneType.FootScene);
	}

	override protected IEnumerator InitialSetup() {
		bool showTutorial = !SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Molotov;

		GameObject[] tutorialObjects = FindObjectsByName("tutorialCover", "tutorialObject");

		for (int i = 0; i < tutorialObjects.Length; ++i) {
			tutorialObjects[i].SetActive(false);
		}

		if (showTutorial) {
			Tutorial.instance.StartCoroutine(
				Tutorial.instance.MolotovTutorial(playerCharacter, null, (bool success) => {
					if (success) {
						SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Molotov = true;
					}
				}
				)
			);

			// The sidekick's run passes no callback, so its result never changes the session flag.
			if (FindSidekick() != null) {
				Tutorial.instance.StartCoroutine(
					Tutorial.instance.MolotovTutorial(FindSidekick(), null, null)
				);
			}
		}


		yield return null;
	}
}
