// Stand-in for the Unity engine: MonoBehaviour (coroutines, Invoke) and the yield instructions.
using System.Collections;

namespace UnityEngine
{
    /// <summary>Base of the game's scripts; the loop finds their Awake/Start/Update... by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine, null); }

        /// <summary>Starts the coroutine method of that name (private or inherited), with at most one argument.</summary>
        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            object result = Engine.Call(this, methodName, value);
            return result is IEnumerator routine ? Engine.StartCoroutine(this, routine, methodName) : null;
        }

        public void StopCoroutine(string methodName) { Engine.StopCoroutine(this, methodName); }

        public void StopAllCoroutines() { Engine.StopAllCoroutines(this); }

        public void InvokeRepeating(string methodName, float time, float repeatRate) { Engine.AddInvoke(this, methodName, time, repeatRate); }

        public void CancelInvoke() { Engine.CancelInvoke(this, null); }

        public void CancelInvoke(string methodName) { Engine.CancelInvoke(this, methodName); }

        public static void print(object message) { Debug.Log(message); }
    }

    /// <summary>Base of the values a coroutine yields to wait.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine() { }

        internal bool finished;
    }

    /// <summary>Waits for the given seconds of scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A wait that the loop polls each frame until <see cref="keepWaiting"/> is false.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset() { }
    }

    /// <summary>Waits for the given seconds of unscaled time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;

        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }

        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }
}
