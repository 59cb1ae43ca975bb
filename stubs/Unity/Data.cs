// Stand-in for the Unity engine's PlayerPrefs (kept in a file under persistentDataPath) and
// JsonUtility (public and [SerializeField] fields of [Serializable] types, arrays and lists;
// missing keys keep their defaults).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonElement> _values;
        /// <summary>
        /// Prefs live in one JSON file under persistentDataPath. It is read on first use and
        /// written only when Save runs, whereas Unity keeps prefs in each platform's own storage.
        /// </summary>
        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, JsonElement>();
                try
                {
                    if (File.Exists(FilePath))
                        _values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath));
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
                return _values;
            }
        }

        /// <summary>Drops what is in memory, so the next read comes from the file.</summary>
        internal static void Reload() => _values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void SetString(string key, string value) => Values[key] = JsonSerializer.SerializeToElement(value ?? "");
        public static void SetInt(string key, int value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetFloat(string key, float value) => Values[key] = JsonSerializer.SerializeToElement(value);

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = WriterOptions.Encoder, Indented = prettyPrint }))
                WriteObject(writer, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (string.IsNullOrWhiteSpace(json)) return null;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                var target = World.New(type);
                ReadObject(doc.RootElement, target);
                return target;
            }
        }

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in World.SerializedFields(obj.GetType()))
            {
                // Fields holding engine objects are left out of the JSON entirely here, whereas
                // Unity writes such a field as an object carrying the referenced instance's ID.
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type type)
        {
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt32(value)); return; }
            if (type == typeof(float)) { w.WriteRawValue(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { w.WriteNumberValue((double)value); return; }
            if (type.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            var element = ElementType(type);
            if (element != null)
            {
                w.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(w, item, element);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, value ?? World.New(type));
        }

        private static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        private static void ReadObject(JsonElement json, object target)
        {
            foreach (var f in World.SerializedFields(target.GetType()))
            {
                if (!json.TryGetProperty(f.Name, out var value)) continue;
                try { f.SetValue(target, ReadValue(value, f.FieldType, f.GetValue(target))); }
                catch (Exception e) when (e is InvalidOperationException || e is FormatException) { }
            }
        }

        private static object ReadValue(JsonElement json, Type type, object current)
        {
            if (type == typeof(string)) return json.ValueKind == JsonValueKind.String ? json.GetString() : current;
            if (type == typeof(bool)) return json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False ? json.GetBoolean() : current;
            if (type.IsEnum) return Enum.ToObject(type, json.GetInt32());
            if (type == typeof(float)) return json.GetSingle();
            if (type == typeof(double)) return json.GetDouble();
            if (type == typeof(int)) return json.TryGetInt32(out int i) ? i : (int)json.GetDouble();
            if (type == typeof(long)) return json.GetInt64();
            var element = ElementType(type);
            if (element != null)
            {
                if (json.ValueKind != JsonValueKind.Array) return current;
                var items = json.EnumerateArray().Select(e => ReadValue(e, element, null)).ToList();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (json.ValueKind != JsonValueKind.Object || typeof(Object).IsAssignableFrom(type)) return current;
            var target = current ?? World.New(type);
            ReadObject(json, target);
            return target;
        }
    }
}
