/*
 * Loads songs through ChartLoader from temporary folders built with ChartText or NAudio, and
 * checks the parsed notes: frets, sustains, forcing, taps and times in milliseconds. It also
 * covers the song.ini settings that feed the HOPO threshold and which ini keys change a chart's
 * identity hash. Finally, it checks how folder browsing marks song folders and counts them up to a
 * cap.
 */
using NAudio.Midi;
using Rhythm.Core.Charts;
using Rhythm.Core.Library;

namespace Rhythm.Core.Tests;

public class ChartLoadingTests
{
    [Fact]
    public void ChartFolderLoadsNotesTimedThroughTempoAndDelay()
    {
        using var dir = new TempDir();
        // Green+yellow chord (yellow rings 96), open with sustain, a toggled note, a tap after a tempo change.
        string folder = dir.Song("song", ChartText.Make("0 = B 120000; 768 = B 240000",
            ("ExpertSingle", "0:0 0:2/96 192:7/48 384:1 384:5 960:3 960:6"),
            ("EasySingle", "0:0"), ("ExpertDrums", "0:0")), "delay = 100\nartist = Ini Artist\n");

        var chart = ChartLoader.LoadFolder(folder);

        // Tracks come out Easy before Expert, even though the parts were written Expert first.
        Assert.Equal(new[] { Difficulty.Easy, Difficulty.Expert }, chart.Tracks.Select(t => t.Difficulty));
        Assert.True(chart.TryGetTrack(Instrument.Guitar, Difficulty.Expert, out var track));
        var n = track.Notes;
        Assert.Equal(4, n.Count);
        Assert.Equal(FretMask.Green | FretMask.Yellow, n[0].Frets);
        // Only lane 2, yellow, holds a sustain; green in the same chord has none.
        Assert.Equal(new long[] { 0, 0, 96, 0, 0, 0 }, Enumerable.Range(0, Lane.Count).Select(n[0].GetSustainTicks));
        Assert.True(n[1].IsOpen && n[1].Frets == FretMask.None && n[1].GetSustainTicks(Lane.Open) == 48);
        Assert.Equal(NoteForcing.Toggle, n[2].Forcing);
        Assert.True(n[3].IsTap);
        // 768 ticks at 500 ms a beat, 192 more at 250 ms, plus song.ini's 100 ms delay.
        Assert.Equal(new[] { 100.0, 600.0, 1100.0, 2350.0 }, n.Select(x => x.TimeMs));
        // The ini's artist wins. The ini gives no name, so the name below comes from the chart
        // text.
        Assert.Equal("Ini Artist", chart.GetMetadata("artist"));
        Assert.Equal("Chart Name", chart.GetMetadata("name"));
        Assert.Null(chart.GetMetadata("album"));
    }

    [Fact]
    public void MidiFolderLoadsFretsForcingTapsAndCutsShortSustains()
    {
        using var dir = new TempDir();
        string folder = Path.Combine(dir.Path, "midi");
        Directory.CreateDirectory(folder);
        // Format 1 at 480 ticks a beat. Track 0 carries the tempo and track 1 the guitar notes.
        var midi = new MidiEventCollection(1, 480);
        midi.AddTrack();
        midi.AddTrack();
        // 250000 microseconds a beat is 240 BPM, so each 480-tick beat lasts 250 ms.
        midi.AddEvent(new TempoEvent(250000, 0), 0);
        midi.AddEvent(new TextEvent("PART GUITAR", MetaEventType.SequenceTrackName, 0), 1);
        // Adds a note-on to the guitar track, plus its matching note-off placed length ticks
        // later.
        void Note(long tick, int number, int length)
        {
            var on = new NoteOnEvent(tick, 1, number, 100, length);
            midi.AddEvent(on, 1);
            midi.AddEvent(on.OffEvent!, 1);
        }
        Note(0, 96, 480);           // Expert green, held a beat
        Note(480, 97, 100);         // red, shorter than a third of a beat: no sustain
        Note(480, 101, 10);         // forces that red to HOPO
        Note(960, 98, 0); Note(960, 104, 10);     // a yellow tap
        Note(1440, 96, 0); Note(1440, 99, 0); Note(1440, 102, 0);   // a green+blue chord forced to strum
        Note(0, 60, 0);             // Easy green
        // Both tracks end at tick 2000, after the last note.
        foreach (int t in new[] { 0, 1 }) midi.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, 2000), t);
        midi.PrepareForExport();
        MidiFile.Export(Path.Combine(folder, "NOTES.MID"), midi);

        var chart = ChartLoader.LoadFolder(folder);

        // The Expert notes and the single Easy note give two tracks.
        Assert.Equal(2, chart.Tracks.Count);
        Assert.True(chart.TryGetTrack(Instrument.Guitar, Difficulty.Expert, out var track));
        var n = track.Notes;
        Assert.Equal(new[] { FretMask.Green, FretMask.Red, FretMask.Yellow, FretMask.Green | FretMask.Blue }, n.Select(x => x.Frets));
        // The red's 100 ticks fall below a third of a beat (160 of 480), so its sustain drops to
        // 0, while green's full beat is kept.
        Assert.Equal(new long[] { 480, 0 }, new[] { n[0].GetSustainTicks(Lane.Green), n[1].GetSustainTicks(Lane.Red) });
        Assert.Equal(new[] { NoteForcing.None, NoteForcing.ForceHopo, NoteForcing.None, NoteForcing.ForceStrum }, n.Select(x => x.Forcing));
        Assert.Equal(new[] { false, false, true, false }, n.Select(x => x.IsTap));
        // 1440 ticks is three beats at 250 ms each.
        Assert.Equal(750.0, n[3].TimeMs);
    }

    /// <summary>
    /// A nonzero hopo_frequency gives the threshold in ticks as is. With a frequency of 0,
    /// eighthnote_hopo = True yields 97, while eighthnote_hopo = 0 alone leaves 65.
    /// </summary>
    [Theory]
    [InlineData("hopo_frequency = 100", 100)]
    [InlineData("hopo_frequency = 0\neighthnote_hopo = True", 97)]
    [InlineData("eighthnote_hopo = 0", 65)]
    public void HopoThresholdComesFromSongIni(string ini, long expected)
    {
        using var dir = new TempDir();
        string folder = dir.Song("song", ChartText.Make(parts: ("ExpertSingle", "0:0")), ini);
        Assert.Equal(expected, ChartLoader.LoadFolder(folder).HopoThresholdTicks);
    }

    [Fact]
    public void ChartIdentityIgnoresMetadataButNotTiming()
    {
        using var dir = new TempDir();
        string chart = ChartText.Make(parts: ("ExpertSingle", "0:0 192:1"));
        string hash = ChartIdentity.HashFolder(dir.Song("song", chart, "name = A\ndelay = 0\n"));

        // A different name and an added genre leave the hash alone, and delay 0.0 matches delay 0,
        // so delay is compared as a number rather than as text.
        Assert.Equal(hash, ChartIdentity.HashFolder(dir.Song("song", chart, "name = B\ngenre = Rock\ndelay = 0.0\n")));
        Assert.NotEqual(hash, ChartIdentity.HashFolder(dir.Song("song", chart, "name = A\ndelay = 20\n")));
        // A folder that doesn't exist gives null, not an exception.
        Assert.Null(ChartIdentity.HashFolder(Path.Combine(dir.Path, "missing")));
    }

    [Fact]
    public void FolderBrowsingFlagsSongsAndCountsUpToItsCap()
    {
        using var dir = new TempDir();
        string chart = ChartText.Make(parts: ("ExpertSingle", "0:0"));
        dir.Song("b song", chart);
        dir.Song(Path.Combine("pack", "deep song"), chart);
        dir.Song(Path.Combine("pack", "other song"), chart);
        // A dot-prefixed folder, which Children leaves out.
        Directory.CreateDirectory(Path.Combine(dir.Path, ".hidden"));

        var children = FolderBrowsing.Children(dir.Path);

        // A folder holding a chart is a song. pack only holds songs further down, so it isn't one
        // itself.
        Assert.Equal(new[] { ("b song", true), ("pack", false) }, children.Select(c => (c.Name, c.IsSong)));
        Assert.Equal((3, false), FolderBrowsing.CountSongs(dir.Path));
        // With a cap of 2, counting stops at 2 and the flag reports that the cap was reached.
        Assert.Equal((2, true), FolderBrowsing.CountSongs(dir.Path, cap: 2));
    }
}
