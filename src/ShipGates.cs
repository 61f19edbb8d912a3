/*
 * Moves a stopped, persistent native ship hull, and for a host crossing also the host's own
 * player, from one signed berth to the paired berth of the same named route. A crossing starts in
 * one of two ways: the server player goes through Open and Cross, or a remote client goes through
 * the inspect, preview and confirm RPCs. Either way the result is the single static _pending
 * Crossing. Harmony patches on zone and scene updates keep both berths loaded. Every 0.1 s,
 * FinishLoading asks ShipGateRules.LoadingStep for the next step and hands it to Settle, which
 * requests custody, takes a source save checkpoint and finally moves the ship. While a crossing
 * holds the hull, custody patches filter hull data, owner changes, hold requests and routed
 * destroy messages, and sign ZDOs are indexed into SignIndex as they load, change or are
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>
    /// All state is static, so one process holds at most one crossing; Open, Cross, InspectGate and
    /// ConfirmGate each refuse while _pending is set.
    /// </summary>
    internal static class ShipGates
    {
        /// <summary>
        /// A named route gathered from signs. Slots 0 and 1 define one berth and slots 2 and 3 the
        /// other, as TryRoute pairs them for ShipGateRules.TryBerth. Ambiguous is set when a second
        /// sign claims an already filled slot. Origin receives the berth index from
        /// ShipGateRules.Departure.
        /// </summary>
        private sealed class Route
        {
            internal Route(string name) { Name = name; }
            internal string Name;
            internal bool Ambiguous;
            internal int Origin;
            internal readonly ZDOID[] Markers = new ZDOID[4];
            internal readonly Vector3[] Points = new Vector3[4];
            /// <summary>
            /// Compares a route captured earlier with one rebuilt now, so a stale dialog or offer
            /// is refused if the departure side changed or any slot now points to a different sign
            /// or position. The name match ignores case, like the dictionary in TryRoute.
            /// </summary>
            internal bool SameCrossing(Route other)
            {
                if (Origin != other.Origin ||
                    !string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)) return false;
                for (int i = 0; i < Markers.Length; i++)
                    if (Markers[i] != other.Markers[i] || Points[i] != other.Points[i]) return false;
                return true;
            }
        }

        /// <summary>
        /// Snapshot of a rigidbody's placement and motion. Settle takes one before the move so the
        /// same struct can be applied forward to the target and backward to undo.
        /// </summary>
        private readonly struct Pose
        {
            internal readonly Vector3 Position, Velocity, AngularVelocity;
            internal readonly Quaternion Rotation;
            internal Pose(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
            {
                Position = position;
                Rotation = rotation;
                Velocity = velocity;
                AngularVelocity = angularVelocity;
            }
            internal Pose(Rigidbody body) :
                this(body.position, body.rotation, body.linearVelocity, body.angularVelocity) { }

            /// <summary>
            /// Writes the pose to both the networked ZDO and the live rigidbody and transform, so
            /// the network record and the simulated object agree as soon as the call returns. The
            /// linear velocity is stored under both the body velocity key and the plain velocity
            /// key.
            /// </summary>
            internal void Apply(Rigidbody body, ZDO zdo)
            {
                zdo.SetPosition(Position);
                zdo.SetRotation(Rotation);
                zdo.Set(ZDOVars.s_bodyVelHash, Velocity);
                zdo.Set(ZDOVars.s_bodyAVelHash, AngularVelocity);
                zdo.Set(ZDOVars.s_velHash, Velocity);
                body.position = Position;
                body.rotation = Rotation;
                body.transform.SetPositionAndRotation(Position, Rotation);
                body.linearVelocity = Velocity;
                body.angularVelocity = AngularVelocity;
            }
        }

        /// <summary>
        /// Per-peer record on the server of the last inspected gate. Number ties a client's confirm
        /// to the preview it saw. InspectedAt starts at -1 so the first inspect always passes the
        /// one-second limit; the same timestamp also expires the offer after 30 seconds in
        /// ConfirmGate.
        /// </summary>
        private sealed class GateOffer
        {
            internal int Number;
            internal ZDOID Hull, Requester;
            internal Route Route;
            internal float InspectedAt = -1f;
        }

        /// <summary>
        /// State of the single in-flight crossing. Rider is set only for the host's own crossing
        /// and Peer only for a client's, and later steps use this to tell the two paths apart.
        /// OwnerPeer is the connection that owned the hull when the crossing began, or null when
        /// this process already owned it.
        /// </summary>
        private sealed class Crossing
        {
            internal Crossing(Player rider, ZNetPeer peer, ZDOID requester, ZDO hull, Route route, Vector3 destination)
            {
                Rider = rider; Peer = peer; Requester = requester; Route = route; Source = hull.GetPosition();
                InitialOwner = hull.GetOwner();
                OwnerPeer = hull.IsOwner() ? null : World.GetPeer(InitialOwner);
                Destination = destination; HullId = hull.m_uid;
            }
            internal readonly ZNet World = ZNet.instance;
            /// <summary>
            /// Started uses unscaled real time and is the base both for the elapsed time passed to
            /// LoadingStep and for LastReleaseAt.
            /// </summary>
            internal readonly float Started = Time.realtimeSinceStartup;
            internal readonly Player Rider;
            internal readonly ZNetPeer Peer;
            internal readonly ZDOID Requester;
            internal readonly Vector3 Source;
            internal readonly long InitialOwner;
            internal readonly ZNetPeer OwnerPeer;
            internal bool ReleaseReceived;
            internal Dictionary<ZNetPeer, int> HullSyncs;
            /// <summary>
            /// Negative infinity means no release has been asked for yet. Settle stores the seconds
            /// since Started here when it sends ReleaseRpc, which turns this flag on.
            /// </summary>
            internal bool ReleaseRequested => LastReleaseAt != float.NegativeInfinity;
            internal float LastReleaseAt = float.NegativeInfinity;
            internal readonly Route Route;
            internal readonly Vector3 Destination;
            internal readonly ZDOID HullId;
            /// <summary>
            /// Scratch collections reused by KeepBerthObjects on every CreateObjects call and
            /// cleared in its finally block, so no new lists are built per frame.
            /// </summary>
            internal readonly List<ZDO> BerthObjects = new List<ZDO>();
            internal readonly HashSet<ZDO> NearObjects = new HashSet<ZDO>();
            /// <summary>
            /// NextLoad and NextCheck throttle LoadBerth and FinishLoading to one pass per 0.1 s
            /// each. The fields below them are filled by the SaveSource step: the receipt reader
            /// accepts the hull only while it is still at SourcePosition, and the move runs only if
            /// the cargo still equals SourceCargo and SourceLegacyCargo.
            /// </summary>
            internal float NextLoad, NextCheck;
            internal bool TerrainReady;
            internal string SaveToken;
            internal Vector3 SourcePosition;
            internal byte[] SourceCargo;
            internal string SourceLegacyCargo;
            internal ShipGateRules.SourceCheckpoint Checkpoint;
        }

        /// <summary>
        /// Horizontal radius used for the crew checks, for the requester's distance to the hull and
        /// for the shore search in InspectFromShore.
        /// </summary>
        private const float CrewRange = 32f;
        private static readonly int PlayerPrefab = StringExtensionMethods.GetStableHashCode("Player");
        /// <summary>
        /// Routed message names that KeepHullRecord inspects while the hold is locked.
        /// </summary>
        private static readonly HashSet<int> DestroyMessages =
            new HashSet<int> { StringExtensionMethods.GetStableHashCode("DestroyZDO") };
        private static readonly int SignPrefab = StringExtensionMethods.GetStableHashCode("sign");
        /// <summary>
        /// Only hulls with these prefabs, and only when their ZDO is persistent, can cross;
        /// NativeHull applies this test.
        /// </summary>
        private static readonly HashSet<int> NativeHulls = new HashSet<int>
        {
            StringExtensionMethods.GetStableHashCode("Raft"),
            StringExtensionMethods.GetStableHashCode("Karve"),
            StringExtensionMethods.GetStableHashCode("VikingShip"),
            StringExtensionMethods.GetStableHashCode("VikingShip_Ashlands"),
        };
        /// <summary>
        /// Move.Apply carries out the move, and Move.MaySave decides whether a world save may run,
        /// through the HoldSave prefix.
        /// </summary>
        private static readonly ShipGateMove Move = new ShipGateMove();
        private static readonly ShipGateIndex SignIndex = new ShipGateIndex();
        /// <summary>
        /// Scratch list for IndexZone, emptied before and after each use.
        /// </summary>
        private static readonly List<ZDO> ZoneSigns = new List<ZDO>();
        private static Core.Setting<bool> _enabled;
        private static KitDialog _dialog;
        private static Crossing _pending;
        /// <summary>
        /// Prefix under which the source save receipt is registered, issued and matched in
        /// InitLoading.
        /// </summary>
        private const string SourceReceipt = "travel:shipgate";
        private const string InspectRpc = "MW_ShipGateInspect";
        private const string PreviewRpc = "MW_ShipGatePreview";
        private const string ConfirmRpc = "MW_ShipGateConfirm";
        private const string NoticeRpc = "MW_ShipGateNotice";
        private const string ReleaseRpc = "MW_ShipGateRelease";
        private const string HullSyncRpc = "MW_ShipGateHullSync";
        private const string HullSyncedRpc = "MW_ShipGateHullSynced";
        /// <summary>
        /// Increasing counters. An offer number lets ConfirmGate ignore a confirm for an older
        /// preview, and a hull sync number lets HullSynced clear only the acknowledgement of the
        /// exact snapshot it sent.
        /// </summary>
        private static int _offerNumber, _hullSyncNumber;

        /// <summary>
        /// Drops the pending crossing, every offer and the whole sign index. It runs on world stop,
        /// before a world load and when the ledger entry is removed, when neither the ZNet instance
        /// nor the ZDO ids of the old world apply any longer.
        /// </summary>
        private static void ClearCrossings()
        {
            _pending = null;
            _offers = new ConditionalWeakTable<ZNetPeer, GateOffer>();
            SignIndex.Clear(); ZoneSigns.Clear();
        }

        /// <summary>
        /// Returns true only if nobody except rider is aboard and every other player can be shown
        /// to be off the hull. A peer with no character ZDO may be skipped only when
        /// ShipGateRules.CanIgnoreUnspawnedCrew allows. Otherwise its ZDO must be owned by that
        /// peer, be a Player and have a finite position. The peer that asked for the crossing gets
        /// the stricter requester test in CanLeavePassenger.
        /// </summary>
        private static bool CrewAshore(Ship hull, Player rider, ZNetPeer requester = null)
        {
            // Any passenger other than the rider refuses. On a client crossing rider is null, so
            // any passenger at all refuses.
            foreach (Player passenger in hull.m_players)
                if (passenger != rider) return false;
            Player local = Player.m_localPlayer;
            if (local != null && local != rider &&
                !CanLeavePassenger(hull, local, local.transform.position, false)) return false;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null)
                {
                    if (ShipGateRules.CanIgnoreUnspawnedCrew(
                        peer == requester, peer.IsReady(), peer.m_refPos, hull.m_body.position, CrewRange))
                        continue;
                    return false;
                }
                if (!peer.IsReady() || zdo.GetPrefab() != PlayerPrefab || zdo.GetOwner() != peer.m_uid)
                    return false;
                Vector3 position = zdo.GetPosition();
                if (!ShipGateRules.Finite(position)) return false;
                var entity = ZNetScene.instance.FindInstance(zdo);
                var passenger = entity == null ? null : entity.GetComponent<Player>();
                if (!CanLeavePassenger(hull, passenger, position, peer == requester)) return false;
            }
            return true;
        }

        /// <summary>
        /// Feeds three facts to ShipGateRules.CanLeaveCrew: whether the player stands on or is
        /// attached to this hull, whether the networked position or the local instance is within
        /// CrewRange horizontally, and whether both positions are on dry ground. When requester is
        /// true there are four more conditions: the local instance must be near the hull, on dry
        /// ground, alive and not teleporting. The networked position and the instance transform can
        /// differ, which is why dry ground must hold for both.
        /// </summary>
        private static bool CanLeavePassenger(
            Ship hull, Player passenger, Vector3 position, bool requester)
        {
            bool attached = passenger != null && (
                passenger.GetStandingOnShip() == hull || IsAttachedToHull(passenger, hull));
            bool nearHull = Utils.DistanceXZ(position, hull.m_body.position) <= CrewRange;
            bool nearLocal = passenger != null &&
                Utils.DistanceXZ(passenger.transform.position, hull.m_body.position) <= CrewRange;
            bool visibleNear = nearHull || nearLocal;
            bool dryGround = visibleNear && passenger != null
                && DryGround(position, hull)
                && DryGround(passenger.transform.position, hull);
            return ShipGateRules.CanLeaveCrew(attached, visibleNear, dryGround)
                && (!requester || dryGround && nearLocal && !passenger.IsDead() && !passenger.IsTeleporting());
        }

        private static bool IsAttachedToHull(Player passenger, Ship hull)
        {
            Transform anchor = passenger.GetAttachPoint();
            return anchor != null && anchor.IsChildOf(hull.transform);
        }

        /// <summary>
        /// Casts 0.8 down from 0.2 above the feet against the ground mask, ignoring triggers. The
        /// hit must have no rigidbody, must not belong to this hull, must have a normal with y
        /// above 0.5 (slope under 60 degrees), and must lie more than 0.1 above the water at the
        /// feet. Example: a hit at y 29.9 passes with water at 29.7 (limit 29.8) but fails with
        /// water at 29.85 (limit 29.95).
        /// </summary>
        private static bool DryGround(Vector3 feet, Ship hull)
        {
            if (!Physics.Raycast(
                feet + Vector3.up * 0.2f,
                Vector3.down, out RaycastHit hit,
                0.8f, Character.s_groundRayMask, QueryTriggerInteraction.Ignore)) return false;
            return hit.rigidbody == null && !hit.transform.IsChildOf(hull.transform) &&
                hit.normal.y > 0.5f &&
                hit.point.y > Floating.GetLiquidLevel(feet, 1f) + 0.1f;
        }

        /// <summary>
        /// Returns the pending crossing only if it was created under the current ZNet instance; a
        /// crossing from an earlier session reads as none.
        /// </summary>
        private static Crossing ActiveCrossing
        {
            get
            {
                Crossing crossing = _pending;
                return crossing != null && crossing.World == ZNet.instance ? crossing : null;
            }
        }

        /// <summary>
        /// This process holds the hull for the crossing when it owns the ZDO and it either received
        /// the owner's release or owned the hull from the start.
        /// </summary>
        private static bool HasCustody(Crossing crossing, ZDO data)
        {
            return data != null && data.IsOwner() &&
                (crossing.ReleaseReceived || crossing.InitialOwner == ZDOMan.GetSessionID());
        }

        /// <summary>
        /// True while an active crossing holds the hull this ZDO belongs to. The custody patches
        /// use it to freeze ownership, hold access and destroy requests.
        /// </summary>
        private static bool HoldLocked(ZDO data)
        {
            Crossing crossing = ActiveCrossing;
            return crossing != null && data != null && crossing.HullId == data.m_uid && HasCustody(crossing, data);
        }

        /// <summary>
        /// Returns true to let the container RPC run as usual. While the hold is locked, it answers
        /// the caller at once with the given response RPC carrying false, so the requester gets a
        /// refusal rather than no reply. It then returns false so the patched handler is skipped.
        /// </summary>
        private static bool AnswerHoldRequest(Container hold, long uid, string reply)
        {
            if (!HoldLocked(hold.m_nview?.GetZDO())) return true;
            hold.m_nview.InvokeRPC(uid, reply, false);
            return false;
        }

        /// <summary>
        /// Registers the toggle (off by default), the settings button (with Available deciding when
        /// it can be used) and, through InitLoading, the patches and the save receipt reader. The
        /// ledger entry closes any dialog and drops the setting on teardown, after which
        /// GatesEnabled reads false.
        /// </summary>
        internal static void Init(Core.SettingsPage page)
        {
            _enabled = page.Toggle("ship_gates", "Ship gates", false);
            page.Button("ship_gate_crossing", "Ship gate crossing", "Open",
                Open, Available);
            InitLoading();
            CyriBex.Core.Ledger.Add("travel ship gates", delegate {
                if (_dialog != null) _dialog.Close();
                _dialog = null;
                _enabled = null;
            });
        }

        private static bool Available()
        {
            return GatesEnabled() && (ZNet.instance.IsServer() ||
                CyriBex.Core.ModuleSetParity.Presence == Core.ServerPresence.Confirmed) &&
                Player.m_localPlayer != null;
        }

        /// <summary>
        /// _enabled is null before Init and after teardown, so it is checked first; ServerEnabled
        /// additionally limits the RPC handlers and loading patches to the server.
        /// </summary>
        private static bool GatesEnabled() => _enabled != null && _enabled.Value && ZNet.instance != null;
        private static bool ServerEnabled() => GatesEnabled() && ZNet.instance.IsServer();

        /// <summary>
        /// Entry point from the settings button. A client cannot move ships itself, so it searches
        /// from shore and asks the server. The server player must be aboard a ready hull standing
        /// at exactly one gate. Cross repeats every check when the button is pressed, because the
        /// dialog can stay open while the ship, signs or crew change.
        /// </summary>
        private static void Open()
        {
            Core.SettingsWindow.Close();
            if (_pending != null) return;
            if (!ZNet.instance.IsServer()) { InspectFromShore(); return; }
            Player rider = Player.m_localPlayer;
            Ship hull;
            if (!TryHull(rider, out hull))
            {
                Notify(Lang.T("travel.ship_gate_stop", "Stop aboard a ship to use a gate."));
                return;
            }
            Route route;
            CrossingNotice notice;
            if (!TryOpenRoute(hull.m_body.position, out route, out notice))
            {
                TellClient(notice); return;
            }
            // Origin 0 means the hull is at the berth built from slots 0 and 1, so the dialog
            // names gate 2 as the destination; Origin 1 names gate 1.
            ConfirmDialog(route.Name, route.Origin == 0 ? 2 : 1, delegate { Cross(rider, hull, route); });
        }

        /// <summary>
        /// Closes any open dialog first, so at most one confirmation exists; the Cancel button has
        /// no action and the Cross button runs confirm.
        /// </summary>
        private static void ConfirmDialog(string name, int destination, System.Action confirm)
        {
            Core.SettingsWindow.Close();
            if (_dialog != null) _dialog.Close();
            _dialog = Kit.Dialog(Lang.T("travel.ship_gate_destination", "{0} · Gate {1}", name, destination), 420f);
            _dialog.AddButton(Lang.T("travel.cancel", "Cancel"), null, false, true);
            _dialog.AddButton(Lang.T("travel.ship_gate_cross", "Cross"), confirm, true, true);
        }

        /// <summary>
        /// Succeeds only for the local player on the server, aboard a ready hull whose custody can
        /// be requested. The player must not be dead, teleporting, in a cutscene, debug flying,
        /// kinematic or looking into a container. FinishLoading calls this on every check of a host
        /// crossing, so these conditions are tested again each time.
        /// </summary>
        private static bool TryHull(Player rider, out Ship hull)
        {
            hull = null;
            if (!Available() || rider == null || rider != Player.m_localPlayer || rider.IsDead() ||
                rider.IsTeleporting() || rider.InCutscene() ||
                rider.IsDebugFlying() || rider.m_body == null ||
                rider.m_body.isKinematic ||
                InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()) return false;
            Ship ship = Ship.GetLocalShip();
            if (!HullReady(ship) || rider.m_nview == null || !rider.m_nview.IsValid()) return false;
            if (!ZNet.instance.IsServer() || !rider.m_nview.IsOwner() ||
                !CanRequestCustody(ship.m_nview.GetZDO()) ||
                !ship.IsPlayerInBoat(rider)) return false;
            Transform anchor = rider.GetAttachPoint();
            // An attached player must be attached under this ship's transform; an unattached one
            // must stand on this ship's deck and be grounded.
            if (rider.IsAttached()
                ? !rider.IsAttachedToShip() || anchor == null || !anchor.IsChildOf(ship.transform)
                : rider.GetStandingOnShip() != ship || !rider.IsOnGround()) return false;
            hull = ship;
            return true;
        }

        /// <summary>
        /// Only persistent ZDOs with a prefab from NativeHulls pass, so other hulls and temporary
        /// objects never cross.
        /// </summary>
        private static bool NativeHull(ZDO zdo)
        {
            return zdo != null && zdo.Persistent && NativeHulls.Contains(zdo.GetPrefab());
        }

        /// <summary>
        /// A hull is ready when its body is dynamic, its view is valid and it is a native hull. It
        /// must also count as stopped both by its live physics and by the speed and velocities
        /// stored in its ZDO. Finally, every container on it must be settled.
        /// </summary>
        private static bool HullReady(Ship ship)
        {
            if (ship == null || ship.m_body == null || ship.m_body.isKinematic ||
                ship.m_nview == null || !ship.m_nview.IsValid()) return false;
            ZDO zdo = ship.m_nview.GetZDO();
            if (!NativeHull(zdo)) return false;
            Vector3 linear = ship.m_body.linearVelocity;
            // Only horizontal velocity is squared and summed, so vertical bobbing does not count
            // as motion; transform.up.y is the cosine of the hull's tilt from upright.
            if (!ShipGateRules.Stopped((int)ship.m_speed,
                linear.x * linear.x + linear.z * linear.z,
                ship.m_body.angularVelocity.sqrMagnitude, ship.transform.up.y)) return false;
            Vector3 movingVelocity = zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
            if (!ShipGateRules.Stopped(zdo.GetInt(ZDOVars.s_forward, 0),
                movingVelocity.x * movingVelocity.x + movingVelocity.z * movingVelocity.z,
                zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero).sqrMagnitude,
                ship.transform.up.y)) return false;
            // Each container must use the hull's own ZDO and must not be loading, in use, flagged
            // in use in the ZDO or inside a take-all window. When owned here it must also be
            // granted by ContainerAccess. One failing container makes the whole hull not ready.
            foreach (Container container in ship.GetComponentsInChildren<Container>())
            {
                if (container.m_nview == null || !container.m_nview.IsValid() ||
                    container.m_nview.GetZDO() != zdo || container.m_loading ||
                    zdo.IsOwner() && !ContainerAccess.GrantReady(container) ||
                    ContainerAccess.InUse(container) || zdo.GetInt(ZDOVars.s_inUse, 0) != 0 ||
                    ContainerAccessRules.TakeAllGranted(container.m_lastTakeAllTime, Time.time)) return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps TryRoute for callers that need a notice. If TryRoute fails with a route already
        /// chosen, a second route also matched this position, so the refusal is AmbiguousGate; the
        /// same refusal is used when there is no ZDOMan. Otherwise ShipGateRules.RouteRefusal looks
        /// at the raw markers to explain the failure.
        /// </summary>
        private static bool TryOpenRoute(Vector3 position, out Route route, out CrossingNotice notice)
        {
            notice = CrossingNotice.Blocked;
            ShipGateRules.Berth from, to;
            if (TryRoute(position, out route, out from, out to)) return true;
            ShipGateRefusal refusal;
            if (route != null || ZDOMan.instance == null) refusal = ShipGateRefusal.AmbiguousGate;
            else refusal = ShipGateRules.RouteRefusal(SignIndex.Markers, position);
            notice = ShipGateRules.NoticeFor(refusal);
            return false;
        }

        /// <summary>
        /// Rebuilds every route from the sign index on each call, grouping markers by name without
        /// regard to case. A route counts only if all four slots are filled exactly once and both
        /// pairs form berths, and ShipGateRules.Departure returns -1 when the position is at
        /// neither berth. If a second route also matches, it returns false with route still set.
        /// Example: signs in slots 0 to 3 with the hull at the slot 2 and 3 berth give Origin 1,
        /// from = second, to = first.
        /// </summary>
        private static bool TryRoute(
            Vector3 position, out Route route, out ShipGateRules.Berth from, out ShipGateRules.Berth to)
        {
            route = null;
            to = from = new ShipGateRules.Berth();
            if (ZDOMan.instance == null) return false;
            var routes = new Dictionary<string, Route>(StringComparer.OrdinalIgnoreCase);
            foreach (ShipGateIndex.Marker marker in SignIndex.Markers)
            {
                Route item;
                if (!routes.TryGetValue(marker.Name, out item)) routes.Add(marker.Name, item = new Route(marker.Name));
                if (!item.Markers[marker.Slot].IsNone()) item.Ambiguous = true;
                item.Markers[marker.Slot] = new ZDOID(marker.Id.User, marker.Id.Number);
                item.Points[marker.Slot] = marker.Position;
                // The route takes the spelling of its slot 0 sign, so the name shown in the dialog
                // follows that sign's casing.
                if (marker.Slot == 0) item.Name = marker.Name;
            }
            foreach (Route item in routes.Values)
            {
                if (item.Ambiguous || Array.Exists(item.Markers, id => id.IsNone())) continue;
                Vector3[] points = item.Points;
                ShipGateRules.Berth first, second;
                if (!ShipGateRules.TryBerth(points[0], points[1], out first) ||
                    !ShipGateRules.TryBerth(points[2], points[3], out second)) continue;
                int departure = ShipGateRules.Departure(first, second, position);
                if (departure == -1) continue;
                if (route != null) return false;
                route = item;
                route.Origin = departure;
                from = departure == 0 ? first : second;
                to = departure == 0 ? second : first;
            }
            return route != null;
        }

        /// <summary>
        /// Runs when the host presses Cross. It derives hull and route again and requires the route
        /// to equal the one shown in the dialog, then checks the crew before reserving _pending.
        /// Nothing moves here: FinishLoading picks the crossing up on later frames, once both
        /// berths are loaded.
        /// </summary>
        private static void Cross(Player rider, Ship hull, Route expected)
        {
            if (_pending != null) return;
            Ship checkedHull; Route route; ShipGateRules.Berth from, to;
            if (!TryHull(rider, out checkedHull) || checkedHull != hull ||
                !TryRoute(hull.m_body.position, out route, out from, out to) ||
                !expected.SameCrossing(route))
                { Notify(Lang.T("travel.ship_gate_changed", "The ship or gate changed. Open the crossing again.")); return; }
            if (!CrewAshore(hull, rider))
                { TellClient(CrossingNotice.Crew); return; }
            // A null Peer marks the host's own crossing. The destination is the far berth's
            // centre, which LoadBerth and KeepBerthObjects keep loaded.
            _pending = new Crossing(rider, null, rider.GetZDOID(), hull.m_nview.GetZDO(), route, to.Center);
            TellClient(CrossingNotice.Preparing);
        }

        /// <summary>
        /// Carries out the step chosen by LoadingStep, re-checking the destination every time.
        /// RequestRelease asks the remote owner to hand over the hull and returns. SaveSource
        /// records the hull's position, cargo and a token and starts a world save. Any other step
        /// that gets past the item and ownership checks moves hull and rider through Move.Apply,
        /// with reverse placements for rollback. Whenever CheckDestination or the berth test
        /// refuses, the crossing is cancelled.
        /// </summary>
        private static void Settle(
            Crossing crossing, Route route, ShipGateRules.Berth from, ShipGateRules.Berth to, Ship hull,
            ShipGateRules.CrossingStep step)
        {
            Player rider = crossing.Rider;
            // Flushes pending transform changes, so the body poses read next and the overlap
            // queries in CheckDestination see the current placement.
            Physics.SyncTransforms();
            Pose oldHull = new Pose(hull.m_body), oldRider = rider == null
                ? new Pose() : new Pose(rider.m_body);
            Pose newHull, newRider;
            ShipGateRefusal? issue = CheckDestination(
                hull, rider, route, from, to, oldHull, oldRider, out newHull, out newRider);
            if (issue != null) { Cancel(crossing, ShipGateRules.NoticeFor(issue.Value)); return; }
            ZDO hullData = hull.m_nview.GetZDO();
            ZDO riderData = rider == null ? null : rider.m_nview.GetZDO();
            ZDOID id = hullData.m_uid;
            Vector3 savedSource = hullData.GetPosition();
            // Passing the same position as expected and previous makes HullAt check only that the
            // ZDO is indexed in its current sector. A hull queued for destruction counts as moved.
            if (!from.Near(savedSource) || !HullAt(id, hullData, savedSource, savedSource) ||
                ZDOMan.instance.m_destroySendList.Contains(id)) { Cancel(crossing, ShipGateRules.NoticeFor(ShipGateRefusal.HullMoved)); return; }
            if (step == ShipGateRules.CrossingStep.RequestRelease)
            {
                // Storing the elapsed time makes ReleaseRequested true. From then on
                // KeepHullAuthority lets the release data from OwnerPeer through.
                crossing.LastReleaseAt = Time.realtimeSinceStartup - crossing.Started;
                crossing.OwnerPeer.m_rpc.Invoke(ReleaseRpc, id);
                return;
            }
            if (rider != null && !rider.GetInventory().IsTeleportable())
            {
                Cancel(crossing, CrossingNotice.CrewItems); return;
            }
            // The release has not landed yet, so this returns without cancelling and a later check
            // tries again.
            if (!hullData.IsOwner()) return;
            // A null answer means a container has not caught up with the hull's data revision, so
            // this waits for a later check; false cancels because of the hold's items.
            bool? holdMovable = HoldCanTeleport(hull, hullData);
            if (holdMovable == null) return;
            if (holdMovable == false)
            {
                Cancel(crossing, CrossingNotice.HoldItems); return;
            }
            byte[] cargo = hullData.GetByteArray(ZDOVars.s_items, null);
            if (step == ShipGateRules.CrossingStep.SaveSource)
            {
                // If HardSaveBlock reports true, no checkpoint is taken and the crossing is
                // cancelled rather than saved.
                if (crossing.World.HardSaveBlock()) { Cancel(crossing, CrossingNotice.Blocked); return; }
                crossing.SourcePosition = savedSource;
                // Cloned so the recorded copy stays independent of whatever array the ZDO holds
                // later; MatchesSourceCargo compares against it just before the move.
                crossing.SourceCargo = cargo == null ? null : (byte[])cargo.Clone();
                crossing.SourceLegacyCargo = hullData.GetString(ZDOVars.s_items, "");
                // A new token for each save lets the Committed callback find its own receipt among
                // all committed ones.
                crossing.SaveToken = Guid.NewGuid().ToString("N");
                crossing.Checkpoint = ShipGateRules.SourceCheckpoint.Saving;
                // The hull's sector is marked dirty before the save starts, so the save that
                // follows includes the hull ZDO that the receipt reader's Eligible check matches
                // by id and position.
                ZDOMan.instance.SetDirtySector(hullData);
                crossing.World.Save(false, false, false);
                return;
            }
            // The move runs only if the cargo is still identical, as bytes and as a legacy string,
            // to what the durable save recorded; any change in between cancels.
            if (!ShipGateRules.CanMove(
                crossing.World.IsServer(), hullData.IsOwner(), riderData == null || riderData.IsOwner()) ||
                !MatchesSourceCargo(crossing, hullData))
            {
                Cancel(crossing, CrossingNotice.Blocked); return;
            }
            try
            {
                // Move.Apply receives forward placements for hull and rider, reverse placements
                // and a save callback. The reverse hull placement passes the new position as
                // previous, so HullAt then checks that the ZDO has left the destination sector.
                Move.Apply(
                    () => PlaceHull(hull, id, hullData, newHull, savedSource),
                    () => { if (rider != null) PlaceRider(rider, riderData, newRider); },
                    () => PlaceHull(hull, id, hullData, oldHull, newHull.Position),
                    () => { if (rider != null) PlaceRider(rider, riderData, oldRider); },
                    sync => ZNet.instance.SaveWorld(sync));
                SendNotice(crossing.Peer, CrossingNotice.Arrived);
            }
            catch (Exception ex)
            {
                // Any exception, including the sector check thrown by PlaceHull, is logged once
                // and reported as Blocked; the finally block releases the reservation in every
                // case.
                CyriBex.Core.MwLog.WarnOnce(
                    "travel.ship_gate_move", "Ship gate crossing failed: " + ex.Message);
                SendNotice(crossing.Peer, CrossingNotice.Blocked);
            }
            finally { FinishCrossing(crossing); }
        }

        /// <summary>
        /// Used both right before the move and when the save receipt is issued. A missing hull ZDO
        /// never matches, so no receipt is issued and no move happens.
        /// </summary>
        private static bool MatchesSourceCargo(Crossing crossing, ZDO hull)
        {
            return hull != null &&
                ShipGateRules.SameCargo(crossing.SourceCargo, hull.GetByteArray(ZDOVars.s_items, null)) &&
                crossing.SourceLegacyCargo == hull.GetString(ZDOVars.s_items, "");
        }

        /// <summary>
        /// Three-valued: null means wait, false means the hold contains items that cannot teleport,
        /// true means every container on the hull is loaded and portable. A container behind the
        /// hull's data revision is reloaded first. If it still lags or is loading, or the ZDO holds
        /// a non-empty legacy item string, the result is null. A hull with no containers returns
        /// true.
        /// </summary>
        private static bool? HoldCanTeleport(Ship hull, ZDO data)
        {
            foreach (Container container in hull.GetComponentsInChildren<Container>())
            {
                if (container.m_lastRevision != data.DataRevision) container.Load();
                Inventory inventory = container.GetInventory();
                if (inventory == null || container.m_loading ||
                    container.m_lastRevision != data.DataRevision ||
                    !string.IsNullOrEmpty(data.GetString(ZDOVars.s_items, ""))) return null;
                if (!inventory.IsTeleportable()) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the pose, then throws if the ZDO is not indexed in the sector of the new
        /// position or is still listed in the previous one. The exception ends the move inside
        /// Settle's try block.
        /// </summary>
        private static void PlaceHull(
            Ship ship, ZDOID id, ZDO data, Pose pose, Vector3 previous)
        {
            pose.Apply(ship.m_body, data);
            if (!HullAt(id, data, pose.Position, previous))
                throw new InvalidOperationException("Ship gate hull is missing from its expected world sector.");
        }

        /// <summary>
        /// True when the id still maps to this same ZDO object, it is inside the zone grid, its
        /// stored position equals expected under Unity's near-equality, and the target sector's
        /// list contains it. If the two sectors differ, the prior sector's list must also no longer
        /// hold it.
        /// </summary>
        private static bool HullAt(ZDOID id, ZDO data, Vector3 expected, Vector3 previous)
        {
            var zdos = ZDOMan.instance;
            uint targetSector = ZoneSystem.GetSectorIndex(expected).Sector;
            uint priorSector = ZoneSystem.GetSectorIndex(previous).Sector;
            return zdos.GetZDO(id) == data && !data.OutsideZones &&
                data.GetPosition() == expected &&
                zdos.m_objectsBySector[(int)targetSector] != null &&
                zdos.m_objectsBySector[(int)targetSector].Contains(data) &&
                (targetSector == priorSector || zdos.m_objectsBySector[(int)priorSector] == null ||
                !zdos.m_objectsBySector[(int)priorSector].Contains(data));
        }

        /// <summary>
        /// Computes the target poses and returns the first refusal, or null when every check
        /// passes. The checks run in this order: zones loaded and wards at all four signs, far area
        /// ready, water found at both ends, hull width fitting both berths, wards over the hull
        /// footprint at both ends, no loose bodies or item drops in the hull's current box, enough
        /// water under the far footprint, nothing solid in the far box, and a permitted, clear spot
        /// for the rider.
        /// </summary>
        private static ShipGateRefusal? CheckDestination(
            Ship hull, Player rider, Route route, ShipGateRules.Berth from, ShipGateRules.Berth to,
            Pose oldHull, Pose oldRider, out Pose newHull, out Pose newRider)
        {
            newHull = newRider = new Pose();
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zones == null || scene == null) return ShipGateRefusal.Unavailable;
            foreach (Vector3 marker in route.Points)
            {
                if (!zones.IsZoneLoaded(marker)) return ShipGateRefusal.Unavailable;
                if (!WardAccess(rider, marker)) return ShipGateRefusal.WardDenied;
            }
            // The target first keeps the hull's current height and is then shifted by the change
            // in water level, so the hull keeps its draught. Example: a hull at y 30.4 on water at
            // 30.0 arriving where the water is at 28.5 is placed at 28.9.
            Vector3 center = new Vector3(to.Center.x, oldHull.Position.y, to.Center.z);
            if (!scene.IsAreaReady(center)) return ShipGateRefusal.Unavailable;
            // A water level at or below -10000 at either end is treated as no usable water and
            // refuses as Unavailable.
            float sourceWater = Floating.GetLiquidLevel(oldHull.Position, 1f);
            float destinationWater = Floating.GetLiquidLevel(center);
            if (sourceWater <= -10000f || destinationWater <= -10000f)
                return ShipGateRefusal.Unavailable;
            center.y += destinationWater - sourceWater;
            // A hull without m_ashlandsReady may not arrive where the Ashlands ocean gradient is
            // positive.
            if (!ShipGateRules.Finite(center) ||
                (!hull.m_ashlandsReady && WorldGenerator.GetAshlandsOceanGradient(center) > 0f))
                return ShipGateRefusal.Unavailable;
            // Bounds are in hull-local space; expanding by 1 adds 0.5 to each extent, giving a
            // margin around the colliders.
            Bounds local = HullBounds(hull);
            local.Expand(1f);
            // ShipGateRules.Fits compares each berth's span with the padded half-width of the hull
            // at both ends.
            if (!ShipGateRules.Fits(from.Span, local.extents.x) ||
                !ShipGateRules.Fits(to.Span, local.extents.x))
                return ShipGateRefusal.BerthObstructed;
            // The ward radius is the diagonal of half-width and half-length. Example: extents x 2
            // and z 6 give a radius of about 6.32.
            float radius = new Vector2(local.extents.x, local.extents.z).magnitude;
            // The hull will face the far berth's Forward. local.center is rotated into world space
            // so each box sits on the colliders' centre rather than on the pivot.
            Quaternion rotation = Quaternion.LookRotation(to.Forward);
            Vector3 destinationHull = center + rotation * local.center;
            Vector3 sourceHull = oldHull.Position + oldHull.Rotation * local.center;
            if (!WardAccess(rider, sourceHull, radius) || !WardAccess(rider, destinationHull, radius))
                return ShipGateRefusal.WardDenied;
            // At the source only rigidbodies and item drops refuse; static scenery overlapping the
            // current box does not. Parts of the ship or rider are skipped in both boxes.
            foreach (Collider hit in Physics.OverlapBox(
                sourceHull, local.extents, oldHull.Rotation, SolidMask, QueryTriggerInteraction.Ignore))
            {
                if (OnShipOrRider(hit, hull, rider)) continue;
                if (hit.attachedRigidbody != null || hit.GetComponentInParent<ItemDrop>() != null)
                    return ShipGateRefusal.LooseObject;
            }
            ShipGateRefusal? water = CheckWaterUnderHull(
                zones, destinationHull, local.extents, rotation, destinationWater, center);
            if (water != null) return water;
            // At the destination any solid collider except the ship and rider refuses, and the
            // Water layer is excluded by SolidMask.
            foreach (Collider hit in Physics.OverlapBox(
                destinationHull, local.extents, rotation, SolidMask, QueryTriggerInteraction.Ignore))
                if (!OnShipOrRider(hit, hull, rider)) return ShipGateRefusal.BerthObstructed;
            newHull = new Pose(center, rotation, Vector3.zero, Vector3.zero);
            if (rider == null) return null;
            // The rider keeps its offset and heading relative to the hull. The offset is brought
            // into hull-local space with the inverse of the old rotation and rotated out with the
            // new one.
            Vector3 relative = Quaternion.Inverse(oldHull.Rotation) * (oldRider.Position - oldHull.Position);
            Vector3 feet = center + rotation * relative;
            // Yaw adds the rider's old heading offset from the hull to the new hull yaw. Example:
            // a hull turning from 90 to 180 degrees with the rider facing 120 gives 210.
            float yaw = rotation.eulerAngles.y + Mathf.DeltaAngle(oldHull.Rotation.eulerAngles.y, oldRider.Rotation.eulerAngles.y);
            Quaternion look = Quaternion.Euler(0f, yaw, 0f);
            if (!ShipGateRules.Finite(feet)) return ShipGateRefusal.Unavailable;
            if (!WardAccess(rider, feet)) return ShipGateRefusal.WardDenied;
            if (!RiderClear(hull, rider, feet, look)) return ShipGateRefusal.BerthObstructed;
            newRider = new Pose(feet, look, Vector3.zero, Vector3.zero);
            return null;
        }

        /// <summary>
        /// Builds a hull-local box from the eight corners of each enabled, non-trigger collider's
        /// world bounds. It starts from a unit cube at the origin, so the result always contains
        /// the pivot. World bounds are axis aligned, so a rotated hull gives a somewhat larger box.
        /// </summary>
        private static Bounds HullBounds(Ship hull)
        {
            Bounds bounds = new Bounds(
                Vector3.zero,
                Vector3.one);
            foreach (Collider collider in hull.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                Bounds world = collider.bounds;
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                            bounds.Encapsulate(hull.transform.InverseTransformPoint(
                                world.center + Vector3.Scale(world.extents, new Vector3(x, y, z))));
            }
            return bounds;
        }

        /// <summary>
        /// Samples a 3 by 3 grid on the bottom face of the destination box: four corners, four edge
        /// midpoints and the centre. It refuses as Unavailable if a point is outside the active
        /// area, in an unloaded zone or has no ground height. It refuses as BerthObstructed when
        /// ShipGateRules.WaterClear fails for the ground, the point height and the water level.
        /// </summary>
        private static ShipGateRefusal? CheckWaterUnderHull(
            ZoneSystem zones, Vector3 center, Vector3 extents, Quaternion rotation,
            float water, Vector3 reference)
        {
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
            {
                Vector3 point = center + rotation * new Vector3(extents.x * x, -extents.y, extents.z * z);
                float ground;
                if (!ZNetScene.InActiveArea(point, reference) || !zones.IsZoneLoaded(point) ||
                    !zones.GetGroundHeight(point, out ground))
                    return ShipGateRefusal.Unavailable;
                if (!ShipGateRules.WaterClear(ground, point.y, water))
                    return ShipGateRefusal.BerthObstructed;
            }
            return null;
        }

        /// <summary>
        /// Tests a capsule shaped like the rider's collider at the new position, centred on the
        /// collider centre rotated by the new heading. The ends sit half height minus radius above
        /// and below that centre. Example: height 1.8 and radius 0.4 put the ends 0.5 above and
        /// below.
        /// </summary>
        private static bool RiderClear(Ship hull, Player rider, Vector3 deck, Quaternion rotation)
        {
            if (rider.m_collider == null) return false;
            Vector3 center = deck + rotation * rider.m_collider.center;
            float radius = rider.GetRadius();
            Vector3 end = Vector3.up * (rider.GetHeight() * 0.5f - radius);
            foreach (Collider hit in Physics.OverlapCapsule(
                center - end, center + end, radius, SolidMask, QueryTriggerInteraction.Ignore))
                if (!OnShipOrRider(hit, hull, rider)) return false;
            return true;
        }

        /// <summary>
        /// Every layer except Water, so the sea never counts as an obstruction in the overlap
        /// tests.
        /// </summary>
        private static int SolidMask => ~0 & ~LayerMask.GetMask("Water");
        private static bool OnShipOrRider(Collider hit, Ship hull, Player rider)
        {
            return hit.transform.IsChildOf(hull.transform) ||
                rider != null && hit.transform.IsChildOf(rider.transform);
        }

        /// <summary>
        /// With a player, the game's own access check runs for that player. Without one, as on a
        /// client crossing, any enabled ward covering the point refuses.
        /// </summary>
        private static bool WardAccess(Player rider, Vector3 point, float radius = 0f)
        {
            if (rider != null) return PrivateArea.CheckAccess(point, radius, false, true);
            foreach (PrivateArea area in PrivateArea.m_allAreas)
                if (area.IsEnabled() && area.IsInside(point, radius)) return false;
            return true;
        }

        /// <summary>
        /// After the pose is applied, the air altitude is reset to the arrival height, the last
        /// attach body is cleared, the cached liquid depth is dropped and the view is turned. The
        /// network reference position also moves to the arrival point, and transforms are synced
        /// again.
        /// </summary>
        private static void PlaceRider(Player rider, ZDO data, Pose pose)
        {
            pose.Apply(rider.m_body, data);
            rider.m_maxAirAltitude = pose.Position.y;
            rider.m_lastAttachBody = null;
            rider.InvalidateCachedLiquidDepth();
            rider.SetLookDir(pose.Rotation * Vector3.forward);
            ZNet.instance.SetReferencePosition(pose.Position);
            Physics.SyncTransforms();
        }

        private static void Notify(string text)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        /// <summary>
        /// Installs the three patch groups and registers a save receipt reader. Eligible matches
        /// the hull ZDO only while the crossing is in the Saving checkpoint and the hull is still
        /// at the recorded position. Saved issues one delivery with the crossing's token, owned by
        /// the host player or the requesting peer, unless the cargo changed. Committed promotes the
        /// checkpoint to Durable once a committed receipt carries that token, and the next
        /// LoadingStep call receives it.
        /// </summary>
        private static void InitLoading()
        {
            var harmony = new Harmony("miteren.cyribex.travel.shipgates");
            CyriBex.Core.LedgerTrack.Patch(harmony, "travel ship gate streaming");
            harmony.PatchAll(typeof(LoadingPatches));
            harmony.PatchAll(typeof(CustodyPatches));
            harmony.PatchAll(typeof(ConnectionPatches));
            WorldSaveReceipts.Register(new WorldSaveReceipts.Reader {
                Prefix = SourceReceipt,
                Eligible = zdo => _pending != null &&
                    _pending.Checkpoint == ShipGateRules.SourceCheckpoint.Saving &&
                    zdo.m_uid == _pending.HullId &&
                    zdo.GetPosition().Equals(_pending.SourcePosition),
                Saved = (_, __, ___) => {
                    Crossing crossing = _pending;
                    if (crossing == null || !MatchesSourceCargo(
                        crossing, ZDOMan.instance.GetZDO(crossing.HullId)))
                        return Array.Empty<GraveCommitRules.Delivery>();
                    return new[] { new GraveCommitRules.Delivery {
                        Owner = crossing.Peer == null
                            ? crossing.Rider.GetPlayerID() : crossing.Peer.m_uid,
                        Source = SourceReceipt, Tokens = new[] { crossing.SaveToken } } };
                },
                Loaded = _ => Array.Empty<GraveCommitRules.Delivery>(), Confirm = delegate { },
                Committed = receipts => {
                    Crossing crossing = _pending;
                    if (crossing != null &&
                        crossing.Checkpoint == ShipGateRules.SourceCheckpoint.Saving &&
                        receipts.Any(receipt => receipt.Tokens?.Contains(crossing.SaveToken) == true))
                        crossing.Checkpoint = ShipGateRules.SourceCheckpoint.Durable;
                }
            });
            CyriBex.Core.Ledger.Add("travel ship gate reservation", ClearCrossings);
        }

        /// <summary>
        /// Clears the reservation first and then reports; for the host's own crossing Peer is null
        /// and SendNotice shows the message locally.
        /// </summary>
        private static void Cancel(Crossing crossing, CrossingNotice notice)
        {
            FinishCrossing(crossing);
            SendNotice(crossing.Peer, notice);
        }

        /// <summary>
        /// Only the crossing that is still pending is cleared, so a late call for an older crossing
        /// does nothing. If this process owns the hull, its ZDO is force-sent so peers get its
        /// final state.
        /// </summary>
        private static void FinishCrossing(Crossing crossing)
        {
            if (_pending != crossing) return;
            _pending = null;
            ZDOMan zdos = ZDOMan.instance;
            if (zdos != null && crossing.World == ZNet.instance &&
                zdos.GetZDO(crossing.HullId)?.IsOwner() == true)
                zdos.ForceSendZDO(crossing.HullId);
        }

        /// <summary>Finds the nearest gate hull from shore and asks the server to inspect it.</summary>
        private static void InspectFromShore()
        {
            // The client must be ashore, grounded, unattached and not on any ship. It picks the
            // nearest native hull strictly within CrewRange horizontally. The server repeats every
            // check in InspectGate.
            Player local = Player.m_localPlayer;
            if (local.IsDead() || local.IsTeleporting() || local.IsAttached() ||
                !local.IsOnGround() || Ship.GetLocalShip() != null) { TellClient(CrossingNotice.Crew); return; }
            ZDO nearest = null;
            float nearestDistance = CrewRange;
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = updater as Ship;
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()) continue;
                ZDO zdo = ship.m_nview.GetZDO();
                if (!NativeHull(zdo)) continue;
                float distance = Utils.DistanceXZ(local.transform.position, zdo.GetPosition());
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = zdo;
            }
            if (nearest == null) { TellClient(CrossingNotice.Blocked); return; }
            ZNet.instance.GetServerRPC()?.Invoke(InspectRpc, nearest.m_uid);
        }

        /// <summary>
        /// Keyed weakly by peer, so a peer's offer goes away with its connection object;
        /// ClearCrossings replaces the whole table.
        /// </summary>
        private static ConditionalWeakTable<ZNetPeer, GateOffer> _offers =
            new ConditionalWeakTable<ZNetPeer, GateOffer>();

        /// <summary>
        /// Every server handler starts here. It returns a peer only on a server with gates enabled
        /// and only when the RPC maps to a ready peer whose socket is connected.
        /// </summary>
        private static ZNetPeer RequestingPeer(ZRpc rpc)
        {
            if (!ServerEnabled()) return null;
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            return peer?.IsReady() == true && peer.m_socket?.IsConnected() == true ? peer : null;
        }

        /// <summary>
        /// Also confirms that the RPC still maps to this peer and that its current character id is
        /// the recorded one, so a changed character cannot reuse an older offer.
        /// </summary>
        private static bool RequesterNear(ZNetPeer peer, ZDOID requester, Vector3 hull)
        {
            if (RequestingPeer(peer.m_rpc) != peer || peer.m_characterID != requester) return false;
            ZDO player = ZDOMan.instance.GetZDO(requester);
            return player != null && ShipGateRules.RequesterNear(
                peer.m_uid, requester.UserID, player.GetOwner(),
                player.GetPrefab() == PlayerPrefab, player.GetPosition(),
                peer.m_refPos, hull, CrewRange);
        }

        /// <summary>
        /// Server side of InspectFromShore. At most one inspect per peer per second is handled, and
        /// each handled one first clears the stored route, so an older preview can no longer be
        /// confirmed. If the hull is native, the requester is near it and exactly one route opens,
        /// a numbered offer is stored and sent as a preview with its destination gate. Example:
        /// after offers 7 and 8, a confirm for 7 is ignored.
        /// </summary>
        private static void InspectGate(ZRpc rpc, ZDOID id)
        {
            ZNetPeer requester = RequestingPeer(rpc);
            if (requester == null) return;
            var offer = _offers.GetValue(requester, _ => new GateOffer());
            float now = Time.realtimeSinceStartup;
            if (now - offer.InspectedAt < 1f) return;
            offer.InspectedAt = now;
            offer.Route = null;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (_pending != null || !NativeHull(zdo) || !RequesterNear(requester, requester.m_characterID, zdo.GetPosition()))
                { SendNotice(requester, CrossingNotice.Blocked); return; }
            Route route;
            CrossingNotice notice;
            if (!TryOpenRoute(zdo.GetPosition(), out route, out notice))
                { SendNotice(requester, notice); return; }
            ++_offerNumber;
            offer.Number = _offerNumber; offer.Hull = id; offer.Requester = requester.m_characterID; offer.Route = route;
            rpc.Invoke(PreviewRpc, offer.Number, route.Name, route.Origin == 0 ? 2 : 1);
        }

        /// <summary>
        /// Clears the offer's route before anything else, so a repeated confirm finds nothing. The
        /// number must match, no crossing may be pending, and the offer must be under 30 seconds
        /// old. The hull must be native and in reach of custody, the same character must be near
        /// it, and the route must be unchanged. Only then is the crossing reserved with the peer
        /// and no rider.
        /// </summary>
        private static void ConfirmGate(ZRpc rpc, int number)
        {
            ZNetPeer requester = RequestingPeer(rpc);
            GateOffer offer;
            if (requester == null || !_offers.TryGetValue(requester, out offer) ||
                offer.Route == null || offer.Number != number) return;
            Route route = offer.Route; offer.Route = null;
            ZDO zdo = ZDOMan.instance.GetZDO(offer.Hull);
            Route current; ShipGateRules.Berth from, to;
            if (_pending != null || Time.realtimeSinceStartup - offer.InspectedAt >= 30f ||
                !NativeHull(zdo) || !CanRequestCustody(zdo) ||
                !RequesterNear(requester, offer.Requester, zdo.GetPosition()) ||
                !TryRoute(zdo.GetPosition(), out current, out from, out to) || !route.SameCrossing(current))
                { SendNotice(requester, CrossingNotice.Blocked); return; }
            _pending = new Crossing(null, requester, offer.Requester, zdo, current, to.Center);
            SendNotice(requester, CrossingNotice.Preparing);
        }

        /// <summary>
        /// Client handlers accept only calls arriving on the server's own RPC connection.
        /// </summary>
        private static bool FromServer(ZRpc rpc) =>
            ZNet.instance != null && !ZNet.instance.IsServer() &&
            ZNet.instance.GetServerRPC() == rpc;
        private static bool OwnerConnected(ZNetPeer peer) => peer != null && RequestingPeer(peer.m_rpc) == peer;
        /// <summary>
        /// Custody can be requested when this process owns the hull or its owner is a ready,
        /// connected peer.
        /// </summary>
        private static bool CanRequestCustody(ZDO data) =>
            data.IsOwner() || OwnerConnected(ZNet.instance.GetPeer(data.GetOwner()));

        /// <summary>The owner hands the hull to the server and sends it the latest hull data.</summary>
        private static void ReleaseHull(ZRpc rpc, ZDOID id)
        {
            // Client side: only the server may ask, and only for a native hull that is owned here
            // and ready.
            if (!FromServer(rpc) || !GatesEnabled()) return;
            ZDO data = ZDOMan.instance.GetZDO(id);
            if (!NativeHull(data) || !data.IsOwner()) return;
            Ship ship = ZNetScene.instance.FindInstance(data)?.GetComponent<Ship>();
            if (!HullReady(ship)) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            // The data revision is raised before ownership passes to the server, and the ZDO is
            // force-sent at once. ReceiveHullRelease compares this revision through
            // ShipGateRules.AppliedReleaseData.
            data.IncreaseDataRevision();
            data.SetOwner(server.m_uid);
            ZDOMan.instance.ForceSendZDO(server.m_uid, id);
        }

        /// <summary>
        /// Sends the server's full hull ZDO to a peer at most once per crossing, numbered so
        /// HullSynced clears exactly that entry. While any connected peer has an unacknowledged
        /// sync, FinishLoading holds every step except Cancel.
        /// </summary>
        private static void SendHullSync(Crossing crossing, ZNetPeer peer, ZDO data)
        {
            if (peer?.IsReady() != true) return;
            var syncs = crossing.HullSyncs ?? (crossing.HullSyncs = new Dictionary<ZNetPeer, int>());
            if (syncs.ContainsKey(peer)) return;
            int number = ++_hullSyncNumber;
            syncs.Add(peer, number);
            var payload = new ZPackage();
            data.Serialize(payload);
            peer.m_rpc.Invoke(HullSyncRpc, number, ShipGatePackets.HullSnapshot.Write(
                data.m_uid, data.OwnerRevision, data.DataRevision,
                data.GetOwner(), data.GetPosition(), payload));
        }

        /// <summary>
        /// Client side: overwrites the local hull ZDO with the server's snapshot, creating it if
        /// missing. The snapshot must come from the server, carry a real id and name the server as
        /// owner. Owner, position, payload and both revisions are taken as given, and a ZDO outside
        /// zones is re-sectored. Any queued local change, destroy request or forced send for it is
        /// dropped, and the server's peer record is set to the new revisions. Containers on the
        /// ship are closed and reloaded, then the server is acknowledged.
        /// </summary>
        private static void SyncHull(ZRpc rpc, int number, ZPackage packet)
        {
            if (!FromServer(rpc)) return;
            ZDOMan zdos = ZDOMan.instance;
            ZDOMan.ZDOPeer sender = zdos?.FindPeer(rpc);
            if (sender == null) return;
            var snapshot = new ShipGatePackets.HullSnapshot(packet);
            if (snapshot.Id.IsNone() || snapshot.Owner != sender.m_peer.m_uid) return;
            ZDO zdo = zdos.GetZDO(snapshot.Id) ?? zdos.CreateNewZDO(
                snapshot.Id, snapshot.Position);
            ZDOExtraData.Release(zdo, snapshot.Id);
            zdo.SetOwnerInternal(snapshot.Owner);
            zdo.InternalSetPosition(snapshot.Position);
            if (zdo.OutsideZones)
                zdo.SetSector(ZoneSystem.GetSectorIndex(snapshot.Position), zdo.GetSectorIndex());
            zdo.m_rotation = Vector3.zero;
            zdo.Deserialize(snapshot.Payload);
            zdo.OwnerRevision = snapshot.OwnerRevision;
            zdo.DataRevision = snapshot.DataRevision;
            zdos.m_clientChangeQueue.Remove(snapshot.Id);
            zdos.m_destroySendList.RemoveAll(id => id == snapshot.Id);
            sender.m_forceSend.Remove(snapshot.Id);
            sender.m_zdos[snapshot.Id] = new ZDOMan.ZDOPeer.PeerZDOInfo(
                zdo.DataRevision, zdo.OwnerRevision, Time.time);
            Ship ship = ZNetScene.instance?.FindInstance(zdo)?.GetComponent<Ship>();
            if (ship != null) foreach (Container container in ship.GetComponentsInChildren<Container>())
                if (container.m_nview?.GetZDO() == zdo)
                {
                    if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container)
                        InventoryGui.instance.CloseContainer();
                    container.m_inUse = false;
                    // Setting the container's revision one below the ZDO's makes CheckForChanges
                    // see a change and reload. A missing item array means an empty hold, so the
                    // inventory is cleared first.
                    container.m_lastRevision = zdo.DataRevision - 1u;
                    if (zdo.GetByteArray(ZDOVars.s_items, null) == null)
                        container.GetInventory().RemoveAll();
                    container.CheckForChanges();
                }
            rpc.Invoke(HullSyncedRpc, number, snapshot.Id);
            Notify(Lang.T("travel.ship_gate_hold_locked", "The ship hold is locked for a crossing."));
        }

        /// <summary>
        /// Server side: removes the peer's pending sync only when both the hull id and the sync
        /// number match the one last sent.
        /// </summary>
        private static void HullSynced(ZRpc rpc, int number, ZDOID id)
        {
            Crossing crossing = ActiveCrossing;
            ZNetPeer peer = crossing == null ? null : crossing.World.GetPeer(rpc);
            if (peer != null && crossing.HullId == id && crossing.HullSyncs?.TryGetValue(peer, out int pending) == true &&
                number == pending) crossing.HullSyncs.Remove(peer);
        }

        /// <summary>
        /// Shows the confirmation on the client. The server and availability are checked again on
        /// confirm, since the dialog can outlive the connection.
        /// </summary>
        private static void PreviewGate(ZRpc rpc, int offer, string name, int destination)
        {
            if (!FromServer(rpc) || !Available()) return;
            ConfirmDialog(name, destination, delegate { if (FromServer(rpc) && Available()) rpc.Invoke(ConfirmRpc, offer); });
        }

        /// <summary>
        /// A null peer means the host's own crossing, so the message shows locally. Otherwise it is
        /// sent only while the peer is still registered and connected.
        /// </summary>
        private static void SendNotice(ZNetPeer peer, CrossingNotice notice)
        {
            if (peer == null) { TellClient(notice); return; }
            if (ZNet.instance?.GetPeer(peer.m_rpc) == peer && peer.m_socket?.IsConnected() == true)
                peer.m_rpc.Invoke(NoticeRpc, (int)notice);
        }

        /// <summary>
        /// Maps each notice to a localized centre message. The crew text differs on the server,
        /// where the host may stay aboard as the rider.
        /// </summary>
        private static void TellClient(CrossingNotice notice)
        {
            switch (notice)
            {
                case CrossingNotice.Blocked: Notify(Lang.T("travel.ship_gate_blocked", "The ship or destination berth is blocked or unavailable.")); break;
                case CrossingNotice.Crew: Notify(ZNet.instance.IsServer()
                    ? Lang.T("travel.ship_gate_host_crew", "Other crew must be ashore before crossing.")
                    : Lang.T("travel.ship_gate_crew", "All crew must be ashore before crossing.")); break;
                case CrossingNotice.Preparing: Notify(Lang.T("travel.ship_gate_preparing", "Preparing the ship gate…")); break;
                case CrossingNotice.Failed: Notify(Lang.T("travel.ship_gate_failed", "The ship gate crossing failed.")); break;
                case CrossingNotice.Arrived: Notify(Lang.T("travel.ship_gate_arrived", "The ship crossed to the destination gate.")); break;
                case CrossingNotice.CrewItems: Notify(Lang.T("travel.ship_gate_crew_items",
                    "You carry items that cannot pass through a portal.")); break;
                case CrossingNotice.HoldItems: Notify(Lang.T("travel.ship_gate_hold_items",
                    "The ship hold contains items that cannot pass through a portal.")); break;
                case CrossingNotice.Moved: Notify(Lang.T("travel.ship_gate_moved", "The ship moved off the berth. Open the crossing again.")); break;
                case CrossingNotice.BerthBlocked: Notify(Lang.T("travel.ship_gate_berth_blocked", "The destination berth is blocked.")); break;
                case CrossingNotice.LooseItems: Notify(Lang.T("travel.ship_gate_loose_items", "Clear loose items from the deck and berth first.")); break;
                case CrossingNotice.Ward: Notify(Lang.T("travel.ship_gate_ward", "A ward blocks this ship gate.")); break;
                case CrossingNotice.NoGate: Notify(Lang.T("travel.ship_gate_not_near", "No ship gate at this berth.")); break;
                case CrossingNotice.GateSigns: Notify(Lang.T("travel.ship_gate_signs", "This ship gate has a missing or duplicate sign.")); break;
                case CrossingNotice.AmbiguousGate: Notify(Lang.T("travel.ship_gate_missing", "No unambiguous ship gate at this berth.")); break;
            }
        }

        /// <summary>
        /// Patches that keep the hull under the crossing's control once custody matters.
        /// </summary>
        private static class CustodyPatches
        {
            /// <summary>
            /// Prefix on incoming ZDO data. While a crossing exists and the hull ZDO is known,
            /// packets from an unknown peer are dropped whole. Otherwise
            /// ShipGatePackets.FilterHullData may rewrite pkg and decides whether the patched
            /// method runs. Release data is allowed only from OwnerPeer after a release was
            /// requested. Accepted packets pass the crossing, peer and hull update to the postfix
            /// through __state.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
            private static bool KeepHullAuthority(
                ZDOMan __instance, ZRpc rpc, ref ZPackage pkg,
                ref (Crossing, ZNetPeer, ShipGatePackets.HullUpdate) __state, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Crossing crossing = ActiveCrossing;
                if (crossing == null) return true;
                ZDO data = __instance.GetZDO(crossing.HullId);
                if (data == null) return true;
                var peer = __instance.FindPeer(rpc)?.m_peer;
                if (peer == null) return false;
                bool accepted = ShipGatePackets.FilterHullData(
                    ref pkg, data.m_uid, peer.m_uid, data.GetOwner(), ZDOMan.GetSessionID(),
                    crossing.InitialOwner, peer == crossing.OwnerPeer && crossing.ReleaseRequested,
                    data.OwnerRevision, data.DataRevision, HasCustody(crossing, data), out var update);
                if (accepted) __state = (crossing, peer, update);
                return accepted;
            }

            /// <summary>
            /// Postfix after the data is applied. A release counts only if this process now owns
            /// the hull at the owner revision the packet carried and the data revision shows the
            /// release applied; the hull is then force-sent. A change of owner to anyone but the
            /// initial owner without a release cancels. A rejected update while this process holds
            /// custody earns the sender a full hull sync.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
            private static void ReceiveHullRelease(
                ZDOMan __instance, (Crossing, ZNetPeer, ShipGatePackets.HullUpdate) __state, bool __runOriginal = true)
            {
                // __state stays default when the prefix did not accept, so crossing is null and
                // nothing happens.
                var (crossing, peer, update) = __state;
                if (!__runOriginal || crossing == null || crossing != ActiveCrossing) return;
                ZDO data = __instance.GetZDO(crossing.HullId);
                if (!NativeHull(data)) return;
                if (update.Release && data.IsOwner() && data.OwnerRevision == update.OwnerRevision &&
                    ShipGateRules.AppliedReleaseData(data.DataRevision, update.DataRevision))
                {
                    crossing.ReleaseReceived = true;
                    __instance.ForceSendZDO(crossing.HullId);
                }
                if (!crossing.ReleaseReceived && data.GetOwner() != crossing.InitialOwner)
                    { Cancel(crossing, CrossingNotice.Blocked); return; }
                if (update.Rejected && HasCustody(crossing, data)) SendHullSync(crossing, peer, data);
            }

            /// <summary>
            /// While the hold is locked, any owner change is refused unless it keeps the current
            /// owner.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDO), "SetOwner")]
            private static bool KeepServerOwner(ZDO __instance, long uid, bool __runOriginal = true) =>
                __runOriginal && (!HoldLocked(__instance) || uid == __instance.GetOwner());

            /// <summary>
            /// These three prefixes refuse opening, stacking and take-all on the locked hold
            /// through AnswerHoldRequest.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
            private static bool LockOpen(Container __instance, long uid, bool __runOriginal = true) =>
                __runOriginal && AnswerHoldRequest(__instance, uid, "RPC_OpenResponse");

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
            private static bool LockStack(Container __instance, long uid, bool __runOriginal = true) =>
                __runOriginal && AnswerHoldRequest(__instance, uid, "RPC_StackResponse");

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
            private static bool LockTakeAll(Container __instance, long uid, bool __runOriginal = true) =>
                __runOriginal && AnswerHoldRequest(__instance, uid, "RPC_TakeAllResponse");

            /// <summary>
            /// Server prefix on routed RPCs. It acts only while the hull is locked and the package
            /// is one of DestroyMessages, and drops the message if the claimed sender is not the
            /// peer it arrived from. A message with a target ZDO passes. For global destroy
            /// messages, the nested id list is filtered of the hull id. If Filter rewrote it, the
            /// message is re-serialized and the sender gets a full hull sync. A malformed package
            /// is dropped, and the read position is restored so the patched method can read from
            /// the start.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            private static bool KeepHullRecord(ZRoutedRpc __instance, ZRpc rpc, ref ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Crossing crossing = ActiveCrossing;
                ZDO data = crossing == null ? null : ZDOMan.instance.GetZDO(crossing.HullId);
                if (!__instance.m_server || !HoldLocked(data) ||
                    !RoutedSender.TryPeek(pkg, DestroyMessages, out _, out long sender))
                    return true;
                long peer = RoutedSender.ArrivalPeer(__instance, rpc);
                if (!RoutedSenderRules.ArrivedFrom(sender, peer)) return false;
                ZPackage original = pkg;
                int position = pkg.GetPos();
                try
                {
                    var message = new ZRoutedRpc.RoutedRPCData();
                    message.Deserialize(pkg);
                    if (!message.m_targetZDO.IsNone()) return true;
                    ZPackage nested = message.m_parameters.ReadPackage();
                    ZPackage originalNested = nested;
                    if (!ShipGatePackets.Filter(
                        ref nested, id => id == crossing.HullId, false, null)) return false;
                    if (originalNested == nested) return true; // unrelated or legitimate
                    message.m_parameters.Clear();
                    message.m_parameters.Write(nested);
                    pkg = new ZPackage();
                    message.Serialize(pkg);
                    pkg.SetPos(0);
                    SendHullSync(crossing, crossing.World.GetPeer(rpc), data);
                    return true;
                }
                catch (IOException) { return false; }
                finally { original.SetPos(position); }
            }
        }

        /// <summary>
        /// Registers RPC handlers on each new connection: the server listens for inspect, confirm
        /// and sync acknowledgements, and a client listens for preview, release, hull sync and
        /// notices.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class ConnectionPatches
        {
            [HarmonyPostfix]
            private static void Attach(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<ZDOID>(InspectRpc, InspectGate);
                    peer.m_rpc.Register<int>(ConfirmRpc, ConfirmGate);
                    peer.m_rpc.Register<int, ZDOID>(HullSyncedRpc, HullSynced);
                }
                else
                {
                    peer.m_rpc.Register<int, string, int>(PreviewRpc, PreviewGate);
                    peer.m_rpc.Register<ZDOID>(ReleaseRpc, ReleaseHull);
                    peer.m_rpc.Register<int, ZPackage>(HullSyncRpc, SyncHull);
                    // Notices are shown only when they arrive from the server;
                    // ShipGateRules.DecodeNotice turns the sent integer back into a notice.
                    peer.m_rpc.Register<int>(NoticeRpc, (rpc, notice) => { if (FromServer(rpc)) TellClient(ShipGateRules.DecodeNotice(notice)); });
                }
            }
        }

        [HarmonyPatch]
        private static class LoadingPatches
        {
            /// <summary>
            /// Every world save, including the one inside Move.Apply, goes through Move.MaySave
            /// first.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "SaveWorld")]
            private static bool HoldSave(bool sync, bool __runOriginal = true) =>
                __runOriginal && Move.MaySave(sync);

            /// <summary>
            /// On the server, every 0.1 s of real time, keeps the 3 by 3 zones around the
            /// destination alive, and for a client crossing also those around the source. The
            /// shared spawned flag limits zone spawning to one per call. TerrainReady is true only
            /// when every needed zone is loaded.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZoneSystem), "Update")]
            private static void LoadBerth(ZoneSystem __instance)
            {
                Crossing crossing = _pending;
                if (crossing == null || crossing.World != ZNet.instance || !ServerEnabled()) return;
                float now = Time.realtimeSinceStartup;
                if (now < crossing.NextLoad) return;
                crossing.NextLoad = now + 0.1f;
                try
                {
                    bool spawned = false;
                    bool sourceLoaded = crossing.Peer == null ||
                        KeepTerrain(__instance, crossing.Source, ref spawned);
                    crossing.TerrainReady = KeepTerrain(__instance, crossing.Destination, ref spawned) &&
                        sourceLoaded;
                }
                catch (Exception ex) { CancelLoading(crossing, ex); }
            }

            /// <summary>
            /// An existing zone gets its m_ttl reset to 0. A missing one is poked only if none was
            /// spawned yet in this call. ready stays true only if all nine zones are loaded.
            /// </summary>
            private static bool KeepTerrain(ZoneSystem zones, Vector3 point, ref bool spawned)
            {
                Vector2s center = ZoneSystem.GetZone(point);
                bool ready = true;
                for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++)
                {
                    var zone = new Vector2s(center.x + x, center.y + y);
                    if (zones.m_zones.TryGetValue(zone, out var data)) data.m_ttl = 0f;
                    else if (!spawned) { spawned = zones.PokeLocalZone(zone); }
                    ready &= zones.IsZoneLoaded(zone);
                }
                return ready;
            }

            /// <summary>
            /// Prefix on object creation. Objects from the sectors around the destination, and
            /// around the source for a client crossing, are added to the near list so the scene
            /// creates them. Every near object is then removed from the distant list. The seen set
            /// adds each ZDO only once, and the scratch collections are emptied afterwards.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
            private static void KeepBerthObjects(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
            {
                Crossing crossing = _pending;
                if (crossing == null || crossing.World != ZNet.instance || !ServerEnabled()) return;
                var extra = crossing.BerthObjects;
                var seen = crossing.NearObjects;
                try
                {
                    seen.UnionWith(currentNearObjects);
                    if (crossing.Peer != null) KeepObjects(
                        __instance, crossing.Source, extra, seen, currentNearObjects);
                    KeepObjects(__instance, crossing.Destination, extra, seen, currentNearObjects);
                    currentDistantObjects.RemoveAll(seen.Contains);
                }
                catch (Exception ex) { CancelLoading(crossing, ex); }
                finally { extra.Clear(); seen.Clear(); }
            }

            /// <summary>
            /// Collects sector objects around the zone with SimulationDistance(1, 0, true). It
            /// keeps only those whose sector is a loaded zone and that have an instance or a valid
            /// prefab, and appends those not already seen.
            /// </summary>
            private static void KeepObjects(
                ZNetScene scene, Vector3 point, List<ZDO> extra, HashSet<ZDO> seen, List<ZDO> near)
            {
                extra.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),
                    new SimulationDistance(1, 0, true), extra, null);
                foreach (ZDO zdo in extra)
                {
                    if (!ZoneSystem.instance.m_zones.ContainsKey(zdo.GetSector())) continue;
                    if (!scene.HaveInstance(zdo) && !scene.IsPrefabZDOValid(zdo)) continue;
                    if (seen.Add(zdo)) near.Add(zdo);
                }
            }

            /// <summary>
            /// Drives the crossing every 0.1 s after the scene updates; a crossing from another
            /// session is dropped. It derives custody through ShipGateRules.HullCustody and checks
            /// the ship again: TryHull for a host crossing, requester distance and instance for a
            /// client one. It also checks that both ends are loaded, then asks LoadingStep for the
            /// step. Unless it waits or cancels, route and crew are checked once more and Settle
            /// runs. Any exception cancels.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            private static void FinishLoading(ZNetScene __instance)
            {
                Crossing crossing = _pending;
                if (crossing == null) return;
                if (crossing.World != ZNet.instance) { _pending = null; return; }
                try
                {
                    float now = Time.realtimeSinceStartup;
                    if (now < crossing.NextCheck) return;
                    crossing.NextCheck = now + 0.1f;
                    ZDO zdo = ZDOMan.instance.GetZDO(crossing.HullId);
                    bool valid = ServerEnabled() && NativeHull(zdo);
                    ShipGateRules.Custody custody = valid
                        ? ShipGateRules.HullCustody(
                            crossing.InitialOwner, zdo.GetOwner(), ZDOMan.GetSessionID(),
                            crossing.InitialOwner == ZDOMan.GetSessionID() || OwnerConnected(crossing.OwnerPeer),
                            crossing.ReleaseReceived)
                        : ShipGateRules.Custody.Lost;
                    Ship ship = null;
                    if (valid && crossing.Peer == null)
                        valid = TryHull(crossing.Rider, out ship) && ship.m_nview.GetZDO() == zdo;
                    else if (valid)
                    {
                        valid = RequesterNear(
                            crossing.Peer, crossing.Requester, zdo.GetPosition());
                        ship = __instance.FindInstance(zdo)?.GetComponent<Ship>();
                    }
                    bool loaded = valid && crossing.TerrainReady && ship != null &&
                        __instance.IsAreaReady(crossing.Source) &&
                        __instance.IsAreaReady(crossing.Destination);
                    var step = ShipGateRules.LoadingStep(
                        valid, loaded, crossing.Checkpoint, now - crossing.Started, custody,
                        crossing.LastReleaseAt);
                    if (step == ShipGateRules.CrossingStep.Wait) return;
                    // A repeated RequestRelease waits while the hull is not ready; once ready,
                    // Settle sends the request again.
                    if (step == ShipGateRules.CrossingStep.RequestRelease &&
                        crossing.ReleaseRequested && !HullReady(ship)) return;
                    // Every step except Cancel waits while a connected peer has not acknowledged
                    // its hull sync, and SaveSource also waits while a save is already running.
                    if (step != ShipGateRules.CrossingStep.Cancel &&
                        crossing.HullSyncs?.Keys.Any(OwnerConnected) == true) return;
                    if (step == ShipGateRules.CrossingStep.SaveSource && crossing.World.IsSaving()) return;
                    if (step == ShipGateRules.CrossingStep.Cancel)
                        { Cancel(crossing, CrossingNotice.Blocked); return; }
                    Route current; ShipGateRules.Berth from, to;
                    if (!HullReady(ship) ||
                        !TryRoute(ship.m_body.position, out current, out from, out to) ||
                        !crossing.Route.SameCrossing(current))
                        { Cancel(crossing, ShipGateRules.NoticeFor(ShipGateRefusal.HullMoved)); return; }
                    if (!CrewAshore(ship, crossing.Rider, crossing.Peer))
                        { Cancel(crossing, CrossingNotice.Crew); return; }
                    Settle(crossing, current, from, to, ship, step);
                }
                catch (Exception ex) { CancelLoading(crossing, ex); }
            }

            /// <summary>
            /// Stopping the network clears all crossing state, offers and indexed signs.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "StopAll")]
            private static void WorldStopped() => ClearCrossings();

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
            [HarmonyPatch(typeof(ZDOMan), "InitialAddToSector")]
            private static void IndexLoadedSign(ZDO zdo) => NoteSign(zdo);

            /// <summary>
            /// A text edit on a sign updates the index at once with the new value.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDO), "Set", new[] { typeof(int), typeof(string) })]
            private static void IndexSignText(ZDO __instance, int hash, string value)
            {
                if (hash == ZDOVars.s_text && IsSign(__instance)) NoteSign(__instance, value);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDO), "Deserialize")]
            private static void IndexDeserializedSign(ZDO __instance)
            {
                if (IsSign(__instance)) NoteSign(__instance);
            }

            /// <summary>
            /// When a zone is newly poked, every object in that zone is scanned, so signs in
            /// freshly created areas are indexed.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZoneSystem), "PokeLocalZone")]
            private static void IndexZone(Vector2s zoneID, bool __result)
            {
                if (!__result || ZDOMan.instance == null) return;
                ZoneSigns.Clear();
                ZDOMan.instance.FindSectorObjects(zoneID, new SimulationDistance(0, 0, true), ZoneSigns, null);
                for (int i = 0; i < ZoneSigns.Count; i++) NoteSign(ZoneSigns[i]);
                ZoneSigns.Clear();
            }

            /// <summary>
            /// Every destroyed ZDO id is passed to SignIndex.Unload, signs or not.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
            private static void UnloadSign(ZDOID uid)
            {
                if (!uid.IsNone()) SignIndex.Unload(new ShipGateIndex.SignId(uid.UserID, uid.ID));
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDOMan), "ResetBeforeLoad")]
            private static void ClearLoadedSigns() => ClearCrossings();

            private static bool IsSign(ZDO zdo) => zdo != null && zdo.GetPrefab() == SignPrefab;

            private static void NoteSign(ZDO zdo)
            {
                if (!IsSign(zdo)) return;
                NoteSign(zdo, zdo.GetString(ZDOVars.s_text, ""));
            }

            /// <summary>
            /// The persistent flag, text and position go to SignIndex.Set; TryRoute later reads the
            /// resulting markers.
            /// </summary>
            private static void NoteSign(ZDO zdo, string text)
            {
                if (!IsSign(zdo)) return;
                SignIndex.Set(new ShipGateIndex.SignId(zdo.m_uid.UserID, zdo.m_uid.ID),
                    zdo.Persistent, text, zdo.GetPosition());
            }

            private static void CancelLoading(Crossing crossing, Exception ex)
            {
                Core.MwLog.WarnOnce("travel.ship_gate_load", "Ship gate berth load failed: " + ex.Message);
                Cancel(crossing, CrossingNotice.Blocked);
            }
        }
    }
}
