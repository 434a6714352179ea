// Stand-in for Unity's player loop, Time, Input, Screen and Debug (not Unity's code): written from NorsaVel's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Simulates Unity's frame loop only when Step or Run is called. Each Step advances Time and
    /// starts new behaviours. It then sends FixedUpdate and Update, resumes coroutines, sends
    /// LateUpdate and OnGUI, runs end-of-frame coroutines, and performs due delayed destroys.
    /// FixedUpdate runs once per Step whatever fixedDeltaTime is, unlike Unity, which runs it zero
    /// or more times a frame by fixed timestep.
    /// </summary>
    public static class EngineLoop
    {
        public static List<GuiRecord> GuiRecords = new List<GuiRecord>();
        internal static bool buildingAsset, inGui;
        static bool eofPhase;
        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            var mbs = Behaviours();
            foreach (var mb in mbs)
                if (!mb.started && Runs(mb))
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                }
            foreach (string msg in new[] { "FixedUpdate", "Update" })
                foreach (var mb in mbs) if (mb.started && Runs(mb)) Send(mb, msg);
            RunRoutines(false);
            foreach (var mb in mbs) if (mb.started && Runs(mb)) Send(mb, "LateUpdate");
            var gui = new List<GuiRecord>();
            GuiRecords = gui;
            inGui = true;
            // OnGUI runs once per Step, whereas Unity calls it several times a frame, once per GUI
            // event such as Layout and Repaint.
            try { foreach (var mb in mbs) if (mb.started && Runs(mb)) { GUI.color = Color.white; Send(mb, "OnGUI"); } }
            finally { inGui = false; }
            eofPhase = true;
            try { RunRoutines(true); } finally { eofPhase = false; }
            foreach (var p in pending.ToArray())
                if (p.at <= Time.time) { pending.Remove(p); DestroyNow(p.obj); }
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int n = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < n; i++) Step(deltaTime);
        }

        // keepDontDestroyOnLoad: as a scene load, only the scene's objects go; DontDestroyOnLoad ones and their coroutines stay.
        public static void ResetWorld(bool keepDontDestroyOnLoad = false)
        {
            foreach (var g in all.Where(g => !g.isAsset && g.transform.parent is null && !(keepDontDestroyOnLoad && g.dontDestroyOnLoad)).ToArray()) DestroyNow(g);
            if (!keepDontDestroyOnLoad) routines.Clear();
            pending.Clear();
            GuiRecords = new List<GuiRecord>();
            Time.Reset();
            Input.Reset();
            RenderTexture.active = null;
            AudioListener.pause = false;
            GUI.color = Color.white;
            AI.NavMesh.ClearAreas();
        }

        public static GameObject CreatePrefab(string name)
        {
            buildingAsset = true;
            try { return new GameObject(name); } finally { buildingAsset = false; }
        }

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.isActiveAndEnabled;

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var g in all.ToArray())
                if (!g.isAsset && !g.destroyed && g.activeInHierarchy)
                    foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        internal static void Register(GameObject g) => all.Add(g);

        internal static IEnumerable<T> Find<T>(bool includeInactive, bool includeDontSave = true) where T : Object
        {
            foreach (var g in all.ToArray())
            {
                if (g.isAsset || g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (!includeDontSave && Hidden(g)) continue;
                if (g is T tg) yield return tg;
                foreach (var c in g.components.ToArray()) if (c is T t && !c.destroyed && (includeDontSave || !Hidden(c))) yield return t;
            }
        }
        static bool Hidden(Object o) => (o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;

        internal static void SetAsset(GameObject g, bool asset)
        {
            g.isAsset = asset;
            foreach (Transform c in g.transform.children) SetAsset(c.gameObject, asset);
        }

        internal static object Send(Object target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy && !mb.onEnabled) { mb.onEnabled = true; Send(mb, "OnEnable"); }
        }

        internal static void Activate(GameObject g)
        {
            if (g.isAsset || !g.activeInHierarchy) return;
            foreach (var c in g.components.ToArray())
            {
                if (c is not MonoBehaviour mb || c.destroyed) continue;
                if (!mb.awoken) Wake(mb);
                else if (mb.enabled && !mb.onEnabled) { mb.onEnabled = true; Send(mb, "OnEnable"); }
            }
            foreach (Transform t in g.transform.children.ToArray()) Activate(t.gameObject);
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    StopRoutines(mb);
                    if (mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
                }
            foreach (Transform t in g.transform.children.ToArray()) Deactivate(t.gameObject);
        }

        internal static void QueueDestroy(Object o, float t)
        {
            if (o is GameObject g && g.isAsset) return;
            pending.Add((o, Time.time + t));
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform t in g.transform.children.ToArray()) DestroyNow(t.gameObject);
                foreach (var c in g.components.ToArray()) Gone(c);
                g.transform._parent?.children.Remove(g.transform);
                g.transform._parent = null;
                g.destroyed = true;
                all.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Transform) { Debug.LogError("Can't destroy Transform component."); return; }
                Gone(c);
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Gone(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopRoutines(mb);
                if (mb.onEnabled) { mb.onEnabled = false; Send(mb, "OnDisable"); }
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator e)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(e);
            Advance(co);
            if (!co.done) routines.Add(co);
            return co;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var co in routines) if (co.owner == (object)owner) co.stopped = true;
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var co in routines.ToArray())
            {
                if (co.stopped || co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) co.stopped = true;
                else if ((co.wait is WaitForEndOfFrame) == endOfFrame && (co.lastFrame != Time.frameCount || (endOfFrame && !co.lastEof)) && Ready(co)) Advance(co);
                if (co.stopped || co.done) routines.Remove(co);
            }
        }

        static bool Ready(Coroutine co) => co.wait switch
        {
            null => true,
            WaitForSeconds _ => Time.time >= co.resumeAt,
            Coroutine c => c.done || c.stopped,
            _ => true,
        };

        static void Advance(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            co.lastEof = eofPhase;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.done = true; return; }
                if (co.stopped) return;
                if (!moved) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator ie) { co.stack.Push(ie); continue; }
                co.wait = y;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
            co.done = true;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Follows simulated frames only, not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }
        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
            timeScale = 1f; fixedDeltaTime = 0.02f; frameCount = 0;
        }
    }

    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static void SetAxis(string axis, float value) => axes[axis] = value;
        /// <summary>
        /// An axis never set returns 0 here, where Unity throws an ArgumentException for an axis
        /// that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        /// <summary>
        /// GetAxis returns the stored value with no smoothing, so it equals GetAxisRaw; in Unity,
        /// GetAxis eases toward the input by the axis' sensitivity and gravity.
        /// </summary>
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        internal static void Reset() { axes.Clear(); }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920, unlike Unity, where it is the current screen or window width.
        /// </summary>
        public static int width => 1920;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Unity Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity Exception] " + exception);
    }
}
