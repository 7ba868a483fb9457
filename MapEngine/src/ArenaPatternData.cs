using UnityEngine;

// AI data for a group of characters
public class ArenaPatternData : ScriptableObject
{
	[System.Serializable]
	public struct NamedSpawnerEntry
	{
		public string spawnerName;
		public Vector2 position;
		public Vector2 forcedEntryDistance;
	}

	// Spawn positions referenced by name for various ArenaPatterns / ArenaBlockInfo
	public NamedSpawnerEntry[] namedSpawnPositions;
	/// <summary>
	/// Key is "&lt;spawner object name&gt;_&lt;namedSpawner&gt;", e.g. "Thug_Left"; an empty
	/// namedSpawner gives "Thug_", so two spawners with the same object name collide.
	/// </summary>
	public static string GetSpawnerUniqueID(ArenaSpawnInfo spawnInfo)
	{
		return string.Format("{0}_{1}", spawnInfo.spawner.name, spawnInfo.namedSpawner);
	}

	[System.Serializable]
	public struct ArenaBlockInfo
	{
		[System.Serializable]
		public struct NextBlock
		{
			public string blockName;
			/// <summary>
			/// Interval values of 0.05 are expected; if the entries together exceed 1, some never
			/// get picked and the block repeats.
			/// </summary>
			public float probability;
		}

		public string blockName;
		
		public float startDelay;
		
		// Next blocks and their probability of being picked, the % is in intervals of .05
		// if none of these is picked (if probs go > 1) just repeat
		public NextBlock[] nextBlocks;	
		
		// Patterns composing the current block
		public ArenaPatternInfo[] patterns;
		
		// Music to turn on when this block is reached (0 = none, -1 = disable music)
		public int musicPartChange;
	}

	[System.Serializable]
	public struct ArenaPatternInfo
	{
		public ArenaPatterns.PatternSignature signature;
		
		public string patternName;
		
		// Delay before starting the pattern
		public float startDelay;
		
		// Number of times the pattern repeats, -1 means infinitely
		public float repetitions;
		
		// Delay between each repetition
		public float intervalDelay;
	
		// Pickables to start with at the start and end of the pattern
		public ArenaPickableInfo[] pickableOnStart;
		public ArenaPickableInfo[] pickableOnEnd;

		// Characters to spawn
		public ArenaSpawnInfo[] spawners;

		// If set increase enemies / difficulty at every repeat
		public bool increasingDifficulty;
	
		// Restore arrows / rotation / status of destructible obstacles / weapons on finish
		// (this also clears all the sound effect)
		public bool restoreSignsOnFinish;

		// Should the pattern wait for all the enemies to be cleared before finishing? (including infinite delay)
		public bool waitEnemyClear;
	}

	[System.Serializable]
	public struct ArenaPickableInfo
	{
		public PickablePowerup pickable;
		// Absolute position
		public Vector2 position;
	}

	[System.Serializable]
	public struct ArenaSpawnInfo
	{
		public CharacterSpawner spawner;
		
		// Overriding spawner position
		public string namedSpawner;
		
		// Delay before spawning
		public float startDelay;
		
		// Numbers of enemies
		public int count;
		// Delay between enemies
		public float intervalDelay;
		
		// Should the next spawn-event wait death or their spawning countdown
		// instead?
		public bool waitDeath;
	}

	// All patterns supported by this script data
	public ArenaBlockInfo[] blocks;
}
