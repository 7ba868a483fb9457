/*
 * After Initialize, starts the roll tutorial at a fixed point without waiting for it; InitialSetup
 * does nothing but yield one frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic; 

using System.Xml.Serialization;
using I2.Loc;

public class SceneScript_e1_l1_2a_ringhiera : SceneScript {



	private IEnumerator Start() 
	{
		yield return Initialize(Globals.SceneType.FootScene);
		
		StartCoroutine( SingletonMonoBehaviour<Tutorial>.instance.RollTutorial(playerCharacter, new Vector2(9.5f, -1.9f), 4f) );
	}
	
	protected override IEnumerator InitialSetup () {

		


		yield return null;
	}
}
