// Stand-in for the Unity engine: Animator, running the state machine of its controller (AnimatorController.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    /// <summary>
    /// Runs its controller's layers once a frame, after Update: each layer starts at its default state,
    /// its time advances by the state's speed (times its speed parameter and the animator's speed, sign kept),
    /// then the first transition whose conditions hold (any-state ones first) moves it to another state.
    /// Play sets a state at the next update. The states' StateMachineBehaviours, this animator's own copies,
    /// get OnStateEnter (the new state's, first), OnStateExit and OnStateUpdate.
    /// </summary>
    public class Animator : Behaviour
    {
        sealed class Layer
        {
            public int state;
            public AnimatorState definition;
            public bool entered;
            public float seconds;
            public float weight;
            public int? pending;
            public float pendingTime;
        }

        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly List<Layer> layers = new List<Layer> { new Layer { weight = 1f } };
        readonly Dictionary<StateMachineBehaviour, StateMachineBehaviour> behaviourCopies = new Dictionary<StateMachineBehaviour, StateMachineBehaviour>();
        RuntimeAnimatorController controller;
        /// <summary>The controller the layers were last set up for (none on a copy made by Instantiate).</summary>
        [NonSerialized] RuntimeAnimatorController layersFor;

        public float speed = 1f;

        public AnimatorUpdateMode updateMode;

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

        /// <summary>Setting a controller restarts the layers at their default states and the parameters at its defaults.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set
            {
                controller = value;
                values.Clear();
                behaviourCopies.Clear();
                Restart();
            }
        }

        /// <summary>Every layer back to its default state, entered at the next update.</summary>
        internal void Restart()
        {
            layersFor = controller;
            IReadOnlyList<AnimatorControllerLayer> definitions = controller?.Layers ?? new AnimatorControllerLayer[0];
            while (layers.Count < definitions.Count) layers.Add(new Layer());
            for (int i = 0; i < layers.Count; i++)
            {
                Layer l = layers[i];
                l.definition = i < definitions.Count ? definitions[i].defaultState : null;
                l.state = l.definition?.nameHash ?? 0;
                l.entered = false;
                l.seconds = 0f;
                l.pending = null;
            }
        }

        // ---- parameters ----

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { values[id] = value; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        /// <summary>True for a bool set true or a trigger that is set.</summary>
        public bool GetBool(int id) { return Value(id) is bool b ? b : Value(id) is Trigger; }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { values[id] = value; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return Value(id) is float f ? f : 0f; }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { values[id] = value; }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { return Value(id) is int i ? i : 0; }

        /// <summary>A trigger stays set until a transition takes it or it is reset.</summary>
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { values[id] = new Trigger(); }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { if (values.TryGetValue(id, out object v) && v is Trigger) values.Remove(id); }

        sealed class Trigger { }

        /// <summary>The value set, else the controller's default for the parameter.</summary>
        object Value(int id)
        {
            if (values.TryGetValue(id, out object v)) return v;
            return controller?.Parameters.FirstOrDefault(p => p.nameHash == id)?.DefaultValue;
        }

        /// <summary>A condition's parameter as a number: an int or a float.</summary>
        float Number(int id) { return Value(id) is int i ? i : GetFloat(id); }

        /// <summary>The controller's parameters.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get { return controller == null ? new AnimatorControllerParameter[0] : controller.Parameters.ToArray(); }
        }

        // ---- layers and states ----

        Layer LayerAt(int index)
        {
            if (layersFor != controller) Restart();
            while (layers.Count <= index) layers.Add(new Layer());
            return layers[index];
        }

        public void SetLayerWeight(int layerIndex, float weight) { LayerAt(layerIndex).weight = weight; }

        public float GetLayerWeight(int layerIndex) { return LayerAt(layerIndex).weight; }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        /// <summary>Sets the state at the next update, on the given layer or (-1) the layer that holds it;
        /// the same state restarts only with a given time.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (layer < 0 && controller != null)
                for (int i = 0; i < controller.Layers.Count && layer < 0; i++)
                    if (controller.Layers[i].Find(stateNameHash) != null) layer = i;
            Layer l = LayerAt(Math.Max(0, layer));
            if (float.IsNegativeInfinity(normalizedTime) && (l.pending ?? l.state) == stateNameHash) return;
            l.pending = stateNameHash;
            l.pendingTime = normalizedTime;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Layer l = LayerAt(layerIndex);
            return new AnimatorStateInfo(l.state, l.definition?.tagHash ?? 0, l.seconds / Length(l.definition), Speed(l.definition));
        }

        static float Length(AnimatorState state)
        {
            return state?.motion != null && state.motion.length > 0f ? state.motion.length : 1f;
        }

        /// <summary>The state's speed times its speed parameter and the animator's speed.</summary>
        float Speed(AnimatorState state)
        {
            if (state == null) return speed;
            return state.speed * (state.speedParameter != null ? GetFloat(state.speedParameter) : 1f) * speed;
        }

        /// <summary>Advances the animator by a frame's seconds (unscaled ones where its update mode asks): applies
        /// Play, enters default states, moves each layer's time, takes a transition whose conditions hold,
        /// and runs the behaviours.</summary>
        internal void Advance(float deltaTime)
        {
            if (updateMode == AnimatorUpdateMode.UnscaledTime) deltaTime = Time.unscaledDeltaTime;
            if (layersFor != controller) Restart();
            var taken = new List<AnimatorCondition>();
            for (int i = 0; i < layers.Count && enabledFlag && !destroyed; i++)
            {
                Layer l = layers[i];
                AnimatorControllerLayer definition = controller != null && i < controller.Layers.Count ? controller.Layers[i] : null;
                if (l.pending.HasValue)
                {
                    int next = l.pending.Value;
                    l.pending = null;
                    Enter(i, next, definition?.Find(next), l.pendingTime);
                }
                else
                {
                    // The update that enters the default state also takes a transition whose conditions already hold.
                    if (!l.entered) Enter(i, l.state, l.definition, float.NegativeInfinity);
                    else l.seconds += deltaTime * Speed(l.definition);
                    AnimatorStateTransition transition = definition?.anyStateTransitions.FirstOrDefault(t => t.destinationState != l.definition && Holds(t, l))
                        ?? l.definition?.transitions.FirstOrDefault(t => Holds(t, l));
                    if (transition != null)
                    {
                        taken.AddRange(transition.conditions);
                        Enter(i, transition.destinationState.nameHash, transition.destinationState, float.NegativeInfinity);
                    }
                    else if (l.definition != null) Notify(l.definition, i, (b, info) => b.OnStateUpdate(this, info, i));
                }
            }
            // Every layer sees a trigger this update; the transitions that took it reset it after.
            foreach (AnimatorCondition c in taken) ResetTrigger(c.parameter);
        }

        bool Holds(AnimatorStateTransition t, Layer l)
        {
            if (t.hasExitTime && l.seconds / Length(l.definition) < t.exitTime) return false;
            foreach (AnimatorCondition c in t.conditions)
            {
                bool holds;
                switch (c.mode)
                {
                    case AnimatorConditionMode.If: holds = GetBool(c.parameter); break;
                    case AnimatorConditionMode.IfNot: holds = !GetBool(c.parameter); break;
                    case AnimatorConditionMode.Greater: holds = Number(c.parameter) > c.threshold; break;
                    case AnimatorConditionMode.Less: holds = Number(c.parameter) < c.threshold; break;
                    case AnimatorConditionMode.Equals: holds = Number(c.parameter) == c.threshold; break;
                    default: holds = Number(c.parameter) != c.threshold; break;
                }
                if (!holds) return false;
            }
            return true;
        }

        /// <summary>Makes the state current at the time given (none: its cycle offset), switches the children its
        /// clip animates from the left state's to its own, then runs the new state's
        /// OnStateEnter and the left state's OnStateExit, in that order, as the engine does.</summary>
        void Enter(int index, int hash, AnimatorState state, float normalizedTime)
        {
            Layer l = layers[index];
            AnimatorState left = l.entered ? l.definition : null;
            AnimatorStateInfo leftInfo = GetCurrentAnimatorStateInfo(index);
            l.state = hash;
            l.definition = state;
            l.entered = true;
            if (float.IsNegativeInfinity(normalizedTime))
                normalizedTime = state?.cycleOffsetParameter != null ? GetFloat(state.cycleOffsetParameter) : state?.cycleOffset ?? 0f;
            l.seconds = normalizedTime * Length(state);
            SetChildrenActive(left, false);
            SetChildrenActive(state, true);
            if (state != null) Notify(state, index, (b, info) => b.OnStateEnter(this, info, index));
            if (left != null && enabledFlag && !destroyed) Notify(left, index, (b, info) => b.OnStateExit(this, leftInfo, index));
        }

        /// <summary>Switches the children the state's clip animates on or off.</summary>
        void SetChildrenActive(AnimatorState state, bool active)
        {
            foreach (string path in state?.motion?.activeChildren ?? new string[0])
                transform.Find(path)?.gameObject.SetActive(active);
        }

        void Notify(AnimatorState state, int layer, Action<StateMachineBehaviour, AnimatorStateInfo> message)
        {
            foreach (StateMachineBehaviour original in state.behaviours)
            {
                if (!behaviourCopies.TryGetValue(original, out StateMachineBehaviour copy))
                    behaviourCopies[original] = copy = Instantiate(original);
                try
                {
                    message(copy, GetCurrentAnimatorStateInfo(layer));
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
        internal AnimatorStateInfo(int hash, int tagHash, float normalizedTime, float speed)
        {
            shortNameHash = hash;
            this.tagHash = tagHash;
            this.normalizedTime = normalizedTime;
            this.speed = speed;
        }

        public int shortNameHash { get; }

        public int tagHash { get; }

        public bool IsTag(string tag) { return tagHash != 0 && Animator.StringToHash(tag) == tagHash; }

        public float normalizedTime { get; }

        /// <summary>The state's playing speed, negative when it plays backwards.</summary>
        public float speed { get; }
    }

    /// <summary>A script attached to controller states; the animator calls it on state changes.</summary>
    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
