namespace CyriBex.Travel
{
    /// <summary>
    /// As with any C# enum, a zeroed field reads as the first member: None, Public, Go or Full.
    /// </summary>
    public enum MapPinTravelMode
    {
        None,
        Player,
        Cheat
    }

    public enum PortalAccess
    {
        Public,
        Private,
        Admin
    }

    public enum PortalDeparture
    {
        Go,
        Gone,
        CannotCarry,
        WardDenied
    }

    public enum PortalListStatus
    {
        Full,
        Same,
        Busy
    }

    public struct PortalRow
    {
        public PortalEntry Portal;
        public string Name;
        public float Distance;
        public bool Favorite;
    }
}
