// Stand-in for the FMOD Unity integration (namespace FMODUnity): the runtime manager, event emitter and listener components.
using System;
using System.Collections.Generic;
using System.Linq;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(string path) : base("[FMOD] Event not found: \"" + path + "\"") { }
    }

    public enum EmitterGameEvent { None, ObjectDestroy }

    /// <summary>
    /// Makes event instances by path (every non-empty path names an event: there are no banks) and keeps the
    /// buses by path. Its audio clock runs with Time.unscaledTime and stands still while the master bus is paused.
    /// </summary>
    public static class RuntimeManager
    {
        static readonly Dictionary<string, Bus> buses = new Dictionary<string, Bus>();
        static float pausedTotal;
        static float pausedSince = -1f;

        /// <summary>Seconds of audio time: unscaled time less the time spent with the master bus paused.</summary>
        internal static float Clock
        {
            get { return (pausedSince >= 0f ? pausedSince : Time.unscaledTime) - pausedTotal; }
        }

        internal static void PauseClock(bool paused)
        {
            if (paused) pausedSince = Time.unscaledTime;
            else
            {
                pausedTotal += Time.unscaledTime - pausedSince;
                pausedSince = -1f;
            }
        }

        public static EventInstance CreateInstance(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new EventNotFoundException(path);
            return new EventInstance();
        }

        /// <summary>A fire-and-forget event: with no sound there is nothing to keep.</summary>
        public static void PlayOneShot(string path, Vector3 position) { }

        public static void PlayOneShotAttached(string path, GameObject gameObject) { }

        /// <summary>The bus at that path ("bus:/" is the master bus), made on first use.</summary>
        public static Bus GetBus(string path)
        {
            if (!buses.TryGetValue(path, out Bus bus)) buses[path] = bus = new Bus(path == "bus:/");
            return bus;
        }

        /// <summary>Pauses or resumes every event by pausing the master bus.</summary>
        public static void PauseAllEvents(bool paused) { GetBus("bus:/").setPaused(paused); }
    }

    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(Vector3 position)
        {
            return new ATTRIBUTES_3D { position = new VECTOR { x = position.x, y = position.y, z = position.z } };
        }
    }

    /// <summary>A parameter of an emitter's event: its name and value.</summary>
    [Serializable]
    public class ParamRef
    {
        public string Name;
        public float Value;
    }

    /// <summary>
    /// Plays the event at path Event on Play, with the parameters in Params (SetParameter updates or adds one);
    /// stops it on Stop or, if StopEvent asks, when destroyed.
    /// </summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public string Event = "";
        public EmitterGameEvent StopEvent = EmitterGameEvent.None;
        public ParamRef[] Params = new ParamRef[0];
        public bool OverrideAttenuation;
        public float OverrideMinDistance;
        public float OverrideMaxDistance;

        EventInstance instance;

        public void Play()
        {
            if (instance == null) instance = RuntimeManager.CreateInstance(Event);
            foreach (ParamRef param in Params) instance.setParameterValue(param.Name, param.Value);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            instance.start();
        }

        public void Stop()
        {
            if (instance != null) instance.stop(STOP_MODE.ALLOWFADEOUT);
        }

        public bool IsPlaying()
        {
            if (instance == null) return false;
            instance.getPlaybackState(out PLAYBACK_STATE state);
            return state == PLAYBACK_STATE.PLAYING;
        }

        public void SetParameter(string name, float value)
        {
            ParamRef param = Array.Find(Params, p => p.Name == name);
            if (param == null) Params = Params.Append(param = new ParamRef { Name = name }).ToArray();
            param.Value = value;
            if (instance != null) instance.setParameterValue(name, value);
        }

        void OnDestroy()
        {
            if (StopEvent == EmitterGameEvent.ObjectDestroy) Stop();
        }
    }

    /// <summary>Marks where the sounds are heard from; with no sound it holds nothing.</summary>
    public class StudioListener : MonoBehaviour { }
}
