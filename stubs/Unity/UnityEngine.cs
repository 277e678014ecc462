// Stands in for the Unity engine core: objects, hierarchy, lifecycle, coroutines, the frame loop, time, logging and prefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool Alive(Object o) => !(o is null) && !o.destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : Alive(a) == Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // Deep-copies the original's tree; references inside the tree point at the copies.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) throw new ArgumentException("Can't instantiate " + original);
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            if (parent != null) copy.transform.Reparent(parent);
            Engine.Activate(copy);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { activeSelfField = src.activeSelfField };
            if (src.transform is RectTransform) go.transform.ReplaceWith(new RectTransform());
            go.transform.CopyFrom(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components.Skip(1))
                map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in src.transform.children)
                CloneTree(child.gameObject, map).transform.Reparent(go.transform);
            return go;
        }

        // Copies the script's own fields (not the engine's bookkeeping in Component/Behaviour/MonoBehaviour).
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledField = b.enabledField;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case UnityEventBase e: return e.Clone(x => Remap(x, map));
                case Array a when a.Rank == 1:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < a.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                    return arr;
                case IList l when IsCollection(v.GetType(), typeof(List<>)):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object x in l) list.Add(Remap(x, map));
                    return list;
                case IDictionary d when IsCollection(v.GetType(), typeof(Dictionary<,>)):
                    var dict = (IDictionary)Activator.CreateInstance(v.GetType());
                    foreach (DictionaryEntry x in d) dict[Remap(x.Key, map)] = Remap(x.Value, map);
                    return dict;
                default: return v;
            }
        }

        static bool IsCollection(Type t, Type generic) => t.IsGenericType && t.GetGenericTypeDefinition() == generic;

        // Destroys at once: OnDisable, OnDestroy, then the object and its children equal null.
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, so OnDisable and OnDestroy run during this call
            // and the object compares equal to null right after it; Unity defers the actual
            // destroy until the end of the current frame's update loop.
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.roots.Add(transform);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (destroyed || value == activeSelfField) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
            else if (was && !value) Engine.Deactivate(this);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.behaviours.Add(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adds required components first; Awake/OnEnable run now if the tree is active.
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) transform.ReplaceWith(new RectTransform());
                return transform;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in r.types)
                    if (GetComponent(t) == null) AddComponent(t);
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) c.OnActivate();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Self first, then children depth-first; objects in inactive trees are skipped unless asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            list.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                if (includeInactive || child.gameObject.activeSelfField) child.gameObject.Collect(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        // The first active object with this name, searching every root's tree.
        public static GameObject Find(string name)
        {
            foreach (Transform root in Engine.roots.ToArray())
                if (root.FindActive(name) is Transform t) return t.gameObject;
            return null;
        }

        internal void DestroyNow()
        {
            if (activeInHierarchy) Engine.Deactivate(this);
            transform.Siblings.Remove(transform);
            DestroyTree();
        }

        void DestroyTree()
        {
            foreach (Component c in components.ToArray()) c.DestroyNow(false);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        // Engine hooks: the component's tree became active / inactive.
        internal virtual void OnActivate() { }
        internal virtual void OnDeactivate() { }

        internal virtual void DestroyNow(bool detach = true)
        {
            if (detach) gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set { if (enabledField != value) { enabledField = value; EnabledChanged(); } }
        }

        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        // The script's messages, found by reflection whatever their access.
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, OnDisable, Start, Update, OnDestroy;
        }

        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        internal bool awoken, enableCalled, started;
        Messages messages;

        internal Messages M
        {
            get
            {
                if (messages != null) return messages;
                Type type = GetType();
                lock (cache)
                    if (!cache.TryGetValue(type, out messages))
                        cache[type] = messages = new Messages
                        {
                            Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), OnDisable = Find(type, "OnDisable"),
                            Start = Find(type, "Start"), Update = Find(type, "Update"), OnDestroy = Find(type, "OnDestroy")
                        };
                return messages;
            }
        }

        internal static MethodInfo Find(Type type, string name, bool anyParameters = false)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && (anyParameters || m.GetParameters().Length == 0)) return m;
            return null;
        }

        // Runs a message; an exception is logged and the caller goes on.
        internal void Call(MethodInfo m)
        {
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
        }

        internal override void OnActivate()
        {
            if (!awoken)
            {
                awoken = true;
                Call(M.Awake);
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabledField && !enableCalled)
            {
                enableCalled = true;
                Call(M.OnEnable);
            }
        }

        internal override void OnDeactivate()
        {
            if (enableCalled)
            {
                enableCalled = false;
                Call(M.OnDisable);
            }
            StopCoroutines();
        }

        internal override void EnabledChanged()
        {
            if (!awoken || !gameObject.activeInHierarchy) return;
            if (enabledField && !enableCalled) { enableCalled = true; Call(M.OnEnable); }
            else if (!enabledField && enableCalled) { enableCalled = false; Call(M.OnDisable); }
        }

        internal override void DestroyNow(bool detach = true)
        {
            if (detach && enableCalled) { enableCalled = false; Call(M.OnDisable); }
            if (awoken) Call(M.OnDestroy);
            StopCoroutines();
            base.DestroyNow(detach);
        }

        void StopCoroutines()
        {
            foreach (Coroutine co in Engine.coroutines) if (co.owner == (object)this) co.done = true;
        }

        // Runs the routine at once up to its first yield; the frame loop resumes it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            co.Step();
            if (!co.done) Engine.coroutines.Add(co);
            return co;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Find(GetType(), methodName);
            if (m == null) throw new MissingMethodException(GetType().Name, methodName);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        public bool isDone { get => done; set => done = value; }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    // A running routine: a stack of nested IEnumerators and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        float resumeAt;
        internal int stepFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Waiting
        {
            get
            {
                switch (wait)
                {
                    case WaitForSeconds _: return Time.time < resumeAt;
                    case AsyncOperation a: return !a.isDone;
                    case CustomYieldInstruction c: return c.keepWaiting;
                    case Coroutine c: return !c.done;
                    default: return false;
                }
            }
        }

        internal void Step()
        {
            stepFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                wait = top.Current;
                if (wait is IEnumerator nested && !(wait is CustomYieldInstruction)) { stack.Push(nested); continue; }
                if (wait is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
            done = true;
        }
    }

    // The host's driver: the frame loop and the engine's global state.
    public static class Engine
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double lastFrame;

        // One frame: pending Starts, then Updates, then coroutines; paced to Application.targetFrameRate.
        public static void Frame()
        {
            if (Application.targetFrameRate > 0)
            {
                double rest = lastFrame + 1.0 / Application.targetFrameRate - clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = (float)Math.Min(now - lastFrame, Time.maximumDeltaTime);
            Time.time += Time.deltaTime;
            Time.frameCount++;
            lastFrame = now;
            behaviours.RemoveAll(b => b.destroyed);

            while (true)
            {
                MonoBehaviour[] pending = behaviours.Where(b => !b.started && b.enableCalled).ToArray();
                if (pending.Length == 0) break;
                foreach (MonoBehaviour b in pending)
                {
                    if (b.started || !b.enableCalled || b.destroyed) continue;
                    b.started = true;
                    // The return value of Start is discarded, so a Start declared as an
                    // IEnumerator never runs its body here; Unity runs such a Start as a
                    // coroutine.
                    b.Call(b.M.Start);
                }
            }
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.enableCalled && !b.destroyed) b.Call(b.M.Update);

            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.stepFrame == Time.frameCount) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                try { if (co.Waiting) continue; }
                catch (Exception e) { Debug.LogException(e); co.done = true; continue; }
                co.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs frames until done() or the real-time limit; returns done().
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            while (!done() && clock.Elapsed.TotalSeconds < end) Frame();
            return done();
        }

        // Destroys every object and clears the engine's static state for a fresh scene.
        public static void Reset()
        {
            foreach (Transform root in roots.ToArray()) Object.Destroy(root.gameObject);
            roots.Clear();
            behaviours.Clear();
            coroutines.Clear();
            Time.time = Time.deltaTime = 0;
            Time.frameCount = 0;
            Application.targetFrameRate = -1;
            Screen.SetResolution(1280, 720, false);
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            Physics.gravity = new Vector3(0, -9.81f, 0);
            EventSystems.EventSystem.current = null;
            Debug.unityLogger.logEnabled = true;
            PlayerPrefs.Drop();
            lastFrame = clock.Elapsed.TotalSeconds;
        }

        // The tree under go became active: Awake/OnEnable where due, parents before children.
        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (!c.destroyed && go.activeInHierarchy) c.OnActivate();
            foreach (Transform child in go.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) c.OnDeactivate();
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        internal const float maximumDeltaTime = 1f / 3;
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Always reports a local-area connection whatever the machine's network state; Unity
        /// queries the device's actual reachability.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        // UNITY_PERSISTENT_DATA_PATH, else a folder under the user's home; created on use.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "BitKit2Manager");
                Directory.CreateDirectory(path);
                return path;
            }
        }

    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        /// <summary>
        /// Only the stored width and height change and the fullscreen argument is ignored; Unity
        /// also applies the fullscreen mode and resizes the real window.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public class Logger
    {
        public bool logEnabled { get; set; } = true;
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();

        static void Write(object message)
        {
            if (unityLogger.logEnabled) Console.WriteLine(message ?? "Null");
        }

        public static void Log(object message) => Write(message);
        /// <summary>
        /// Errors and exceptions go to standard output exactly like Log, with no severity marking,
        /// stack trace or separate stream; Unity records them with the error or exception log type.
        /// </summary>
        public static void LogError(object message) => Write(message);
        public static void LogException(Exception exception) => Write(exception);
    }

    // Kept beside persistentDataPath (as Unity keeps them outside it) in the file "<folder>.prefs", one "type key value"
    // line each (escaped), written on every change.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;

        static string FilePath => Path.TrimEndingDirectorySeparator(Application.persistentDataPath) + ".prefs";

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string[] p = line.Split(' ');
                        if (p.Length != 3) continue;
                        string value = Uri.UnescapeDataString(p[2]);
                        prefs[Uri.UnescapeDataString(p[1])] = p[0] == "i" ? int.Parse(value, CultureInfo.InvariantCulture) : (object)value;
                    }
                return prefs;
            }
        }

        internal static void Drop() => prefs = null;

        static T Get<T>(string key, T defaultValue) => Prefs.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

        static void Set(string key, object value)
        {
            Prefs[key] = value;
            // Every set is written to disk straight away; Unity keeps changes in memory and writes
            // them only on Save or when the application quits.
            Save();
        }

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);

        public static void Save()
        {
            // Only ints and strings survive a save and reload, because lines read back are parsed
            // only as int ("i") or kept as string; GetFloat and SetFloat are also absent, unlike
            // Unity.
            File.WriteAllLines(FilePath, Prefs.Select(kv => (kv.Value is int ? "i " : "s ")
                + Uri.EscapeDataString(kv.Key) + " " + Uri.EscapeDataString(Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type requiredComponent) { types = new[] { requiredComponent }; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) { menuItem = itemName; }
    }
}
