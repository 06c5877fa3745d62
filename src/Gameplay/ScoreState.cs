namespace Rhythm.Core.Gameplay;

/// <summary>The running counters of one play, as the engine credits them.</summary>
public sealed class ScoreState
{
    /// <summary>The sum of every hit's <see cref="Judgement"/> value.</summary>
    public long Score { get; internal set; }
    public int Great { get; internal set; }
    public int Ok { get; internal set; }
    public int Meh { get; internal set; }
    public int Miss { get; internal set; }
    public int Combo { get; internal set; }
    public int MaxCombo { get; internal set; }
    /// <summary>Strums that hit nothing, or hit a note with the wrong frets held.</summary>
    public int Overstrums { get; internal set; }
}
