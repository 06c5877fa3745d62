/*
 * Reads every play from the PlayerDb, indexes the supplied library entries by chart hash, and
 * writes a zip to the caller's stream. The zip holds a README, a plays CSV with one row per play,
 * a charts CSV with one row per part of each played chart the library still has, and optionally
 * each play's raw replay blob. The returned Summary counts plays read, charts found and replays
 * written.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Rhythm.Core.Library;

namespace Rhythm.Core.Storage;

/// <summary>
/// Bundles a player's history for tuning: a zip with the plays as CSV, the ratings of the charts they played,
/// and the replays (an input tape — NO original audio inside).
/// Written to the given stream only.
/// </summary>
public static class TuningExport
{
    public const int FormatVersion = 1;

    /// <param name="library">The game's song entries (ratings per chart). May be empty or null — the charts CSV
    /// will then be left without rows.</param>
    /// <param name="includeReplays">False to send just the numbers (smaller, nothing re-simulatable).</param>
    public static Summary Write(PlayerDb db, IEnumerable<SongEntry>? library, Stream output,
                                string gameVersion, bool includeReplays = true)
    {
        var plays = db.AllPlays();
        // TryAdd keeps the first entry for a repeated hash, and entries without a hash are
        // skipped, so plays on them get no chart rows.
        var charts = new Dictionary<string, SongEntry>();            // the entries the library can still find
        foreach (var entry in library ?? Enumerable.Empty<SongEntry>())
            if (entry.ChartHash is not null) charts.TryAdd(entry.ChartHash, entry);

        // Plays counts every row read, whether or not its chart or replay makes it into the
        // archive.
        var result = new Summary { Plays = plays.Count };
        // leaveOpen: disposing the archive at method end finishes the zip but leaves the output
        // stream open for the caller.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        Text(archive, "README.txt",
            $"Competitive Hero tuning export (format {FormatVersion}), game version {gameVersion}, made {DateTime.UtcNow:o}.\n" +
            "plays.csv: every play with its stats. charts.csv: current ratings of the charts played.\n" +
            "replays/<play_id>.replay: each play's inputs (Rhythm.Core.Gameplay.Replay format).\n" +
            "No file paths or personal details are included.\n");

        // Invariant culture keeps decimals as '.', so numbers never add commas that would split a
        // CSV field.
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        sb.AppendLine("play_id,played_at_utc,chart_hash,song,artist,instrument,difficulty,pool,mods,completed," +
                      "played_ms,score,accuracy,great,ok,meh,miss,overstrums,pauses,max_combo,note_count,od," +
                      "stars,technique,speed,flow,star_version,pp,pp_version,game_version," +
                      "calibration_offset_ms,source,has_replay");
        foreach (var p in plays)
        {
            // "R" round-trips doubles exactly. A null Pp appends nothing, leaving an empty field.
            // Only the song and artist text goes through Csv quoting.
            sb.Append(p.Id).Append(',')
              .Append(p.PlayedAtUtc.ToString("o", ci)).Append(',')
              .Append(p.ChartHash).Append(',').Append(Csv(p.SongName)).Append(',').Append(Csv(p.SongArtist)).Append(',')
              .Append(p.Instrument).Append(',').Append(p.Difficulty).Append(',').Append(p.Pool).Append(',')
              .Append(p.Mods).Append(',').Append(p.Completed ? 1 : 0).Append(',')
              .Append(p.PlayedMs.ToString("0", ci)).Append(',')
              .Append(p.Score).Append(',').Append(p.Accuracy.ToString("R", ci)).Append(',')
              .Append(p.Great).Append(',').Append(p.Ok).Append(',').Append(p.Meh).Append(',')
              .Append(p.Miss).Append(',').Append(p.Overstrums).Append(',').Append(p.Pauses).Append(',')
              .Append(p.MaxCombo).Append(',').Append(p.NoteCount).Append(',')
              .Append(p.OverallDifficulty.ToString("R", ci)).Append(',')
              .Append(p.Stars.ToString("R", ci)).Append(',')
              .Append(p.Technique.ToString("R", ci)).Append(',')
              .Append(p.Speed.ToString("R", ci)).Append(',')
              .Append(p.Flow.ToString("R", ci)).Append(',')
              .Append(p.StarVersion).Append(',')
              .Append(p.Pp?.ToString("R", ci)).Append(',').Append(p.PpVersion).Append(',').Append(p.GameVersion).Append(',')
              .Append(p.CalibrationOffsetMs.ToString("R", ci)).Append(',')
              .Append(p.Source).Append(',').Append(p.ReplayId.HasValue ? 1 : 0).AppendLine();
        }
        Text(archive, "plays.csv", sb.ToString());

        sb.Clear();
        sb.AppendLine("chart_hash,folder_name,song,artist,charter,length_ms,instrument,difficulty,pool,stars,technique,speed,flow,note_count");
        // Distinct hashes are sorted ordinally so the row order is repeatable. Three plays on hash
        // A and one on B, with only A in the library, give Charts = 1 and only A's part rows.
        foreach (var hash in plays.Where(p => p.ChartHash is not null).Select(p => p.ChartHash!).Distinct().Order(StringComparer.Ordinal))
        {
            if (!charts.TryGetValue(hash, out var entry)) continue;
            result.Charts++;
            // One row per part, so a chart with four parts yields four rows sharing its hash. The
            // trailing separator is trimmed so "songs/x/" gives "x" rather than an empty name.
            foreach (var part in entry.Parts)
                sb.Append(hash).Append(',').Append(Csv(Path.GetFileName(entry.Folder.TrimEnd('/', '\\')))).Append(',')
                  .Append(Csv(entry.Name)).Append(',').Append(Csv(entry.Artist)).Append(',').Append(Csv(entry.Charter)).Append(',')
                  .Append(entry.LengthMs.ToString("0", ci)).Append(',')
                  .Append(part.Instrument).Append(',').Append(part.Difficulty).Append(',').Append(part.Pool).Append(',')
                  .Append(part.Stars.ToString("R", ci)).Append(',')
                  .Append(part.Technique.ToString("R", ci)).Append(',')
                  .Append(part.Speed.ToString("R", ci)).Append(',')
                  .Append(part.Flow.ToString("R", ci)).Append(',')
                  .Append(part.NoteCount).AppendLine();
        }
        Text(archive, "charts.csv", sb.ToString());

        if (includeReplays)
            foreach (var p in plays)
            {
                // Plays with no replay id, or whose blob the database returns as null, are
                // skipped, so Replays can be lower than the count of has_replay = 1.
                if (p.ReplayId is null) continue;
                var bytes = db.Replay(p.ReplayId.Value);
                if (bytes is null) continue;
                // The replay bytes are stored uncompressed and written exactly as read from the
                // database.
                using var stream = archive.CreateEntry($"replays/{p.Id}.replay", CompressionLevel.NoCompression).Open();
                stream.Write(bytes, 0, bytes.Length);
                result.Replays++;
            }

        return result;
    }

    private static void Text(ZipArchive zip, string name, string content)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF8Encoding(false) writes no byte-order mark at the start of each text entry.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// Wraps in quotes and doubles inner quotes: He said "hi" becomes "He said ""hi""". Null
    /// becomes an empty, unquoted field.
    /// </summary>
    private static string Csv(string? s) => s is null ? "" : "\"" + s.Replace("\"", "\"\"") + "\"";

    public sealed class Summary
    {
        public int Plays, Charts, Replays;
    }
}
