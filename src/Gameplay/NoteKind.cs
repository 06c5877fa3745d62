/*
 * Byte-sized note kinds: Strum, Hopo and Tap, numbered 0 to 2.
 */
namespace Rhythm.Core.Gameplay;

public enum NoteKind : byte
{
    Strum,
    Hopo,
    Tap
}
