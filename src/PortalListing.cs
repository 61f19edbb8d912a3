/*
 * Carries one portal list reply with its status and source access details. PortalManagement.Show
 * uses it only when Status is Ok and Serving is true.
 */
using System.Collections.Generic;

namespace CyriBex.Travel
{
    internal sealed class PortalListing
    {
        public PortalListStatus Status;
        public long Stamp;
        public bool Serving;
        public bool SourceUsable;
        public PortalAccess SourceAccess;
        public PortalAccess[] Choices = new PortalAccess[0];
        public List<PortalEntry> Portals = new List<PortalEntry>();
    }
}
