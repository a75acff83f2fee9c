// Stand-in for UnityEngine.PlayerPrefs (Unity is not here): real preferences, kept as JSON in
// <persistentDataPath>/PlayerPrefs.txt, read on first use and written on every change and on Save().
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;   // int, float or string
        static string loadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        // Loads the file once per file path (tests may point persistentDataPath elsewhere).
        static Dictionary<string, object> Values()
        {
            string file = FilePath;
            if (values != null && loadedFrom == file) return values;
            values = new Dictionary<string, object>();
            loadedFrom = file;
            if (!File.Exists(file)) return values;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    foreach (JsonProperty entry in doc.RootElement.EnumerateObject())
                    {
                        JsonElement e = entry.Value;
                        if (e.ValueKind != JsonValueKind.Object) continue;
                        JsonElement type, value;
                        if (!e.TryGetProperty("type", out type) || !e.TryGetProperty("value", out value)) continue;
                        switch (type.GetString())
                        {
                            case "int": values[entry.Name] = value.GetInt32(); break;
                            case "float": values[entry.Name] = value.GetSingle(); break;
                            case "string": values[entry.Name] = value.GetString() ?? ""; break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is FormatException || e is InvalidOperationException)
            {
                // On a damaged file, the entries read before the error stay loaded and the file is
                // not read again. The next write then replaces the file with only those entries.
                Debug.LogWarning("PlayerPrefs: could not read " + file + ": " + e.Message);
            }
            return values;
        }

        static void Write()
        {
            string file = loadedFrom ?? FilePath;
            using (MemoryStream buffer = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writer.WriteStartObject();
                    foreach (KeyValuePair<string, object> pair in values)
                    {
                        writer.WriteStartObject(pair.Key);
                        if (pair.Value is int)
                        {
                            writer.WriteString("type", "int");
                            writer.WriteNumber("value", (int)pair.Value);
                        }
                        else if (pair.Value is float)
                        {
                            writer.WriteString("type", "float");
                            writer.WriteNumber("value", (float)pair.Value);
                        }
                        else
                        {
                            writer.WriteString("type", "string");
                            writer.WriteString("value", (string)pair.Value);
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                string temp = file + ".tmp";
                File.WriteAllBytes(temp, buffer.ToArray());
                File.Move(temp, file, true);
            }
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException("key");
            lock (gate)
            {
                Values()[key] = value;
                // Unity holds changes in memory and writes them on Save or at quit. Here each Set
                // rewrites the file at once.
                Write();
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            if (key == null) return defaultValue;
            lock (gate)
            {
                object value;
                if (Values().TryGetValue(key, out value) && value is T) return (T)value;
                return defaultValue;
            }
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
        public static int GetInt(string key) { return Get(key, 0); }
        public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
        public static float GetFloat(string key) { return Get(key, 0f); }
        public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
        public static string GetString(string key) { return Get(key, ""); }

        public static bool HasKey(string key)
        {
            if (key == null) return false;
            lock (gate) return Values().ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            if (key == null) return;
            lock (gate)
            {
                if (Values().Remove(key)) Write();
            }
        }

        public static void DeleteAll()
        {
            lock (gate)
            {
                Values().Clear();
                Write();
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                Values();
                Write();
            }
        }
    }
}
