/*
 * Constants for the difficulty rating: a 400 ms section length and a peak weight, decay and
 * multiplier pairs for technique, speed and flow, star scaling and a combine power, and
 * per-feature costs and weights. Because these are const, their values are copied into calling
 * code at compile time, so other assemblies that use them must be rebuilt after a change.
 */
namespace Rhythm.Core.Rating;

public static class DifficultyTuning
{
    public const double SectionMs = 400.0;
    public const double PeakWeight = 0.9;

    public const double TechniqueDecay = 0.15;
    public const double TechniqueMultiplier = 30.0;
    public const double SpeedDecay = 0.3;
    public const double SpeedMultiplier = 3.5;

    public const double FlowDecay = 0.3;
    public const double FlowMultiplier = 1.6;

    public const double StarScale = 0.0675;
    public const double CombinePower = 2.0;

    public const double FingerChangeCost = 0.35;

    public const double ReleasedFingerWeight = 0.5;
    public const double LegatoTechniqueWeight = 0.35;

    public const double HandJumpCost = 0.45;
    public const double SpanCost = 0.25;

    public const double ChordSizeCost = 0.3;

    public const double AlternatingDiscount = 0.7;

    public const double TechniqueReferenceMs = 220.0;
    public const double TechniqueTimeExponent = 0.85;

    public const double MinDeltaMs = 30.0;

    public const double ChordStrumWeight = 0.2;

    public const double HeldFretCost = 0.35;
    public const double HoldMarginMs = 60.0;
}
