/*
 * Tests the storage layer from the raw SQLite wrapper up: parameter binding and type
 * round-tripping, statement splitting, the player database's persistence of plays and replay
 * blobs, the tuning-export zip, and replay verification against a chart folder. The Record helper
 * builds a fully populated PlayRecord that the database, export and field-by-field comparison
 * tests share. Each test works inside a TempDir, whose disposal deletes the databases and song
 * folders it created.
 */
using System.IO.Compression;
using Rhythm.Core.Charts;
using Rhythm.Core.Gameplay;
using Rhythm.Core.Library;
using Rhythm.Core.Storage;

namespace Rhythm.Core.Tests;

public class StorageTests
{
    /// <summary>
    /// The great count varies the timestamp (in ticks), score, combo and note count so two records
    /// differ, and great == 1 leaves Pp null so the null path also round-trips; the comma, quotes
    /// and non-ASCII artist exercise CSV escaping.
    /// </summary>
    internal static PlayRecord Record(string? chartHash, int great) => new()
    {
        PlayedAtUtc = new DateTime(2026, 12, 1, 20, 30, 15, DateTimeKind.Utc).AddTicks(great), ChartHash = chartHash,
        SongName = "Song, \"quoted\"", SongArtist = "Ärtist", Instrument = Instrument.Bass, Difficulty = Difficulty.Hard,
        Pool = PpPool.Bass, Mods = Mods.HardRock | Mods.Hidden, Completed = true, PlayedMs = 61234.5, Score = 300L * great,
        Accuracy = 0.987, Great = great, Ok = 2, Meh = 3, Miss = 4, Overstrums = 5, Pauses = 1, MaxCombo = great, NoteCount = great + 9,
        OverallDifficulty = 6.5, Stars = 4.25, Technique = 3.5, Speed = 2.25, Flow = 1.125, StarVersion = "v2",
        Pp = great == 1 ? null : 123.456, PpVersion = "pp-v2", GameVersion = "1.2.3", CalibrationOffsetMs = -12.5, Source = "game",
    };

    [Fact]
    public void ConnectionBindsReadsAndRollsBack()
    {
        using var dir = new TempDir();
        using var db = new SqliteConnection(Path.Combine(dir.Path, "t.db"));
        db.Execute("CREATE TABLE t (a, b, c, d, e, f, g, h, i)");
        // One argument of each bindable kind: null, bool, int, long, float, double, string, byte
        // array and an enum.
        Assert.Equal(1, db.Execute("INSERT INTO t VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
            null, true, 7, 1L << 40, 1.5f, 2.25, "héllo", new byte[] { 1, 0, 2 }, Mods.HardRock));

        using (var r = db.Query("SELECT * FROM t WHERE c = ?", 7))
        {
            Assert.True(r.Read());
            // Values come back in SQLite's storage types: the bool as 1L, integers widened to
            // long, the float as a double, and the enum as its integer (2L for HardRock).
            Assert.Equal(new object?[] { null, 1L, 7L, 1L << 40, 1.5, 2.25, "héllo", new byte[] { 1, 0, 2 }, 2L },
                Enumerable.Range(0, r.FieldCount).Select(r.GetValue));
            Assert.Equal("g", r.GetName(6));
            Assert.False(r.Read());
        }
        Assert.Equal(1, db.Scalar<int>("SELECT count(*) FROM t WHERE g = ?", "héllo"));
        Assert.Null(db.Scalar<string>("SELECT a FROM t"));

        // Disposing the transaction without committing rolls the delete back, so the row survives.
        using (db.BeginTransaction()) db.Execute("DELETE FROM t");
        Assert.Equal(1, db.Scalar<int>("SELECT count(*) FROM t"));
        var e = Assert.Throws<SqliteException>(() => db.Execute("INSERT INTO missing VALUES (1)"));
        Assert.Contains("no such table", e.Message);
        // DateTime is not among the bindable types, so binding it throws before execution.
        Assert.Throws<ArgumentException>(() => db.Execute("SELECT ?", DateTime.Now));

        // A query whose argument can't be bound must still finalize its statement, or closing the
        // connection leaves the database file open.
        Assert.Throws<ArgumentException>(() => db.Query("SELECT ?", DateTime.Now));
        db.Dispose();
        // Lists this process's open descriptors (Linux /proc) and checks none still points at the
        // database file.
        Assert.DoesNotContain(Path.Combine(dir.Path, "t.db"),
            new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Select(f => f.LinkTarget));
    }

    [Fact]
    public void SplitStatementsKeepsQuotedSemicolonsAndDropsComments()
    {
        // Semicolons inside single or double quotes stay in the statement, a "--" comment is
        // dropped up to its newline along with its semicolon, and the empty statement from ";;"
        // disappears.
        Assert.Equal(new[] { "CREATE TABLE a (x)", "INSERT INTO a VALUES ('x;y', \"-- not a comment\")", "SELECT 1" },
            SqliteConnection.SplitStatements("CREATE TABLE a (x); -- a comment; still one\n" +
                "INSERT INTO a VALUES ('x;y', \"-- not a comment\");;\nSELECT 1"));
    }

    [Fact]
    public void PlayerDbRecordsPlaysAndReplaysAndKeepsThem()
    {
        using var dir = new TempDir();
        string path = Path.Combine(dir.Path, "player.db");
        var withReplay = Record("hash-a", 120);
        var without = Record(null, 1);
        byte[] replay = { 9, 8, 7 };
        // Closing before reopening makes the assertions read what was persisted, not in-memory
        // state.
        using (var db = new PlayerDb(path))
        {
            db.RecordPlay(withReplay, replay);
            db.RecordPlay(without, null);
        }

        using var reopened = new PlayerDb(path);
        var plays = reopened.AllPlays();

        Assert.Equal(2, plays.Count);
        // RecordPlay fills in Checksum, Id and ReplayId on the passed record, which the field
        // comparison below relies on.
        Assert.Equal(withReplay.ComputeChecksum(replay), withReplay.Checksum);
        Assert.Null(without.ReplayId);
        // Pairing by position assumes AllPlays returns plays in insertion order.
        foreach (var (expected, actual) in new[] { withReplay, without }.Zip(plays))
            foreach (var field in typeof(PlayRecord).GetFields())
                Assert.Equal(field.GetValue(expected), field.GetValue(actual));
        Assert.Equal(replay, reopened.Replay(withReplay.ReplayId!.Value));
        Assert.Null(reopened.Replay(999));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TuningExportZipsPlaysChartsAndReplays(bool includeReplays)
    {
        using var dir = new TempDir();
        using var db = new PlayerDb(Path.Combine(dir.Path, "player.db"));
        var first = Record("hash-a", 120);
        db.RecordPlay(first, new byte[] { 1, 2, 3 });
        // This chart hash has no library entry, so it yields a play row but no chart row.
        db.RecordPlay(Record("hash-gone", 50), null);
        var played = new SongEntry { ChartHash = "hash-a", Folder = "/songs/Band - Song/", Name = "Song", Parts =
            { new PartRating { Instrument = Instrument.Bass, Difficulty = Difficulty.Hard, Stars = 4.25, NoteCount = 129 },
              new PartRating { Instrument = Instrument.Guitar, Difficulty = Difficulty.Expert, Stars = 5 } } };
        var unplayed = new SongEntry { ChartHash = "hash-b", Folder = "/songs/Other", Parts = { new PartRating() } };
        using var zip = new MemoryStream();

        var summary = TuningExport.Write(db, new[] { played, unplayed }, zip, "1.2.3", includeReplays);

        using var archive = new ZipArchive(new MemoryStream(zip.ToArray()));
        string Text(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("game version 1.2.3", Text("README.txt"));
        var plays = Text("plays.csv").TrimEnd().Split('\n');
        Assert.Equal(3, plays.Length);
        Assert.StartsWith($"{first.Id},2026-12-01T20:30:15.0000120Z,hash-a,\"Song, \"\"quoted\"\"\",\"Ärtist\",Bass,Hard,Bass,", plays[1]);
        var charts = Text("charts.csv").TrimEnd().Split('\n');
        // Only the played song's parts are listed, one row per part, both under hash-a, with the
        // folder's last name and no trailing slash; the unplayed hash-b song is left out.
        Assert.Equal(new[] { "hash-a,\"Band - Song\"", "hash-a,\"Band - Song\"" }, charts.Skip(1).Select(l => string.Join(',', l.Split(',').Take(2))));
        var replays = archive.Entries.Where(e => e.FullName.StartsWith("replays/")).Select(e => e.FullName);
        // Replay entries are named by play Id and exist only for plays that stored a blob.
        Assert.Equal(includeReplays ? new[] { $"replays/{first.Id}.replay" } : Array.Empty<string>(), replays);
        Assert.Equal((2, 1, includeReplays ? 1 : 0), (summary.Plays, summary.Charts, summary.Replays));
    }

    [Fact]
    public void ReplayCheckVerifiesTheRecordAndNamesEachKindOfDrift()
    {
        using var dir = new TempDir();
        // At resolution 192 and 120 BPM, 384 ticks are two beats, so the notes fall at 0, 1000 and
        // 2000 ms.
        string folder = dir.Song("song", ChartText.Make(parts: ("ExpertSingle", "0:0 384:1 768:2")));
        string hash = ChartIdentity.HashFolder(folder)!;
        var replay = new Replay
        {
            ChartHash = hash, Instrument = "Guitar", Difficulty = "Expert", OverallDifficulty = 5,
            // Green and red hit on time, yellow left to pass.
            Inputs = { new(-10, PlayInputKind.Fret, FretMask.Green), new(0, PlayInputKind.Strum, 0),
                       new(990, PlayInputKind.Fret, FretMask.Red), new(1000, PlayInputKind.Strum, 0) },
        };
        byte[] bytes = replay.ToBytes();
        // Matches the inputs: green and red hit (2 greats, 300 each, combo 2), yellow missed.
        var play = new PlayRecord { ChartHash = hash, Score = 600, Great = 2, Miss = 1, MaxCombo = 2 };
        // By default re-signs the checksum for the blob; sign: false keeps the previous checksum
        // so a record edit shows as tampering.
        ReplayCheck.Outcome Check(byte[]? blob, bool sign = true)
        {
            if (sign) play.Checksum = blob is null ? null : play.ComputeChecksum(blob);
            return ReplayCheck.Check(play, blob!, folder).Outcome;
        }

        Assert.Equal(ReplayCheck.Outcome.Verified, Check(bytes));
        play.Great = 3;
        // The checksum no longer matches the edited record.
        Assert.Equal(ReplayCheck.Outcome.Tampered, Check(bytes, sign: false));
        // Re-signed, the record is consistent but disagrees with what replaying the inputs
        // produces.
        Assert.Equal(ReplayCheck.Outcome.Mismatch, Check(bytes));
        Assert.Equal(ReplayCheck.Outcome.NoReplay, Check(null));
        // Dropping the last two bytes leaves a blob that cannot be parsed.
        Assert.Equal(ReplayCheck.Outcome.Unreadable, Check(bytes[..^2]));
        replay.Difficulty = "Easy";
        Assert.Equal(ReplayCheck.Outcome.ChartChanged, Check(replay.ToBytes()));
        // Changing the last note's fret rewrites the chart while play and replay still carry the
        // old hash.
        dir.Song("song", ChartText.Make(parts: ("ExpertSingle", "0:0 384:1 768:3")));
        Assert.Equal(ReplayCheck.Outcome.ChartChanged, Check(bytes));
    }
}
