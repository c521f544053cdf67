// Stand-in for Unity's Localization package and the zip utility it ships beside: locales, the
// selected locale, and LocalizedString reading the string table that ships with the launcher
// (Localization/<table>.json: key, then locale code, then text) with smart-string arguments such
// as {name}. Not Unity's code.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier;
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code), name = code };
    }

    public class LocalizedString
    {
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        public string TableReference { get; set; }
        public string TableEntryReference { get; set; }
        public IList<object> Arguments { get; set; }

        public string GetLocalizedString()
        {
            if (!tables.TryGetValue(TableReference, out var table))
            {
                // Tables are read from JSON files beside the executable and stay cached for the
                // life of the process, unlike Unity, which loads string tables as assets; a
                // missing file throws here.
                string file = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Localization", TableReference + ".json");
                tables[TableReference] = table = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));
            }
            string code = LocalizationSettings.SelectedLocale.Identifier.Code;
            if (!table.TryGetValue(TableEntryReference, out var entry) || !entry.TryGetValue(code, out var text))
                return $"No translation found for '{TableEntryReference}' in {TableReference}";
            return Regex.Replace(text, @"\{(\w+)\}", m =>
            {
                foreach (var arg in Arguments ?? new object[0])
                    if (arg is IDictionary d && d.Contains(m.Groups[1].Value)) return d[m.Groups[1].Value]?.ToString();
                return int.TryParse(m.Groups[1].Value, out int i) && Arguments != null && i < Arguments.Count ? Arguments[i]?.ToString() : m.Value;
            });
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
        public void AddLocale(Locale locale) => Locales.Add(locale);
    }

    public static class LocalizationSettings
    {
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static Locale SelectedLocale { get; set; }
    }
}

namespace Unity.SharpZipLib.Utils
{
    public static class ZipUtility
    {
        /// <summary>
        /// The password is ignored here, whereas SharpZipLib uses it to open encrypted entries.
        /// </summary>
        public static void UncompressFromZip(string archivePath, string password, string outFolder)
        {
            using (var zip = ZipFile.OpenRead(archivePath))
                foreach (var entry in zip.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(outFolder, entry.FullName));
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
        }
    }
}
