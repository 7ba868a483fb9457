// Stand-in for the Unity engine: ParticleSystem, whose time runs while its object is active; emits nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Plays from the moment its object is active: time advances with the game, wrapping at the
    /// duration when looping, stopping there otherwise. The modules write through to the system.
    /// </summary>
    public class ParticleSystem : Component
    {
        static readonly List<ParticleSystem> systems = new List<ParticleSystem>();

        float duration = 5f;
        bool loop = true;
        Color startColor = Color.white;
        bool emissionEnabled = true;

        public float time;

        static ParticleSystem() { Engine.Ticking += Advance; }

        public ParticleSystem() { systems.Add(this); }

        public MainModule main { get { return new MainModule(this); } }

        public EmissionModule emission { get { return new EmissionModule(this); } }

        static void Advance(float deltaTime)
        {
            systems.RemoveAll(s => s.destroyed);
            foreach (ParticleSystem s in systems)
            {
                if (s.gameObject == null || !s.gameObject.activeInHierarchy) continue;
                s.time += deltaTime;
                if (s.time >= s.duration) s.time = s.loop ? s.time % s.duration : s.duration;
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public float duration { get { return system.duration; } set { system.duration = value; } }

            public bool loop { get { return system.loop; } set { system.loop = value; } }

            public Color startColor { get { return system.startColor; } set { system.startColor = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
        }
    }
}
