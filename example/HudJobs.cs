// HUD and world jobs driven by the example host.
using System;
using CyriBex.Core;
using CyriBex.Travel;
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
        WeatherBar();
    }

    // Weather bar: day, clock and weather in the HUD dock, 24- and 12-hour, without a weather, and gone after unload.
    static void WeatherBar()
    {
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<Hud>();
        EnvMan env = world.AddComponent<EnvMan>();
        var go = new GameObject("player");
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
        Player.m_localPlayer = go.AddComponent<Player>();
        Localization.instance.AddWord("msg_newday", "Day $1");
        env.m_day = 3; env.m_dayFraction = 18.5f / 24f; env.m_weather = "Rain";
        Console.WriteLine($"weather bar: 24h \"{HudDock.Text("travel.weather")}\"");
        TravelPlugin plugin = UnityEngine.Object.FindObjectOfType<TravelPlugin>();
        var clock24 = plugin.Config.Bind("Travel", "clock_24h", true);
        clock24.Value = false;
        Console.WriteLine($"weather bar: 12h \"{HudDock.Text("travel.weather")}\"");
        env.m_weather = "";
        Console.WriteLine($"weather bar: blank weather \"{HudDock.Text("travel.weather")}\"");
        clock24.Value = true;
        // Unload the plug-in as the host does, then load it again for the jobs after this one.
        GameObject host = plugin.gameObject;
        UnityEngine.Object.Destroy(plugin);
        Console.WriteLine($"weather bar: after unload line={HudDock.Text("travel.weather") ?? "(none)"}");
        host.AddComponent<TravelPlugin>();
        UnityEngine.Object.Destroy(go); UnityEngine.Object.Destroy(world);
    }
}
