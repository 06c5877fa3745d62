/*
 * Four pools, Guitar, Bass, Drums and Keys, numbered 0 to 3.
 */
namespace Rhythm.Core.Library;

public enum PpPool
{
    Guitar,
    Bass,
    Drums,
    Keys
}
