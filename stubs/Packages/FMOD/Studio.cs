// Stand-in for the FMOD Studio API (namespace FMOD.Studio): event instances and buses that keep their state; no sound.
using System.Collections.Generic;
using FMODUnity;

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING }

    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    /// <summary>
    /// A playing or stopped event: start makes it PLAYING from position 0, stop makes it STOPPED. The timeline
    /// position (milliseconds) advances with RuntimeManager's audio clock while it plays.
    /// </summary>
    public class EventInstance
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        float volume = 1f;
        float pitch = 1f;
        ATTRIBUTES_3D attributes;
        float position;
        float positionClock;

        internal EventInstance() { }

        /// <summary>The timeline position in milliseconds now.</summary>
        float Position
        {
            get { return state == PLAYBACK_STATE.PLAYING ? position + (RuntimeManager.Clock - positionClock) * 1000f : position; }
        }

        public void start()
        {
            state = PLAYBACK_STATE.PLAYING;
            position = 0f;
            positionClock = RuntimeManager.Clock;
        }

        public void stop(STOP_MODE mode)
        {
            position = Position;
            state = PLAYBACK_STATE.STOPPED;
        }

        /// <summary>Nothing to free: the instance is garbage once nobody holds it.</summary>
        public void release() { }

        public void getPlaybackState(out PLAYBACK_STATE state) { state = this.state; }

        public void setTimelinePosition(int position)
        {
            this.position = position;
            positionClock = RuntimeManager.Clock;
        }

        public void getTimelinePosition(out int position) { position = (int)Position; }

        public void setParameterValue(string name, float value) { parameters[name] = value; }

        /// <summary>The parameter's value; 0 for one never set.</summary>
        public void getParameterValue(string name, out float value) { parameters.TryGetValue(name, out value); }

        /// <summary>A handle on the named parameter of this instance.</summary>
        public void getParameter(string name, out ParameterInstance instance) { instance = new ParameterInstance(this, name); }

        public void setVolume(float volume) { this.volume = volume; }

        public void getVolume(out float volume) { volume = this.volume; }

        public void setPitch(float pitch) { this.pitch = pitch; }

        public void set3DAttributes(ATTRIBUTES_3D attributes) { this.attributes = attributes; }

        public void get3DAttributes(out ATTRIBUTES_3D attributes) { attributes = this.attributes; }

        /// <summary>Lets a sustaining event go on past its cue: the stand-in's events do not sustain.</summary>
        public void triggerCue() { }
    }

    /// <summary>One parameter of an event instance, read and written through the instance.</summary>
    public class ParameterInstance
    {
        readonly EventInstance owner;
        readonly string name;

        internal ParameterInstance(EventInstance owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public void getValue(out float value) { owner.getParameterValue(name, out value); }

        public void setValue(float value) { owner.setParameterValue(name, value); }
    }

    /// <summary>A mixer bus: its fader level and paused flag. Pausing the master bus "bus:/" stops every timeline.</summary>
    public class Bus
    {
        readonly bool master;
        float faderLevel = 1f;
        bool paused;

        internal Bus(bool master) { this.master = master; }

        public void setFaderLevel(float volume) { faderLevel = volume; }

        public void getFaderLevel(out float volume) { volume = faderLevel; }

        public void setPaused(bool paused)
        {
            if (master && paused != this.paused) RuntimeManager.PauseClock(paused);
            this.paused = paused;
        }

        public void getPaused(out bool paused) { paused = this.paused; }
    }
}
