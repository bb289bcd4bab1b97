using System.Configuration;

namespace Swan.IPCAS.Server.StartUpApp {
    public class ConfigHelper {
        public static string ReadKey(string key) {
            Configuration cfa = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationElement kvconfig = cfa.AppSettings.Settings[key];
            if (kvconfig != null)
                return kvconfig.Value.ToString();
            return "";
        }
        public static void SetKey(string key, string value = "") {
            Configuration cfa = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            cfa.AppSettings.Settings[key].Value = value;
            cfa.Save();
        }
    }
}
