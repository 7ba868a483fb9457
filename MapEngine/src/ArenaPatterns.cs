/*
 * Runs arena waves as Unity coroutines hosted by the ArenaScript passed in. ExecutePatterns walks
 * the pattern list in order and can drop a random pickable before and after each pattern. It
 * repeats each pattern's body, either spawning enemies through CycleEnemies_ or starting a named
 * coroutine on the scene script. With increasingDifficulty, the spawner entries are edited in
 * place after each repetition, so later repetitions read the harder values.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ArenaPatterns
{
	public enum PatternSignature
	{
		CycleEnemies,
		InvokeRoutine
	}

	/// <summary>
	/// Used to look up spawners and also to host nested coroutines, because this class is not
	/// itself a MonoBehaviour.
	/// </summary>
	private ArenaScript sceneScript;

	public ArenaPatterns (ArenaScript sceneScript)
	{
		this.sceneScript = sceneScript;
	}

	/// <summary>
	/// Spawns from the entries in order, one character at a time. An entry whose spawner lookup
	/// returns null is skipped, along with its start delay. OnFinish receives the number of
	/// SpawnSingle calls, and calls that returned null are counted too.
	/// </summary>
	IEnumerator CycleEnemies_ (
		ArenaPatternData patternData,
		ArenaPatternData.ArenaSpawnInfo[] spawners, 
		System.Action<GameCharacter> OnSingleSpawn, System.Action<int> OnFinish
	)
	{
		int spawnCount = 0;
		for (int i = 0; i < spawners.Length; i++) {
			CharacterSpawner spawner = sceneScript.GetSpawner (patternData, spawners [i]);
			
			if (spawner != null) {
				if (spawners [i].startDelay > 0) {
					yield return new WaitForSeconds (spawners [i].startDelay);
				}

				for (int j = 0; j < Mathf.Max(1, spawners[i].count); j++) {
					GameCharacter spawned = spawner.SpawnSingle ();
					spawnCount ++;
					if (spawned != null) {
						if (OnSingleSpawn != null) {
							OnSingleSpawn (spawned);
						}
					}
					

					// Waits for a death when the entry asks for it, and also for the last spawn of
					// the whole list, so the cycle ends only once that final enemy is dead. A null
					// spawn skips the wait.
					if (spawners[i].waitDeath || (i == spawners.Length - 1 && j == Mathf.Max(1, spawners[i].count) - 1)) {
						while (spawned != null && spawned.Health.HitPoints > 0) {
							yield return null;
						}
					}

					// At least half a second passes between spawns, even when intervalDelay is 0
					// or negative.
					yield return new WaitForSeconds (Mathf.Max(0.5f, spawners [i].intervalDelay));
				}
			}
		}

		if (OnFinish != null) {
			OnFinish (spawnCount);
		}
	}

	public IEnumerator ExecutePatterns (
		ArenaPatternData arenaData,
	    ArenaPatternData.ArenaPatternInfo[] patternInfo
	)
	{
		if (patternInfo != null) {
			for (int i = 0; i < patternInfo.Length; i++) {
				if (patternInfo[i].startDelay > 0) {
					yield return new WaitForSeconds(patternInfo[i].startDelay);
				}

				if (patternInfo[i].pickableOnStart.Length > 0) {
					int rndPow = Random.Range (0, patternInfo[i].pickableOnStart.Length);

					if (patternInfo[i].pickableOnStart[rndPow].pickable != null) {
						GameObject.Instantiate (
					    	patternInfo[i].pickableOnStart[rndPow].pickable.gameObject,
					    	patternInfo[i].pickableOnStart[rndPow].position,
					    	Quaternion.identity);
					}
				}

				// A repetitions value of -1 repeats forever, and any value below 1 still runs
				// once. For example, 3 runs rep 0, 1 and 2.
				for (int rep = 0; patternInfo[i].repetitions == -1 || rep < Mathf.Max(1, patternInfo[i].repetitions); rep++) {

					Debug.Log("[Arena] Starting repetition " + rep + " of pattern " + patternInfo[i].patternName + " ");

					switch (patternInfo[i].signature) {
					
					case PatternSignature.CycleEnemies:
						yield return sceneScript.StartCoroutine(
					    	CycleEnemies_(
						 	arenaData,
						 	patternInfo[i].spawners, null, null));
						
						// Each spawner eases one step per repetition, in this order: clear
						// waitDeath, else cut startDelay by 0.5, else cut intervalDelay by 0.5,
						// else add one to count up to 10. For example, waitDeath true with
						// startDelay 1 goes to false, then startDelay 0.5, then 0.
						if (patternInfo[i].increasingDifficulty) {
							for (int k = 0; k < patternInfo[i].spawners.Length; k++) {
								if (patternInfo[i].spawners[k].waitDeath) {
									patternInfo[i].spawners[k].waitDeath = false;	
								}
								else if (patternInfo[i].spawners[k].startDelay > 0) {
									patternInfo[i].spawners[k].startDelay -= 0.5f;
								}
								else if (patternInfo[i].spawners[k].intervalDelay > 0) {
									patternInfo[i].spawners[k].intervalDelay -= 0.5f;
								}
								else if (patternInfo[i].spawners[k].count < 10){
									patternInfo[i].spawners[k].count ++;
								}
							}
						}
						break;

					case PatternSignature.InvokeRoutine:
						yield return sceneScript.StartCoroutine(patternInfo[i].patternName);
						break;
					}
					
					if (patternInfo[i].intervalDelay > 0) {
						yield return new WaitForSeconds(patternInfo[i].intervalDelay);
					}

					if (patternInfo[i].restoreSignsOnFinish) {
						sceneScript.RestoreSigns ();
					}

					if (patternInfo[i].waitEnemyClear) {
						yield return sceneScript.WaitEnemyClear ();
					}
				}
				
				// Runs only after all repetitions, so a pattern set to -1 never reaches its end
				// pickable.
				if (patternInfo[i].pickableOnEnd.Length > 0) {
					int rndPow = Random.Range (0, patternInfo[i].pickableOnEnd.Length);
					if (patternInfo[i].pickableOnEnd[rndPow].pickable != null) {
						GameObject.Instantiate (
							patternInfo[i].pickableOnEnd[rndPow].pickable.gameObject,
							patternInfo[i].pickableOnEnd[rndPow].position,
							Quaternion.identity);
					}
				}
			}
		}
	}
}
