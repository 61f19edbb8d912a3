/*
 * Small result values: portal verdicts, ship gate refusals, why a companion stays, the next trip
 * step and who runs a moved object. Ok, None and Drop are the zero defaults.
 */
namespace CyriBex.Travel;

public enum PortalVerdict
{
    Ok, Off, Blocked, BossBlocked, MissingSource, TooFar, SourceDenied, SameTarget, MissingTarget, TargetDenied,
}

public enum ShipGateRefusal
{
    HullMoved, BerthObstructed, LooseObject, WardDenied, NoGate, GateSigns, AmbiguousGate, Unavailable,
}

public enum Stay
{
    None, WrongKind, NotYours, Ridden, Far, InUse, Hitched, Gone, Worn, Busy, OtherOwner, PutBack, SwitchedOff,
}

public enum TripStep
{
    Drop, Wait, Place,
}

public enum Runner
{
    None, Authority, Sender, Other,
}
