using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rhythm.Core.Localization
{
    /// <summary>
    /// The single place a player-facing string comes from: one lookup, one set of placeholders
    /// and one formatting rule, shared by every theme and every language, and a single
    /// missing-key hook.
    /// </summary>
    public sealed class Localizer
    {
        /// <summary>Fires once per key with no translation in the current language.</summary>
        public Action<string, string> MissingKey;

        readonly StringTable _current;
        readonly StringTable _fallback;
        readonly HashSet<string> _reportedMissing = new HashSet<string>();

        public string Language => _current.Language;

        public Localizer(StringTable current, StringTable fallback = null)
        {
            _current = current;
            // Without a fallback, the current table is its own fallback, so a missing key returns
            // the key itself.
            _fallback = fallback ?? current;
        }

        /// <summary>
        /// Translated text with <c>{name}</c> placeholders filled from <paramref name="args"/>.
        /// Written <c>Get("playlist.limbo", ("name", name))</c> at call sites, which is why the
        /// pairs are a value tuple array: it reads as a list of substitutions, not as code.
        /// </summary>
        public string Get(string key, params (string name, object value)[] args)
        {
            if (!_current.TryGet(key, out var text))
            {
                // The HashSet makes MissingKey fire once per key for this Localizer's life,
                // however often the string is drawn.
                if (_reportedMissing.Add(key)) MissingKey?.Invoke(_current.Language, key);
                if (!_fallback.TryGet(key, out text)) return key;
            }
            // Fallback text is still formatted with the current language's culture, so numbers
            // inside English fallback text use French separators when the language is French.
            return Fill(text, args, _current.Language);
        }

        public string Plural(string key, long count, params (string name, object value)[] args)
        {
            // The plural rule picks the key suffix, so a language file must define both key.one
            // and key.other.
            string suffix = IsOne(_current.Language, count) ? ".one" : ".other";
            var all = new (string name, object value)[args.Length + 1];
            // count is always first; a caller arg also named "count" is never reached, because
            // Fill takes the first matching name.
            all[0] = ("count", count);
            Array.Copy(args, 0, all, 1, args.Length);
            return Get(key + suffix, all);
        }

        /// <summary>
        /// French treats 0 as singular ("0 octet" in French, "0 bytes" in English), which is the
        /// reason these can't just be different English strings: the two languages genuinely
        /// disagree about what singular means, and a language file has to be able to say which
        /// branch to read this number's noun off.
        /// </summary>
        public static bool IsOne(string language, long count) =>
            language == "fr" ? count == 0 || count == 1 : count == 1;

        /// <summary>
        /// <paramref name="text"/> with the <paramref name="args"/> substituted. Values are
        /// formatted for the language (1234 bytes is "1 234 octets" in French, "1,234 bytes" in
        /// English, not the same separator), and every formatted number goes through
        /// <see cref="FontSafe"/>.
        /// </summary>
        public static string Fill(string text, (string name, object value)[] args, string language = "en")
        {
            if (args == null || args.Length == 0) return text;
            var culture = CultureFor(language);
            // Only {identifier} is matched; a placeholder with no matching arg is left as written,
            // braces included.
            return Placeholder.Replace(text, m =>
            {
                string key = m.Groups[1].Value;
                foreach (var (name, value) in args)
                    if (name == key)
                        return value is IFormattable f && value is not Enum
                            ? FontSafe(f.ToString(value is double || value is float ? "N2" : "N0", culture))
                            : value?.ToString() ?? "";
                return m.Value;
            });
        }

        /// <summary>
        /// A number in the right typographic form for the language: French uses a narrow no-break
        /// space as the thousands separator and while many renderers do fine with it, the few that
        /// don't end up printing garbage, so every number this engine draws goes through one place.
        /// </summary>
        public static string FontSafe(string text) => text?.Replace('\u202F', '\u00A0');

        /// <summary>
        /// A number formatted for the language (French uses a comma for the decimal point and a
        /// space for thousands; English the reverse), already <see cref="FontSafe"/>-fixed.
        /// </summary>
        public static string Number(double value, int decimals, string language) =>
            FontSafe(value.ToString("N" + decimals, CultureFor(language)));

        /// <summary>
        /// A 0..1 fraction formatted as a percentage, locale-aware: French puts a space before the
        /// percent sign ("50 %"), English doesn't ("50%").
        /// </summary>
        public static string Percent(double fraction, int decimals, string language)
        {
            string n = Number(fraction * 100.0, decimals, language);
            return language == "fr" ? n + "\u00A0%" : n + "%";
        }

        public static CultureInfo CultureFor(string language)
        {
            // A fixed culture per language, not whatever the machine the engine happens to run on says.
            try { return CultureInfo.GetCultureInfo(language == "fr" ? "fr-CA" : "en-CA"); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Names start with a letter or underscore, so text like "{0}" or "{ x }" is never treated
        /// as a placeholder.
        /// </summary>
        static readonly Regex Placeholder = new Regex(@"\{([a-zA-Z_][a-zA-Z0-9_]*)\}", RegexOptions.Compiled);

        /// <summary>
        /// The <c>{name}</c> placeholders in a string, as a set, for the test that checks a
        /// translation kept every placeholder its reference language has.
        /// </summary>
        public static HashSet<string> PlaceholdersIn(string text) =>
            new HashSet<string>(Placeholder.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value));
    }
}
