/*
 * Puts the local player back on the ship deck they stood on at their last save. A Player.Save
 * prefix writes a JSON snapshot into the player's custom data under a per-world key. The snapshot
 * holds the ship's ZDO id and prefab, the player's ship-local position and yaw, and the world
 * logout point. On the first spawn, a Game.FindSpawnPoint prefix reads the snapshot back from the
 * raw profile bytes through ShipDeckProfile. It then polls CheckShip until ShipDeckRules.Resolve
 * chooses restore, wait or the native spawn. The shared _login state carries the chosen ship to a
 * Player.Load postfix, which sets rotation and velocity and clears that state.
 */
using System;
using System.IO;

using HarmonyLib;
using CyriBex.Core;

using UnityEngine;

namespace CyriBex.Travel
{
    // The deck save is custom data owned by cyribex.travel. It is a hint, not
    // authority. Join and the ownership request in native ZDO input is the trust
    // boundary. The custom data is only the restore target for the character data.
    internal static class ShipDeck
    {
        /// <summary>
        /// Per-login restore state shared by FindDeck and Load; created on the first FindDeck call
        /// for a Game instance and cleared by Load or by the callback registered in Init.
        /// </summary>
        static Login _login;

        /// <summary>
        /// One entry per world, so a character used in several worlds keeps a separate deck for
        /// each; world 42 gives the key "cyribex.travel.deck.42".
        /// </summary>
        static string Key(long world) => "cyribex.travel.deck." + world;

        public static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.travel.shipdeck");
            LedgerTrack.Patch(harmony, "travel ship deck login");
            harmony.PatchAll(typeof(Patches));
            // The registered callback drops any in-progress login, so the next FindDeck call
            // starts a fresh Login.
            Ledger.Add("travel ship deck login state", () => _login = null);
        }

        /// <summary>
        /// Progress of one restore attempt; all times are Time.realtimeSinceStartup seconds.
        /// </summary>
        sealed class Login
        {
            public Game Game;
            public ShipDeckRules.Snapshot Snapshot;
            /// <summary>
            /// Start of the attempt, measured against the 20 second ShipDeckRules timeout.
            /// </summary>
            public float Started;
            /// <summary>
            /// Earliest time for the next CheckShip, so polling runs at most every 0.25 seconds.
            /// </summary>
            public float NextCheck;
            /// <summary>
            /// Earliest time for the next RequestZDO, so a client asks the server for the ship at
            /// most once a second.
            /// </summary>
            public float NextRequest;
            /// <summary>
            /// Set once when the ship's position is first known; the instance is not looked for
            /// until Game.m_respawnLoadDuration has passed since then.
            /// </summary>
            public float StreamStarted;
            /// <summary>
            /// True once the prefab was verified; a null ZDO after that means the ship is gone
            /// rather than not yet received.
            /// </summary>
            public bool Found;
            public bool Streaming;
            public bool Finished;
            /// <summary>
            /// The ship chosen on Restore, handed to Load for rotation and velocity; stays null on
            /// fallback.
            /// </summary>
            public Ship Deck;
        }

        /// <summary>
        /// Returns Missing or Streaming while waiting and Unavailable when the ship cannot be used.
        /// Returns Ready with ship and point set to the world-space spawn on the deck.
        /// </summary>
        static ShipDeckRules.Target CheckShip(Login login, float now, long world, long playerId, out Ship ship, out Vector3 point)
        {
            ship = null;
            point = Vector3.zero;
            var scene = ZNetScene.instance;
            var manager = ZDOMan.instance;
            // Without a connected session and loaded scene systems nothing can be checked yet, so
            // the result is a wait rather than a failure.
            if (scene == null || manager == null || ZoneSystem.instance == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
                return ShipDeckRules.Target.Streaming;

            // A nonexistent UID is a valid answered state. A null
            // reply is not a vanish answer, because the native no-permission
            // branch still drops the requester.
            var snapshot = login.Snapshot;
            var sid = new ZDOID(snapshot.User, snapshot.Ship);
            var zdo = manager.GetZDO(sid);
            if (zdo == null || zdo.OutsideZones)
            {
                // A null ZDO counts as gone on the server, or on a client after the ship was seen
                // once; a ZDO that exists but is OutsideZones is only missing.
                bool absent = zdo == null && (ZNet.instance.IsServer() || login.Found);
                // Clients keep asking the server for the ship while it is merely missing,
                // throttled by NextRequest.
                if (!absent && now >= login.NextRequest && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                { login.NextRequest = now + 1f; manager.RequestZDO(sid); }
                return absent ? ShipDeckRules.Target.Unavailable : ShipDeckRules.Target.Missing;
            }

            // The live id and prefab must equal the snapshot, the snapshot must be for this world
            // and still pass Valid, and any mismatch ends the attempt.
            if (!ShipDeckRules.Matches(snapshot, world, zdo.m_uid.UserID, zdo.m_uid.ID, zdo.GetPrefab()))
                return ShipDeckRules.Target.Unavailable;
            if (!login.Found)
            {
                // Checked once per login: the prefab must carry a Ship component, so a ZDO with
                // the same id but another kind of object is refused.
                var deckPrefab = scene.GetPrefab(zdo.GetPrefab());
                if (deckPrefab == null || deckPrefab.GetComponent<Ship>() == null)
                    return ShipDeckRules.Target.Unavailable;
                login.Found = true;
            }

            var position = zdo.GetPosition();
            // Moves the streaming focus to the ship, so its zone and instance load even when it
            // sailed far from the logout point.
            ZNet.instance.SetReferencePosition(position);
            if (!login.Streaming) { login.StreamStarted = now; login.Streaming = true; }
            // The area around the ship gets the native respawn load duration before the instance
            // is used; with a duration of 5 seconds, checks before StreamStarted + 5 keep waiting.
            if (now - login.StreamStarted < login.Game.m_respawnLoadDuration)
                return ShipDeckRules.Target.Streaming;

            var view = scene.FindInstance(zdo);
            if (view == null || !view.IsValid())
                return ShipDeckRules.Target.Streaming;
            ship = view.GetComponent<Ship>();
            if (ship == null || ship.m_body == null)
                return ShipDeckRules.Target.Unavailable;
            // Converts the saved ship-local offset back to world space, so the spawn follows the
            // ship's current position and rotation.
            point = ship.transform.TransformPoint(new Vector3(snapshot.X, snapshot.Y, snapshot.Z));
            // Both the ship and the target point must be in the active area and the point's area
            // must be ready, otherwise the attempt keeps waiting.
            if (!ZNetScene.InActiveArea(point, position) || !scene.IsAreaReady(point))
                return ShipDeckRules.Target.Streaming;
            // The ray starts 0.5 above the point and reaches 2 down, so it must find a surface
            // within 1.5 below the point, and that collider must belong to this same ship.
            if (!HasWardAccess(point, playerId) || !Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out var hit, 2f, ~0, QueryTriggerInteraction.Ignore) || hit.collider.GetComponentInParent<Ship>() != ship)
                return ShipDeckRules.Target.Unavailable;
            // Lifts the spawn 0.1 along the ship's up axis, so the player starts just above the
            // deck surface the ray hit.
            point += ship.transform.up * 0.1f;
            return ShipDeckRules.Target.Ready;
        }

        // Private wards can block deck use, but private ships are admitted.
        static bool HasWardAccess(Vector3 point, long playerId)
        {
            // Blocks when any enabled area contains the point, the player did not create its piece
            // and is not permitted; an area with no piece counts as created by someone else.
            foreach (var area in PrivateArea.m_allAreas)
                if (area != null && area.IsEnabled() && area.IsInside(point, 0f) && (area.m_piece == null || area.m_piece.GetCreator() != playerId) && !area.IsPermitted(playerId))
                    return false;
            return true;
        }

        /// <summary>
        /// Harmony patches applied together by PatchAll in Init.
        /// </summary>
        static class Patches
        {
            // Records the player's place on the ship deck whenever the
            // local player is saved.
            [HarmonyPatch(typeof(Player), nameof(Player.Save))]
            [HarmonyPrefix]
            static void Save(Player __instance)
            {
                // Only the local player's save carries a deck, and the world id is needed for the
                // key.
                if (__instance != Player.m_localPlayer || ZNet.instance == null) return;
                var world = ZNet.instance.GetWorldUID();
                var key = Key(world);

                // Never replace data we did not parse.
                if (__instance.m_customData.TryGetValue(key, out var rawSnapshot) && !ShipDeckRules.TryRead(rawSnapshot, out _))
                    return;

                var ship = __instance.GetStandingOnShip();
                // A player attached to the ship without standing on it uses the local ship
                // instead.
                if (ship == null && __instance.IsAttachedToShip()) ship = Ship.GetLocalShip();
                // Any save made off a valid ship removes the entry, so no stale deck stays in the
                // data being saved.
                if (__instance.IsDead() || __instance.InIntro() || ship == null || ship.m_nview == null || !ship.m_nview.IsValid())
                { __instance.m_customData.Remove(key); return; }

                var zdo = ship.m_nview.GetZDO();
                var position = __instance.transform.position;
                // Position and yaw are stored relative to the ship so they still fit after the
                // ship moves; eulerAngles.y lies in 0 to 360, within the Yaw bound of Valid, and
                // pitch and roll are dropped.
                var localPosition = ship.transform.InverseTransformPoint(position);
                var localRotation = Quaternion.Inverse(ship.transform.rotation) * __instance.transform.rotation;
                // The logout fields keep the exact world position, so FindDeck can tie the
                // snapshot to the profile's logout point.
                var snapshot = new ShipDeckRules.Snapshot
                {
                    World = world,
                    User = zdo.m_uid.UserID,
                    Ship = zdo.m_uid.ID,
                    Prefab = zdo.GetPrefab(),
                    X = localPosition.x,
                    Y = localPosition.y,
                    Z = localPosition.z,
                    Yaw = localRotation.eulerAngles.y,
                    LogoutX = position.x,
                    LogoutY = position.y,
                    LogoutZ = position.z
                };
                // Valid bounds the offset to 100 on x and z and 50 on y; a snapshot with x = 120
                // is not stored and the old entry is removed.
                if (ShipDeckRules.Valid(snapshot))
                    __instance.m_customData[key] = Newtonsoft.Json.JsonConvert.SerializeObject(snapshot);
                else
                    __instance.m_customData.Remove(key);
            }

            // Holds the first spawn until the saved ship has streamed in,
            // or falls back to the native login point.
            [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            static bool FindDeck(Game __instance, float dt, ref Vector3 point, ref bool usedLogoutPoint, ref bool __result, bool __runOriginal = true)
            {
                // When an earlier prefix already skipped the original, this one skips too and
                // leaves the outputs alone.
                if (!__runOriginal) return false;
                // Trip one-shot: reconnect, death, and respawn use the native bed/start chain.
                if (!__instance.m_firstSpawn || __instance.m_respawnAfterDeath || Player.m_localPlayer != null || ZNet.instance == null || __instance.m_playerProfile == null || !__instance.m_playerProfile.HaveLogoutPoint()) return true;

                var now = Time.realtimeSinceStartup;
                var world = ZNet.instance.GetWorldUID();
                var profile = __instance.m_playerProfile;
                // A different Game instance means a new login, so state left from a previous
                // session is replaced.
                if (_login == null || _login.Game != __instance)
                {
                    // A missing or invalid profile entry, another world, or a logout point that
                    // differs from the saved one ends the attempt at once; otherwise the streaming
                    // focus moves to the logout point until the ship is located.
                    _login = new Login { Game = __instance, Started = now };
                    var logout = profile.GetLogoutPoint();
                    if (!ShipDeckProfile.TryRead(profile.m_playerData, Key(world), out _login.Snapshot) ||
                    _login.Snapshot.World != world ||
                    !ShipDeckRules.MatchesLogoutPoint(
                        _login.Snapshot,
                        logout.x,
                        logout.y,
                        logout.z))
                    { _login.Finished = true; }
                    else ZNet.instance.SetReferencePosition(logout);
                }
                var login = _login;
                if (login.Finished) return true;
                var elapsed = now - login.Started;
                // After 20 seconds the native spawn is used whatever the ship's state.
                if (ShipDeckRules.TimedOut(elapsed))
                {
                    login.Finished = true;
                    return true;
                }
                // Between checks the method falls through to the wait path below.
                if (now >= login.NextCheck)
                {
                    login.NextCheck = now + 0.25f;
                    try
                    {
                        var target = CheckShip(login, now, world, profile.GetPlayerID(), out var ship, out var deckPoint);
                        // Missing and Streaming keep waiting, while Unavailable falls back at
                        // once.
                        var decision = ShipDeckRules.Resolve(target, elapsed);
                        if (decision == ShipDeckRules.Decision.Fallback)
                        {
                            login.Finished = true;
                            return true;
                        }
                        if (decision == ShipDeckRules.Decision.Restore)
                        {
                            login.Finished = true;
                            // Load reads the ship from here to fix rotation and velocity.
                            login.Deck = ship;
                            // The deck point is returned as a logout spawn, and the profile's
                            // logout point is cleared.
                            profile.ClearLoguoutPoint();
                            point = deckPoint;
                            usedLogoutPoint = true;
                            __result = true;
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception during the check ends the attempt, warns once and uses the
                        // native spawn.
                        login.Finished = true;
                        MwLog.WarnOnce("travel.ship-deck", "Ship deck restore failed. Using the normal login point.");
                        return true;
                    }
                }
                // Wait path: advances the game's respawn wait by this frame's dt, reports no point
                // and skips the native search.
                __instance.m_respawnWait += dt;
                point = Vector3.zero;
                usedLogoutPoint = false;
                __result = false;
                return false;
            }
            // The custom data controls which ship to restore.
            // Load then fixes up the rotation. All else is native.
            [HarmonyPatch(typeof(Player), nameof(Player.Load))]
            [HarmonyPostfix]
            static void Load(Player __instance)
            {
                // Acts only after a FindDeck attempt for the current Game; clearing _login here
                // makes the fix-up run once.
                if (__instance != Player.m_localPlayer || _login == null || _login.Game != Game.instance) return;
                var login = _login;
                _login = null;
                var deck = login.Deck;
                // On fallback no deck was chosen, and the native position and rotation stand.
                if (deck == null) return;
                var yaw = login.Snapshot.Yaw;
                // The saved yaw is relative to the ship, so it is applied on top of the ship's
                // current rotation; a ship turned 90° about its up axis with a saved yaw of 30°
                // gives a facing of 120°.
                var rotation = deck.transform.rotation * Quaternion.Euler(0f, yaw, 0f);
                __instance.transform.rotation = rotation;
                __instance.m_body.rotation = rotation;
                // The look direction is set as well, so the view matches the new body rotation.
                __instance.SetLookDir(rotation * Vector3.forward);

                // Carry the deck's velocity so the player moves with the ship.
                __instance.m_body.linearVelocity = deck.m_body.GetPointVelocity(__instance.transform.position);

                // Reset the fall height so the spawn does not count as a fall.
                __instance.m_maxAirAltitude = __instance.transform.position.y;
            }
        }
    }

    // Materializes local player save data only long enough to read the travel
    // deck custom data. It never writes locally and never retains the save.
    public static class ShipDeckProfile
    {
        /// <summary>
        /// Walks the serialized player data section by section without keeping any of it and
        /// returns the snapshot stored under key in the custom data; any layout mismatch or short
        /// read gives false.
        /// </summary>
        public static bool TryRead(byte[] data, string key, out ShipDeckRules.Snapshot snapshot)
        {
            snapshot = null;
            // Inputs over 16 MiB are refused before parsing.
            if (data == null || data.Length > 16 * 1024 * 1024) return false;
            // Only IO, invalid-data, format and argument errors become false, and
            // EndOfStreamException from Skip is an IOException; other exceptions reach FindDeck's
            // catch.
            try
            {
                var package = new ZPackage(data);
                var version = (Version.PlayerData)package.ReadInt();
                // Only these two player data versions are read, because the fixed skips below
                // assume their layout.
                if (version != Version.PlayerData.NoMods && version != Version.PlayerData.PlayerModpack)
                    return false;
                Skip(package, 16);
                package.ReadString();
                Skip(package, 4);
                var itemVersion = (Version.Item)package.ReadInt();
                // Item entries have no fixed size, so each item is loaded only to advance the
                // position; an item version outside the accepted range stops the read.
                if (itemVersion < Version.Item.Trophy || itemVersion > Version.Item.NewQuality)
                    return false;
                var itemCount = package.ReadUShort();
                for (var i = 0; i < itemCount; i++) ItemDrop.ItemData.Load(package, itemVersion);
                // The remaining sections are skipped to reach the custom data.
                SkipStrings(package);
                SkipStrings(package, trailingBytes: 4);
                for (var i = 0; i < 5; i++) SkipStrings(package);
                SkipStrings(package, 2);
                package.ReadString();
                package.ReadString();
                Skip(package, 28);
                SkipStrings(package, trailingBytes: 4);
                // Any value other than 2 here means another layout, so the read is abandoned.
                if (package.ReadInt() != 2) return false;
                // Entries of 12 bytes are skipped as one block after their count is bounded.
                Skip(package, Count(package, 12) * 12);

                string raw = null;
                // Custom data entries are a key string and a value string, so each needs at least
                // 2 bytes.
                var customDataCount = Count(package, 2);
                for (var i = 0; i < customDataCount; i++)
                {
                    var storedKey = package.ReadString();
                    var value = package.ReadString();
                    // With duplicate keys the last value wins.
                    if (storedKey == key) raw = value;
                }
                // The trailing bytes must still be present, else EndOfStreamException makes the
                // read fail.
                Skip(package, 12);
                return ShipDeckRules.TryRead(raw, out snapshot);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is FormatException || ex is ArgumentException) { return false; }
        }

        /// <summary>
        /// Skips a counted list in which each entry is stringsPerEntry strings followed by
        /// trailingBytes bytes.
        /// </summary>
        static void SkipStrings(ZPackage package, int stringsPerEntry = 1, int trailingBytes = 0)
        {
            // Each string takes at least one length byte, so stringsPerEntry + trailingBytes is
            // the minimum entry size for the count bound.
            for (int count = Count(package, stringsPerEntry + trailingBytes), i = 0; i < count; i++)
            { for (var j = 0; j < stringsPerEntry; j++) package.ReadString(); Skip(package, trailingBytes); }
        }
        /// <summary>
        /// Refuses a count when that many entries of the minimum size cannot fit in the remaining
        /// bytes; with 40 bytes left and size 12, at most 3 pass.
        /// </summary>
        static int Count(ZPackage package, int minimumEntrySize)
        {
            var count = package.ReadInt();
            if (count < 0 || count > (package.Size() - package.GetPos()) / minimumEntrySize)
                throw new InvalidDataException();
            return count;
        }
        /// <summary>
        /// Moves forward without reading, and throws when fewer bytes remain.
        /// </summary>
        static void Skip(ZPackage package, int bytes)
        {
            if (bytes > package.Size() - package.GetPos()) throw new EndOfStreamException();
            package.SetPos(package.GetPos() + bytes);
        }
    }

    public static class ShipDeckRules
    {
        /// <summary>
        /// Used both by FindDeck's own timeout check and by Resolve.
        /// </summary>
        public static bool TimedOut(float elapsed) => elapsed >= 20f;

        public enum Target { Missing, Streaming, Ready, Unavailable }
        public enum Decision { Wait, Restore, Fallback }
        /// <summary>
        /// Unavailable, or an elapsed time of 20 seconds or more, gives Fallback; Ready gives
        /// Restore; Missing and Streaming give Wait.
        /// </summary>
        public static Decision Resolve(Target target, float elapsed)
        {
            if (TimedOut(elapsed) || target == Target.Unavailable) return Decision.Fallback;
            return target == Target.Ready ? Decision.Restore : Decision.Wait;
        }

        /// <summary>
        /// Stored as JSON in custom data; Valid checks Version, so an entry with another version is
        /// never restored.
        /// </summary>
        public sealed class Snapshot
        {
            public int Version = 1;
            public long World;
            public long User;
            public uint Ship;
            public int Prefab;
            public float X, Y, Z, Yaw;
            /// <summary>
            /// Nullable, so an entry without the logout fields deserializes to null and then never
            /// matches a logout point.
            /// </summary>
            public float? LogoutX, LogoutY, LogoutZ;
        }

        const float RangeMeters = 100f;

        /// <summary>
        /// Zero ids or prefab are refused; the offset must be finite, within 100 on x and z and
        /// within 50 on y, and Yaw within ±360.
        /// </summary>
        public static bool Valid(Snapshot s) => s != null
            && s.Version == 1
            && s.World != 0 && s.User != 0 && s.Ship != 0 && s.Prefab != 0
            && Finite(s.X, RangeMeters) && Finite(s.Y, 50f) && Finite(s.Z, RangeMeters) && Finite(s.Yaw, 360f);

        static bool Finite(float value, float bound) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= bound;

        public static bool Matches(Snapshot s, long world, long user, uint ship, int prefab)
            => Valid(s) && s.World == world && s.User == user && s.Ship == ship && s.Prefab == prefab;

        /// <summary>
        /// Exact float equality with no tolerance, so any drift between the saved and the profile
        /// logout point fails.
        /// </summary>
        public static bool MatchesLogoutPoint(Snapshot snapshot, float x, float y, float z)
            => snapshot != null && snapshot.LogoutX == x && snapshot.LogoutY == y && snapshot.LogoutZ == z;

        public static bool TryRead(string text, out Snapshot snapshot)
        {
            snapshot = null;
            // Empty text, or text over 4096 characters, is refused before parsing.
            if (string.IsNullOrEmpty(text) || text.Length > 4096)
                return false;
            // Malformed JSON gives false; well-formed but invalid data also gives false, though
            // snapshot may then be non-null.
            try { snapshot = Newtonsoft.Json.JsonConvert.DeserializeObject<Snapshot>(text); return Valid(snapshot); }
            catch (Newtonsoft.Json.JsonException) { return false; }
        }
    }
}
