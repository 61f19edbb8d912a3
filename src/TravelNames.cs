/*
 * Reads a portal's tag and tag author from a PortalEntry or a ZDO, then runs the tag through the
 * game's user-text filter with the author's platform id.
 */
namespace CyriBex.Travel;

using Splatform;

internal static class TravelNames
{
    internal static PlatformUserID Author(string text)
    {
        // Empty or unparsable text gives PlatformUserID.None.
        if (string.IsNullOrEmpty(text) ||
            !PlatformUserID.TryParse(text, out PlatformUserID author))
        {
            return PlatformUserID.None;
        }
        return author;
    }

    internal static string PortalTag(PortalEntry portal)
    {
        return PortalTag(portal.Tag, portal.TagAuthor);
    }

    internal static string PortalTag(ZDO portal)
    {
        return PortalTag(portal.GetString(ZDOVars.s_tag, ""),
            portal.GetString(ZDOVars.s_tagauthor, ""));
    }

    private static string PortalTag(string tag, string author)
    {
        return CensorShittyWords.FilterUGC(tag, UGCType.Text, Author(author), 0L,
            null);
    }
}
