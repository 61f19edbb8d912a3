/*
 * Move steps and results, with None as the zero default.
 */
namespace CyriBex.Travel;

public enum MoveAct
{
    None = 0,
    Take = 1,
    Ask = 2,
    GiveBack = 3,
    Place = 4,
    Give = 5,
    Moved = 6,
    Stayed = 7,
}
