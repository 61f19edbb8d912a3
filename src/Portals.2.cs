using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel;

/// <summary>Pick the other end on the map.</summary>
public static class Portals
{
    /// <summary>Picking is in progress.</summary>
    public static bool Active => _active;
    /// <summary>Portals on the loaded zones. Client state.</summary>
    internal static IList<PortalEntry> List { get { return Listed; } }

    /// <summary>The open portal, or nothing.</summary>
    internal static PortalKey SourceKey
    {
        // A default key means no portal is open.
        get { return _sourceId.IsNone() ? default(PortalKey) : new PortalKey(_sourceId.UserID, _sourceId.ID); }
    }

    /// <summary>Registers the setting and the hooks.</summary>
    public static void Init(SettingsPage page)
    {
        _mode = page.Choice("portal_travel", "Portal travel", "Pick on map", PortalRules.Modes);
        page.Button("portal_management", "Portal management", "Manage",
                    delegate
                    {
                        // The picker map is closed first so the management view never opens on top
                        // of a live pick.
                        if (_active) CloseMap();
                        PortalManagement.Open();
                    },
                    PortalManagement.Available);
        _mode.Changed += OnMode;

        PortalNet.Init();
        // With no setting registered, this never serves. The world's no-map key is passed on, so
        // the rules can refuse to serve on such a world.
        PortalNet.Serving = delegate { return _mode != null && PortalRules.Serving(_mode.Value, Settings.IsLockedOnServer(_mode.Id), ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap)); };
        PortalNet.AccessOn = delegate { return _mode != null && PortalRules.AccessApplies(_mode.Value, Settings.IsLockedOnServer(_mode.Id)); };
        PortalNet.ListArrived = OnList;
        PortalNet.GoAnswered = OnGo;
        PortalNet.AccessAnswered = OnAccess;

        Harmony harmony = new Harmony("miteren.cyribex.travel.portals");
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(PortalNet.ReceiveGuard));
        LedgerTrack.Patch(harmony, "travel portals");

        // The holder survives scene loads. The ticker stays off until a portal asks for a list,
        // and turns itself off again when nothing is pending.
        GameObject holder = new GameObject("CyriBex.PortalPick");
        UnityEngine.Object.DontDestroyOnLoad(holder);
        _ticker = holder.AddComponent<Ticker>();
        _ticker.enabled = false;
        LedgerTrack.Object(holder, "travel portal pick");
        Theme.Changed += PortalPicker.Drop;
        // Teardown unsubscribes before closing, so nothing fires into half-reset state. The cached
        // frame is reset so the next read starts fresh.
        Ledger.Add("travel portals state", delegate
        {
            Theme.Changed -= PortalPicker.Drop;
            _mode.Changed -= OnMode;
            Close();
            PortalManagement.Close();
            PortalPicker.Drop();
            _mode = null;
            _ticker = null;
            _stateFrame = -1;
            _guarding = _picking = _admin = false;
            _token = "";
            _pairSource = null;
            _pairing = false;
        });
    }

    static void OnMode()
    {
        // A changed setting invalidates this frame's cached read, so the checks below see the new
        // mode.
        _stateFrame = -1;
        if (_waiting && !Picking) { Close(); return; }
        if (_active && !Picking) CloseMap();
    }

    // Every hook on a portal asks twice; the read is one per frame, not two.
    static void ReadState()
    {
        // Caches per frame. Any code that changes the inputs must reset _stateFrame to -1, or the
        // old answer stands until the next frame.
        if (_stateFrame == Time.frameCount) return;
        _stateFrame = Time.frameCount;
        ZNet net = ZNet.instance;
        bool inWorld = net != null;
        bool server = inWorld && net.IsServer();
        bool relevant = inWorld && !server && ModuleSetParity.ServerModule("travel") == ModulePresence.RequiredRelevant;
        // With no setting registered, the mode reads as tag pairing.
        string mode = _mode != null ? _mode.Value : "Tag pairing";
        _picking = PortalRules.PickActive(mode, inWorld, server, relevant, Game.m_noMap);
        _guarding = PortalRules.GuardsPairs(mode, _mode != null && _mode.ServerInEffect, inWorld, server, relevant, Game.m_noMap);
        bool involved = _picking || _guarding;
        _admin = involved && Settings.CanAdmin;
        // The token is read only when this client picks or guards. Otherwise it stays empty, so
        // Owns has nothing to match.
        _token = involved ? PortalNet.MyToken : "";
    }

    static bool Picking { get { ReadState(); return _picking; } }
    static bool Guarding { get { ReadState(); return _guarding; } }

    static ZDO Data(TeleportWorld portal)
    {
        // Null for a missing portal or a net view that is gone or invalid. Every caller treats
        // null as "not a portal".
        if (portal == null || portal.m_nview == null || !portal.m_nview.IsValid()) return null;
        return portal.m_nview.GetZDO();
    }

    internal static PortalAccess AccessOf(ZDO zdo) { return PortalRules.Access(zdo.GetInt(PortalNet.AccessKey, 0)); }

    /// <summary>True on a portal this player may use: open to all, owned, or an admin's to use.</summary>
    static bool LooksOpen(ZDO zdo)
    {
        ReadState();
        return zdo != null && PortalRules.MayUse(AccessOf(zdo), PortalRules.Owns(zdo.GetString(PortalNet.OwnerKey, ""), _token), _admin);
    }

    static void Say(Player player, string text)
    {
        if (player != null && !string.IsNullOrEmpty(text)) player.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>
    /// True means the portal was taken over, and the prefix then skips the game's own trigger. Only
    /// the local player's collider counts.
    /// </summary>
    static bool Enter(TeleportWorldTrigger trigger, Collider collider)
    {
        if (!Picking || trigger == null || collider == null) return false;
        Player player = collider.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return false;
        TeleportWorld portal = trigger.m_teleportWorld;
        if (Data(portal) == null) return false;
        Ask(portal, player);
        return true;
    }

    static void Ask(TeleportWorld portal, Player player)
    {
        if (player.IsTeleporting() || player.IsDead()) return;
        ZoneSystem zones = ZoneSystem.instance;
        if (zones != null && zones.GetGlobalKey(GlobalKeys.NoPortals)) { Say(player, "$msg_blocked"); return; }
        if (PortalNet.BossBlocked()) { Say(player, "$msg_blockedbyboss"); return; }
        if (!player.IsTeleportable(portal.m_allowAllItems)) { Say(player, "$msg_noteleport"); return; }
        if (Minimap.instance == null) return;
        // Wipes any earlier request before the new source is stored, so an answer meant for
        // another portal finds no matching state.
        Close();
        _source = portal;
        _sourceId = Data(portal).m_uid;
        _waiting = true;
        // The deadline uses unscaled time, so a paused or slowed game still times out after five
        // seconds.
        _waitUntil = Time.unscaledTime + AnswerWait;
        if (_ticker != null) _ticker.enabled = true;
        AskList();
    }

    // A live map asks again quietly so entries that load as the player moves appear.
    static void AskList()
    {
        // While the map is open, the list is asked for again every 4 s. While waiting, no timed
        // ask is set, and stamp 0 asks for the full list.
        _askAt = _active ? Time.unscaledTime + 4f : float.PositiveInfinity;
        PortalNet.RequestList(_sourceId, _active ? _stamp : 0);
    }

    static bool Begin()
    {
        Minimap map = Minimap.instance;
        Player player = Player.m_localPlayer;
        // The map mode is read back after setting it, because SetMapMode may leave the map small.
        if (map == null || player == null || player.IsDead() || _source == null) return false;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        map.SetMapMode(Minimap.MapMode.Large);
        if (map.m_mode != Minimap.MapMode.Large) return false;
        _active = true;
        PortalPicker.Show(map);
        return true;
    }

    // The non-host arrival ask.
    static bool PairTaken(TeleportWorld portal, Player player)
    {
        // Runs only on clients that guard pairs. Returning true stops the game's own teleport
        // until the server answers.
        if (!Guarding || player == null || player != Player.m_localPlayer) return false;
        ZNet net = ZNet.instance;
        ZDO zdo = Data(portal);
        if (zdo == null || net == null || net.IsServer()) return false;
        ZoneSystem zones = ZoneSystem.instance;
        // For an unpaired portal, a blocked world, a boss block, forbidden items or a player
        // already teleporting, the game's own path runs unchanged.
        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()
            || (zones != null && zones.GetGlobalKey(GlobalKeys.NoPortals))
            || PortalNet.BossBlocked()
            || !player.IsTeleportable(portal.m_allowAllItems)
            || player.IsTeleporting()) return false;
        _pairSource = portal;
        _pairing = true;
        PortalNet.RequestGo(zdo.m_uid, ZDOID.None, true);
        return true;
    }

    // --- answers -------------------------------------------------------------------

    static void OnList(PortalListing listing)
    {
        _stateFrame = -1; // an answer can change who guards pairs
        if (!_waiting && !_active) return;
        // Busy retries after AnswerWait / 10 + 0.1 = 0.6 s.
        if (listing.Status == PortalListStatus.Busy) { _askAt = Time.unscaledTime + AnswerWait / 10f + 0.1f; return; }
        // Same means the server's list is unchanged since the stamp sent. Only favourites missing
        // a token are asked for.
        if (listing.Status == PortalListStatus.Same)
        {
            RequestPendingFavorites();
            return; // the list is still good
        }
        // The first answer opens the map. Later ones only refresh it, or close it when serving or
        // access has ended.
        if (_waiting)
        {
            _waiting = false;
            if (!listing.Serving) { Close(); return; }
            if (!listing.SourceUsable) { Say(Player.m_localPlayer, "$piece_noaccess"); Close(); return; }
            if (!Begin()) { Close(); return; }
            // AskList ran before the map was open and set no timed ask, so the first refresh is
            // scheduled here.
            _askAt = Time.unscaledTime + 4f;
        }
        else if (!listing.Serving || !listing.SourceUsable) { if (!listing.SourceUsable) Say(Player.m_localPlayer, "$piece_noaccess"); CloseMap(); return; }
        _stamp = listing.Stamp;
        _sourceAccess = listing.SourceAccess;
        _sourceChoices = listing.Choices;
        Listed.Clear();
        Listed.AddRange(listing.Portals);
        RequestPendingFavorites();
        // Framing happens once per opening, so later refreshes never undo the player's own panning
        // or zoom.
        if (!_framed) Frame();
        PortalPicker.MarkDirty();
    }

    // Frames the player and every listed portal in the large map's view.
    static void Frame()
    {
        Minimap map = Minimap.instance;
        Player player = Player.m_localPlayer;
        if (map == null || player == null || map.m_mapImageLarge == null) return;
        _framed = true;
        Rect rect = map.m_mapImageLarge.rectTransform.rect;
        Vector3 origin = player.transform.position;
        float cx;
        float cz;
        float zoom;
        // A zero height would divide by zero. When Fit fails, the view is left as the game had it.
        if (rect.height <= 0f || !PortalRules.Fit(Listed, origin.x, origin.z, rect.width / rect.height, map.m_textureSize * map.m_pixelSize, map.m_minZoom, map.m_maxZoom, out cx, out cz, out zoom)) return;
        // The map offset is relative to the player, not an absolute position.
        map.m_mapOffset = new Vector3(cx - origin.x, 0f, cz - origin.z);
        map.m_largeZoom = zoom;
    }

    // --- the pick ------------------------------------------------------------------

    /// <summary>The player chose a destination.</summary>
    internal static void Pick(PortalEntry portal)
    {
        Player player = Player.m_localPlayer;
        if (!_active || portal == null || player == null || _source == null) return;
        // Item limits are checked locally first to save a round trip. The move itself happens in
        // OnGo.
        if (!player.IsTeleportable(_source.m_allowAllItems)) { Say(player, "$msg_noteleport"); return; }
        PortalNet.RequestGo(_sourceId, new ZDOID(portal.Key.User, portal.Key.Id), false);
    }

    /// <summary>Everything walking through: checks, message, travel and the stat.</summary>
    static PortalDeparture Depart(TeleportWorld source, Player player, Vector3 position, Quaternion rotation, out bool left)
    {
        left = false;
        bool sourceKnown = source != null;
        // The distance is NaN when the source or the player is missing. The rules decide from
        // that.
        PortalDeparture departure = PortalRules.Departure(player != null && !player.IsDead(), sourceKnown, sourceKnown && player != null ? Utils.DistanceXZ(player.transform.position, source.transform.position) : float.NaN, sourceKnown ? source.m_activationRange : 0f, sourceKnown && player != null && player.IsTeleportable(source.m_allowAllItems));
        if (departure == PortalDeparture.CannotCarry) Say(player, "$msg_noteleport");
        if (departure != PortalDeparture.Ready) return departure;
        // Clients check the ward at the source only for a map pick. Pair travel is checked before
        // asking.
        if (_active && ZNet.instance != null && !ZNet.instance.IsServer()
            && !PrivateArea.CheckAccess(source.transform.position))
        {
            Say(player, "$piece_noaccess");
            return PortalDeparture.WardDenied;
        }
        // The exit is m_exitDistance ahead of the target and one unit up. At (0,0,0) facing +z
        // with distance 1, that is (0,1,1).
        Vector3 exit = position + rotation * Vector3.forward * source.m_exitDistance + Vector3.up;
        left = QuickPortals.Travel(source, player, exit, rotation);
        if (left && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
        return departure;
    }

    static void OnGo(PortalVerdict verdict, Vector3 position, Quaternion rotation)
    {
        Player player = Player.m_localPlayer;
        bool left;
        // A pair answer is used only while no map is open. MissingTarget stays silent.
        if (_pairing && !_active)
        {
            TeleportWorld source = _pairSource;
            _pairSource = null;
            _pairing = false;
            if (verdict == PortalVerdict.Ok) Depart(source, player, position, rotation, out left);
            else if (verdict != PortalVerdict.MissingTarget) Say(player, PortalRules.Message(verdict));
            return;
        }
        if (!_active) return;
        if (verdict == PortalVerdict.Ok)
        {
            // The map stays open after a failed departure unless the source is gone.
            if (Depart(_source, player, position, rotation, out left) == PortalDeparture.Gone || left) CloseMap();
            return;
        }
        Say(player, PortalRules.Message(verdict));
        // These verdicts leave the map open and refresh the list, so the player can pick again.
        if (verdict == PortalVerdict.TargetDenied || verdict == PortalVerdict.MissingTarget || verdict == PortalVerdict.SameTarget) AskList();
        else CloseMap();
    }

    /// <summary>The open portal and what its controls say now; false if the map closed.</summary>
    internal static bool SourceInfo(out string tag, out PortalAccess access, out PortalAccess[] choices)
    {
        tag = "";
        access = _sourceAccess;
        choices = _sourceChoices;
        ZDO zdo = Data(_source);
        // Access and choices keep their last known values even when this returns false.
        if (!_active || zdo == null) return false;
        tag = zdo.GetString(ZDOVars.s_tag, "");
        return true;
    }

    /// <summary>Sets the open portal's access. The map refreshes when the answer comes back.</summary>
    internal static void SetAccess(PortalAccess access)
    {
        if (_active && !_sourceId.IsNone()) PortalNet.RequestAccess(_sourceId, access, "");
    }

    static void OnAccess(ZDOID portal, bool changed, PortalAccess access)
    {
        // Management hears every answer. The picker reacts only when it is for the open portal.
        PortalManagement.Applied(portal, changed);
        if (!_active || portal != _sourceId) return;
        _sourceAccess = access;
        PortalPicker.MarkDirty();
        AskList(); // the list may have thinned, and someone else may have left the portal open
    }

    // --- favourites ----------------------------------------------------------------

    const string FavoritesPrefix = "mw.travel.portal_favorites.v2.";

    /// <summary>The world's saved favourites.</summary>
    internal static HashSet<PortalKey> Favorites()
    {
        Player player = Player.m_localPlayer;
        string key;
        List<PortalFavoriteRules.Entry> entries;
        if (!ReadFavorites(player, out key, out entries)) return new HashSet<PortalKey>();
        bool pending;
        HashSet<PortalKey> known = PortalFavoriteRules.Resolve(entries, Listed, out pending);
        // Resolve may update entries against the list. The updated form is written back.
        if (pending) SaveFavorites(player, key, entries);
        return known;
    }

    /// <summary>Flips one portal's favourite flag for this character and world.</summary>
    internal static void ToggleFavorite(PortalEntry portal)
    {
        Player player = Player.m_localPlayer;
        string key;
        List<PortalFavoriteRules.Entry> entries;
        if (!ReadFavorites(player, out key, out entries)) return;
        if (PortalFavoriteRules.ToggleFavorite(entries, portal)) { SaveFavorites(player, key, entries); PortalPicker.MarkDirty(); }
        else Say(player, Lang.T("travel.portal_favorite_pending", "Portal is syncing. Try again shortly."));
        // Token 0 marks an entry the server has not confirmed yet. Its token is requested, and the
        // next list ask is brought forward.
        if (portal.Token != 0) return;
        PortalNet.RequestFavorite(_sourceId, portal.Key);
        // Min keeps an earlier scheduled ask from being pushed back.
        _askAt = Mathf.Min(_askAt, Time.unscaledTime + AnswerWait / 10f + 0.1f);
    }

    static bool ReadFavorites(Player player, out string key, out List<PortalFavoriteRules.Entry> entries)
    {
        key = null;
        entries = null;
        if (player == null || ZNet.instance == null) return false;
        // The key is per world, and the invariant culture makes it read the same in any locale.
        // Changing the prefix would strand saved favourites.
        key = FavoritesPrefix + ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        string data;
        player.m_customData.TryGetValue(key, out data);
        return PortalFavoriteRules.TryRead(data, out entries);
    }

    static void SaveFavorites(Player player, string key, List<PortalFavoriteRules.Entry> entries)
    {
        // An empty list removes the key instead of storing an empty array.
        if (entries.Count == 0) player.m_customData.Remove(key);
        else player.m_customData[key] = Newtonsoft.Json.JsonConvert.SerializeObject(entries);
    }

    static void RequestPendingFavorites()
    {
        Player player = Player.m_localPlayer;
        string key;
        List<PortalFavoriteRules.Entry> entries;
        if (!ReadFavorites(player, out key, out entries) || entries.Count == 0) return;
        bool pending;
        HashSet<PortalKey> favorites = PortalFavoriteRules.Resolve(entries, Listed, out pending);
        if (pending) SaveFavorites(player, key, entries);
        foreach (PortalEntry entry in Listed)
        {
            if (entry.Token == 0 && favorites.Contains(entry.Key)) PortalNet.RequestFavorite(_sourceId, entry.Key);
        }
    }
    # region Close

    // Leaving the map is Minimap's and the game's: teleporting, dying, map mode, the block.
    static void CloseMap()
    {
        Minimap map = Minimap.instance;
        // Setting Small also triggers AfterMapMode, which closes. Close is then called again, and
        // running it twice only repeats the resets.
        if (_active && map != null && map.m_mode == Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.Small);
        Close();
    }

    static void Close()
    {
        _waiting = false;
        _active = false;
        _framed = false;
        _source = null;
        _sourceId = ZDOID.None;
        _sourceAccess = PortalAccess.Public;
        _sourceChoices = new PortalAccess[0];
        _stamp = 0;
        _askAt = float.PositiveInfinity;
        Listed.Clear();
        PortalNet.Forget();
        PortalPicker.Hide();
        if (_ticker != null) _ticker.enabled = false;
    }

    # endregion

    private const float AnswerWait = 5f;
    private static Setting<string> _mode;
    private static Ticker _ticker;
    private static ZDOID _sourceId = ZDOID.None;
    private static TeleportWorld _source;
    private static PortalAccess _sourceAccess = PortalAccess.Public;
    private static PortalAccess[] _sourceChoices = new PortalAccess[0];
    private static bool _waiting;
    private static bool _active;
    private static bool _framed;
    private static float _waitUntil;
    private static float _askAt = float.PositiveInfinity;
    private static long _stamp;
    private static readonly List<PortalEntry> Listed = new List<PortalEntry>();
    private static bool _picking, _guarding, _admin;
    private static int _stateFrame = -1;
    private static string _token = "";
    private static TeleportWorld _pairSource;
    private static bool _pairing;

    private sealed class Ticker : MonoBehaviour
    {
        private void LateUpdate()
        {
            // With nothing pending, the ticker disables itself until the next Ask.
            if (!_waiting && !_active) { enabled = false; return; }
            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            bool gone = map == null || player == null || player.IsDead() || _source == null;
            // Stepping out of range ends both waiting and picking.
            if (!gone && PortalRules.SteppedOut(Utils.DistanceXZ(player.transform.position, _source.transform.position), _source.m_activationRange)) { CloseMap(); return; }
            if (_waiting)
            {
                if (gone || Time.unscaledTime > _waitUntil) { Close(); return; }
                // A new map or a reply missed on a loading screen would leave it open for ever.
                if (PortalRules.RefreshDue(Time.unscaledTime, _askAt)) AskList();
                return;
            }
            if (gone || map.m_mode != Minimap.MapMode.Large) { Close(); return; }
            // The picker is shown again if it was dropped while the map stayed open.
            if (!PortalPicker.Shown) PortalPicker.Show(map);
            if (PortalRules.RefreshDue(Time.unscaledTime, _askAt)) AskList();
            PortalPicker.Tick(map);
        }
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        static void AfterNetAwake()
        {
            PortalNet.NewWorld();
        }

        [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter"), HarmonyPrefix]
        static bool BeforeTrigger(TeleportWorldTrigger __instance, Collider colliderIn, bool __runOriginal = true)
        {
            // If another prefix already skipped the original, this one stays out of it.
            if (!__runOriginal) return false;
            return !Portals.Enter(__instance, colliderIn);
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport"), HarmonyPrefix]
        static bool BeforeTeleport(TeleportWorld __instance, Player player, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            return !Portals.PairTaken(__instance, player);
        }

        [HarmonyPatch(typeof(TeleportWorld), "Awake"), HarmonyPostfix]
        static void AfterPortalAwake(TeleportWorld __instance)
        {
            // A failure here is logged once and does not stop the effects from being watched.
            try { PortalNet.Stands(__instance); }
            catch (Exception ex) { MwLog.WarnOnce("travel.portal-stands", "Portal record: noting a portal failed: " + ex.Message); }
            PortalEffects.Watch(__instance);
        }

        // Applies only while picking.
        [HarmonyPatch(typeof(TeleportWorld), "HaveTarget"), HarmonyPostfix]
        static void AfterHaveTarget(TeleportWorld __instance, ref bool __result)
        {
            // While picking, a portal reads as connected only when this player may use it,
            // whatever its native pairing.
            if (Portals.Picking) __result = Portals.LooksOpen(Portals.Data(__instance));
        }

        // Applies only while picking.
        [HarmonyPatch(typeof(TeleportWorld), "TargetFound"), HarmonyPostfix]
        static void AfterTargetFound(TeleportWorld __instance, ref bool __result)
        {
            if (Portals.Picking) __result = Portals.LooksOpen(Portals.Data(__instance));
        }

        // Adds the access label to the hover text.
        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText"), HarmonyPostfix]
        static void AfterHoverText(TeleportWorld __instance, ref string __result)
        {
            if (!Portals.Picking && !Portals.Guarding) return;
            ZDO zdo = Portals.Data(__instance);
            if (zdo == null) return;
            PortalAccess access = Portals.AccessOf(zdo);
            // Public portals get no label.
            if (access != PortalAccess.Public) __result = __result + "\n" + PortalRules.Label(access);
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode"), HarmonyPostfix]
        static void AfterMapMode(Minimap.MapMode mode)
        {
            // Any switch away from the large map ends picking, including the game's own switches.
            if (Portals._active && mode != Minimap.MapMode.Large) Portals.Close();
        }

        // Typing in the picker counts as text input for the map.
        [HarmonyPatch(typeof(Minimap), "InTextInput"), HarmonyPostfix]
        static void AfterInTextInput(ref bool __result)
        {
            // Keeps the map's key bindings from acting on what is typed in the picker.
            if (!__result && PortalPicker.Typing) __result = true;
        }
    }
}
