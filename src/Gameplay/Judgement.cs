/*
 * Judgement levels with explicit values 0, 50, 100 and 300, from Miss to Great.
 */
namespace Rhythm.Core.Gameplay;

public enum Judgement
{
    Miss = 0,
    Meh = 50,
    Ok = 100,
    Great = 300
}
