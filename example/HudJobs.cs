// HUD and world jobs driven by the example host.
using System;
using UnityEngine;

static class HudJobs
{
    public static void Run()
    {
        // Roads: walk the local player onto a painted road and off it again.
        var go = new GameObject("player");
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
        Player player = go.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.m_lastGroundHeightmap = new GameObject("ground").AddComponent<Heightmap>();
        player.m_lastGroundHeightmap.m_paint = new Color(0f, 0f, 1f, 1f);
        float onRoad = player.GetRunSpeedFactor();
        player.m_swimming = true;
        float swimming = player.GetRunSpeedFactor();
        player.m_swimming = false; player.m_lastGroundHeightmap.m_paint = Color.black;
        Console.WriteLine($"roads: run factor on road={onRoad:0.00}, swimming={swimming:0.00}, off road={player.GetRunSpeedFactor():0.00}");
        UnityEngine.Object.Destroy(go);
    }
}
