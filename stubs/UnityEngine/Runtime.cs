// Stand-in for the Unity engine (outside code): time, logging, the application and the scene.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>Frame time from the frames the host steps; real time from the real clock.</summary>
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Game time since the process started; it keeps running across scenes.</summary>
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            time += delta;
        }

        internal static void Restart()
        {
            deltaTime = 0f;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    /// <summary>Writes to the console (standard error) and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message, Object context = null) => Write(message, LogType.Log);
        public static void LogWarning(object message, Object context = null) => Write(message, LogType.Warning);
        public static void LogError(object message, Object context = null) => Write(message, LogType.Error);
        public static void LogException(Exception exception, Object context = null) => Write(exception, LogType.Exception);

        private static void Write(object message, LogType type)
        {
            var text = message?.ToString() ?? "Null";
            Console.Error.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            Application.RaiseLog(text, type);
        }
    }

    /// <summary>The application: play state, data folder and the log event.</summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>True while the host runs frames.</summary>
        public static bool isPlaying { get; internal set; }

        /// <summary>
        /// The app's data folder: SPACES_PERSISTENT_DATA_PATH when set (read on every access, so a
        /// test can point it at a temporary folder), else ~/.local/share/Spaces. Created if missing.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("SPACES_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spaces");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Nothing is opened: the address is logged.</summary>
        public static void OpenURL(string url) => Debug.Log($"[Application] OpenURL {url}");

        /// <summary>The host decides when the program ends; asking to quit is logged.</summary>
        public static void Quit() => Debug.Log("[Application] Quit");

        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, string.Empty, type);
    }

    /// <summary>Editor drawing: nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene activeScene = new() { name = "Main" };

        public static event Events.UnityAction<Scene> sceneUnloaded;

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => activeScene;

        /// <summary>Unloads the active scene and makes a fresh "Main" scene active in its place.</summary>
        /// <summary>
        /// Makes the named scene the active one. Objects stay, as the app's own objects do across
        /// scenes; nothing is loaded from disk.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var oldScene = activeScene;
            sceneUnloaded?.Invoke(oldScene);
            activeScene = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(oldScene, activeScene);
        }

        internal static void UnloadActiveScene()
        {
            var oldScene = activeScene;
            sceneUnloaded?.Invoke(oldScene);
            activeScene = new Scene { name = "Main" };
            activeSceneChanged?.Invoke(oldScene, activeScene);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call) => listeners += call;
        public void RemoveListener(UnityAction call) => listeners -= call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private UnityAction<T0> listeners;

        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void RemoveListener(UnityAction<T0> call) => listeners -= call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}
