using System.Numerics;
using Rhythm.Core.Charts;

namespace Rhythm.Core.Gameplay;

/// <summary>
/// Which notes are strummed, hammered on or tapped. One classification for the rating and the play
/// engine, so a note the calculator rates as a HOPO is one the engine lets the player hammer on.
/// </summary>
public static class NoteKinds
{
    /// <summary>
    /// The kind of each note, by index. A natural HOPO is a single note starting within
    /// <paramref name="hopoThresholdTicks"/> after the previous note on a fret that note didn't
    /// hold; forcing then flips (Toggle) or sets that, and a tap is a tap whatever else holds.
    /// </summary>
    public static NoteKind[] Classify(IReadOnlyList<Note> notes, long hopoThresholdTicks)
    {
        var kinds = new NoteKind[notes.Count];
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            int lanes = Lanes(note);
            bool natural = i > 0 && BitOperations.PopCount((uint)lanes) == 1
                && note.Tick - notes[i - 1].Tick <= hopoThresholdTicks
                && (lanes & Lanes(notes[i - 1])) == 0;
            bool hopo = note.Forcing switch
            {
                NoteForcing.Toggle => !natural,
                NoteForcing.ForceHopo => true,
                NoteForcing.ForceStrum => false,
                _ => natural,
            };
            kinds[i] = note.IsTap ? NoteKind.Tap : hopo ? NoteKind.Hopo : NoteKind.Strum;
        }
        return kinds;
    }

    // The frets plus the open lane as a sixth bit, so open after open counts as the same lane.
    private static int Lanes(Note note) => (int)note.Frets | (note.IsOpen ? 1 << Lane.Open : 0);
}
