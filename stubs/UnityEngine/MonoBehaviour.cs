// Stand-in for Unity's MonoBehaviour lifecycle, coroutines and frame loop; Frames.Run is stand-in only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntilTime;
        internal bool Done;

        /// <summary>Runs until the next yield that waits; false when the coroutine is done.</summary>
        internal void Step()
        {
            while (!Done)
            {
                if (Waiting is WaitForSeconds w) { if (Time.time < WaitUntilTime) return; }
                else if (Waiting is Coroutine c) { if (!c.Done) return; }
                Waiting = null;
                IEnumerator top = Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return; }
                if (!more)
                {
                    Stack.Pop();
                    if (Stack.Count == 0) Done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { Stack.Push(nested); continue; }
                Waiting = y;
                if (y is WaitForSeconds ws) WaitUntilTime = Time.time + ws.Seconds;
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal void ResetLifecycle()
        {
            awoken = false; started = false;
            typeof(MonoBehaviour).GetField(nameof(Coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Coroutine>());
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.Stack.Push(routine);
            Coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in Coroutines.ToList()) c.Done = true; Coroutines.Clear(); }

        internal override void DestroyComponent()
        {
            if (destroyed) return;
            if (awoken)
            {
                if (enabled && gameObject.activeInHierarchy) Lifecycle.Call(this, "OnDisable");
                Lifecycle.Call(this, "OnDestroy");
            }
            StopAllCoroutines();
            base.DestroyComponent();
        }
    }

    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return Methods[(type, name)] = m;
        }

        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new object[] { null });
                if (r is IEnumerator e && name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }
    }

    /// <summary>Stand-in only: the one frame loop that tests, the example and hand runs drive the game through.</summary>
    public static class Frames
    {
        public static void Run(int frames = 1, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.deltaTime = deltaTime;
                Time.unscaledDeltaTime = deltaTime;
                Time.time += deltaTime;
                Time.frameCount++;
                var live = Live();
                foreach (var mb in live) if (!mb.started && Alive(mb)) { mb.started = true; Lifecycle.Call(mb, "Start"); }
                // FixedUpdate runs exactly once per frame here, whatever deltaTime is. Unity runs
                // it zero or more times per frame on its own fixed timestep.
                foreach (var mb in live) if (mb.started && Alive(mb)) Lifecycle.Call(mb, "FixedUpdate");
                foreach (var mb in live) if (mb.started && Alive(mb)) Lifecycle.Call(mb, "Update");
                foreach (var mb in live)
                {
                    if (!Alive(mb)) continue;
                    foreach (var c in mb.Coroutines.ToList()) { c.Step(); if (c.Done) mb.Coroutines.Remove(c); }
                }
                foreach (var mb in live) if (mb.started && Alive(mb)) Lifecycle.Call(mb, "LateUpdate");
            }
        }

        static bool Alive(MonoBehaviour mb) => mb && mb.enabled && mb.gameObject && mb.gameObject.activeInHierarchy;

        static List<MonoBehaviour> Live() =>
            GameObject.All.ToList().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<MonoBehaviour>()).Where(m => m.awoken && m.enabled).ToList();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Settable here: a test or the example chooses a batch run.</summary>
        public static bool isBatchMode { get; set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Both log calls only write a tagged line to the console, and LogException prints the
        /// exception's full text. Unity sends them to its own log and console.
        /// </summary>
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning:   Unity Log] " + message);
        public static void LogException(Exception e) => System.Console.WriteLine("[Error  :   Unity Log] " + e);
    }
}
