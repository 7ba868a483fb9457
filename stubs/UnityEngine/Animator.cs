// Stand-in for the Unity engine: Animator, controllers and state machine behaviours (states set by Play, no transitions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Keeps its parameters and, per layer, the current state set by Play. A state change takes
    /// effect at the animator's next update (after Update), where the controller's StateMachineBehaviours get
    /// OnStateExit/OnStateEnter; normalizedTime advances with time over the length of the controller's clip
    /// named as the state (1 s when there is none). There are no transitions: controllers are art.
    /// </summary>
    public class Animator : Behaviour
    {
        sealed class Layer
        {
            public int state;
            public float seconds;
            public float weight;
            public int? pending;
            public float pendingTime;
        }

        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly List<Layer> layers = new List<Layer> { new Layer { weight = 1f } };
        RuntimeAnimatorController controller;
        [NonSerialized] StateMachineBehaviour[] behaviourCopies;

        public float speed = 1f;

        /// <summary>CRC-32 of the name, as the engine hashes state and parameter names.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        /// <summary>Setting a controller restarts the layers and makes this animator's copies of its behaviours.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set
            {
                controller = value;
                foreach (Layer l in layers) { l.state = 0; l.seconds = 0f; l.pending = null; }
                behaviourCopies = null;
            }
        }

        /// <summary>This animator's own copies of the controller's behaviours, made on first use.</summary>
        StateMachineBehaviour[] behaviours
        {
            get
            {
                if (behaviourCopies == null)
                    behaviourCopies = controller == null ? new StateMachineBehaviour[0] : controller.AllBehaviours().Select(b => Instantiate(b)).ToArray();
                return behaviourCopies;
            }
        }

        // ---- parameters ----

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { values[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { return values.TryGetValue(id, out object v) && v is bool b && b; }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { values[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return values.TryGetValue(id, out object v) && v is float f ? f : 0f; }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { values[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { return values.TryGetValue(id, out object v) && v is int i ? i : 0; }

        /// <summary>A trigger stays set until reset (no transition consumes it).</summary>
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { values[id] = new Trigger(); }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { if (values.TryGetValue(id, out object v) && v is Trigger) values.Remove(id); }

        sealed class Trigger { }

        /// <summary>The parameters set so far.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                return values.Keys.Select(hash => new AnimatorControllerParameter { nameHash = hash }).ToArray();
            }
        }

        // ---- layers and states ----

        Layer LayerAt(int index)
        {
            while (layers.Count <= index) layers.Add(new Layer());
            return layers[index];
        }

        public void SetLayerWeight(int layerIndex, float weight) { LayerAt(layerIndex).weight = weight; }

        public float GetLayerWeight(int layerIndex) { return LayerAt(layerIndex).weight; }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        /// <summary>Sets the layer's state at the next update; the same state restarts only with a given time.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Layer l = LayerAt(Math.Max(0, layer));
            if (float.IsNegativeInfinity(normalizedTime) && (l.pending ?? l.state) == stateNameHash) return;
            l.pending = stateNameHash;
            l.pendingTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            return new AnimatorStateInfo(l.state, l.seconds / StateLength(l.state), speed);
        }

        /// <summary>Length in seconds of the controller's clip named as the state, else 1.</summary>
        float StateLength(int state)
        {
            AnimationClip clip = controller?.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == state);
            return clip != null && clip.length > 0f ? clip.length : 1f;
        }

        /// <summary>Advances the animator by the seconds given (scaled by speed): applies pending state changes,
        /// runs the behaviours' OnStateExit/OnStateEnter/OnStateUpdate.</summary>
        internal void Advance(float deltaTime)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                Layer l = layers[i];
                if (l.pending.HasValue)
                {
                    int next = l.pending.Value;
                    l.pending = null;
                    if (l.state != 0) Notify("OnStateExit", i);
                    l.state = next;
                    l.seconds = l.pendingTime * StateLength(next);
                    Notify("OnStateEnter", i);
                }
                else
                {
                    l.seconds += deltaTime * speed;
                    if (l.state != 0) Notify("OnStateUpdate", i);
                }
                if (!enabledFlag || destroyed) return;
            }
        }

        void Notify(string message, int layer)
        {
            AnimatorStateInfo info = GetCurrentAnimatorStateInfo(layer);
            foreach (StateMachineBehaviour b in behaviours)
            {
                try
                {
                    if (message == "OnStateEnter") b.OnStateEnter(this, info, layer);
                    else if (message == "OnStateExit") b.OnStateExit(this, info, layer);
                    else b.OnStateUpdate(this, info, layer);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>The state of an animator layer.</summary>
    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int hash, float normalizedTime, float speed)
        {
            shortNameHash = hash;
            this.normalizedTime = normalizedTime;
            this.speed = speed;
        }

        public int shortNameHash { get; }

        /// <summary>States have no tags here (controllers are art).</summary>
        public int tagHash { get { return 0; } }

        public bool IsTag(string tag) { return false; }

        public float normalizedTime { get; }

        public float speed { get; }
    }

    public class AnimatorControllerParameter
    {
        public int nameHash;
    }

    /// <summary>A controller asset. Stand-in: its clips name the states and give their lengths; its behaviours
    /// get every state change of the animators that use it.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];

        public readonly List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();

        internal virtual IEnumerable<StateMachineBehaviour> AllBehaviours() { return behaviours; }
    }

    /// <summary>A controller that reuses another's states with its own clips.</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        internal override IEnumerable<StateMachineBehaviour> AllBehaviours()
        {
            return runtimeAnimatorController == null ? behaviours : behaviours.Concat(runtimeAnimatorController.AllBehaviours());
        }
    }

    /// <summary>An animation clip asset: its name and length.</summary>
    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    /// <summary>A script attached to controller states; the animator calls it on state changes.</summary>
    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
