/*
 * Takes the local player's tamed followers and hitched cart along through a portal. A postfix on
 * TeleportWorld.Teleport calls Left, which picks the animals and cart by ZDOID while the party
 * still stands at the entrance and keeps them in a Trip. A per-frame Ticker runs Tick, which keeps
 * the routed RPCs registered on the current ZRoutedRpc, sends the server one hello, and once the
 * exit area has settled calls Ask to find spots and send one MoveRpc per thing. On the server,
 * OnMove queues a Job, Tick calls Serve on it every frame until its step logic finishes, and Done
 * replies; OnMoveReply tallies the replies and Answered reports who stayed and re-hitches the
 * cart. All state is static and is cleared by Unregister whenever the connection changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

// Pets and a hitched cart taken through a portal. A client only brings them when the server
// it plays on runs this too and answers its hello.
namespace CyriBex.Travel
{
    // The client decides who comes along when the portal takes the player, and asks the server
    // once it has arrived. The server checks every request, takes the thing over, sets it down
    // at the exit and replies whether it came.
    internal static class PortalCompanions
    {
        /// <summary>
        /// The Names array near the end repeats all five names. A new RPC has to be added there
        /// too, or Register and Unregister will not clear it.
        /// </summary>
        private const string HelloRpc = "MW_Travel_BringHello";
        private const string HelloReplyRpc = "MW_Travel_BringHelloReply";
        private const string MoveRpc = "MW_Travel_Bring";
        private const string MoveReplyRpc = "MW_Travel_BringReply";
        private const string HandOverRpc = "MW_Travel_BringHandOver";
        /// <summary>
        /// OnMove answers Busy once a sender already has this many jobs queued. With 32 queued, the
        /// 33rd request is refused.
        /// </summary>
        private const int OpenMoves = 32;           // in flight to any one connection
        /// <summary>
        /// Spot accepts an animal only when its horizontal distance from the cart's body centre is
        /// more than its size plus this. For example, an animal of size 0.6 must stand more than
        /// 2.8 away.
        /// </summary>
        private const float CartClear = 2.2f;

        /// <summary>
        /// Set in Init and cleared by the teardown registered in the Ledger, so On reads false
        /// after teardown.
        /// </summary>
        private static Setting<bool> _on;
        /// <summary>
        /// Kept so the teardown can unsubscribe the same delegate.
        /// </summary>
        private static Action _switched;
        private static Ticker _ticker;
        /// <summary>
        /// The instance the handlers were registered on. Register compares it with
        /// ZRoutedRpc.instance every frame.
        /// </summary>
        private static ZRoutedRpc _rpc;
        /// <summary>
        /// The client's trip in progress. It stays null when nothing is to come.
        /// </summary>
        private static Trip _trip;
        /// <summary>
        /// Raised for each Ask, so OnMoveReply can ignore replies that belong to an earlier trip.
        /// </summary>
        private static int _token;
        /// <summary>
        /// Both are reset in Unregister, so each new connection sends its own hello and waits for
        /// its own reply.
        /// </summary>
        private static bool _helloSent;
        private static bool _serverBrings;
        /// <summary>
        /// Time before which Tick does not retry the hello, one second after the last try.
        /// </summary>
        private static float _nextHello;

        /// <summary>
        /// On is false before Init and after teardown.
        /// </summary>
        internal static bool On { get { return _on != null && _on.Value; } }
        private static bool OwnsWorld { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        /// <summary>
        /// Combines the setting, whether this process is the server, and whether the server
        /// answered the hello. How they combine is decided in PortalCompanionRules.Brings.
        /// </summary>
        private static bool Brings { get { return PortalCompanionRules.Brings(On, OwnsWorld, _serverBrings); } }

        /// <summary>
        /// Client-side record of one portal passage: the ids picked at the entrance, counts of
        /// pending and stayed-behind things, and the times that drive each wait.
        /// </summary>
        private sealed class Trip
        {
            /// <summary>
            /// World UID at departure. Tick drops the trip when it changes.
            /// </summary>
            public long World;
            public int Player;                                   // so another character keeps nothing
            /// <summary>
            /// Copy of _token taken in Ask, sent with each request and matched against each reply.
            /// </summary>
            public int Token;
            /// <summary>
            /// Requests sent and not yet answered. Send raises it, OnMoveReply lowers it, and
            /// Answered zeroes it after eight seconds.
            /// </summary>
            public int Open;
            public int PetsStayed;
            public Vector3 Exit;                                 // where the player will come out
            /// <summary>
            /// Time.time at departure. Tick passes the time since then to Arrival.
            /// </summary>
            public float Left;
            /// <summary>
            /// Time of Ask. Answered resets it when it shows its message, so the five-second
            /// re-hitch window starts from the message.
            /// </summary>
            public float Asked;
            public float New;                                    // when the exit zone last changed
            public int Known;                                    // objects in it when we looked
            public bool HasAsked;
            public bool CartStayed;
            public bool CartCame;
            public bool Told;
            public bool Marked;
            /// <summary>
            /// Below zero while the client is outside the exit zone. ExitKnown sets it on entering
            /// the zone and resets it on leaving.
            /// </summary>
            public float There = -1f;
            public readonly List<ZDOID> Animals = new List<ZDOID>();
            /// <summary>
            /// Stays ZDOID.None when no cart comes.
            /// </summary>
            public ZDOID Cart = ZDOID.None;
        }

        /// <summary>
        /// Creates the setting, applies the patches and starts the ticker. The Ledger entry at the
        /// end undoes each of these steps.
        /// </summary>
        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("portal_companions", "Bring pets and carts", true, SettingPolicy.UsesServer, true);
            // Switching it off drops a trip that is under way.
            _switched = delegate { if (!On) _trip = null; };
            _on.Changed += _switched;
            Harmony h = new Harmony("miteren.cyribex.travel.companions");
            // PatchAll with a type applies only the patches declared in the nested Patches class.
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "travel portal companions");

            // The ticker gets its own GameObject that survives scene loads, so Tick keeps running
            // after a disconnect and can clear the old connection's state.
            GameObject go = new GameObject("CyriBex.PortalCompanions");
            UnityEngine.Object.DontDestroyOnLoad(go);
            LedgerTrack.Object(go, "portal companions ticker");
            _ticker = go.AddComponent<Ticker>();

            Ledger.Add("travel portal companions", delegate
            {
                h.UnpatchSelf();
                // Unregister also drops the trip and every queued job.
                Unregister();
                if (_on != null) _on.Changed -= _switched;
                if (_ticker != null) UnityEngine.Object.Destroy(_ticker.gameObject);
                _ticker = null;
                _on = null;
                _switched = null;
                Found.Clear();
            });
        }

        // ---- the hello, before they go ---------------------------------------------------------

        // Where the RPC table stands, set or cleared from Tick on every frame.

        private static void Register()
        {
            // Called every frame. It does nothing while the instance is unchanged, and moves the
            // handlers when a new connection brings a new instance.
            ZRoutedRpc now = ZRoutedRpc.instance;
            if (now == _rpc) return;                             // already standing where it belongs
            Unregister();
            if (now == null) return;                             // a scene without a connection
            RoutedRpcGuard.Register(Names);
            // Any earlier handlers under these names go before ours are registered.
            foreach (string n in Names) now.m_functions.Remove(n.GetStableHashCode());
            // Each handler's parameter types must match what the senders pass to InvokeRoutedRPC.
            // For example, MoveReplyRpc carries the token, the ZDOID and the Stay as an int.
            now.Register<int>(HelloRpc, OnHello);
            now.Register<int>(HelloReplyRpc, OnHelloReply);
            now.Register<ZPackage>(MoveRpc, OnMove);
            now.Register<int, ZDOID, int>(MoveReplyRpc, OnMoveReply);
            now.Register<ZDOID>(HandOverRpc, OnHandOver);
            // Recorded only after every handler is in place, so the next frame's check returns
            // early.
            _rpc = now;
        }

        /// <summary>
        /// Removes the handlers from the instance they were put on, then forgets client and server
        /// state alike. A trip, a queued job or a hello answer belongs to the old connection. The
        /// buffers are cleared so they hold no colliders from the old scene.
        /// </summary>
        private static void Unregister()
        {
            if (_rpc != null)
            {
                foreach (string n in Names) _rpc.m_functions.Remove(n.GetStableHashCode());
            }
            _rpc = null;
            _trip = null;
            _helloSent = _serverBrings = false;
            Jobs.Clear();
            Answering.Clear();
            Near.Clear();
            Array.Clear(Hits, 0, Hits.Length);
            Array.Clear(Overlaps, 0, Overlaps.Length);
        }

        private static bool FromServer(long sender)
        {
            return _rpc != null && RoutedSenderRules.FromServer(sender, _rpc.GetServerPeerID());
        }

        /// <summary>
        /// Only the server answers. The sender goes into Answering, which Serve reads as
        /// RunnerAnswers when that peer owns the thing. The version argument is not read.
        /// </summary>
        private static void OnHello(long sender, int version)
        {
            if (!OwnsWorld || _rpc == null) return;
            Answering.Add(sender);
            _rpc.InvokeRoutedRPC(sender, HelloReplyRpc, 1);
        }

        /// <summary>
        /// A reply counts only when it comes from the server and ModuleSetParity reports the travel
        /// module present there.
        /// </summary>
        private static void OnHelloReply(long sender, int version)
        {
            if (!FromServer(sender)) return;
            if (ModuleSetParity.ServerModule("travel") != ModulePresence.Present) return;
            _serverBrings = true;
        }

        // ---- setting out ----------------------------------------------------------------------

        // Called once the portal has taken the player. The decisions are made here, while the
        // party is still where they were; nothing moves until they are there.
        internal static void Left(TeleportWorld portal, Player player, Vector3 exit, Quaternion rotation)
        {
            // Any earlier trip is cleared first, so a return before the checks pass leaves no trip
            // at all.
            _trip = null;
            ZNet net = ZNet.instance;
            if (!Brings || net == null || player == null || player != Player.m_localPlayer) return;

            Trip trip = new Trip();
            trip.World = net.GetWorldUID();
            // Instance ID of the character that left. Tick compares it with the current local
            // player.
            trip.Player = player.GetInstanceID();
            trip.Exit = exit;
            trip.Left = Time.time;
            Vector3 from = player.transform.position;
            string who = player.GetPlayerName();
            // Number of online players with the traveller's name, passed to Follows alongside the
            // name.
            int namesake = Named(who);
            Found.Clear();
            // Gathers candidates within Reach. PortalCompanionRules.InReach then decides the
            // actual reach.
            Character.GetCharactersInRange(from, PortalCompanionRules.Reach, Found);
            foreach (Character c in Found)
            {
                ZNetView view = c == null ? null : c.m_nview;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Skips characters without valid network data, players, and anything out of reach.
                if (zdo == null || c.IsPlayer() || !PortalCompanionRules.InReach(Vector3.Distance(from, c.transform.position))) continue;
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                bool following = PortalCompanionRules.Follows(zdo.IsOwner(), ai != null && ai.GetFollowTarget() == player.gameObject,
                    zdo.GetString(ZDOVars.s_follow, ""), who, namesake);
                GameObject kind = c.GetComponent<Tameable>() == null ? null : c.gameObject;   // a wild animal never comes
                // Anything other than Stay.None leaves the animal behind. The same Animal check
                // runs again on the server in Refusal.
                if (PortalCompanionRules.Animal(kind != null, zdo.Persistent, c.IsTamed(), following,
                        Ridden(zdo, c.gameObject)) != Stay.None) continue;
                trip.Animals.Add(zdo.m_uid);
            }
            Found.Clear();

            Vagon cart = AttachedCart(player);
            // The portal's allowAllItems is passed on to the load check, so a cart whose load the
            // portal would refuse does not come.
            if (Judge(cart, portal != null && portal.m_allowAllItems) == CartVerdict.Comes)
                trip.Cart = cart.m_nview.GetZDO().m_uid;

            // With nothing to bring no trip is kept, so Tick returns at once.
            if (trip.Animals.Count == 0 && trip.Cart.IsNone()) return;
            _trip = trip;
        }

        // How many players online carry this name.
        private static int Named(string name)
        {
            // Returns 0 when there is no ZNet or the name is null or empty. Two players online
            // named alike give 2.
            ZNet net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(name)) return 0;
            int count = 0;
            foreach (ZNet.PlayerInfo info in net.GetPlayerList()) if (info.m_name == name) count++;
            return count;
        }

        // True while somebody sits in the animal's saddle.
        private static bool Ridden(ZDO zdo, GameObject kind)
        {
            // The saddle is searched for in inactive children too. Without a saddle uid stays 0
            // and the animal counts as not ridden, so sadle is never null when the last line runs.
            Sadle sadle = kind == null ? null : kind.GetComponentInChildren<Sadle>(true);
            long uid = sadle != null ? zdo.GetLong(ZDOVars.s_user, 0L) : 0L;
            if (uid == 0L) return false;
            float gap = float.NaN;
            // Finds the rider's distance from its character ZDO, with the last match winning. If
            // no ZDO matches, it falls back to loaded Player objects. If neither matches, gap
            // stays NaN and PortalCompanionRules.Ridden decides from that.
            foreach (ZDO z in ZNet.instance.GetAllCharacterZDOS())
                if (z.m_uid.UserID == uid) gap = Vector3.Distance(z.GetPosition(), zdo.GetPosition());
            if (float.IsNaN(gap))
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && p.GetZDOID().UserID == uid)
                        gap = Vector3.Distance(p.transform.position, zdo.GetPosition());
            return PortalCompanionRules.Ridden(uid, gap, sadle.m_maxUseRange);
        }

        private static Vagon AttachedCart(Player player)
        {
            if (player == null) return null;
            // Returns the first cart in Vagon.m_instances that is attached to this player, or
            // null.
            foreach (Vagon v in Vagon.m_instances)
            {
                if (v != null && v.IsAttached(player)) return v;
            }
            return null;
        }

        private static CartVerdict Judge(Vagon cart, bool allowAllItems)
        {
            // With no cart the verdict is None, which Left treats as no cart.
            if (cart == null) return CartVerdict.None;
            ZNetView view = cart.m_nview;
            Container c = cart.m_container;
            bool owned = view != null && view.IsValid() && view.IsOwner();
            // The owner reads the load fresh from the cart's data before it is judged.
            if (owned && c != null && !c.IsInUse())
            {
                c.Load();
            }
            // The owner gets no inventory while the cart is not in use and its loaded revision
            // still differs from the data revision after Load. In every other case the inventory
            // is read as it stands.
            Inventory inv = c == null || (owned && !c.IsInUse()
                && c.m_lastRevision != view.GetZDO().DataRevision) ? null : c.GetInventory();
            // IsTeleportable applies the portal's own item rules to the cart's load.
            bool fullyStored = inv != null && inv.IsTeleportable(allowAllItems);
            return PortalCompanionRules.Cart(true, owned, inv != null,
                c != null && (c.IsInUse() || ContainerAccess.InUse(c)), fullyStored);
        }

        // ---- and bringing them back -----------------------------------------------------------

        private static void Tick()
        {
            // Without a ZNet, as in the main menu, the handlers and all state are dropped.
            ZNet net = ZNet.instance;
            if (net == null) { if (_rpc != null) Unregister(); return; }
            Register();
            Player player = Player.m_localPlayer;
            // Client only, once per connection, tried every second until the server reports the
            // travel module present. _helloSent becomes true even if no reply ever arrives.
            if (!_helloSent && _rpc != null && player != null && !net.IsServer()
                && Time.time >= _nextHello)
            {
                _nextHello = Time.time + 1f;
                if (ModuleSetParity.ServerModule("travel") == ModulePresence.Present)
                {
                    _helloSent = true;
                    _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), HelloRpc, 1);
                }
            }
            // Only the server serves jobs. Each job is advanced by at most one step per frame.
            if (net.IsServer() && _rpc != null && ZNetScene.instance != null)
            {
                // Iterate backwards so removing a job while asking does not
                // skip the one behind it.
                for (int i = Jobs.Count - 1; i >= 0; i--)
                {
                    Job job = Jobs[i];
                    try { Serve(job); }
                    catch (Exception e)
                    {
                        // One bad job must not freeze the rest of the
                        // world's moving.
                        Jobs.Remove(job);
                        MwLog.Error("Portal companions: one was not brought: " + e);
                    }
                }
            }
            // Everything below is the client's side of a trip.
            Trip trip = _trip;
            if (trip == null) return;
            bool playerThere = player != null && player.GetInstanceID() == trip.Player;
            bool sameWorld = net.GetWorldUID() == trip.World;

            // After Ask the trip is kept only while the same player is in the same world and
            // Answered wants to keep waiting.
            if (trip.HasAsked) { if (!playerThere || !sameWorld || !Answered(trip, player)) _trip = null; return; }

            ZNetScene scene = ZNetScene.instance;
            // The distance is NaN when the traveller is no longer the local player. The exit
            // counts as ready only when the scene exists, ExitKnown agrees and the area around the
            // exit is loaded.
            switch (PortalCompanionRules.Arrival(Brings, sameWorld, playerThere,
                !playerThere || player.IsDead(), playerThere && player.IsTeleporting(),
                playerThere ? Vector3.Distance(player.transform.position, trip.Exit) : float.NaN,
                scene != null && ExitKnown(trip, net) && scene.IsAreaReady(trip.Exit),
                Time.time - trip.Left))
            {
                // Any other step leaves the trip waiting for a later frame.
                case TripStep.Place: Ask(trip, player); break;
                case TripStep.Drop: _trip = null; break;
            }
        }

        // A client waits until it stands in the exit zone and the objects there have stopped
        // arriving, so nothing is counted missing that simply has not loaded yet.
        private static bool ExitKnown(Trip trip, ZNet net)
        {
            // The server holds every object already, so it has nothing to wait for.
            if (net.IsServer()) return true;
            float now = Time.time;
            Vector2s zone = ZoneSystem.GetZone(trip.Exit);
            // Compares zones by the reference position. Leaving the exit zone resets the arrival
            // clock.
            if (ZoneSystem.GetZone(net.GetReferencePosition()) != zone)
            {
                trip.There = -1f;
                return false;
            }
            if (trip.There < 0f)
            {
                // The first frame in the zone starts both clocks.
                trip.There = trip.New = now;
                net.m_periodicSendTimer = 2f;
            }
            Near.Clear();
            // Counts the objects in the exit sector. Any change in the count restarts the settle
            // clock. For example, a count going from 40 to 52 resets New, and 52 must then hold
            // still.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), Near, null);
            if (Near.Count != trip.Known) { trip.Known = Near.Count; trip.New = now; }
            Near.Clear();
            // Decides from the time spent in the zone and the time since the count last changed.
            return PortalCompanionRules.ExitKnown(false, now - trip.There, now - trip.New);
        }

        // Finds a place for the cart and for every animal at the exit and asks the server to
        // move each of them there.
        private static void Ask(Trip trip, Player player)
        {
            // HasAsked is set first, so Tick stops calling Arrival even when nothing is sent.
            trip.HasAsked = true;
            trip.Asked = Time.time;
            // A fresh token makes any late reply to an earlier trip fail the token check in
            // OnMoveReply.
            trip.Token = ++_token;
            ZDOMan zdos = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;

            // Where the cart's body will stand, so the animals keep clear of it.
            Vector3 cartAt = Vector3.zero;
            bool cartPlaced = false;

            if (!trip.Cart.IsNone())
            {
                ZDO cart = zdos.GetZDO(trip.Cart);
                // The cart is placed using its prefab, found from the ZDO's prefab hash, not any
                // loaded instance.
                GameObject prefab = cart == null ? null : scene.GetPrefab(cart.GetPrefab());
                Vagon vagon = prefab == null ? null : prefab.GetComponent<Vagon>();
                if (vagon != null && CartPose(vagon, trip.Cart, player, out Vector3 pose, out Quaternion rot))
                {
                    cartPlaced = true;
                    // World position of the cart's body centre, which Spot keeps animals away
                    // from.
                    cartAt = pose + rot * BodyCentre;
                    // The cart is sent before the animals, so its spot is known when they are
                    // placed.
                    Send(trip, true, trip.Cart, pose, rot);
                }
                else trip.CartStayed = true;
            }

            // Animals face the player's yaw only, with no tilt.
            Quaternion facing = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            // Spots already claimed, so the animals do not end up on top of each other.
            List<PortalCompanionRules.Taken> taken = new List<PortalCompanionRules.Taken>();
            // The index i goes into Spot, where PortalCompanionRules.Side uses it to choose which
            // directions that animal tries.
            for (int i = 0; i < trip.Animals.Count; i++)
            {
                ZDO animal = zdos.GetZDO(trip.Animals[i]);
                GameObject kind = animal == null ? null : scene.GetPrefab(animal.GetPrefab());
                if (kind == null)             // unknown in this world
                {
                    trip.PetsStayed++;
                    continue;
                }
                if (Spot(kind, player, i, cartPlaced, cartAt, taken, out Vector3 at))
                    Send(trip, false, trip.Animals[i], at, facing);
                else trip.PetsStayed++;
            }
        }

        /// <summary>
        /// The write order must match the reads in OnMove: int, bool, ZDOID, Vector3, Quaternion,
        /// Vector3.
        /// </summary>
        private static void Send(Trip trip, bool cart, ZDOID id, Vector3 pose, Quaternion rot)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(trip.Token);
            pkg.Write(cart);
            pkg.Write(id);
            pkg.Write(pose);
            pkg.Write(rot);
            pkg.Write(trip.Exit);
            // Counted before sending, so Answered knows how many replies to wait for.
            trip.Open++;
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), MoveRpc, pkg);
        }

        private static void OnMoveReply(long sender, int token, ZDOID id, int stay)
        {
            Trip trip = _trip;
            // A reply is ignored unless it comes from the server for the current asked trip with a
            // matching token and something is still pending.
            if (!FromServer(sender)
                || trip == null || !trip.HasAsked || trip.Token != token || trip.Open <= 0) return;
            trip.Open--;
            // The cart is recognised by its id. Every other reply is an animal.
            bool cart = id == trip.Cart;
            // A successful reply only matters for the cart. An animal that came changes no count.
            if (stay == (int)Stay.None) trip.CartCame |= cart;
            else if (cart) trip.CartStayed = true;
            else trip.PetsStayed++;
        }

        // True while the trip should keep this client waiting.
        private static bool Answered(Trip trip, Player player)
        {
            // Returning true keeps the trip, and false ends it.
            float now = Time.time;
            if (trip.Open > 0)
            {
                // Bounded in case an answer is lost, in which case what
                // has not answered stays where it is.
                if (now - trip.Asked <= PortalCompanionRules.AnswerWait) return true;
                // A cart that never answered is as good as one that said no.
                if (!trip.Cart.IsNone() && !trip.CartCame && !trip.CartStayed)
                {
                    trip.CartStayed = true;
                    trip.Open--;
                }
                trip.PetsStayed += trip.Open;
                trip.Open = 0;
            }
            // The message is shown once. Asked is reset so the re-hitch window counts from here.
            if (!trip.Told)
            {
                trip.Told = true;
                trip.Asked = now;
                // With no pets left behind this branch is reached only when the cart stayed, hence
                // the cart-only text.
                if (trip.CartStayed || trip.PetsStayed > 0)
                    player.Message(MessageHud.MessageType.Center,
                        trip.PetsStayed == 0 ? Lang.T("travel.companions_cart_stayed", "Your cart stayed behind.")
                        : trip.CartStayed ? Lang.T("travel.companions_both_stayed", "Your cart and {0} of your pets stayed behind.", trip.PetsStayed)
                        : Lang.T("travel.companions_pets_stayed", "Pets that stayed behind: {0}.", trip.PetsStayed), 0, null);
            }
            // The cart is only re-hitched once it is here, and for no more
            // than a moment afterwards.
            if (!trip.CartCame || now - trip.Asked > PortalCompanionRules.HitchWait) return false;

            // Looks for the loaded instance of the cart that came. Until it loads, the client
            // keeps waiting.
            GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(trip.Cart);
            Vagon cart = instance == null ? null : instance.GetComponent<Vagon>();
            if (cart == null || !cart.m_nview.IsValid()) return true;   // not here yet

            // TransportMarkers.Moved runs once per trip, even if hitching takes several frames.
            if (!trip.Marked)
            {
                TransportMarkers.Moved(cart);
                trip.Marked = true;
            }
            // Hitches only when this client owns the cart, the player is alive, the player is
            // neither attached nor already pulling a cart, and the cart can attach. Otherwise it
            // tries again next frame until the window closes.
            if (!PortalCompanionRules.Hitch(true,
                    cart.m_nview.IsOwner(), !player.IsDead(), !player.IsAttached() && AttachedCart(player) == null,
                    cart.CanAttach(player.gameObject)))
                return true;
            // Once hitched, the trip is done.
            cart.AttachTo(player.gameObject);
            return false;
        }

        // The game's solid ray mask, or the layers it is made of while there is no zone system.
        private static int SolidMask()
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_solidRayMask
                : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        }

        // A free spot for an animal beside the player, trying the sides in turn. The first one
        // with room wins, else the one with the most; the player's own spot is the last resort.
        private static bool Spot(GameObject kind, Player player, int index, bool cartPlaced, Vector3 cartAt,
            List<PortalCompanionRules.Taken> taken, out Vector3 spot)
        {
            // The capsule's size comes from the prefab, scaled by localScale.y. Without one it
            // falls back to radius 0.5 and height 1.5.
            CapsuleCollider body = kind.GetComponent<CapsuleCollider>();
            float scale = kind.transform.localScale.y;
            float radius = (body != null ? body.radius : 0.5f) * scale;
            // Half the length of the segment between the capsule's end centres. With radius 0.5,
            // height 1.5 and scale 1, this gives 0.75 - 0.5 = 0.25.
            float half = Mathf.Max((body != null ? body.height : 1.5f) * scale * 0.5f - radius, 0f);
            Vector3 from = player.transform.position;
            float yaw = player.transform.eulerAngles.y;
            Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
            // CapsuleCollider.direction 0, 1 and 2 mean the X, Y and Z axes. The horizontal axes
            // are turned to the player's facing.
            Vector3 axis = body == null || body.direction == 1 ? Vector3.up
                : body.direction == 0 ? facing * Vector3.right : facing * Vector3.forward;
            bool lying = axis.y < 0.5f;
            Vector3 centre = body != null ? facing * (body.center * scale) : Vector3.up * (half + radius);
            // Lifts the centre so the capsule's lowest point clears the candidate's ground. For an
            // upright body that is radius + half, e.g. 0.75, plus 0.05, giving 0.8.
            centre.y = Mathf.Max(centre.y, radius + (lying ? 0f : half)) + 0.05f;
            // How far the body reaches sideways. A lying capsule reaches its radius plus half its
            // length.
            float size = lying ? radius + half : radius;
            int solid = SolidMask();
            // The vehicle layer is added so carts also block a spot.
            int blocking = solid | LayerMask.GetMask("vehicle");

            Vector3 best = from;
            float bestRoom = float.NegativeInfinity;
            for (int side = 0; side <= PortalCompanionRules.SideCount; side++)
            {
                bool aside = side < PortalCompanionRules.SideCount;
                if (!aside && bestRoom > float.NegativeInfinity) break;
                Vector3 at = aside
                    ? from + Quaternion.Euler(0f, yaw + PortalCompanionRules.Side(index, side), 0f) * Vector3.forward * PortalCompanionRules.SideDistance(size)
                    : from;
                // A side is reachable when a line one metre up from the player to the spot hits no
                // solid.
                bool reachable = !aside || !Physics.Linecast(from + Vector3.up, at + Vector3.up, solid, QueryTriggerInteraction.Ignore);
                float groundY;
                // Probes 4 m down from 1.5 m above the spot, so ground up to 2.5 m below the spot
                // is found.
                bool ground = Ground(at + Vector3.up * 1.5f, 4f, solid, out groundY);
                Vector3 candidate = new Vector3(at.x, groundY + 0.1f, at.z);
                // The body must also fit at the spot without touching solids or vehicles.
                bool clear = ground && !Physics.CheckCapsule(candidate + centre - axis * half, candidate + centre + axis * half,
                    radius, blocking, QueryTriggerInteraction.Ignore);
                // The ground around the body must be there too, and not far above or below.
                for (int i = 0; clear && i < 4; i++)
                {
                    float edgeY;
                    clear = Ground(at + facing * (Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward) * (size * 0.7f) + Vector3.up * 1.5f,
                            4f, solid, out edgeY)
                        && Mathf.Abs(edgeY - from.y) <= 1.5f;
                }
                // Near the placed cart a spot is accepted only when it keeps the CartClear
                // distance.
                if (PortalCompanionRules.GoodSpot(reachable, ground, groundY, from.y, clear,
                        !cartPlaced || Utils.DistanceXZ(at, cartAt) > size + CartClear))
                {
                    // Room is judged against spots claimed earlier. The best so far is kept, and
                    // the first spot with room at or above zero ends the search.
                    float room = PortalCompanionRules.Room(candidate.x, candidate.z, size, taken);
                    if (room > bestRoom)
                    {
                        bestRoom = room;
                        best = candidate;
                    }
                    if (room >= 0f) break;
                }
            }
            spot = best;
            // When even the player's own spot fails, the animal stays. The out value is then only
            // the player's position.
            if (bestRoom == float.NegativeInfinity) return false;
            // Claimed so that later animals keep clear of it.
            taken.Add(new PortalCompanionRules.Taken(spot.x, spot.z, size));
            return true;
        }

        // The nearest hit straight down; true only when that is something that does not move.
        private static bool Ground(Vector3 from, float down, int mask, out float y)
        {
            // y stays NaN when nothing is hit.
            y = float.NaN;
            // RaycastNonAlloc returns hits in no particular order and keeps at most the 16 that
            // fit in Hits, hence the search for the nearest.
            int count = Physics.RaycastNonAlloc(from, Vector3.down, Hits, down, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            bool still = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null || hit.distance >= nearest) continue;
                nearest = hit.distance;
                // Ground counts as still only when the nearest collider has no attached Rigidbody.
                still = hit.collider.attachedRigidbody == null;
                y = hit.point.y;
            }
            return still;
        }

        // Behind the player with its hitch at the player, turned a little further on each try,
        // where every point of the footprint finds ground and nothing stands in the body's way.
        private static bool CartPose(Vagon cart, ZDOID id, Player player, out Vector3 position, out Quaternion rotation)
        {
            Vector3 from = player.transform.position;
            float yaw = player.transform.eulerAngles.y;
            int solid = SolidMask();
            // The hitch is read in the prefab's local space. Without an attach point it falls back
            // to (0, 0.6, 2).
            Vector3 hitch = cart.m_attachPoint != null
                ? cart.transform.InverseTransformPoint(cart.m_attachPoint.position)
                : new Vector3(0f, 0.6f, 2f);
            for (int turn = 0; turn < PortalCompanionRules.TurnCount; turn++)
            {
                // Each try turns the cart by another PortalCompanionRules.Turn offset from the
                // reversed player yaw.
                rotation = Quaternion.Euler(0f, yaw + 180f + PortalCompanionRules.Turn(turn), 0f);
                // The origin is chosen so that origin + rotation * hitch, ignoring height, lands
                // on the player's position.
                Vector3 origin = from - rotation * new Vector3(hitch.x, 0f, hitch.z);
                bool grounded = true;
                float low = float.PositiveInfinity;
                float high = float.NegativeInfinity;
                // Each footprint point is probed from 2 m above the player's height down 5 m. One
                // missing or moving ground point fails the turn.
                foreach (Vector3 point in Footprint)
                {
                    Vector3 at = origin + rotation * point;
                    float y;
                    if (!Ground(new Vector3(at.x, from.y + 2f, at.z), 5f, solid, out y))
                    {
                        grounded = false;
                        break;
                    }
                    if (y < low) low = y;
                    if (y > high) high = y;
                }
                float groundY;
                // CartGround decides from the lowest and highest ground heights and the player's
                // height, and gives the height to stand the cart at.
                if (PortalCompanionRules.CartGround(grounded, low, high, from.y, out groundY))
                {
                    position = new Vector3(origin.x, groundY, origin.z);
                    if (!Blocked(position, rotation, solid | LayerMask.GetMask("vehicle"), id)) return true;
                }
            }
            // No turn worked, so the cart stays.
            position = from;
            rotation = Quaternion.identity;
            return false;
        }

        // Anything but the cart itself inside its body; a full buffer counts as blocked.
        private static bool Blocked(Vector3 position, Quaternion rotation, int mask, ZDOID self)
        {
            // The box is the cart body given by BodyCentre and BodyHalf, posed at the candidate.
            int count = Physics.OverlapBoxNonAlloc(position + rotation * BodyCentre, BodyHalf, Overlaps, rotation, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Overlaps[i];
                if (hit == null) continue;
                // Only colliders with a Rigidbody can be matched to a network view. Any static
                // collider in the box counts as blocking.
                ZNetView view = hit.attachedRigidbody != null ? hit.GetComponentInParent<ZNetView>() : null;
                if (view == null || !view.IsValid() || view.GetZDO().m_uid != self) return true;
            }
            return count == Overlaps.Length;
        }

        // ---- and the server's side ------------------------------------------------------------

        private static void OnMove(long sender, ZPackage pkg)
        {
            // Only the server takes requests.
            if (!OwnsWorld || _rpc == null || pkg == null) return;
            Job job;
            try
            {
                // The read order must match Send.
                job = new Job
                {
                    Sender = sender,
                    Token = pkg.ReadInt(),
                    Cart = pkg.ReadBool(),
                    Id = pkg.ReadZDOID(),
                    Pose = pkg.ReadVector3(),
                    Facing = pkg.ReadQuaternion(),
                    Exit = pkg.ReadVector3(),
                };
            }
            catch (Exception)
            {
                return;                                          // a malformed request gets no answer
            }
            // An unusable rotation is dropped without a reply, so the client counts it as stayed
            // after its eight-second wait.
            if (!PortalCompanionRules.Usable(job.Facing.x, job.Facing.y, job.Facing.z, job.Facing.w)) return;
            // Refused with SwitchedOff only when the setting is off and locked on the server.
            if (!On && Settings.IsLockedOnServer(_on?.Id))
            {
                _rpc.InvokeRoutedRPC(sender, MoveReplyRpc, job.Token, job.Id, (int)Stay.SwitchedOff);
                return;
            }
            int open = 0;
            bool already = false;
            // Counts this sender's queued jobs and looks for the same id queued by anyone.
            foreach (Job other in Jobs)
            {
                if (other.Sender == sender) open++;
                already |= other.Id == job.Id;
            }
            if (already || open >= OpenMoves)
            {
                _rpc.InvokeRoutedRPC(sender, MoveReplyRpc, job.Token, job.Id, (int)Stay.Busy);
                return;
            }
            // The job is served frame by frame from Tick.
            Jobs.Add(job);
        }

        private static void Serve(Job job)
        {
            // The server's own session id, which is compared with the ZDO's owner.
            long me = ZDOMan.GetSessionID();
            ZDO zdo = ZDOMan.instance.GetZDO(job.Id);
            // A fresh snapshot is built every frame, so each step decides on current data.
            MoveSight sight = new MoveSight { Exists = zdo != null };
            if (zdo != null)
            {
                long owner = zdo.GetOwner();
                ZNetPeer peer = ZNet.instance.GetPeer(owner);
                // The order of checks matters. The server itself comes first; an owner of 0 or one
                // no longer connected counts as no runner; then the requester, then any other
                // client.
                sight.Runner = owner == me ? Runner.Authority
                    : owner == 0L || peer == null ? Runner.None
                    : owner == job.Sender ? Runner.Sender
                    : Runner.Other;
                sight.Owner = owner;
                sight.Others = ZNet.instance.GetPeers().Count > 0;
                // True when the owner has sent a hello, which Serve takes to mean it will handle
                // HandOverRpc.
                sight.RunnerAnswers = Answering.Contains(owner);
                // Whether the target pose lies in the active area around the owner's reference
                // position.
                sight.RunnerAtPose = peer != null && ZNetScene.InActiveArea(job.Pose, peer.GetRefPos());
                sight.Data = zdo.DataRevision;
                sight.OwnerRevision = zdo.OwnerRevision;
                sight.FromPose = Vector3.Distance(zdo.GetPosition(), job.Pose);
                sight.Refusal = Refusal(job, zdo, me);
            }
            // PortalCompanionRules.Next advances the job's State in place and returns the act for
            // this frame.
            switch (PortalCompanionRules.Next(ref job.State, Time.time, sight))
            {
                case MoveAct.Take:
                    zdo.SetOwner(me);
                    break;
                case MoveAct.Ask:
                    _rpc.InvokeRoutedRPC(zdo.GetOwner(), HandOverRpc, job.Id);
                    break;
                case MoveAct.GiveBack:
                    zdo.SetOwner(job.State.Holder);
                    break;
                case MoveAct.Place:
                    Place(zdo, job);
                    break;
                case MoveAct.Give:
                    // Ownership goes to the requester only when it is a connected client. The
                    // server's own player, or a requester that has left, leaves the thing owned by
                    // the server.
                    if (job.Sender != me && ZNet.instance.GetPeer(job.Sender) != null) zdo.SetOwner(job.Sender);
                    Done(job, zdo, Stay.None);
                    break;
                case MoveAct.Moved:
                    Done(job, zdo, Stay.None);
                    break;
                case MoveAct.Stayed:
                    Done(job, zdo, job.State.Why);
                    break;
            }
        }

        // The server's own view of the request: the traveller near the exit and alive, and the
        // thing itself one that may come.
        private static Stay Refusal(Job job, ZDO zdo, long me)
        {
            // The server's own player is read from the local Player. A remote sender is read from
            // its peer's character ZDO.
            ZNetPeer peer = job.Sender == me ? null : ZNet.instance.GetPeer(job.Sender);
            Player local = job.Sender == me ? Player.m_localPlayer : null;
            ZDO character = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // A remote traveller whose character ZDO is missing counts as alive.
            bool alive = local != null ? !local.IsDead() : character == null || !character.GetBool(ZDOVars.s_dead, false);
            // Falls back to the peer's reference position when the character ZDO is missing. The
            // distance is NaN when the sender is neither local nor connected.
            float travellerToExit = local != null ? Vector3.Distance(local.transform.position, job.Exit)
                : peer != null ? Vector3.Distance(character != null ? character.GetPosition() : peer.GetRefPos(), job.Exit)
                : float.NaN;
            Stay near = PortalCompanionRules.Near(alive, travellerToExit, Vector3.Distance(job.Pose, job.Exit));
            if (near != Stay.None) return near;

            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (job.Cart)
            {
                // For a cart, whether it is in use and whether it is hitched are read from the
                // ZDO.
                return PortalCompanionRules.CartMove(prefab != null && prefab.GetComponent<Vagon>() != null, zdo.Persistent,
                    zdo.GetInt(ZDOVars.s_inUse, 0) == 1, zdo.GetBool(ZDOVars.s_attachJointHash, false));
            }
            // The server has no AI view of its own, so Follows gets false for ownership and the
            // follow target, and judges by the stored follow name alone.
            string name = local != null ? local.GetPlayerName() : peer != null ? peer.m_playerName : "";
            return PortalCompanionRules.Animal(prefab != null && prefab.GetComponent<Tameable>() != null, zdo.Persistent,
                zdo.GetBool(ZDOVars.s_tamed, false),
                PortalCompanionRules.Follows(false, false, zdo.GetString(ZDOVars.s_follow, ""), name, Named(name)),
                Ridden(zdo, prefab));
        }

        // Sets the thing down at its new pose, in the scene where it is loaded and in its data.
        private static void Place(ZDO zdo, Job job)
        {
            // A loaded instance is moved too, so it does not snap back.
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            // If the target zone is not loaded, the instance's sync is turned off rather than
            // moved, and only its data gets the new pose.
            if (view != null && !ZoneSystem.instance.IsZoneLoaded(job.Pose))
            {
                ZSyncTransform sync = view.GetComponent<ZSyncTransform>();
                if (sync != null) sync.enabled = false;
            }
            else if (view != null)
            {
                view.transform.SetPositionAndRotation(job.Pose, job.Facing);
                // Kinematic bodies are skipped, since their velocities are not set.
                foreach (Rigidbody body in view.GetComponentsInChildren<Rigidbody>())
                {
                    if (body.isKinematic) continue;
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                // Makes the physics scene see the new pose at once.
                Physics.SyncTransforms();
            }
            zdo.SetPosition(job.Pose);
            zdo.SetRotation(job.Facing);
            Still(zdo, ZDOVars.s_bodyVelHash);
            Still(zdo, ZDOVars.s_bodyAVelHash);
        }

        private static void Still(ZDO zdo, int key)
        {
            // Writes zero only when the stored value is not already zero.
            if (zdo.GetVec3(key, Vector3.zero) != Vector3.zero) zdo.Set(key, Vector3.zero);
        }

        private static void Done(Job job, ZDO zdo, Stay stay)
        {
            // Removes the job first, so a failed reply does not leave it queued.
            Jobs.Remove(job);
            if (zdo != null) ZDOMan.instance.SetDirtySector(zdo);
            // The reply carries the client's token so OnMoveReply can match it.
            _rpc.InvokeRoutedRPC(job.Sender, MoveReplyRpc, job.Token, job.Id, (int)stay);
        }

        // The server asks the client that owns a pet or a cart to let go of it.
        private static void OnHandOver(long sender, ZDOID id)
        {
            ZNetScene scene = ZNetScene.instance;
            // Only clients act on this. The server does nothing.
            ZDO zdo = scene != null && ZDOMan.instance != null && !OwnsWorld ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null) return;
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            ZNetView view = scene.FindInstance(zdo);
            Vagon cart = view != null ? view.GetComponent<Vagon>() : null;
            Container container = cart != null ? cart.m_container : null;
            // Gives up the thing only when all of these hold: the request is from the server, the
            // server answered the hello, this client owns it, and it is persistent. It must also
            // be a tameable or a cart, and it must not be hitched or have its load in use.
            if (!PortalCompanionRules.HandsOver(FromServer(sender), _serverBrings, zdo.IsOwner(), zdo.Persistent,
                    prefab != null && prefab.GetComponent<Tameable>() != null,
                    prefab != null && prefab.GetComponent<Vagon>() != null,
                    cart != null && cart.IsAttached(),
                    container != null && (container.IsInUse() || ContainerAccess.InUse(container))))
                return;
            // Ownership passes to the server's peer id.
            zdo.SetOwner(_rpc.GetServerPeerID());
            ZSyncTransform sync = view != null ? view.GetComponent<ZSyncTransform>() : null;
            if (sync != null) sync.m_wasOwner = false;
        }

        private static readonly string[] Names = { HelloRpc, HelloReplyRpc, MoveRpc, MoveReplyRpc, HandOverRpc };

        // Points under the cart, relative to where it stands, that must all find ground.
        private static readonly Vector3[] Footprint =
        {
            new Vector3(0f, 0f, 0f),
            new Vector3( 0.9f, 0f,  1f), new Vector3(-0.9f, 0f,  1f),
            new Vector3( 0.9f, 0f, -1.1f), new Vector3(-0.9f, 0f, -1.1f),
        };

        /// <summary>
        /// The server's queue, which Tick walks every frame.
        /// </summary>
        private static readonly List<Job> Jobs = new List<Job>();
        /// <summary>
        /// Peers that sent a hello. It is only ever added to, and is cleared only by Unregister.
        /// </summary>
        private static readonly HashSet<long> Answering = new HashSet<long>();
        /// <summary>
        /// Reused buffers. Found and Near are emptied after each use.
        /// </summary>
        private static readonly List<Character> Found = new List<Character>();
        private static readonly List<ZDO> Near = new List<ZDO>();
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Also used by Ask to find where the cart's body will stand.
        /// </summary>
        private static readonly Vector3 BodyCentre = new Vector3(0f, 0.8f, 0.5f);   // centre of the cart's body
        private static readonly Vector3 BodyHalf = new Vector3(0.95f, 0.7f, 1.7f);  // half its size
        private static readonly Collider[] Overlaps = new Collider[16];

        /// <summary>
        /// One server-side request. State carries its progress from frame to frame.
        /// </summary>
        private sealed class Job
        {
            public long Sender;
            public int Token;
            public ZDOID Id;
            public bool Cart;
            public Vector3 Pose;
            public Vector3 Exit;
            public Quaternion Facing;
            public MoveJob State;
        }

        #region Patches

        /// <summary>
        /// Update runs Tick once a frame for as long as the ticker object exists.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            void Update() { Tick(); }
        }

        private static class Patches
        {
            // With a cart hitched, whether the portal lets the player through also depends
            // on the cart.
            [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
            [HarmonyPostfix]
            static void CartMayGo(Humanoid __instance, bool allowAllItems, ref bool __result)
            {
                // Acts only when the game already allows the trip, the feature is active and the
                // character is the local player. The result can then only be changed from true.
                if (!__result || !Brings || __instance != Player.m_localPlayer) return;
                __result = PortalCompanionRules.MayTeleport(true, true,
                    Judge(AttachedCart(Player.m_localPlayer), allowAllItems));
            }

            [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
            [HarmonyPrefix]
            static void BeforePortal(Player player, out bool __state)
            {
                // True only when the local player was not already teleporting before this call, so
                // repeated Teleport calls during one passage start no second trip.
                __state = player != null && player == Player.m_localPlayer && !player.IsTeleporting();
            }

            [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
            [HarmonyPostfix]
            static void AfterPortal(TeleportWorld __instance, Player player, bool __state)
            {
                if (!__state || player == null || !player.IsTeleporting()) return;
                // The teleport target becomes the exit that requests and the server's checks
                // measure against.
                Left(__instance, player, player.m_teleportTargetPos, player.m_teleportTargetRot);
            }
        }

        #endregion
    }
}
