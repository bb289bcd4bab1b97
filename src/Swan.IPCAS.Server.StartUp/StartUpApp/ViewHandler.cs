/*
 * Switches the UI language by merging a /Language/<tag>.xaml resource dictionary into the
 * application resources and saving the tag to Language.json. It also shows a ConfirmDialog for a
 * message. LoadDefLan reads the saved tag, falls back to zh-cn when the file is unreadable or
 * empty, and then calls change.
 */
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.StartUp.Views;
using System;
using System.Windows;

namespace Swan.IPCAS.Server.StartUpApp {
    class ViewHandler {
        public static string Language;

        public static void LoadDefLan() {
            string path = "zh-cn";
            try {
                path = JsonHandler.FromJsonFile<string>("Language.json");
            }
            catch { }
            if (string.IsNullOrEmpty(path)) {
                path = "zh-cn";
            }
            change(path);
        }
        public static void change(string currentLang) {
            string past = ConfigHelper.ReadKey("language");
            ResourceDictionary res = null;
            try {
                // Language caches the tag applied in this process, so asking for the same tag
                // again returns without merging the dictionary a second time.
                if (string.IsNullOrEmpty(Language) || !Language.Equals(currentLang)) {
                    res = Application.LoadComponent(new Uri("/Language/" + currentLang + ".xaml", UriKind.Relative)) as ResourceDictionary;
                }
                else {
                    return;
                }
                if (res != null) {
                    Language = currentLang;
                    // Dictionaries are appended, not replaced. WPF searches merged dictionaries
                    // from last to first, so the newest language wins.
                    Application.Current.Resources.MergedDictionaries.Add(res);
                    JsonHandler.ToJsonFile(Language, "Language.json");
                }
            }
            catch {
            }
        }
        public static bool? Confirm(string message = null) {
            var confirmDialog = new ConfirmDialog(message);

            // Returns true for confirm and false for cancel, as reported by DialogResult.
            return confirmDialog.ShowDialog();
        }
    }
}
