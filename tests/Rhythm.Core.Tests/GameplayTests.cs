/*
 * Plays short Expert guitar charts through the replay engine with scripted fret and strum inputs,
 * then checks the judgements: timing windows, misses and overstrums, HOPO and tap rules, and chord
 * and anchoring rules. It also round-trips a replay through its byte form. Finally, it feeds
 * played states into the difficulty and performance calculators to see how misses and Hard Rock
 * move the total.
 */
using Rhythm.Core.Charts;
using Rhythm.Core.Gameplay;
using Rhythm.Core.Rating;
using static Rhythm.Core.Gameplay.PlayInputKind;

namespace Rhythm.Core.Tests;

public class GameplayTests
{
    private const FretMask G = FretMask.Green, R = FretMask.Red, Y = FretMask.Yellow, B = FretMask.Blue, O = FretMask.Orange;

    // 120 BPM at resolution 192: 384 ticks is one second. At OD 5 the windows are 50, 100 and 150 ms.
    private static (Chart Chart, ScoreState State) Play(string notes, params (double Ms, PlayInputKind Kind, FretMask Frets)[] inputs)
    {
        using var dir = new TempDir();
        var chart = ChartLoader.LoadFolder(dir.Song("song", ChartText.Make(parts: ("ExpertSingle", notes))));
        var replay = new Replay { OverallDifficulty = 5, Inputs = inputs.Select(i => new PlayInput(i.Ms, i.Kind, i.Frets)).ToList() };
        // The engine judges the first track, which is the only part the helper writes.
        var engine = replay.CreateEngine(chart.Tracks[0], chart);
        replay.Play(engine);
        return (chart, engine.State);
    }

    [Fact]
    public void StrumsAreJudgedByTimingAndLateNotesMissed()
    {
        // Notes fall every 1000 ms. Strums 10, 80 and 120 ms off land in the 50, 100 and 150 ms
        // windows (great, ok, meh), and 4000 and 5000 are greats again.
        var (_, s) = Play("0:0 384:0 768:0 1152:0 1536:0 1920:0",
            (-500, Fret, G), (10, Strum, G), (1080, Strum, G), (2120, Strum, G),
            (3500, Strum, G),                               // 3000 has passed: a miss; nothing in reach: an overstrum
            (4000, Strum, G), (5000, Strum, G));

        Assert.Equal((3, 1, 1, 1, 1), (s.Great, s.Ok, s.Meh, s.Miss, s.Overstrums));
        // Points per judgement are 300 for great, 100 for ok and 50 for meh.
        Assert.Equal(3 * 300 + 100 + 50, s.Score);
        // The first three hits make the top combo. The miss at 3000 restarts it, so the last two
        // hits leave it at 2.
        Assert.Equal(3, s.MaxCombo);
        Assert.Equal(2, s.Combo);
    }

    [Fact]
    public void HoposNeedTheComboButTapsDoNot()
    {
        // Green (missed), red and yellow natural HOPOs, orange (missed), then a blue tap.
        var (_, s) = Play("0:0 48:1 96:2 768:4 816:3 816:6",
            (160, Fret, R),                 // green missed, so the combo is 0: no hammer-on
            (170, Strum, R),                // the red HOPO strummed instead
            (255, Fret, Y),                 // combo 1: yellow hammered on
            (2160, Fret, B));               // orange missed, yet the tap is hit by the fret alone

        // Red strummed 45 ms late, yellow hammered 5 ms late and the tap 35 ms late are the three
        // greats, and green and orange are the misses. No strum found nothing to hit, so there are
        // no overstrums.
        Assert.Equal((3, 2, 0), (s.Great, s.Miss, s.Overstrums));
        // Red and yellow are the only consecutive hits.
        Assert.Equal(2, s.MaxCombo);
    }

    [Fact]
    public void ChordsNeedExactFretsAndSingleNotesAllowAnchoring()
    {
        // Green+yellow chord, yellow, open, blue.
        var (_, s) = Play("0:0 0:2 384:2 768:7 1152:3",
            (-100, Fret, G | Y | B), (0, Strum, G | Y | B),         // an extra fret: no chord
            (20, Fret, G | Y), (30, Strum, G | Y),
            (990, Fret, G | Y), (1000, Strum, G | Y),               // green anchored below yellow
            (1990, Fret, 0), (2000, Strum, 0),
            (2990, Fret, B | O), (3000, Strum, B | O),              // a higher fret held: wrong note
            (3010, Fret, B), (3020, Strum, B));

        // The G|Y|B and B|O strums count as overstrums without using up their notes, so the
        // follow-up strums 30 and 20 ms late still hit, and all four notes are greats.
        Assert.Equal((4, 0, 2), (s.Great, s.Miss, s.Overstrums));
    }

    [Fact]
    public void ReplayRoundTripsAndRefusesDamagedBytes()
    {
        var replay = new Replay
        {
            ChartHash = "abc", Instrument = "Bass", Difficulty = "Hard", Mods = Mods.HardRock | Mods.Hidden,
            OverallDifficulty = 7.5, Inputs = { new(12.5, Fret, G | R), new(20, Strum, G | R) },
        };
        byte[] bytes = replay.ToBytes();

        var back = Replay.FromBytes(bytes);

        Assert.Equal((replay.ChartHash, replay.Instrument, replay.Difficulty, replay.Mods, replay.OverallDifficulty),
            (back.ChartHash, back.Instrument, back.Difficulty, back.Mods, back.OverallDifficulty));
        Assert.Equal(replay.Inputs, back.Inputs);
        // Dropping the last byte must fail rather than produce a shorter input list.
        Assert.Throws<InvalidDataException>(() => Replay.FromBytes(bytes[..^1]));
        // Byte 4 is read as the format number, so the error names the unknown format 99.
        bytes[4] = 99;
        Assert.Contains("format 99", Assert.Throws<InvalidDataException>(() => Replay.FromBytes(bytes)).Message);
    }

    [Fact]
    public void PerformanceFallsWithMissesAndRisesWithHardRock()
    {
        // 40 notes 96 ticks (250 ms) apart, above the 65-tick HOPO threshold, so each one needs a
        // strum. Each input pair holds the fret 5 ms early and strums on time.
        string notes = ChartText.Pattern(40, 96, "0", "1", "2");
        var hits = Enumerable.Range(0, 40).SelectMany(i => new[] { (i * 250.0 - 5, Fret, (FretMask)(1 << i % 3)), (i * 250.0, Strum, default(FretMask)) });
        var (chart, clean) = Play(notes, hits.ToArray());
        // Dropping every 20th input from index 1 removes the strums of notes 0, 10, 20 and 30,
        // which gives four misses.
        var (_, missed) = Play(notes, hits.Where((_, i) => i % 20 != 1).ToArray());
        var difficulty = DifficultyCalculator.Calculate(chart.Tracks[0], chart.HopoThresholdTicks);

        // 40 notes and OD 5 match the chart and the helper's replay.
        var full = PerformanceCalculator.Calculate(difficulty, PlayStats.From(clean, 40, 5, Mods.None));
        var partial = PerformanceCalculator.Calculate(difficulty, PlayStats.From(missed, 40, 5, Mods.None));

        Assert.Equal((40, 0), (clean.Great, clean.Miss));
        Assert.Equal(4, missed.Miss);
        Assert.True(partial.Total < full.Total, $"{partial.Total} >= {full.Total}");
        // A play with every note a great matches MaxPerformance at OD 5 to 9 decimal places.
        Assert.Equal(full.Total, PerformanceCalculator.MaxPerformance(difficulty, 5), 9);
        Assert.True(PerformanceCalculator.MaxPerformance(difficulty, 5, Mods.HardRock) > full.Total);
    }
}
