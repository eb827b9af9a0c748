// Stand-in for Unity: time, screen, cursor, application, logging, player preferences, JSON and the
// profiler, written from the project's callers. Figures come from this process and the .NET runtime.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)EngineLoop.Now;

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            smoothDeltaTime = smoothDeltaTime == 0f ? dt : smoothDeltaTime + (dt - smoothDeltaTime) * 0.2f;
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here, unlike Unity, which reports the current window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode => FullScreenMode.Windowed;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored here, unlike Unity, which locks or confines the real cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum RuntimePlatform
    {
        LinuxPlayer
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;

        public static string version => "1.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        /// <summary>
        /// Asks every wantsToQuit handler; the program quits only when all allow it.
        /// </summary>
        internal static bool RequestQuit()
        {
            bool allow = true;
            foreach (Func<bool> handler in wantsToQuit?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                allow &= handler();
            }
            return allow;
        }

        internal static void RaiseLog(string condition, LogType type) => logMessageReceived?.Invoke(condition, string.Empty, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log, "");
        public static void LogWarning(object message) => Write(message, LogType.Warning, "WARNING ");
        public static void LogError(object message) => Write(message, LogType.Error, "ERROR ");
        internal static void LogException(Exception e) => Write(e, LogType.Exception, "EXCEPTION ");

        private static void Write(object message, LogType type, string prefix)
        {
            string text = message?.ToString() ?? "Null";
            Console.Out.WriteLine(prefix + text);
            Application.RaiseLog(text, type);
        }
    }

    /// <summary>
    /// Kept in PlayerPrefs.json in the working directory.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "PlayerPrefs.json");

        private static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        }

        public static string GetString(string key, string defaultValue) => Load().TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    /// <summary>
    /// Public fields by name, as Unity's serializer sees them; object references are left out.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Public properties are written too and private [SerializeField] fields are not, unlike
        /// Unity's JsonUtility, which writes serialized fields only.
        /// </summary>
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

        public static void FromJsonOverwrite(string json, object target)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
            {
                // Only public fields are filled here, unlike Unity, which also fills private
                // [SerializeField] fields.
                FieldInfo f = target.GetType().GetField(prop.Name, BindingFlags.Instance | BindingFlags.Public);
                Type valueType = f?.FieldType.IsArray == true ? f.FieldType.GetElementType() : f?.FieldType;
                if (f != null && !f.IsInitOnly && !typeof(Object).IsAssignableFrom(valueType))
                {
                    f.SetValue(target, prop.Value.Deserialize(f.FieldType, options));
                }
            }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
        public static long GetTotalReservedMemoryLong() => System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => Math.Max(GC.GetGCMemoryInfo().HeapSizeBytes, GetMonoUsedSizeLong());
        public static long GetAllocatedMemoryForGraphicsDriver() => 0L;
    }
}
