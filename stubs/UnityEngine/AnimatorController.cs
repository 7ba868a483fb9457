// Stand-in for the Unity engine: animator controller assets (layers, states, transitions, parameters) and clips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorConditionMode { If = 1, IfNot = 2, Greater = 3, Less = 4, Equals = 6, NotEqual = 7 }

    /// <summary>A parameter of a controller, with its type and default value.</summary>
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash { get { return Animator.StringToHash(name); } }

        internal object DefaultValue
        {
            get
            {
                switch (type)
                {
                    case AnimatorControllerParameterType.Float: return defaultFloat;
                    case AnimatorControllerParameterType.Int: return defaultInt;
                    case AnimatorControllerParameterType.Bool: return defaultBool;
                    default: return null;
                }
            }
        }
    }

    /// <summary>A controller asset: its layers (each a state machine) and parameters. The start builds it.</summary>
    public class RuntimeAnimatorController : Object
    {
        readonly List<AnimatorControllerLayer> layers = new List<AnimatorControllerLayer>();
        readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();

        internal virtual IReadOnlyList<AnimatorControllerLayer> Layers { get { return layers; } }

        internal virtual IReadOnlyList<AnimatorControllerParameter> Parameters { get { return parameters; } }

        /// <summary>The clips of its states.</summary>
        public AnimationClip[] animationClips
        {
            get { return Layers.SelectMany(l => l.states).Select(s => s.motion).Where(c => c != null).ToArray(); }
        }

        public AnimatorControllerLayer AddLayer(string name)
        {
            var layer = new AnimatorControllerLayer { name = name };
            layers.Add(layer);
            return layer;
        }

        /// <summary>Adds a parameter; the default is the value for a float, int or bool (non-zero: true).</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type, float defaultValue = 0f)
        {
            parameters.Add(new AnimatorControllerParameter { name = name, type = type, defaultFloat = defaultValue, defaultInt = (int)defaultValue, defaultBool = defaultValue != 0f });
        }
    }

    /// <summary>A controller that runs another's state machine with its own clips (here: the same ones).</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        internal override IReadOnlyList<AnimatorControllerLayer> Layers
        {
            get { return runtimeAnimatorController != null ? runtimeAnimatorController.Layers : base.Layers; }
        }

        internal override IReadOnlyList<AnimatorControllerParameter> Parameters
        {
            get { return runtimeAnimatorController != null ? runtimeAnimatorController.Parameters : base.Parameters; }
        }
    }

    /// <summary>A layer's state machine: its states (the first added is the default) and its any-state transitions.</summary>
    public class AnimatorControllerLayer
    {
        public string name;
        public readonly List<AnimatorState> states = new List<AnimatorState>();
        public readonly List<AnimatorStateTransition> anyStateTransitions = new List<AnimatorStateTransition>();

        public AnimatorState defaultState { get { return states.FirstOrDefault(); } }

        /// <summary>Adds a state with a clip of that length named as the state (or as given).</summary>
        public AnimatorState AddState(string name, float length = 1f, string tag = null, string clipName = null)
        {
            var state = new AnimatorState { name = name, tag = tag, motion = new AnimationClip { name = clipName ?? name, length = length } };
            states.Add(state);
            return state;
        }

        /// <summary>A transition from any state (but the destination itself); conditions as in <see cref="AnimatorState.AddTransition"/>.</summary>
        public AnimatorStateTransition AddAnyStateTransition(AnimatorState destination, params string[] conditions)
        {
            var transition = new AnimatorStateTransition(destination, conditions);
            anyStateTransitions.Add(transition);
            return transition;
        }

        internal AnimatorState Find(int hash) { return states.FirstOrDefault(s => s.nameHash == hash); }
    }

    /// <summary>A state: its clip, tag, speed (times an optional float parameter), cycle offset (or its parameter),
    /// behaviours and outgoing transitions.</summary>
    public class AnimatorState
    {
        public string name;
        public string tag;
        public AnimationClip motion;
        public float speed = 1f;
        public string speedParameter;
        /// <summary>Where the state starts, in normalized time, unless the cycle offset parameter is set.</summary>
        public float cycleOffset;
        public string cycleOffsetParameter;
        public readonly List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
        public readonly List<AnimatorStateTransition> transitions = new List<AnimatorStateTransition>();

        public int nameHash { get { return Animator.StringToHash(name); } }

        internal int tagHash { get { return string.IsNullOrEmpty(tag) ? 0 : Animator.StringToHash(tag); } }

        /// <summary>A transition to the destination when all conditions hold, each written as "exit" (exit time 1)
        /// or "exit T", "P" (bool or trigger P set), "!P", "P &gt; V", "P &lt; V", "P = V", "P != V".</summary>
        public AnimatorStateTransition AddTransition(AnimatorState destination, params string[] conditions)
        {
            var transition = new AnimatorStateTransition(destination, conditions);
            transitions.Add(transition);
            return transition;
        }

        public T AddStateMachineBehaviour<T>() where T : StateMachineBehaviour
        {
            T behaviour = ScriptableObject.CreateInstance<T>();
            behaviours.Add(behaviour);
            return behaviour;
        }
    }

    /// <summary>A transition: its destination, exit time and conditions.</summary>
    public class AnimatorStateTransition
    {
        public readonly AnimatorState destinationState;
        public bool hasExitTime;
        public float exitTime = 1f;
        public readonly List<AnimatorCondition> conditions = new List<AnimatorCondition>();

        internal AnimatorStateTransition(AnimatorState destination, string[] written)
        {
            destinationState = destination;
            foreach (string condition in written)
            {
                string[] words = condition.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "exit")
                {
                    hasExitTime = true;
                    if (words.Length > 1) exitTime = float.Parse(words[1], CultureInfo.InvariantCulture);
                    continue;
                }
                AnimatorConditionMode mode = words.Length == 1 ? (words[0].StartsWith("!") ? AnimatorConditionMode.IfNot : AnimatorConditionMode.If)
                    : words[1] == ">" ? AnimatorConditionMode.Greater : words[1] == "<" ? AnimatorConditionMode.Less
                    : words[1] == "=" ? AnimatorConditionMode.Equals : AnimatorConditionMode.NotEqual;
                float threshold = words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : 0f;
                conditions.Add(new AnimatorCondition { mode = mode, parameter = Animator.StringToHash(words[0].TrimStart('!')), threshold = threshold });
            }
        }
    }

    /// <summary>A condition on a parameter (by hash).</summary>
    public struct AnimatorCondition
    {
        public AnimatorConditionMode mode;
        public int parameter;
        public float threshold;
    }

    /// <summary>An animation clip asset: its name, length and the children it switches on.</summary>
    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;

        /// <summary>Children (paths under the animator's object) the clip keeps active while its state plays;
        /// they go back to inactive when the state is left.</summary>
        public string[] activeChildren = new string[0];
    }
}
