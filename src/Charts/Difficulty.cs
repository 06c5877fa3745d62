/*
 * Four difficulty tiers with values 0 to 3, declared from Easy to Expert.
 */
namespace Rhythm.Core.Charts;

public enum Difficulty
{
    Easy,
    Medium,
    Hard,
    Expert
}
