using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using Common.Logger;

namespace Common.Localization
{
    /// <summary>
    /// Texts of the user interface by key, from the language dictionaries
    /// Localization/Languages/UIStrings_{culture}.xaml. In the client the dictionary it has merged
    /// into the application resources answers (with the brand names filled in); elsewhere, such as
    /// in the service or under Mono without WPF, the same files are read as XML from the assembly,
    /// in the current UI culture's language, else in English. An unknown key answers itself.
    /// </summary>
    public static class DictionaryHelper
    {
        private const string ResourcePrefix = "Common.Localization.Languages.UIStrings_";
        private const string DefaultLanguage = "en-US";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Dictionaries = new ConcurrentDictionary<string, Dictionary<string, string>>();
        private static bool _noWpf;

        public static string TryGetDictionaryLine(string key)
        {
            string line = null;
            if (!_noWpf)
            {
                try
                {
                    line = WpfResources.FindString(key);
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is FileLoadException || ex is TypeLoadException)
                {
                    _noWpf = true;
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry("Exception in DictionaryHelper.TryGetDictionaryLine: " + ex.Message, LogDetailLevel.Trivial);
                }
            }
            if (line == null)
                GetDictionary(FindLanguage(Thread.CurrentThread.CurrentUICulture)).TryGetValue(key, out line);
            if (line == null)
                GetDictionary(DefaultLanguage).TryGetValue(key, out line);
            return line ?? key;
        }

        /// <summary>
        /// The languages that have a dictionary: their own name to their culture code, such as
        /// "Suomi" to "fi-FI".
        /// </summary>
        public static Dictionary<string, string> GetAvalibleLanguageList()
        {
            return GetLanguages().ToDictionary(code => GetDictionary(code).TryGetValue("LanguageName", out var name) ? name : code, code => code);
        }

        private static IEnumerable<string> GetLanguages()
        {
            return typeof(DictionaryHelper).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(ResourcePrefix) && n.EndsWith(".xaml"))
                .Select(n => n.Substring(ResourcePrefix.Length, n.Length - ResourcePrefix.Length - ".xaml".Length));
        }

        /// <summary>
        /// The dictionary of the culture, else of its language ("fi" for "fi-SE"), else English.
        /// </summary>
        private static string FindLanguage(CultureInfo culture)
        {
            var languages = GetLanguages().ToList();
            return languages.FirstOrDefault(l => string.Equals(l, culture.Name, StringComparison.OrdinalIgnoreCase))
                   ?? languages.FirstOrDefault(l => l.StartsWith(culture.TwoLetterISOLanguageName + "-", StringComparison.OrdinalIgnoreCase))
                   ?? DefaultLanguage;
        }

        private static Dictionary<string, string> GetDictionary(string language)
        {
            return Dictionaries.GetOrAdd(language, code =>
            {
                var result = new Dictionary<string, string>();
                using (var stream = typeof(DictionaryHelper).Assembly.GetManifestResourceStream(ResourcePrefix + code + ".xaml"))
                {
                    if (stream == null)
                        return result;
                    var document = new XmlDocument();
                    document.Load(stream);
                    foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>())
                        result[element.GetAttribute("Key", XamlNamespace)] = element.InnerText;
                }
                return result;
            });
        }

        /// <summary>
        /// Kept apart because a method that names a WPF type cannot even be compiled where WPF is
        /// missing: the call above then fails and is caught.
        /// </summary>
        private static class WpfResources
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string FindString(string key)
            {
                return System.Windows.Application.Current?.TryFindResource(key) as string;
            }
        }
    }
}
