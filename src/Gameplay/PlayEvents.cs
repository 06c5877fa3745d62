/*
 * Input kinds, event types and a mutable PlayEvent struct that records the time, note index,
 * judgement, timing error and whether the event came via a fret.
 */
namespace Rhythm.Core.Gameplay;

public enum PlayInputKind : byte
{
    Fret,
    Strum
}

public enum PlayEventType
{
    Hit,
    Miss,
    Overstrum,
    SustainTick
}

public struct PlayEvent
{
    public PlayEventType Type;
    public double TimeMs;
    public int NoteIndex;
    public Judgement Judgement;
    public double ErrorMs;
    public bool ViaFret;
}
