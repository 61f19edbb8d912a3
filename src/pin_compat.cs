using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel
{
    // The pin clustering setting; while it is off, pins are built with size zero.
    public static class MapPins
    {
        private static Setting<bool> _on;

        /// <summary>
        /// Reads false before Init and after the ledger entry has run.
        /// </summary>
        public static bool Enabled { get { return _on != null && _on.Value; } }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("pin_clusters", "Cluster map pins", true);
            _on.Changed += FullMap.RefreshPins;

            // The ledger entry unhooks the refresh handler before dropping the setting, so a later
            // change cannot refresh the map.
            Ledger.Add("travel map pins state", delegate
            {
                _on.Changed -= FullMap.RefreshPins;
                _on = null;
            });
        }

        public static List<PinClusters.Cluster> Build(IList<PinClusters.Pin> pins,
            float zoom, float pinSize, float minZoom, PinClusters.Workspace work = null)
        {
            // With clustering off, a pin size of zero is passed instead of pinSize.
            return PinClusters.Build(pins, zoom, Enabled ? pinSize : 0f, minZoom, work);
        }
    }

    // Travel from the map to a pin, as a player or through the cheat mode.
    internal static class MapPinTravel
    {
        internal static Setting<bool> Register(SettingsPage page)
        {
            // Off by default and set by the server.
            return page.Toggle("map_pin_travel", "Map pin travel", false,
                SettingPolicy.Server);
        }

        // The mode that runs; the no-map key rules out both modes.
        internal static MapPinTravelMode Mode(Setting<bool> setting)
        {
            // A null setting counts as off.
            return MapPinTravelRules.Mode(setting?.Value ?? false,
                CheatTravel.Available, NoMap(),
                ModuleSetParity.ServerLacksCyriBex);
        }

        internal static bool NoMap()
        {
            // False while no zone system exists.
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);
        }

        internal static bool GoHere(Setting<bool> setting, Vector3 target, bool cheatPin)
        {
            switch (Mode(setting))
            {
                case MapPinTravelMode.Player: return GoAsPlayer(target);
                // In cheat mode only pins flagged as cheat pins travel.
                case MapPinTravelMode.Cheat: return cheatPin && CheatTravel.GoHere(target);
                default: return false;
            }
        }

        // The local player travels only when free to start and nothing blocks
        // the teleport; a refusal is shown in the centre of the screen.
        private static bool GoAsPlayer(Vector3 target)
        {
            var player = Player.m_localPlayer;
            var zones = ZoneSystem.instance;
            // No player or no zone system refuses without a message.
            if (player == null || zones == null) return false;
            var view = player.m_nview;
            // Only the owner of a valid network view may start.
            if (!MapPinTravelRules.CanStart(view != null && view.IsValid() && view.IsOwner(),
                player.IsDead(), player.IsTeleporting(), player.m_isLoading,
                player.InIntro()))
                return false;

            // Refusal's check order decides which message is shown when several apply.
            var refusal = MapPinTravelRules.Refusal(zones.GetGlobalKey(GlobalKeys.NoPortals),
                PortalNet.BossBlocked(), OnVehicle(player), player.IsTeleportable(false));
            if (refusal != null) { player.Message(MessageHud.MessageType.Center, refusal); return false; }
            return PinTeleport.TryGo(player, target);
        }

        private static bool OnVehicle(Player player)
        {
            // Steering or riding a ship, sitting on a cart or ship, or pulling a cart all count.
            if (player.IsAttachedToShip() || player.GetControlledShip() != null) return true;
            var bench = player.GetAttachPoint();
            if (bench != null && (bench.GetComponentInParent<Vagon>() != null
                || bench.GetComponentInParent<Ship>() != null)) return true;
            // A player pulling a cart counts as on a vehicle.
            foreach (var v in Vagon.m_instances)
                if (v != null && v.m_attachedObject == player.gameObject) return true;
            return false;
        }
    }

    public static class MapPinTravelRules
    {
        // No map rules out travel. Player travel needs the setting and a
        // server that has the module; otherwise cheats decide.
        public static MapPinTravelMode Mode(bool enabled, bool cheats,
            bool noMap, bool plainServer)
        {
            // The no-map key wins even over cheats.
            if (noMap) return MapPinTravelMode.None;
            // A server without the module blocks player travel but still leaves cheat travel.
            if (enabled && !plainServer) return MapPinTravelMode.Player;
            return cheats ? MapPinTravelMode.Cheat : MapPinTravelMode.None;
        }

        public static bool CanStart(bool owner, bool dead, bool teleporting, bool loading, bool intro)
        { return owner && !dead && !teleporting && !loading && !intro; }

        // Null when travel may start; otherwise the message key to show.
        public static string Refusal(bool portalsOff, bool bossBlocked,
            bool onVehicle, bool teleportable)
        {
            // First match wins, e.g. portals off and a boss nearby give "$msg_blocked".
            if (portalsOff) return "$msg_blocked";
            if (bossBlocked) return "$msg_blockedbyboss";
            if (onVehicle) return "$msg_portal_blocked";
            if (!teleportable) return "$msg_noteleport";
            return null;
        }
    }

    public sealed class MapSceneRules
    {
        public object Owner { get; private set; }
        /// <summary>
        /// Needs a restore when something is held and the current owner is null or a different
        /// object.
        /// </summary>
        public bool NeedsRestore(object current, bool hasOverlay, bool hasPopover)
        { return (Owner != null || hasOverlay || hasPopover) && (current == null || !ReferenceEquals(Owner, current)); }

        // Undo steps run in reverse order on Restore.
        public readonly System.Collections.Generic.List<System.Action> Undo = new System.Collections.Generic.List<System.Action>();
        /// <summary>
        /// Capturing for the same owner keeps the undo steps; a new owner first runs and clears the
        /// old ones.
        /// </summary>
        public void Capture(object owner)
        { if (ReferenceEquals(Owner, owner)) return; Restore(); Owner = owner; }
        public void Restore()
        {
            // A failing step is ignored so later steps still run; the list is cleared so each step
            // runs once.
            for (int i = Undo.Count - 1; i >= 0; i--)
                try { Undo[i](); } catch { }
            Undo.Clear(); Owner = null;
        }
    }

    // Saves a native filter array for one owner; capturing for another owner
    // restores the previous array first.
    public sealed class MapFilterSnapshot
    {
        private bool[] _native;
        private bool[] _saved;
        public object Owner { get; private set; }
        /// <summary>
        /// Same owner and same array is a no-op; a null array still restores the previous one and
        /// leaves nothing held.
        /// </summary>
        public void Capture(object owner, bool[] native)
        { if (ReferenceEquals(Owner, owner) && _native == native) return; Restore(); if (native == null) return; Owner = owner; _native = native; _saved = (bool[])native.Clone(); }
        public object Restore()
        {
            var old = Owner;
            // Copies back into the array that was captured, so whoever holds that array sees the
            // saved values.
            if (_native != null && _saved != null) Array.Copy(_saved, _native, _saved.Length);
            Owner = null; _native = null; _saved = null;
            // The previous owner, or null when nothing was held.
            return old;
        }
    }

    // Retargets the wheel call only when exactly one is found; otherwise the
    // method stays as it is.
    public static class MapWheelPatch
    {
        public static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions, MethodInfo original,
            MethodInfo replacement, Action<string> warn)
        {
            var list = instructions.ToList();
            // Zero or several matches leave the method untouched.
            var calls = original == null ? 0
                : list.Count(i => i.Calls(original));
            if (original == null || replacement == null || calls != 1)
            {
                warn("Travel map wheel patch expected one wheel call; found "
                    + calls + ". Panel wheel suppression is unavailable for "
                    + "this game build.");
                return list;
            }
            foreach (var i in list)
                if (i.Calls(original)) i.operand = replacement;
            return list;
        }
    }
}
