/*
 * Host-side check that a portal trip passes ward access: the player needs access at the source
 * portal, and the exit at the destination must not lie inside an enabled ward that shuts the
 * player out. Ward prefabs from the scene are cached in static fields and rebuilt when the scene
 * or its prefab count changes; Clear empties the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>Host checks of ward access at the source portal and at the destination exit.</summary>
    internal static class PortalWards
    {
        internal static void Clear()
        {
            Wards.Clear();
            _scene = null;
        }

        /// <summary>Host check before a player may arrive: source portal access first, then destination
        /// permission.</summary>
        internal static PortalVerdict CheckLocal(ZDO source, ZDO target, Player local)
        {
            ZNetScene scene = ZNetScene.instance;
            // The source portal must be instantiated in the host's scene, otherwise SourceDenied.
            ZNetView view = scene != null ? scene.FindInstance(source) : null;
            TeleportWorld portal = view != null ? view.GetComponentInChildren<TeleportWorld>(true) : null;
            if (portal == null || local == null || !PrivateArea.CheckAccess(portal.transform.position, 0f, false, false))
                return PortalVerdict.SourceDenied;
            // The exit uses the source portal's exit distance with the target's position and
            // facing, plus one unit up.
            Vector3 exit = target.GetPosition() + target.GetRotation() * Vector3.forward * portal.m_exitDistance
                         + Vector3.up;
            return AllowsArrival(scene, exit, local.GetPlayerID()) ? PortalVerdict.Ok : PortalVerdict.TargetDenied;
        }

        /// <summary>Arrival is allowed unless an enabled ward covers the exit and the player is neither its creator
        /// nor permitted there.</summary>
        private static bool AllowsArrival(ZNetScene scene, Vector3 exit, long playerId)
        {
            ZoneSystem zone = ZoneSystem.instance;
            ZDOMan zdos = ZDOMan.instance;
            // Denies on missing systems, a zero player id or a non-finite exit.
            if (zone == null || zdos == null || playerId == 0L || !PortalRules.FinitePosition(exit.x, exit.y, exit.z)) return false;
            Dictionary<int, GameObject> prefabs = scene.m_namedPrefabs;
            // The ward cache is rebuilt when the scene or its prefab count changes.
            if (scene != _scene || prefabs.Count != _prefabCount)
            {
                Wards.Clear();
                foreach (KeyValuePair<int, GameObject> pair in prefabs)
                {
                    PrivateArea ward = pair.Value != null ? pair.Value.GetComponent<PrivateArea>() : null;
                    if (ward != null) Wards.Add(pair.Key, ward);
                }
                _scene = scene;
                _prefabCount = prefabs.Count;
            }
            List<float> radii = new List<float>(Wards.Count);
            foreach (PrivateArea ward in Wards.Values) if (ward != null) radii.Add(ward.m_radius);
            // Span is derived from the ward radii and the zone size; 0 means there is nothing to
            // search, so arrival is allowed, and a negative span denies.
            int span = PortalRules.WardSearchSpan(radii, zone.m_zoneSize);
            if (span == 0) return true;
            if (span < 0) return false;
            List<ZDO> found = new List<ZDO>();
            zdos.FindSectorObjects(ZoneSystem.GetZone(exit), new SimulationDistance(span, 0, true), found, null);
            bool checkedAny = false;
            foreach (ZDO zdo in found)
            {
                // A ward counts only if it is enabled and the exit lies strictly inside its flat
                // radius.
                if (!Wards.TryGetValue(zdo.GetPrefab(), out PrivateArea ward) || ward == null
                    || !zdo.GetBool(ZDOVars.s_enabled, false) || Utils.DistanceXZ(exit, zdo.GetPosition()) >= ward.m_radius) continue;
                checkedAny = true;
                // One covering ward that admits the player is enough; if wards A and B both cover
                // the exit and only B permits the player, arrival is allowed.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerId) return true;
                int permits = zdo.GetInt(ZDOVars.s_permitted, 0);
                // The permitted list is read up to 4096 entries.
                for (int i = 0; i < permits && i < 4096; ++i)
                    if (zdo.GetLong("pu_id" + i, 0L) == playerId) return true;
            }
            // Denied only when at least one ward covered the exit and none admitted the player.
            return !checkedAny;
        }

        /// <summary>
        /// The cache is valid for this scene and prefab count; Wards maps prefab hash to its ward
        /// component.
        /// </summary>
        private static ZNetScene _scene;
        private static int _prefabCount;
        private static readonly Dictionary<int, PrivateArea> Wards = new Dictionary<int, PrivateArea>();
    }
}
