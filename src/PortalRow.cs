/*
 * One portal list row: entry, name, distance and favorite flag.
 */
namespace CyriBex.Travel;

public struct PortalRow
{
    public PortalEntry Portal;
    public string Name;
    public float Distance;
    public bool Favorite;
}
