/*
 * Holds a plugin's per-language metadata and string tables, keyed first by language code and then
 * by entry key. The constructor copies both tables into case-insensitive dictionaries. GetMetadata
 * and GetString share one lookup that tries the requested language, then "en", then returns the
 * caller's fallback. Blank or whitespace-only values count as missing.
 */
using System;
using System.Collections.Generic;

namespace PikiTTS.Plugins
{
    public sealed class PluginManifestText
    {
        /// <summary>
        /// Has no entries, so every lookup on it returns the supplied fallback.
        /// </summary>
        public static PluginManifestText Empty { get; } = new PluginManifestText(null, null);

        private readonly Dictionary<string, Dictionary<string, string>> metadata;
        private readonly Dictionary<string, Dictionary<string, string>> strings;

        public PluginManifestText(
            Dictionary<string, Dictionary<string, string>> metadata,
            Dictionary<string, Dictionary<string, string>> strings)
        {
            this.metadata = Normalize(metadata);
            this.strings = Normalize(strings);
        }

        public string GetMetadata(string languageCode, string key, string fallback)
        {
            return Get(metadata, languageCode, key, fallback);
        }

        public string GetString(string languageCode, string key, string fallback)
        {
            return Get(strings, languageCode, key, fallback);
        }

        private static Dictionary<string, Dictionary<string, string>> Normalize(Dictionary<string, Dictionary<string, string>> source)
        {
            // Language codes compare ignoring case, so source keys differing only by case collapse
            // to the last one enumerated.
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return result;
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> language in source)
            {
                // Each inner table is copied with its own case-insensitive comparer, so "Title"
                // and "title" match.
                result[language.Key] = new Dictionary<string, string>(language.Value, StringComparer.OrdinalIgnoreCase);
            }

            return result;
        }

        private static string Get(
            Dictionary<string, Dictionary<string, string>> source,
            string languageCode,
            string key,
            string fallback)
        {
            string value;
            // Example: if only "en" has Title, GetString("fr", "Title", "x") misses French and
            // returns the English value. If that English value is whitespace, it returns "x".
            if (TryGet(source, languageCode, key, out value) ||
                TryGet(source, "en", key, out value))
            {
                return value;
            }

            return fallback;
        }

        private static bool TryGet(
            Dictionary<string, Dictionary<string, string>> source,
            string languageCode,
            string key,
            out string value)
        {
            Dictionary<string, string> values;
            string localized;
            if (source.TryGetValue(languageCode, out values) &&
                values.TryGetValue(key, out localized) &&
                !string.IsNullOrWhiteSpace(localized))
            {
                value = localized;
                return true;
            }

            // The empty string is never returned from Get, because a false result sends it on to
            // the next language or the fallback.
            value = string.Empty;
            return false;
        }
    }
}
