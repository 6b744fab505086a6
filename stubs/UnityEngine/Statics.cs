// Stand-in for Unity's static services (headless): Time (advanced by Host), Random, Debug (to the console),
// Application, SystemInfo, PlayerPrefs (a JSON file in Host.DataPath) and JsonUtility (over fields, by Newtonsoft.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed) { rng = new System.Random(seed); }

        public static int Range(int min, int max) { return max <= min ? min : rng.Next(min, max); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, string text)
        {
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Raise(text, type);
        }

        public static void Log(object message) { Write(LogType.Log, message?.ToString() ?? "Null"); }
        public static void LogWarning(object message) { Write(LogType.Warning, message?.ToString() ?? "Null"); }
        public static void LogError(object message) { Write(LogType.Error, message?.ToString() ?? "Null"); }
        public static void LogException(Exception e) { Write(LogType.Exception, e.ToString()); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// The stack trace passed to logMessageReceived is always empty here, whereas Unity hands
        /// listeners the trace of the logged message.
        /// </summary>
        internal static void Raise(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); }

        public static string persistentDataPath { get { return Host.DataPath; } }

        /// <summary>
        /// Settable here, unlike Unity's read-only Application.version.
        /// </summary>
        public static string version { get; set; } = "1.0.0";
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; set; } = "headless-" + Environment.MachineName;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;

        static string File { get { return Path.Combine(Host.DataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs == null)
                {
                    prefs = System.IO.File.Exists(File)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(File))
                        : new Dictionary<string, object>();
                }
                return prefs;
            }
        }

        internal static void Unload() { prefs = null; }

        public static int GetInt(string key, int defaultValue = 0) { return Prefs.TryGetValue(key, out var v) ? Convert.ToInt32(v) : defaultValue; }
        public static void SetInt(string key, int value) { Prefs[key] = value; }
        /// <summary>
        /// Values set with SetInt live only in memory until Save is called, and Unload drops them;
        /// Unity also writes PlayerPrefs when the application quits.
        /// </summary>
        public static void Save() { System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Prefs)); }
    }

    public static class JsonUtility
    {
        sealed class Fields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                // As in Unity, a field of a plain class (or a list or array of one) is left out
                // unless that class is [Serializable].
                return Object.SerializedFields(type).Where(f => Serialized(Element(f.FieldType))).Cast<MemberInfo>().ToList();
            }

            static Type Element(Type t)
            {
                if (t.IsArray) return t.GetElementType();
                return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : t;
            }

            static bool Serialized(Type t)
            {
                return !t.IsClass || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false);
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new Fields() };

        public static T FromJson<T>(string json) { return string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json, settings); }

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            return obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }
    }
}
