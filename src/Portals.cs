/*
 * Intercepts the local player walking into a portal, asks the server which destinations this
 * portal may reach, and opens a picker on the large map once a usable list arrives. A choice goes
 * back as a travel request, and the approved position is used to move the player from the source
 * portal. One picker session lives in shared static fields: the source portal, the waiting and
 * active flags, the last list stamp and the next refresh time. Close resets all of these fields. A
 * Ticker component runs only while a session or a travel answer is pending; it handles timeouts,
 * refreshes and closing when the player leaves. When pairs are guarded instead, native pair travel
 * is routed through a server check, and favourites are stored per world in the player's custom
 * data.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Travel
{
    /// <summary>Travel to a chosen destination portal. The source still sends you.</summary>
    public static class Portals
    {
        /// <summary>
        /// Favourites are saved under this prefix plus the world UID, so each world keeps its own
        /// list inside the same player's custom data.
        /// </summary>
        private const string FavoritesPrefix = "mw.travel.portal_favorites.v2.";
        /// <summary>
        /// Seconds allowed for the first list after entering a portal; the ticker drops the request
        /// once Time.unscaledTime passes _waitUntil.
        /// </summary>
        private const float AnswerWait = 5f;

        /// <summary>
        /// Null before Init and after teardown; ReadState and the network delegates treat null as
        /// no setting.
        /// </summary>
        private static Setting<string> _mode;
        /// <summary>Runs only while a picker is open or a travel answer is pending.</summary>
        private static Ticker _ticker;
        /// <summary>
        /// _sourceId and _source name the same portal for the open session; ZDOID.None means there
        /// is no session.
        /// </summary>
        private static ZDOID _sourceId = ZDOID.None;
        private static TeleportWorld _source;
        /// <summary>
        /// _waiting means a list was requested but the map isn't open yet; _active means the picker
        /// is open.
        /// </summary>
        private static bool _waiting;
        private static bool _active;
        /// <summary>
        /// Set once the map has been fitted for this session, so later refreshes don't move the
        /// view.
        /// </summary>
        private static bool _framed;
        private static float _waitUntil;
        /// <summary>
        /// Stamp of the last accepted list, sent back with refresh requests while the picker is
        /// open.
        /// </summary>
        private static long _stamp;
        private static readonly List<PortalEntry> Listed = new List<PortalEntry>();
        /// <summary>
        /// Time of the next list request; infinity means none is scheduled.
        /// </summary>
        private static float _askAt = float.PositiveInfinity;
        private static PortalAccess _sourceAccess = PortalAccess.Public;
        private static PortalAccess[] _sourceChoices = new PortalAccess[0];
        private static bool _picking;
        private static bool _guarding;
        private static bool _admin;
        /// <summary>
        /// Frame of the last ReadState; -1 forces a fresh read on the next access.
        /// </summary>
        private static int _stateFrame = -1;
        private static string _token = "";
        /// <summary>Reply for the go request in flight; PortalNet hands every go answer to one hook.</summary>
        private static System.Action<PortalVerdict, Vector3, Quaternion> _goReply;

        /// <summary>Map owners get the picker. Others keep their normal travel.</summary>
        internal static bool UseMap
        {
            get { return PanelOwners.CanUse(PanelSurface.PortalPicker); }
        }

        /// <summary>Picking is in progress.</summary>
        public static bool Active => _active;

        internal static IList<PortalEntry> List
        {
            get { return Listed; }
        }

        /// <summary>Current source, or an empty key when no picker is open.</summary>
        internal static PortalKey SourceKey
        {
            get { return _sourceId.IsNone() ? default(PortalKey) : new PortalKey(_sourceId.UserID, _sourceId.ID); }
        }

        /// <summary>Set up the setting, protocol, and one picker for this session.</summary>
        public static void Init(SettingsPage page)
        {
            _mode = page.Choice("portal_travel", "Portal travel", PortalRules.PickOnMap, PortalRules.Modes);
            // Opening management closes any open or awaited picker first, so the two are never up
            // together.
            page.Button("portal_management", "Portal management", "Manage", delegate
            {
                if (_active || _waiting) CloseMap();
                PortalManagement.Open();
            }, PortalManagement.Available);
            _mode.Changed += OnMode;
            PortalNet.Init();
            // Both delegates answer false once _mode is null after teardown.
            PortalNet.Serving = delegate
            {
                return _mode != null && PortalRules.Serving(_mode.Value,
                    Settings.IsLockedOnServer(_mode.Id),
                    ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
            };
            PortalNet.AccessOn = delegate
            {
                return _mode != null && PortalRules.AccessApplies(_mode.Value, Settings.IsLockedOnServer(_mode.Id));
            };
            PortalNet.ListArrived = OnList;
            PortalNet.GoAnswered = delegate(PortalVerdict verdict, Vector3 position, Quaternion rotation)
            {
                System.Action<PortalVerdict, Vector3, Quaternion> reply = _goReply;
                _goReply = null;
                if (reply != null) reply(verdict, position, rotation);
            };
            PortalNet.AccessAnswered = OnAccess;

            Harmony harmony = new Harmony("miteren.cyribex.travel.portals");
            harmony.PatchAll(typeof(Patches));
            // The map hooks are applied only if this client could use the picker at Init; the
            // choice isn't revisited later in the session.
            if (UseMap) harmony.PatchAll(typeof(PickerMapPatches));
            harmony.PatchAll(typeof(PortalNet.ReceiveGuard));
            LedgerTrack.Patch(harmony, "travel portals");

            // The host object survives scene loads so the ticker outlives a world change; it
            // starts disabled.
            GameObject watcher = new GameObject("CyriBex.PortalPick");
            Object.DontDestroyOnLoad(watcher);
            _ticker = watcher.AddComponent<Ticker>();
            _ticker.enabled = false;
            LedgerTrack.Object(watcher, "travel portal pick");
            Theme.Changed += PortalPicker.Drop;
            // Teardown unhooks events, closes the picker and management, and resets cached state
            // so a later Init starts as the first one did.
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
                _token = "";
                _goReply = null;
                _guarding = _picking = _admin = false;
            });
        }

        /// <summary>Close the picker when the mode no longer allows it.</summary>
        private static void OnMode()
        {
            // The mode changed, so the per-frame cached state is stale.
            _stateFrame = -1;
            // Ends whichever stage is up once picking no longer applies; only the open-picker
            // stage also shrinks the map.
            if (_waiting && !Picking)
            {
                Close();
            }
            else if (_active && !Picking)
            {
                CloseMap();
            }
        }

        /// <summary>Reuse one answer for this frame.</summary>
        private static void ReadState()
        {
            // Picking, Guarding and LooksOpen can be hit many times in one frame from hover text
            // and target checks; the net, module and rule lookups run only once per frame.
            if (_stateFrame == Time.frameCount) return;
            _stateFrame = Time.frameCount;
            ZNet net = ZNet.instance;
            bool hasNet = net != null;
            bool host = hasNet && net.IsServer();
            // A remote client counts only when the server reports the travel module as supported;
            // host and offline play are passed separately.
            bool client = hasNet && !host && ModuleSetParity.ServerModule("travel") == ModulePresence.Supported;
            // Falls back to "Tag pairing" when the setting isn't set up.
            string mode = _mode != null ? _mode.Value : PortalRules.TagPairing;
            _picking = PortalRules.PickActive(mode, hasNet, host, client,
                    Game.m_noMap);
            _guarding = PortalRules.GuardsPairs(mode, _mode != null && _mode.ServerInEffect,
                    hasNet, host, client, Game.m_noMap);
            // Admin rights and the ownership token are read only when either rule applies;
            // otherwise they stay false and empty.
            bool known = _picking || _guarding;
            _admin = known && Settings.CanAdmin;
            _token = known ? PortalNet.MyToken : "";
        }

        /// <summary>True only while map picking applies.</summary>
        private static bool Picking
        {
            get
            {
                ReadState();
                return _picking;
            }
        }

        /// <summary>True only when pair travel is guarded.</summary>
        private static bool Guarding
        {
            get
            {
                ReadState();
                return _guarding;
            }
        }

        /// <summary>Find the saved portal data behind a world object.</summary>
        private static ZDO Data(TeleportWorld portal)
        {
            // Null when the portal, its net view or the view's data is missing; callers treat null
            // as a portal not to handle.
            return portal == null || portal.m_nview == null || !portal.m_nview.IsValid() ? null : portal.m_nview.GetZDO();
        }

        /// <summary>Read access from an optional copied field.</summary>
        internal static PortalAccess AccessOf(ZDO zdo)
        {
            return PortalRules.Access(zdo.GetInt(PortalNet.AccessKey, 0));
        }

        /// <summary>Show a portal client side only when various rules say it’s allowed. Host still checks.</summary>
        private static bool LooksOpen(ZDO zdo)
        {
            ReadState();
            // A client-side view only: open when the access level allows it, when the owner string
            // matches this client's token, or for an admin.
            return zdo != null && PortalRules.MayUse(AccessOf(zdo),
                PortalRules.Owns(zdo.GetString(PortalNet.OwnerKey, ""), _token), _admin);
        }

        /// <summary>Speak only when the player exists and there is something to say.</summary>
        private static void Say(Player player, string text)
        {
            if (player != null && !string.IsNullOrEmpty(text)) player.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>Stop native travel before it sends this player.</summary>
        private static bool Enter(TeleportWorldTrigger trigger, Collider collider)
        {
            // Returning true makes the trigger prefix skip native travel; each false return leaves
            // native travel untouched.
            if (!Picking || trigger == null || collider == null) return false;
            Player player = collider.GetComponent<Player>();
            // Only the local player is handled; triggers from other players' colliders pass
            // through.
            if (player == null || player != Player.m_localPlayer) return false;
            TeleportWorld portal = trigger.m_teleportWorld;
            if (Data(portal) == null) return false;
            // Native travel is stopped even if Ask then refuses, so a blocked player stays put and
            // gets the message.
            Ask(portal, player);
            return true;
        }

        /// <summary>Ask the server for destinations before showing the map.</summary>
        private static void Ask(TeleportWorld portal, Player player)
        {
            // Ignored without a message while already teleporting or dead.
            if (player.IsTeleporting() || player.IsDead()) return;
            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null && zone.GetGlobalKey(GlobalKeys.NoPortals))
            {
                Say(player, "$msg_blocked");
                return;
            }
            if (PortalNet.BossBlocked())
            {
                Say(player, "$msg_blockedbyboss");
                return;
            }
            if (!player.IsTeleportable(portal.m_allowAllItems))
            {
                Say(player, "$msg_noteleport");
                return;
            }
            // With no map there is nothing to show, so no session starts.
            if (Minimap.instance == null) return;
            // Any earlier session is dropped before this portal becomes the source.
            Close();
            _source = portal;
            _sourceId = Data(portal).m_uid;
            _waiting = true;
            // Unscaled time, so pausing or changing the time scale doesn't stretch the timeout.
            _waitUntil = Time.unscaledTime + AnswerWait;
            if (_ticker != null) _ticker.enabled = true;
            AskList();
        }

        /// <summary>Request destinations and schedule the next refresh while the picker is open.</summary>
        private static void AskList()
        {
            // The 4-second refresh is scheduled only once the picker is open; while waiting, only
            // a Busy answer schedules a retry.
            _askAt = _active ? Time.unscaledTime + PortalRules.RefreshEvery : float.PositiveInfinity;
            // Stamp 0 is sent while still waiting for the first list of the session.
            PortalNet.RequestList(_sourceId, _active ? _stamp : 0L);
        }

        /// <summary>Open the picker into the map.</summary>
        private static bool Begin()
        {
            Minimap minimap = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (minimap == null || player == null || player.IsDead() || _source == null) return false;
            // The inventory is hidden so the map picker isn't opened under it.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (UseMap)
            {
                // With UseMap the picker lives on the large map; if the switch didn't take, no
                // session opens and OnList closes.
                minimap.SetMapMode(Minimap.MapMode.Large);
                if (minimap.m_mode != Minimap.MapMode.Large) return false;
            }
            _active = true;
            PortalPicker.Show(minimap);
            return true;
        }

        /// <summary>Choose the destination already tied to this portal and use normal travel.</summary>
        private static bool PairTaken(TeleportWorld portal, Player player)
        {
            // Only the local player, only while guarding, and never on the host, where native
            // travel runs.
            if (!Guarding || player == null || player != Player.m_localPlayer) return false;
            ZNet net = ZNet.instance;
            ZDO zdo = Data(portal);
            if (zdo == null || net == null || net.IsServer()) return false;
            ZoneSystem zone = ZoneSystem.instance;
            // Unlinked portals and blocked or unfit players return false, which lets native
            // Teleport run.
            if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()
                || (zone != null && zone.GetGlobalKey(GlobalKeys.NoPortals))
                || PortalNet.BossBlocked() || !player.IsTeleportable(portal.m_allowAllItems)
                || player.IsTeleporting()) return false;
            // Native teleport is skipped whenever this point is reached, even if RequestGo returns
            // false; the ticker is enabled only when a request was sent, so it can wait for the
            // answer.
            if (RequestGo(zdo.m_uid, ZDOID.None, true, delegate(PortalVerdict verdict, Vector3 position, Quaternion rotation)
            {
                // true marks this as pair travel for OnGo.
                OnGo(portal, true, verdict, position, rotation);
            }) && _ticker != null) _ticker.enabled = true;
            return true;
        }

        /// <summary>Accept the server list if we are still waiting for it.</summary>
        private static void OnList(PortalListing listing)
        {
            // A new list can follow a rule change, so the cached state is re-read.
            _stateFrame = -1;
            // Late answers after Close are dropped.
            if (!_waiting && !_active) return;
            if (listing.Status == PortalListStatus.Busy)
            {
                // Busy: retry in 0.6 s through the ticker; the list and the wait deadline stay as
                // they are.
                _askAt = Time.unscaledTime + PortalRules.ListGap + 0.1f;
                return;
            }
            if (listing.Status == PortalListStatus.Same)
            {
                PortalPicker.MarkDirty();
                RequestPendingFavorites();
                return;
            }
            // First answer of the session: check it and open the map; any failure closes without
            // opening.
            if (_waiting)
            {
                _waiting = false;
                if (!listing.Serving)
                {
                    Close();
                    return;
                }
                if (!listing.SourceUsable)
                {
                    Say(Player.m_localPlayer, "$piece_noaccess");
                    Close();
                    return;
                }
                if (!Begin())
                {
                    Close();
                    return;
                }
                // First refresh 4 s after opening, since Begin schedules none.
                _askAt = Time.unscaledTime + PortalRules.RefreshEvery;
            }
            else if (!listing.Serving || !listing.SourceUsable)
            {
                // Later refreshes that lose serving or source access close the map this session
                // opened.
                if (!listing.SourceUsable) Say(Player.m_localPlayer, "$piece_noaccess");
                CloseMap();
                return;
            }
            // The list is replaced whole, so entries from older lists don't linger.
            _stamp = listing.Stamp;
            _sourceAccess = listing.SourceAccess;
            _sourceChoices = listing.Choices;
            Listed.Clear();
            Listed.AddRange(listing.Portals);
            RequestPendingFavorites();
            // Framing runs once per session, on the first accepted list.
            if (UseMap && !_framed) Frame();
            PortalPicker.MarkDirty();
        }

        /// <summary>Fit the map around the player and the listed destinations.</summary>
        private static void Frame()
        {
            Minimap minimap = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (minimap == null || player == null || minimap.m_mapImageLarge == null) return;
            _framed = true;
            // Fit gets the aspect of the large map image and the world width of the map texture
            // (texture size times pixel size); a 400 by 300 rect gives an aspect of about 1.33.
            Rect rect = minimap.m_mapImageLarge.rectTransform.rect;
            Vector3 position = player.transform.position;
            float x, z, zoom;
            // A zero height would divide by zero; when Fit fails the view stays as it was and
            // _framed stays set, so it isn't retried.
            if (rect.height <= 0f || !PortalRules.Fit(Listed, position.x, position.z, rect.width / rect.height,
                minimap.m_textureSize * minimap.m_pixelSize, minimap.m_minZoom, minimap.m_maxZoom, out x, out z, out zoom)) return;
            // The map offset is measured from the player, so the fitted centre (x, z) becomes a
            // difference from the player's position.
            minimap.m_mapOffset = new Vector3(x - position.x, 0f, z - position.z);
            minimap.m_largeZoom = zoom;
        }

        /// <summary>Ask the server to send the player to the chosen portal.</summary>
        internal static void Pick(PortalEntry portal)
        {
            Player player = Player.m_localPlayer;
            // Picks count only for the open session.
            if (!_active || portal == null || player == null || _source == null) return;
            if (!player.IsTeleportable(_source.m_allowAllItems))
            {
                Say(player, "$msg_noteleport");
                return;
            }
            // The source is captured at request time; OnGo compares it with _source so a reply for
            // a session that was closed or replaced is ignored.
            TeleportWorld origin = _source;
            RequestGo(_sourceId, new ZDOID(portal.Key.User, portal.Key.Id), false,
                delegate(PortalVerdict verdict, Vector3 position, Quaternion rotation)
            {
                OnGo(origin, false, verdict, position, rotation);
            });
        }

        /// <summary>Send one go request; its answer goes to reply.</summary>
        private static bool RequestGo(ZDOID source, ZDOID target, bool pair, System.Action<PortalVerdict, Vector3, Quaternion> reply)
        {
            if (!PortalNet.RequestGo(source, target, pair)) return false;
            _goReply = reply;
            return true;
        }

        /// <summary>Move the player after the server approves the portal. Return value tells if the map and/or
        /// pair should go.</summary>
        private static PortalDeparture Depart(TeleportWorld source, Player player, Vector3 position, Quaternion rotation,
            out bool left)
        {
            left = false;
            bool hasSource = source != null;
            // The rules get: alive, source present, flat distance to the source (NaN without one),
            // activation range and whether the player may carry the inventory through.
            PortalDeparture departure = PortalRules.Departure(player != null && !player.IsDead(), hasSource,
                hasSource && player != null ? Utils.DistanceXZ(player.transform.position, source.transform.position) : float.NaN,
                hasSource ? source.m_activationRange : 0f, hasSource && player != null && player.IsTeleportable(source.m_allowAllItems));
            if (departure == PortalDeparture.CannotCarry) Say(player, "$msg_noteleport");
            if (departure != PortalDeparture.Go) return departure;
            // A ward check at the source runs here only for map picks on a client; pair travel and
            // the host skip it.
            if (_active && ZNet.instance != null && !ZNet.instance.IsServer()
                && !PrivateArea.CheckAccess(source.transform.position, 0f, false, false))
            {
                Say(player, "$piece_noaccess");
                return PortalDeparture.WardDenied;
            }
            // Exit is m_exitDistance ahead of the approved position along its facing, plus one
            // unit up; position (10,0,20), no rotation and exit distance 1 give (10,1,21).
            Vector3 exit = position + rotation * Vector3.forward * source.m_exitDistance + Vector3.up;
            left = QuickPortals.Travel(source, player, exit, rotation);
            // The stat counts only trips that happened.
            if (left && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            return departure;
        }

        /// <summary>Accept a destination when the source is still the one people are using.</summary>
        private static void OnGo(TeleportWorld source, bool pair, PortalVerdict verdict, Vector3 position, Quaternion rotation)
        {
            Player player = Player.m_localPlayer;
            if (pair)
            {
                // Pair answers are dropped when a picker has opened since or guarding was turned
                // off.
                if (_active || !Guarding) return;
                if (verdict == PortalVerdict.Ok) Depart(source, player, position, rotation, out _);
                else if (verdict != PortalVerdict.MissingTarget) Say(player, PortalRules.Message(verdict));
                return;
            }
            if (!_active || _source != source) return;
            if (verdict == PortalVerdict.Ok)
            {
                // The map closes after travel or when the rules say the player is gone; other
                // outcomes keep the picker open for another choice.
                if (Depart(source, player, position, rotation, out bool left) == PortalDeparture.Gone || left) CloseMap();
                return;
            }
            Say(player, PortalRules.Message(verdict));
            // Refusals about the target keep the picker and refresh the list; any other refusal
            // ends the session.
            if (verdict == PortalVerdict.TargetDenied || verdict == PortalVerdict.MissingTarget
                || verdict == PortalVerdict.SameTarget) AskList();
            else CloseMap();
        }

        /// <summary>Offer access choices for the known source. Nothing serves while no picker is open.</summary>
        internal static bool SourceInfo(out string tag, out PortalAccess access, out PortalAccess[] choices)
        {
            // The outs are filled with the stored access and choices even when false is returned.
            tag = "";
            access = _sourceAccess;
            choices = _sourceChoices;
            ZDO zdo = Data(_source);
            if (!_active || zdo == null) return false;
            tag = TravelNames.PortalTag(zdo);
            return true;
        }

        /// <summary>Ask the portal owner or an admin to change source access.</summary>
        internal static void SetAccess(PortalAccess access)
        {
            // Ignored without an open session; the result returns through OnAccess.
            if (_active && !_sourceId.IsNone()) PortalNet.RequestAccess(_sourceId, access, "");
        }

        /// <summary>Use the host’s result for the open source.</summary>
        private static void OnAccess(ZDOID portal, bool changed, PortalAccess access)
        {
            // Management hears every answer, whether or not it concerns the open source.
            PortalManagement.Applied(portal, changed);
            if (!_active || portal != _sourceId) return;
            _sourceAccess = access;
            PortalPicker.MarkDirty();
            // The host owns ownership data, so refresh the list.
            AskList();
        }

        /// <summary>Saved favorites resolved against the listed portals.</summary>
        internal static HashSet<PortalKey> Favorites()
        {
            Player player = Player.m_localPlayer;
            string key;
            List<PortalFavoriteRules.Entry> saved;
            if (!ReadFavorites(player, out key, out saved))
                return new HashSet<PortalKey>();

            bool changed;
            // When Resolve sets changed, the changed saved entries are written back so storage
            // follows the list.
            HashSet<PortalKey> favorites = PortalFavoriteRules.Resolve(saved, Listed, out changed);
            if (changed) SaveFavorites(player, key, saved);
            return favorites;
        }

        /// <summary>Add or remove a portal without losing one wanted instance while it is streamed out.</summary>
        internal static void ToggleFavorite(PortalEntry portal)
        {
            Player player = Player.m_localPlayer;
            string key;
            List<PortalFavoriteRules.Entry> saved;
            if (!ReadFavorites(player, out key, out saved)) return;

            if (PortalFavoriteRules.ToggleFavorite(saved, portal))
            {
                SaveFavorites(player, key, saved);
                PortalPicker.MarkDirty();
            }
            else
            {
                // A false result saves nothing, and the player is told to retry.
                Say(player, Lang.T("travel.portal_favorite_pending", "Portal is syncing. Try again shortly."));
            }
            // A portal without a token gets a favourite request, and the next refresh is pulled to
            // within 0.6 s (Mathf.Min keeps an earlier time) so the token arrives soon.
            if (portal.Token != 0L) return;

            PortalNet.RequestFavorite(_sourceId, portal.Key);
            _askAt = Mathf.Min(_askAt, Time.unscaledTime + PortalRules.ListGap + 0.1f);
        }

        /// <summary>Read this client's stable names for the active world.</summary>
        private static bool ReadFavorites(Player player, out string key,
            out List<PortalFavoriteRules.Entry> entries)
        {
            key = null;
            entries = null;
            if (player == null || ZNet.instance == null) return false;
            key = FavoritesPrefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            // A missing key leaves data null; TryRead decides whether that counts as an empty
            // list.
            player.m_customData.TryGetValue(key, out string data);
            return PortalFavoriteRules.TryRead(data, out entries);
        }

        /// <summary>Save meanings and drop a world key only when this client has none left.</summary>
        private static void SaveFavorites(Player player, string key,
            List<PortalFavoriteRules.Entry> entries)
        {
            // An empty list removes the key instead of storing an empty array.
            if (entries.Count == 0) player.m_customData.Remove(key);
            else player.m_customData[key] = JsonConvert.SerializeObject(entries);
        }

        /// <summary>Request favorites for listed portals that have no token yet.</summary>
        private static void RequestPendingFavorites()
        {
            Player player = Player.m_localPlayer;
            string key;
            List<PortalFavoriteRules.Entry> saved;
            if (!ReadFavorites(player, out key, out saved) || saved.Count == 0) return;
            bool changed;
            HashSet<PortalKey> favorites = PortalFavoriteRules.Resolve(saved, Listed, out changed);
            if (changed) SaveFavorites(player, key, saved);
            // Only favourites still lacking a token are requested.
            foreach (PortalEntry portal in Listed)
                if (portal.Token == 0L && favorites.Contains(portal.Key))
                    PortalNet.RequestFavorite(_sourceId, portal.Key);
        }

        /// <summary>Close the map when we opened it.</summary>
        private static void CloseMap()
        {
            Minimap minimap = Minimap.instance;
            // Shrinks the map only while this session holds it large; without UseMap the map is
            // left alone.
            if (UseMap && _active && minimap != null && minimap.m_mode == Minimap.MapMode.Large)
            {
                // This fires AfterMapMode, which already calls Close while _active is set; the
                // Close below then runs on reset state.
                minimap.SetMapMode(Minimap.MapMode.Small);
            }
            Close();
        }

        /// <summary>Drop saved source and close the picker if one is up.</summary>
        internal static void Close()
        {
            // Can be called with no session open; every session field returns to its idle value.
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
            // A disabled ticker checks no timeouts or refreshes until Ask or PairTaken enables it
            // again.
            if (_ticker != null) _ticker.enabled = false;
        }

        /// <summary>Open picker menus and retry only when a list is missing.</summary>
        private sealed class Ticker : MonoBehaviour
        {
            private void LateUpdate()
            {
                bool pending = _goReply != null;
                // The network actions can finish after the picker closes.
                if (!_waiting && !_active)
                {
                    // Idle: keep ticking only while a travel answer is pending, then switch off.
                    enabled = pending;
                    return;
                }
                Minimap minimap = Minimap.instance;
                Player player = Player.m_localPlayer;
                // Lost means no map, no player, a dead player or no source portal.
                bool lost = minimap == null || player == null || player.IsDead() || _source == null;
                // Stepping out of the source's activation range ends the session in either stage.
                if (!lost && PortalRules.SteppedOut(Utils.DistanceXZ(player.transform.position,
                    _source.transform.position), _source.m_activationRange))
                {
                    CloseMap();
                    return;
                }
                if (_waiting)
                {
                    // Waiting: close on loss or timeout, otherwise request again when a retry is
                    // due.
                    if (lost || Time.unscaledTime > _waitUntil) Close();
                    else if (PortalRules.RefreshDue(Time.unscaledTime, _askAt)) AskList();
                    return;
                }
                // Close when the map we opened is no longer large.
                if (lost || (UseMap && minimap.m_mode != Minimap.MapMode.Large)) Close();
                else
                {
                    // Brings the picker back if it isn't shown while the session is still active.
                    if (!PortalPicker.Shown) PortalPicker.Show(minimap);
                    if (PortalRules.RefreshDue(Time.unscaledTime, _askAt)) AskList();
                    PortalPicker.Tick(minimap);
                }
            }
        }

        /// <summary>Game hooks for portal travel.</summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void AfterNetAwake()
            {
                PortalNet.NewWorld();
            }

            /// <summary>Stop native pair travel only while this client owns map travel.</summary>
            [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter"), HarmonyPrefix]
            private static bool BeforeTrigger(TeleportWorldTrigger __instance, Collider colliderIn, bool __runOriginal = true)
            {
                // __runOriginal is false when another prefix already skipped the method; it stays
                // skipped and Enter isn't called.
                return __runOriginal && !Enter(__instance, colliderIn);
            }

            /// <summary>Use the target's native exit only while local pair travel is active.</summary>
            [HarmonyPatch(typeof(TeleportWorld), "Teleport"), HarmonyPrefix]
            private static bool BeforeTeleport(TeleportWorld __instance, Player player, bool __runOriginal = true)
            {
                // Same chain rule as the trigger: an earlier skip wins and PairTaken isn't called.
                return __runOriginal && !PairTaken(__instance, player);
            }

            /// <summary>Record portals as they appear.</summary>
            [HarmonyPatch(typeof(TeleportWorld), "Awake"), HarmonyPostfix]
            private static void AfterPortalAwake(TeleportWorld __instance)
            {
                try
                {
                    // A failure is logged under one warning key and swallowed, so portal creation
                    // carries on.
                    PortalNet.Stands(__instance);
                }
                catch (System.Exception e)
                {
                    MwLog.WarnOnce("travel.portal-stands", "Portal record: noting a portal failed: " + e.Message);
                }
                PortalEffects.Watch(__instance);
            }

            /// <summary>Show pair targets only where this client believes access is allowed.</summary>
            [HarmonyPatch(typeof(TeleportWorld), "HaveTarget"), HarmonyPostfix]
            private static void AfterHaveTarget(TeleportWorld __instance, ref bool __result)
            {
                // While picking, the native target state is replaced by the client-side access
                // view; the host still decides on travel.
                if (Picking) __result = LooksOpen(Data(__instance));
            }

            /// <summary>Show locked pair travel as locked without replacing native cable link state.</summary>
            [HarmonyPatch(typeof(TeleportWorld), "TargetFound"), HarmonyPostfix]
            private static void AfterTargetFound(TeleportWorld __instance, ref bool __result)
            {
                if (Picking) __result = LooksOpen(Data(__instance));
            }

            /// <summary>Add the access label to the hover text of non-public portals.</summary>
            [HarmonyPatch(typeof(TeleportWorld), "GetHoverText"), HarmonyPostfix]
            private static void AfterHoverText(TeleportWorld __instance, ref string __result)
            {
                // Labels show in either mode; public portals get none.
                if (!Picking && !Guarding) return;
                ZDO zdo = Data(__instance);
                if (zdo == null) return;
                PortalAccess access = AccessOf(zdo);
                if (access == PortalAccess.Public) return;
                __result += "\n" + PortalRules.Label(access);
            }
        }

        /// <summary>Map hooks while the picker is in use.</summary>
        private static class PickerMapPatches
        {
            /// <summary>Stock map close ends choice.</summary>
            [HarmonyPatch(typeof(Minimap), "SetMapMode"), HarmonyPostfix]
            private static void AfterMapMode(Minimap.MapMode mode)
            {
                // Any switch away from the large map ends the session, whoever makes it.
                if (_active && mode != Minimap.MapMode.Large) Close();
            }

            /// <summary>Treat typing in the picker as map text input.</summary>
            [HarmonyPatch(typeof(Minimap), "InTextInput"), HarmonyPostfix]
            private static void AfterInTextInput(ref bool __result)
            {
                // Only raises false to true; the map's own text input is never cleared.
                if (!__result && PortalPicker.Typing) __result = true;
            }
        }

    }
}
