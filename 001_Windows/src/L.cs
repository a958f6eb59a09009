/*
 * Loads key-to-text tables from JSON files in a Languages folder and serves lookups through one
 * shared instance. getList scans that folder for the available languages, using each file's
 * "Language" entry as its display name. load and loadDefault replace the table, code and
 * formatting culture, then raise change notifications so bound text refreshes. The indexer falls
 * back to the key itself, and f formats a looked-up string with the loaded culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using norveRio;

namespace BelvoVex
{
    public record LanguageItem(string code, string name)
    {
        /// <summary>
        /// For example, name "English" with code "en-us" gives "English (en-us)".
        /// </summary>
        public string text => $"{name} ({code})";

        public override string ToString() => text;
    }

    // INotifyPropertyChanged event on "Item[]" tells the UI to update everything.
    public class L : INotifyPropertyChanged
    {
        public static L i { get; } = new L();

        public const string defaultCode = "vi-vn";

        public static List<LanguageItem> getList()
        {
            var results = new List<LanguageItem>();
            try
            {
                // If the folder is missing, GetFiles throws, and the catch below returns the list
                // as collected so far, which is empty here; files that fail to parse are logged
                // and skipped.
                foreach (string file in Directory.GetFiles(Path.Combine(wCommon.baseDirectory, "Languages"), "*.json"))
                {
                    if (!wJson.deserializeFile(out Dictionary<string, string> dict, file)) { wLogger.log($"[L] Failed to read a language file. (file={Path.GetFileName(file)})"); continue; }
                    // Lowercasing means "EN-US.json" yields "en-us", the same form as defaultCode.
                    string code = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                    dict.TryGetValue("Language", out string name);
                    results.Add(new LanguageItem(code, name ?? code));
                }
                // Ordinal comparison sorts by the raw characters of the code, regardless of the
                // current culture.
                results.Sort((a, b) => string.Compare(a.code, b.code, StringComparison.Ordinal));
            }
            catch (Exception ex) { wLogger.log(ex, "[L] Failed to list the language files."); }
            return results;
        }

        public string this[string key]
        {
            get
            {
                // A missing key comes back unchanged, so untranslated text shows its key instead
                // of an empty string.
                return map.TryGetValue(key, out string s) ? s : key;
            }
        }

        // The seat PC login screen texts that LoginPreview binds.
        public string seatNumber => this["ClientScreen_PreviewSeatNumber"];
        public string loginField => this["ClientScreen_PreviewLoginField"];
        public string passwordField => this["ClientScreen_PreviewPasswordField"];
        public string loginButton => this["ClientScreen_PreviewLoginButton"];
        public string serverSetting => this["ClientScreen_PreviewServerSetting"];

        /// <summary>
        /// key = "SaveCompleted"
        /// map[key] = "{0} file(s) saved."
        /// args     = 1
        /// result   = "1 file(s) saved."
        /// </summary>
        public string f(string key, params object[] args)
        {
            string format = this[key];
            // string.Format throws when braces are malformed or a placeholder index exceeds args;
            // the raw format is then returned.
            try { return string.Format(culture, format, args); }
            catch (Exception ex) { wLogger.log(ex, $"[L] Bad format string. (key={key})"); return format; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts empty, so lookups made before any load return their keys.
        /// </summary>
        private Dictionary<string, string> map = new Dictionary<string, string>();

        public string code { get; private set; } = "";

        private CultureInfo culture = CultureInfo.InvariantCulture;

        public void loadDefault()
        {
            load(string.IsNullOrEmpty(Global.settings.language) ? defaultCode : Global.settings.language);
        }

        public void load(string code)
        {
            if (tryLoad(code)) return;
            wLogger.log($"[L] Failed to load the language file. (code={code})");
            // If the default also fails, the previously loaded table, code and culture stay in
            // place.
            if (code != defaultCode) tryLoad(defaultCode);
        }

        private bool tryLoad(string code)
        {
            string path = Path.Combine(wCommon.baseDirectory, "Languages", $"{code}.json");
            if (!wJson.deserializeFile(out Dictionary<string, string> dict, path)) return false;
            // The table, code and culture change only after the file has deserialized.
            map = dict;
            this.code = code;
            // GetCultureInfo throws for names it does not recognise; number and date formatting
            // then uses the invariant culture.
            try { culture = CultureInfo.GetCultureInfo(code); }
            catch { culture = CultureInfo.InvariantCulture; }
            // "Item[]" refreshes every indexer binding; the named properties are raised separately
            // below.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            foreach (string name in new[] { nameof(seatNumber), nameof(loginField), nameof(passwordField), nameof(loginButton), nameof(serverSetting) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
