// Stand-in for the Unity engine (outside code): the app's small key-value store on disk.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Preferences kept in memory; Save writes them to PlayerPrefs.json under
    /// Application.persistentDataPath, and they are read back from there at first use. They
    /// outlive the scene.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";

        private static Dictionary<string, string> prefs;
        private static string loadedFrom;

        /// <summary>The prefs of the current data folder, read from its file when first needed.</summary>
        private static Dictionary<string, string> Prefs
        {
            get
            {
                var path = Path.Combine(Application.persistentDataPath, FileName);
                if (prefs != null && path == loadedFrom) return prefs;
                loadedFrom = path;
                prefs = new Dictionary<string, string>();
                if (!File.Exists(path)) return prefs;
                try
                {
                    prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? prefs;
                }
                catch (JsonException e)
                {
                    Debug.LogWarning($"[PlayerPrefs] {path} could not be read: {e.Message}");
                }
                return prefs;
            }
        }

        public static string GetString(string key, string defaultValue = "") =>
            Prefs.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value) => Prefs[key] = value;

        /// <summary>Writes every pref to the file.</summary>
        public static void Save()
        {
            var store = Prefs;
            File.WriteAllText(loadedFrom, JsonSerializer.Serialize(store));
        }
    }
}
