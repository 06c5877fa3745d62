using System.Globalization;

namespace Rhythm.Core.Charts;

/// <summary>
/// A song folder's song.ini: the metadata shown in the library and the timing tags scoring reads
/// (delay, HOPO frequency, sustain cutoff). Only the [song] section counts; keys are matched
/// without regard to case because charting tools disagree on spelling ("Delay", "delay").
/// </summary>
public sealed class SongIni
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The parsed file, or null when it is missing or can't be read: a song without a
    /// song.ini is still a song, so callers treat null as "no tags".</summary>
    public static SongIni? TryLoad(string path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return null;
            lines = File.ReadAllLines(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        return Parse(lines);
    }

    internal static SongIni Parse(IEnumerable<string> lines)
    {
        var ini = new SongIni();
        bool inSong = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.StartsWith('['))
            {
                inSong = line.Equals("[song]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            int eq = line.IndexOf('=');
            // Lines outside [song], comments and lines without a key are not tags.
            if (!inSong || eq <= 0) continue;
            ini._values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return ini;
    }

    /// <summary>The trimmed value of <paramref name="key"/>, or null when the file lacks it.</summary>
    public string? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>The value as a whole number, or null when it is absent or not a number.</summary>
    public long? GetLong(string key) =>
        long.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : null;

    /// <summary>The value as a number (delays may carry a fraction), or null.</summary>
    internal double? GetDouble(string key) =>
        double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
}
