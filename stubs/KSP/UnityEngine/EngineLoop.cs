// Stand-in for the Unity player loop, Time, Debug and Application, written from what the
// plug-in calls. EngineLoop is the stand-in's own door for the host: it runs frames (Start,
// FixedUpdate, Update, coroutines, LateUpdate, camera events, OnGUI, end-of-frame destruction).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Time {
        public static float deltaTime = 1f / 60f, fixedDeltaTime = 0.02f, time, realtimeSinceStartup, unscaledTime, unscaledDeltaTime = 1f / 60f;
        public static int frameCount;
    }

    public static class Debug {
        public static void Log(object message) { Application.Emit(message, LogType.Log); }
        public static void LogWarning(object message) { Application.Emit(message, LogType.Warning); }
        public static void LogError(object message) { Application.Emit(message, LogType.Error); }
        public static void LogException(Exception e) { Application.Emit(e, LogType.Exception); }
    }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Emit(object message, LogType type) {
            var e = message as Exception;
            logMessageReceived?.Invoke(e != null ? e.GetType().Name + ": " + e.Message : message?.ToString() ?? "Null", e?.StackTrace ?? "", type);
        }
    }

    public static class Screen {
        public static int width = 1920, height = 1080;
    }

    public static class EngineLoop {
        /// <summary>The live behaviours in execution order: by DefaultExecutionOrder, then by creation.</summary>
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour target, string method, float at)> invokes = new List<(MonoBehaviour, string, float)>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Called after LateUpdate and before the cameras; the host hooks its own per-frame work here.</summary>
        public static event Action BeforeRender;

        /// <summary>Runs one frame of the given length.</summary>
        public static void Frame(float deltaTime = 1f / 60f) {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.realtimeSinceStartup += deltaTime;
            foreach (var b in Ordered()) if (b.Live && !b.started) { b.started = true; Start(b); }
            // FixedUpdate runs exactly once per frame whatever deltaTime is, whereas Unity runs it
            // zero or more times per frame to keep pace with fixedDeltaTime; Time.deltaTime is
            // also not switched to fixedDeltaTime while it runs, as Unity does.
            foreach (var b in Ordered()) if (b.Live) Call(b, "FixedUpdate");
            foreach (var b in Ordered()) if (b.Live) Call(b, "Update");
            foreach (var due in invokes.Where(i => i.at <= Time.time).ToList()) {
                invokes.Remove(due);
                if (due.target) Call(due.target, due.method);
            }
            foreach (var c in coroutines.ToArray()) if (!c.done && c.owner.Live) Step(c);
            coroutines.RemoveAll(c => c.done || !c.owner);
            foreach (var b in Ordered()) if (b.Live) Call(b, "LateUpdate");
            BeforeRender?.Invoke();
            Camera.RenderAll();
            GUIHost.NewFrame();
            foreach (var b in Ordered()) if (b.Live) Call(b, "OnGUI");
            // Objects passed to Destroy during the frame remain until here, after the cameras and
            // OnGUI, whereas Unity removes them after the update loop and before rendering.
            EndOfFrame();
            Time.frameCount++;
        }
        /// <summary>Runs frames until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f) { for (float t = 0; t < seconds; t += deltaTime) Frame(deltaTime); }
        /// <summary>Destroys what Destroy was asked to destroy during the frame.</summary>
        public static void EndOfFrame() {
            while (pendingDestroy.Count > 0) {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in batch) if (!o.destroyed) o.DestroyNow();
            }
        }
        /// <summary>Unloads the scene: destroys every root object that DontDestroyOnLoad does not keep.</summary>
        public static void UnloadScene() {
            foreach (var go in GameObject.all.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keep) go.DestroyNow();
            EndOfFrame();
        }
        /// <summary>Destroys everything, kept objects included, for a fresh start.</summary>
        public static void Reset() {
            foreach (var go in GameObject.all.ToArray()) if (!go.destroyed && go.transform.parent == null) go.DestroyNow();
            EndOfFrame();
            GameObject.all.Clear(); behaviours.Clear(); coroutines.Clear(); invokes.Clear();
            Camera.onPreCull = Camera.onPreRender = Camera.onPostRender = null;
            BeforeRender = null;
        }

        /// <summary>Adds a new behaviour after every behaviour that runs no later than it.</summary>
        internal static void Add(Behaviour b) {
            int order = Order(b.GetType()), index = behaviours.Count;
            while (index > 0 && Order(behaviours[index - 1].GetType()) > order) index--;
            behaviours.Insert(index, b);
        }
        private static Behaviour[] Ordered() { return behaviours.ToArray(); }
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        private static int Order(Type type) {
            if (!orders.TryGetValue(type, out var order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }
        private static void Start(Behaviour b) {
            var method = Find(b.GetType(), "Start");
            if (method == null) return;
            try {
                if (method.Invoke(b, null) is IEnumerator routine && b is MonoBehaviour m) m.StartCoroutine(routine);
            } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static void Call(object target, string name) {
            var method = Find(target.GetType(), name);
            if (method == null) return;
            try { method.Invoke(target, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        private static MethodInfo Find(Type type, string name) {
            if (!messages.TryGetValue((type, name), out var method)) {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, name)] = method;
            }
            return method;
        }
        /// <summary>Runs a coroutine to its next yield; what it waits for decides when it resumes.</summary>
        internal static void Step(Coroutine c) {
            if (c.waitingFor != null && !c.waitingFor.done) return;
            if (c.resumeAt > Time.time) return;
            try {
                if (!c.routine.MoveNext()) { c.done = true; return; }
            } catch (Exception e) { c.done = true; Debug.LogException(e); return; }
            c.waitingFor = null;
            switch (c.routine.Current) {
                case Coroutine inner: c.waitingFor = inner; break;
                case WaitForSeconds wait: c.resumeAt = Time.time + wait.seconds; break;
                case IEnumerator nested: c.waitingFor = c.owner.StartCoroutine(nested); break;
            }
        }
    }
}
