/*
 * Keeps a per-world list of beds owned by the local player, stored as JSON in that player's custom
 * data, and shows each one as a bed pin on the minimap. Harmony hooks feed it. Bed wake-up, hover
 * and owner changes call Observe, which records or forgets one bed. Player spawn and map-mode
 * changes run Reconcile, which drops entries near the player whose bed is shown to be gone. The
 * player spawn hook must set the player and load the list first, since Observe and Reconcile do
 * nothing while no player is set. Entries use a stable object token as their id when one exists,
 * and older position-only entries are swapped for tokened ones during reconciliation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>
    /// Owned bed spawns remain listed after their Bed instance unloads.  Records therefore
    /// carry only plain data, not Minimap types.  Beds that are shown to be gone are
    /// forgotten; beds that are merely far away are kept.
    /// </summary>
    internal static class BedBook
    {
        /// <summary>
        /// Known owned beds keyed by id, either "token:&lt;number&gt;" or a legacy id; this is the
        /// set Save writes, and Observe caps it at 128 entries.
        /// </summary>
        private static readonly Dictionary<string, BedBookRules.Entry> Beds =
            new Dictionary<string, BedBookRules.Entry>();

        /// <summary>
        /// Minimap pins with the same keys as Beds; Forget and Clear remove them together with
        /// their entries.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins =
            new Dictionary<string, Minimap.PinData>();

        /// <summary>
        /// Bed components currently in the scene, keyed by network view so the ZNetView.OnDestroy
        /// hook can drop them; Reconcile scans these to decide which stored beds are present.
        /// </summary>
        private static readonly Dictionary<ZNetView, Bed> Loaded = new Dictionary<ZNetView, Bed>();
        /// <summary>
        /// Null until the local player spawns; Owned calls into it, so callers check it first.
        /// </summary>
        private static Player _player;
        /// <summary>
        /// Custom-data key that includes the world UID, so each world keeps its own list on the
        /// same player.
        /// </summary>
        private static string _key;
        /// <summary>
        /// Set when the stored text fails to parse, so Save leaves that text in custom data instead
        /// of overwriting it with the in-memory list.
        /// </summary>
        private static bool _readOnly;

        public static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.travel.beds");
            LedgerTrack.Patch(harmony, "travel bed book");
            harmony.PatchAll(typeof(Patches));
            // Leave is handed to the ledger as this component's state reset, the same reset the
            // StopAll hook performs.
            Ledger.Add("travel bed book state", Leave);
        }

        /// <summary>
        /// Unlike Clear, this also empties Loaded, so a player or world change inside a session
        /// still knows the beds already in the scene.
        /// </summary>
        private static void Leave()
        {
            Clear();
            Loaded.Clear();
        }

        /// <summary>
        /// Removes pins from the map and drops entries, player and key without saving, so the
        /// stored list stays as it was; the read-only flag is reset for the next load.
        /// </summary>
        private static void Clear()
        {
            Minimap map = Minimap.instance;
            foreach (Minimap.PinData pin in Pins.Values)
            {
                FullMap.ReleaseIfTracked(pin);
                if (map != null)
                {
                    map.RemovePin(pin);
                }
            }
            Pins.Clear();
            Beds.Clear();
            _player = null;
            _key = null;
            _readOnly = false;
        }

        private static void Save()
        {
            // The whole dictionary is rewritten as one JSON array under the world key.
            if (_player != null && _key != null && !_readOnly)
            {
                _player.m_customData[_key] = JsonConvert.SerializeObject(
                    new List<BedBookRules.Entry>(Beds.Values));
            }
        }

        private static void Show(string id)
        {
            Minimap map = Minimap.instance;
            // An id is never pinned twice; with no minimap yet, the MapReady hook shows the pins
            // later.
            if (map == null || Pins.ContainsKey(id))
            {
                return;
            }
            // Callers pass only ids already present in Beds, so this lookup does not miss.
            BedBookRules.Entry entry = Beds[id];
            Pins[id] = map.AddPin(new Vector3(entry.X, entry.Y, entry.Z),
                Minimap.PinType.Bed, Lang.T("travel.owned_bed", "Owned bed"),
                false, false, 0L, default(Splatform.PlatformUserID));
        }

        /// <summary>
        /// Unknown ids return quietly; save is false when a caller forgets several entries and
        /// saves once afterwards.
        /// </summary>
        private static void Forget(string id, bool save = true)
        {
            if (!Beds.Remove(id))
            {
                return;
            }
            Minimap.PinData pin;
            if (Pins.TryGetValue(id, out pin))
            {
                FullMap.ReleaseIfTracked(pin);
                if (Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(pin);
                }
                Pins.Remove(id);
            }
            if (save)
            {
                Save();
            }
        }

        private static bool Owned(Bed bed)
        {
            return bed != null && bed.m_nview != null && bed.m_nview.IsValid()
                && bed.GetOwner() == _player.GetPlayerID();
        }

        /// <summary>
        /// Returns the id of an owned bed after making sure it is recorded, or null when the bed is
        /// unusable, not owned, or has no token yet; in reconcile mode it also replaces legacy
        /// point entries at the same spawn point.
        /// </summary>
        private static string Observe(Bed bed, bool reconcile = false)
        {
            if (_player == null || bed == null || bed.m_nview == null || !bed.m_nview.IsValid())
            {
                return null;
            }
            var zdo = bed.m_nview.GetZDO();
            long token = StableObjectId.Read(zdo);
            string id = BedBookRules.Identity(token);
            // A bed with another owner drops its tokened entry; an untokened bed has a null id
            // here, so nothing is forgotten.
            if (!Owned(bed))
            {
                if (id != null)
                {
                    Forget(id);
                }
                return null;
            }
            // Only the ZDO owner can assign a token. Other peers request one only during
            // reconciliation and only within 10 units (100 is the squared distance), and the bed
            // stays unrecorded until a token can be read.
            if (token == 0L)
            {
                if (zdo.IsOwner())
                {
                    token = StableObjectId.Ensure(zdo);
                }
                else if (reconcile)
                {
                    Vector3 delta = _player.transform.position - zdo.GetPosition();
                    if (delta.sqrMagnitude <= 100f)
                    {
                        StableObjectId.Request(zdo);
                    }
                }
                id = BedBookRules.Identity(token);
                if (id == null)
                {
                    return null;
                }
            }
            Vector3 pos = bed.GetSpawnPoint();
            // Outside reconciliation a known id stops here, so repeated hover calls skip the
            // legacy scan.
            if (!reconcile && Beds.ContainsKey(id))
            {
                return id;
            }
            // Legacy entries sitting on this spawn point are the candidates to be replaced by the
            // tokened id.
            BedBookRules.Entry[] old = Beds.Values.Where(e => BedBookRules.LegacyMatch(e, pos.x, pos.y, pos.z)).ToArray();
            foreach (BedBookRules.Entry entry in old)
            {
                // Replacement waits unless this is reconciliation in a loaded area with no other
                // loaded owned bed on the same spawn point; in every other case the legacy entry
                // stays and this bed is not added, so one place never gets two entries.
                if (!reconcile || !ZNetScene.instance.IsAreaReady(pos) ||
                    Loaded.Values.Any(other => other != bed && Owned(other) && Matches(entry, other)))
                {
                    return id;
                }
            }
            // Each legacy entry is removed without saving; one save follows below.
            foreach (BedBookRules.Entry entry in old)
            {
                Forget(entry.Id, false);
            }
            // At 128 entries a new bed is not added, but any legacy entries removed above still
            // have to be saved.
            if (Beds.ContainsKey(id) || Beds.Count >= 128)
            {
                if (old.Length != 0)
                {
                    Save();
                }
                return id;
            }
            // For example, token 42 with a spawn point at (10, 30, -5) is stored as Id "token:42"
            // with those coordinates.
            Beds[id] = new BedBookRules.Entry { Id = id, X = pos.x, Y = pos.y, Z = pos.z };
            Show(id);
            Save();
            return id;
        }

        private static bool Matches(BedBookRules.Entry entry, Bed bed)
        {
            Vector3 pos = bed.GetSpawnPoint();
            return BedBookRules.SamePoint(entry, pos.x, pos.y, pos.z);
        }

        /// <summary>
        /// Refreshes every loaded bed first, then walks a copy of Beds, because Forget edits the
        /// dictionary during the loop.
        /// </summary>
        private static void Reconcile()
        {
            if (_player == null || ZNetScene.instance == null)
            {
                return;
            }
            var owned = new HashSet<string>();
            foreach (Bed bed in Loaded.Values)
            {
                string id = Observe(bed, true);
                if (id != null)
                {
                    owned.Add(id);
                }
            }
            foreach (KeyValuePair<string, BedBookRules.Entry> pair in new List<KeyValuePair<string, BedBookRules.Entry>>(Beds))
            {
                BedBookRules.Entry entry = pair.Value;
                var center = new Vector3(entry.X, entry.Y, entry.Z);
                // Only entries within 100 units (10000 squared) in a ready area are checked, since
                // absence can only be seen there; beds confirmed in the first pass are skipped.
                if ((_player.transform.position - center).sqrMagnitude >= 10000f ||
                    !ZNetScene.instance.IsAreaReady(center) || owned.Contains(pair.Key))
                {
                    continue;
                }
                long token;
                // A tokened entry goes only when StableObjectId can prove its object absent; an
                // object that is merely unloaded keeps its entry.
                if (BedBookRules.TryToken(pair.Key, out token))
                {
                    if (StableObjectId.CanProveAbsent(token))
                    {
                        Forget(pair.Key);
                    }
                    continue;
                }
                // Legacy entries have no token, so one is dropped only when no loaded owned bed
                // sits on its spawn point.
                if (!Loaded.Values.Any(bed => Owned(bed) && Matches(entry, bed)))
                {
                    Forget(pair.Key);
                }
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPostfix]
            private static void Spawn(Player __instance)
            {
                // Only the local player's spawn loads the list, and the world UID needs ZNet.
                if (__instance != Player.m_localPlayer || ZNet.instance == null)
                {
                    return;
                }
                string key = "cyribex.travel.beds." + ZNet.instance.GetWorldUID();
                // Respawning in the same world keeps the in-memory list; a new player or world
                // clears it and reloads from that player's custom data.
                if (_player != __instance || _key != key)
                {
                    BedBook.Clear();
                    _player = __instance;
                    _key = key;
                    string text;
                    if (_player.m_customData.TryGetValue(key, out text))
                    {
                        List<BedBookRules.Entry> entries;
                        // A list that fails any check is rejected whole.
                        if (BedBookRules.TryRead(text, out entries))
                        {
                            foreach (BedBookRules.Entry entry in entries)
                            {
                                Beds[entry.Id] = entry;
                            }
                        }
                        else
                        {
                            _readOnly = true;
                            MwLog.Warn("travel: preserving unreadable bed list");
                        }
                    }
                }
                // Reconciliation runs before the pins are shown, so entries it forgets never get a
                // pin.
                Reconcile();
                foreach (string id in Beds.Keys)
                {
                    Show(id);
                }
            }

            [HarmonyPatch(typeof(Bed), "Awake")]
            [HarmonyPostfix]
            private static void Awake(Bed __instance)
            {
                if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return;
                }
                // Registered before Observe so that later reconciliation finds this bed in Loaded.
                Loaded[__instance.m_nview] = __instance;
                Observe(__instance, false);
            }

            [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
            [HarmonyPrefix]
            private static void Unloaded(ZNetView __instance)
            {
                // This hook fires for every network view, not only beds, so the removal is keyed
                // by view.
                Loaded.Remove(__instance);
            }

            [HarmonyPatch(typeof(Bed), "RPC_SetOwner")]
            [HarmonyPostfix]
            private static void Owner(Bed __instance)
            {
                // When this peer owns the ZDO and the bed now has an owner, a token is assigned at
                // once so that Observe can record the bed.
                if (__instance.m_nview != null && __instance.m_nview.IsOwner() &&
                    __instance.GetOwner() != 0L)
                {
                    StableObjectId.Ensure(__instance.m_nview.GetZDO());
                }
                Observe(__instance, false);
            }

            [HarmonyPatch(typeof(Bed), "GetHoverText")]
            [HarmonyPostfix]
            private static void Seen(Bed __instance)
            {
                // Hover text is requested often; Observe's early return for known ids keeps this
                // call cheap.
                Observe(__instance, false);
            }

            [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
            [HarmonyPostfix]
            private static void Destroyed(ZDO zdo)
            {
                // With no entries there is nothing to forget, so reading the token is skipped.
                if (Beds.Count == 0)
                {
                    return;
                }
                // Untokened objects give a null id and are ignored; legacy entries are left to
                // Reconcile.
                string id = BedBookRules.Identity(StableObjectId.Read(zdo));
                if (id != null)
                {
                    Forget(id);
                }
            }

            [HarmonyPatch(typeof(Player), "Save")]
            [HarmonyPrefix]
            private static void Saving(Player __instance)
            {
                // Prefix, so the list is in custom data before the player's own save reads it.
                if (__instance == _player)
                {
                    Save();
                }
            }

            [HarmonyPatch(typeof(Minimap), "Start")]
            [HarmonyPostfix]
            private static void MapReady()
            {
                // Entries loaded before the minimap existed get their pins once the map starts.
                foreach (string id in Beds.Keys)
                {
                    Show(id);
                }
            }

            [HarmonyPatch(typeof(Minimap), "SetMapMode")]
            [HarmonyPostfix]
            private static void MapOpened()
            {
                Reconcile();
            }

            [HarmonyPatch(typeof(ZNet), "StopAll")]
            [HarmonyPrefix]
            private static void Leaving()
            {
                // Runs before StopAll and empties the lists and pins without saving.
                Leave();
            }
        }
    }
}
