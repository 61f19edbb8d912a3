/*
 * Keeps one minimap pin per networked object id, for portals and for boats and carts the local
 * player leaves behind. Harmony hooks feed the public methods: portal awake, retag and update;
 * leaving ship controls; cart detach; ZDO reset; scene destroy; ZDO destruction; and shutdown.
 * Upsert is the one place that creates or updates pins. Forget, Detach and ClearPins drop them.
 * Pins maps ids to pins, and Marked holds the same pins for IsMarker. A removal through
 * ZNetScene.Destroy is split in two: NoteDying stores the id in the prefix, and FinishDying
 * forgets it in the postfix.
 */
namespace CyriBex.Travel;

using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using Splatform;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Map pins for portals and for the boats and carts the local player leaves behind.
/// </summary>
public static class TransportMarkers
{
    private static Setting<bool> _on;
    /// <summary>
    /// Set while there is no minimap or after scene shutdown; it overrides the toggle.
    /// </summary>
    private static bool _mute;
    /// <summary>
    /// Object id carried from the prefix to the postfix of ZNetScene.Destroy.
    /// </summary>
    private static ZDOID _dying;
    /// <summary>
    /// A stored pin can already be gone from map.m_pins; Upsert and Forget check this before
    /// reusing or removing it.
    /// </summary>
    private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new();
    /// <summary>
    /// Mirrors the pins held in Pins, as a set so IsMarker needs one lookup.
    /// </summary>
    private static readonly HashSet<Minimap.PinData> Marked = new();
    /// <summary>
    /// Item icons cached by prefab name, including null results, so a failed lookup is not
    /// repeated.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new();

    /// <summary>
    /// With no setting object, before Init or after teardown, only _mute decides.
    /// </summary>
    public static bool Enabled => !_mute && (_on == null || _on.Value);

    public static bool IsMarker(Minimap.PinData pin)
    {
        return pin != null && Marked.Contains(pin);
    }

    public static void Init(SettingsPage page)
    {
        page.ShowOn("hud");
        page.Group("World");
        _on = page.Toggle("transport_markers", "Transport markers", true,
            SettingPolicy.Client);
        page.Group(null);
        page.ShowOn(null);
        _on.Changed += OnSetting;

        Harmony h = new("miteren.cyribex.travel.transport");
        h.PatchAll(typeof(Patches));
        LedgerTrack.Patch(h, "travel transport markers");
        Ledger.Add("travel transport markers state", () =>
        {
            _on.Changed -= OnSetting;
            _on = null;
            _mute = false;
            ClearPins();
        });
    }

    /// <summary>
    /// A null map mutes and clears all pins; a real map lifts the mute but re-adds nothing.
    /// </summary>
    public static void OnWorld(Minimap map)
    {
        _mute = map == null;
        if (_mute)
            ClearPins();
    }

    private static void OnSetting()
    {
        if (_on != null && !_on.Value)
            ClearPins();
    }

    public static void Mute()
    {
        _mute = true;
        ClearPins();
    }

    public static void DiscoverPortal(TeleportWorld portal)
    {
        SyncPortal(portal, false);
    }

    /// <summary>
    /// existingOnly comes from the UpdatePortal postfix. That path only renames pins that already
    /// exist, never creates one, and returns before Upsert when the name is unchanged.
    /// </summary>
    private static void SyncPortal(TeleportWorld portal, bool existingOnly)
    {
        if (!Enabled || Minimap.instance == null || portal == null ||
            portal.m_nview == null || !portal.m_nview.IsValid())
        {
            return;
        }

        ZDO zdo = portal.m_nview.GetZDO();
        Pins.TryGetValue(zdo.m_uid, out Minimap.PinData pin);
        if (existingOnly && pin == null)
            return;

        // The tag goes through the TravelNames filter and then PortalName, so an empty tag becomes
        // the localized word Portal.
        string name = TransportRules.PortalName(TravelNames.PortalTag(zdo));
        if (existingOnly && pin.m_name == name)
            return;

        // No sprite is passed, so the pin keeps whatever icon the map gives the Icon4 type.
        Upsert(zdo.m_uid, portal.transform.position, Minimap.PinType.Icon4,
            name, null);
    }

    public static void LeaveShip(ShipControlls controls, Player player)
    {
        // Only the local player's own departure from a ship is recorded.
        if (!Enabled || player == null || player != Player.m_localPlayer ||
            controls == null || controls.m_ship == null)
        {
            return;
        }

        Ship ship = controls.m_ship;
        ZNetView view = ship.m_nview;
        if (view == null || !view.IsValid())
            return;

        Park(view.GetZDO().m_uid, ship.transform.position,
            Label(ship.gameObject, controls.GetHoverName()), ship.gameObject,
            "boat");
    }

    /// <summary>
    /// Runs from a Detach prefix, so m_attachedObject is read before Detach itself executes. Only a
    /// cart attached to the local player is pinned.
    /// </summary>
    public static void LeaveCart(Vagon cart)
    {
        Player player = Player.m_localPlayer;
        if (!Enabled || cart == null || player == null ||
            cart.m_attachedObject != player.gameObject)
        {
            return;
        }

        ZNetView view = cart.m_nview;
        if (view == null || !view.IsValid())
            return;

        Park(view.GetZDO().m_uid, cart.transform.position,
            Label(cart.gameObject, cart.GetHoverName()), cart.gameObject, "cart");
    }

    /// <summary>
    /// Only follows carts that already have a pin; it never creates one.
    /// </summary>
    internal static void Moved(Vagon cart)
    {
        ZNetView view = cart != null ? cart.m_nview : null;
        if (!Enabled || view == null || !view.IsValid())
            return;

        ZDOID id = view.GetZDO().m_uid;
        if (Pins.ContainsKey(id))
        {
            Park(id, cart.transform.position,
                Label(cart.gameObject, cart.GetHoverName()), cart.gameObject,
                "cart");
        }
    }

    /// <summary>
    /// Runs before ZNetView.ResetZDO, while the ZDO can still be read. A boat or cart is pinned
    /// when it already has a pin, when its creator id equals the local player's id, or when the
    /// local player is aboard. Another player's cart that was never pinned gets no pin.
    /// </summary>
    public static void NoteReset(ZNetView view)
    {
        if (!Enabled || view == null)
            return;

        Ship ship = view.GetComponent<Ship>();
        // The cart is only looked up when there is no Ship, so an object with both is treated as a
        // boat.
        Vagon cart = ship == null ? view.GetComponent<Vagon>() : null;
        if (ship == null && cart == null)
            return;

        ZDO zdo = view.GetZDO();
        if (zdo == null || !zdo.IsValid())
            return;

        ZDOID id = zdo.m_uid;
        Player player = Player.m_localPlayer;
        bool aboard = ship != null && player != null && ship.IsPlayerInBoat(player);
        if (!TransportRules.ParkOnUnload(Pins.ContainsKey(id),
            player != null &&
                zdo.GetLong(ZDOVars.s_creator, 0L) == player.GetPlayerID(),
            aboard))
        {
            return;
        }

        GameObject body = ship != null ? ship.gameObject : cart.gameObject;
        string native = ship != null && ship.m_shipControlls != null
            ? ship.m_shipControlls.GetHoverName()
            : cart != null ? cart.GetHoverName() : "";
        Park(id, body.transform.position, Label(body, native), body,
            ship != null ? "boat" : "cart");
    }

    public static void NoteDying(GameObject go)
    {
        // Cleared first, so an id from an earlier call cannot carry over when this object has no
        // valid ZDO.
        _dying = ZDOID.None;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null && zdo.IsValid())
            _dying = zdo.m_uid;
    }

    public static void FinishDying()
    {
        if (!_dying.IsNone())
            Forget(_dying);
        _dying = ZDOID.None;
    }

    public static void ForgetZdo(ZDO zdo)
    {
        if (zdo != null)
            Forget(zdo.m_uid);
    }

    /// <summary>
    /// Drops the pin from this class's tables and from MapMarks but leaves it on the map. Its id is
    /// found by a reference scan of Pins.
    /// </summary>
    public static void Detach(Minimap.PinData pin)
    {
        if (!IsMarker(pin))
            return;

        ZDOID id = ZDOID.None;
        foreach (KeyValuePair<ZDOID, Minimap.PinData> item in Pins)
        {
            if (ReferenceEquals(item.Value, pin))
            {
                id = item.Key;
                break;
            }
        }

        if (!id.IsNone())
            Pins.Remove(id);
        Marked.Remove(pin);
        MapMarks.Forget(pin);
    }

    private static void Park(ZDOID id, Vector3 pos, string name, GameObject body,
        string art)
    {
        // The map art for the kind is preferred; the item icon of the body's prefab is the
        // fallback.
        Sprite sprite = Glyphs.GetMapArt(art);
        Upsert(id, pos, Minimap.PinType.Icon3, name,
            sprite != null ? sprite : Icon(body));
    }

    private static void Upsert(ZDOID id, Vector3 pos, Minimap.PinType type,
        string name, Sprite icon)
    {
        Minimap map = Minimap.instance;
        // An id of None or a missing minimap does nothing.
        if (map == null || id.IsNone())
            return;

        // A stored pin is reused only while it is still in map.m_pins. Otherwise a new pin is
        // added, and the stale one leaves Marked.
        if (Pins.TryGetValue(id, out Minimap.PinData pin) && pin != null &&
            map.m_pins != null && map.m_pins.Contains(pin))
        {
            // changed is computed before the fields are overwritten, so RewritePinText runs only
            // on a real difference. A null icon keeps the current icon and does not count as a
            // change.
            bool changed = pin.m_name != name || pin.m_pos != pos ||
                (icon != null && pin.m_icon != icon);
            pin.m_pos = pos;
            pin.m_name = name ?? "";
            if (icon != null)
                pin.m_icon = icon;
            if (changed)
                FullMap.RewritePinText(map, pin);
            return;
        }

        if (pin != null)
            Marked.Remove(pin);
        pin = map.AddPin(pos, type, name ?? "", false, false, 0L,
            default(PlatformUserID));
        if (icon != null)
            pin.m_icon = icon;
        Pins[id] = pin;
        Marked.Add(pin);
        // Icon4 pins are tagged as portals, and every other type as vehicles.
        MapMarks.Tag(pin, type == Minimap.PinType.Icon4
            ? MapKindRules.Role.Portal
            : MapKindRules.Role.Vehicle);
    }

    private static void Forget(ZDOID id)
    {
        // The bookkeeping goes first; the map pin is removed only if the map still holds it.
        if (!Pins.TryGetValue(id, out Minimap.PinData pin))
            return;

        Pins.Remove(id);
        Marked.Remove(pin);
        FullMap.ReleaseIfTracked(pin);
        Minimap map = Minimap.instance;
        if (map != null && pin != null && map.m_pins != null &&
            map.m_pins.Contains(pin))
        {
            map.RemovePin(pin);
        }
    }

    private static void ClearPins()
    {
        Minimap map = Minimap.instance;
        // Without a minimap nothing is removed from the map, but the tables and _dying are still
        // reset.
        if (map != null && map.m_pins != null)
        {
            foreach (Minimap.PinData pin in Pins.Values)
            {
                if (pin != null && map.m_pins.Contains(pin))
                    map.RemovePin(pin);
                FullMap.ReleaseIfTracked(pin);
            }
        }

        Pins.Clear();
        Marked.Clear();
        _dying = ZDOID.None;
    }

    internal static bool HasPortal(ZDOID id)
    {
        return Enabled && Pins.TryGetValue(id, out Minimap.PinData pin) &&
            pin != null && !string.IsNullOrEmpty(pin.m_name);
    }

    private static string Label(GameObject body, string native)
    {
        return TransportRules.VehicleName(CustomLabel(body), native,
            body != null && body.GetComponent<Vagon>() != null);
    }

    private static string CustomLabel(GameObject body)
    {
        if (body == null)
            return "";

        // The first non-empty label on any Container under the body, inactive children included,
        // wins over a label on the body's own ZDO.
        foreach (Container container in body.GetComponentsInChildren<Container>(true))
        {
            ZNetView view = container.m_nview;
            if (view != null && view.IsValid())
            {
                string label = view.GetZDO().GetString(TransportRules.LabelKey, "");
                if (!string.IsNullOrEmpty(label))
                    return label;
            }
        }

        ZNetView own = body.GetComponent<ZNetView>();
        if (own == null || !own.IsValid())
            return "";
        return own.GetZDO().GetString(TransportRules.LabelKey, "");
    }

    private static Sprite Icon(GameObject body)
    {
        string prefab = Utils.GetPrefabName(body);
        if (string.IsNullOrEmpty(prefab))
            return null;

        if (Icons.TryGetValue(prefab, out Sprite icon))
            return icon;

        icon = ItemIcon(prefab);
        Icons[prefab] = icon;
        return icon;
    }

    /// <summary>
    /// Uses the first icon of the item's shared data. A missing ObjectDB, prefab, ItemDrop or icon
    /// array gives null.
    /// </summary>
    private static Sprite ItemIcon(string prefab)
    {
        if (ObjectDB.instance == null)
            return null;

        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
        ItemDrop.ItemData.SharedData shared = drop != null
            ? drop.m_itemData.m_shared
            : null;
        Sprite[] icons = shared != null ? shared.m_icons : null;
        if (icons == null || icons.Length == 0)
            return null;
        return icons[0];
    }

    /// <summary>
    /// Portal postfixes cover a portal appearing, being retagged and updating. The prefix and
    /// postfix on ZNetScene.Destroy bracket an object's removal. The Shutdown prefix mutes and
    /// clears all pins.
    /// </summary>
    private static class Patches
    {
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        private static void AfterPortalAwake(TeleportWorld __instance) =>
            DiscoverPortal(__instance);

        [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
        [HarmonyPostfix]
        private static void AfterPortalTag(TeleportWorld __instance) =>
            DiscoverPortal(__instance);

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        [HarmonyPostfix]
        private static void AfterPortalUpdate(TeleportWorld __instance) =>
            SyncPortal(__instance, true);

        [HarmonyPatch(typeof(ShipControlls), "OnUseStop")]
        [HarmonyPostfix]
        private static void AfterLeaveShip(ShipControlls __instance, Player player) =>
            LeaveShip(__instance, player);

        [HarmonyPatch(typeof(Vagon), "Detach")]
        [HarmonyPrefix]
        private static void BeforeLeaveCart(Vagon __instance) =>
            LeaveCart(__instance);

        [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
        [HarmonyPrefix]
        private static void BeforeViewReset(ZNetView __instance) =>
            NoteReset(__instance);

        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        [HarmonyPrefix]
        private static void BeforeDestroyObject(GameObject go) => NoteDying(go);

        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        [HarmonyPostfix]
        private static void AfterDestroyObject() => FinishDying();

        [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
        [HarmonyPostfix]
        private static void AfterZdoDestroyed(ZDO zdo) => ForgetZdo(zdo);

        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        [HarmonyPrefix]
        private static void BeforeShutdown() => Mute();
    }
}
