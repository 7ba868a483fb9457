/*
 * Drives two FMOD Studio emitters for a vehicle. The engine's rpm parameter follows a clamped
 * delta, and the screech's torque parameter is a weighted sum of brake force and torque, with the
 * screech starting or stopping as that sum crosses zero. Awake replaces each emitter's event only
 * when a name is given, and OnDestroy stops both emitters.
 */
using FMODUnity;

using UnityEngine;

public class VehicularSounds : MonoBehaviour
{
	public string sound_Engine;
	public string sound_Screeching;

	public StudioEventEmitter emitter_Engine;
	public StudioEventEmitter emitter_Screech;

	private readonly string PARAMETER_RPM = "rpm";
	private readonly string PARAMETER_TORQUE = "torque";

	public float baseRPMValue = 0.5f;
	public float maxDelta = 0.4f;
	public float minDelta = -0.4f;
	public float distanceToRPMFactor = 0.1f;

	public float brakeToScreechFactor = 4f;
	public float torqueToScreechFactor = 1f;

	private void Awake()
	{
		if (!string.IsNullOrEmpty(sound_Engine)) {
			emitter_Engine.Event = sound_Engine;
		}

		if (!string.IsNullOrEmpty(sound_Screeching)) {
			emitter_Screech.Event = sound_Screeching;
		}
	}

	public void PlayEngine()
	{
		emitter_Engine.Play();
	}
	public void StopEngine()
	{
		emitter_Engine.Stop();
	}

	public void SetEngineRPM(float delta)
	{
		// For example, with the defaults a delta of 10 gives 1.0, which is clamped to 0.4, so rpm
		// is 0.9. A delta of -2 gives -0.2, so rpm is 0.3.
		emitter_Engine.SetParameter(
			PARAMETER_RPM,
			baseRPMValue + Mathf.Clamp(delta * distanceToRPMFactor, minDelta, maxDelta));
	}

	public void PlayScreech(float brakeforce, float torque)
	{
		float finalValue = (brakeforce * brakeToScreechFactor) + (torque * torqueToScreechFactor);
		// Play is called only when the screech is not already playing, so repeated calls do not
		// restart it. A sum of zero or below stops it.
		if (finalValue > 0) {
			if (!emitter_Screech.IsPlaying()) {
				emitter_Screech.Play();
			}
			emitter_Screech.SetParameter(PARAMETER_TORQUE, finalValue);
		} else {
			emitter_Screech.Stop();
		}
	}

	void OnDestroy()
	{
		emitter_Engine.Stop();
		emitter_Screech.Stop();
	}
}
