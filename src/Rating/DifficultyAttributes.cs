namespace Rhythm.Core.Rating;

/// <summary>What the difficulty calculator found in one part: the star rating, its three skills and the counts behind them.</summary>
public sealed class DifficultyAttributes
{
    /// <summary>The three skills' stars combined as a power mean (<see cref="DifficultyTuning.CombinePower"/>).</summary>
    public double StarRating;
    /// <summary>Skill stars, in the unit <see cref="PerformanceCalculator.SkillToPerformance"/> expects.</summary>
    public double Technique, Speed, Flow;
    /// <summary>Notes, a chord counting once.</summary>
    public int NoteCount;
    public int ChordCount, HopoCount, TapCount;
    /// <summary>Notes with a sustain on any lane.</summary>
    public int HeldNoteCount;
    /// <summary>First note to last note.</summary>
    public double DrainSeconds;
    /// <summary>NoteCount / DrainSeconds, 0 when that is 0.</summary>
    public double NotesPerSecond;
    /// <summary>Start of the section with the highest combined strain.</summary>
    public double HardestSectionMs;
    public string Version = DifficultyCalculator.Version;
}
