// Stand-in for Unity's player loop (messages, coroutines, Invoke, delayed Destroy) plus Time, Application, Debug and LogType; EngineLoop itself is driven by the start program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private const BindingFlags InstanceAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<Component> _components = new List<Component>();
        private static readonly Dictionary<Component, int> _order = new Dictionary<Component, int>(ReferenceEqualityComparer.Instance);
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, double at)> _pendingDestroys = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> _methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Dictionary<Type, int> _executionOrder = new Dictionary<Type, int>();
        private static bool _sweepNeeded;
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> _posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        // Set by Application.Quit(); the start reads it to end its loop.
        public static bool QuitRequested { get; internal set; }

        // Whether Debug output is also written to the console (the start may turn it off and read logMessageReceived instead).
        public static bool LogToConsole { get; set; } = true;

        // Marks a GameObject as a prefab template: it and its children get no messages and are not found by Find*.
        // Call it right after creating the object, before adding components, so no Awake runs on the template.
        public static GameObject MakeTemplate(GameObject go)
        {
            go._isTemplate = true;
            Reconcile(go);
            return go;
        }

        public static bool IsTemplate(GameObject go) => !IsLive(go);

        // Empties the world (objects destroyed with their OnDisable/OnDestroy, coroutines, invokes) and restarts time, e.g. between tests.
        public static void Reset()
        {
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (!go._destroyed && go._transform._parent is null)
                {
                    DestroyNow(go);
                }
            }
            _gameObjects.Clear();
            _components.Clear();
            _order.Clear();
            _coroutines.Clear();
            _invokes.Clear();
            _pendingDestroys.Clear();
            while (_posted.TryDequeue(out _))
            {
            }
            Time._time = 0;
            Time._unscaledTime = 0;
            Time.deltaTime = 0f;
            Time.unscaledDeltaTime = 0f;
            // Time.frameCount runs on, as in Unity across scene loads: key presses and GUI labels stamped with a frame stay in the past.
            InputSystem.Keyboard.current.Clear();
            InputSystem.Mouse.current.Clear();
            QuitRequested = false;
        }

        // Runs the static [RuntimeInitializeOnLoadMethod] methods of one phase found in the given assemblies.
        public static void RunInitializers(RuntimeInitializeLoadType phase, params Assembly[] assemblies)
        {
            // Unity runs each load phase on its own; here a phase runs only when this is called
            // for it.
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t is not null).ToArray();
                }
                foreach (Type t in types)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr is null || attr.loadType != phase || m.GetParameters().Length != 0 || m.ContainsGenericParameters)
                        {
                            continue;
                        }
                        try
                        {
                            m.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        // One frame: time advances, then Start, Update, coroutines and Invokes, LateUpdate, OnGUI, end-of-frame coroutines, destroys.
        public static void Frame(float deltaTime)
        {
            // There is no fixed-timestep pass, so FixedUpdate and physics, which Unity's player
            // loop runs before Update, are never called.
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            // The delta is used as given, with no cap; Unity clamps Time.deltaTime to
            // Time.maximumDeltaTime, a third of a second by default.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time._unscaledTime += deltaTime;
            Time._time += deltaTime * Time.timeScale;

            RunPosted();
            RunStarts();
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(false);
            Broadcast("LateUpdate");
            // OnGUI gets one call per frame here, while Unity calls it once per GUI event, so at
            // least a layout call and a repaint call each frame.
            Broadcast("OnGUI");
            RunCoroutines(true);
            RunDestroys();
            Sweep();
        }

        // Work handed over from other threads (e.g. a finished web request), run at the start of the next frame.
        internal static void Post(Action action)
        {
            _posted.Enqueue(action);
        }

        private static void RunPosted()
        {
            while (_posted.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Register(GameObject go)
        {
            _gameObjects.Add(go);
        }

        internal static void RegisterComponent(Component c)
        {
            // Keep the list sorted by [DefaultExecutionOrder], creation order within one order value.
            int order = ExecutionOrderOf(c.GetType());
            _order[c] = order;
            int i = _components.Count;
            while (i > 0 && _order.TryGetValue(_components[i - 1], out int o) && o > order)
            {
                i--;
            }
            _components.Insert(i, c);
        }

        private static int ExecutionOrderOf(Type t)
        {
            if (!_executionOrder.TryGetValue(t, out int order))
            {
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                _executionOrder[t] = order;
            }
            return order;
        }

        internal static bool IsLive(GameObject go)
        {
            if (go is null || go._destroyed)
            {
                return false;
            }
            for (Transform t = go._transform; t is not null; t = t._parent)
            {
                if (t._gameObject._isTemplate)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Effective(GameObject go) => IsLive(go) && go.activeInHierarchy;

        // Brings the lifecycle of a subtree (or of one component) in line with its active/enabled/live state:
        // Awake on first activation, OnEnable/OnDisable on changes, coroutines stopped on deactivation.
        internal static void Reconcile(GameObject go, Component only = null)
        {
            ReconcileNode(go, Effective(go), only);
        }

        private static void ReconcileNode(GameObject go, bool effective, Component only)
        {
            if (go._destroyed)
            {
                return;
            }
            foreach (Component c in only is null ? go._components.ToArray() : new[] { only })
            {
                if (c._destroyed || c is Transform)
                {
                    continue;
                }
                bool live = effective && !go._destroyed && go.activeInHierarchy && IsLive(go);
                if (live && !c._awoken)
                {
                    c._awoken = true;
                    CallMessage(c, "Awake");
                }
                bool shouldEnable = live && !c._destroyed && c.IsEnabledFlag;
                if (shouldEnable && !c._enableFired)
                {
                    c._enableFired = true;
                    CallMessage(c, "OnEnable");
                }
                else if (!shouldEnable && c._enableFired)
                {
                    c._enableFired = false;
                    CallMessage(c, "OnDisable");
                }
                if (!live && c is MonoBehaviour mb)
                {
                    StopAllCoroutines(mb);
                }
            }
            if (only is not null)
            {
                return;
            }
            foreach (Transform child in go._transform._children.ToArray())
            {
                GameObject cg = child._gameObject;
                ReconcileNode(cg, effective && cg._activeSelf && !cg._isTemplate, null);
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (_methodCache.TryGetValue(key, out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t is not null && t != typeof(object) && found is null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(InstanceAll))
                {
                    if (m.Name == name && m.GetParameters().Length == paramCount && !m.ContainsGenericParameters)
                    {
                        found = m;
                        break;
                    }
                }
            }
            _methodCache[key] = found;
            return found;
        }

        // Calls a parameterless message by name; exceptions are logged, not thrown, so one faulty script doesn't stop the loop.
        internal static object CallMessage(object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            if (m is null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
                return null;
            }
        }

        private static void RunStarts()
        {
            // New components created by a Start get their own Start in this same pass.
            bool any = true;
            while (any)
            {
                any = false;
                foreach (Component c in _components.ToArray())
                {
                    if (c._started || c._destroyed || !c._enableFired)
                    {
                        continue;
                    }
                    c._started = true;
                    any = true;
                    object result = CallMessage(c, "Start");
                    if (result is IEnumerator routine && c is MonoBehaviour mb)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
        }

        private static void Broadcast(string message)
        {
            foreach (Component c in _components.ToArray())
            {
                if (!c._started || c._destroyed || !c._enableFired)
                {
                    continue;
                }
                if (FindMethod(c.GetType(), message, 0) is not null)
                {
                    CallMessage(c, message);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine is null)
            {
                return null;
            }
            if (owner._destroyed || !owner._gameObject.activeInHierarchy || !IsLive(owner._gameObject))
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs a coroutine until its next yield and records what it waits for.
        private static void Step(Coroutine co)
        {
            while (!co._done)
            {
                IEnumerator top = co._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co._owner);
                    Finish(co);
                    return;
                }
                if (co._done)
                {
                    return;
                }
                if (!moved)
                {
                    co._stack.Pop();
                    if (co._stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                co._yieldFrame = Time.frameCount;
                co._waitingOn = y;
                switch (y)
                {
                    case WaitForSeconds w:
                        co._resumeAt = Time.timeAsDouble + w._seconds;
                        return;
                    case IEnumerator nested:
                        co._waitingOn = null;
                        co._stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co._done = true;
            co._stack.Clear();
        }

        private static bool IsReady(Coroutine co, bool endOfFrame)
        {
            // Every case needs endOfFrame to be false, so the end-of-frame pass in Frame resumes
            // no coroutine; Unity resumes a WaitForEndOfFrame wait after rendering, in the same
            // frame.
            switch (co._waitingOn)
            {
                case WaitForSeconds _:
                    return !endOfFrame && Time.timeAsDouble >= co._resumeAt;
                case Coroutine other:
                    return !endOfFrame && other._done;
                case AsyncOperation op:
                    return !endOfFrame && op.isDone;
                default:
                    return !endOfFrame && Time.frameCount > co._yieldFrame;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co._done)
                {
                    continue;
                }
                if (co._owner._destroyed)
                {
                    Finish(co);
                    continue;
                }
                bool ready;
                try
                {
                    ready = IsReady(co, endOfFrame);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co._owner);
                    Finish(co);
                    continue;
                }
                if (ready)
                {
                    Step(co);
                }
            }
            _coroutines.RemoveAll(c => c._done);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in _coroutines)
            {
                if (ReferenceEquals(co._owner, owner))
                {
                    Finish(co);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            if (FindMethod(owner.GetType(), method, 0) is null)
            {
                Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called.");
                return;
            }
            _invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = Time.timeAsDouble + Math.Max(0f, time), Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in _invokes)
            {
                if (ReferenceEquals(e.Owner, owner) && (method is null || e.Method == method))
                {
                    e.Cancelled = true;
                }
            }
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in _invokes.ToArray())
            {
                if (e.Cancelled || e.Owner._destroyed)
                {
                    e.Cancelled = true;
                    continue;
                }
                if (Time.timeAsDouble < e.Due)
                {
                    continue;
                }
                if (e.Repeat > 0f)
                {
                    e.Due += e.Repeat;
                }
                else
                {
                    e.Cancelled = true;
                }
                CallMessage(e.Owner, e.Method);
            }
            _invokes.RemoveAll(e => e.Cancelled);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }
            _pendingDestroys.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));
        }

        private static void RunDestroys()
        {
            if (_pendingDestroys.Count == 0)
            {
                return;
            }
            var due = new List<Object>();
            for (int i = _pendingDestroys.Count - 1; i >= 0; i--)
            {
                if (_pendingDestroys[i].at <= Time.timeAsDouble)
                {
                    due.Add(_pendingDestroys[i].obj);
                    _pendingDestroys.RemoveAt(i);
                }
            }
            due.Reverse();
            foreach (Object o in due)
            {
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the Transform of '{t.name}' is not allowed; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    if (obj is ScriptableObject)
                    {
                        CallMessage(obj, "OnDisable");
                        CallMessage(obj, "OnDestroy");
                    }
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c._enableFired)
            {
                c._enableFired = false;
                CallMessage(c, "OnDisable");
            }
            if (c._awoken)
            {
                CallMessage(c, "OnDestroy");
            }
            Forget(c);
            RemoveRef(c._gameObject?._components, c);
        }

        private static void Forget(Component c)
        {
            c._destroyed = true;
            _sweepNeeded = true;
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                CancelInvoke(mb, null);
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            CollectSubtree(root, all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components.ToArray())
                {
                    if (!c._destroyed && c._enableFired)
                    {
                        c._enableFired = false;
                        CallMessage(c, "OnDisable");
                    }
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components.ToArray())
                {
                    if (!c._destroyed && c._awoken && !(c is Transform))
                    {
                        CallMessage(c, "OnDestroy");
                    }
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components)
                {
                    Forget(c);
                }
                go._destroyed = true;
            }
            RemoveRef(root._transform._parent?._children, root._transform);
            root._transform._parent = null;
        }

        // Removes by reference: Unity-style equality would match any destroyed object.
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            if (list is null)
            {
                return;
            }
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0)
            {
                list.RemoveAt(i);
            }
        }

        private static void CollectSubtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go._transform._children)
            {
                CollectSubtree(child._gameObject, into);
            }
        }

        private static void Sweep()
        {
            if (!_sweepNeeded)
            {
                return;
            }
            _sweepNeeded = false;
            _components.RemoveAll(c =>
            {
                if (c._destroyed)
                {
                    _order.Remove(c);
                    return true;
                }
                return false;
            });
            _gameObjects.RemoveAll(g => g._destroyed);
        }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
            {
                foreach (GameObject go in _gameObjects)
                {
                    if (IsLive(go) && (includeInactive || go.activeInHierarchy) && go is T t)
                    {
                        list.Add(t);
                    }
                }
                return list;
            }
            foreach (GameObject go in _gameObjects)
            {
                if (!IsLive(go) || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                go.CollectOwn(list);
            }
            return list;
        }

        internal static T FindFirst<T>(bool includeInactive) where T : Object
        {
            List<T> all = FindAll<T>(includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Only an exact match on the whole name is found; Unity's GameObject.Find also reads a
        /// name containing '/' as a path through the hierarchy.
        /// </summary>
        internal static GameObject FindGameObject(string name)
        {
            if (name is null)
            {
                return null;
            }
            foreach (GameObject go in _gameObjects)
            {
                if (go._name == name && IsLive(go) && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        internal static double _time;
        internal static double _unscaledTime;

        public static float time => (float)_time;
        internal static double timeAsDouble => _time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This is internal, so scripts cannot change it; Unity's Time.timeScale has a public
        /// setter.
        /// </summary>
        internal static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string _persistentDataPath;
        private static string _createdPath;

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        // Settable by the start: a console host runs without graphics.
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// These are fixed values; in Unity, isEditor is true inside the editor, and isPlaying is
        /// false there outside Play mode.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// This is settable here; in Unity it is read-only and follows the window's focus.
        /// </summary>
        public static bool isFocused { get; set; } = true;
        public static string unityVersion => "6000.0.0f1";

        // The start and tests may set it; otherwise DRAVOLIN_DATA or a folder under the user's home. Created on first use.
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath is null)
                {
                    string env = Environment.GetEnvironmentVariable("DRAVOLIN_DATA");
                    _persistentDataPath = !string.IsNullOrEmpty(env)
                        ? env
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dravolin");
                }
                if (_createdPath != _persistentDataPath)
                {
                    Directory.CreateDirectory(_persistentDataPath);
                    _createdPath = _persistentDataPath;
                }
                return _persistentDataPath;
            }
            set => _persistentDataPath = value;
        }

        // Maps the current UI culture's English language name onto the enum, Unknown if it isn't listed.
        public static SystemLanguage systemLanguage
        {
            get
            {
                CultureInfo c = CultureInfo.CurrentUICulture;
                while (c.Parent is not null && !c.Parent.Equals(CultureInfo.InvariantCulture) && !c.Equals(CultureInfo.InvariantCulture))
                {
                    c = c.Parent;
                }
                string english = c.EnglishName.Split(' ', '(')[0];
                return Enum.TryParse(english, out SystemLanguage lang) ? lang : SystemLanguage.Unknown;
            }
        }

        public static void Quit()
        {
            if (EngineLoop.QuitRequested)
            {
                return;
            }
            EngineLoop.QuitRequested = true;
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            PlayerPrefs.SaveIfLoaded();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler is null)
            {
                return;
            }
            try
            {
                handler(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                // A faulty log handler must not recurse into logging.
                Console.Error.WriteLine("logMessageReceived handler failed: " + e);
            }
        }
    }

    public static class Debug
    {
        public static bool isDebugBuild { get; set; }
        public static bool developerConsoleEnabled { get; set; }
        public static bool developerConsoleVisible { get; set; }

        /// <summary>
        /// Log, warning and error calls pass an empty stack trace to logMessageReceived, where
        /// Unity passes the calling stack.
        /// </summary>
        public static void Log(object message) => Write(message, LogType.Log, null);
        public static void LogWarning(object message) => Write(message, LogType.Warning, null);
        public static void LogError(object message) => Write(message, LogType.Error, null);

        public static void LogException(Exception exception) => LogException(exception, null);

        /// <summary>
        /// The context argument is ignored; Unity uses it to link the console entry to that object.
        /// </summary>
        internal static void LogException(Exception exception, Object context)
        {
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");
        }

        private static void Write(object message, LogType type, string stackTrace)
        {
            string text = message is null ? "Null" : message.ToString();
            if (EngineLoop.LogToConsole)
            {
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                Console.WriteLine(prefix + text);
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }
}
