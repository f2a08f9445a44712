// Stands in for the Unity player: it builds the registered scenes and plays their frames, calling the
// scripts' messages as Unity does. Also Time, Application, Debug and SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class UnityPlayer
    {
        static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static int sceneIndex = -1, pendingLoad = -1;
        internal static List<Component> pendingAwake;   // non-null while a scene is being built

        /// <summary>The scene at buildIndex is built by this method.</summary>
        public static void Register(int buildIndex, Action build) => scenes[buildIndex] = build;

        /// <summary>Destroys the running scene and builds another; Awake and OnEnable run once it is whole.</summary>
        public static void Load(int buildIndex)
        {
            foreach (var go in objects) Object.Destroy(go);
            objects.Clear();
            sceneIndex = buildIndex;
            pendingLoad = -1;
            pendingAwake = new List<Component>();
            try { scenes[buildIndex](); }
            finally
            {
                var built = pendingAwake;
                pendingAwake = null;
                foreach (var c in built) MonoBehaviour.Wake(c);
            }
        }

        /// <summary>One frame: Start where due, then Update, then LateUpdate, in execution order.</summary>
        public static void Frame(float dt)
        {
            Application.isPlaying = true;
            try
            {
                if (pendingLoad >= 0) { int i = pendingLoad; pendingLoad = -1; Load(i); }
                Time.frameCount++;
                Time.deltaTime = Time.unscaledDeltaTime = dt;
                Time.time += dt;
                var live = objects.ToArray().SelectMany(g => g.components).OfType<MonoBehaviour>()
                    .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();
                foreach (var b in live)
                    if (Runs(b) && !b.started) { b.started = true; b.Send("Start"); }
                foreach (var b in live) if (Runs(b) && b.started) b.Send("Update");
                foreach (var b in live) if (Runs(b) && b.started) b.Send("LateUpdate");
            }
            finally { Application.isPlaying = false; }
        }

        static bool Runs(MonoBehaviour b) => b && b.awake && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Plays frames of a fixed step until Application.Quit.</summary>
        public static void Run(float dt)
        {
            Application.quit = false;
            while (!Application.quit) Frame(dt);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        internal static bool quit;
        public static bool isPlaying { get; internal set; }
        public static void Quit() => quit = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scene is rebuilt at the start of the next frame.</summary>
        public static void LoadScene(int sceneBuildIndex) => UnityPlayer.pendingLoad = sceneBuildIndex;
    }
}
