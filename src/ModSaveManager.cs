/*
 * Keeps a small set of mod settings in a JSON file and loads it lazily: the first read of Data
 * calls Load, and each property setter writes the file again when its value changes. Load also
 * resets arm3 in the game's own save slots and removes the weapon.arm3 key from Prefs.json. Every
 * read and write failure is caught and logged, and Load assigns a ModSaveData on every path, so
 * Data never returns null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace UltraSlop
{
    /// <summary>
    /// DataContractJsonSerializer reads and writes this type, and the JSON keys are the field
    /// names.
    /// </summary>
    [Serializable]
    public class ModSaveData
    {
        // Default ON: the Lidar arm starts equipped.
        public bool lidarArmEquipped = true;
        // The custom difficulty was picked on the difficulty screen.
        public bool ultraslopDifficultyActive;
    }

    public static class ModSaveManager
    {
        private const string SaveFileName = "UltraSlop_Save.json";
        private static ModSaveData _data;

        /// <summary>
        /// Uses the BepInEx config folder when it is set; otherwise the file goes in the folder
        /// that holds this assembly.
        /// </summary>
        public static string SaveFilePath =>
            Path.Combine(
                !string.IsNullOrEmpty(Paths.ConfigPath)
                    ? Paths.ConfigPath
                    : Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                SaveFileName);
        public static ModSaveData Data
        {
            get
            {
                // Load runs only while _data is still null, so the file is read once per session
                // unless Load is called directly.
                if (_data == null) Load();
                return _data;
            }
        }

        public static bool LidarArmEquipped
        {
            get => Data.lidarArmEquipped;
            set
            {
                // Returning early on an unchanged value avoids a disk write when a caller sets the
                // same value again.
                if (Data.lidarArmEquipped == value) return;
                Data.lidarArmEquipped = value;
                Save();
            }
        }

        public static bool UltraslopDifficultyActive
        {
            get => Data.ultraslopDifficultyActive;
            set
            {
                if (Data.ultraslopDifficultyActive == value) return;
                Data.ultraslopDifficultyActive = value;
                Save();
            }
        }

        public static void Load()
        {
            try
            {
                var path = SaveFilePath;
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    using (var ms = new MemoryStream(bytes))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(ModSaveData));
                        // If the file holds a JSON null, the cast gives null and the defaults are
                        // used.
                        _data = serializer.ReadObject(ms) as ModSaveData ?? new ModSaveData();
                    }
                }
                else
                {
                    // On the first run, the defaults are written out so that the file exists
                    // afterwards.
                    _data = new ModSaveData();
                    Save();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Failed to load mod save: {ex.Message}");
                // The unreadable file is left on disk, and the next setter that changes a value
                // overwrites it with these defaults.
                _data = new ModSaveData();
            }

            // This runs after every Load, including one that failed to read the mod's own file.
            CleanupLegacyVanillaArm3();
        }

        // Strip a stale `arm3 = 1` from vanilla save slots / Prefs.json if a previous
        // version of the mod failed to restore it. Only removes it when set; called from Load().
        public static void CleanupLegacyVanillaArm3()
        {
            try
            {
                var dataPath = Application.dataPath;
                // The game root is the folder that contains the Unity data folder.
                var gameRoot = Directory.GetParent(dataPath)?.FullName;
                if (string.IsNullOrEmpty(gameRoot)) return;

                string savesDir = Path.Combine(gameRoot, "Saves");
                if (Directory.Exists(savesDir))
                {
                    // Only slot folders whose names start with "Slot" are scanned, and a slot
                    // without generalprogress.bepis is skipped.
                    foreach (var d in Directory.GetDirectories(savesDir, "Slot*"))
                    {
                        string f = Path.Combine(d, "generalprogress.bepis");
                        if (!File.Exists(f)) continue;
                        // Each slot has its own try block, so a corrupt slot is logged and the
                        // scan moves on to the next slot.
                        try
                        {
                            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            GameProgressMoneyAndGear p;
                            using (var fs = File.OpenRead(f))
                                p = formatter.Deserialize(fs) as GameProgressMoneyAndGear;
                            // A file that does not deserialize to GameProgressMoneyAndGear, or
                            // whose arm3 is already 0, is never rewritten.
                            if (p != null && p.arm3 != 0)
                            {
                                p.arm3 = 0;
                                using (var fs = File.Create(f))
                                    formatter.Serialize(fs, p);
                                Plugin.Log?.LogInfo("[UltraSlop] Cleaned legacy arm3 from " + f);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning($"[UltraSlop] Failed to clean {f}: {ex.Message}");
                        }
                    }
                }

                // Scrub Preferences/Prefs.json.
                string prefsJson = Path.Combine(gameRoot, "Preferences", "Prefs.json");
                if (File.Exists(prefsJson))
                {
                    string raw = File.ReadAllText(prefsJson, Encoding.UTF8);
                    // The Contains test skips both regex passes for files that have no such key.
                    if (raw.Contains("\"weapon.arm3\""))
                    {
                        // Cheap regex removal: drop the entire `"weapon.arm3": ...,` line.
                        string cleaned = Regex.Replace(raw, @"[ \t]*""weapon\.arm3""\s*:\s*[^,\r\n}]+,\r?\n?", "");
                        // Also handle the (possibly last) entry without trailing comma.
                        cleaned = Regex.Replace(cleaned, @",\s*""weapon\.arm3""\s*:\s*[^}\r\n]+", "");
                        // The first pattern removes an entry followed by a comma, together with
                        // its line break; the second removes a final entry together with the comma
                        // before it. For example, {"a": 1, "weapon.arm3": 1} does not match the
                        // first pattern, because "}" follows the value, and the second turns it
                        // into {"a": 1}. The file is written only when some text was actually
                        // removed.
                        if (cleaned != raw)
                        {
                            File.WriteAllText(prefsJson, cleaned, Encoding.UTF8);
                            Plugin.Log?.LogInfo("[UltraSlop] Cleaned legacy weapon.arm3 from Prefs.json");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Legacy arm3 cleanup failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the target folder when it is missing. If Load has never run, Save writes a
        /// default ModSaveData without assigning _data.
        /// </summary>
        public static void Save()
        {
            try
            {
                var path = SaveFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var ms = new MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(ModSaveData));
                    serializer.WriteObject(ms, _data ?? new ModSaveData());
                    // The serializer output is UTF-8 bytes and is decoded back to a string before
                    // it is written.
                    File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Failed to save mod data: {ex.Message}");
            }
        }
    }
}
