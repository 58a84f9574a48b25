// Stands in for Unity's PlayerPrefs and JsonUtility. PlayerPrefs keeps float, int and string values in a JSON
// file, at the path in the setting PLAYERPREFS_FILE (by default ~/.config/unity3d/playerprefs.json), read when
// the PlayerLoop starts and written by Save. JsonUtility hands the public fields on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, float> Floats = new Dictionary<string, float>();
            public Dictionary<string, int> Ints = new Dictionary<string, int>();
            public Dictionary<string, string> Strings = new Dictionary<string, string>();
        }

        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        static Store store = new Store();

        static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PLAYERPREFS_FILE");
                return string.IsNullOrEmpty(path) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "playerprefs.json") : path;
            }
        }

        internal static void Load() { store = File.Exists(FilePath) && new FileInfo(FilePath).Length > 0 ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), options) : new Store(); }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(store, options));
        }

        public static float GetFloat(string key, float defaultValue) { return store.Floats.TryGetValue(key, out float value) ? value : defaultValue; }
        public static int GetInt(string key, int defaultValue) { return store.Ints.TryGetValue(key, out int value) ? value : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { return store.Strings.TryGetValue(key, out string value) ? value : defaultValue; }
        public static void SetFloat(string key, float value) { DeleteKey(key); store.Floats[key] = value; }
        public static void SetInt(string key, int value) { DeleteKey(key); store.Ints[key] = value; }
        public static void SetString(string key, string value) { DeleteKey(key); store.Strings[key] = value; }
        public static bool HasKey(string key) { return store.Floats.ContainsKey(key) || store.Ints.ContainsKey(key) || store.Strings.ContainsKey(key); }
        public static void DeleteKey(string key) { store.Floats.Remove(key); store.Ints.Remove(key); store.Strings.Remove(key); }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// System.Text.Json writes public properties as well as public fields. Unity's JsonUtility
        /// writes public and SerializeField fields but never properties.
        /// </summary>
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), options); }
        /// <summary>
        /// Invalid JSON throws JsonException here, where Unity throws ArgumentException.
        /// </summary>
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
    }
}
