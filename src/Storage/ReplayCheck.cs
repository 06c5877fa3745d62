using Rhythm.Core.Gameplay;

namespace Rhythm.Core.Storage;

/// <summary>
/// Re-derives a stored play: does this replay, re-fed to a fresh engine on the chart as it is NOW, reproduce the
/// counts on the run's record? Nothing is re-recorded and the score goes nowhere — it either balances or it doesn't.
/// </summary>
public static class ReplayCheck
{
    /// <param name="songFolder">The chart this play came from (the library entry's folder).</param>
    public static Result Check(PlayRecord play, byte[] replayBytes, string songFolder)
    {
        // A null blob is reported before any parsing, so a play without a replay never reaches the
        // checksum or chart comparison.
        if (replayBytes is null)
            return Fail(Outcome.NoReplay, "this play has no replay");
        // Plays with no stored checksum skip this test and go straight to parsing; only a present
        // checksum that disagrees fails.
        if (play.Checksum is not null && play.ComputeChecksum(replayBytes) != play.Checksum)
            return Fail(Outcome.Tampered, "the stored result or replay was changed after the play");

        // Only InvalidDataException becomes Unreadable; any other exception from parsing
        // propagates to the caller.
        Replay replay;
        try { replay = Replay.FromBytes(replayBytes); }
        catch (InvalidDataException e) { return Fail(Outcome.Unreadable, e.Message); }

        // The same chart, byte for byte. (The library's per-part hashes cover MORE than the notes: scroll-speed,
        // annotation and measure events and the music offset change what the part plays like, and a hash that
        // missed them could show a play on a part that silently recorded something different.)
        string? hash = Library.ChartIdentity.HashFolder(songFolder);
        // All three must agree: the folder as it is now, the hash inside the replay, and the hash
        // on the row. A folder that can't be hashed counts as changed.
        if (hash is null || hash != replay.ChartHash || hash != play.ChartHash)
            return Fail(Outcome.ChartChanged, "the chart in that folder isn't the one this play was on");

        // The chart is loaded only after the hash check, so a folder that hashes differently is
        // never parsed here.
        var chart = Charts.ChartLoader.LoadFolder(songFolder);
        // Instrument and difficulty are stored as names; a name the current enums no longer parse,
        // or a part the chart lacks, is reported as a chart change rather than thrown.
        if (!Enum.TryParse<Charts.Instrument>(replay.Instrument, out var instrument)
            || !Enum.TryParse<Charts.Difficulty>(replay.Difficulty, out var difficulty)
            || !chart.TryGetTrack(instrument, difficulty, out var track))
            return Fail(Outcome.ChartChanged, $"the chart has no {replay.Difficulty} {replay.Instrument} part");

        // A fresh engine per check, so no state from earlier checks or live play leaks into the
        // counters compared below.
        var engine = replay.CreateEngine(track, chart);
        replay.Play(engine);
        var s = engine.State;

        // THE check: every stat the replay tape derived from the recorded inputs versus what the play recorded
        // when it was made. Drift means the chart's notes shifted, the timing curve changed, or the tool's tape
        // no longer matches what the game now credits.
        if (s.Score != play.Score || s.Great != play.Great || s.Ok != play.Ok || s.Meh != play.Meh
            || s.Miss != play.Miss || s.MaxCombo != play.MaxCombo || s.Overstrums != play.Overstrums)
            return Fail(Outcome.Mismatch,
                $"stored {play.Score:N0} ({play.Great}/{play.Ok}/{play.Meh}/{play.Miss}, x{play.MaxCombo}), " +
                $"replay gives {s.Score:N0} ({s.Great}/{s.Ok}/{s.Meh}/{s.Miss}, x{s.MaxCombo})");

        // Verified carries no Detail, so ToString prints just the outcome name.
        return new Result { Outcome = Outcome.Verified };
    }

    /// <summary>
    /// Every failure carries a Detail string; ToString then prints "Outcome: detail".
    /// </summary>
    private static Result Fail(Outcome outcome, string detail) => new() { Outcome = outcome, Detail = detail };

    public enum Outcome
    {
        Verified,      // the replay accounts for every counter on the record
        Mismatch,      // replayed fine, but to different numbers — drift (or a chart change proper)
        Tampered,      // the checksum doesn't match the row/blob: edited after the play
        ChartChanged,  // the chart folder isn't the one this play was recorded on
        NoReplay,      // this play has no replay stored (autoplay runs, old saves)
        Unreadable,    // the blob won't open as a replay at all
    }

    public sealed class Result
    {
        public Outcome Outcome;
        public string? Detail;
        public bool Ok => Outcome == Outcome.Verified;

        public override string ToString() => Detail is null ? Outcome.ToString() : $"{Outcome}: {Detail}";
    }
}
