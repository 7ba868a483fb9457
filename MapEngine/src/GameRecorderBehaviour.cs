using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using GameRecorder;

public class GameRecorderBehaviour : MonoBehaviour
{
	private const float				SAMPLING_TIME				= 0.5f;					// time between samples, in seconds
	
	
	
	GameCharacter player;
	
	private IEnumerator Start()
	{
		// this is not in use at this point. to use it, remove this line and all scripts that implement the scripts that periodically call RecordData() for the appropriate events
		this.enabled = false; 
		yield break;
	}
	
	private void OnShoot()
	{
		GameRecorder.GameRecorder.AddDataPoint(FootSceneInitializer.lastLoadedLevel.levelName, GameRecorder.GameRecorder.RecordEvent.Shoot, player);
	}
	
	private void OnHit(float a, float b)
	{
		GameRecorder.GameRecorder.AddDataPoint(FootSceneInitializer.lastLoadedLevel.levelName, GameRecorder.GameRecorder.RecordEvent.Hit, player);
	}
	
	private void OnDestroy()
	{
	}
	
	
}
