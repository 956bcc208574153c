// Stand-in for the Unity engine's player loop, Time, Application and Random. Engine is not an engine
// type: it is the host's handle on this stand-in. Engine.Advance runs frames of 0.02 s, each one
// fixed step: Start, FixedUpdate, Update, coroutines, LateUpdate, OnWillRenderObject for every
// enabled camera, then the destroys that are due. Scripts run ordered by [DefaultExecutionOrder].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float StepSeconds = 0.02f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> live = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Set by the host before the plug-in loads: a headless server.</summary>
        public static bool batchMode;
        public static bool focused = true;

        /// <summary>Every live GameObject in the scene (not prefabs or assets).</summary>
        public static IEnumerable<GameObject> SceneObjects => objects.Where(o => o && o.inScene).ToArray();

        public static void Advance(float seconds)
        {
            for (int steps = Mathf.Max(1, Mathf.RoundToInt(seconds / StepSeconds)); steps > 0; steps--) Frame();
        }

        public static void Frame()
        {
            Time.fixedTime += StepSeconds;
            Time.time = Time.fixedTime;
            Time.unscaledTime += StepSeconds;
            Time.deltaTime = StepSeconds;
            Run("FixedUpdate");
            Physics.Simulate(StepSeconds);
            Run("Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) { coroutines.Remove(coroutine); continue; }
                if (Time.time >= coroutine.resumeAt && !Guard(coroutine.Resume)) coroutines.Remove(coroutine);
            }
            Run("LateUpdate");
            Render();
            // Due destroys run here after OnWillRenderObject, so an object destroyed this frame is
            // still rendered. Unity finishes destroys after the update loop and before rendering.
            foreach (var entry in destroyQueue.ToArray())
                if (entry.at <= Time.time + 1e-4f)
                {
                    destroyQueue.Remove(entry);
                    Object.DestroyImmediate(entry.obj);
                }
        }

        /// <summary>OnApplicationQuit on every running script, then every scene object is destroyed.</summary>
        public static void Quit()
        {
            foreach (Behaviour behaviour in Ordered()) Send(behaviour, "OnApplicationQuit");
            foreach (GameObject gameObject in SceneObjects)
                if (gameObject && !gameObject.transform.parent) Object.DestroyImmediate(gameObject);
        }

        private static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();
        private static IEnumerable<Behaviour> Ordered() => live.ToArray().OrderBy(b =>
            order.TryGetValue(b.GetType(), out int value) ? value : order[b.GetType()] = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0);

        private static void Run(string message)
        {
            foreach (Behaviour behaviour in Ordered())
                if (behaviour.m_EnabledState && !behaviour.m_Started)
                {
                    behaviour.m_Started = true;
                    Send(behaviour, "Start");
                }
            foreach (Behaviour behaviour in Ordered())
                if (behaviour.m_EnabledState) Send(behaviour, message);
        }

        private static void Render()
        {
            foreach (Camera camera in live.OfType<Camera>().ToArray())
            {
                Camera.current = camera;
                // Every active object with an enabled Renderer gets OnWillRenderObject for each
                // camera, with no culling. Unity sends it only when the object is visible to that
                // camera.
                foreach (GameObject gameObject in SceneObjects)
                    if (gameObject.activeInHierarchy && gameObject.GetComponent<Renderer>() is Renderer renderer && renderer.enabled)
                        foreach (Behaviour behaviour in gameObject.GetComponents<Behaviour>())
                            if (behaviour.m_EnabledState) Send(behaviour, "OnWillRenderObject");
                Camera.current = null;
            }
        }

        /// <summary>
        /// Brings the scripts under root in line with their objects: Awake once an object is active
        /// in the scene, OnEnable and OnDisable as a script's object and flag turn on and off.
        /// </summary>
        internal static void Refresh(GameObject root)
        {
            if (!root) return;
            bool inScene = root.inScene;
            foreach (Behaviour behaviour in root.GetComponentsInChildren<Behaviour>(true))
            {
                if (!behaviour || behaviour.m_State == 1) continue;
                bool active = inScene && behaviour.gameObject.activeInHierarchy;
                if (active && behaviour.m_State == 0)
                {
                    behaviour.m_State = 1;
                    Send(behaviour, "Awake");
                    behaviour.m_State = 2;
                    if (!behaviour) continue;
                    active = behaviour.gameObject.inScene && behaviour.gameObject.activeInHierarchy;
                }
                bool enabled = active && behaviour.enabled && behaviour.m_State == 2;
                if (enabled && !behaviour.m_EnabledState)
                {
                    behaviour.m_EnabledState = true;
                    live.Add(behaviour);
                    Send(behaviour, "OnEnable");
                }
                else if (!enabled && behaviour.m_EnabledState)
                {
                    Disable(behaviour);
                }
            }
        }

        private static void Disable(Behaviour behaviour)
        {
            behaviour.m_EnabledState = false;
            live.Remove(behaviour);
            Send(behaviour, "OnDisable");
        }

        internal static void DestroyGameObject(GameObject root)
        {
            Behaviour[] behaviours = root.GetComponentsInChildren<Behaviour>(true);
            Transform[] tree = root.GetComponentsInChildren<Transform>(true);
            foreach (Behaviour behaviour in behaviours)
                if (behaviour.m_EnabledState) Disable(behaviour);
            foreach (Behaviour behaviour in behaviours)
                if (behaviour.m_State == 2 && !behaviour.m_Destroyed) Send(behaviour, "OnDestroy");
            foreach (Transform transform in tree)
            {
                GameObject gameObject = transform.gameObject;
                foreach (Component component in gameObject.m_Components) component.m_Destroyed = true;
                gameObject.m_Destroyed = true;
                objects.Remove(gameObject);
            }
            root.transform.AttachTo(null);
            coroutines.RemoveAll(c => !c.owner);
        }

        internal static void DestroyComponent(Component component)
        {
            // Destroying a Transform here destroys its whole GameObject. Unity refuses to destroy
            // a Transform and logs an error instead.
            if (component is Transform) { DestroyGameObject(component.gameObject); return; }
            if (component is Behaviour behaviour)
            {
                if (behaviour.m_EnabledState) Disable(behaviour);
                if (behaviour.m_State == 2) Send(behaviour, "OnDestroy");
            }
            component.m_Destroyed = true;
            component.gameObject.m_Components.Remove(component);
            coroutines.RemoveAll(c => !c.owner);
        }

        /// <summary>Calls a script message by name, as the engine does: any visibility, no arguments.</summary>
        internal static void Send(Behaviour behaviour, string message)
        {
            if (!behaviour) return;
            Type type = behaviour.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            if (method != null) Guard(() => { method.Invoke(behaviour, null); return true; });
        }

        /// <summary>An exception in a script is logged and the frame goes on, as in the engine.</summary>
        private static bool Guard(Func<bool> call)
        {
            try { return call(); }
            catch (Exception exception)
            {
                Exception inner = exception is TargetInvocationException { InnerException: { } e } ? e : exception;
                Debug.LogException(inner);
                return false;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception)
        {
            Console.WriteLine("[Exception] " + exception);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; } = Engine.StepSeconds;
        public static float fixedDeltaTime => Engine.StepSeconds;
        public static float unscaledTime { get; internal set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        /// <summary>
        /// This is always true here. Unity reports false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused => Engine.focused;
        public static bool isBatchMode => Engine.batchMode;
        /// <summary>The game ships only a Windows player.</summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
    }

    public static class Random
    {
        private static System.Random random = new System.Random();
        public static void InitState(int seed) => random = new System.Random(seed);
        /// <summary>
        /// This never returns 1, since NextDouble stays below 1. Unity's value can return both 0
        /// and 1.
        /// </summary>
        public static float value => (float)random.NextDouble();
        /// <summary>
        /// maxInclusive is never returned here, since NextDouble stays below 1. In Unity both ends
        /// of the float range can come back.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : random.Next(minInclusive, maxExclusive);
    }
}
