// Stand-in for the Unity engine: the driver (scenes, frame loop, messages, coroutines, destroys) and Time. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now, real;

        public static float deltaTime { get; internal set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float time => (float)now;

        public static float timeScale { get; set; } = 1f;

        public static float unscaledDeltaTime { get; private set; }

        public static float unscaledTime => (float)real;

        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            now = real = 0;
            deltaTime = unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }

        /// <summary>
        /// Unscaled time here is the sum of the steps given, not the clock, and no step is capped.
        /// In Unity, Time.maximumDeltaTime limits deltaTime and so limits how many fixed steps run
        /// per frame.
        /// </summary>
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            now += deltaTime;
            real += dt;
            frameCount++;
        }
    }

    /// <summary>Stand-in only: drives the engine for the host and the tests.</summary>
    public static class Engine
    {
        public const float FrameStep = 1f / 60f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string name, double due)> invokes =
            new List<(MonoBehaviour, string, double)>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal static bool building;
        private static bool sorted;
        private static string pendingScene;
        private static double accumulator;

        public static bool QuitRequested { get; internal set; }

        public static string ActiveScene { get; private set; }

        /// <summary>Live scene objects in creation order, prefabs left out.</summary>
        public static IEnumerable<GameObject> AllObjects
        {
            get
            {
                for (int i = 0; i < objects.Count; i++) if (!objects[i].InPrefab) yield return objects[i];
            }
        }

        /// <summary>Drops every object at once (no messages), the scenes, time and input, then reloads PlayerPrefs.</summary>
        public static void Reset()
        {
            foreach (GameObject g in objects)
            {
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
            }
            objects.Clear();
            components.Clear();
            destroyQueue.Clear();
            routines.Clear();
            invokes.Clear();
            scenes.Clear();
            building = false;
            pendingScene = ActiveScene = null;
            QuitRequested = false;
            accumulator = 0;
            Time.Reset();
            // Random restarts from seed 0 on each reset, so runs repeat exactly, while Unity seeds
            // its generator from an arbitrary value at start-up.
            Random.InitState(0);
            SceneManager.ClearHandlers();
            Keyboard.Reset();
            EventSystem.current = null;
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            PlayerPrefs.Load();
        }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>Calls every static [RuntimeInitializeOnLoadMethod] method, by load type.</summary>
        public static void RunStartupMethods(params Assembly[] assemblies)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var found = from a in assemblies
                        from t in a.GetTypes()
                        from m in t.GetMethods(flags)
                        let at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()
                        where at != null
                        orderby at.loadType
                        select m;
            foreach (MethodInfo m in found.ToList()) Call(m, null);
        }

        /// <summary>Unloads the current scene and builds the named one now; Awake/OnEnable run after the builder.</summary>
        public static void LoadSceneNow(string name)
        {
            if (!scenes.TryGetValue(name, out Action build))
            {
                Debug.LogError($"Scene '{name}' has no builder");
                return;
            }
            // Every root object is destroyed; nothing survives the load the way DontDestroyOnLoad
            // objects do in Unity.
            foreach (GameObject g in objects.ToArray()) if (g.transform.parent is null) DestroyNow(g);
            if (ActiveScene != null) SceneManager.RaiseUnloaded(default);
            ActiveScene = name;
            building = true;
            try
            {
                build();
            }
            finally
            {
                building = false;
            }
            Sort();
            foreach (Component c in components.ToArray()) c.Sync();
        }

        /// <summary>One frame: Start, FixedUpdate steps (with Rigidbody moves), Update, invokes and coroutines,
        /// LateUpdate, pending destroys, pending scene load.</summary>
        public static void Step(float dt = FrameStep)
        {
            Time.Advance(dt);
            Keyboard.BeginFrame();
            Starts();
            float fixedStep = Time.fixedDeltaTime;
            accumulator += Time.deltaTime;
            while (fixedStep > 0f && accumulator >= fixedStep - 1e-6)
            {
                accumulator -= fixedStep;
                Time.deltaTime = fixedStep;
                Broadcast("FixedUpdate");
                Rigidbody.StepAll(fixedStep);
                Time.deltaTime = dt * Time.timeScale;
            }
            Starts();
            Broadcast("Update");
            foreach (var i in invokes.ToArray())
                if (Time.now >= i.due && invokes.Remove(i) && i.owner) Send(i.owner, i.name);
            foreach (Coroutine c in routines.ToArray()) if (!c.done && Ready(c)) Resume(c);
            routines.RemoveAll(c => c.done);
            Broadcast("LateUpdate");
            for (int i = 0; i < destroyQueue.Count; i++) DestroyNow(destroyQueue[i]);
            destroyQueue.Clear();
            if (pendingScene == null) return;
            string scene = pendingScene;
            pendingScene = null;
            LoadSceneNow(scene);
        }

        /// <summary>Runs frames of FrameStep until the given seconds of frame time have passed.</summary>
        public static void Wait(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameStep - 1e-3);
            for (int i = 0; i < frames && !QuitRequested; i++) Step();
        }

        /// <summary>Marks the object as a prefab asset: inactive, out of AllObjects and Find; its clones are active.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            go.prefab = true;
            go.SetActive(false);
            return go;
        }

        public static GameObject Find(string name) => objects.Find(g => g.name == name && g.activeInHierarchy);

        internal static void LoadScene(string name) => pendingScene = name;

        internal static void Add(Component c)
        {
            Type t = c.GetType();
            if (!orders.TryGetValue(t, out c.order))
                orders[t] = c.order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            components.Add(c);
            sorted = false;
        }

        /// <summary>Calls the parameterless method of that name (any access level, base classes too), if any.</summary>
        internal static void Send(Object target, string message)
        {
            Type t = target.GetType();
            if (!methods.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type b = t; m == null && b != null; b = b.BaseType)
                    m = b.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(t, message)] = m;
            }
            if (m != null) Call(m, target);
        }

        /// <summary>Like Unity, an exception in a message is logged and the frame goes on.</summary>
        private static void Call(MethodInfo m, object target)
        {
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static void Sort()
        {
            if (sorted) return;
            // Equal execution orders fall back to id, a fixed tiebreak that Unity does not
            // guarantee.
            components.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.id.CompareTo(b.id));
            sorted = true;
        }

        private static void Starts()
        {
            Sort();
            foreach (Component c in components.ToArray())
            {
                if (!c.live || c.startCalled || c.destroyed) continue;
                c.startCalled = true;
                Send(c, "Start");
            }
        }

        private static void Broadcast(string message)
        {
            Sort();
            foreach (Component c in components.ToArray()) if (c.live && c.startCalled && !c.destroyed) Send(c, message);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Resume(c);
            return c;
        }

        /// <summary>
        /// Any yielded value other than WaitForSeconds or a Coroutine waits one frame and resumes
        /// after Update. This includes waits that Unity resumes at the end of the same frame or
        /// after a fixed step.
        /// </summary>
        private static bool Ready(Coroutine c) => Time.frameCount > c.frame && c.wait switch
        {
            WaitForSeconds _ => Time.now >= c.until,
            Coroutine other => other.done,
            _ => true
        };

        /// <summary>Runs the coroutine to its next yield; yielded enumerators run nested at once.</summary>
        private static void Resume(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait = top.Current;
                c.until = Time.now + (c.wait is WaitForSeconds w ? w.seconds : 0f);
                c.frame = Time.frameCount;
                return;
            }
        }

        /// <summary>OnDisable, then OnDestroy (for awoken components), down the hierarchy of a GameObject.</summary>
        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                Component[] all = g.GetComponentsInChildren<Component>(true);
                foreach (Component c in all) Disable(c);
                foreach (Component c in all) if (!(c is Transform)) Kill(c);
                foreach (Component c in all)
                {
                    if (!(c is Transform)) continue;
                    c.destroyed = c.gameObject.destroyed = true;
                    objects.Remove(c.gameObject);
                }
                g.transform.Link(null);
            }
            else if (o is Component c)
            {
                // Destroying a Transform on its own silently does nothing here, where Unity logs
                // an error and keeps it.
                if (c is Transform) return;
                Disable(c);
                Kill(c);
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        private static void Disable(Component c)
        {
            if (!c.live) return;
            c.live = false;
            Send(c, "OnDisable");
        }

        private static void Kill(Component c)
        {
            if (c.awake) Send(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
            if (c is MonoBehaviour m) m.StopAllCoroutines();
        }
    }
}
