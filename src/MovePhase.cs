/*
 * Four move phases, starting from Start at zero.
 */
namespace CyriBex.Travel;

public enum MovePhase
{
    Start = 0,
    Wait = 1,
    Look = 2,
    Over = 3,
}
