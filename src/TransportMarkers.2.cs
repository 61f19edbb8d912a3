using System;
using System.Collections.Generic;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>
    /// Keeps at most one minimap pin per network object, keyed "UserKey:ID" from its ZDO id. Marked
    /// holds only pins added here, so IsMarker can tell them from other pins.
    /// </summary>
    public static class TransportMarkers
    {
        static Setting<bool> _on;
        static bool _mute;
        static string _dying;
        static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        static readonly HashSet<Minimap.PinData> Marked = new HashSet<Minimap.PinData>();
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// False while muted or toggled off. Before Init the null setting counts as on.
        /// </summary>
        public static bool Enabled { get { return !_mute && (_on == null || _on.Value); } }

        private static class Patches
        {
            [HarmonyPatch(typeof(TeleportWorld), "Awake")]
            [HarmonyPostfix]
            static void AfterPortalAwake(TeleportWorld __instance) { DiscoverPortal(__instance); }
            /// <summary>
            /// Runs again after a tag change so the pin name follows renames.
            /// </summary>
            [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
            [HarmonyPostfix]
            static void AfterPortalTag(TeleportWorld __instance) { DiscoverPortal(__instance); }
            [HarmonyPatch(typeof(ShipControlls), "OnUseStop")]
            [HarmonyPostfix]
            static void AfterLeaveShip(ShipControlls __instance, Player player) { LeaveShip(__instance, player); }
            /// <summary>
            /// Prefix so m_attachedObject still points at the player when it is compared.
            /// </summary>
            [HarmonyPatch(typeof(Vagon), "Detach")]
            [HarmonyPrefix]
            static void BeforeLeaveCart(Vagon __instance) { LeaveCart(__instance); }
            /// <summary>
            /// Prefix so the ZDO is still readable before the reset.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
            [HarmonyPrefix]
            static void BeforeViewReset(ZNetView __instance) { NoteReset(__instance); }
            /// <summary>
            /// The prefix stores the id and the postfix forgets it. Only one id is held between the
            /// pair.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Destroy")]
            [HarmonyPrefix]
            static void BeforeDestroyObject(GameObject go) { NoteDying(go); }
            [HarmonyPatch(typeof(ZNetScene), "Destroy")]
            [HarmonyPostfix]
            static void AfterDestroyObject() { FinishDying(); }
            [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
            [HarmonyPostfix]
            static void AfterZdoDestroyed(ZDO zdo) { ForgetZdo(zdo); }
            /// <summary>
            /// Muting first means object teardown during shutdown cannot add pins.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
            [HarmonyPrefix]
            static void BeforeShutdown() { Mute(); }
        }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("transport_markers", "Transport markers", true);
            _on.Changed += OnSetting;
            Harmony harmony = new Harmony("miteren.cyribex.travel.transport");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "travel transport markers");
            Ledger.Add("travel transport markers state", () =>
            {
                _on.Changed -= OnSetting; _on = null; _mute = false; ClearPins();
            });
        }
        public static void OnWorld(Minimap map)
        {
            // A null map means no world is loaded, so every pin is dropped.
            _mute = map == null;
            if (_mute) ClearPins();
        }
        /// <summary>
        /// Turning off removes pins. Turning on restores nothing until portal, ship or cart events
        /// fire again.
        /// </summary>
        static void OnSetting() { if (_on != null && !_on.Value) ClearPins(); }
        public static void Mute() { _mute = true; ClearPins(); }

        public static void DiscoverPortal(TeleportWorld portal)
        {
            if (!Enabled || portal == null || portal.m_nview == null || !portal.m_nview.IsValid()) return;
            ZDO zdo = portal.m_nview.GetZDO();
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            Upsert(Id(zdo), portal.transform.position, Minimap.PinType.Icon4,
                TransportRules.PortalName(tag), null);
        }
        public static void LeaveShip(ShipControlls controls, Player player)
        {
            // Only the local player leaving the controls parks a marker.
            if (!Enabled || player == null || player != Player.m_localPlayer ||
                controls == null || controls.m_ship == null) return;
            Ship ship = controls.m_ship;
            ZNetView view = ship.m_nview;
            if (view == null || !view.IsValid()) return;
            Park(Id(view.GetZDO()), ship.transform.position, Label(ship.gameObject, controls.GetHoverName()),
                Icon(ship.gameObject));
        }
        public static void LeaveCart(Vagon cart)
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || cart == null || player == null || cart.m_attachedObject != player.gameObject) return;
            ZNetView view = cart.m_nview;
            if (view == null || !view.IsValid()) return;
            Park(Id(view.GetZDO()), cart.transform.position, Label(cart.gameObject, cart.GetHoverName()),
                Icon(cart.gameObject));
        }

        public static void NoteReset(ZNetView view)
        {
            if (!Enabled || view == null) return;
            Ship ship = view.GetComponent<Ship>();
            // Ship wins if both components exist, so cart is null whenever ship is set.
            Vagon cart = ship == null ? view.GetComponent<Vagon>() : null;
            if (ship == null && cart == null) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null || !zdo.IsValid()) return;
            string id = Id(zdo);
            Player player = Player.m_localPlayer;
            bool mine = player != null && zdo.GetLong(ZDOVars.s_creator, 0L) == player.GetPlayerID();
            bool docked = ship != null && player != null && ship.IsPlayerInBoat(player);
            // Parks if the object is already pinned, was built by the local player, or carries the
            // local player.
            bool parkable = TransportRules.ParkOnUnload(Pins.ContainsKey(id), mine, docked);
            if (!parkable) return;
            GameObject body = ship != null ? ship.gameObject : cart.gameObject;
            string native = ship != null && ship.m_shipControlls != null
                ? ship.m_shipControlls.GetHoverName() : cart.GetHoverName();
            Park(id, body.transform.position, Label(body, native), Icon(body));
        }
        public static void NoteDying(GameObject go)
        {
            // Cleared first so a failed lookup never leaves an older id for FinishDying.
            _dying = null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null && zdo.IsValid()) _dying = Id(zdo);
        }
        public static void FinishDying()
        {
            if (_dying != null) Forget(_dying);
            _dying = null;
        }
        public static void ForgetZdo(ZDO zdo)
        {
            if (zdo != null) Forget(Id(zdo));
        }
        /// <summary>
        /// Drops a pin from both collections without touching the map. The id is found by a linear
        /// scan of Pins.
        /// </summary>
        public static void Detach(Minimap.PinData pin)
        {
            if (!IsMarker(pin)) return;
            string mapped = null;
            foreach (KeyValuePair<string, Minimap.PinData> pair in Pins)
                if (pair.Value == pin) { mapped = pair.Key; break; }
            if (mapped != null) Pins.Remove(mapped);
            Marked.Remove(pin);
        }
        public static bool IsMarker(Minimap.PinData pin) { return pin != null && Marked.Contains(pin); }

        internal static bool HasPortal(ZDOID id)
        {
            if (!Enabled) return false;
            Minimap.PinData pin;
            // Uses the same key format as Id so a ZDOID can be looked up directly.
            return Pins.TryGetValue(id.UserKey + ":" + id.ID, out pin) && pin != null && !string.IsNullOrEmpty(pin.m_name);
        }

        static void Park(string id, Vector3 pos, string name, Sprite icon)
        {
            Upsert(id, pos, Minimap.PinType.Icon3, name, icon);
        }
        static void Upsert(string id, Vector3 pos, Minimap.PinType type, string name, Sprite icon)
        {
            Minimap map = Minimap.instance;
            if (map == null || string.IsNullOrEmpty(id)) return;
            Minimap.PinData existing;
            // An existing pin is reused only while it is still on the map. Otherwise a new one
            // replaces it.
            if (Pins.TryGetValue(id, out existing) && existing != null && map.m_pins != null && map.m_pins.Contains(existing))
            {
                // Computed before the fields are overwritten. A null icon keeps the current icon
                // and does not count as a change.
                bool changed = existing.m_name != name || existing.m_pos != pos ||
                    (icon != null && existing.m_icon != icon);
                existing.m_pos = pos; existing.m_name = name ?? "";
                if (icon != null) existing.m_icon = icon;
                if (changed) FullMap.RewritePinText(map, existing);
                return;
            }
            // A stale pin is dropped from Marked so IsMarker stops matching it.
            if (existing != null) Marked.Remove(existing);
            Minimap.PinData pin = map.AddPin(pos, type, name ?? "", false, false, 0L, default(Splatform.PlatformUserID));
            if (icon != null) pin.m_icon = icon;
            Pins[id] = pin; Marked.Add(pin);
        }
        static void Forget(string id)
        {
            Minimap.PinData pin;
            if (!Pins.TryGetValue(id, out pin)) return;
            // The map pin is removed only if it is still listed there.
            Pins.Remove(id); Marked.Remove(pin); FullMap.ReleaseIfTracked(pin);
            Minimap map = Minimap.instance;
            if (map != null && pin != null && map.m_pins != null && map.m_pins.Contains(pin)) map.RemovePin(pin);
        }
        static void ClearPins()
        {
            Minimap map = Minimap.instance;
            if (map != null && map.m_pins != null)
                foreach (Minimap.PinData pin in Pins.Values)
                {
                    if (pin != null && map.m_pins.Contains(pin)) map.RemovePin(pin);
                    FullMap.ReleaseIfTracked(pin);
                }
            // Clearing _dying makes a pending FinishDying do nothing.
            Pins.Clear(); Marked.Clear(); _dying = null;
        }
        static string Id(ZDO zdo)
        {
            ZDOID id = zdo.m_uid;
            return id.UserKey + ":" + id.ID;
        }
        static string Label(GameObject body, string native)
        {
            return TransportRules.VehicleName(CustomLabel(body), native, body != null && body.GetComponent<Vagon>() != null);
        }
        static string CustomLabel(GameObject body)
        {
            if (body == null) return "";
            // Includes inactive children, and the first non-empty container label wins. The
            // object's own ZDO is checked last.
            foreach (Container container in body.GetComponentsInChildren<Container>(true))
            {
                ZNetView view = container.m_nview;
                if (view == null || !view.IsValid()) continue;
                string candidate = view.GetZDO().GetString(TransportRules.LabelKey, "");
                if (!string.IsNullOrEmpty(candidate)) return candidate;
            }
            ZNetView root = body.GetComponent<ZNetView>();
            return root != null && root.IsValid() ? root.GetZDO().GetString(TransportRules.LabelKey, "") : "";
        }
        static Sprite Icon(GameObject body)
        {
            string prefab = Utils.GetPrefabName(body);
            if (string.IsNullOrEmpty(prefab)) return null;
            Sprite icon;
            // Null results are cached too, so a prefab without an item icon is looked up only
            // once.
            if (Icons.TryGetValue(prefab, out icon)) return icon;
            icon = ItemIcon(prefab);
            Icons[prefab] = icon;
            return icon;
        }
        static Sprite ItemIcon(string prefab)
        {
            if (ObjectDB.instance == null) return null;
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData.m_shared : null;
            Sprite[] icons = shared != null ? shared.m_icons : null;
            return icons == null || icons.Length == 0 ? null : icons[0];
        }
    }

    public static class TransportRules
    {
        public const string LabelKey = "mw.inventory.label";
        public const int LabelLimit = 40;
        /// <summary>
        /// A tag that is empty after cleanup shows the localized "Portal".
        /// </summary>
        public static string PortalName(string tag) { string t = Plain(tag); return t.Length == 0 ? Lang.T("travel.portal", "Portal") : t; }
        public static string VehicleName(string custom, string native, bool cart)
        {
            // Custom labels are cut to 40 characters after cleanup. A 50-character label keeps its
            // first 40.
            custom = Plain(custom); if (custom.Length > LabelLimit) custom = custom.Substring(0, LabelLimit);
            if (custom.Length > 0) return custom;
            native = Plain(native); return native.Length > 0 ? native : (cart ? Lang.T("travel.cart", "Cart") : Lang.T("travel.boat", "Boat"));
        }
        public static bool ParkOnUnload(bool known, bool builtByPlayer, bool aboard) { return known || builtByPlayer || aboard; }
        static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Strips "$" so text is not read as a localization token, and angle brackets so it is
            // not read as rich-text tags.
            return text.Replace('$', ' ').Replace('<', ' ').Replace('>', ' ').Trim();
        }
    }
}
