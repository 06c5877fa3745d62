/*
 * Rates small generated charts with DifficultyCalculator and checks that star ratings order parts
 * sensibly, and that note, chord, HOPO, tap and held-note counts follow the chart flags. It also
 * checks that LibraryReport finds rating inversions between difficulties, identical parts and
 * unreadable songs, and that it writes a CSV and a text summary.
 */
using Rhythm.Core.Charts;
using Rhythm.Core.Rating;

namespace Rhythm.Core.Tests;

public class RatingTests
{
    /// <summary>
    /// Loads a chart with one Expert guitar part, plus optional song.ini text, and rates its only
    /// track using the chart's HOPO threshold.
    /// </summary>
    private static DifficultyAttributes Rate(string notes, string ini = "")
    {
        using var dir = new TempDir();
        var chart = ChartLoader.LoadFolder(dir.Song("song", ChartText.Make(parts: ("ExpertSingle", notes)), ini));
        return DifficultyCalculator.Calculate(chart.Tracks[0], chart.HopoThresholdTicks);
    }

    [Fact]
    public void ExpertPartRatesAboveEasyPart()
    {
        using var dir = new TempDir();
        // Tracks[0] is Easy and Tracks[1] is Expert, following the loader's Easy-before-Expert
        // order.
        var chart = ChartLoader.LoadFolder(dir.Song("song", ChartText.Make(parts: new[]
        {
            ("EasySingle", ChartText.Pattern(32, 192, "0", "1")),
            ("ExpertSingle", ChartText.Pattern(128, 48, "0", "2", "13", "4", "1")),
        })));
        var easy = DifficultyCalculator.Calculate(chart.Tracks[0], chart.HopoThresholdTicks);
        var expert = DifficultyCalculator.Calculate(chart.Tracks[1], chart.HopoThresholdTicks);

        Assert.True(expert.StarRating > easy.StarRating, $"{expert.StarRating} <= {easy.StarRating}");
        Assert.True(expert.Technique > easy.Technique && expert.Speed > easy.Speed);
        // Each rating carries its algorithm version, here v2.
        Assert.Equal("v2", expert.Version);
    }

    [Fact]
    public void FasterAndChordedPatternsRateHigher()
    {
        // The same four-fret cycle at 192 and at 96 ticks apart, plus a chord version at 192, so
        // only speed or chord size changes between them.
        var slow = Rate(ChartText.Pattern(64, 192, "0", "2", "1", "3"));
        var fast = Rate(ChartText.Pattern(64, 96, "0", "2", "1", "3"));
        var chords = Rate(ChartText.Pattern(64, 192, "02", "13", "24", "03"));

        Assert.True(fast.StarRating > slow.StarRating, $"{fast.StarRating} <= {slow.StarRating}");
        Assert.True(chords.StarRating > slow.StarRating, $"{chords.StarRating} <= {slow.StarRating}");
    }

    [Fact]
    public void CountsChordsHoposTapsAndHeldNotes()
    {
        // 48-tick gaps are under the 65-tick threshold: 48 (red after green) is a natural HOPO, 96
        // (green after red) too, 144 is toggled off; 384, a strum 240 ticks on, is toggled on; 480 is
        // a tap; 672 a chord (never natural) with a sustain, and 1000 holds a short one.
        var a = Rate("0:0 48:1 96:0 144:1 144:5 384:2 384:5 480:3 480:6 672:0 672:4/192 1000:1/10");

        // The flags at 144, 384 and 480 and the second lane at 672 add no notes: eight ticks give
        // eight notes.
        Assert.Equal(8, a.NoteCount);
        Assert.Equal(1, a.ChordCount);
        Assert.Equal(3, a.HopoCount);
        Assert.Equal(1, a.TapCount);
        // Both the 192-tick sustain at 672 and the 10-tick one at 1000 count as held.
        Assert.Equal(2, a.HeldNoteCount);
        // Notes per second is the note count divided by the drain time.
        Assert.Equal(a.NoteCount / a.DrainSeconds, a.NotesPerSecond, 9);
    }

    [Fact]
    public void LibraryReportFindsViolationsDuplicatesAndFailures()
    {
        using var dir = new TempDir();
        // slow is a two-fret pattern at 192 ticks, and fast adds a chord at 48 ticks.
        string slow = ChartText.Pattern(32, 192, "0", "1"), fast = ChartText.Pattern(96, 48, "0", "3", "12", "4");
        dir.Song("good", ChartText.Make(parts: new[] { ("EasySingle", slow), ("HardSingle", fast), ("ExpertSingle", fast) }),
            "name = Good\nartist = Band\ndiff_guitar = 4\n");
        // Inverted puts the fast pattern on Easy and the slow one on Medium, so Easy rates higher.
        dir.Song("inverted", ChartText.Make(parts: new[] { ("EasySingle", fast), ("MediumSingle", slow) }), "name = Inverted\n");
        // A tempo that isn't a number makes this song fail to load.
        string broken = dir.Song("broken", "[SyncTrack]\n{\n  0 = B fast\n}\n");
        var progress = new List<int>();

        // Progress reports how many songs are done; the lock keeps the list consistent if reports
        // arrive from more than one thread.
        var result = LibraryReport.Run(Library.SongCache.FindSongFolders(dir.Path).ToList(), (done, _) => { lock (progress) progress.Add(done); });

        Assert.Equal(3, result.SongCount);
        // Five rows: three parts from good and two from inverted, with none from the broken song.
        Assert.Equal(5, result.Rows.Count);
        Assert.Equal(3, progress.Max());
        var failure = Assert.Single(result.Failures);
        Assert.Equal(broken, failure.Folder);
        Assert.Contains("\"fast\" is not a number", failure.Error);
        var violation = Assert.Single(result.Violations);
        Assert.Equal((Difficulty.Easy, Difficulty.Medium, "Inverted"), (violation.Lower, violation.Higher, violation.Song));
        // good's Hard and Expert parts use the same fast pattern, so they are reported as a
        // duplicate pair.
        var duplicate = Assert.Single(result.Duplicates);
        Assert.Equal((Difficulty.Hard, Difficulty.Expert), (duplicate.Lower, duplicate.Higher));
        // IniDifficulty comes from diff_guitar in song.ini.
        Assert.Equal(4, result.Rows.Single(r => r.Name == "Good" && r.Difficulty == Difficulty.Expert).IniDifficulty);

        string csv = Path.Combine(dir.Path, "report.csv");
        LibraryReport.WriteCsv(result, csv);
        var lines = File.ReadAllLines(csv);
        Assert.StartsWith("artist,name,charter,format,", lines[0]);
        // A header plus one line for each of the five rows.
        Assert.Equal(6, lines.Length);
        string summary = LibraryReport.Summary(result);
        Assert.Contains("Inverted [Guitar]: Easy", summary);
        Assert.Contains(broken + ": notes.chart can't be read", summary);
    }
}
