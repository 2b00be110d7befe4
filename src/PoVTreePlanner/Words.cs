/*
 * Loads the plug-in's texts from packs embedded in the assembly. The English pack is read first
 * and the selected language's pack is laid over it, so any key the chosen pack lacks keeps its
 * English text. Get loads the packs on first use and falls back to the key itself for unknown
 * keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PoVTreePlanner
{
    /// <summary>The plug-in's texts in Valheim's language: the English pack, overlaid by the chosen language's pack.</summary>
    internal static class Words
    {
        /// <summary>
        /// Matches one tag with no bracket inside it, so "&lt;b&gt;Iron&lt;/b&gt; Skin" becomes
        /// "Iron Skin".
        /// </summary>
        private static readonly Regex Tag = new Regex("<[^<>]*>", RegexOptions.Compiled);
        private static Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static string Language { get; private set; }

        internal static void RefreshLanguage()
        {
            string language = LanguagePack.SelectLanguage(Localization.instance?.GetSelectedLanguage());
            // Language starts null, so the first call always loads; after that, packs are reread
            // only when the language changes.
            if (language == Language) return;
            Dictionary<string, string> english = Load("english");
            var chosen = new Dictionary<string, string>(english, StringComparer.Ordinal);
            if (language != "english")
            {
                try { LanguagePack.Overlay(chosen, Load(language), english); }
                catch (Exception error) when (error is FormatException || error is IOException)
                {
                    // Language is still recorded after a refusal, so the warning and the failed
                    // load are not repeated until the language changes again.
                    Plugin.WarnOnce("language-" + language, "The " + language + " language pack was refused; using English. " + error.Message);
                }
            }
            // The dictionary is swapped in whole once it is built.
            texts = chosen;
            Language = language;
        }

        private static Dictionary<string, string> Load(string language)
        {
            // A missing pack throws IOException. RefreshLanguage catches this for other languages,
            // but a missing English pack propagates.
            using (Stream stream = typeof(Words).Assembly.GetManifestResourceStream("PoVTreePlanner.Languages." + language + ".txt")
                ?? throw new IOException("The " + language + " language pack is missing."))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return LanguagePack.Read(reader);
        }

        internal static string Get(string key)
        {
            if (Language == null) RefreshLanguage();
            return texts.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>The text without rich-text tags: every label shows plain text.</summary>
        internal static string Plain(string text) => text == null ? "" : Tag.Replace(text, "");
    }
}
