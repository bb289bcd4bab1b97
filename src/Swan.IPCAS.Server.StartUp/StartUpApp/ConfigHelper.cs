/*
 * Reads and writes appSettings entries in the executable's own config file. The file is reopened
 * on every call, so each read sees the last save. ReadKey returns an empty string for a missing
 * key.
 */
using System.Configuration;

namespace Swan.IPCAS.Server.StartUpApp {
    public class ConfigHelper {
        public static string ReadKey(string key) {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationElement kvconfig = config.AppSettings.Settings[key];
            if (kvconfig != null)
                return kvconfig.Value;
            return "";
        }
        public static void SetKey(string key, string value = "") {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist in appSettings, because the indexer yields null for
            // unknown keys.
            config.AppSettings.Settings[key].Value = value;
            config.Save();
        }
    }
}
