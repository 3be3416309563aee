using System;
using System.Configuration;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraraVik.Tests
{
    /// <summary>
    /// The program reads its settings from the running exe's config, which under the test host is
    /// the host's: Reset writes the program's App.config settings there, with the changes given.
    /// </summary>
    internal static class TestConfig
    {
        public static void Reset(params string[] keyValuePairs)
        {
            ExeConfigurationFileMap programFile = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraraVik.exe.config") };
            Configuration program = ConfigurationManager.OpenMappedExeConfiguration(programFile, ConfigurationUserLevel.None);
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (KeyValueConfigurationElement setting in program.AppSettings.Settings)
            {
                config.AppSettings.Settings.Remove(setting.Key);
                config.AppSettings.Settings.Add(setting.Key, setting.Value);
            }
            for (int i = 0; i < keyValuePairs.Length; i += 2)
            {
                config.AppSettings.Settings[keyValuePairs[i]].Value = keyValuePairs[i + 1];
            }
            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static string Get(string key)
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key].Value;
        }
    }
}
