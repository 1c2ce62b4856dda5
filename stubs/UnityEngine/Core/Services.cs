// Stand-in for the Unity engine (UnityEngine): Resources (stand-in-only Register), Application, Debug to the console, JsonUtility via Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly List<(string path, Object asset)> Assets = new List<(string, Object)>();
        static string Norm(string p) => (p ?? "").Replace('\\', '/').Trim('/');

        // Stand-in only: makes an asset loadable under a Resources path (e.g. "Baits/island 1/worm").
        public static void Register(string path, Object asset) => Assets.Add((Norm(path), asset));

        static IEnumerable<Object> At(string path, Type type, bool folder)
        {
            string p = Norm(path);
            return Assets.Where(a => a.asset && type.IsInstanceOfType(a.asset) && (a.path == p || folder && (p.Length == 0 || a.path.StartsWith(p + "/")))).Select(a => a.asset);
        }
        public static T Load<T>(string path) where T : Object => (T)At(path, typeof(T), false).FirstOrDefault();
        public static T[] LoadAll<T>(string path) where T : Object => At(path, typeof(T), true).Cast<T>().ToArray();
    }

    public static class Application
    {
        // Settable by the host (stand-in).
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn");
        /// <summary>
        /// Always true here, while in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Settable here, while Unity's Application.version is read-only.
        /// </summary>
        public static string version { get; set; } = "1.0";
    }

    public static class Debug
    {
        static void Write(string prefix, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (prefix == null) Console.WriteLine(text); else Console.Error.WriteLine(prefix + text);
        }
        public static void Log(object message) => Write(null, message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    // Unity's JsonUtility over Newtonsoft.Json: public fields and [SerializeField] private fields, no properties.
    public static class JsonUtility
    {
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly) list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        /// <summary>
        /// Newtonsoft deserializes dictionaries and top-level arrays, which Unity's JsonUtility
        /// does not support.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try { return JsonConvert.DeserializeObject<T>(json, Settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}
