/*
 * Captures a character's state into rows in one shared static list and turns each row into
 * comma-separated text. AddDataPoint is the entry point. It skips a null character or one without
 * CharacterInput. Otherwise the PlayerRecordData constructor reads position, ammo, hit points and
 * two animator layer states at that moment. The list only grows here; nothing in this code clears
 * it or writes it out.
 */
using UnityEngine;
using System.Collections.Generic;

namespace GameRecorder
{
	public class PlayerRecordData
	{
		public GameRecorder.RecordEvent recordEvent;
		public Vector2 position;
		public int ammoCount;
		
		public int hitPoints;
		public int animatorState_moving;
		public int animatorState_gun;
		public string sceneName;
		
		public PlayerRecordData( string sceneName,  GameRecorder.RecordEvent recordEvent, GameCharacter character)
		{
			this.recordEvent = recordEvent;
            
			position = character.CharacterInput.transform.position;
			ammoCount = character.CharacterInput.AmmoCount;
			hitPoints = character.Health.HitPoints;
			// Layer 0 is stored as the moving state and layer 1 as the gun state, as short name
			// hashes.
			animatorState_moving = character.CharacterInput.Animator.GetCurrentAnimatorStateInfo( 0).shortNameHash;
			animatorState_gun = character.CharacterInput.Animator.GetCurrentAnimatorStateInfo( 1).shortNameHash;
			
			this.sceneName = sceneName;
			
		}
	
		public string ToCSV()
		{
			// Column order is scene, event, x, y, hit points, ammo, gun state, moving state, so
			// gun comes before moving.
			return string.Format( "{0},{1},{2},{3},{4},{5},{6},{7}",sceneName, recordEvent.ToString(), position.x, position.y, hitPoints, ammoCount, animatorState_gun, animatorState_moving);
		}
	}
	
	public static class GameRecorder
	{
		public static List<PlayerRecordData> data = new List<PlayerRecordData>();
	
		public enum RecordEvent
		{	
			Position = 0,
			Hit,
			Death,
			Shoot,
		}
		
		public static void AddDataPoint(string sceneName, RecordEvent recordEvent, GameCharacter character)
		{
			if (character != null && character.CharacterInput != null)
			{
				data.Add(new PlayerRecordData(sceneName, recordEvent, character));
			}
		}
	}
}
