/*
 * Reads and writes appSettings entries in the running executable's own configuration file. A
 * caller opens a Configuration with GetConfig and passes it to the other methods. The update
 * methods change values in memory and then save the whole file in Full mode.
 */
using System.Collections.Generic;
using System.Configuration;

namespace BraraVik.Helper
{
    public static class ConfigHelper
    {
        public static Configuration GetConfig()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        public static string GetValue(string settingKey, Configuration config)
        {
            // The settings indexer returns null for a key that is absent, so reading Value then
            // throws a NullReferenceException.
            return config.AppSettings.Settings[settingKey].Value;
        }

        /// <summary>
        /// Sets every pair first and saves only once at the end.
        /// </summary>
        public static void UpdateConfig(List<KeyValuePair<string,string>> items, Configuration config)
        {
            foreach (var item in items)
            {
                SetValue(item.Key, item.Value, config);
            }
            SaveConfig(config);
        }

        public static void UpdateConfig(string settingKey, string value, Configuration config)
        {
            SetValue(settingKey, value, config);
            SaveConfig(config);
        }

        private static void SetValue(string settingKey, string value, Configuration config)
        {
            // Only existing keys can be set, since an absent key gives null here; a null value is
            // stored as an empty string.
            config.AppSettings.Settings[settingKey].Value = value ?? "";
        }

        private static void SaveConfig(Configuration config)
        {
            config.Save(ConfigurationSaveMode.Full);
        }
    }
}
