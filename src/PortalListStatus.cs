/*
 * Portal list states, with Ok as the zero default.
 */
namespace CyriBex.Travel;

public enum PortalListStatus
{
    Ok = 0,
    Same = 1,
    Busy = 2,
}
