/*
 * Outcome values for a cart, with None as the zero default.
 */
namespace CyriBex.Travel;

public enum CartVerdict
{
    None = 0,
    Comes = 1,
    Stays = 2,
    Refuse = 3,
}
