using System.Numerics;
using Rhythm.Core.Charts;

namespace Rhythm.Core.Gameplay;

/// <summary>One recorded or live input: the frets now held (Fret), or a strum with the frets held (Strum).</summary>
public readonly record struct PlayInput(double TimeMs, PlayInputKind Kind, FretMask Frets);

/// <summary>
/// Judges one play of one part. Inputs arrive in time order; the engine keeps which notes are
/// judged and the counters in <see cref="State"/>. The same rules serve live play and replay
/// checking, so a replay re-fed here reproduces what the game credited.
/// </summary>
public sealed class PlayEngine
{
    private readonly IReadOnlyList<Note> _notes;
    private readonly NoteKind[] _kinds;
    // Notes are judged in order, so every note before this one is judged and none after it.
    private int _next;
    private FretMask _held;

    public ScoreState State { get; } = new();
    // Hit windows in ms either side of a note's time, narrowing as the overall difficulty rises.
    private readonly double _greatWindowMs, _okWindowMs, _mehWindowMs;

    public PlayEngine(NoteTrack track, long hopoThresholdTicks, double overallDifficulty)
    {
        _notes = track.Notes;
        _kinds = NoteKinds.Classify(_notes, hopoThresholdTicks);
        _greatWindowMs = 80 - 6 * overallDifficulty;
        _okWindowMs = 140 - 8 * overallDifficulty;
        _mehWindowMs = 200 - 10 * overallDifficulty;
    }

    public void Input(PlayInput input)
    {
        // Notes whose last chance has passed are missed before the input is looked at.
        while (_next < _notes.Count && input.TimeMs > _notes[_next].TimeMs + _mehWindowMs) Judge(Judgement.Miss);
        // The earliest unjudged note, when its window has opened.
        bool inReach = _next < _notes.Count && _notes[_next].TimeMs - _mehWindowMs <= input.TimeMs;

        if (input.Kind == PlayInputKind.Strum)
        {
            if (inReach && Matches(_notes[_next], _held)) Hit(input.TimeMs);
            else { State.Overstrums++; State.Combo = 0; }
            return;
        }

        _held = input.Frets;
        // Taps, and HOPOs while the combo holds, are played by the fretting hand alone.
        if (inReach && (_kinds[_next] == NoteKind.Tap || (_kinds[_next] == NoteKind.Hopo && State.Combo > 0))
            && Matches(_notes[_next], _held))
            Hit(input.TimeMs);
    }

    /// <summary>Ends the play: every note still unjudged is a miss.</summary>
    public void Finish()
    {
        while (_next < _notes.Count) Judge(Judgement.Miss);
    }

    /// <summary>
    /// A chord needs exactly its frets; a single note its fret as the highest held (lower frets may
    /// rest on the neck, anchoring); an open note no fret at all.
    /// </summary>
    private static bool Matches(Note note, FretMask held)
    {
        if (note.Frets == FretMask.None) return held == FretMask.None;
        if (note.IsChord) return held == note.Frets;
        return held != FretMask.None && 1 << BitOperations.Log2((uint)held) == (int)note.Frets;
    }

    private void Hit(double timeMs)
    {
        double error = Math.Abs(timeMs - _notes[_next].TimeMs);
        Judge(error <= _greatWindowMs ? Judgement.Great : error <= _okWindowMs ? Judgement.Ok : Judgement.Meh);
    }

    private void Judge(Judgement judgement)
    {
        _next++;
        switch (judgement)
        {
            case Judgement.Great: State.Great++; break;
            case Judgement.Ok: State.Ok++; break;
            case Judgement.Meh: State.Meh++; break;
            default: State.Miss++; State.Combo = 0; return;
        }
        State.Score += (int)judgement;
        State.MaxCombo = Math.Max(State.MaxCombo, ++State.Combo);
    }
}
