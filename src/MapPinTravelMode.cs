/*
 * Map pin travel modes: none, player or cheat.
 */
namespace CyriBex.Travel;

public enum MapPinTravelMode
{
    None = 0,
    Player = 1,
    Cheat = 2,
}
