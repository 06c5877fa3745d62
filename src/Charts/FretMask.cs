/*
 * Bit flags for the five colored frets, so any combination fits in one byte.
 */
using System;

namespace Rhythm.Core.Charts;

[Flags]
public enum FretMask : byte
{
    None = 0,
    Green = 1,
    Red = 2,
    Yellow = 4,
    Blue = 8,
    Orange = 16
}
