/*
 * Keeps the player's play history in a SQLite database, reached through a small connection
 * wrapper. Opening a file whose user_version is still 0 creates both tables and stamps the schema
 * version; a file at any other version is opened as it is. RecordPlay writes an optional replay
 * blob and then the play row inside one transaction, filling in the record's ReplayId, Checksum
 * and Id as it goes. AllPlays reads rows back by column position in id order, and Replay fetches a
 * single blob by id, so listing plays and loading a replay are separate reads.
 */
using Rhythm.Core.Charts;
using Rhythm.Core.Gameplay;
using Rhythm.Core.Library;

namespace Rhythm.Core.Storage;

/// <summary>
/// The player's history: every play and its replay, in one SQLite file. user_version holds the
/// schema revision, so a newer game can tell an old file from a new one and migrate it.
/// </summary>
public sealed class PlayerDb : IDisposable
{
    /// <summary>
    /// Written to user_version once the schema below exists. SQLite reports 0 for a fresh file,
    /// which is how the constructor tells that a file still needs the schema.
    /// </summary>
    public const int SchemaVersion = 1;

    private const string Schema = """
        -- Each replay's input tape, kept apart from the plays so listing plays never reads the blobs.
        CREATE TABLE replays (
            id INTEGER PRIMARY KEY,
            data BLOB NOT NULL
        );
        -- One row per play; enums are stored by value.
        CREATE TABLE plays (
            id INTEGER PRIMARY KEY,
            played_at_utc INTEGER NOT NULL,
            chart_hash TEXT,
            song_name TEXT,
            song_artist TEXT,
            instrument INTEGER NOT NULL,
            difficulty INTEGER NOT NULL,
            pool INTEGER NOT NULL,
            mods INTEGER NOT NULL,
            completed INTEGER NOT NULL,
            played_ms REAL NOT NULL,
            score INTEGER NOT NULL,
            accuracy REAL NOT NULL,
            great INTEGER NOT NULL,
            ok INTEGER NOT NULL,
            meh INTEGER NOT NULL,
            miss INTEGER NOT NULL,
            overstrums INTEGER NOT NULL,
            pauses INTEGER NOT NULL,
            max_combo INTEGER NOT NULL,
            note_count INTEGER NOT NULL,
            overall_difficulty REAL NOT NULL,
            stars REAL NOT NULL,
            technique REAL NOT NULL,
            speed REAL NOT NULL,
            flow REAL NOT NULL,
            star_version TEXT,
            pp REAL,
            pp_version TEXT,
            game_version TEXT,
            calibration_offset_ms REAL NOT NULL,
            source TEXT,
            replay_id INTEGER REFERENCES replays(id),
            checksum TEXT
        );
        """;

    /// <summary>
    /// Shared by the insert and by AllPlays, so this order fixes both the argument order RecordPlay
    /// passes and the ordinals AllPlays reads: id at 0, then these 33 names at 1 to 33.
    /// </summary>
    private const string Columns =
        "played_at_utc, chart_hash, song_name, song_artist, instrument, difficulty, pool, mods, completed, " +
        "played_ms, score, accuracy, great, ok, meh, miss, overstrums, pauses, max_combo, note_count, " +
        "overall_difficulty, stars, technique, speed, flow, star_version, pp, pp_version, game_version, " +
        "calibration_offset_ms, source, replay_id, checksum";

    /// <summary>
    /// Emits one ? for each comma-separated name in Columns, 33 in all. Adding a column here adds
    /// its placeholder automatically, but RecordPlay's argument list must grow to match.
    /// </summary>
    private static readonly string Insert =
        $"INSERT INTO plays ({Columns}) VALUES ({string.Join(", ", Columns.Split(',').Select(_ => "?"))})";

    private readonly SqliteConnection _connection;

    public PlayerDb(string path)
    {
        _connection = new SqliteConnection(path);
        // Creating the tables and stamping the version commit together, so the file is never
        // marked as version 1 without its tables.
        if (_connection.UserVersion == 0)
        {
            using var transaction = _connection.BeginTransaction();
            _connection.ExecuteScript(Schema);
            _connection.UserVersion = SchemaVersion;
            transaction.Commit();
        }
    }

    /// <summary>
    /// Stores a play and, when it has one, its replay, all or nothing: the replay row first (setting
    /// <see cref="PlayRecord.ReplayId"/>) and the play's checksum over it, then the play row
    /// (setting <see cref="PlayRecord.Id"/>).
    /// </summary>
    public void RecordPlay(PlayRecord play, byte[]? replay)
    {
        using var transaction = _connection.BeginTransaction();
        if (replay is not null)
        {
            // LastInsertRowId is read straight after this insert and before the play insert
            // replaces it, so ReplayId points at this replay row.
            _connection.Execute("INSERT INTO replays (data) VALUES (?)", replay);
            play.ReplayId = _connection.LastInsertRowId;
            // The checksum is computed before the play row is written because it is stored in that
            // row, and it covers the same bytes just saved.
            play.Checksum = play.ComputeChecksum(replay);
        }
        // Arguments follow the order of Columns, and PlayedAtUtc goes in as DateTime ticks. With
        // no replay, the record's existing ReplayId and Checksum are written as they are.
        _connection.Execute(Insert,
            play.PlayedAtUtc.Ticks, play.ChartHash, play.SongName, play.SongArtist, play.Instrument, play.Difficulty,
            play.Pool, play.Mods, play.Completed, play.PlayedMs, play.Score, play.Accuracy, play.Great, play.Ok,
            play.Meh, play.Miss, play.Overstrums, play.Pauses, play.MaxCombo, play.NoteCount, play.OverallDifficulty,
            play.Stars, play.Technique, play.Speed, play.Flow, play.StarVersion, play.Pp, play.PpVersion,
            play.GameVersion, play.CalibrationOffsetMs, play.Source, play.ReplayId, play.Checksum);
        // Read after the play insert, so this is the new plays.id and not the replay's id.
        play.Id = _connection.LastInsertRowId;
        transaction.Commit();
    }

    /// <summary>Every play, oldest first (by id), each field as stored.</summary>
    public List<PlayRecord> AllPlays()
    {
        var plays = new List<PlayRecord>();
        // Because id is selected ahead of Columns, the nth name in Columns is read at ordinal n.
        // Ticks become a UTC DateTime again, and enum columns are cast back from their stored
        // integers. Pp and ReplayId check IsNull first because they are the nullable numeric
        // fields.
        using var r = _connection.Query($"SELECT id, {Columns} FROM plays ORDER BY id");
        while (r.Read())
            plays.Add(new PlayRecord
            {
                Id = r.GetInt64(0), PlayedAtUtc = new DateTime(r.GetInt64(1), DateTimeKind.Utc),
                ChartHash = r.GetString(2), SongName = r.GetString(3), SongArtist = r.GetString(4),
                Instrument = (Instrument)r.GetInt32(5), Difficulty = (Difficulty)r.GetInt32(6),
                Pool = (PpPool)r.GetInt32(7), Mods = (Mods)r.GetInt32(8), Completed = r.GetBoolean(9),
                PlayedMs = r.GetDouble(10), Score = r.GetInt64(11), Accuracy = r.GetDouble(12),
                Great = r.GetInt32(13), Ok = r.GetInt32(14), Meh = r.GetInt32(15), Miss = r.GetInt32(16),
                Overstrums = r.GetInt32(17), Pauses = r.GetInt32(18), MaxCombo = r.GetInt32(19),
                NoteCount = r.GetInt32(20), OverallDifficulty = r.GetDouble(21), Stars = r.GetDouble(22),
                Technique = r.GetDouble(23), Speed = r.GetDouble(24), Flow = r.GetDouble(25),
                StarVersion = r.GetString(26), Pp = r.IsNull(27) ? null : r.GetDouble(27),
                PpVersion = r.GetString(28), GameVersion = r.GetString(29), CalibrationOffsetMs = r.GetDouble(30),
                Source = r.GetString(31), ReplayId = r.IsNull(32) ? null : r.GetInt64(32), Checksum = r.GetString(33),
            });
        return plays;
    }

    /// <summary>The replay's bytes, or null when there is no replay with that id.</summary>
    public byte[]? Replay(long id)
    {
        using var r = _connection.Query("SELECT data FROM replays WHERE id = ?", id);
        // Since id is the primary key, at most one row can match; no row gives null rather than an
        // exception.
        return r.Read() ? r.GetBlob(0) : null;
    }

    public void Dispose() => _connection.Dispose();
}
