using System;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Travel;

/// <summary>
/// Saves the local player's ship-relative position and yaw per world. On the first spawn, it waits
/// for that ship to stream in and places the player back on its deck.
/// </summary>
internal static class ShipDeck
{
    private static Login _login;
    private sealed class Login
    {
        public Game Game;
        public ShipDeckRules.Snapshot Snapshot;
        public float Started, NextCheck, NextRequest, StreamStarted;
        public bool Found, Streaming, Finished;
        public Ship Deck;
    }

    private static string Key(long world)
    {
        // Keyed by world UID, so a deck saved in one world is never restored in another.
        return "cyribex.travel.deck." + world.ToString();
    }

    public static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.travel.shipdeck");
        LedgerTrack.Patch(harmony, "travel ship deck login");
        harmony.PatchAll(typeof(Patches));
        Ledger.Add("travel ship deck login state", () => { _login = null; });
    }

    private static ShipDeckRules.Target CheckShip(Login login, float now, long world, long playerId,
        out Ship ship, out Vector3 point)
    {
        ship = null; point = default(Vector3);
        ZNetScene scene = ZNetScene.instance;
        ZDOMan zdos = ZDOMan.instance;
        if (scene == null || zdos == null || ZoneSystem.instance == null ||
            ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            return ShipDeckRules.Target.Streaming;
        ShipDeckRules.Snapshot s = login.Snapshot;
        ZDOID uid = new ZDOID(s.User, s.Ship);
        ZDO zdo = zdos.GetZDO(uid);
        if (zdo == null || zdo.OutsideZones)
        {
            // A missing object counts as authoritative only on the server, or after the ship was
            // already found once. Otherwise clients re-request it at most once per second.
            bool authoritative = zdo == null && (ZNet.instance.IsServer() || login.Found);
            if (!authoritative && now >= login.NextRequest && !ZNet.instance.IsServer() &&
                ZRoutedRpc.instance != null)
            {
                login.NextRequest = now + 1f;
                zdos.RequestZDO(uid);
            }
            return authoritative ? ShipDeckRules.Target.Unavailable : ShipDeckRules.Target.Missing;
        }
        if (!ShipDeckRules.Matches(s, world, zdo.m_uid.UserID, zdo.m_uid.ID, zdo.GetPrefab()))
            return ShipDeckRules.Target.Unavailable;
        if (!login.Found)
        {
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<Ship>() == null)
                return ShipDeckRules.Target.Unavailable;
            login.Found = true;
        }
        Vector3 position = zdo.GetPosition();
        // Moves the streaming reference onto the ship so its zones load, even while it drifts.
        ZNet.instance.SetReferencePosition(position);
        if (!login.Streaming)
        {
            login.StreamStarted = now;
            login.Streaming = true;
        }
        // Waits at least the game's respawn load duration after streaming begins.
        if (now - login.StreamStarted < login.Game.m_respawnLoadDuration)
            return ShipDeckRules.Target.Streaming;
        ZNetView view = scene.FindInstance(zdo);
        if (view == null || !view.IsValid()) return ShipDeckRules.Target.Streaming;
        ship = view.GetComponent<Ship>();
        if (ship == null || ship.m_body == null) return ShipDeckRules.Target.Unavailable;
        // The saved local point follows the ship's current position and rotation.
        point = ship.transform.TransformPoint(new Vector3(s.X, s.Y, s.Z));
        if (!ZNetScene.InActiveArea(point, position) || !scene.IsAreaReady(point))
            return ShipDeckRules.Target.Streaming;
        // An enabled ward covering the point blocks the restore unless the player created it or is
        // permitted.
        if (!HasWardAccess(point, playerId)) return ShipDeckRules.Target.Unavailable;
        RaycastHit hit;
        // The ray runs from 0.5 above the point to 1.5 below it and must hit this same ship, so
        // the player lands on its deck.
        if (!Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out hit, 2f, -1,
                QueryTriggerInteraction.Ignore) ||
            hit.collider.GetComponentInParent<Ship>() != ship)
            return ShipDeckRules.Target.Unavailable;
        // Lifts the point 0.1 along the ship's up axis.
        point += ship.transform.up * 0.1f;
        return ShipDeckRules.Target.Ready;
    }
    private static bool HasWardAccess(Vector3 point, long playerId)
    {
        foreach (PrivateArea area in PrivateArea.m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(point, 0f) &&
                (area.m_piece == null || area.m_piece.GetCreator() != playerId) &&
                !area.IsPermitted(playerId)) return false;
        return true;
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Player), "Save"), HarmonyPrefix]
        private static void Save(Player __instance)
        {
            if (__instance != Player.m_localPlayer || ZNet.instance == null) return;
            long world = ZNet.instance.GetWorldUID();
            string key = Key(world);
            string previous;
            if (__instance.m_customData.TryGetValue(key, out previous))
            {
                ShipDeckRules.Snapshot old;
                // An existing entry that can't be read is left untouched.
                if (!ShipDeckRules.TryRead(previous, out old)) return;
            }
            // Only remember an actual deck.
            Ship live = __instance.GetStandingOnShip();
            // A player attached to a ship without standing on one uses the local ship.
            if (live == null && __instance.IsAttachedToShip()) live = Ship.GetLocalShip();
            // Dead, or not on a valid ship: the entry is removed so the next login uses the normal
            // point.
            if (__instance.IsDead() || live == null || live.m_nview == null || !live.m_nview.IsValid())
            { __instance.m_customData.Remove(key); return; }
            ZDO zdo = live.m_nview.GetZDO();
            Vector3 local = live.transform.InverseTransformPoint(__instance.transform.position);
            // Only the yaw of the relative rotation is kept.
            Quaternion relative = Quaternion.Inverse(live.transform.rotation) * __instance.transform.rotation;
            var snapshot = new ShipDeckRules.Snapshot { World = world, User = zdo.m_uid.UserID,
                Ship = zdo.m_uid.ID, Prefab = zdo.GetPrefab(), X = local.x, Y = local.y,
                Z = local.z, Yaw = relative.eulerAngles.y };
            if (ShipDeckRules.Valid(snapshot))
                __instance.m_customData[key] = JsonConvert.SerializeObject(snapshot);
            else __instance.m_customData.Remove(key);
        }

        [HarmonyPatch(typeof(Game), "FindSpawnPoint"), HarmonyPrefix,
         HarmonyPriority(Priority.Last)]
        private static bool FindDeck(Game __instance, float dt, ref Vector3 point,
            ref bool usedLogoutPoint, ref bool __result, bool __runOriginal = true)
        {
            // Runs last and yields when an earlier prefix skipped the original. It only acts on a
            // first spawn that is not after death, before the local player exists, and with a
            // logout point.
            if (!__runOriginal) return false;
            if (!__instance.m_firstSpawn || __instance.m_respawnAfterDeath ||
                Player.m_localPlayer != null || ZNet.instance == null ||
                __instance.m_playerProfile == null || !__instance.m_playerProfile.HaveLogoutPoint())
                return true;
            float now = Time.realtimeSinceStartup;
            long world = ZNet.instance.GetWorldUID();
            PlayerProfile profile = __instance.m_playerProfile;
            // A new Login is made per Game instance. A missing snapshot, or one from another
            // world, finishes at once. Otherwise streaming starts around the logout point.
            if (_login == null || _login.Game != __instance)
            {
                _login = new Login { Game = __instance, Started = now };
                if (!ShipDeckProfile.TryRead(profile.m_playerData, Key(world), out _login.Snapshot) ||
                    _login.Snapshot.World != world) _login.Finished = true;
                else ZNet.instance.SetReferencePosition(profile.GetLogoutPoint());
            }
            Login login = _login;
            if (login.Finished) return true;
            float waited = now - login.Started;
            if (ShipDeckRules.TimedOut(waited))
            { login.Finished = true; return true; }
            if (now >= login.NextCheck)
            {
                // Ships are checked every 0.25 s of real time. Between checks the game keeps
                // waiting.
                login.NextCheck = now + 0.25f;
                try
                {
                Ship ship; Vector3 deckPoint;
                ShipDeckRules.Decision decision = ShipDeckRules.Resolve(
                    CheckShip(login, now, world, profile.GetPlayerID(), out ship, out deckPoint), waited);
                if (decision == ShipDeckRules.Decision.Fallback) { login.Finished = true; return true; }
                if (decision == ShipDeckRules.Decision.Restore)
                {
                    login.Finished = true; login.Deck = ship;
                    // The logout point is cleared, and the deck point is reported as the used
                    // logout point. Returning false skips the original.
                    profile.ClearLoguoutPoint(); point = deckPoint;
                    usedLogoutPoint = true; __result = true; return false;
                }
                }
                // Fail closed: apply the ordinary login point, not a blocked loading wait.
                catch (Exception) { login.Finished = true;
                    MwLog.WarnOnce("travel.ship-deck", "Ship deck restore failed. Using the normal login point."); return true; }
            }
            // While waiting, the respawn wait grows and no point is reported, so the game calls
            // again next frame.
            __instance.m_respawnWait += dt;
            point = default(Vector3); usedLogoutPoint = false; __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "Load"), HarmonyPostfix]
        private static void Load(Player __instance)
        {
            if (__instance != Player.m_localPlayer || _login == null ||
                _login.Game != Game.instance) return;
            // The login is consumed here, so it applies to only one Load.
            Login login = _login; _login = null;
            Ship ship = login.Deck;
            if (ship == null) return;
            float yaw = login.Snapshot.Yaw;
            // Rotation is the ship's current rotation plus the saved yaw. It is applied to the
            // transform, the body and the look direction.
            Quaternion world = ship.transform.rotation * Quaternion.Euler(0f, yaw, 0f);
            __instance.transform.rotation = world;
            __instance.m_body.rotation = world;
            __instance.SetLookDir(world * Vector3.forward, 0f);
            // Matching the ship's point velocity keeps the player moving with a moving ship. The
            // recorded peak air height is reset to the arrival height.
            __instance.m_body.linearVelocity = ship.m_body.GetPointVelocity(__instance.transform.position);
            __instance.m_maxAirAltitude = __instance.transform.position.y;
        }
    }
}
