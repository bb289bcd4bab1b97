/*
 * Stores the UI language in the exe config's language key and applies it by merging
 * Language/<tag>.xaml into the application resources. Init applies the stored tag at startup.
 * SetLanguage applies a new tag and saves it, and skips the work when the tag already matches.
 */
using System;
using System.Windows;

namespace Swan.IPCAS.Server.StartUpApp
{
    class XamlLanguageConfigHelper
    {
        public static string key = "language";
        public static string uriFormat = "Language/{0}.xaml";
        public static void Init()
        {
            var language = ConfigHelper.ReadKey(key);
            var uri = string.Format(uriFormat, language);
            // The cast throws if the loaded root is not a ResourceDictionary, so the null check
            // only covers a null load.
            var res = (ResourceDictionary)Application.LoadComponent(new System.Uri(uri, UriKind.Relative));
            if (res != null)
            {
                Application.Current.Resources.MergedDictionaries.Add(res);
            }
        }
        public static void SetLanguage(string languageTag)  //格式 “en-UK”，在资源文件夹下为名“en-uk.xaml” 
        {
            var language = ConfigHelper.ReadKey(key);
            // The comparison is exact and case-sensitive: a stored "en-us" versus a requested
            // "en-US" still reloads.
            if (language == languageTag) return;

            var uri = string.Format(uriFormat, languageTag);
            var res = (ResourceDictionary)Application.LoadComponent(new System.Uri(uri, UriKind.Relative));
            if (res != null)
            {
                Application.Current.Resources.MergedDictionaries.Add(res);
                ConfigHelper.SetKey(key, languageTag);
            }
        }
    }
}
