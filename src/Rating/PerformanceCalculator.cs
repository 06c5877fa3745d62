using Rhythm.Core.Gameplay;

namespace Rhythm.Core.Rating;

/// <summary>What was played on, as far as scoring cares.</summary>
public struct PlayStats
{
    public int Great, Ok, Meh, Miss;
    public int MaxCombo;
    public int NoteCount;
    /// <summary>Overall difficulty after mods are applied.</summary>
    public double OverallDifficulty;
    public Mods Mods;

    public int Judged => Great + Ok + Meh + Miss;

    /// <summary>Weight-style accuracy in 0..1; the 300/100/50 normalisation osu! displays.</summary>
    public double Accuracy => Judged == 0 ? 0 : (300.0 * Great + 100.0 * Ok + 50.0 * Meh) / (300.0 * Judged);

    public static PlayStats From(ScoreState state, int noteCount, double effectiveOverallDifficulty, Mods mods)
        => new() { Great = state.Great, Ok = state.Ok, Meh = state.Meh, Miss = state.Miss,
                   MaxCombo = state.MaxCombo, NoteCount = noteCount, OverallDifficulty = effectiveOverallDifficulty, Mods = mods };

    /// <summary>The best possible play on a chart: every note a perfect, none missed.</summary>
    public static PlayStats Perfect(int noteCount, double effectiveOverallDifficulty, Mods mods = Mods.None)
        => new() { Great = noteCount, MaxCombo = noteCount, NoteCount = noteCount,
                   OverallDifficulty = effectiveOverallDifficulty, Mods = mods };

    /// <summary>The same play with every miss turned into a perfect and the combo complete.</summary>
    public PlayStats AsFullCombo()
        => new() { Great = Great + Miss, Ok = Ok, Meh = Meh, Miss = 0, MaxCombo = NoteCount, NoteCount = NoteCount,
                   OverallDifficulty = OverallDifficulty, Mods = Mods };
}

/// <summary>The performance points a play is worth.</summary>
public sealed class PerformanceAttributes
{
    public string Version = null!;
    public double Total;
    public double Technique, Speed, Flow, Accuracy;
    public double ComboScale, MissPenalty, LengthBonus, AccuracyScale;
}

/// <summary>
/// How well a play did, in the same comparable currency across charts.
/// </summary>
public static class PerformanceCalculator
{
    public const string Version = "pp-v2";

    public static PerformanceAttributes Calculate(DifficultyAttributes difficulty, PlayStats play)
    {
        var result = new PerformanceAttributes { Version = Version };
        if (play.NoteCount == 0 || difficulty is null) return result;

        double n = play.NoteCount;
        double accuracy = play.Accuracy;
        double overall = play.OverallDifficulty;

        // Combo is capped at the note count, so an inflated combo cannot lift the scale above 1.
        result.ComboScale  = Math.Min(1.0, Math.Pow(Math.Min(play.MaxCombo, play.NoteCount) / n, PerformanceTuning.ComboExponent));
        // Each miss keeps 97% of the value: 10 misses leave about 0.74.
        result.MissPenalty = Math.Pow(PerformanceTuning.MissPenaltyBase, play.Miss);

        // 0.95 at zero notes, 1.35 at 2000, then a log term: 20000 notes give 1.85.
        result.LengthBonus = 0.95 + 0.4 * Math.Min(1.0, n / 2000.0) + (n > 2000.0 ? Math.Log10(n / 2000.0) * 0.5 : 0.0);

        // Scaled by the overall difficulty the play was actually at, after mods.
        result.AccuracyScale = (0.95 + overall * overall / 750.0) * Math.Pow(accuracy, (14.5 - Math.Max(overall, 8.0)) / 2.0);

        double scale = result.ComboScale * result.MissPenalty * result.LengthBonus * result.AccuracyScale;
        if ((play.Mods & Mods.Hidden) != 0) scale *= PerformanceTuning.HiddenSkillBonus;

        // Every skill gets the same scale, so combo, misses and length affect them all alike.
        result.Technique = SkillToPerformance(difficulty.Technique) * scale;
        result.Speed     = SkillToPerformance(difficulty.Speed)     * scale;
        result.Flow      = SkillToPerformance(difficulty.Flow)      * scale;
        // Accuracy does not use scale: misses and combo reach it only through accuracy itself. The
        // length factor stops growing at 1.15, at about 1594 notes.
        result.Accuracy  = Math.Pow(1.52163, overall) * Math.Pow(accuracy, 24.0) * 2.83
            * Math.Min(1.15, Math.Pow(n / 1000.0, 0.3));

        const double exponent = PerformanceTuning.SkillCombinePower;
        // Skills combine as a Euclidean norm, so the largest skill dominates but the others still
        // add.
        double skills = Math.Pow(Math.Pow(result.Technique, exponent) + Math.Pow(result.Speed, exponent)
                                                                      + Math.Pow(result.Flow, exponent), 1.0 / exponent);
        const double combine = PerformanceTuning.FinalCombinePower;
        result.Total = Math.Pow(Math.Pow(skills, combine) + Math.Pow(result.Accuracy, combine), 1.0 / combine)
            * PerformanceTuning.FinalMultiplier;
        return result;
    }

    /// <summary>
    /// The biggest play a chart admits: every note hit and combo complete.
    /// </summary>
    public static double MaxPerformance(DifficultyAttributes difficulty, double baseOverallDifficulty, Mods mods = Mods.None)
    {
        // Mods change the overall difficulty first, so the maximum is scored at the difficulty the
        // play would really face.
        double overall = ModRules.EffectiveOverallDifficulty(baseOverallDifficulty, mods);
        return Calculate(difficulty, PlayStats.Perfect(difficulty.NoteCount, overall, mods)).Total;
    }

    /// <summary>
    /// A skill in difficulty terms turned into a playing skill.
    /// </summary>
    public static double SkillToPerformance(double stars)
        => Math.Pow(5.0 * Math.Max(1.0, stars / DifficultyTuning.StarScale) - 4.0, 3.0) / 100000.0;
}
