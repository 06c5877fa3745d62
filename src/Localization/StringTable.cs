using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Rhythm.Core.Localization
{
    /// <summary>
    /// One language's file: <c>key = value</c> lines, UTF-8, <c>#</c> comments. A file and not a
    /// table because translators are not programmers: a .properties file opens in anything and can
    /// be diffed in a pull request, which a compiled resource can't.
    /// </summary>
    public sealed class StringTable
    {
        public string Language { get; }
        public IReadOnlyDictionary<string, string> Strings => _strings;

        // Ordinal on purpose: keys are ids and match case-sensitively like member names.
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.Ordinal);

        public StringTable(string language) => Language = language;

        public static StringTable Parse(string language, string text)
        {
            var table = new StringTable(language);
            // CRLF is normalised first, so a file saved on Windows parses the same; a lone CR is
            // not split on.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Trim means a value cannot keep leading or trailing spaces.
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // eq == 0 means an empty key ("= value"), rejected like a line with no '=' at all.
                if (eq <= 0) throw new FormatException($"{language} line {i + 1}: expected \"key = value\".");
                string key = line.Substring(0, eq).Trim();
                // "\n" in a value is a line break.
                string value = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                // A duplicate key is an error rather than last-one-wins, so a pasted line cannot
                // silently override an earlier translation.
                if (table._strings.ContainsKey(key))
                    throw new FormatException($"{language} line {i + 1}: \"{key}\" is defined twice.");
                table._strings[key] = value;
            }
            return table;
        }

        public static StringTable Load(string language, string path) =>
            Parse(language, File.ReadAllText(path, Encoding.UTF8));

        public bool TryGet(string key, out string value) => _strings.TryGetValue(key, out value);
    }

    /// <summary>
    /// Strings that didn't exist in a language fell back to the English text, so a
    /// half-translated file shipped silently and nobody could tell which strings were missing.
    /// This check lists what is missing, extra or mismatched in a language file.
    /// </summary>
    public static class TranslationCheck
    {
        /// <summary>
        /// Problems with <paramref name="translation"/>, as text, for a test (and for anyone editing
        /// a file by hand) to print: a key present in the reference file that is missing here would
        /// show the player the raw key string, and a key the reference file does not have any more
        /// means a rename or removal happened in one language file but not the other.
        /// </summary>
        public static List<string> Problems(StringTable reference, StringTable translation)
        {
            var report = new List<string>();
            foreach (var pair in reference.Strings)
            {
                // A missing key skips the placeholder check, so each key is reported at most once
                // in this loop.
                if (!translation.TryGet(pair.Key, out var text))
                {
                    report.Add($"{translation.Language}: missing \"{pair.Key}\"");
                    continue;
                }
                // A {name} in one file that is not the same set in the other is a runtime string
                // that prints a literal "{count}" or renders nothing in one language and not the other.
                var a = Localizer.PlaceholdersIn(pair.Value);
                var b = Localizer.PlaceholdersIn(text);
                if (!a.SetEquals(b)) report.Add(
                    $"{translation.Language}: \"{pair.Key}\" placeholders {{{string.Join(", ", b.OrderBy(x => x))}}} should be {{{string.Join(", ", a.OrderBy(x => x))}}}");
            }
            // The second pass finds keys only the translation has; a key in both is not checked
            // again here.
            foreach (var key in translation.Strings.Keys)
                if (!reference.TryGet(key, out _)) report.Add(
                    $"{translation.Language}: \"{key}\" isn't in the English file (renamed or removed?)");
            return report;
        }
    }
}
