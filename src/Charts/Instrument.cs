/*
 * Five instrument kinds, numbered from zero in declaration order from Guitar to Keys.
 */
namespace Rhythm.Core.Charts;

public enum Instrument
{
    Guitar,
    GuitarCoop,
    Rhythm,
    Bass,
    Keys
}
