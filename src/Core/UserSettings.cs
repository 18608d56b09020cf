/*
 * Keeps the panel's UI preferences as indented JSON in the user's roaming application-data folder,
 * under Grasshopper/PilotGH. The first read of Instance loads that file, and later reads return
 * the same object until the process ends. Load falls back to default values when the file is
 * missing, unreadable or deserializes to null. Save creates the folder if needed and overwrites
 * the file. Errors from either are logged and not thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace PilotGH.Core
{
    class UserSettings
    {
        static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Grasshopper", "PilotGH", "settings.json");

        static UserSettings _instance;
        /// <summary>
        /// Changes made through this instance stay in memory until Save is called.
        /// </summary>
        public static UserSettings Instance => _instance ?? (_instance = Load());

        // Settings
        public string Theme { get; set; } = "dark";
        public int FontSize { get; set; } = 13;
        public double PanelRatio { get; set; } = 0.65;
        public bool AnimationEnabled { get; set; } = true;
        public bool ScriptEnabled { get; set; } = true;
        public bool BoldEnabled { get; set; } = true;
        public bool PanelOpen { get; set; } = true;

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Every public property is written, including those still at their initializer
                // defaults.
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception ex) { PilotLog.Write("Settings", "Save error: " + ex.Message); }
        }

        static UserSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Properties missing from the JSON keep their initializer values, because
                    // Json.NET constructs the object first and then sets only the keys it finds.
                    var loaded = JsonConvert.DeserializeObject<UserSettings>(json);
                    if (loaded != null) return loaded;
                }
            }
            catch (Exception ex) { PilotLog.Write("Settings", "Load error: " + ex.Message); }

            return new UserSettings();
        }
    }
}
