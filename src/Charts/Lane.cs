/*
 * Lane indices: colored frets 0 to 4 match FretMask bit positions, Open is 5, and Count is 6.
 */
namespace Rhythm.Core.Charts;

public static class Lane
{
    public const int Green = 0;
    public const int Red = 1;
    public const int Yellow = 2;
    public const int Blue = 3;
    public const int Orange = 4;
    public const int Open = 5;
    public const int Count = 6;
}
