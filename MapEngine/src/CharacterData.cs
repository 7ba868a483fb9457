using UnityEngine;
using ArtificialIntelligence.DataStructures;
using System;

public class CharacterData : ScriptableObject
{
	[System.Serializable]
	public struct AllowedPatterns
	{
		public MovementBehaviours movemenBehaviour;

		public AI_PatternData[] AIPatterns;
		public float patternCooldown;
	}

	public enum ArtificialIntelligenceBrain
	{
		None,
		Enemy,
		Boss01,
		Idle,
		Boss02,
	}

	// Character sprite (non- animated) to use for spawning
	public Sprite defaultImage;

	// Character input rect to use when ducking
	public Rect DuckingColliderBound;

	// Sounds
	public string sound_death;
	public string sound_death_burn;
	public bool sound_femaleVersion;

	// HP that the character regains every second
	public float healthRechargeSpeed;
	/// <summary>
	/// 1 means full precision; the spawner raises this to at least 0.9 on the hardest difficulties.
	/// </summary>
	[Range(0,1)]
	public float aimPrecision = 1.0f;

	// Number of hits the character can take when using HitPoints type of health
	public int hitPoints = 3;

	// Amount of time a the character is invulnerable after being hit
	public float invulnerabilityWindow = 0.3f;

	// Can the character be instantly killed when the character is in
	// Full Health?
	public bool allowInstantKill = true;

	// Can this character be subject to pushing
	public bool allowPush = true;

	// Can this character have its renderer flipped
	// (special fighting sequences, etc.)
	public bool allowRendererFlip = true;

	public CharacterInput.SpecialAction specialAction;

	public ArtificialIntelligenceBrain AIBrain;
	public ArtificialIntelligence.Core.BrainPsicology AIPsicology;

	// Behaviours completely banned from this AI
	public MovementBehaviours[] forbiddenBehaviours;

	public string[] tags;

	// AI patterns the character is allowed to do grouped by
	// behaviour
	public AllowedPatterns[] allowedPatterns;
	
	public int factionID;
	public WeaponData weaponData;
	public ThrowableData throwableWeapon;

	// Predefined aim points for this character
	public Vector2[] aimPoints;
	public float muzzleOffset;
	
	// Rewards for when the player completes the timeEvent
	public float arena_timeBonus;
	public int arena_score;
	
	#region Animations
	[Header("Animations")]
	// Animator controllers to use based on the difficulty / AI number
	public AnimatorOverrideController[] animatorControllers;
	public bool keepAnimatorEnabledAfterDeath = false;
	#endregion
}
