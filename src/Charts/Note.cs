using System.Numerics;

namespace Rhythm.Core.Charts;

/// <summary>
/// One gem or chord at a tick. A chord holds several bits in <see cref="Frets"/>; an open note has
/// no fret bit and sets <see cref="IsOpen"/> instead. Each of the six lanes keeps its own sustain,
/// because charts let one fret of a chord ring on while the others stop.
/// </summary>
public sealed class Note
{
    private readonly long[] _sustainTicks = new long[Lane.Count];

    public long Tick { get; internal set; }
    /// <summary>TempoMap.TickToMs(Tick), song.ini's delay included.</summary>
    public double TimeMs { get; internal set; }
    public FretMask Frets { get; internal set; }
    public bool IsOpen { get; internal set; }
    public bool IsTap { get; internal set; }
    public NoteForcing Forcing { get; internal set; }

    /// <summary>True when two or more frets sound together.</summary>
    internal bool IsChord => BitOperations.PopCount((uint)Frets) > 1;

    /// <summary>Sustain length in ticks of one lane (<see cref="Lane"/>); 0 when it doesn't ring on.</summary>
    public long GetSustainTicks(int lane) => _sustainTicks[lane];

    internal void SetSustainTicks(int lane, long ticks) => _sustainTicks[lane] = ticks;
}
