namespace Rhythm.Core.Charts;

/// <summary>The notes of one instrument at one difficulty, in tick order.</summary>
public sealed class NoteTrack
{
    public Instrument Instrument { get; }
    public Difficulty Difficulty { get; }
    public IReadOnlyList<Note> Notes { get; }
    /// <summary>The tempo map the notes were timed with, so a sustain's end can be put in ms.</summary>
    internal TempoMap TempoMap { get; }

    internal NoteTrack(Instrument instrument, Difficulty difficulty, IReadOnlyList<Note> notes, TempoMap tempoMap)
    {
        Instrument = instrument;
        Difficulty = difficulty;
        Notes = notes;
        TempoMap = tempoMap;
    }
}
