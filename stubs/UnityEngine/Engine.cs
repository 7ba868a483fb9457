// Stand-in for the Unity engine: the driver that plays the engine's part (player loop, destroys, scene loads).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Runs the player loop one fixed frame at a time. The start program and the tests call
    /// <see cref="RegisterScene"/>, <see cref="Step"/>, <see cref="Reset"/>, <see cref="Shutdown"/> and <see cref="PrintHierarchy"/>.
    /// </summary>
    public static class Engine
    {
        /// <summary>Length of one frame in unscaled seconds.</summary>
        const float FrameTime = 1f / 60f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        static readonly List<(Object target, float due)> destroys = new List<(Object, float)>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly List<string> sceneOrder = new List<string>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static (string name, LoadSceneMode mode)? pendingLoad;
        static float fixedAccumulator;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Raised once a frame after Update and the coroutines, before LateUpdate, with Time.deltaTime
        /// (for stand-in parts that advance with time: animators, sounds, particles).</summary>
        internal static event Action<float> Ticking;

        /// <summary>Registers the setup that builds the scene of that name when it is loaded.</summary>
        public static void RegisterScene(string name, Action setup)
        {
            if (!scenes.ContainsKey(name)) sceneOrder.Add(name);
            scenes[name] = setup;
        }

        /// <summary>Build index of a scene: its place in the registration order, or -1.</summary>
        internal static int SceneIndex(string name) { return sceneOrder.IndexOf(name); }

        internal static string SceneName(int index) { return index >= 0 && index < sceneOrder.Count ? sceneOrder[index] : null; }

        /// <summary>Runs one frame of 1/60 s (times Time.timeScale): Start, fixed steps with physics, Update, invokes,
        /// coroutines, animators and other timed parts, LateUpdate, OnGUI, end of frame (coroutines, destroys, scene load),
        /// then the input edges.</summary>
        public static void Step()
        {
            // Every frame lasts exactly 1/60 unscaled second here. Unity measures the real time
            // between frames instead.
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            float delta = FrameTime * Time.timeScale;
            Time.time += delta;

            RunStarts();
            fixedAccumulator += delta;
            // Fixed steps are not capped here. Unity limits each frame's catch-up through
            // Time.maximumDeltaTime, so a large timeScale can run many more FixedUpdate calls per
            // frame here than Unity would.
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                CallAll("FixedUpdate");
                Physics2D.FixedStep(Time.fixedDeltaTime);
            }
            foreach (Rigidbody2D body in Object.FindObjectsOfType<Rigidbody2D>())
                body.Interpolate(fixedAccumulator / Time.fixedDeltaTime);
            Time.deltaTime = delta;

            RunStarts();
            CallAll("Update");
            RunInvokes();
            ResumeRoutines(Wait.Frame);
            foreach (Component c in ActiveComponents())
                if (c is Animator animator && Runs(animator)) animator.Advance(delta);
            Ticking?.Invoke(delta);
            CallAll("LateUpdate");
            // The player draws its immediate-mode GUI after LateUpdate; gizmo callbacks are the editor's, never the player's.
            CallAll("OnGUI");
            ResumeRoutines(Wait.EndOfFrame);

            foreach (var d in destroys.Where(d => d.due <= Time.time).ToList())
            {
                destroys.Remove(d);
                if (d.target) DestroyNow(d.target);
            }
            if (pendingLoad != null) LoadPendingScene();
            Input.EndFrame();
        }

        /// <summary>For tests: destroys every live object, clears pending loads, destroys, invokes and coroutines,
        /// time back to 0, input cleared. Registered scenes and Resources registrations stay.</summary>
        public static void Reset()
        {
            Shutdown();
            objects.RemoveAll(g => g.destroyed);
            routines.Clear();
            invokes.Clear();
            destroys.Clear();
            pendingLoad = null;
            fixedAccumulator = 0f;
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            Physics2D.Reset();
            PlayerPrefs.Reload();
            Random.InitState(0);
            SceneManager.Reset();
        }

        /// <summary>Ends the run as the player does when it quits: every live object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Shutdown()
        {
            // No OnApplicationQuit message is sent here. The Unity player sends it to every object
            // before the OnDisable and OnDestroy calls of quitting.
            foreach (GameObject go in objects.Where(g => g.IsLive && g.transform.parent == null).ToList())
                DestroyNow(go);
        }

        /// <summary>Prints the live objects, indented by depth, with world position and active state.</summary>
        public static void PrintHierarchy(TextWriter writer)
        {
            foreach (GameObject root in LiveObjects().Where(g => g.transform.parent == null).ToList())
                Print(writer, root.transform, 0);
        }

        static void Print(TextWriter writer, Transform t, int depth)
        {
            Vector3 p = t.position;
            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1} ({2:0.##}, {3:0.##}, {4:0.##}){5}",
                new string(' ', depth * 2), t.name, p.x, p.y, p.z, t.gameObject.activeSelf ? "" : " [inactive]"));
            foreach (Transform child in t.children.ToList()) Print(writer, child, depth + 1);
        }

        // ---- registry ----

        internal static void Register(GameObject go) { objects.Add(go); }

        /// <summary>Live objects (not destroyed, not templates), active or not, in creation order.</summary>
        internal static IEnumerable<GameObject> LiveObjects()
        {
            return objects.Where(g => g.IsLive).ToList();
        }

        // ---- callbacks ----

        /// <summary>Finds the method as the engine does: by name, private or inherited, the most derived first.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            methods[(type, name)] = found;
            return found;
        }

        /// <summary>Calls the method of that name if the target has one (the argument only if it takes one);
        /// an exception is logged and swallowed as the engine does. Returns the method's result.</summary>
        internal static object Call(object target, string name, object argument)
        {
            MethodInfo method = FindMethod(target.GetType(), name);
            if (method == null) return null;
            try
            {
                object[] args = method.GetParameters().Length == 0 ? null : new[] { argument };
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        static bool Runs(Component c)
        {
            return !c.destroyed && (!(c is Behaviour b) || b.enabledFlag) && c.owner.activeInHierarchy;
        }

        /// <summary>Components of active live objects, as they stand when the phase begins.</summary>
        static List<Component> ActiveComponents()
        {
            var list = new List<Component>();
            foreach (GameObject go in objects.ToList())
                if (go.activeInHierarchy) list.AddRange(go.components);
            return list;
        }

        static void CallAll(string name)
        {
            foreach (Component c in ActiveComponents())
                if (c is MonoBehaviour && c.started && Runs(c)) Call(c, name, null);
        }

        static void RunStarts()
        {
            foreach (Component c in ActiveComponents())
                if (!c.started && c.awoken && Runs(c))
                {
                    c.started = true;
                    if (c is MonoBehaviour mb && Call(c, "Start", null) is IEnumerator routine) StartCoroutine(mb, routine, null);
                }
        }

        /// <summary>Awake (once) then OnEnable for each component of an object that became active.</summary>
        static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
            {
                if (!go.activeInHierarchy) return;
                if (c.destroyed) continue;
                if (!c.awoken)
                {
                    c.awoken = true;
                    if (c is MonoBehaviour) Call(c, "Awake", null);
                }
                if (c is Behaviour b && b.enabledFlag && !c.enableNotified && go.activeInHierarchy)
                {
                    c.enableNotified = true;
                    if (c is MonoBehaviour) Call(c, "OnEnable", null);
                }
            }
        }

        static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
                if (c.enableNotified)
                {
                    c.enableNotified = false;
                    if (c is MonoBehaviour) Call(c, "OnDisable", null);
                    // An animator starts again from its default states when its object is active again.
                    if (c is Animator animator) animator.Restart();
                }
            routines.RemoveAll(r => r.owner.owner == go && Stop(r));
        }

        internal static void ComponentAdded(Component c)
        {
            if (c.owner.activeInHierarchy) Activate(c.owner);
        }

        /// <summary>After SetActive or SetParent: runs Awake/OnEnable or OnDisable down the subtree that changed.</summary>
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool isActive = go.activeInHierarchy;
            if (wasActive == isActive) return;
            foreach (GameObject node in go.Tree(true).ToList())
            {
                bool chain = true;
                for (Transform t = node.transform; t != go.transform; t = t.parent)
                    chain &= t.gameObject.activeSelfFlag;
                if (!chain) continue;
                if (isActive) Activate(node);
                else Deactivate(node);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.owner.activeInHierarchy || !b.awoken) return;
            if (b.enabledFlag && !b.enableNotified)
            {
                b.enableNotified = true;
                if (b is MonoBehaviour) Call(b, "OnEnable", null);
            }
            else if (!b.enabledFlag && b.enableNotified)
            {
                b.enableNotified = false;
                if (b is MonoBehaviour) Call(b, "OnDisable", null);
            }
        }

        /// <summary>Makes every component of a finished clone tree run its Awake/OnEnable if active.</summary>
        internal static void Activated(GameObject root)
        {
            foreach (GameObject node in root.Tree(false).ToList()) Activate(node);
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            destroys.Add((target, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                bool wasLive = go.IsLive;
                List<GameObject> nodes = go.Tree(true).ToList();
                foreach (GameObject node in nodes) Deactivate(node);
                if (wasLive)
                    foreach (GameObject node in nodes)
                        foreach (Component c in node.components.ToList())
                            if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy", null);
                foreach (GameObject node in nodes)
                {
                    node.destroyed = true;
                    foreach (Component c in node.components) Forget(c);
                }
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                objects.RemoveAll(g => g.destroyed);
            }
            else if (target is Component c)
            {
                // Destroying a Transform is silently ignored here. Unity refuses it with a logged
                // error.
                if (c is Transform) return;
                if (c.enableNotified)
                {
                    c.enableNotified = false;
                    if (c is MonoBehaviour) Call(c, "OnDisable", null);
                }
                if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy", null);
                c.owner.components.Remove(c);
                Forget(c);
            }
            else
            {
                if (target is ScriptableObject) Call(target, "OnDestroy", null);
                target.destroyed = true;
            }
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            routines.RemoveAll(r => r.owner == c && Stop(r));
            invokes.RemoveAll(i => i.target == c);
        }

        // ---- scenes ----

        internal static void RequestLoad(string name, LoadSceneMode mode) { pendingLoad = (name, mode); }

        static void LoadPendingScene()
        {
            var (name, mode) = pendingLoad.Value;
            pendingLoad = null;
            if (!scenes.TryGetValue(name, out Action setup))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded: no setup is registered under that name.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject root in LiveObjects().Where(g => g.transform.parent == null && !g.keptOnLoad))
                    DestroyNow(root);
                invokes.RemoveAll(i => i.target.destroyed);
            }
            Scene scene = SceneManager.Opened(name, mode);
            Time.levelLoadTime = Time.time;
            try
            {
                setup();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            SceneManager.RaiseLoaded(scene, mode);
        }

        // ---- invokes ----

        sealed class PendingInvoke
        {
            public MonoBehaviour target;
            public string method;
            public float due;
            public float repeat;
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            invokes.Add(new PendingInvoke { target = target, method = method, due = Time.time + delay, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            invokes.RemoveAll(i => i.target == target && (method == null || i.method == method));
        }

        static void RunInvokes()
        {
            foreach (PendingInvoke i in invokes.Where(i => i.due <= Time.time).ToList())
            {
                if (!invokes.Contains(i)) continue;
                if (i.repeat > 0f) i.due += i.repeat;
                else invokes.Remove(i);
                if (!i.target.destroyed) Call(i.target, i.method, null);
            }
        }

        // ---- coroutines ----

        enum Wait { Frame, Seconds, EndOfFrame, Coroutine }

        sealed class Routine
        {
            public MonoBehaviour owner;
            public string methodName;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public readonly Coroutine handle = new Coroutine();
            public Wait wait;
            public float until;
            public int frame;
            public Coroutine awaited;
            public bool stopped;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var r = new Routine { owner = owner, methodName = methodName };
            r.stack.Push(routine);
            routines.Add(r);
            Advance(r);
            return r.handle;
        }

        static bool Stop(Routine r)
        {
            r.stopped = true;
            r.handle.finished = true;
            return true;
        }

        internal static void StopCoroutine(MonoBehaviour owner, string methodName)
        {
            routines.RemoveAll(r => r.owner == owner && r.methodName == methodName && Stop(r));
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            routines.RemoveAll(r => r.owner == owner && Stop(r));
        }

        /// <summary>Resumes the routines whose wait is over at this point of the frame.</summary>
        static void ResumeRoutines(Wait phase)
        {
            foreach (Routine r in routines.ToList())
            {
                if (r.stopped) continue;
                if (!r.owner.owner.activeInHierarchy)
                {
                    routines.Remove(r);
                    Stop(r);
                    continue;
                }
                bool ready;
                switch (r.wait)
                {
                    case Wait.Frame: ready = phase == Wait.Frame && Time.frameCount > r.frame; break;
                    case Wait.Seconds: ready = phase == Wait.Frame && Time.frameCount > r.frame && Time.time >= r.until; break;
                    // The waiting routine is only checked at the per-frame point, after the
                    // awaited one is seen finished, so it can resume a frame later than in Unity.
                    // Unity continues it as soon as the awaited coroutine ends.
                    case Wait.Coroutine: ready = phase == Wait.Frame && r.awaited.finished; break;
                    default: ready = r.wait == phase; break;
                }
                if (ready) Advance(r);
            }
        }

        /// <summary>Runs the routine to its next wait; nested enumerators run inside it.</summary>
        static void Advance(Routine r)
        {
            while (!r.stopped)
            {
                IEnumerator top = r.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(r);
                    routines.Remove(r);
                    return;
                }
                if (r.stopped) return;
                if (!moved)
                {
                    r.stack.Pop();
                    if (r.stack.Count == 0)
                    {
                        Stop(r);
                        routines.Remove(r);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                r.frame = Time.frameCount;
                switch (current)
                {
                    case IEnumerator nested:
                        r.stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        r.wait = Wait.Seconds;
                        r.until = Time.time + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        r.wait = Wait.EndOfFrame;
                        return;
                    case Coroutine c:
                        r.wait = Wait.Coroutine;
                        r.awaited = c;
                        return;
                    default:
                        // Any other yielded value waits a single frame here. Unity makes
                        // WaitForFixedUpdate wait for the next physics step and an AsyncOperation
                        // wait until it completes.
                        r.wait = Wait.Frame;
                        return;
                }
            }
        }
    }
}
