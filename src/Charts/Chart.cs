namespace Rhythm.Core.Charts;

/// <summary>
/// A loaded song folder: every part that has notes, the tempo map they were timed with, and the
/// metadata of song.ini and the chart file.
/// </summary>
public sealed class Chart
{
    private readonly SongIni? _ini;
    private readonly IReadOnlyDictionary<string, string> _chartMetadata;

    public IReadOnlyList<NoteTrack> Tracks { get; }
    public TempoMap TempoMap { get; }
    /// <summary>Notes closer than this after the previous one may be hammered on (natural HOPOs).</summary>
    public long HopoThresholdTicks { get; }

    internal Chart(IReadOnlyList<NoteTrack> tracks, TempoMap tempoMap, long hopoThresholdTicks,
        SongIni? ini, IReadOnlyDictionary<string, string> chartMetadata)
    {
        Tracks = tracks;
        TempoMap = tempoMap;
        HopoThresholdTicks = hopoThresholdTicks;
        _ini = ini;
        _chartMetadata = chartMetadata;
    }

    public bool TryGetTrack(Instrument instrument, Difficulty difficulty, out NoteTrack track)
    {
        foreach (var t in Tracks)
            if (t.Instrument == instrument && t.Difficulty == difficulty) { track = t; return true; }
        track = null!;
        return false;
    }

    /// <summary>
    /// song.ini's value first, since that is the file players edit; else the chart's own [Song]
    /// value; null when neither has the key.
    /// </summary>
    public string? GetMetadata(string key) =>
        _ini?.Get(key) ?? (_chartMetadata.TryGetValue(key, out var value) ? value : null);
}
