/*
 * Combinable modifier flags with one bit each, and None as the empty set.
 */
using System;

namespace Rhythm.Core.Gameplay;

[Flags]
public enum Mods
{
    None = 0,
    Easy = 1 << 0,
    HardRock = 1 << 1,
    Hidden = 1 << 2
}
