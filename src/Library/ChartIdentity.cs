using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rhythm.Core.Library
{
    /// <summary>
    /// What makes two chart files "the same song" for rating and for the leaderboard. This hashes
    /// what actually feeds the numbers: the chart file's bytes and the handful of song.ini
    /// <em>timing</em> tags that scoring reads -- so tag/metadata edits (Genre, Icon) and moving
    /// the folder keep the identity, while a real chart edit or a fixed offset does not.
    /// </summary>
    public static class ChartIdentity
    {
        /// <summary>
        /// Version of the computation itself, folded into every hash: bumping it when the
        /// ingredient list changes makes every cached identity invalid at once (cached hashes go
        /// stale silently otherwise).
        /// </summary>
        public const string HashVersion = "chart-hash-v1";

        /// <summary>
        /// The identity of the chart in <paramref name="folder"/>, or null if there is no readable
        /// chart. Whole-file reads: a megabyte chart hashes in a few milliseconds.
        /// </summary>
        public static string HashFolder(string folder)
        {
            string chart = Charts.ChartLoader.FindChartFile(folder);
            if (chart == null) return null;
            string song = Path.Combine(folder, "song.ini");
            return Hash(File.ReadAllBytes(chart), Charts.SongIni.TryLoad(song));
        }

        /// <summary>
        /// The pure version, for tests: chart bytes plus exactly <see cref="TimingTags"/>,
        /// normalised, read from a song.ini table (null or empty = chart bytes only). Tags are
        /// visited in the fixed <see cref="TimingTags"/> order and a tag the ini lacks is skipped,
        /// so an ini without offset lines hashes exactly like the same chart without a song.ini.
        /// </summary>
        public static string Hash(byte[] chartBytes, Charts.SongIni ini)
        {
            var header = new StringBuilder();
            // The leading NUL and version string separate the header from the chart bytes, and a
            // new HashVersion changes every hash.
            header.Append('\0').Append(HashVersion).Append('\n');
            foreach (string tag in TimingTags)
            {
                // Tag order is fixed by TimingTags, not by the order in the ini file, so
                // reordering song.ini lines keeps the identity.
                string value = Normalize(ini?.Get(tag));
                if (value != null) header.Append(tag).Append('=').Append(value).Append('\n');
            }
            // Input buffer + final block instead of one copied array: chart file + header, hashed
            // in place.
            byte[] headerBytes = Encoding.UTF8.GetBytes(header.ToString());
            using var sha = SHA256.Create();
            // The chart bytes are hashed first and the header last; swapping the order would
            // change every stored hash.
            sha.TransformBlock(chartBytes, 0, chartBytes.Length, null, 0);
            sha.TransformFinalBlock(headerBytes, 0, headerBytes.Length);
            var hex = new StringBuilder(64);
            foreach (byte b in sha.Hash) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        /// <summary>
        /// A value's value, spelled one way: Invariant-parsed doubles re-emitted with round-trip
        /// formatting, lower-cased trimmed words, true/false as 1/0, blank = absent.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (value == null) return null;
            value = value.Trim();
            if (value.Length == 0) return null;
            // Numbers parse with the invariant culture and reprint as "R", so "0", "0.0" and "00"
            // all normalise to "0".
            if (double.TryParse(value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d.ToString("R", CultureInfo.InvariantCulture);
            string lower = value.ToLowerInvariant();
            // true/false become 1/0 here, after the number parse, so "1" and "true" hash alike.
            if (lower == "true") return "1";
            if (lower == "false") return "0";
            return lower;
        }

        /// <summary>The pp pool an instrument's numbers count in (Rhythm: by who holds player 2).</summary>
        public static PpPool Pool(Charts.Instrument instrument, string player2Tag = null)
        {
            switch (instrument)
            {
                case Charts.Instrument.Bass: return PpPool.Bass;
                case Charts.Instrument.Keys: return PpPool.Keys;
                case Charts.Instrument.Rhythm:
                    // Rhythm counts as Bass only when player 2 is tagged "bass" (trimmed, any
                    // case); anything else, null included, counts as Guitar.
                    return string.Equals(player2Tag?.Trim(), "bass", StringComparison.OrdinalIgnoreCase)
                        ? PpPool.Bass : PpPool.Guitar;
                default: return PpPool.Guitar;
            }
        }

        public static readonly string[] TimingTags =
        {
            "delay", "hopo_frequency", "eighthnote_hopo",
            "sustain_cutoff_threshold", "multiplier_note", "star_power_note",
        };
    }
}
