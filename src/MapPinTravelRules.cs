/*
 * Pure decisions over plain flags that MapPinTravel supplies from game state: which travel mode
 * applies, whether travel may start, and which game message refuses it.
 */
namespace CyriBex.Travel
{
    public static class MapPinTravelRules
    {
        public static MapPinTravelMode Mode(bool enabled, bool cheats, bool noMap, bool plainServer)
        {
            // A no-map world forbids travel even when cheats are available.
            if (noMap) return MapPinTravelMode.None;
            // Example: travel enabled on a server lacking CyriBex does not give player mode; it
            // falls to cheat mode when cheats are available and otherwise to None.
            if (enabled && !plainServer) return MapPinTravelMode.Player;
            return cheats ? MapPinTravelMode.Cheat : MapPinTravelMode.None;
        }

        // Real travel needs a player's own ground; loading is the close
        // approximation of the game's loading-screen window.
        public static bool CanStart(bool owner, bool dead, bool teleporting, bool loading, bool intro) =>
            owner && !dead && !teleporting && !loading && !intro;

        // Raise the game's own message when this returns one.
        public static string Refusal(bool portalsOff, bool bossBlocked, bool onVehicle, bool teleportable)
        {
            // The order decides which message shows when several apply; with portals off and a
            // boss block both true, "$msg_blocked" is returned.
            if (portalsOff) return "$msg_blocked";
            if (bossBlocked) return "$msg_blockedbyboss";
            if (onVehicle) return "$msg_portal_blocked";
            if (!teleportable) return "$msg_noteleport";
            return null;
        }
    }
}
