/*
 * Byte-sized note forcing modes: None, Toggle, ForceHopo and ForceStrum, numbered 0 to 3.
 */
namespace Rhythm.Core.Charts;

public enum NoteForcing : byte
{
    None,
    Toggle,
    ForceHopo,
    ForceStrum
}
