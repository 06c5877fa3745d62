/*
 * One tempo point whose Bpm is derived from MsPerBeat, so 500 ms per beat gives 120.
 */
namespace Rhythm.Core.Charts;

public sealed class TempoChange
{
    public long Tick { get; internal set; }
    public double MsPerBeat { get; internal set; }
    public double Bpm => 60000.0 / MsPerBeat;
    public double TimeMs { get; internal set; }
}
