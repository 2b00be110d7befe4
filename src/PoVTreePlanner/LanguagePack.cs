/*
 * Parses tab-separated translation files into key-to-text maps, and overlays a candidate
 * translation onto a target only where each entry still fits its baseline text. Read rejects any
 * malformed line by throwing, and Unescape expands backslash escapes. Overlay uses Compatible,
 * which requires matching placeholders and a test format that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PoVTreePlanner
{
    /// <summary>Strict parser and checked overlay for language packs.</summary>
    internal static class LanguagePack
    {
        /// <summary>
        /// Keys are one or more ASCII letters, digits, underscores, dots or hyphens.
        /// </summary>
        private static readonly Regex Key = new Regex("^[a-zA-Z0-9_.-]+$", RegexOptions.Compiled);
        /// <summary>
        /// Matches composite-format placeholders such as {0}, {1,-5} or {2:N0} and captures the
        /// index. The lookarounds skip a placeholder with a doubled brace on either side, such as
        /// {{0}}.
        /// </summary>
        private static readonly Regex Argument = new Regex(@"(?<!\{)\{(\d+)(?:,-?\d+)?(?::[^{}]*)?\}(?!\})", RegexOptions.Compiled);

        internal static string SelectLanguage(string language)
        {
            // Only Korean, in any case and ignoring surrounding spaces, selects korean. Anything
            // else, null included, falls back to english.
            return string.Equals(language?.Trim(), "Korean", StringComparison.OrdinalIgnoreCase) ? "korean" : "english";
        }

        internal static Dictionary<string, string> Read(TextReader reader)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            string line; int count = 0;
            while ((line = reader.ReadLine()) != null)
            {
                ++count;
                if (count == 1) line = line.TrimStart('\uFEFF');
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                int tab = line.IndexOf('\t');
                if (tab < 1) throw new FormatException("Missing translation separator at line " + count);
                string k = line.Substring(0, tab).Trim();
                if (k.StartsWith("@", StringComparison.Ordinal)) k = k.Substring(1);
                if (!Key.IsMatch(k) || result.ContainsKey(k)) throw new FormatException("Invalid or duplicate translation key at line " + count);
                // The text after the first tab is kept untrimmed, so its leading and trailing
                // spaces survive.
                result.Add(k, Unescape(line.Substring(tab + 1)));
            }
            return result;
        }

        /// <summary>
        /// Only \\, \n, \r and \t are accepted. Any other escape, or a trailing lone backslash,
        /// throws FormatException.
        /// </summary>
        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i]; if (c != '\\') { sb.Append(c); continue; }
                if (++i == value.Length) throw new FormatException("Incomplete translation escape.");
                switch (value[i]) { case '\\': sb.Append('\\'); break; case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; case 't': sb.Append('\t'); break; default: throw new FormatException("Unsupported translation escape."); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Blank translations fail. Both texts must use the same multiset of placeholder indices,
        /// so {0} of {1} accepts {1}: {0} but not {0}. Indices above 16 are refused. The test
        /// format passes max+1 zeros, so unbalanced braces throw and fail the check.
        /// </summary>
        internal static bool Compatible(string original, string translated)
        {
            if (string.IsNullOrWhiteSpace(translated)) return false;
            var a = Argument.Matches(original).Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            var b = Argument.Matches(translated).Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            if (!a.SequenceEqual(b)) return false;
            try
            {
                int max = a.Length == 0 ? -1 : a.Max(x => int.Parse(x, CultureInfo.InvariantCulture));
                if (max > 16) return false;
                string.Format(CultureInfo.InvariantCulture, translated, Enumerable.Repeat((object)0, max + 1).ToArray());
                return true;
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        internal static void Overlay(Dictionary<string, string> target, IDictionary<string, string> candidate, IDictionary<string, string> baseline)
        {
            // Keys absent from baseline are ignored. A compatible entry replaces any value already
            // in target.
            foreach (var entry in candidate) { string exact; if (baseline.TryGetValue(entry.Key, out exact) && Compatible(exact, entry.Value)) target[entry.Key] = entry.Value; }
        }
    }
}
