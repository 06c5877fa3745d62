/*
 * Const tuning values for performance scoring: a combo exponent, a miss penalty base, combine
 * powers, a final multiplier and a Hidden bonus.
 */
namespace Rhythm.Core.Rating;

public static class PerformanceTuning
{
    public const double ComboExponent = 0.8;
    public const double MissPenaltyBase = 0.97;
    public const double SkillCombinePower = 2.0;
    public const double FinalCombinePower = 1.1;
    public const double FinalMultiplier = 1.12;
    public const double HiddenSkillBonus = 1.04;
}
