// Stand-in for the Unity engine's scene loading: a load destroys the old scene's objects (not
// those kept with DontDestroyOnLoad) and builds the new one with the builder the host registered
// for that name; an unknown name loads an empty scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly List<(string name, AsyncOperation op)> pending = new List<(string, AsyncOperation)>();
        private static string _active = "";

        public static Scene GetActiveScene() => new Scene { name = _active };

        /// <summary>Loads at the end of the current frame.</summary>
        public static void LoadScene(string sceneName) => pending.Add((sceneName, null));

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            pending.Add((sceneName, op));
            return op;
        }

        internal static void ProcessPending()
        {
            var due = pending.ToArray();
            pending.Clear();
            foreach (var (name, op) in due)
            {
                Load(name);
                op?.Complete();
            }
        }

        internal static void Load(string name)
        {
            World.UnloadScene();
            _active = name;
            if (builders.TryGetValue(name, out var build)) EngineHost.Build(build);
        }

        internal static void Reset()
        {
            builders.Clear();
            pending.Clear();
            _active = "";
        }
    }
}
