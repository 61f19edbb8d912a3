/*
 * Portal departure results, with Go as the zero default.
 */
namespace CyriBex.Travel;

public enum PortalDeparture
{
    Go = 0,
    Gone = 1,
    CannotCarry = 2,
    WardDenied = 3,
}
