// Stand-in for the Unity engine (UnityEngine): the player loop (stand-in-only Engine), Time, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: the host drives frames through this.
    public static class Engine
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // One frame: fixed steps as due (each followed by Physics.Simulate), Start, Update, coroutines, LateUpdate, destroys.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time._deltaTime = deltaTime;
            Time._time += deltaTime;
            Time._unscaledTime += deltaTime;
            StartPass();
            // A long deltaTime runs every fixed step that fits, e.g. 1 s at the 0.02 s default
            // gives 50 FixedUpdate passes, whereas Unity caps this catch-up through
            // Time.maximumDeltaTime, which this stub lacks.
            while (Time._fixedTime + Time.fixedDeltaTime <= Time._time + 1e-5f)
            {
                Time._fixedTime += Time.fixedDeltaTime;
                Time._inFixed = true;
                try
                {
                    Pass("FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                finally { Time._inFixed = false; }
            }
            StartPass();
            Pass("Update");
            RunCoroutines();
            Pass("LateUpdate");
            var due = Doomed.Where(d => d.at <= Time._time).ToList();
            Doomed.RemoveAll(d => d.at <= Time._time);
            foreach (var d in due) Object.DestroyImmediate(d.obj);
            Behaviours.RemoveAll(b => b._destroyed);
            Coroutines.RemoveAll(c => c.done);
        }

        // Runs frames until `seconds` of game time have passed.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int n = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
            for (int i = 0; i < n; i++) Frame(deltaTime);
        }

        // Destroys every live object and resets time to zero (for tests).
        public static void Reset()
        {
            foreach (GameObject g in Object.LiveOf(typeof(GameObject))) if (g.transform.parent == null) Object.DestroyImmediate(g);
            foreach (var o in Object.LiveOf(typeof(Object))) Object.DestroyImmediate(o);
            Behaviours.Clear(); Coroutines.Clear(); Doomed.Clear();
            Time.frameCount = 0;
            Time._time = Time._fixedTime = Time._unscaledTime = Time._deltaTime = 0f;
            Time.fixedDeltaTime = 0.02f;
        }

        static void StartPass()
        {
            foreach (var b in Behaviours.ToArray())
                if (!b._started && b._onEnabled && !b._destroyed)
                {
                    b._started = true;
                    if (Message(b, "Start") is IEnumerator e && b._go.activeInHierarchy) b.StartCoroutine(e);
                }
        }

        static void Pass(string message)
        {
            foreach (var b in Behaviours.ToArray()) if (b._started && b._onEnabled && !b._destroyed) Message(b, message);
        }

        internal static void Track(MonoBehaviour b) => Behaviours.Add(b);
        internal static void ScheduleDestroy(Object obj, float t) => Doomed.Add((obj, Time._time + t));
        internal static void StopCoroutines(MonoBehaviour b) { foreach (var c in Coroutines) if (c.owner == (object)b) c.done = true; }

        // Calls a life-cycle message (any access level, inherited) by name; exceptions are logged as the engine does.
        internal static object Message(object target, string name)
        {
            var type = target.GetType();
            if (!Methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, name)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        static void RunCoroutines()
        {
            foreach (var c in Coroutines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner._go.activeInHierarchy) { c.done = true; continue; }
                bool ready = c.wait is WaitForSeconds ? Time.time >= c.until : c.wait is Coroutine inner ? inner.done
                    : c.wait is AsyncOperation op ? op.isDone : Time.frameCount > c.frame;
                if (ready) c.Step();
            }
        }
    }

    public static class Time
    {
        internal static float _time, _fixedTime, _unscaledTime, _deltaTime;
        internal static bool _inFixed;
        public static float time => _inFixed ? _fixedTime : _time;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This stub has no Time.timeScale, so unscaledTime grows by exactly the same deltaTime as
        /// time, whereas in Unity it ignores the time scale.
        /// </summary>
        public static float unscaledTime => _unscaledTime;
        /// <summary>
        /// Here this is the frame time fed to Engine.Frame, not wall-clock time as in Unity, so it
        /// stands still between frames and always equals unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup => _unscaledTime;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator Root;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; _stack.Push(routine); }

        // Runs the routine (and nested routines) to its next yield.
        internal void Step()
        {
            while (!done)
            {
                if (_stack.Count == 0) { done = true; return; }
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (done) return;
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                wait = y;
                frame = Time.frameCount;
                if (y is WaitForSeconds s) until = Time.time + s.m_Seconds;
                return;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public class AsyncOperation : YieldInstruction
    {
        internal bool _done;
        public virtual bool isDone => _done;
    }
}
