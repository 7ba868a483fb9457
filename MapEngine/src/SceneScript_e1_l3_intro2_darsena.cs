/*
 * Runs a scripted encounter. InitialSetup finds the "lanzetta" object, starts its looping
 * animation and sets mapEngine.lockX, which ExitRoom clears before the outro. Start waits for the
 * player to step into an area just below that object, then plays two conversations around a
 * three-hit animation sequence. Finally it waits for the player to reach the "exitArea" warp zone,
 * fades out, plays the outro motion comic and loads the next level. The player is in scripted mode
 * during the conversations and the exit, and has control in between.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l3_intro2_darsena : SceneScript
{
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public MotionComic.MotionComicData outroMotionComic;

	IEnumerator Start ()
	{
		yield return Initialize(Globals.SceneType.FootScene);
		
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 4));
		
		yield return WaitBossApproach();
		yield return BossConversation();
		yield return ExitRoom();
	}
	
	protected override IEnumerator InitialSetup ()
	{
		ForcePlayerGunLock();
		
		playerCharacter.CharacterInput.ForceWalk = true;
		
		FindObjectsByName("lanzetta");
		// Indexes "lanzetta" directly, so the lookup above must have added that key.
		scriptedObjects["lanzetta"].GetComponent<Animator>().SetInteger("AnimSelector", 1);
		scriptedObjects["lanzetta"].GetComponent<Animator>().enabled = true;
		scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Loop", true);
		mapEngine.lockX = true;
		
		yield return null;
	}
	
	protected IEnumerator WaitBossApproach ()
	{
		// Falls back to a single lookup; if the object is still missing, the wait is skipped and
		// the conversation starts at once.
		if(!scriptedObjects.ContainsKey("lanzetta"))
			FindObjectByName("lanzetta", "lanzetta");
		
		if(scriptedObjects.ContainsKey("lanzetta"))
		{
			Rect lanzettaActivationRect = new Rect();
			lanzettaActivationRect.size = new Vector2(0.5f,1);
			// The trigger is a 0.5 by 1 rectangle centred one unit below the object: for an object
			// at (2, 3) it covers x 1.75 to 2.25 and y 1.5 to 2.5.
			lanzettaActivationRect.center = scriptedObjects["lanzetta"].transform.position + new Vector3(0,-1,0);
			
			while(!lanzettaActivationRect.Contains(playerCharacter.CharacterInput.FootPosition))
			{
				yield return null;
			}
		}
	}
	
	IEnumerator BossConversation ()
	{
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 90, false);
		playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.up);
		
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "lanzetta_desk", localizedTextID = "comic_lv03-prelude_05-00" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "comic_lv03-prelude_05-01" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "lanzetta_desk", localizedTextID = "comic_lv03-prelude_05-07" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "lanzetta_desk", localizedTextID = "comic_lv03-prelude_05-08" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "comic_lv03-prelude_05-09" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "lanzetta_desk", localizedTextID = "comic_lv03-prelude_05-10" }},
		() => waitConvo = false , rewardFood: false, rewardBaguette: false);
		
		while(waitConvo)
			yield return null;
		
		// Three rounds, each replaying the hit animation, waiting 0.25 seconds, playing an impact
		// sound and then waiting until the animator is back in Idle; only the third round also
		// shakes the camera.
		for(int i = 0; i < 3; ++i)
		{
			scriptedObjects["lanzetta"].GetComponent<Animator>().Play("Animation 2");
			scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Wait", true);
			scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Loop", false);
			
			yield return new WaitForSeconds(0.25f);
			
			if(i==2)
				mapEngine.ShakeCamera(4,3);
			
			AudioHelper.PlaySoundWithParam( AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, scriptedObjects["lanzetta"].transform.position, "Material", 2f );
			
			while(scriptedObjects["lanzetta"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("Idle"))
				yield return null;
		}
		

		scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Loop", true);
		
		waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "lanzetta_desk_angry", localizedTextID = "comic_lv03-prelude_05-11" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "lanzetta_desk", localizedTextID = "comic_lv03-prelude_05-12" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "comic_lv03-prelude_05-13" }},
		() => waitConvo = false , rewardFood: false, rewardBaguette: false);
		
		while(waitConvo)
			yield return null;

		scriptedObjects["lanzetta"].GetComponent<Animator>().Play("Animation 3");
		
		// One frame passes so that the animator state read below belongs to Animation 3 after the
		// Play call.
		yield return null;
		
		scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Wait", true);
		
		// Waiting until 95 percent of the state's normalized time and then disabling the animator
		// leaves the object frozen near its final pose.
		while(scriptedObjects["lanzetta"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime < 0.95f)
			yield return null;
		
		scriptedObjects["lanzetta"].GetComponent<Animator>().enabled = false;
		
		// Give control back to player
		
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}
	
	IEnumerator ExitRoom ()
	{
		WarpZone exit = FindWarpZone("exitArea");

		// Checks the player's foot position against the warp zone's 2D collider each frame.
		while(!exit.GetComponent<Collider2D>().OverlapPoint(playerCharacter.CharacterInput.FootPosition))
		{
			yield return null;
		}
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 270, false);

		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1);
		MusicPlayer.instance.FadeOutMusic( 1.4f );
		yield return new WaitForSeconds(1.5f);
		
		// Clears the lock set in InitialSetup before the outro comic is shown.
		mapEngine.lockX = false;
		
		motionComic.rootObject.gameObject.SetActive(true);
		motionComic.Initialize(outroMotionComic, MotionComic.MotionComicController.MotionComicOnScreenMode.StandAlone, new Color(0,0,0,0.75f), true);
		yield return null;
		// The next level loads only once the comic root is inactive again, so the end of the comic
		// is what ends this scene.
		while(motionComic.rootObject.activeSelf)
		{
			yield return null;
		}
		
		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, true);
	}
}
