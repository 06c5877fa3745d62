using System;
using System.Linq;

namespace Rhythm.Core.Library
{
    /// <summary>
    /// Comparing the version strings Clone Hero engines report: "2.1", optionally a "v" prefix or
    /// a letter appended ("2.1.0", "1.8.1f2"). This is a selection criterion, so it lives in one
    /// place, tested, instead of being re-typed beside each scan.
    /// </summary>
    public static class GameVersions
    {
        /// <summary>
        /// True if `version` is at least `minimum`. No minimum = true. A missing or unreadable
        /// version string is false; an unreadable minimum is true.
        /// </summary>
        public static bool IsAtLeast(string version, string minimum)
        {
            if (string.IsNullOrWhiteSpace(minimum)) return true;
            var v = Parse(version);
            var m = Parse(minimum);
            // The unreadable-version check runs before the minimum's, so an unreadable version
            // fails even against an unreadable minimum.
            if (v == null) return false;          // absent or unreadable
            if (m == null) return true;
            for (int i = 0; i < Math.Max(v.Length, m.Length); i++)
            {
                // Missing pieces count as 0, so "3.0" equals "3.0.0"; equal versions return true.
                int a = i < v.Length ? v[i] : 0, b = i < m.Length ? m[i] : 0;
                if (a != b) return a > b;
            }
            return true;
        }

        /// <summary>
        /// "2.1.0" → [2,1,0], tolerant of a "v" prefix and appended letters ("1.8.1f2" → 1,8,1);
        /// "3.0" and "3.0.0" compare equal. Null if there is no leading digit at all or a piece
        /// doesn't parse.
        /// </summary>
        public static int[] Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            var s = version.Trim().TrimStart('v', 'V');
            // Only the leading digits-and-dots run is kept: "v1.8.1f2" gives "1.8.1" and the f2
            // suffix is ignored. Outer dots are trimmed.
            var digits = new string(s.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
            if (digits.Length == 0) return null;
            // An empty piece from "1..2" fails TryParse and becomes -1, so the whole version reads
            // as null; so does a piece too large for int.
            return digits.Split('.').Select(d => int.TryParse(d, out var n) ? n : -1).ToArray()
                is var parts && parts.All(n => n >= 0) ? parts : null;
        }
    }
}
