/*
 * Runs a short car-scene intro: Start initializes the scene, starts a skip listener, plays a
 * five-line conversation, waits three seconds, then fades to black and loads the next level.
 * InitialSetup instantiates the comic prefab and adjusts the cameras, and Conversation uses the
 * motionComic it assigns.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l3_c1_darsenaIntro : SceneScript
{
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor_skip;
	public GameObject comicController;
	
	IEnumerator Start ()
	{
		yield return Initialize(Globals.SceneType.CarScene);
		// Started rather than yielded, so skipping stays possible during the conversation; a skip
		// uses nextLevelDescriptor_skip, while the normal ending loads nextLevelDescriptor.
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor_skip, 4));
		yield return Conversation();
		yield return new WaitForSeconds(3);
		// Not yielded, so Start finishes here while FadeOut keeps running.
		StartCoroutine(FadeOut());
	}
	
	protected override IEnumerator InitialSetup ()
	{
		motionComic = GameObject.Instantiate(comicController).GetComponentInChildren<MotionComic.MotionComicController>();
		// Depth-only clearing keeps the image already drawn by earlier cameras, so the comic is
		// drawn over the car view.
		motionComic.comicCamera.clearFlags = CameraClearFlags.Depth;
		
		var postEffects = carEngine.camera.GetComponents<ImagePostProcess>();
		foreach(var post in postEffects)
		{
			// Lowercasing makes the suffix match case-insensitive, and every matching effect on
			// the camera is disabled, not just the first.
			if((post.material).name.ToLowerInvariant().EndsWith("filmoffset"))
			{
				post.enabled = false;
			}
		}
		
		yield return null;
	}
	
	IEnumerator Conversation ()
	{
		yield return new WaitForSeconds(2);
		
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_c1_darsenaIntro-00" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l3_c1_darsenaIntro-01" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_c1_darsenaIntro-02" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l3_c1_darsenaIntro-03" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_c1_darsenaIntro-04" } },
		() => waitConvo = false, rewardFood: false, rewardBaguette: false);
		
		while (waitConvo)
			yield return null;
	}
	
	IEnumerator FadeOut ()
	{
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.75f);
		yield return new WaitForSeconds(3);
		
		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, true);
	}
}
