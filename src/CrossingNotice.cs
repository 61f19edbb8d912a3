/*
 * Crossing notice kinds numbered 0 to 13, with Blocked as zero.
 */
namespace CyriBex.Travel;

public enum CrossingNotice
{
    Blocked = 0,
    Crew = 1,
    Preparing = 2,
    Failed = 3,
    Arrived = 4,
    CrewItems = 5,
    HoldItems = 6,
    Moved = 7,
    BerthBlocked = 8,
    LooseItems = 9,
    Ward = 10,
    NoGate = 11,
    GateSigns = 12,
    AmbiguousGate = 13,
}
