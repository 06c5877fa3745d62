using System.Numerics;
using Rhythm.Core.Charts;
using Rhythm.Core.Gameplay;
using static Rhythm.Core.Rating.DifficultyTuning;

namespace Rhythm.Core.Rating;

/// <summary>
/// Rates a part from its notes alone. Three skills, each a strain that decays over time and grows
/// with every note's cost: Technique (what the fretting hand does), Speed (how fast the picking hand
/// strums) and Flow (how much the rhythm changes). The hardest sections of each weigh most, so a
/// long easy song does not outrate a short hard one.
/// </summary>
public static class DifficultyCalculator
{
    /// <summary>The calculator version ratings carry; bump it when the numbers change.</summary>
    public const string Version = "v2";

    private const int Technique = 0, Speed = 1, Flow = 2;
    private static readonly double[] Decays = { TechniqueDecay, SpeedDecay, FlowDecay };
    private static readonly double[] Multipliers = { TechniqueMultiplier, SpeedMultiplier, FlowMultiplier };

    public static DifficultyAttributes Calculate(NoteTrack track, long hopoThresholdTicks)
    {
        var notes = track.Notes;
        var result = new DifficultyAttributes();
        if (notes.Count == 0) return result;
        var kinds = NoteKinds.Classify(notes, hopoThresholdTicks);

        result.NoteCount = notes.Count;
        for (int i = 0; i < notes.Count; i++)
        {
            if (notes[i].IsChord) result.ChordCount++;
            if (kinds[i] == NoteKind.Hopo) result.HopoCount++;
            if (kinds[i] == NoteKind.Tap) result.TapCount++;
            for (int lane = 0; lane < Lane.Count; lane++)
                if (notes[i].GetSustainTicks(lane) > 0) { result.HeldNoteCount++; break; }
        }
        result.DrainSeconds = (notes[^1].TimeMs - notes[0].TimeMs) / 1000.0;
        result.NotesPerSecond = result.DrainSeconds > 0 ? result.NoteCount / result.DrainSeconds : 0;

        var strains = new double[3];
        // Each section's peak strain per skill, keyed by section index from the first note.
        var peaks = new SortedDictionary<long, double[]>();
        var heldUntilMs = new double[5];
        double previousDelta = 0;
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            if (i > 0)
            {
                double delta = Math.Max(MinDeltaMs, note.TimeMs - notes[i - 1].TimeMs);
                double[] costs =
                {
                    TechniqueCost(notes, kinds, i, heldUntilMs, delta),
                    kinds[i] == NoteKind.Strum ? 1000.0 / delta * (1 + ChordStrumWeight * (FretCount(note) - 1)) : 0,
                    // Equal gaps cost nothing; doubling or halving the gap costs one unit, faster notes more.
                    i > 1 ? Math.Abs(Math.Log2(delta / previousDelta)) * 1000.0 / delta : 0,
                };
                for (int s = 0; s < 3; s++)
                    strains[s] = strains[s] * Math.Pow(Decays[s], delta / 1000.0) + costs[s] * Multipliers[s];
                previousDelta = delta;
            }
            for (int lane = 0; lane < 5; lane++)
                if (note.GetSustainTicks(lane) > 0)
                    heldUntilMs[lane] = track.TempoMap.TickToMs(note.Tick + note.GetSustainTicks(lane));

            long section = (long)((note.TimeMs - notes[0].TimeMs) / SectionMs);
            if (!peaks.TryGetValue(section, out var peak)) peaks[section] = peak = new double[3];
            for (int s = 0; s < 3; s++) peak[s] = Math.Max(peak[s], strains[s]);
        }

        double[] stars = new double[3];
        for (int s = 0; s < 3; s++)
        {
            double value = 0, weight = 1;
            foreach (double p in peaks.Values.Select(p => p[s]).OrderByDescending(p => p))
            {
                value += p * weight;
                weight *= PeakWeight;
            }
            stars[s] = StarScale * Math.Sqrt(value);
        }
        result.Technique = stars[Technique];
        result.Speed = stars[Speed];
        result.Flow = stars[Flow];
        result.StarRating = Combine(stars[Technique], stars[Speed], stars[Flow]);
        // The first of the sections with the highest combined strain.
        var hardest = peaks.MaxBy(p => Combine(p.Value[Technique], p.Value[Speed], p.Value[Flow]));
        result.HardestSectionMs = notes[0].TimeMs + hardest.Key * SectionMs;
        return result;
    }

    private static double Combine(double t, double s, double f) =>
        Math.Pow(Math.Pow(t, CombinePower) + Math.Pow(s, CombinePower) + Math.Pow(f, CombinePower), 1.0 / CombinePower);

    /// <summary>
    /// What the fretting hand does to get from the previous note to this one: fingers pressed and
    /// released, the hand moving along the neck, the stretch and size of a chord, and frets that
    /// must stay down for an earlier sustain; scaled up the less time there is to do it.
    /// </summary>
    private static double TechniqueCost(IReadOnlyList<Note> notes, NoteKind[] kinds, int i, double[] heldUntilMs, double delta)
    {
        var note = notes[i];
        int current = (int)note.Frets, previous = (int)notes[i - 1].Frets;
        double cost = FingerChangeCost * (BitOperations.PopCount((uint)(current & ~previous))
                                          + ReleasedFingerWeight * BitOperations.PopCount((uint)(previous & ~current)));
        if (current != 0 && previous != 0)
            cost += HandJumpCost * Math.Abs(BitOperations.TrailingZeroCount(current) - BitOperations.TrailingZeroCount(previous));
        if (note.IsChord)
        {
            cost += SpanCost * (BitOperations.Log2((uint)current) - BitOperations.TrailingZeroCount(current));
            cost += ChordSizeCost * (FretCount(note) - 1);
        }
        for (int lane = 0; lane < 5; lane++)
            if (heldUntilMs[lane] > note.TimeMs + HoldMarginMs) cost += HeldFretCost;
        if (kinds[i] != NoteKind.Strum) cost *= 1 + LegatoTechniqueWeight;
        // A trill back to the note two before is one motion repeated, cheaper than new shapes.
        if (i > 1 && current != previous && note.Frets == notes[i - 2].Frets && note.IsOpen == notes[i - 2].IsOpen)
            cost *= AlternatingDiscount;
        return cost * Math.Pow(TechniqueReferenceMs / delta, TechniqueTimeExponent);
    }

    private static int FretCount(Note note) => Math.Max(1, BitOperations.PopCount((uint)note.Frets));
}
