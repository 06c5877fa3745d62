using System.Globalization;
using NAudio.Midi;

namespace Rhythm.Core.Charts;

/// <summary>
/// Reads a song folder: its notes.chart (text) or notes.mid (MIDI) and its song.ini, into a
/// <see cref="Chart"/> whose notes are already timed in ms. Both formats end in the same model, so
/// nothing after loading knows which one a song came from.
/// </summary>
public static class ChartLoader
{
    // In order of preference: a folder holding both a .chart and a .mid plays the .chart.
    private static readonly string[] ChartNames = { "notes.chart", "notes.mid", "notes.midi" };

    private static readonly string[] Difficulties = { "Easy", "Medium", "Hard", "Expert" };

    private static readonly Dictionary<string, Instrument> ChartSections = new()
    {
        ["Single"] = Instrument.Guitar, ["DoubleGuitar"] = Instrument.GuitarCoop,
        ["DoubleRhythm"] = Instrument.Rhythm, ["DoubleBass"] = Instrument.Bass, ["Keyboard"] = Instrument.Keys,
    };

    private static readonly Dictionary<string, Instrument> MidiTracks = new()
    {
        ["PART GUITAR"] = Instrument.Guitar, ["PART GUITAR COOP"] = Instrument.GuitarCoop,
        ["PART RHYTHM"] = Instrument.Rhythm, ["PART BASS"] = Instrument.Bass, ["PART KEYS"] = Instrument.Keys,
    };

    // MIDI note numbers: each difficulty's green, 12 apart; green + 5 forces HOPO, + 6 forces strum.
    private static readonly int[] MidiBaseNotes = { 60, 72, 84, 96 };
    private const int MidiTapNote = 104;

    /// <summary>
    /// Full path of the folder's notes.chart, notes.mid or notes.midi (any case), or null when it
    /// has none or can't be read: a folder browser asks this of every folder it lists.
    /// </summary>
    public static string? FindChartFile(string folder)
    {
        string[] files;
        try { files = Directory.GetFiles(folder); }
        catch (Exception) { return null; }
        foreach (string name in ChartNames)
            foreach (string file in files)
                if (string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase)) return file;
        return null;
    }

    /// <summary>
    /// The folder's chart with song.ini applied. Throws with a message naming the problem when there
    /// is no chart or it can't be parsed; the library report records that message per folder.
    /// </summary>
    public static Chart LoadFolder(string folder)
    {
        string file = FindChartFile(folder)
            ?? throw new FileNotFoundException($"no notes.chart or notes.mid in {folder}");
        var ini = SongIni.TryLoad(Path.Combine(folder, "song.ini"));
        try
        {
            return string.Equals(Path.GetExtension(file), ".chart", StringComparison.OrdinalIgnoreCase)
                ? LoadChart(File.ReadAllLines(file), ini)
                : LoadMidi(file, ini);
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or EndOfStreamException
                                      or ArgumentException or OverflowException)
        {
            throw new InvalidDataException($"{Path.GetFileName(file)} can't be read: {e.Message}", e);
        }
    }

    private static Chart LoadChart(string[] lines, SongIni? ini)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tempos = new List<TempoChange>();
        var parts = new Dictionary<(Instrument, Difficulty), SortedDictionary<long, Note>>();
        string section = "";
        SortedDictionary<long, Note>? notes = null;
        int resolution = 192;

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                notes = null;
                if (TryParsePart(section, out var part))
                    notes = parts.TryGetValue(part, out var existing) ? existing : parts[part] = new();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;      // braces, blank lines
            string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
            if (section == "Song")
            {
                metadata[key] = value.Trim('"');
                if (key == "Resolution") resolution = (int)Number(value, i);
                continue;
            }
            string[] fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (section == "SyncTrack" && fields is ["B", var bpm])
            {
                // Tempos are thousandths of a beat per minute: 120000 is 120 BPM, 500 ms a beat.
                long milliBpm = Number(bpm, i);
                if (milliBpm <= 0) throw new FormatException($"line {i + 1}: tempo {milliBpm} is not above 0");
                tempos.Add(new TempoChange { Tick = Number(key, i), MsPerBeat = 60_000_000.0 / milliBpm });
            }
            else if (notes is not null && fields is ["N", var fret, var length])
            {
                long tick = Number(key, i);
                if (!notes.TryGetValue(tick, out var note)) notes[tick] = note = new Note { Tick = tick };
                switch (Number(fret, i))
                {
                    case var f and >= 0 and <= 4:
                        note.Frets |= (FretMask)(1 << (int)f);
                        note.SetSustainTicks((int)f, Number(length, i));
                        break;
                    case 5: note.Forcing = NoteForcing.Toggle; break;
                    case 6: note.IsTap = true; break;
                    case 7:
                        note.IsOpen = true;
                        note.SetSustainTicks(Lane.Open, Number(length, i));
                        break;
                }
            }
        }
        return Build(resolution, tempos, parts, ini, metadata);
    }

    private static bool TryParsePart(string section, out (Instrument, Difficulty) part)
    {
        for (int d = 0; d < Difficulties.Length; d++)
            if (section.StartsWith(Difficulties[d], StringComparison.Ordinal)
                && ChartSections.TryGetValue(section[Difficulties[d].Length..], out var instrument))
            {
                part = (instrument, (Difficulty)d);
                return true;
            }
        part = default;
        return false;
    }

    private static long Number(string text, int lineIndex) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)
            ? n : throw new FormatException($"line {lineIndex + 1}: \"{text}\" is not a number");

    private static Chart LoadMidi(string file, SongIni? ini)
    {
        var midi = new MidiFile(file, false);
        int resolution = midi.DeltaTicksPerQuarterNote;
        // Shorter notes are gems the charter drew with a length, not sustains meant to be held.
        long cutoff = ini?.GetLong("sustain_cutoff_threshold") ?? resolution / 3;
        var tempos = new List<TempoChange>();
        var parts = new Dictionary<(Instrument, Difficulty), SortedDictionary<long, Note>>();

        for (int t = 0; t < midi.Tracks; t++)
        {
            var events = midi.Events[t];
            foreach (var tempo in events.OfType<TempoEvent>())
                tempos.Add(new TempoChange { Tick = tempo.AbsoluteTime, MsPerBeat = tempo.MicrosecondsPerQuarterNote / 1000.0 });
            string? name = events.OfType<TextEvent>().FirstOrDefault(e => e.MetaEventType == MetaEventType.SequenceTrackName)?.Text;
            if (name is null || !MidiTracks.TryGetValue(name.Trim(), out var instrument)) continue;

            var ons = events.Where(MidiEvent.IsNoteOn).Cast<NoteOnEvent>().ToList();
            var taps = Spans(ons, MidiTapNote);
            for (int d = 0; d < MidiBaseNotes.Length; d++)
            {
                int green = MidiBaseNotes[d];
                var notes = new SortedDictionary<long, Note>();
                foreach (var on in ons.Where(e => e.NoteNumber >= green && e.NoteNumber <= green + 4))
                {
                    if (!notes.TryGetValue(on.AbsoluteTime, out var note))
                        notes[on.AbsoluteTime] = note = new Note { Tick = on.AbsoluteTime };
                    int lane = on.NoteNumber - green;
                    long length = on.OffEvent is null ? 0 : on.NoteLength;
                    note.Frets |= (FretMask)(1 << lane);
                    note.SetSustainTicks(lane, length < cutoff ? 0 : length);
                }
                var hopo = Spans(ons, green + 5);
                var strum = Spans(ons, green + 6);
                foreach (var note in notes.Values)
                {
                    if (Covers(hopo, note.Tick)) note.Forcing = NoteForcing.ForceHopo;
                    if (Covers(strum, note.Tick)) note.Forcing = NoteForcing.ForceStrum;
                    note.IsTap = Covers(taps, note.Tick);
                }
                parts[(instrument, (Difficulty)d)] = notes;
            }
        }
        return Build(resolution, tempos, parts, ini, new Dictionary<string, string>());
    }

    // A marker note covers the notes from its start up to its end; a zero-length marker covers its own tick.
    private static List<(long Start, long End)> Spans(List<NoteOnEvent> ons, int noteNumber) =>
        ons.Where(e => e.NoteNumber == noteNumber)
           .Select(e => (e.AbsoluteTime, e.AbsoluteTime + (e.OffEvent is null ? 0 : e.NoteLength))).ToList();

    private static bool Covers(List<(long Start, long End)> spans, long tick) =>
        spans.Any(s => tick == s.Start || (tick > s.Start && tick < s.End));

    private static Chart Build(int resolution, List<TempoChange> tempos,
        Dictionary<(Instrument, Difficulty), SortedDictionary<long, Note>> parts,
        SongIni? ini, Dictionary<string, string> metadata)
    {
        // A chart without a tempo at tick 0 plays at 120 BPM until its first one, as the formats specify.
        var changes = tempos.OrderBy(c => c.Tick).GroupBy(c => c.Tick).Select(g => g.Last()).ToList();
        if (changes.Count == 0 || changes[0].Tick != 0) changes.Insert(0, new TempoChange { Tick = 0, MsPerBeat = 500.0 });
        // The timing offset lives in song.ini, so an ini edit re-times every note.
        var tempoMap = new TempoMap(resolution, changes) { OffsetMs = ini?.GetDouble("delay") ?? 0.0 };

        var tracks = new List<NoteTrack>();
        foreach (var ((instrument, difficulty), byTick) in parts.OrderBy(p => p.Key))
        {
            var notes = byTick.Values.Where(n => n.Frets != FretMask.None || n.IsOpen).ToList();
            if (notes.Count == 0) continue;
            foreach (var note in notes) note.TimeMs = tempoMap.TickToMs(note.Tick);
            tracks.Add(new NoteTrack(instrument, difficulty, notes, tempoMap));
        }
        return new Chart(tracks, tempoMap, HopoThreshold(resolution, ini), ini, metadata);
    }

    private static long HopoThreshold(int resolution, SongIni? ini)
    {
        if (ini?.GetLong("hopo_frequency") is > 0 and var frequency) return frequency;
        string? eighth = ini?.Get("eighthnote_hopo");
        if (eighth == "1" || string.Equals(eighth, "true", StringComparison.OrdinalIgnoreCase)) return (resolution + 3) / 2;
        return 65L * resolution / 192;
    }
}
