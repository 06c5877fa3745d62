/*
 * Converts chart ticks to milliseconds using a list of tempo changes that must start at tick 0.
 * The constructor stamps each change's TimeMs by accumulating time under the prior tempo. TickToMs
 * then needs only the nearest change at or before a tick, found by binary search, plus the
 * leftover ticks at that tempo and OffsetMs.
 */
using System;
using System.Collections.Generic;

namespace Rhythm.Core.Charts;

public sealed class TempoMap
{
    private readonly List<TempoChange> _changes;

    public int Resolution { get; }
    // Offset in ms, applied after tempo conversion. Positive waits longer.
    public double OffsetMs { get; internal set; }
    public IReadOnlyList<TempoChange> Changes => _changes;

    internal TempoMap(int resolution, List<TempoChange> changes)
    {
        if (resolution <= 0) throw new ArgumentOutOfRangeException(nameof(resolution));
        if (changes.Count == 0 || changes[0].Tick != 0)
            throw new ArgumentException("Tempo map must have a tempo at tick 0.", nameof(changes));

        Resolution = resolution;
        _changes = changes;
        _changes[0].TimeMs = 0.0;

        for (int i = 1; i < _changes.Count; i++)
        {
            TempoChange prev = _changes[i - 1];
            // For example, with resolution 192 and 500 ms per beat, a change 384 ticks later
            // starts 1000 ms after the previous one.
            _changes[i].TimeMs = prev.TimeMs + TicksToMs(_changes[i].Tick - prev.Tick, prev.MsPerBeat);
        }
    }

    public double TickToMs(long tick)
    {
        TempoChange change = _changes[FindChangeIndex(tick)];
        return change.TimeMs + TicksToMs(tick - change.Tick, change.MsPerBeat) + OffsetMs;
    }

    public TempoChange TempoAt(long tick)
    {
        return _changes[FindChangeIndex(tick)];
    }

    private double TicksToMs(long ticks, double msPerBeat)
    {
        return ticks * msPerBeat / Resolution;
    }

    // Largest index whose Tick <= the given tick; valid because _changes[0].Tick == 0.
    private int FindChangeIndex(long tick)
    {
        int lo = 0;
        int hi = _changes.Count - 1;
        while (lo < hi)
        {
            // Rounding up keeps mid above lo, so lo = mid always shrinks the range, and ticks
            // before 0 return index 0.
            int mid = (lo + hi + 1) / 2;
            if (_changes[mid].Tick <= tick) lo = mid;
            else hi = mid - 1;
        }

        return lo;
    }
}
