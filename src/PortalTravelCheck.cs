/*
 * What the server found about one portal trip, judged in order by PortalRules.Judge.
 */
namespace CyriBex.Travel;

public struct PortalTravelCheck
{
    public bool Serving;
    public bool NoPortals;
    public bool BossBlocked;
    public bool SourceFound;
    public bool TargetFound;
    public bool Same;
    public float PlayerDistance;
    public PortalAccess SourceAccess;
    public bool SourceOwned;
    public PortalAccess TargetAccess;
    public bool TargetOwned;
    public bool Admin;
}
