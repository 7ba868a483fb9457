/*
 * Runs a walk-only bar scene. Setup looks up the smoker and bartender by name, locks the gun,
 * forces walking and darkens the camera post-process to a night factor of 0.6. After Initialize,
 * two separate coroutines each wait for the player to reach one character and then show that
 * character's localized speech bubble once, for five seconds. Leaving the map sets the night
 * factor back to 0.7.
 */
using UnityEngine;
using System.Collections;
using I2.Loc;

public class SceneScript_e1_l0_3_bar : SceneScript {

	// Use this for initialization
	IEnumerator Start () {

		yield return base.Initialize(Globals.SceneType.FootScene);

		// start npcs/quote coroutines, no need to wait
		StartCoroutine(SmokerQuote());
		StartCoroutine(BartenderQuote());
	}

	protected override IEnumerator InitialSetup() {

		FindObjectsByName(new string[]{"smoker", "bartender"});

		ForcePlayerGunLock();

		playerCharacter.CharacterInput.ForceWalk = true;

		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.6f);

		yield return null;
	}

	protected override void OnMapLeave () {
		base.OnMapLeave();

		mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
	}

	IEnumerator SmokerQuote() {

		// The lookup is tried again in case setup did not register the object; if it is still
		// missing, no quote is shown.
		if (!scriptedObjects.ContainsKey("smoker")) {
			FindObjectByName("smoker", "smoker");
		}

		if (scriptedObjects.ContainsKey("smoker")) {
			// Distance counts only x and y, so depth is ignored; the quote fires once the feet are
			// within one unit of the smoker.
			while (((Vector2)playerCharacter.CharacterInput.FootPosition - (Vector2)scriptedObjects["smoker"].transform.position).magnitude > 1f) {
				yield return null;
			}

			GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["smoker"], new Vector2(0f, 0.62f), Vector2.zero, ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l0_3_bar-00"), 5f);
		}
	}

	IEnumerator BartenderQuote() {

		if (!scriptedObjects.ContainsKey("bartender")) {
			FindObjectByName("bartender", "bartender");
		}

		if (scriptedObjects.ContainsKey("bartender")) {
			// Fires once the player is at most one unit above the bartender: a bartender at y = 2
			// triggers at y ≤ 3.
			while (playerObject.transform.position.y > scriptedObjects["bartender"].transform.position.y + 1f) {
				yield return null;
			}

			GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["bartender"], new Vector2(-0.05f, 0.6f), new Vector2(-0.05f, 0f), ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l0_3_bar-01"), 5f);

			yield return new WaitForSeconds(5.25f);
		}
	}
}
