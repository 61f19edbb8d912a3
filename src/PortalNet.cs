/*
 * Serves portal lists, jumps and access edits over routed RPCs, and keeps each portal's owner and
 * access record on the host. On a client, the Request methods send a fresh token from one shared
 * counter, and each reply handler takes an answer only if it came from the server and still
 * carries the awaited token. The server handlers identify the asker from the sender id: either the
 * host itself or a ready peer's socket account. They read or create records in the book, then
 * reply to the sender with the token echoed back. Harmony patches around ZDOMan.RPC_ZDOData and
 * ZDO.Deserialize set _sender for the length of one peer packet. While it is set, each portal ZDO
 * in the packet has its record captured before the packet's data lands and written back
 * afterwards. Register binds handlers once per ZRoutedRpc instance, and Init ties all teardown to
 * the ledger.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>
    /// The server-owned portal protocol: listing, teleporting and ward
    /// checks, plus the access note beside each placed portal. Owners are
    /// account tokens, taken from the host's own account or from the sending
    /// peer's socket; the peer is never trusted to name its owner. Sessions
    /// are not ownership, so players returning with a new session keep their
    /// portals.
    ///
    /// Switching Travel off or leaving the world unregisters everything and
    /// forgets the session.
    /// </summary>
    internal static class PortalNet
    {
        /// <summary>
        /// Handlers are bound and removed by the stable hash of these names, so host and client
        /// must use the same strings.
        /// </summary>
        private const string ListRpc = "MW_Travel_PortalList";
        private const string ListReplyRpc = "MW_Travel_PortalListReply";
        private const string GoRpc = "MW_Travel_PortalGo";
        private const string GoReplyRpc = "MW_Travel_PortalGoReply";
        private const string AccessRpc = "MW_Travel_PortalAccess";
        private const string AccessReplyRpc = "MW_Travel_PortalAccessReply";
        private const string FavoriteRpc = "MW_Travel_PortalFavorite";

        /// <summary>
        /// Both Register and Unregister loop over this list to drop handlers, so a new RPC name
        /// must be added here as well as bound in Register.
        /// </summary>
        private static readonly string[] Names =
        {
            ListRpc,
            ListReplyRpc,
            GoRpc,
            GoReplyRpc,
            AccessRpc,
            AccessReplyRpc,
            FavoriteRpc,
        };

        /// <summary>
        /// The ZRoutedRpc instance the handlers are currently bound to; Register compares against
        /// it to skip rebinding, and null means nothing is bound.
        /// </summary>
        private static ZRoutedRpc? _rpc;
        /// <summary>
        /// One counter shared by every request kind; each kind copies the value it was given into
        /// its own field below, where zero means no reply is awaited.
        /// </summary>
        private static int _token;
        private static int _listToken;
        private static int _goToken;
        private static int _accessToken;
        private static int _manageToken;
        /// <summary>
        /// RequestGo refuses a new jump while a go token is pending and the time is before this,
        /// which is set five seconds after each send.
        /// </summary>
        private static float _goUntil;
        /// <summary>
        /// Identity token the server returned in the last Ok list reply; MyToken prefers it on a
        /// client.
        /// </summary>
        private static string? _you;
        /// <summary>
        /// LocalToken's cached answer and the world UID it belongs to; a different world UID forces
        /// it to be worked out again.
        /// </summary>
        private static string? _localToken;
        private static long _localTokenWorld;
        /// <summary>
        /// Scene instance and prefab count at the last ScanPrefabs; if either differs, the next
        /// call rescans.
        /// </summary>
        private static ZNetScene? _scannedScene;
        private static int _scannedPrefabCount;

        // Server state. Per-network records live in the book, survive
        // sessions, and are mirrored onto the ZDO so clients can name the
        // owner.
        internal static readonly int AccessKey = "mw.travel.portal_access".GetStableHashCode();
        /// <summary>
        /// OwnerKey holds the mirrored owner token and AccessKey the access level as an int; Record
        /// reads both back when the book has no entry.
        /// </summary>
        internal static readonly int OwnerKey = "mw.travel.portal_owner".GetStableHashCode();
        // Portals.Init supplies this; fail closed if a packet arrives
        // before it has.
        internal static Func<bool> Serving = () => false;
        /// <summary>
        /// Read only by OnGo; while it returns false, a paired jump is judged with admin rights.
        /// </summary>
        internal static Func<bool> AccessOn = () => false;
        /// <summary>
        /// Compared with a character ZDO's prefab, so that only player bodies bind a creator.
        /// </summary>
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();

        /// <summary>
        /// Owner and access records keyed by portal, which Record fills on demand and Entries
        /// prunes.
        /// </summary>
        private static readonly PortalBook Book = new();
        /// <summary>
        /// Time of each sender's last list request, used for the ListCooldown check in OnList.
        /// </summary>
        private static readonly Dictionary<long, float> LastList = new();
        /// <summary>
        /// Time of the last identity request per target portal, used by OnFavorite to space
        /// requests four seconds apart.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastIdentityAsk = new();
        /// <summary>
        /// Hashes of scene prefabs that carry a TeleportWorld but are not in the game's
        /// PortalPrefabHash.
        /// </summary>
        private static readonly HashSet<int> ExtraPrefabs = new();
        /// <summary>
        /// Ids found by the last full object scan; FindPortals resolves and checks them again on
        /// every call.
        /// </summary>
        private static readonly List<ZDOID> ExtraPortals = new();
        /// <summary>
        /// Negative infinity makes the first FindPortals after a reset run a full scan at once.
        /// </summary>
        private static float _extraScannedAt = float.NegativeInfinity;
        private const float ExtraScanEvery = 10f;
        private const float ListCooldown = PortalRules.ListGap;
        /// <summary>
        /// Reused buffer: cleared at the start of FindPortals and at the end of Entries, so no
        /// caller may keep the list.
        /// </summary>
        private static readonly List<ZDO> Found = new();

        /// <summary>
        /// Amount that Mirror adds to a ZDO's DataRevision after it writes mirrored values.
        /// </summary>
        private const uint MirrorLead = 8;

        /// <summary>
        /// The service attends to packets from connecting peers so the
        /// portal record is in place before their world portals arrive, and
        /// records in flight are not lost.
        /// </summary>
        internal static class ReceiveGuard
        {
            /// <summary>
            /// When the host's own character id is set, binds the local player's id to the host
            /// account in the creator store; only the server does this.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetCharacterID))]
            [HarmonyPostfix]
            private static void HostCharacter(ZDOID id)
            {
                if (IsServer && Player.m_localPlayer != null
                    && Player.m_localPlayer.GetZDOID() == id)
                    PortalCreatorStore.Present(
                        Player.m_localPlayer.GetPlayerID(), HostAccount());
            }

            /// <summary>
            /// After a peer announces its character, the character ZDO is presented with that peer;
            /// PresentCharacter ignores a null ZDO when the id is not known yet.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_CharacterID))]
            [HarmonyPostfix]
            private static void PeerCharacter(ZNet __instance,
                ZRpc rpc, ZDOID characterID)
            {
                if (!IsServer || ZDOMan.instance == null) return;
                PresentCharacter(__instance.GetPeer(rpc),
                    ZDOMan.instance.GetZDO(characterID));
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
            [HarmonyPrefix]
            private static void BeginPacket(ZDOMan __instance, ZRpc rpc, out ZNetPeer __state)
            {
                // The outer sender goes into __state, and _sender starts as null. If this is not
                // the server, or the peer lookup fails, the ZDOs in this packet are left alone.
                __state = _sender;
                _sender = null; // nested packets are not this peer's updates.
                try
                {
                    if (!IsServer) return;
                    ZDOMan.ZDOPeer peer = __instance.FindPeer(rpc);
                    _sender = peer != null ? peer.m_peer : null;
                    // Scanning before any Deserialize runs lets IsPortal recognise modded portal
                    // prefabs inside this packet.
                    if (_sender != null) ScanPrefabs();
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("travel.portal-packet",
                        "Portal record: reading a packet's sender failed: " + e.Message);
                }
            }

            /// <summary>
            /// A finalizer runs even if RPC_ZDOData throws, so _sender never outlives the packet it
            /// was set for.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
            [HarmonyFinalizer]
            private static void EndPacket(ZNetPeer __state) => _sender = __state;

            /// <summary>
            /// Runs only inside a peer's packet; exceptions are logged once and swallowed, so the
            /// game's deserialisation goes on either way.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
            [HarmonyPrefix]
            private static void BeforeReceive(ZDO __instance)
            {
                if (_sender == null) return;
                try { BeforeUpdate(__instance); }
                catch (Exception e)
                {
                    MwLog.WarnOnce("travel.portal-before",
                        "Portal record: keeping a portal's record failed: " + e.Message);
                }
            }

            /// <summary>
            /// After the data lands, the character binding is refreshed and the host's portal
            /// record is written back over whatever the packet carried.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
            [HarmonyPostfix]
            private static void AfterReceive(ZDO __instance)
            {
                if (_sender == null) return;
                try
                {
                    PresentCharacter(_sender, __instance);
                    AfterUpdate(__instance, _sender);
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("travel.portal-after",
                        "Portal record: restoring a portal's record failed: " + e.Message);
                }
            }
        }

        // ---- state ----

        internal static void Init()
        {
            // The ledger callback undoes everything Init and later calls set up: handlers,
            // callbacks, caches, tokens and the Serving and AccessOn hooks.
            Ledger.Add("travel portal network", () =>
            {
                Unregister();
                ListArrived = null;
                GoAnswered = null;
                AccessAnswered = null;
                // Reset to fail closed until Portals.Init supplies them again.
                Serving = () => false;
                AccessOn = () => false;
                ExtraPrefabs.Clear();
                ExtraPortals.Clear();
                PortalWards.Clear();
                Found.Clear();
                Book.Clear();
                LastList.Clear();
                LastIdentityAsk.Clear();
                _sender = null;
                _localToken = null;
                _you = null;
                _scannedScene = null;
                _extraScannedAt = float.NegativeInfinity;
                // Zeroing the tokens makes any reply still in flight fail its token check and be
                // dropped.
                _listToken = _goToken = _accessToken = _manageToken = 0;
            });
            Register();
        }

        /// <summary>
        /// Resets per-world state. It keeps ExtraPrefabs, the client callbacks and the Serving and
        /// AccessOn hooks, and Register rebinds only if the ZRoutedRpc instance changed.
        /// </summary>
        internal static void NewWorld()
        {
            PortalManagement.Close();
            PortalWards.Clear();
            Book.Clear();
            LastList.Clear();
            LastIdentityAsk.Clear();
            _sender = null;
            _localToken = null;
            _you = null;
            Register();
        }

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // With no instance, or the same one already bound, this returns at once, which is why
            // every Request method can call it first.
            if (rpc == null || rpc == _rpc) return;
            Unregister(); // clear stale bindings per world.

            RoutedRpcGuard.Register(Names);

            // Drops any handler already bound under these names on this instance before binding
            // fresh ones.
            foreach (string name in Names)
                rpc.m_functions.Remove(name.GetStableHashCode());
            rpc.Register<int, ZDOID, long>(ListRpc, OnList);
            rpc.Register<ZPackage>(ListReplyRpc, OnListReply);
            rpc.Register<int, ZDOID, ZDOID, bool>(GoRpc, OnGo);
            rpc.Register<ZPackage>(GoReplyRpc, OnGoReply);
            rpc.Register<int, ZDOID, int, string>(AccessRpc, OnAccess);
            rpc.Register<ZPackage>(AccessReplyRpc, OnAccessReply);
            rpc.Register<ZDOID, ZDOID>(FavoriteRpc, OnFavorite);
            _rpc = rpc;
            // Tokens from the previous instance are cleared so their replies cannot match, and the
            // modded-portal id cache is forced to rescan.
            _manageToken = _accessToken = _goToken = _listToken = 0;
            _extraScannedAt = float.NegativeInfinity;
            ExtraPortals.Clear();
        }

        private static void Unregister()
        {
            // Handlers are removed only from the instance they were bound to; a newer instance is
            // left untouched.
            if (_rpc == null) return;
            foreach (string name in Names)
                _rpc.m_functions.Remove(name.GetStableHashCode());
            _rpc = null;
        }

        // ---- client ----

        internal static Action<PortalListing>? ListArrived;
        /// <summary>
        /// GoAnswered gets the verdict plus the target position and rotation, which are zero and
        /// identity unless the verdict is Ok. AccessAnswered gets the portal, whether the edit was
        /// allowed, and the access now recorded.
        /// </summary>
        internal static Action<PortalVerdict, Vector3, Quaternion>? GoAnswered;
        internal static Action<ZDOID, bool, PortalAccess>? AccessAnswered;

        // ---- shared ----

        private static bool IsServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        // Host names become platform-qualified accounts; a bare name is read
        // on the world's own platform.
        private static string Account(string? hostName)
        {
            // No name, or no ZNet, gives an empty account.
            if (string.IsNullOrEmpty(hostName) || ZNet.instance == null) return "";
            // A name that parses keeps its own platform; one that does not is taken as an id on
            // the world's m_steamPlatform.
            if (!Splatform.PlatformUserID.TryParse(hostName, out Splatform.PlatformUserID user))
                user = new(ZNet.instance.m_steamPlatform, hostName);
            return user.ToString();
        }

        private static string TokenOf(ZNetPeer? peer)
        {
            // The owner token is built from the socket's host name and the world UID; a peer with
            // no socket gets an empty token.
            if (peer?.m_socket == null || ZNet.instance == null) return "";
            return PortalRules.OwnerToken(Account(peer.m_socket.GetHostName()),
                ZNet.instance.GetWorldUID());
        }

        // Cached per world; a missing platform user yields an empty token.
        private static string LocalToken()
        {
            ZNet net = ZNet.instance;
            if (net == null) return "";
            long world = net.GetWorldUID();
            if (_localToken != null && _localTokenWorld == world) return _localToken;
            string token = "";
            try
            {
                // If the platform lookup throws, the token stays empty, and that empty value is
                // cached too until the world UID changes or the cache is reset.
                token = PortalRules.OwnerToken(Account(Splatform.PlatformManager
                    .DistributionPlatform.LocalUser.PlatformUserID.ToString()), world);
            }
            catch (Exception) { }
            _localToken = token;
            _localTokenWorld = world;
            return token;
        }

        // A client uses the token the server last named for it.
        internal static string MyToken => IsServer || string.IsNullOrEmpty(_you)
            ? LocalToken()
            : _you;

        /// <summary>
        /// held is the stamp of the list the client already has; the server answers Same when it
        /// still matches, and zero always gets the full list.
        /// </summary>
        internal static void RequestList(ZDOID source, long held)
        {
            Register();
            if (_rpc == null) return;
            ++_token; _listToken = _token;
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), ListRpc, _listToken,
                source, held);
        }

        internal static bool RequestGo(ZDOID source, ZDOID target, bool pair)
        {
            Register();
            // At most one jump is in flight. After five seconds a new request replaces the token,
            // so a lost reply cannot block travel for good, and any late reply to the old token is
            // dropped.
            if (_rpc == null || _goToken != 0 && Time.unscaledTime < _goUntil)
                return false;
            ++_token; _goToken = _token;
            _goUntil = Time.unscaledTime + 5f;
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), GoRpc, _goToken,
                source, pair ? ZDOID.None : target, pair);
            return true;
        }

        /// <summary>
        /// An empty account leaves ownership as it is; the server honours a named account only from
        /// an admin.
        /// </summary>
        internal static void RequestAccess(ZDOID portal, PortalAccess access,
            string account = "")
        {
            Register();
            if (_rpc == null) return;
            ++_token; _accessToken = _token;
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), AccessRpc, _accessToken,
                portal, (int)access, account);
        }

        internal static void RequestManagement()
        {
            Register();
            if (_rpc == null) return;
            ++_token; _manageToken = _token;
            // A None source on ListRpc is what the server reads as a management request. Only
            // admins get any reply, and held 0 forces a full list.
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), ListRpc, _manageToken,
                ZDOID.None, 0L);
        }

        /// <summary>
        /// Sent once, with no Register call and no token; the server never replies to it.
        /// </summary>
        internal static void RequestFavorite(ZDOID source, PortalKey target)
        {
            if (_rpc == null || source.IsNone() || target.IsNone) return;
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), FavoriteRpc,
                source, new ZDOID(target.User, target.Id));
        }

        /// <summary>
        /// Drops the list, go and access requests still pending; a management request stays
        /// awaited.
        /// </summary>
        internal static void Forget() =>
            _accessToken = _goToken = _listToken = 0;

        private static bool FromServer(long sender) =>
            _rpc != null
            && RoutedSenderRules.FromServer(sender, _rpc.GetServerPeerID());

        private static void OnListReply(long sender, ZPackage pkg)
        {
            if (!FromServer(sender) || pkg == null) return;
            PortalListing listing = new();
            string? you;
            bool manage;
            try
            {
                // A nonzero token equal to _manageToken routes the reply to the management window;
                // any other reply must match _listToken. Every read sits inside the try, so a
                // malformed package changes no state.
                int token = pkg.ReadInt();
                manage = token != 0 && token == _manageToken;
                if (!manage && (token == 0 || token != _listToken)) return;
                int status = pkg.ReadInt();
                // Busy and Same replies carry only the token and status; an unknown status is
                // dropped.
                if (!Enum.IsDefined(typeof(PortalListStatus), status)) return;
                listing.Status = (PortalListStatus)status;
                you = null;
                if (listing.Status == PortalListStatus.Ok)
                {
                    listing.Serving = pkg.ReadBool();
                    you = pkg.ReadString();
                    listing.SourceUsable = pkg.ReadBool();
                    listing.SourceAccess = PortalRules.Access(pkg.ReadInt());
                    listing.Choices = PortalRules.ChoicesOf(pkg.ReadInt());
                    listing.Stamp = pkg.ReadLong();
                    // If the portal payload fails to decode, the whole reply is discarded and the
                    // awaited token stays set.
                    if (!PortalRules.TryDecode(pkg.ReadByteArray(),
                        out listing.Portals)) return;
                }
            }
            catch (Exception) { return; }
            // A management reply clears only its own token and never touches _you.
            if (manage)
            {
                _manageToken = 0;
                PortalManagement.Show(listing);
                return;
            }
            _listToken = 0;
            // An empty identity clears a stale answer.
            if (you != null) _you = PortalRules.CleanToken(you);
            ListArrived?.Invoke(listing);
        }

        private static void OnGoReply(long sender, ZPackage pkg)
        {
            if (!FromServer(sender) || pkg == null) return;
            int verdict;
            Vector3 target;
            Quaternion rotation;
            try
            {
                // The token is checked before anything is cleared; a zero token never matches,
                // even if the server echoed zero.
                if (pkg.ReadInt() != _goToken || _goToken == 0) return;
                verdict = pkg.ReadInt();
                target = pkg.ReadVector3();
                rotation = pkg.ReadQuaternion();
            }
            catch (Exception) { return; }
            // The token is cleared even when the verdict is unknown, so RequestGo can send again
            // straight away.
            _goToken = 0;
            if (!Enum.IsDefined(typeof(PortalVerdict), verdict)) return;
            GoAnswered?.Invoke((PortalVerdict)verdict, target, rotation);
        }

        private static void OnAccessReply(long sender, ZPackage pkg)
        {
            if (!FromServer(sender) || pkg == null) return;
            ZDOID portal;
            bool allowed;
            int access;
            try
            {
                // Same token rule as the go reply: only the awaited nonzero token is taken, and a
                // malformed package leaves it pending.
                if (pkg.ReadInt() != _accessToken || _accessToken == 0) return;
                portal = pkg.ReadZDOID();
                allowed = pkg.ReadBool();
                access = pkg.ReadInt();
            }
            catch (Exception) { return; }
            _accessToken = 0;
            AccessAnswered?.Invoke(portal, allowed, PortalRules.Access(access));
        }

        // ---- server ----

        private struct Asker
        {
            /// <summary>
            /// Token is compared with record owners; Account is matched against creator bindings;
            /// Admin widens what may be used and edited; Position drives the reach and distance
            /// checks.
            /// </summary>
            public string Token;
            public string Account;
            public bool Admin;
            public Vector3 Position;
        }

        /// <summary>
        /// The peer whose ZDO packet is being received, for the whole
        /// dispatch of that packet; null outside of one.
        /// </summary>
        private static ZNetPeer? _sender;

        private static bool Identify(long sender, out Asker asker)
        {
            asker = default;
            asker.Token = "";
            ZNet? net = ZNet.instance;
            // On a client this returns false, so every server handler silently drops the request.
            if (net == null || !net.IsServer() || _rpc == null || ZDOMan.instance == null)
                return false;
            // The host's own requests come from its own routed id and need a local player. The
            // host is always admin, and its position comes from the player's transform.
            if (sender == _rpc.m_id)
            {
                Player? me = Player.m_localPlayer;
                if (me == null) return false;
                asker.Account = HostAccount();
                asker.Token = LocalToken();
                asker.Admin = true;
                asker.Position = me.transform.position;
                return true;
            }
            ZNetPeer? peer = net.GetPeer(sender);
            // A peer must be ready and have a socket; admin status is looked up by its host name.
            if (peer == null || !peer.IsReady() || peer.m_socket == null) return false;
            string hostName = peer.m_socket.GetHostName();
            asker.Account = Account(hostName);
            asker.Token = TokenOf(peer);
            asker.Admin = !string.IsNullOrEmpty(hostName) && net.IsAdmin(hostName);
            // Use the network position already carried by ZNetPeer instead
            // of locating the peer's character object.
            asker.Position = peer.m_refPos;
            return true;
        }

        private static string HostAccount()
        {
            // Any failure in the platform lookup gives an empty account rather than an exception.
            try { return Account(Splatform.PlatformManager.DistributionPlatform
                ?.LocalUser?.PlatformUserID.ToString()); }
            catch (Exception) { return ""; }
        }

        private static long CharacterPlayerId(ZNetPeer? peer, ZDO? character)
        {
            // Peer identity comes from ZNet, the character object from
            // serialisation: checking both refuses one header trying to name
            // another peer's body or a non-player object as a player.
            if (peer == null || !peer.IsReady() || character == null
                || peer.m_characterID != character.m_uid
                || character.m_uid.UserID != peer.m_uid
                || character.GetOwner() != peer.m_uid
                || character.GetPrefab() != PlayerPrefab) return 0;
            // Only once every check passes is the player id read from the character ZDO; any
            // mismatch gives 0.
            return character.GetLong(ZDOVars.s_playerID, 0);
        }

        // Creator values from ordinary clients are advisory. Bind only
        // already resolved packet identities: the host's authoritative
        // Player, or a ready peer whose authenticated socket account and
        // mutual character UID match.
        private static long ClaimantId(long sender, string account)
        {
            // The host uses its local player's id; a peer goes through CharacterPlayerId with the
            // ZDO of its announced character.
            ZNetPeer? peer = sender == _rpc!.m_id
                ? null : ZNet.instance?.GetPeer(sender);
            long player = sender == _rpc.m_id
                ? Player.m_localPlayer?.GetPlayerID() ?? 0
                : CharacterPlayerId(peer, peer == null
                    ? null : ZDOMan.instance?.GetZDO(peer.m_characterID));
            // The id counts only if the creator store binds it to this account; 0 means the asker
            // cannot claim anything.
            return PortalCreatorStore.Matches(player, account) ? player : 0;
        }

        private static void PresentCharacter(ZNetPeer? peer, ZDO? character)
        {
            // Any ZDO that is not a player body returns here, which keeps this cheap for the many
            // other objects in a packet.
            if (peer?.m_socket == null || character == null
                || character.GetPrefab() != PlayerPrefab) return;
            try
            {
                // CharacterPlayerId gives 0 when the peer and the body do not match.
                PortalCreatorStore.Present(
                    CharacterPlayerId(peer, character),
                    Account(peer.m_socket.GetHostName()));
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("travel.creator-binding-peer",
                    $"Portal creator binding unavailable ({e.GetType().Name})");
            }
        }

        // Empty clears a reservation. Any name is only an assignment request.
        private static bool TryAssignment(string? account, bool admin,
            out string token)
        {
            // A true result with an empty token means clear the reservation; false refuses the
            // whole edit.
            token = "";
            if (string.IsNullOrEmpty(account))
                return true;
            // A non-admin naming anyone, or a name over 96 characters, is refused; the length is
            // checked before trimming.
            if (!admin || account.Length > 96) return false;
            account = account.Trim();
            if (account.Length == 0) return true;
            if (!Splatform.PlatformUserID.TryParse(account, out Splatform.PlatformUserID user))
            {
                // A bare number is read as an id on the world's platform.
                ulong id;
                // NumberStyles.None accepts digits only, with no sign, spaces or separators, and
                // zero is refused. For example "12345" becomes user 12345 on the world's platform,
                // while "-5" or "1,000" is refused.
                if (!ulong.TryParse(account,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out id)
                    || id == 0) return false;
                user = new(ZNet.instance!.m_steamPlatform,
                    id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (!user.IsValid) return false;
            token = PortalRules.OwnerToken(user.ToString(),
                ZNet.instance!.GetWorldUID());
            // A name that cannot produce a token is refused rather than treated as a clear.
            if (token.Length == 0) return false;
            return true;
        }

        private static PortalKey KeyOf(ZDO zdo) =>
            new(zdo.m_uid.UserID, zdo.m_uid.ID);

        private static PortalRecord Record(ZDO zdo)
        {
            PortalKey key = KeyOf(zdo);
            // A record in the book always wins over the values mirrored on the ZDO.
            if (Book.TryGet(key, out PortalRecord existing)) return existing;
            // Tenure: this host session created the ZDO.
            string storedOwner = zdo.GetString(OwnerKey, "");
            // The UserID part of a ZDO id names the session that created it, so this compares it
            // with the current session.
            bool tenure = zdo.m_uid.UserID == ZDOMan.GetSessionID();
            // A portal another session created, with no account owner set,
            // keeps its saved creator so that player may claim it later.
            long? creator = !tenure
                && PortalRules.CleanToken(storedOwner).Length == 0
                ? zdo.GetLong(ZDOVars.s_creator, 0) : null;
            PortalRecord record = Book.Keep(key, storedOwner,
                zdo.GetInt(AccessKey, 0), creator);
            // A portal this session created, with no stored owner, goes to the host's own token,
            // but only while a local player exists.
            if (record.Owner.Length == 0 && tenure
                && Player.m_localPlayer != null) record.Owner = LocalToken();
            return record;
        }

        private static void Mirror(ZDO zdo, PortalRecord record)
        {
            // Owner and access are written only when the book and the ZDO disagree, so a record
            // that already matches causes no network update.
            bool changed = PortalBook.Drifted(record,
                zdo.GetString(OwnerKey, ""), zdo.GetInt(AccessKey, 0));
            if (changed)
            {
                zdo.Set(OwnerKey, record.Owner);
                zdo.Set(AccessKey, (int)record.Access, false);
            }
            // A saved creator is written back whenever the ZDO's creator differs from it, and that
            // also counts as a change.
            if (record.SavedCreator is long expectedCreator
                && zdo.GetLong(ZDOVars.s_creator, 0) != expectedCreator)
            {
                zdo.Set(ZDOVars.s_creator, expectedCreator);
                changed = true;
            }
            if (!changed) return;
            // Portal discovery is a cache in ZDOMan; mark it dirty after a
            // write so it picks up the new values.
            if (Game.instance != null &&
                Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                ZDOMan.instance.SetDirtyPortals();
            zdo.DataRevision += MirrorLead;
        }

        // Mirrors a standing portal's record onto its ZDO on the host.
        internal static void Stands(TeleportWorld portal)
        {
            // Only the host mirrors records, and only for a portal whose net view is valid.
            if (IsServer
                && portal != null && portal.m_nview != null
                && portal.m_nview.IsValid())
            {
                ZDO zdo = portal.m_nview.GetZDO();
                Mirror(zdo, Record(zdo));
            }
        }

        // Capture the record before a peer's update overwrites the ZDO.
        private static void BeforeUpdate(ZDO zdo)
        {
            // This creates a book entry from the values the ZDO holds before the peer's data
            // overwrites them, so a packet cannot rewrite owner or access for a portal the host
            // already knew.
            if (IsPortal(zdo)) Record(zdo);
        }

        // After the update, restore the host's record onto the ZDO.
        private static void AfterUpdate(ZDO zdo, ZNetPeer? sender)
        {
            if (!IsPortal(zdo)) return;
            PortalKey key = KeyOf(zdo);
            // Reaching here means BeforeUpdate saw no portal, for instance a ZDO whose prefab was
            // not yet set; the sending peer's token becomes its owner.
            if (!Book.TryGet(key, out PortalRecord record))
            {
                // A portal first seen in a peer's packet is adopted by that
                // peer.
                record = Book.Adopt(key, TokenOf(sender));
            }
            // The owner and access keys the packet carried are overwritten with the host's record.
            Mirror(zdo, record);
        }

        // Portal prefabs added by other mods; rescanned only when the scene
        // or its prefab count changes.
        private static void ScanPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            Game? game = Game.instance;
            if (scene == null || game == null || scene.m_prefabs == null) return;
            // The same scene instance with the same prefab count is taken as unchanged.
            if (ReferenceEquals(scene, _scannedScene)
                && scene.m_prefabs.Count == _scannedPrefabCount) return;
            _scannedScene = scene; _scannedPrefabCount = scene.m_prefabs.Count;
            ExtraPrefabs.Clear();
            ExtraPortals.Clear();
            _extraScannedAt = float.NegativeInfinity;
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // The true argument makes inactive children count, so a prefab whose TeleportWorld
                // starts disabled is still found.
                if (prefab.GetComponentInChildren<TeleportWorld>(true) == null) continue;
                int hash = prefab.name.GetStableHashCode();
                if (!game.PortalPrefabHash.Contains(hash)) ExtraPrefabs.Add(hash);
            }
        }

        internal static bool IsPortal(ZDO? zdo)
        {
            if (zdo == null || Game.instance == null) return false;
            int hash = zdo.GetPrefab();
            // Prefab hash 0 is never a portal, even if a list happened to contain it.
            return hash != 0
                && (Game.instance.PortalPrefabHash.Contains(hash)
                    || ExtraPrefabs.Contains(hash));
        }

        private static List<ZDO> FindPortals()
        {
            Found.Clear();
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return Found;
            ScanPrefabs();
            // Only valid ZDOs from the game's per-sector portal list are kept.
            foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> sector in zdoMan.GetPortals())
                foreach (ZDO zdo in sector.Value)
                    if (zdo != null && zdo.IsValid()) Found.Add(zdo);
            if (ExtraPrefabs.Count == 0) return Found;
            // Modded portals are not in the game's portal list; rescan all
            // objects for them every few seconds.
            if (Time.unscaledTime - _extraScannedAt >= ExtraScanEvery)
            {
                _extraScannedAt = Time.unscaledTime;
                ExtraPortals.Clear();
                foreach (KeyValuePair<ZDOID, ZDO> item in zdoMan.m_objectsByID)
                    if (ExtraPrefabs.Contains(item.Value.GetPrefab()))
                        ExtraPortals.Add(item.Key);
            }
            // Cached ids are resolved and checked again each time, because their objects may have
            // been destroyed or replaced since the scan.
            foreach (ZDOID id in ExtraPortals)
            {
                ZDO? zdo = zdoMan.GetZDO(id);
                if (zdo != null && zdo.IsValid() && ExtraPrefabs.Contains(zdo.GetPrefab()))
                    Found.Add(zdo);
            }
            return Found;
        }

        private static List<PortalEntry> Entries(Asker asker)
        {
            List<ZDO> found = FindPortals();
            List<PortalEntry> entries = new(found.Count);
            foreach (ZDO zdo in found)
            {
                // Record creates an entry for any portal not yet in the book, so listing also
                // fills it.
                PortalRecord record = Record(zdo);
                Vector3 position = zdo.GetPosition();
                entries.Add(new PortalEntry
                {
                    Key = KeyOf(zdo),
                    Token = StableObjectId.Read(zdo),
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Tag = PortalRules.WireTag(zdo.GetString(ZDOVars.s_tag, "")),
                    Mine = PortalRules.Owns(record.Owner, asker.Token),
                    Access = record.Access,
                });
            }
            PortalFavoriteRules.MarkUniqueLocations(entries);
            // Forget records of gone portals once the book outgrows the live
            // set; the margin keeps the dictionary bounded across a session.
            if (Book.Count > found.Count + 256)
            {
                HashSet<PortalKey> live = new();
                foreach (ZDO zdo in found) live.Add(KeyOf(zdo));
                Book.Retain(live);
            }
            // Only a per-request snapshot; drop it so the object cache can
            // shrink when portals are removed.
            Found.Clear();
            return entries;
        }

        private static ZDO? Portal(ZDOID id)
        {
            // A None id, a missing or invalid ZDO, or a non-portal gives null.
            ZDO? zdo = !id.IsNone() ? ZDOMan.instance.GetZDO(id) : null;
            return zdo != null && zdo.IsValid() && IsPortal(zdo) ? zdo : null;
        }

        private static void Answer(long sender, int token, PortalListStatus status)
        {
            ZPackage pkg = new();
            // This short form carries only token and status, which is all the client reads for
            // anything but Ok.
            pkg.Write(token); pkg.Write((int)status);
            _rpc!.InvokeRoutedRPC(sender, ListReplyRpc, pkg);
        }

        private static void OnList(long sender, int token, ZDOID sourceId, long held)
        {
            if (!Identify(sender, out Asker asker)) return;
            bool manage = sourceId.IsNone();
            // A non-admin asking for management gets no reply at all.
            if (manage && !asker.Admin) return; // Nobody else names manage.
            // Per-asker cooldown; the host and first contact never wait.
            float now = Time.unscaledTime;
            // The host is exempt, and a sender with no entry yet has nothing to wait for; a sender
            // asking too soon gets Busy.
            if (sender != _rpc!.m_id && LastList.TryGetValue(sender, out float last)
                && PortalRules.TooSoon(now, last, ListCooldown))
            { Answer(sender, token, PortalListStatus.Busy); return; }
            // A bounded dictionary for the whole session: drop it if a few
            // thousand distinct senders piled up; the per-asker cooldown
            // re-grants itself.
            if (LastList.Count > 256) LastList.Clear();
            LastList[sender] = now;
            ScanPrefabs();
            // A management request always lists portals, even while serving is off.
            bool serving = manage || Serving();
            // Serving off sends no portals, only the source portal's state.
            List<PortalEntry> all = serving
                ? PortalRules.Usable(Entries(asker), asker.Admin,
                    asker.Position.x, asker.Position.z)
                : new List<PortalEntry>();
            // With no source, as in management, the record is null: allowed is false, access reads
            // Public and the mask is 0.
            ZDO? source = Portal(sourceId);
            PortalRecord? record = source != null ? Record(source) : null;
            bool owned = record != null
                && PortalRules.Owns(record.Owner, asker.Token);
            PortalAccess access = record != null
                ? record.Access : PortalAccess.Public;
            bool allowed = record != null
                && PortalRules.MayUse(access, owned, asker.Admin);
            // A portal with a saved creator may be claimed by that player.
            bool claimable = record?.SavedCreator is long savedCreator
                && savedCreator != 0L && PortalRules.CanClaim(record,
                    ClaimantId(sender, asker.Account), asker.Token);
            int mask = record != null ? PortalRules.ChoiceMask(
                PortalRules.Choices(access, owned || claimable, asker.Admin)) : 0;
            byte[] payload = PortalRules.Encode(all);
            // The stamp is computed from the payload, the usable flag, the access and the mask, so
            // a change in any of these that alters the stamp makes the client's held stamp stale.
            long stamp = PortalRules.Stamp(payload, serving && allowed, access, mask);
            if (held != 0 && held == stamp) // unchanged: no list traffic
            { Answer(sender, token, PortalListStatus.Same); return; }
            ZPackage pkg = new();
            pkg.Write(token); pkg.Write((int)PortalListStatus.Ok);
            pkg.Write(serving);
            // The asker's own token travels back, and the client stores it as _you.
            pkg.Write(asker.Token);
            pkg.Write(allowed);
            pkg.Write((int)access);
            pkg.Write(mask);
            pkg.Write(stamp);
            pkg.Write(payload);
            _rpc.InvokeRoutedRPC(sender, ListReplyRpc, pkg);
        }

        internal static bool BossBlocked()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Without the NoBossPortals key, nothing here blocks travel.
            if (zones == null || !zones.GetGlobalKey(GlobalKeys.NoBossPortals))
                return false;
            if (RandEventSystem.instance != null
                && RandEventSystem.instance.GetBossEvent() != null)
                return true;
            // Beyond a running boss event, the block also holds while this key reads back a
            // positive value.
            return zones.GetGlobalKey(GlobalKeys.MistlandsHaldorMessageShown,
                out float deadline) && deadline > 0f;
        }

        private static void OnGo(long sender, int token, ZDOID sourceId,
            ZDOID targetId, bool pair)
        {
            if (!Identify(sender, out Asker asker)) return;
            ScanPrefabs();
            ZDO? source = Portal(sourceId);
            // The client sent None for a paired jump, so the target is read from the source
            // portal's connection; Same is then compared on the resolved ids.
            if (pair) targetId = source != null ? source.GetConnectionZDOID(
                ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
            ZDO? target = Portal(targetId);
            // A paired jump is trusted while access control is off.
            bool trusted = pair && !AccessOn();
            PortalRecord? sourceRecord = source != null ? Record(source) : null;
            PortalRecord? targetRecord = target != null ? Record(target) : null;
            ZoneSystem zones = ZoneSystem.instance;
            // Serving is forced on for a paired jump, and the distance is NaN when the source was
            // not found.
            PortalVerdict verdict = PortalRules.Judge(new PortalTravelCheck
            {
                Serving = pair || Serving(),
                NoPortals = zones != null
                    && zones.GetGlobalKey(GlobalKeys.NoPortals),
                BossBlocked = BossBlocked(),
                SourceFound = source != null,
                TargetFound = target != null,
                Same = sourceId == targetId,
                PlayerDistance = source != null
                    ? Utils.DistanceXZ(asker.Position, source.GetPosition())
                    : float.NaN,
                SourceAccess = sourceRecord != null
                    ? sourceRecord.Access : PortalAccess.Public,
                SourceOwned = sourceRecord != null
                    && PortalRules.Owns(sourceRecord.Owner, asker.Token),
                TargetAccess = targetRecord != null
                    ? targetRecord.Access : PortalAccess.Public,
                TargetOwned = targetRecord != null
                    && PortalRules.Owns(targetRecord.Owner, asker.Token),
                Admin = asker.Admin || trusted,
            });
            // Wards are checked last, and only on the host's own journey,
            // where the local player is at hand.
            if (verdict == PortalVerdict.Ok && !pair
                && sender == _rpc!.m_id)
                verdict = PortalWards.CheckLocal(source, target,
                    Player.m_localPlayer);
            ZPackage pkg = new();
            pkg.Write(token);
            pkg.Write((int)verdict);
            // The target is dereferenced only for Ok, which relies on Judge never approving a
            // missing target.
            pkg.Write(verdict == PortalVerdict.Ok
                ? target!.GetPosition() : Vector3.zero);
            pkg.Write(verdict == PortalVerdict.Ok
                ? target!.GetRotation() : Quaternion.identity);
            _rpc!.InvokeRoutedRPC(sender, GoReplyRpc, pkg);
        }

        private static void OnAccess(long sender, int token, ZDOID portalId,
            int requested, string account)
        {
            if (!Identify(sender, out Asker asker)) return;
            ScanPrefabs();
            ZDO? portal = Portal(portalId);
            PortalRecord? record = portal != null ? Record(portal) : null;
            PortalAccess access = PortalAccess.Public;
            string owner = "";
            // If TryAssignment refuses, TryEdit is never called and allowed stays false, leaving
            // the record unchanged.
            bool allowed = TryAssignment(account, asker.Admin,
                out string targetOwner) && PortalRules.TryEdit(record,
                Serving(),
                portal != null
                    ? Utils.DistanceXZ(asker.Position, portal.GetPosition())
                    : float.NaN, requested,
                record?.SavedCreator is long savedCreator && savedCreator != 0L
                    ? ClaimantId(sender, asker.Account) : 0L,
                asker.Token, asker.Admin, targetOwner,
                out access, out owner);
            if (allowed)
            {
                // An accepted edit is written to the book and mirrored onto the ZDO straight away.
                record!.Owner = owner; record.Access = access; Mirror(portal!, record);
            }
            ZPackage pkg = new();
            pkg.Write(token);
            pkg.Write(portalId);
            pkg.Write(allowed);
            // The reply reports the access now recorded, or 0 when no portal was found.
            pkg.Write(record != null ? (int)record.Access : 0);
            _rpc!.InvokeRoutedRPC(sender, AccessReplyRpc, pkg);
        }

        private static void OnFavorite(long sender, ZDOID sourceId, ZDOID targetId)
        {
            // No reply is sent on any path; a refused favourite just returns.
            if (!Identify(sender, out Asker asker) || !Serving()
                || sourceId == targetId) return;
            ZDO? source = Portal(sourceId);
            ZDO? target = Portal(targetId);
            // Only from within ServerReach of the source portal.
            if (source == null || target == null
                || Utils.DistanceXZ(asker.Position, source.GetPosition()) > PortalRules.ServerReach)
                return;
            PortalRecord sourceRecord = Record(source);
            PortalRecord targetRecord = Record(target);
            // The asker must be allowed to use both portals, and the target must still lack a
            // stable id.
            if (!PortalRules.MayUse(sourceRecord.Access,
                PortalRules.Owns(sourceRecord.Owner, asker.Token), asker.Admin)
                || !PortalRules.MayUse(targetRecord.Access,
                PortalRules.Owns(targetRecord.Owner, asker.Token), asker.Admin)
                || StableObjectId.Read(target) != 0) return;
            // An ownerless target is taken by the host's own session before the stable id is
            // ensured.
            if (!target.HasOwner()) target.SetOwner(ZDOMan.GetSessionID());
            // A nonzero result means the target now has an id, so nothing needs to be asked.
            if (StableObjectId.Ensure(target) != 0) return;

            // Ask the target's owner for an identity at most every few
            // seconds per portal.
            float now = Time.unscaledTime;
            if (LastIdentityAsk.TryGetValue(targetId, out float last)
                && now - last < 4f) return;
            // Past 4096 entries the whole throttle map is cleared, which only lets asks through
            // sooner.
            if (LastIdentityAsk.Count >= 4096) LastIdentityAsk.Clear();
            // The time is stored only when the request goes out, so a failed request can be
            // retried right away.
            if (StableObjectId.Request(target)) LastIdentityAsk[targetId] = now;
        }
    }
}
