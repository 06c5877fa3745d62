/*
 * Rating record for one instrument and difficulty: stars, three component scores, note count and
 * PpPool.
 */
using Rhythm.Core.Charts;

namespace Rhythm.Core.Library;

public struct PartRating
{
    public Instrument Instrument;
    public Difficulty Difficulty;
    public double Stars;
    public double Technique;
    public double Speed;
    public double Flow;
    public int NoteCount;
    public PpPool Pool;
}
