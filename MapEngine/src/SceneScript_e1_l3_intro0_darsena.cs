/*
 * Runs a walking intro: InitialSetup locks the gun, forces walking and removes ricochet settings
 * from map objects. Start then walks the player in, shows a one-line shout, spawns a police car
 * and hands control back. The level-skip listener is started only after WalkOut finishes.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l3_intro0_darsena : SceneScript
{
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public MotionComic.MotionComicData outroMotionComic;

	IEnumerator Start ()
	{
		yield return Initialize(Globals.SceneType.FootScene);
		yield return WalkOut();
		
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 4));
	}
	
	protected override IEnumerator InitialSetup ()
	{
		ForcePlayerGunLock();
		
		playerCharacter.CharacterInput.ForceWalk = true;
		
		foreach(Transform child in mapEngine.objectsRoot.transform)
		{
			if(child.GetComponent<MapObject>() != null)
			{
				// Only objects that have a ricochet type are touched: their ricochet area, if any,
				// is deactivated and the type is set to None, so ricochet ends up off for every
				// MapObject directly under objectsRoot.
				if(child.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None)
				{
		
					if(child.GetComponent<MapObject>().ricochetArea != null)
						child.GetComponent<MapObject>().ricochetArea.gameObject.SetActive(false);
					
					child.GetComponent<MapObject>().ricochetType = RicochetSurface.RicochetSurfaceType.None;
				}
			}
		}
		
		yield return null;
	}

	IEnumerator WalkOut ()
	{
		// The instance is saved under "cityNoise" so another script can stop it by that key, as
		// SceneScript_e1_l3_intro1_darsena does before loading the chase scene.
		AudioHelper.SaveInstance("cityNoise", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_CITY_NOISE));
		AudioHelper.GetSavedInstance("cityNoise").start();
		
		Vector3 startPos = new Vector3(0.716f, -0.672f, playerCharacter.transform.position.z);
		playerCharacter.transform.position = startPos;
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		
		bool wait = true;
		// The target is one unit left and half a unit down, so from (0.716, -0.672) the player
		// walks to (-0.284, -1.172); the callback ends the wait loop below.
		GoTo(playerCharacter, startPos + new Vector3(-1,-0.5f,0), true, 4, ()=>{ wait = false; });
		while(wait) yield return null;
		
		// Shout
		wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_intro0_darsena-00" } },
			() => wait = false , rewardFood: false, rewardBaguette: false);
		while(wait) yield return null;
		
		// Nothing waits for the spawn callback here, and control returns to the player right after
		// the call.
		SpawnVehicle("policeCarSpawner", "policeCar", (VehicleInput v)=>
		{
			v.speed = 3.5f;
			v.transform.Find("Siren").gameObject.SetActive(false);
			v.GetComponent<Animator>().enabled = false;
		});
		
		// Give control back to player
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}
}
