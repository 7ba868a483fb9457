/*
 * Holds the property key strings looked up on map objects, grouped by the kind of object that uses
 * them, plus parsers that turn property text into enum values. Each parser uses ordinal
 * case-insensitive matching and checks the names in a fixed order. When nothing matches, it
 * returns a default member instead of throwing. A null argument still throws, since Equals is
 * called on it. DifficultyIndexConverter maps a small index onto an integer value.
 */
using UnityEngine;
using ArtificialIntelligence.DataStructures;

namespace Map_Engine.Serialization
{
	public static class TiledProperties
	{
		public static string NAME_OVERRIDE = "nameOverride";
		public static string TAG_OVERRIDE = "tagOverride";
		public static string START_DISABLED = "startDisabled";
		public static string HEIGHT_OFFSET = "heightOffset";

		//spawner constants
		public static string SPAWNER_TRIGGERED = "triggered";
		public static string SPAWNER_DELAY = "delay";
		public static string SPAWNER_SPAWNANGLE = "spawnAngle";
		public static string SPAWNER_IDLEROTATIONANGLE = "idleRotationAngle";
		public static string SPAWNER_AWAREOFPLAYER = "playerAware";
		public static string SPAWNER_PERMANENT = "permanent";
		public static string SPAWNER_CHECKPOINTINDEX = "checkpointIndex";
		public static string SPAWNER_DIFFICULTY = "difficulty";

		/// <summary>
		/// Ordinal ignore-case comparison means "ROAM" and "Roam" both give Roam, but padded text
		/// such as " roam" does not match.
		/// </summary>
		public static MovementBehaviours StringToMovementBehaviour(string behaviourName)
		{
			if(behaviourName.Equals("roam", System.StringComparison.OrdinalIgnoreCase)) return MovementBehaviours.Roam;
			else if(behaviourName.Equals("idleRotation", System.StringComparison.OrdinalIgnoreCase)) return MovementBehaviours.IdleRotation;
			else if(behaviourName.Equals("seekEnemy", System.StringComparison.OrdinalIgnoreCase)) return MovementBehaviours.SeekEnemy;
			
			// Any unrecognised or empty name falls back to StandStill instead of failing, so a typo in
			// the map silently yields an idle entity.
			return MovementBehaviours.StandStill;
		}

		//patrol point constants
		public static string PATROLPOINT_TIMEOUT = "wait";

		//warpzone narrative constants
		public static string WARPZONE_OUTBOUNDDIRECTION = "outboundDirection";
		public static string WARPZONE_ARROW_DIRECTION = "arrowDirection";
		public static string WARPZONE_ARROW_TIMEOUT  = "arrowTimeout";
		/// <summary>
		/// The arrow offset uses one key per axis rather than a single combined value.
		/// </summary>
		public static string WARPZONE_ARROW_OFFSET_X  = "arrowOffset_x";
		public static string WARPZONE_ARROW_OFFSET_Y = "arrowOffset_y";
		
		/// <summary>
		/// Accepts either the full compass word or its first letter, so "N", "n" and "North" all
		/// yield North.
		/// </summary>
		public static WarpZone.FixedOutboundDirection StringToWarpOutboundDirection(string directionName)
		{
			if(directionName.Equals("north", System.StringComparison.OrdinalIgnoreCase) || directionName.Equals("n", System.StringComparison.OrdinalIgnoreCase)) return WarpZone.FixedOutboundDirection.North;
			else if(directionName.Equals("south", System.StringComparison.OrdinalIgnoreCase) || directionName.Equals("s", System.StringComparison.OrdinalIgnoreCase)) return WarpZone.FixedOutboundDirection.South;
			else if(directionName.Equals("west", System.StringComparison.OrdinalIgnoreCase) || directionName.Equals("w", System.StringComparison.OrdinalIgnoreCase)) return WarpZone.FixedOutboundDirection.West;
			else if(directionName.Equals("east", System.StringComparison.OrdinalIgnoreCase) || directionName.Equals("e", System.StringComparison.OrdinalIgnoreCase)) return WarpZone.FixedOutboundDirection.East;

			// Any other text, such as "northeast" or "up", yields None.
			return WarpZone.FixedOutboundDirection.None;
		}

		//disappearing object constants
		public static string DISAPPEARINGOBJECT_HIDE_ID = "hideID";

		//AI constants
		public static string AI_STARTING_BEHAVIOUR = "startingBehaviour";

		//Ricochet Surface constants
		public static string RICOCHET_MODE = "ricochet";

		/// <summary>
		/// The third name must be written as one word: "AllAround" matches, while "all around" with
		/// a space falls through to None.
		/// </summary>
		public static RicochetSurface.RicochetSurfaceType StringToRicochetMode(string ricochetMode)
		{
			if(ricochetMode.Equals("box", System.StringComparison.OrdinalIgnoreCase)) return RicochetSurface.RicochetSurfaceType.Box;
			else if(ricochetMode.Equals("billboard", System.StringComparison.OrdinalIgnoreCase)) return RicochetSurface.RicochetSurfaceType.Billboard;
			else if(ricochetMode.Equals("allaround", System.StringComparison.OrdinalIgnoreCase)) return RicochetSurface.RicochetSurfaceType.AllAround;
			return RicochetSurface.RicochetSurfaceType.None;
		}

		//Cover Constants
		public static string COVER_VAULTABLE = "vaultable";

		//Tag Constant
		public static string TAG = "tag";
		
		/// <summary>
		/// Only indices 0 and 1 have their own results; every other value, including negatives and
		/// 2 or above, falls to the default.
		/// </summary>
		public static int DifficultyIndexConverter(int difficultyIndex)
		{
			switch(difficultyIndex)
			{
				case 0: return 0;
				// Traced: 0 gives 0, 1 gives 60, and 2 or -1 both give 50, so the result does not
				// rise steadily with the index.
				case 1: return 60;
				default: return 50;
			}
		}
	}
}
