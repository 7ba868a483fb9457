/*
 * Runs a short office scene. The player walks in, triggers a conversation by stepping near the
 * "lanzetta" object, and then leaves through the exit area to load the next level. Start runs the
 * steps strictly in order. The player is kept walking and the camera is locked horizontally for
 * the whole scene, and ExitRoom lifts that lock just before loading.
 */
using UnityEngine;
using I2.Loc;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l4_intro2_metro : SceneScript
{
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

	IEnumerator Start()
	{

		yield return Initialize(Globals.SceneType.FootScene);

		StartCoroutine(ListenForLevelSkip( nextLevelDescriptor , 5));

		yield return WaitBossApproach();

		yield return BossConversation();

		yield return ExitRoom();
	}

	/// <summary>
	/// ForceWalk and lockX stay set for the rest of the scene. Only lockX is cleared, in ExitRoom.
	/// </summary>
	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();
		playerCharacter.CharacterInput.ForceWalk = true;
		FindObjectsByName(new string[]{"lanzetta"});

		mapEngine.lockX = true;

		yield return null;
	}

	/// <summary>
	/// Waits for the player's foot to enter a 0.5 by 1 area centred one unit below the object. If
	/// the object cannot be found, the wait is skipped and the conversation starts at once.
	/// </summary>
	protected IEnumerator WaitBossApproach()
	{
		if(!scriptedObjects.ContainsKey("lanzetta"))
			FindObjectByName("lanzetta" , "lanzetta");

		if(scriptedObjects.ContainsKey("lanzetta"))
		{
			Rect lanzettaActivationRect = new Rect();
			lanzettaActivationRect.size = new Vector2(0.5f , 1);
			lanzettaActivationRect.center = (Vector2)scriptedObjects["lanzetta"].transform.position + new Vector2(0 , -1f);
			
			while( !lanzettaActivationRect.Contains( playerCharacter.CharacterInput.FootPosition))
				yield return null;
		}
	}

	/// <summary>
	/// Turns the player to face up (angle π/2, aiming just above) while seven alternating lines
	/// play. Control returns only after the conversation's close callback fires.
	/// </summary>
	IEnumerator BossConversation()
	{
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection( Mathf.PI/2f , false);
		playerCharacter.CharacterInput.SetAimTarget( playerCharacter.transform.position + Vector3.up);
		
		bool waitConvo = true;
		
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		                              {
			new MotionComicRPGConvo.RPGCOnvoData{left = false , portraitID = "lanzetta_desk" , localizedTextID = "sceneScript_e1_l4_intro2_metro-00"},
			new MotionComicRPGConvo.RPGCOnvoData{left = true , portraitID = "piero" , localizedTextID = "sceneScript_e1_l4_intro2_metro-01"},
			new MotionComicRPGConvo.RPGCOnvoData{left = false , portraitID = "lanzetta_desk" , localizedTextID = "sceneScript_e1_l4_intro2_metro-02"},
			new MotionComicRPGConvo.RPGCOnvoData{left = true , portraitID = "piero" , localizedTextID = "sceneScript_e1_l4_intro2_metro-03"},
			new MotionComicRPGConvo.RPGCOnvoData{left = false , portraitID = "lanzetta_desk" , localizedTextID = "sceneScript_e1_l4_intro2_metro-04"},
			new MotionComicRPGConvo.RPGCOnvoData{left = true , portraitID = "piero" , localizedTextID = "sceneScript_e1_l4_intro2_metro-05"},
			new MotionComicRPGConvo.RPGCOnvoData{left = false , portraitID = "lanzetta_desk" , localizedTextID = "sceneScript_e1_l4_intro2_metro-06"}
		},
			()=>
		                              {waitConvo = false;},
			false,
			false,
			0f
		                             );
		
		while(waitConvo)
			yield return null;
		
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}

	/// <summary>
	/// Waits for the player's foot to be inside the exit collider. It then turns the player to the
	/// opposite angle, 3π/2, fades to black and waits 3 seconds. The camera lock is cleared before
	/// the level load.
	/// </summary>
	IEnumerator ExitRoom()
	{
		WarpZone exit = FindWarpZone("exitArea");

		while( !exit.GetComponent<Collider2D>().OverlapPoint( playerCharacter.CharacterInput.FootPosition))
			yield return null;

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection( (3f*Mathf.PI)/2f , false);

		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay( UI_Overlay.OverlayType.SolidColor , Color.black , 0.5f);

		yield return new WaitForSeconds(3f);

		mapEngine.lockX = false;

		SessionManagement.GameFlow.LoadLevel( nextLevelDescriptor , false , true);
	}
}
