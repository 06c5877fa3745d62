/*
 * Six grades with values 0 to 5, declared from D up to SS.
 */
namespace Rhythm.Core.Gameplay;

public enum Grade
{
    D,
    C,
    B,
    A,
    S,
    SS
}
