// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes built by registered builders (stand-in-only RegisterBuilder).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        SceneManager.Data D => SceneManager.Get(m_Handle);
        public int handle => m_Handle;
        public string name => D?.Name;
        public bool isLoaded => D?.Loaded ?? false;
        public bool IsValid() => D != null;
        public GameObject[] GetRootGameObjects() { int h = m_Handle; return Object.LiveOf(typeof(GameObject)).Cast<GameObject>().Where(g => g.transform.parent == null && g._scene.m_Handle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public int Handle; public string Name; public bool Loaded; }
        static readonly List<Data> Scenes = new List<Data>();
        static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();
        static int _nextHandle;
        static Scene _active;
        static Scene? _building;
        static Scene _ddol;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() { _active = Create("Main"); }
        internal static Data Get(int handle) => Scenes.FirstOrDefault(s => s.Handle == handle);
        internal static Scene CreationScene => _building ?? _active;
        internal static Scene DontDestroyScene => _ddol.m_Handle != 0 ? _ddol : _ddol = Create("DontDestroyOnLoad");
        static Scene Create(string name)
        {
            var d = new Data { Handle = ++_nextHandle, Name = name, Loaded = true };
            Scenes.Add(d);
            return new Scene(d.Handle);
        }

        // Stand-in only: the builder that makes a scene's objects when it loads.
        public static void RegisterBuilder(string sceneName, Action<Scene> build) => Builders[sceneName] = build;

        public static Scene GetActiveScene() => _active;
        public static Scene GetSceneByName(string name) => new Scene(Scenes.LastOrDefault(s => s.Loaded && s.Name == name)?.Handle ?? 0);

        /// <summary>
        /// The load is synchronous here: the builder runs and sceneLoaded fires before the call
        /// returns, while Unity completes the load a frame later.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var d in Scenes.Where(s => s.Loaded && s.Handle != _ddol.m_Handle).ToArray()) Unload(new Scene(d.Handle));
            Scene scene = Create(sceneName);
            if (mode == LoadSceneMode.Single) _active = scene;
            // A scene name with no builder loads as an empty scene with a warning, while Unity
            // logs an error and loads nothing for a scene that is not in the build settings.
            if (Builders.TryGetValue(sceneName, out var build))
            {
                var prev = _building;
                _building = scene;
                try { build(scene); }
                finally { _building = prev; }
            }
            else Debug.LogWarning($"Scene '{sceneName}' has no builder; it loads empty.");
            sceneLoaded?.Invoke(scene, mode);
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Unity refuses to unload the last loaded scene, but this stub unloads it.
            if (!scene.isLoaded) return null;
            Unload(scene);
            return new AsyncOperation { _done = true };
        }
        static void Unload(Scene scene)
        {
            foreach (var g in scene.GetRootGameObjects()) Object.DestroyImmediate(g);
            Get(scene.m_Handle).Loaded = false;
            var next = Scenes.LastOrDefault(s => s.Loaded && s.Handle != _ddol.m_Handle);
            if (_active == scene && next != null) _active = new Scene(next.Handle);
        }
    }
}
