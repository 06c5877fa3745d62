namespace Rhythm.Core.Tests;

/// <summary>A temp folder for song folders and databases, deleted after the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("rhythm-tests-").FullName;

    /// <summary>A song folder holding <paramref name="chart"/> as notes.chart and, when given, a song.ini.</summary>
    public string Song(string name, string chart, string? ini = null)
    {
        string folder = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(System.IO.Path.Combine(folder, "notes.chart"), chart);
        if (ini is not null) File.WriteAllText(System.IO.Path.Combine(folder, "song.ini"), "[song]\n" + ini);
        return folder;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class ChartText
{
    /// <summary>
    /// A .chart at resolution 192 and 120 BPM. Each part is a section name and its notes written
    /// "tick:fret" or "tick:fret/sustain", space-separated.
    /// </summary>
    public static string Make(string syncTrack = "0 = B 120000", params (string Section, string Notes)[] parts)
    {
        var text = new System.Text.StringBuilder("[Song]\n{\n  Resolution = 192\n  Name = \"Chart Name\"\n}\n");
        text.Append("[SyncTrack]\n{\n").Append(syncTrack.Replace("; ", "\n")).Append("\n}\n");
        foreach (var (section, notes) in parts)
        {
            text.Append('[').Append(section).Append("]\n{\n");
            foreach (string note in notes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = note.Split(':', '/');
                text.Append($"  {p[0]} = N {p[1]} {(p.Length > 2 ? p[2] : "0")}\n");
            }
            text.Append("}\n");
        }
        return text.ToString();
    }

    /// <summary><paramref name="count"/> notes <paramref name="gap"/> ticks apart, cycling through <paramref name="frets"/>
    /// (each entry one or more fret digits, played as a chord).</summary>
    public static string Pattern(int count, int gap, params string[] frets) =>
        string.Join(" ", Enumerable.Range(0, count).SelectMany(i => frets[i % frets.Length].Select(f => $"{i * gap}:{f}")));
}
