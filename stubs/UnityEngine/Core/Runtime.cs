// Stand-in for Unity: Time, Debug, Application, the inspector and runtime attributes, shared enums.
using System;
using System.IO;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }
    /// <summary>
    /// Assert is missing in this stub, so Warning, Log and Exception are 1, 2 and 3; in Unity
    /// Assert is 1 and these three are 2, 3 and 4.
    /// </summary>
    public enum LogType { Error, Warning, Log, Exception }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>Game time, advanced by the host's frame step.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// Both equal game time in this stub; in Unity unscaledTime ignores Time.timeScale and
        /// realtimeSinceStartup follows the real clock.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;

        internal static void Advance(float dt) { deltaTime = dt; time += dt; }
        internal static void Reset() { time = 0f; deltaTime = 0f; }
    }

    /// <summary>Logs to stdout and to the player log (<see cref="Application.consoleLogPath"/>).</summary>
    public static class Debug
    {
        private static StreamWriter _log;
        private static string _logPath;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string line = type switch
            {
                LogType.Log => text,
                LogType.Warning => "Warning: " + text,
                _ => type + ": " + text,
            };
            Console.WriteLine(line);
            try
            {
                string path = Application.consoleLogPath;
                if (_log == null || _logPath != path)
                {
                    _log?.Dispose();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    _log = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    _logPath = path;
                }
                _log.WriteLine(line);
            }
            catch (IOException) { }
            Application.RaiseLog(text, type == LogType.Exception ? message.ToString() : "", type);
        }
    }

    public static class Application
    {
        /// <summary>Environment variable that points <see cref="persistentDataPath"/> at another folder (tests use a temp folder).</summary>
        public const string PersistentDataPathVariable = "UNITY_PERSISTENT_DATA_PATH";

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PersistentDataPathVariable);
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Phalanx");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string version => "0.1.0";
        /// <summary>
        /// Always true in this stub; Unity gives false outside Play Mode in the Editor.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>No browser or mail client here: prints the URL.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }

    public class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }

    public class HeaderAttribute : PropertyAttribute
    {
        /// <summary>
        /// The header text is dropped in this stub, as are the arguments of the attributes below;
        /// Unity's HeaderAttribute keeps the text in a public header field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    public class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public class MinAttribute : PropertyAttribute
    {
        public MinAttribute(float min) { }
    }

    public class RangeAttribute : PropertyAttribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public class TextAreaAttribute : PropertyAttribute
    {
        public TextAreaAttribute() { }
        public TextAreaAttribute(int minLines, int maxLines) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }
}
