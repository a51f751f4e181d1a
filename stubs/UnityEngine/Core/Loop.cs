// Stand-in for the engine's player loop: frames with Start, Update, LateUpdate, coroutines and
// destruction at the frame's end, a fixed time step, Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float waitUntil;
        internal Coroutine waitFor;
        internal int frame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs the routine up to its next yield; returns false once it has finished.
        internal bool Step()
        {
            while (!done)
            {
                if (waitFor != null && !waitFor.done) return true;
                waitFor = null;
                if (Time.time < waitUntil) return true;
                if (stack.Count == 0) { done = true; break; }
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: waitUntil = Time.time + w.seconds; return true;
                    case Coroutine c: waitFor = c; continue;
                    case IEnumerator e: stack.Push(e); continue;
                    default: return true; // null, WaitForEndOfFrame and the rest: the next frame
                }
            }
            return false;
        }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Debug] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Debug warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Debug error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Debug exception] " + e);
    }


    /// <summary>
    /// The frame loop that the host drives: each Frame advances time by one fixed step and runs
    /// Start, Update, the coroutines and LateUpdate on the live behaviours, then destroys what was
    /// destroyed during the frame.
    /// </summary>
    public static class EngineLoop
    {
        public const float Step = 1f / 50f;
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Forgets the whole world, as a fresh start of the game does.</summary>
        public static void Reset()
        {
            foreach (var o in Object.live.ToList()) o.destroyed = true;
            Object.live.Clear();
            behaviours.Clear();
            coroutines.Clear();
            doomed.Clear();
            Time.time = Time.realtimeSinceStartup = Time.deltaTime = 0f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            EngineState.Reset();
        }

        public static void Frame()
        {
            Time.deltaTime = Step * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += Step;
            Time.frameCount++;
            foreach (var b in Active()) if (!b.started) { b.started = true; Invoke(b, "Start"); }
            foreach (var b in Active()) if (b.started) Invoke(b, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (c.done || !c.owner.isActiveAndEnabled) { c.done = true; continue; }
                if (c.frame != Time.frameCount) Run(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Active()) if (b.started) Invoke(b, "LateUpdate");
            foreach (var d in doomed.Where(d => d.at <= Time.time).ToList())
            {
                doomed.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
            behaviours.RemoveAll(b => b.destroyed);
            InputState.NextFrame();
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void RunSeconds(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Frame();
        }

        static IEnumerable<Behaviour> Active() => behaviours.Where(b => b.isActiveAndEnabled).ToList();

        internal static void Register(Behaviour b) => behaviours.Add(b);
        internal static void ScheduleDestroy(Object o, float t) => doomed.Add((o, Time.time + t));

        internal static void StartCoroutine(Coroutine c)
        {
            coroutines.Add(c);
            Run(c);
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines) if (c.owner == (object)owner) c.done = true;
        }

        static void Run(Coroutine c)
        {
            c.frame = Time.frameCount;
            try { if (!c.Step()) c.done = true; }
            catch (Exception e) { c.done = true; Debug.LogException(e); }
        }

        // The engine calls these by name whatever their access; an exception is logged and the
        // frame goes on.
        internal static void Invoke(object target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            // A Start that returns IEnumerator runs as a coroutine.
            try { if (m.Invoke(target, null) is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
