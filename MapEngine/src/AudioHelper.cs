using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using System.Collections.Generic;

/// <summary>
/// Sound helper.
/// </summary>
/// <remarks>
/// This class has a bunch of statis utility functions to help playing sounds.
/// Sound naming convention: 
///  "event:" for one-shot sound.
/// </remarks>
public static class AudioHelper  {
	//! Engine noise for boat.
	public static string	AUDIO_FX_NAME_VEHICLE_BOAT = "event:/Vehicles/raft_engine";

	//! Engine noise for scooter.
	public static string	AUDIO_FX_NAME_VEHICLE_SCOOTER = "event:/Vehicles/ape_engine";

	//! Noise when a vehicle crashes.
	public static string 	AUDIO_FX_NAME_VEHICLE_CRASH = "event:/Vehicles/vehicle_crash";

	//! Tyre screeching noise.
	public static string 	AUDIO_FX_NAME_VEHICLE_TYRESCREECH = "event:/Vehicles/car_skid";

	//! WHen a vehicle collides on a wall or another vehicle.
	public static string 	AUDIO_FX_NAME_VEHICLE_SCRAPE = "event:/Vehicles/vehicle_scrape";

	//! When a vehicle gets hit by an exploding vehicle.
	public static string	AUDIO_FX_NAME_VEHICLE_HIT = "event:/Vehicle_hit";

	//! Name of sound when a character dies.
	public static string	AUDIO_FX_NAME_CHARACTERS_DEATH = "event:/enemy/enemy_death";

	//! Name of sound when a character gets strangled.
	public static string	AUDIO_FX_NAME_CHARACTERS_STRANGLED = "event:/enemy/enemy_strangled";

	//! Name of sound when a character gets body hit.
	public static string	AUDIO_FX_NAME_CHARACTERS_BODY_HIT = "event:/hit_body";

	//! Name of sound of toilet flushing.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_TOILET = "event:/toilet_flush";

	//! School tram brake sound.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE = "event:/Vehicles/tram_brake";

	//! School tram's doors opening sound.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_OPEN = "event:/Vehicles/tram_door_open";

	//! School tram's doors closing.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_CLOSE = "event:/Vehicles/tram_door_close";

	//! School tram's engine sound.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_ENGINE = "event:/Vehicles/tram_engine";

	//! Metro ambient noise.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_METRO = "event:/Vehicles/metro";	

	//! Name of sound of spotlight turning on.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_SPOTLIGHT = "event:/spotlight_on";

	//! Name of sound of police siren serving in background.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_POLICE_SIREN = "event:/police_siren";

	//! Name of sound of rain.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_RAIN = "event:/amb_rain";
	
	//! Name of sound of glass break.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK = "event:/glass_break";

	//! Name of sound of heartbeat.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_HEARTBEATH = "event:/heartbeat";

	//! Name of sound of lockers shaking.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_LOCKER_SHAKE = "event:/cabinet_rattle";

	//! Name of sound of objects getting hit.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT = "event:/object_hit";
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK = "event:/object_break";

	//! Name of door open sound.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN = "event:/door_open";
	//! Name of door close sound.
	public static string	AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_CLOSE = "event:/door_close";

	//! Name of water splash sound.
	public static string 	AUDIO_FX_NAME_ENVIRONMENTAL_WATER_SPLASH = "event:/Water_splash";

	//Environment sounds
	public static string 	AUDIO_FX_NAME_ENVIRONMENTAL_CITY_NOISE = "event:/amb_city";

	//! Name of sound for bullet ricocheting.
	public static string	AUDIO_FX_NAME_FX_BULLETRICOCHET = "event:/sign_hit";

	//! Name of pick up sound.
	public static string	AUDIO_FX_NAME_FX_PICKUP = "event:/powerup";

	//! Name of music bus.
	public static string AUDIO_BUS_NAME_MUSIC = "bus:/Music";

	//! Name of SFX bus.
	public static string 	AUDIO_BUS_NAME_FX = "bus:/SFX";

	public static string PARAMETER_NAME_ENGINE_RPM = "rpm";

	public static string PARAMETER_NAME_CHARACTER_GENDER = "Gender";

	public static string PARAMETER_NAME_OCCLUSION = "Occlusion";

	//! Weapon sounds.
	public static string	AUDIO_FX_NAME_WEAPON_PISTOL = "event:/Weapons/gun_shot";
	public static string	AUDIO_FX_NAME_WEAPON_SHOTGUN = "event:/Weapons/shotgun_shot";
	public static string	AUDIO_FX_NAME_WEAPON_DOUBLESHOTGUN = "event:/Weapons/shotgun_shot";
	public static string	AUDIO_FX_NAME_WEAPON_REVOLVER = "event:/Weapons/revolver_shot";
	public static string	AUDIO_FX_NAME_WEAPON_INGRAM = "event:/Weapons/ingram_shot";
	public static string	AUDIO_FX_NAME_WEAPON_AK47 = "event:/Weapons/ak47_shot";
	public static string	AUDIO_FX_NAME_WEAPON_EXPLOSION = "event:/explosion";
	public static string    AUDIO_FX_NAME_WEAPON_NOAMMO = "event:/Weapons/weapon_empty";
	public static string	AUDIO_FX_NAME_WEAPON_RELOAD_PISTOL = "event:/Weapons/gun_reload";
	public static string	AUDIO_FX_NAME_WEAPON_RELOAD_DOUBLESHOTGUN = "event:/Weapons/doublebarrel_reload";
	public static string	AUDIO_FX_NAME_WEAPON_KNIFE_HIT = "event:/Weapons/knife_stab";
	public static string	AUDIO_FX_NAME_WEAPON_MOLOTOV_THROW = "event:/Weapons/molotov_throw";

	//! Listener used to position sounds.
	private static StudioListener listener = null;

	//! Instances saved to be looped and controlled.
	private static Dictionary<string, EventInstance> savedInstances = new Dictionary<string, EventInstance>();

	//! Material type of things.
	public enum ObjectHitMaterial{
		Generic,
		Metal,
		Wood
	}

	/// <summary>
	/// Plays the sound. Position of sound is calculated based on Listener gameObject.
	/// </summary>
	/// <param name="soundName">Sound name (path).</param>
	public static void PlaySound(string soundName) {
		// The listener lookup is cached after the first success; while no StudioListener exists
		// the sound is skipped without a warning.
		if (listener == null){
			listener = Object.FindObjectOfType<StudioListener>();
		}
		if (!string.IsNullOrEmpty(soundName) && listener != null){
			// Playing at the listener's position makes the sound effectively non-positional.
			RuntimeManager.PlayOneShot(soundName, listener.transform.position);
		}
	}

	/// <summary>
	/// Plays the sound at given position.
	/// </summary>
	/// <param name="soundName">Sound name (path).</param>
	/// <param name="position">Position to play sound on.</param>
	public static void PlaySound(string soundName, Vector3 position){
		if (!string.IsNullOrEmpty(soundName)){
			RuntimeManager.PlayOneShot(soundName, position);
		}
	}

	/// <summary>
	/// Plays the sound attached to game object.
	/// If the object is destroyed, the sound stops too.
	/// </summary>
	/// <param name="soundName">Sound name (path).</param>
	/// <param name="gameObject">The game object sound will follow.</param>
	public static void PlaySoundAttached(string soundName, GameObject gameObject){
		RuntimeManager.PlayOneShotAttached(soundName, gameObject);
	}

	/// <summary>
	/// Plays the sound. Set a specified value to parameter.
	/// </summary>
	/// <param name="soundName">Sound name (path).</param>
	/// <param name="position">Position to play sound on.</param>
	/// <param name="paramName">Parameter name.</param>
	/// <param name="paramValue">Parameter value.</param>
	public static void PlaySoundWithParam(string soundName, Vector3 position, string paramName, float paramValue){
		if (!string.IsNullOrEmpty(soundName)){
			EventInstance instance = RuntimeManager.CreateInstance(soundName);
			instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
			instance.setParameterValue(paramName, paramValue);
			instance.start();
			// Releasing right after start lets FMOD free the instance once it finishes, so this
			// call keeps no handle.
			instance.release();
		}
	}

	/// <summary>
	/// Create a minimal instance of sound event.
	/// </summary>
	/// <param name="soundName">Sound name (path).</param>
	public static EventInstance CreateInstance(string soundName){
		try {
			return RuntimeManager.CreateInstance(soundName);
		} catch (FMODUnity.EventNotFoundException e) {
			LogWarning ("Create instance: event not found! " + e.Message);
			// Callers must check for null; a missing event does not throw out of this method.
			return null;
		}
	}

	/// <summary>
	/// Saves an instance with a name so that it can be controlled later.
	/// </summary>
	/// <param name="name">Name.</param>
	/// <param name="instance">Instance.</param>
	public static void SaveInstance(string name, EventInstance instance){
		if (savedInstances.ContainsKey(name) && savedInstances[name] != null){
			// The previous holder of the name is cut off at once, with no fade, before it is
			// replaced.
			savedInstances[name].stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
		}
		savedInstances[name] = instance;
	}

	/// <summary>
	/// Kills the saved instance by name.
	/// </summary>
	/// <param name="name">Name.</param>
	public static void KillSavedInstance(string name){
		if (savedInstances.ContainsKey(name)){
			// Unlike SaveInstance and ClearSavedInstances, this stop lets the event fade out.
			savedInstances[name].stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			savedInstances.Remove(name);
		}
	}

	/// <summary>
	/// Stops and clears all saved instances.
	/// </summary>
	public static void ClearSavedInstances(){
		foreach (KeyValuePair<string, EventInstance> item in savedInstances){
			item.Value.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
		}
		savedInstances.Clear();
	}

	/// <summary>
	/// Gets the saved instance by name.
	/// </summary>
	/// <returns>The saved instance with name. <c>null</c> if instance is not found by name (maybe destroyed).</returns>
	/// <param name="name">Name.</param>
	/// <remarks>
	/// Modifications to return instance is also modifications to that instance saved.
	/// </remarks>
	public static EventInstance GetSavedInstance(string name){
		if (savedInstances.ContainsKey(name)){
			return savedInstances[name];
		} else {
			return null;
		}
	}

	/// <summary>
	/// Mute or unmute all events fired from the system.
	/// </summary>
	/// <param name="mute"><c>true</c> to mute; <c>false</c> to unmute.</param>
	public static void Mute(bool mute){
		// Muting pauses every event instead of changing volume, so paused sounds resume from where
		// they stopped when unmuted.
		RuntimeManager.PauseAllEvents(mute);
	}

	/// <summary>
	/// Determines whether the bus is muted.
	/// </summary>
	/// <returns><c>true</c> if is muted; otherwise, <c>false</c>.</returns>
	public static bool IsMuted(){
		bool isPaused;

		// This reads the paused state of the master bus, which is what Mute toggles.
		RuntimeManager.GetBus("bus:/").getPaused(out isPaused);
		return isPaused;
	}

	/// <summary>
	/// The volume is an FMOD fader level, where 1 is unity gain.
	/// </summary>
	public static void SetBusVolume(string busName, float volume){
		Bus bus = RuntimeManager.GetBus(busName);
		bus.setFaderLevel(volume);
	}

	public static float GetBusVolume(string busName){
		Bus bus = RuntimeManager.GetBus(busName);

		// The result stays 1 if the fader level cannot be read.
		float volume = 1;
		bus.getFaderLevel (out volume);
		return volume;
	}

	public static void LogWarning(string message){
		Debug.LogWarning("[SOUND - WARNING] "  + message);
	}
}
