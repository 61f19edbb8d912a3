/*
 * Pure rules for transport pins: text cleanup, fallbacks to localized names, and the test for
 * keeping a pin on unload.
 */
namespace CyriBex.Travel;

using CyriBex.Core;

public static class TransportRules
{
    /// <summary>
    /// ZDO string key holding a custom label.
    /// </summary>
    public const string LabelKey = "mw.inventory.label";
    public const int LabelLimit = 40;

    public static string PortalName(string tag)
    {
        tag = Plain(tag);
        if (tag.Length != 0)
            return tag;
        return Lang.T("travel.portal", "Portal");
    }

    /// <summary>
    /// The custom label comes first, cut to 40 characters, then the game's own name, then a
    /// localized Cart or Boat.
    /// </summary>
    public static string VehicleName(string custom, string native, bool cart)
    {
        custom = Plain(custom);
        if (custom.Length > LabelLimit)
            custom = custom.Substring(0, LabelLimit);
        if (custom.Length > 0)
            return custom;

        native = Plain(native);
        if (native.Length > 0)
            return native;

        return cart
            ? Lang.T("travel.cart", "Cart")
            : Lang.T("travel.boat", "Boat");
    }

    /// <summary>
    /// Any one condition is enough to park.
    /// </summary>
    public static bool ParkOnUnload(bool known, bool builtByPlayer, bool aboard)
    {
        return known | builtByPlayer | aboard;
    }

    private static string Plain(string text)
    {
        // Replaces $, < and > with spaces and trims, so "<Raft>" becomes "Raft"; null or empty
        // gives empty text.
        if (string.IsNullOrEmpty(text))
            return "";
        return text.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ').Trim();
    }
}
