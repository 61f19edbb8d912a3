using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel;

/// <summary>Timing rules for a quick portal arrival.</summary>
public static class QuickPortalRules
{
    /// <summary>The wait scaled by distance from the shortest one up to the native one.</summary>
    public static float Wait(float distance, float shortest, float farRange, float nativeWait)
    {
        // Non-finite or negative input, or a non-positive far range or native wait, falls back to
        // the native wait.
        if (!Finite(distance) || distance < 0f || !Finite(shortest) || shortest < 0f
            || !Finite(farRange) || farRange <= 0f || !Finite(nativeWait) || nativeWait <= 0f) return nativeWait;
        // The floor is capped at the native wait, so a large shortest never lengthens the wait.
        float floor = Math.Min(shortest, nativeWait);
        // With distance 500, shortest 1, far range 1000 and native 8, the wait is 1 + 7 × 0.5 =
        // 4.5. At or beyond the far range it is the native wait.
        return floor + (nativeWait - floor) * Math.Min(distance / farRange, 1f);
    }

    /// <summary>True once zones, objects and the floor are all ready.</summary>
    public static bool CanRelease(bool zonesActive, bool objectsCreated, bool floorFound)
    {
        return zonesActive && objectsCreated && floorFound;
    }

    /// <summary>The move wait for a traveller that skips the fade; the native wait otherwise.</summary>
    public static float MoveWait(bool isTraveller, bool skipFade, float distance, float shortest, float farRange, float nativeWait)
    {
        // Scaled against 8 s, then capped. Native 5 with a scaled 6.2 gives 5.
        return isTraveller && skipFade ? Math.Min(nativeWait, Wait(distance, shortest, farRange, 8f))
            : nativeWait;
    }

    /// <summary>When the loading screen may release, counted from where the player was placed.</summary>
    public static float LoadingReleaseWait(float distance, float shortest, float farRange, float nativeWait, float placedAt)
    {
        // A placement before 2 s, or a native wait of 2 s or less, keeps the native wait.
        if (!Finite(placedAt) || placedAt < 2f || nativeWait <= 2f) return nativeWait;
        // With placement at 3, native 10 and distance 0 with shortest 1, the release is min(10, 3
        // + 1) = 4.
        return Math.Min(nativeWait, placedAt + Wait(distance, shortest, farRange, nativeWait - 2f));
    }

    public static bool CanSkipFade(bool loadedAtStart, bool zonesActive, bool objectsCreated, bool floorFound)
    {
        return loadedAtStart && CanRelease(zonesActive, objectsCreated, floorFound);
    }

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}

/// <summary>Tracks how long the player has stayed in one area.</summary>
public sealed class PortalAreaResidence
{
    bool _seen;
    int _x, _y;
    float _entered;

    /// <summary>Starts or restarts the residence when the area is entered.</summary>
    public void Observe(int x, int y, float now)
    {
        // Restarts on first sight, on a change of area, or if the clock runs backwards.
        if (!_seen || x != _x || y != _y || now < _entered)
        {
            _seen = true;
            _x = x;
            _y = y;
            _entered = now;
        }
    }

    /// <summary>Whether the area has lasted long enough since its last entry.</summary>
    public bool Settled(int x, int y, float now)
    {
        // The area counts as settled after five seconds in the same area.
        return _seen && x == _x && y == _y && now - _entered >= 5f;
    }

    /// <summary>Forgets the residence.</summary>
    public void Clear()
    {
        _seen = false;
    }
}

internal static class PortalWards
{
    /// <summary>The player may use the source portal, and the exit at the target is not warded against them.</summary>
    internal static PortalVerdict CheckLocal(ZDO source, ZDO target, Player local)
    {
        ZNetScene scene = ZNetScene.instance;
        ZNetView host = scene != null ? scene.FindInstance(source) : null;
        TeleportWorld portal = host != null ? host.GetComponentInChildren<TeleportWorld>(true) : null;
        // A source not instantiated locally, or a missing player, is denied.
        if (portal == null || local == null || !PrivateArea.CheckAccess(portal.transform.position))
            return PortalVerdict.SourceDenied;
        // Same exit formula as the departure, so the ward is tested where the player will land.
        Vector3 exit = target.GetPosition() + target.GetRotation() * Vector3.forward * portal.m_exitDistance + Vector3.up;
        if (!AllowsArrival(scene, exit, local.GetPlayerID())) return PortalVerdict.TargetDenied;
        return PortalVerdict.Ok;
    }

    static ZNetScene _scene;
    static int _prefabCount;
    private static readonly Dictionary<int, PrivateArea> Wards = new Dictionary<int, PrivateArea>();
    internal static void Clear() { Wards.Clear(); _scene = null; }

    // True when no enabled ward covers the exit, or a covering ward was placed by or permits the player.
    private static bool AllowsArrival(ZNetScene scene, Vector3 exit, long playerId)
    {
        ZoneSystem zones = ZoneSystem.instance;
        ZDOMan world = ZDOMan.instance;
        // Player id 0, missing systems or a non-finite exit deny arrival.
        if (zones == null || world == null || playerId == 0 || !PortalRules.FinitePosition(exit.x, exit.y, exit.z)) return false;
        Dictionary<int, GameObject> prefabs = scene.m_namedPrefabs;
        // The ward prototype cache is rebuilt when the scene object or its prefab count changes.
        if (!ReferenceEquals(scene, _scene) || prefabs.Count != _prefabCount)
        {
            Wards.Clear();
            foreach (KeyValuePair<int, GameObject> prototype in prefabs)
            {
                PrivateArea ward = prototype.Value != null ? prototype.Value.GetComponent<PrivateArea>() : null;
                if (ward != null) Wards.Add(prototype.Key, ward);
            }
            _scene = scene;
            _prefabCount = prefabs.Count;
        }
        List<float> radii = new List<float>(Wards.Count);
        foreach (PrivateArea ward in Wards.Values) if (ward != null) radii.Add(ward.m_radius);
        int searchSpan = PortalRules.WardSearchSpan(radii, zones.m_zoneSize);
        // A span of 0 allows arrival with no search. A negative span denies it.
        if (searchSpan <= 0) return searchSpan == 0;
        List<ZDO> nearby = new List<ZDO>();
        world.FindSectorObjects(ZoneSystem.GetZone(exit), new SimulationDistance(searchSpan, 0, true), nearby);
        bool covered = false;
        foreach (ZDO zdo in nearby)
        {
            PrivateArea ward;
            // Only enabled wards of a known prefab whose radius strictly reaches the exit count.
            if (!Wards.TryGetValue(zdo.GetPrefab(), out ward) || ward == null || !zdo.GetBool(ZDOVars.s_enabled, false)
                || Utils.DistanceXZ(exit, zdo.GetPosition()) >= ward.m_radius) continue;
            covered = true;
            if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerId) return true;
            int count = zdo.GetInt(ZDOVars.s_permitted, 0);
            // The stored count is capped at 4096 reads.
            for (int i = 0; i < count && i < 4096; i++) if (zdo.GetLong("pu_id" + i.ToString(), 0L) == playerId) return true;
        }
        // A covering ward that neither was placed by nor permits the player denies arrival.
        return !covered;
    }
}
