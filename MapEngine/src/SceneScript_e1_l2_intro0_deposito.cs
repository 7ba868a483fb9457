/*
 * Plays an on-foot intro scene. After base initialization, Start runs a level-skip listener and
 * the bartender conversation alongside its own wait for the player to step into a small rectangle
 * below "lanzetta". It then plays the boss conversation and re-enables the exit warp zone.
 * InitialSetup caches both characters in scriptedObjects, which every later step indexes, and
 * hides the exit. Each conversation switches the player's input to scripted mode and restores it
 * when the dialogue closes.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l2_intro0_deposito : SceneScript {

	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	IEnumerator Start() {
		yield return this.Initialize(Globals.SceneType.FootScene);

		// Started without waiting, so the skip listener stays active for the rest of the scene.
		this.StartCoroutine(this.ListenForLevelSkip(nextLevelDescriptor, 2));
		// Not awaited: Start moves straight on to WaitBossApproach, so the bartender talk and the
		// position check run side by side.
		this.StartCoroutine(this.BartenderConvo());

		yield return this.WaitBossApproach();

		yield return this.BossConvo();
		// The exit was disabled in InitialSetup, so the player can leave only after the boss
		// conversation.
		this.FindWarpZone("exitPoint").gameObject.SetActive(true);
	}

	protected override IEnumerator InitialSetup() {
		this.ForcePlayerGunLock();
		this.playerCharacter.CharacterInput.ForceWalk = true;

		// Registers both objects under their own names; BartenderConvo and BossConvo index these
		// keys directly.
		this.FindObjectsByName(new string[] { "lanzetta", "bartender" });
		this.scriptedObjects["lanzetta"].GetComponent<Animator>().Play("Idle", 0);
		this.scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Wait", true);

		this.FindWarpZone("exitPoint").gameObject.SetActive(false);

		yield return null;
	}
	
	protected IEnumerator WaitBossApproach() {
		// If the batch lookup did not register lanzetta, a single lookup is tried. If it is still
		// absent, the wait below is skipped and the coroutine ends at once.
		if (!this.scriptedObjects.ContainsKey("lanzetta"))
			this.FindObjectByName("lanzetta", "lanzetta");
		if (this.scriptedObjects.ContainsKey("lanzetta")) {
			Rect lanzettaActivationRect = new Rect();
			lanzettaActivationRect.size = new Vector2(0.5f, 1);
			// The rectangle is 0.5 wide and 1 tall, centred 1.2 below lanzetta. With lanzetta at
			// (3, 2) it spans x 2.75 to 3.25 and y 0.3 to 1.3.
			lanzettaActivationRect.center = this.scriptedObjects["lanzetta"].transform.position + new Vector3(0, -1.2f);
			// Polled once per frame against the player's foot position; Contains uses only x and
			// y.
			while (!lanzettaActivationRect.Contains(this.playerCharacter.CharacterInput.FootPosition))
				yield return null;
		}
	}

    protected IEnumerator BossConvo() {
		this.playerCharacter.CharacterInput.SwitchToScriptedMode();
		this.playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2, false);
		// Looks at angle PI/2 and aims one unit directly above the player.
		this.playerCharacter.CharacterInput.SetAimTarget(this.playerCharacter.transform.position + Vector3.up);

        // The Show callback clears this flag, and the loop below holds the coroutine until the
        // dialogue is dismissed.
        bool waitConvo = true;
		this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "lanzetta_bar",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-00",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "lanzetta_bar",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-01",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-02",
				},
		}, () => {
            waitConvo = false;
		});
        while (waitConvo)
            yield return null;

		// Runs exactly once, with i = 0.
		for (int i = 0; i < 1; i++) {
			this.scriptedObjects["lanzetta"].GetComponent<Animator>().Play("Animation 1");
			this.scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Wait", true);

			// The 0.25 s delay places the camera shake and hit sound just after the animation
			// starts.
			yield return new WaitForSeconds(0.25f);

			this.mapEngine.ShakeCamera(5, 3f);
			AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, this.scriptedObjects["lanzetta"].transform.position, "Material", 2);
			// Waits until layer 0 is back in the "Idle" state, so the second dialogue opens only
			// after the animation ends.
			while (this.scriptedObjects["lanzetta"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("Idle"))
				yield return null;
		}

		waitConvo = true;
		this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "lanzetta_bar",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-03",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-04",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "lanzetta_bar",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-05",
				},
		}, () => {
            waitConvo = false;
		});
        while (waitConvo)
            yield return null;

		// Returns control to the player once both dialogues are finished.
		this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}

	IEnumerator BartenderConvo() {
		this.playerCharacter.CharacterInput.SwitchToScriptedMode();
		this.playerCharacter.CharacterInput.SetLookingDirection(0, false);
		// Aims 0.15 above the bartender; this call needs the "bartender" entry cached by
		// InitialSetup.
		this.playerCharacter.CharacterInput.SetAimTarget(this.scriptedObjects["bartender"].transform.position + Vector3.up * 0.15f);

		bool wait = true;
		this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "bartender",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-06",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-07",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "bartender",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-09",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-10",
				},
			new MotionComicRPGConvo.RPGCOnvoData{
				left = true,
                portraitID = "piero",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-11",
				},
		}, () => {
            wait = false;
		});
        while (wait)
            yield return null;
		// The same flag is reused for the camera move's completion callback.
		wait = true;

		this.MoveCamera(this.scriptedObjects["lanzetta"].transform.position + new Vector3(0, 0, 0), 1, () => {
            wait = false;
		});
		// Also waits while Time.timeScale is 0, so a pause holds the sequence even after the move
		// has reported completion.
		while (wait || Time.timeScale == 0)
			yield return null;
		wait = true;

		this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{
				left = false,
                portraitID = "lanzetta_bar",
                localizedTextID = "sceneScript_e1_l2_intro0_deposito-08",
				},
		}, () => {
            wait = false;
		});
        while (wait)
            yield return null;

		// Re-aims at lanzetta before control is handed back.
		this.playerCharacter.CharacterInput.SetAimTarget(this.scriptedObjects["lanzetta"].transform.position + Vector3.up * 0.15f);
		this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
		this.EnableCameraCursorTarget(true, true);
	}

}
