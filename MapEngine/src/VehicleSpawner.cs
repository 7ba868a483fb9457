using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using MapEngine.Serialization;

// Spawns vehicles (cars, trams, boats, metro wagons) at its position, driving off along
// spawnAngle. Like CharacterSpawner it waits while triggered, but before every spawn, so a
// spawner can be set to triggered again and wait for the next SetTrigger.
// This object is destroyed after the last spawn
[MapSerialization (MapSerialization.MapSerializationType.VehicleSpawner)]
public class VehicleSpawner : MonoBehaviour
{
	// Notified when a new vehicle is created by this spawner
	public System.Action<VehicleInput> OnSpawn;

	// One of these is picked at random for each spawn
	public VehicleInput[] vehiclePrefabs;

	// How many vehicles to spawn
	public int spawnCount = 1;

	// Delay before each spawn
	public float spawnDelay;

	/// <summary>
	/// Fraction by which each delay may randomly vary: 0.25 on a 10 second delay gives 7.5 to 12.5
	/// seconds.
	/// </summary>
	public float spawnVariance;

	/// <summary>
	/// Driving direction in degrees: 0 is right, 90 up, 180 left, 270 down.
	/// </summary>
	public float spawnAngle;

	// Wait trigger before each spawn
	public bool triggered;
	// Set by SetTrigger, consumed by the next spawn
	private bool triggerSet;

	// Vehicles actually spawned (destroyed ones read as null)
	public List<VehicleInput> SpawnedVehicles { get; private set; }

	private void Awake ()
	{
		SpawnedVehicles = new List<VehicleInput> ();
	}

	private IEnumerator Start ()
	{
		for (int i = 0; i < spawnCount; i ++)
		{
			// Clearing triggered from outside also ends the wait
			while (triggered && !triggerSet)
				yield return null;

			triggerSet = false;

			// Without a delay the vehicle comes out as the wait ends: a script that arms the spawner
			// gives it one frame (SceneScript_e1_l2_4_deposito.InitialSetup)
			if (spawnDelay > 0f)
				yield return new WaitForSeconds (spawnDelay * (1f + Random.Range (-spawnVariance, spawnVariance)));

			SpawnSingle ();
		}

		// Callers wait for the spawner to be gone to know the last vehicle is out
		Destroy (gameObject);
	}

	public VehicleInput SpawnSingle ()
	{
		VehicleInput vehicle = Instantiate (vehiclePrefabs[Random.Range (0, vehiclePrefabs.Length)], transform.position, Quaternion.identity, transform.parent);
		vehicle.currentAxis = new Vector2 (Mathf.Cos (spawnAngle * Mathf.Deg2Rad), Mathf.Sin (spawnAngle * Mathf.Deg2Rad));

		SpawnedVehicles.Add (vehicle);

		if (OnSpawn != null)
			OnSpawn (vehicle);

		return vehicle;
	}

	public void SetTrigger ()
	{
		triggerSet = true;
	}
}
