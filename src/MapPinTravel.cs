/*
 * Decides whether clicking a map pin moves the player, and carries out the move. Mode feeds the
 * server-policy toggle, cheat availability, the world's no-map key and whether the server lacks
 * CyriBex into MapPinTravelRules.Mode. GoHere dispatches on that mode. The player route checks
 * that the local player owns their network view and is free to act, then shows any refusal as a
 * centre message, and only then calls PinTeleport.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel
{
    internal static class MapPinTravel
    {
        /// <summary>
        /// Off by default and governed by the server's policy.
        /// </summary>
        internal static Setting<bool> Register(SettingsPage page) =>
            page.Toggle("map_pin_travel", "Map pin travel", false, SettingPolicy.Server);

        internal static MapPinTravelMode Mode(Setting<bool> setting) => MapPinTravelRules.Mode(
            setting?.Value == true, CheatTravel.Available, NoMap(), ModuleSetParity.ServerLacksCyriBex);

        /// <summary>
        /// With no ZoneSystem yet, the world is treated as having a map.
        /// </summary>
        internal static bool NoMap() => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);

        internal static bool GoHere(Setting<bool> setting, Vector3 target, bool cheatPin)
        {
            switch (Mode(setting))
            {
                case MapPinTravelMode.Player: return GoAsPlayer(target);
                // Cheat mode moves only pins flagged as cheat pins, and any other pin returns
                // false.
                case MapPinTravelMode.Cheat: return cheatPin && CheatTravel.GoHere(target);
                default: return false;
            }
        }

        private static bool GoAsPlayer(Vector3 target)
        {
            Player player = Player.m_localPlayer;
            ZoneSystem zones = ZoneSystem.instance;
            if (player == null || zones == null) return false;
            ZNetView nview = player.m_nview;
            // Counts as owner only when the view exists, is valid and is owned locally.
            bool owner = nview != null && nview.IsValid() && nview.IsOwner();
            if (!MapPinTravelRules.CanStart(
                    owner, player.IsDead(), player.IsTeleporting(), player.m_isLoading, player.InIntro()))
                return false;
            // The inventory check is passed as teleportable, and a false value yields the
            // no-teleport message.
            string refusal = MapPinTravelRules.Refusal(
                zones.GetGlobalKey(GlobalKeys.NoPortals), PortalNet.BossBlocked(),
                OnVehicle(player), player.GetInventory().IsTeleportable(false));
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, refusal);
                return false;
            }
            return PinTeleport.TryGo(player, target);
        }

        // Refuse anywhere the game's own mounts reset a transform.
        private static bool OnVehicle(Player player)
        {
            // Steering a ship counts as well as sitting on one.
            if (player.IsAttachedToShip() || player.GetControlledShip() != null) return true;
            Transform attach = player.GetAttachPoint();
            if (attach != null && (attach.GetComponentInParent<Vagon>() != null
                || attach.GetComponentInParent<Ship>() != null)) return true;
            // Catches a cart pulling the player even when the attach point is not under the cart.
            foreach (Vagon cart in Vagon.m_instances)
                if (cart != null && cart.m_attachedObject == player.gameObject) return true;
            return false;
        }
    }
}
