namespace Rhythm.Core.Gameplay;

/// <summary>What the mods do to a chart's settings, in one place for the engine and the pp maximum.</summary>
public static class ModRules
{
    /// <summary>
    /// The overall difficulty a play faces: Easy halves it, HardRock multiplies it by 1.4 and caps
    /// it at 10 (both apply when both are set, Easy first).
    /// </summary>
    public static double EffectiveOverallDifficulty(double overall, Mods mods)
    {
        if ((mods & Mods.Easy) != 0) overall /= 2.0;
        if ((mods & Mods.HardRock) != 0) overall = Math.Min(10.0, overall * 1.4);
        return overall;
    }
}
