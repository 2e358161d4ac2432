// Stand-in for Unity's runtime services: Time, Debug, Application, PlayerPrefs, JsonUtility, Resources, Random, yield instructions (Airmen build without Unity).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Time
    {
        internal static double t, ut, ft;
        internal static float dt, udt;
        internal static bool inFixed;
        internal static int frames;
        internal static double Now => inFixed ? ft : t;
        public static float time => (float)Now;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime => inFixed ? fixedDeltaTime : udt;
        public static float fixedTime => (float)ft;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount => frames;
        internal static void Clear() { t = ut = ft = 0; dt = udt = 0; inFixed = false; frames = 0; fixedDeltaTime = 0.02f; timeScale = 1f; maximumDeltaTime = 1f / 3f; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public interface ILogger { bool logEnabled { get; set; } }
    sealed class Logger : ILogger { public bool logEnabled { get; set; } = true; }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();
        static string Str(object m) => m == null ? "Null" : Convert.ToString(m, CultureInfo.InvariantCulture);
        public static void Log(object message) => EngineHost.Log(LogType.Log, Str(message));
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => EngineHost.Log(LogType.Warning, Str(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => EngineHost.Log(LogType.Error, Str(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => EngineHost.Log(LogType.Exception, exception.GetType().Name + ": " + exception.Message + "\n" + exception.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static string persistentDataPath => EngineHost.DataPath;
        // The player's data folder beside its executable, "<exe>_Data" (the game relaunches "<exe>.exe"/".x86_64" from it).
        public static string dataPath => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), Path.GetFileNameWithoutExtension(Environment.ProcessPath) + "_Data");
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
        public static void Quit() => EngineHost.Quit();
        public static void Quit(int exitCode) => EngineHost.Quit();
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> data;
        static string loadedFrom;
        static bool dirty;
        static string FilePath => Path.Combine(EngineHost.DataPath, "PlayerPrefs.txt");
        static Dictionary<string, object> D
        {
            get
            {
                var f = FilePath;
                if (data != null && loadedFrom == f) return data;
                data = new Dictionary<string, object>(); loadedFrom = f; dirty = false;
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f))
                    {
                        var p = line.Split('\t');
                        if (p.Length != 3) continue;
                        var k = Regex.Unescape(p[1]); var v = Regex.Unescape(p[2]);
                        data[k] = p[0] == "i" ? int.Parse(v, CultureInfo.InvariantCulture) : p[0] == "f" ? float.Parse(v, CultureInfo.InvariantCulture) : (object)v;
                    }
                return data;
            }
        }
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static void Set(string key, object v) { D[key] = v; dirty = true; }
        static T Get<T>(string key, T def) => D.TryGetValue(key, out var v) && v is T t ? t : def;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static bool HasKey(string key) => D.ContainsKey(key);
        public static void Save()
        {
            var d = D;
            if (!dirty) return;
            var sb = new StringBuilder();
            foreach (var kv in d)
                sb.Append(kv.Value is int ? "i" : kv.Value is float ? "f" : "s").Append('\t').Append(Esc(kv.Key)).Append('\t')
                  .Append(Esc(Convert.ToString(kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : kv.Value, CultureInfo.InvariantCulture))).Append('\n');
            File.WriteAllText(loadedFrom, sb.ToString());
            dirty = false;
        }
        internal static void Flush() { if (dirty) Save(); }
        internal static void Reload() { data = null; }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) WriteObj(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            return Read(Parse(json), type, Serial.Create(type), 0);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Read(Parse(json), objectToOverwrite.GetType(), objectToOverwrite, 0);
        static JsonElement Parse(string json)
        {
            try { using var d = JsonDocument.Parse(json); return d.RootElement.Clone(); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static bool Supported(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray && t.GetArrayRank() == 1 && Supported(t.GetElementType())) || (Serial.ListElem(t) is Type e && Supported(e))
            || (!t.IsArray && !typeof(Delegate).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract && (t.Namespace == null || !t.Namespace.StartsWith("System"))
                && (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false)));

        static void WriteObj(Utf8JsonWriter w, object o, Type t, int depth)
        {
            w.WriteStartObject();
            foreach (var f in Serial.Fields(t))
            {
                if (!Supported(f.FieldType) || (depth >= 10 && !f.FieldType.IsPrimitive && f.FieldType != typeof(string))) continue;
                w.WritePropertyName(f.Name);
                WriteVal(w, f.GetValue(o), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }
        static void WriteVal(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t)) { w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o ? o.id : 0); w.WriteEndObject(); }
            else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float) || t == typeof(double)) { var d = Convert.ToDouble(v); if (!double.IsFinite(d)) w.WriteNumberValue(0); else if (t == typeof(float)) w.WriteNumberValue((float)v); else w.WriteNumberValue(d); }
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t.IsArray || Serial.ListElem(t) != null)
            {
                var et = t.IsArray ? t.GetElementType() : Serial.ListElem(t);
                w.WriteStartArray();
                if (v != null) foreach (var e in (IEnumerable)v) WriteVal(w, e, et, depth);
                w.WriteEndArray();
            }
            else WriteObj(w, v ?? Serial.Create(t), t, depth);
        }

        static object Read(JsonElement e, Type t, object existing, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t) && depth > 0) return existing;
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : existing;
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind != JsonValueKind.False && existing is true);
            if (t.IsPrimitive || t.IsEnum)
            {
                if (e.ValueKind != JsonValueKind.Number) return existing;
                if (t == typeof(float)) return e.GetSingle();
                if (t == typeof(double)) return e.GetDouble();
                if (t == typeof(ulong)) return e.TryGetUInt64(out var u) ? u : (ulong)e.GetDouble();
                long l = e.TryGetInt64(out var li) ? li : (long)e.GetDouble();
                return t.IsEnum ? Enum.ToObject(t, l) : Convert.ChangeType(l, t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray || Serial.ListElem(t) != null)
            {
                if (e.ValueKind != JsonValueKind.Array) return existing;
                var et = t.IsArray ? t.GetElementType() : Serial.ListElem(t);
                var items = e.EnumerateArray().Select(x => Read(x, et, et.IsValueType ? Activator.CreateInstance(et) : Serial.Create(et), depth + 1)).ToList();
                if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in items) list.Add(x);
                return list;
            }
            if (e.ValueKind != JsonValueKind.Object || depth > 10) return existing;
            var target = existing ?? Serial.Create(t);
            foreach (var f in Serial.Fields(t))
            {
                if (!Supported(f.FieldType)) continue;
                if (!e.TryGetProperty(f.Name, out var v))
                {
                    var old = f.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>().FirstOrDefault(a => e.TryGetProperty(a.oldName, out _));
                    if (old == null) continue;
                    e.TryGetProperty(old.oldName, out v);
                }
                f.SetValue(target, Read(v, f.FieldType, f.GetValue(target), depth + 1));
            }
            return target;
        }
    }

    public static class Resources
    {
        public static Object Load(string path) => EngineHost.LoadResource(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => EngineHost.LoadResource(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => EngineHost.LoadResource(path, typeof(T)) as T;
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { asset = EngineHost.LoadResource(path, type) };
            EngineHost.Pend(r);
            return r;
        }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] int s0, s1, s2, s3;
            internal State(uint a, uint b, uint c, uint d) { s0 = (int)a; s1 = (int)b; s2 = (int)c; s3 = (int)d; }
            internal uint this[int i] => (uint)(i == 0 ? s0 : i == 1 ? s1 : i == 2 ? s2 : s3);
        }
        static uint x, y, z, w;
        static Random()
        {
            var s = Environment.GetEnvironmentVariable("AIRMEN_SEED");
            InitState(int.TryParse(s, out var seed) ? seed : Environment.TickCount);
        }
        public static void InitState(int seed)
        {
            x = (uint)seed; y = x * 1812433253u + 1; z = y * 1812433253u + 1; w = z * 1812433253u + 1;
        }
        public static State state { get => new State(x, y, z, w); set { x = value[0]; y = value[1]; z = value[2]; w = value[3]; } }
        static uint Next() { uint t = x ^ (x << 11); x = y; y = z; z = w; return w = w ^ (w >> 19) ^ t ^ (t >> 8); }
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive > minInclusive) return (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
            return (int)(minInclusive - Next() % (uint)((long)minInclusive - maxExclusive));
        }
        public static Vector3 insideUnitSphere
        {
            get { while (true) { var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } }
        }
        public static Vector2 insideUnitCircle
        {
            get { while (true) { var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } }
        }
        public static Vector3 onUnitSphere
        {
            get { while (true) { var v = insideUnitSphere; if (v.sqrMagnitude > 1e-6f) return v.normalized; } }
        }
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI, a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string method;
        internal object wait;
        internal int kind, stamp;
        internal double until;
        internal bool done;
        internal List<Coroutine> waiters;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> done;
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else done += value; }
            remove { done -= value; }
        }
        internal void Finish()
        {
            isDone = true;
            var d = done; done = null;
            try { d?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }
}
