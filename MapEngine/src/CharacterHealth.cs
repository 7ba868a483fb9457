using UnityEngine;
using System.Collections;

public class CharacterHealth
{
	public enum HealthMode 
	{
		// Flat number of hit points
		HitPoints,
		// Percentage showed as potions at the bottom of the
		// screen
		Percentage,
	}

	// Time in seconds at which the autoRecharge coroutines should
	// start ticking in seconds
	public static float AUTO_RECHARGE_DELAY = 1.7f;

	// Flat hit points or percentage based
	public HealthMode Mode { get; private set; }

	// Total hit points in hit points or reference to the max
	// current health in percentage
	public float StartingValue { get; private set; }
	
	// Current (hit points mode only)
	private float healthValue;
	public int HitPoints
	{
		// Truncates toward zero, so 0.9 remaining health reads as 0 hit points.
		get { return (int)healthValue; }
		set 
		{
			healthValue = value; 
			// If the starting hit points are less than the current value then
			// set that as new temporary maximum
			if (value > StartingValue)
				StartingValue = value;
		}
	}

	// Current percentage (0.0 .. 1.0) in percentage mode, percentage
	// relative to starting value in hit points mode
	public float Percentage
	{
		get 
		{
			if (Mode == HealthMode.Percentage)
				return healthValue;
			else
				return healthValue / StartingValue;
		}
	}
	// Delay between each hit and the next, to allow for a small window of
	// invulnerability
	public float InvulnerabilityWindow { get; set; }

	// Restores lost health automatically up to the MaxRechargeThreshold
	// 0 disables this feature altogether
	public float RechargeSpeed { get; set; }
	// When using hit points mode, these thresholds defines the mimumum and
	// maximum level of the health to allow to be automatically recovered
	// by the autorecharge feature
	public float MaxRechargeThreshold { get; set; }

	// If flagged true the health will ignore hits by returning total health
	// value immediately
	public bool Invulnerable { get; set; }

	// When hitting while current health is still full, allow for instant kill,
	// this is also flag which affects animations to fire
	public bool AllowInstantKill { get; set; }

	// Last hit time. When hitting become invulnerable for InvulnerabilityWindow
	// amount of time
	private float lastHitTimeStamp;

	// Actions triggered by health events
	public System.Action<float, int> OnRestore;
	/// <summary>
	/// Receives the old percentage and the new raw health value, not a new percentage.
	/// </summary>
	public System.Action<float, float> OnHit;
	public System.Action OnDeath;

	// Owner monobehaviour of this CharacterHealth
	private MonoBehaviour owner = null;
		
	public CharacterHealth (MonoBehaviour owner, HealthMode mode, float startingValue, float invulnerabilityWindow, float autoRechargeSpeed, bool allowInstantDeath = false)
	{
		this.Mode = mode;
		this.healthValue = startingValue;
		this.StartingValue = startingValue;
		this.InvulnerabilityWindow = invulnerabilityWindow;
		this.RechargeSpeed = autoRechargeSpeed;
		this.lastHitTimeStamp = 0;
		this.AllowInstantKill = allowInstantDeath;
		// By default recharge is allowed back up to full starting health.
		this.MaxRechargeThreshold = StartingValue;
		this.owner = owner;
	}

	// Hit with integer hit point
	// hit damage is clamped to floor in HitPoints Mode
	public int Hit (int damgeHitValue, float totalElapsedTime, bool ignoreInvulnerabilityWindow = false)
	{
		// The float result is truncated, so a remaining 2.5 reports as 2.
		return (int)Hit ((float)damgeHitValue, totalElapsedTime, ignoreInvulnerabilityWindow);
	}

	// Raw hit with a percentage value
	public float Hit (float damageValuePercentage, float totalElapsedTime, bool ignoreInvulnerabilityWindow = false)
	{
		if (!Invulnerable)
		{
			// Strictly greater than, so a hit exactly at lastHitTimeStamp + window is still
			// blocked; InsideInvulnerabilityWindow uses <= to agree.
			if (ignoreInvulnerabilityWindow || totalElapsedTime - lastHitTimeStamp > InvulnerabilityWindow)
			{				
				// Captured before damage so OnHit can compare before and after.
				float oldPercentage = Percentage;
				
				// Apply hit to health
				healthValue -= damageValuePercentage;			
				
				// In hit points heal type the health value is a integer
				// number, we need to floor it to remove precision errors
				if (Mode == HealthMode.HitPoints)
					healthValue = Mathf.FloorToInt (healthValue);

				// Recorded before events fire, so a hit raised from a handler is rejected by the
				// window.
				lastHitTimeStamp = totalElapsedTime;

				// Execute hit event
				if (OnHit != null)
					OnHit (oldPercentage, healthValue);
				
				// Execute death event
				if (healthValue <= 0 && OnDeath != null)
					OnDeath ();

				// Execute autorecharge if enabled
				if (owner != null && RechargeSpeed > 0 && healthValue > 0)
					owner.StartCoroutine (AutoRecharge_ (healthValue, MaxRechargeThreshold, lastHitTimeStamp));
			}
		}
		
		// Returns the current value even when the hit was ignored.
		return healthValue;
	}
	
	// Check if we are in invulnerability window or not
	public bool InsideInvulnerabilityWindow (float totalElapsedTime)
	{
		return totalElapsedTime - lastHitTimeStamp <= InvulnerabilityWindow;
	}

	// Executed in Play() to gradually restore health over time
	private IEnumerator AutoRecharge_ (float startValue, float targetValue, float hitTimeStamp)
	{
		// Wait for a long time before starting
		yield return new WaitForSeconds (AUTO_RECHARGE_DELAY + InvulnerabilityWindow);

		// Stop if another hit is registered
		if (lastHitTimeStamp != hitTimeStamp)
			yield break;

		// Start recharging
		if (OnRestore != null)
			OnRestore (Percentage, (int)targetValue);

		// while health is under target recharge (stop if there is a hit)
		while (healthValue < targetValue && (healthValue >= startValue && hitTimeStamp == lastHitTimeStamp))
		{
			// recharge
			healthValue += RechargeSpeed * Time.deltaTime;

			// Clamp to max when reached
			if (healthValue > targetValue)
				healthValue = targetValue;

			// Waits one frame so the recharge is applied per frame using Time.deltaTime.
			yield return null;
		}
	}

	// Enable invulnerability for a certain amount of time (seconds) starting from the
	// value of this method all
	public void TempInvulnerabilityWindow (float amount)
	{
		// Store time when toggling temporary invulnerability
		this.lastHitTimeStamp = Time.timeSinceLevelLoad + amount;

		// Execute autorecharge if enabled
		if (owner != null && RechargeSpeed > 0 && healthValue > 0)
			owner.StartCoroutine (AutoRecharge_ (healthValue, MaxRechargeThreshold, lastHitTimeStamp));
	}
}
