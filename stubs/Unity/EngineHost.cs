// The host's side of the engine stand-in: what the Unity player and a user do. Used by the start
// (example/), the tests and anyone trying the game: reset the world, register scene builders,
// run frames, click, press, set a serialized field as the Inspector would, send quit/pause/focus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        private sealed class ContextScope : IDisposable
        {
            private readonly SynchronizationContext _previous = SynchronizationContext.Current;
            public ContextScope()
            {
                World.mainThread = Thread.CurrentThread;
                SynchronizationContext.SetSynchronizationContext(World.context);
            }
            public void Dispose() => SynchronizationContext.SetSynchronizationContext(_previous);
        }

        /// <summary>Makes the calling thread the main thread, with the engine's SynchronizationContext.</summary>
        private static IDisposable Enter() => new ContextScope();

        /// <summary>Errors and exceptions the game logged.</summary>
        public static IReadOnlyList<string> Errors { get { lock (Debug.errors) return Debug.errors.ToArray(); } }

        /// <summary>What the stand-in microphone hears; null means no microphone.</summary>
        public static float[] MicrophoneInput { get => Microphone.input; set => Microphone.input = value; }

        public static string ActiveScene => SceneManager.GetActiveScene().name;

        /// <summary>A new, empty world; PlayerPrefs are read again from persistentDataPath.</summary>
        public static void Reset(string persistentDataPath = null)
        {
            using (Enter()) World.Clear();
            SceneManager.Reset();
            DG.Tweening.DOTween.Clear();
            Microphone.Reset();
            lock (Debug.errors) Debug.errors.Clear();
            Time.frames = 0;
            Input.pressed = false;
            AudioListener.volume = 1f;
            if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
            PlayerPrefs.Reload();
        }

        public static void RegisterScene(string name, Action builder) => SceneManager.builders[name] = builder;

        /// <summary>Loads a scene now, as the player does for the first one.</summary>
        public static void LoadScene(string name)
        {
            using (Enter()) SceneManager.Load(name);
        }

        /// <summary>Runs build with Awake and OnEnable held back until it returns, as when a scene loads.</summary>
        public static void Build(Action build)
        {
            using (Enter())
            {
                World.buildDepth++;
                try { build(); }
                finally { World.buildDepth--; }
                if (World.buildDepth == 0) World.RefreshAll();
            }
        }

        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
            using (Enter())
                foreach (var m in methods) m.Invoke(null, null);
        }

        public static void RunFrame()
        {
            using (Enter()) World.RunFrame();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>Runs frames for that much game time.</summary>
        public static void RunFor(float seconds) => RunFrames((int)Math.Ceiling(seconds / Time.deltaTime));

        /// <summary>Runs frames until the condition holds; throws after timeoutSeconds of real time.</summary>
        public static void RunUntil(Func<bool> condition, float timeoutSeconds = 60f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            using (Enter())
                while (!condition())
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached in " + timeoutSeconds + " s");
                    World.RunFrame();
                }
        }

        /// <summary>Runs game code on the main thread, as a script would call it.</summary>
        public static void Run(Action action)
        {
            using (Enter()) action();
        }

        /// <summary>Starts an async call on the main thread and runs frames until it ends.</summary>
        public static T Wait<T>(Func<Task<T>> start)
        {
            Task<T> task;
            using (Enter()) task = start();
            RunUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>A user's click: the first click handler from the object upwards, then one frame.</summary>
        public static void Click(GameObject target, Vector2? screenPosition = null)
        {
            if (target == null || !target.activeInHierarchy)
                throw new InvalidOperationException($"'{target?.name}' is not on screen");
            using (Enter())
            {
                var data = new PointerEventData(EventSystem.current)
                {
                    position = screenPosition ?? (Vector2)target.transform.position,
                };
                for (var t = target.transform; t != null; t = t.parent)
                {
                    var handler = t.gameObject.components.OfType<IPointerClickHandler>()
                        .FirstOrDefault(h => !(h is Behaviour b) || b.enabled);
                    if (handler == null) continue;
                    handler.OnPointerClick(data);
                    break;
                }
            }
            RunFrame();
        }

        public static void Click(Component target, Vector2? screenPosition = null) => Click(target.gameObject, screenPosition);

        /// <summary>The pointer goes down at a screen point: Input reports it for one frame.</summary>
        public static void Press(Vector2 screenPoint)
        {
            Input.pressed = true;
            Input.mousePosition = screenPoint;
            RunFrame();
        }

        /// <summary>Sets a serialized field (public or [SerializeField]) as the Inspector would.</summary>
        public static void SetField(object target, string fieldName, object value)
        {
            var field = World.SerializedFields(target.GetType()).FirstOrDefault(f => f.Name == fieldName)
                ?? throw new MissingFieldException(target.GetType().Name, fieldName);
            field.SetValue(target, value);
        }

        public static void Quit()
        {
            using (Enter()) World.SendToAll("OnApplicationQuit");
            PlayerPrefs.Save();
        }

        public static void Pause(bool paused)
        {
            using (Enter()) World.SendToAll("OnApplicationPause", paused);
        }

        public static void Focus(bool hasFocus)
        {
            using (Enter()) World.SendToAll("OnApplicationFocus", hasFocus);
        }
    }
}
