/*
 * Rates every non-empty track of every chart folder in parallel, then checks the ratings against
 * each other and renders them. Run loads each folder and builds one Row per track, holding its
 * attributes, its song.ini rating, a note signature and its peak density. It sorts the rows,
 * compares every pair of difficulties within a song and instrument, and correlates Expert guitar
 * stars with the song.ini ratings. WriteCsv and Summary only read the Result that Run returns, so
 * they come after it.
 */
using System.Globalization;
using System.Text;
using Rhythm.Core.Charts;

namespace Rhythm.Core.Rating;

/// <summary>
/// Rates every chart in a folder tree and reports what the numbers say. There is no ground truth
/// for a difficulty star rating, so the report's job is to surface problems: inconsistent
/// charters, absurd values and the outliers worth a manual listen.
/// </summary>
public static class LibraryReport
{
    /// <summary>The window peak note density is measured over, in milliseconds.</summary>
    public const double PeakWindowMs = 3000.0;

    // Which song.ini key carries a difficulty's charter ratings.
    private static readonly Dictionary<Instrument, string> IniKeys = new()
    {
        [Instrument.Guitar] = "diff_guitar", [Instrument.GuitarCoop] = "diff_guitar_coop",
        [Instrument.Rhythm] = "diff_rhythm", [Instrument.Bass] = "diff_bass",
        [Instrument.Keys] = "diff_keys",
    };

    /// <summary>
    /// Returns once every folder has been handled or the token cancels. A folder that throws while
    /// loading or rating lands in Failures with its exception message instead of stopping the run.
    /// </summary>
    public static Result Run(IReadOnlyList<string> folders, Action<int, int>? progress = null,
        CancellationToken cancel = default)
    {
        // Wall-clock start, so that Elapsed covers the parallel rating and the checks that follow
        // it.
        var started = DateTime.UtcNow;
        // Concurrent bags because workers add rows at the same time; their order is arbitrary
        // until the sort below.
        var rows = new System.Collections.Concurrent.ConcurrentBag<Row>();
        var failures = new System.Collections.Concurrent.ConcurrentBag<(string Folder, string Error)>();
        // Shared across workers and only changed through Interlocked, so progress reports a count
        // that rises by one for each folder.
        int done = 0;

        Parallel.ForEach(folders,
            new ParallelOptions { CancellationToken = cancel, MaxDegreeOfParallelism = Environment.ProcessorCount },
            folder =>
            {
                try
                {
                    var chart = ChartLoader.LoadFolder(folder);
                    // May be null when the folder has no usable song.ini, and the null-conditional
                    // read below then yields no charter rating.
                    var ini = SongIni.TryLoad(Path.Combine(folder, "song.ini"));
                    // The chart file's extension without the dot, or an empty string when no chart
                    // file is found.
                    string format = Path.GetExtension(ChartLoader.FindChartFile(folder) ?? "").TrimStart('.');

                    foreach (var track in chart.Tracks)
                    {
                        // Tracks with no notes get no row, so they never take part in the ordering
                        // checks or the CSV.
                        if (track.Notes.Count == 0) continue;
                        // A negative value from the ini is kept out of IniDifficulty by the
                        // pattern below, so it counts the same as an absent rating.
                        long? iniRating = ini?.GetLong(IniKeys[track.Instrument]);
                        rows.Add(new Row
                        {
                            Folder = folder,
                            Artist = chart.GetMetadata("artist") ?? "",
                            Name = chart.GetMetadata("name") is { Length: > 0 } n ? n : Path.GetFileName(folder),
                            Charter = chart.GetMetadata("charter") ?? "", Format = format,
                            Instrument = track.Instrument, Difficulty = track.Difficulty,
                            Attributes = DifficultyCalculator.Calculate(track, chart.HopoThresholdTicks),
                            IniDifficulty = iniRating is >= 0 ? (int?)iniRating : null,
                            NoteSignature = Signature(track), PeakNps = PeakDensity(track),
                        });
                    }
                }
                catch (Exception e)
                {
                    failures.Add((folder, e.Message));
                }
                // Runs after both success and failure, so the first number reaches folders.Count
                // when the run is not cancelled; it is invoked from worker threads.
                progress?.Invoke(Interlocked.Increment(ref done), folders.Count);
            });

        // The sort gives a deterministic order despite the parallel load: artist, then name (both
        // case-insensitive), then instrument, with the hardest difficulty first.
        var result = new Result
        {
            SongCount = folders.Count,
            Rows = rows.OrderBy(r => r.Artist, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(r => r.Instrument).ThenByDescending(r => r.Difficulty).ToList(),
            Failures = failures.OrderBy(f => f.Folder).ToList(),
        };

        // A lower difficulty must rate below a higher one of the same song and instrument. Two that
        // rate the same are only a violation when their notes are not identical: charters do copy a
        // chart between difficulties, and one that matches warps no more than the other.
        foreach (var group in result.Rows.GroupBy(r => (r.Folder, r.Instrument)))
        {
            // Every pair is compared, not just neighbours: with Easy, Medium and Hard that makes
            // three pairs, so one out-of-place difficulty can yield two violations.
            var ordered = group.OrderBy(r => r.Difficulty).ToList();
            for (int i = 0; i < ordered.Count; i++)
            for (int k = i + 1; k < ordered.Count; k++)
            {
                // Equal signatures make the pair a duplicate whatever its stars, so a copied chart
                // is never counted as a violation.
                if (ordered[i].NoteSignature == ordered[k].NoteSignature)
                    result.Duplicates.Add(new Duplicate { Song = Label(ordered[i]), Instrument = group.Key.Instrument,
                        Lower = ordered[i].Difficulty, Higher = ordered[k].Difficulty });
                else if (ordered[i].Attributes.StarRating >= ordered[k].Attributes.StarRating)
                    result.Violations.Add(new Violation { Song = Label(ordered[i]), Instrument = group.Key.Instrument,
                        Lower = ordered[i].Difficulty, Higher = ordered[k].Difficulty,
                        LowerStars = ordered[i].Attributes.StarRating, HigherStars = ordered[k].Attributes.StarRating });
            }
        }

        // Only Expert guitar rows that have an ini rating, which is the only pairing the summary
        // reports a correlation for.
        var pairs = result.Rows.Where(r => r.Instrument == Instrument.Guitar && r.Difficulty == Difficulty.Expert
            && r.IniDifficulty is not null).Select(r => (r.Attributes.StarRating, (double)r.IniDifficulty!.Value)).ToList();
        result.IniPairs = pairs.Count;
        // With fewer than five pairs SpearmanVsIni stays null, and Summary prints the pair count
        // instead of a correlation.
        if (pairs.Count >= 5)
            result.SpearmanVsIni = Spearman(pairs.Select(p => p.StarRating).ToArray(), pairs.Select(p => p.Item2).ToArray());
        result.Elapsed = DateTime.UtcNow - started;
        return result;
    }

    // Covers everything the calculator scores, not just the buttons: two versions of a song with
    // the same buttons and different sustain or forcing rate differently, and must not report as
    // identical charts.
    private static ulong Signature(NoteTrack track)
    {
        // FNV-1a 64-bit: the offset basis here and the prime in Mix, fed one byte at a time with
        // the lowest byte first.
        ulong h = 14695981039346656037UL;
        static void Mix(long v, ref ulong h)
        {
            for (int i = 0; i < 8; i++) { h ^= (byte)(v >> (8 * i)); h *= 1099511628211UL; }
        }
        foreach (var n in track.Notes)
        {
            Mix(n.Tick, ref h);
            // Packs the fret bits into the low byte, the open flag at bit 8, the tap flag at bit 9
            // and the forcing value from bit 10 up, so each of these changes the hash.
            Mix((byte)n.Frets | (n.IsOpen ? 0x100L : 0) | (n.IsTap ? 0x200L : 0) | ((long)(byte)n.Forcing << 10), ref h);
            // Every lane's sustain is mixed, including zeros, so a sustain moving between lanes
            // changes the signature.
            for (int l = 0; l < Lane.Count; l++) Mix(n.GetSustainTicks(l), ref h);
        }
        // Mixing the count last sets apart tracks whose notes hash alike but differ in how many
        // there are.
        Mix(track.Notes.Count, ref h);
        return h;
    }

    public static string Label(Row r) =>
        string.IsNullOrEmpty(r.Artist) ? r.Name : $"{r.Artist} - {r.Name}";

    /// <summary>
    /// Sliding window over notes that must be sorted by TimeMs. Example: notes at 0, 1000, 2000 and
    /// 3000 ms. At the last note, left advances past 0 because the span reaches 3000, which leaves
    /// three notes and 1.0 nps. An empty track returns 0.
    /// </summary>
    public static double PeakDensity(NoteTrack track)
    {
        var notes = track.Notes; int best = 0, left = 0;
        for (int right = 0; right < notes.Count; right++)
        {
            while (notes[right].TimeMs - notes[left].TimeMs >= PeakWindowMs) left++;
            // The left index never passes the right one, because a note's span to itself is 0, so
            // the window always holds at least one note.
            best = Math.Max(best, right - left + 1);
        }
        return best / (PeakWindowMs / 1000.0);
    }

    public static void WriteCsv(Result result, string path)
    {
        // Text fields are quoted with inner quotes doubled, so commas in artist, name or folder
        // stay within their column; format, instrument and difficulty go unquoted.
        static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        // Invariant culture keeps a dot as the decimal separator, so numbers cannot collide with
        // the comma delimiter.
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Column order must match the Append chain below one for one.
        sb.AppendLine("artist,name,charter,format,instrument,difficulty,stars,technique,speed,flow,notes,chords,hopos,taps,seconds,nps,hardest_section_s,ini_difficulty,version,folder,peak_nps,held_notes");
        foreach (var r in result.Rows)
        {
            var a = r.Attributes;
            sb.Append(Q(r.Artist)).Append(',').Append(Q(r.Name)).Append(',').Append(Q(r.Charter)).Append(',')
              .Append(r.Format).Append(',').Append(r.Instrument).Append(',').Append(r.Difficulty).Append(',')
              .Append(a.StarRating.ToString("F2", ci)).Append(',').Append(a.Technique.ToString("F2", ci)).Append(',')
              .Append(a.Speed.ToString("F2", ci)).Append(',').Append(a.Flow.ToString("F2", ci)).Append(',')
              .Append(a.NoteCount).Append(',').Append(a.ChordCount).Append(',').Append(a.HopoCount).Append(',')
              .Append(a.TapCount).Append(',').Append(a.DrainSeconds.ToString("F1", ci)).Append(',')
              .Append(a.NotesPerSecond.ToString("F2", ci)).Append(',').Append((a.HardestSectionMs / 1000.0).ToString("F1", ci)).Append(',')
              .Append(r.IniDifficulty?.ToString(ci) ?? "").Append(',').Append(a.Version).Append(',')
              .Append(Q(r.Folder)).Append(',').Append(r.PeakNps.ToString("F2", ci)).Append(',')
              .Append(a.HeldNoteCount).AppendLine();
        }
        // Overwrites any existing file at path.
        File.WriteAllText(path, sb.ToString());
    }

    public static string Summary(Result result)
    {
        var sb = new StringBuilder();
        // Sorted hardest first; the easiest list reads this same list backwards.
        var perSong = result.Rows.Where(r => r.Instrument == Instrument.Guitar && r.Difficulty == Difficulty.Expert)
            .OrderByDescending(r => r.Attributes.StarRating).ToList();

        // Counts distinct song and instrument pairs among the rated rows, the same grouping the
        // consistency check uses.
        int groups = result.Rows.Select(r => (r.Folder, r.Instrument)).Distinct().Count();
        sb.AppendLine($"Difficulty report, calculator {result.Version}");
        sb.AppendLine($"{result.SongCount} songs, {result.Rows.Count} tracks rated, {result.Failures.Count} failed to load, in {result.Elapsed.TotalSeconds:F1} s");
        sb.AppendLine();

        sb.AppendLine("CONSISTENCY (a lower difficulty must rate below a higher one of the same song)");
        sb.AppendLine($"  {result.Violations.Count} violations across {groups} song/instrument groups" +
                      (result.Violations.Count == 0 ? " - every song's difficulties are in order." : ":"));
        // Worst inversion first, by how far the lower difficulty's stars exceed the higher one's;
        // capped at 30 lines.
        foreach (var v in result.Violations.OrderByDescending(v => v.LowerStars - v.HigherStars).Take(30))
            sb.AppendLine($"  {v.Song} [{v.Instrument}]: {v.Lower} {v.LowerStars:F2} >= {v.Higher} {v.HigherStars:F2}");
        if (result.Violations.Count > 30)
            sb.AppendLine($"  ... and {result.Violations.Count - 30} more (see the CSV)");
        if (result.Duplicates.Count > 0)
        {
            sb.AppendLine($"  Not counted: {result.Duplicates.Count} pairs of difficulties with identical notes (the charter copied the chart):");
            foreach (var d in result.Duplicates.Take(20))
                sb.AppendLine($"    {d.Song} [{d.Instrument}]: {d.Lower} = {d.Higher}");
            if (result.Duplicates.Count > 20) sb.AppendLine($"    ... and {result.Duplicates.Count - 20} more");
        }
        sb.AppendLine();

        sb.AppendLine("LOOSE REFERENCE: song.ini diff_guitar vs Expert guitar stars");
        // A value of 0 also appears when either side has all-equal values, because Spearman
        // returns 0 in that case.
        sb.AppendLine(result.SpearmanVsIni is { } rho
            ? $"  Rank correlation {rho:F2} over {result.IniPairs} songs (1 = same order, 0 = unrelated). Charter ratings are unreliable; treat as a sanity check only."
            : $"  Not enough songs with diff_guitar set ({result.IniPairs}).");
        sb.AppendLine();

        // Local function that writes into the shared builder, so each list appears where it is
        // called.
        void List(string title, IEnumerable<Row> rows)
        {
            sb.AppendLine(title);
            foreach (var r in rows)
            {
                var a = r.Attributes;
                sb.AppendLine($"  {a.StarRating,5:F2}*  (tech {a.Technique:F2} / speed {a.Speed:F2} / flow {a.Flow:F2}, {a.NotesPerSecond:F1} nps)  {Label(r)}");
            }
            sb.AppendLine();
        }
        List("HARDEST 20 (Expert guitar)", perSong.Take(20));
        List("EASIEST 10 (Expert guitar)", perSong.AsEnumerable().Reverse().Take(10));

        if (result.Failures.Count > 0)
        {
            sb.AppendLine("FAILED TO LOAD");
            foreach (var (folder, error) in result.Failures.Take(30)) sb.AppendLine($"  {folder}: {error}");
        }
        return sb.ToString();
    }

    // Ties get the average of their ranks, which is what keeps the statistic honest on the
    // quantised ratings the calculator produces.
    private static double Spearman(double[] x, double[] y)
    {
        // The Pearson correlation of the two rank arrays.
        var rx = Ranks(x); var ry = Ranks(y);
        double mx = rx.Average(), my = ry.Average();
        double num = 0, dx = 0, dy = 0;
        for (int i = 0; i < x.Length; i++) { num += (rx[i] - mx) * (ry[i] - my); dx += (rx[i] - mx) * (rx[i] - mx); dy += (ry[i] - my) * (ry[i] - my); }
        // A side with every value tied has zero variance; returning 0 avoids dividing by zero.
        return dx == 0 || dy == 0 ? 0 : num / Math.Sqrt(dx * dy);
    }

    /// <summary>
    /// Ranks start at 1, and tied values share the mean of their positions. Example: [5, 3, 5]
    /// gives 3 rank 1, and both 5s get (1 + 2) / 2 + 1 = 2.5.
    /// </summary>
    private static double[] Ranks(double[] values)
    {
        var order = values.Select((v, i) => (Value: v, Index: i)).OrderBy(p => p.Value).ToArray();
        var ranks = new double[values.Length];
        for (int i = 0; i < order.Length;)
        {
            int j = i;
            while (j + 1 < order.Length && order[j + 1].Value == order[i].Value) j++;
            // i and j are 0-based positions, so the +1 moves the shared mean onto 1-based ranks.
            double shared = (i + j) / 2.0 + 1;
            for (int k = i; k <= j; k++) ranks[order[k].Index] = shared;
            i = j + 1;
        }
        return ranks;
    }

    /// <summary>
    /// One rated track of one song; Run fills every field when it adds the row.
    /// </summary>
    public sealed class Row
    {
        public string Folder = null!, Artist = null!, Name = null!, Charter = null!, Format = null!;
        public Instrument Instrument;
        public Difficulty Difficulty;
        public DifficultyAttributes Attributes = null!;
        /// <summary>
        /// Null when the song has no ini, no key for the instrument, or a negative value.
        /// </summary>
        public int? IniDifficulty;
        /// <summary>
        /// Used only to tell copied difficulties apart from real rating inversions.
        /// </summary>
        public ulong NoteSignature;
        public double PeakNps;
    }

    public sealed class Duplicate
    {
        public string Song = null!;
        public Instrument Instrument;
        public Difficulty Lower, Higher;
    }

    public sealed class Violation
    {
        public string Song = null!;
        public Instrument Instrument;
        public Difficulty Lower, Higher;
        public double LowerStars, HigherStars;
    }

    public sealed class Result
    {
        public int SongCount;
        public double? SpearmanVsIni;
        public int IniPairs;
        public TimeSpan Elapsed;
        /// <summary>
        /// Set at construction, so the summary names the calculator version that produced the
        /// stars.
        /// </summary>
        public string Version = DifficultyCalculator.Version;
        public List<Row> Rows = new();
        public List<Violation> Violations = new();
        public List<Duplicate> Duplicates = new();
        /// <summary>
        /// Sorted by folder path in Run, and listed in Summary up to 30 at a time.
        /// </summary>
        public List<(string Folder, string Error)> Failures = new();
    }
}
