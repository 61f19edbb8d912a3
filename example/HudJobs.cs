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
        Player player = Program.SpawnPlayer();
        player.m_lastGroundHeightmap = new GameObject("ground").AddComponent<Heightmap>();
        player.m_lastGroundHeightmap.m_paint = new Color(0f, 0f, 1f, 1f);
        float onRoad = player.GetRunSpeedFactor();
        player.m_swimming = true;
        float swimming = player.GetRunSpeedFactor();
        player.m_swimming = false; player.m_lastGroundHeightmap.m_paint = Color.black;
        Console.WriteLine($"roads: run factor on road={onRoad:0.00}, swimming={swimming:0.00}, off road={player.GetRunSpeedFactor():0.00}");
        UnityEngine.Object.Destroy(player.gameObject);
        WeatherBar();
        BedBook();
    }

    // Bed book: owned beds stay listed with pins after unloading, a destroyed one is forgotten, the book survives a save and reload.
    static void BedBook()
    {
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>();
        Minimap map = world.AddComponent<Minimap>();
        Player player = SpawnPlayer(1001);
        player.OnSpawned(); map.Start();
        Bed[] beds = { PlaceBed(new Vector3(10, 0, 0), 1001), PlaceBed(new Vector3(20, 0, 5), 1001), PlaceBed(new Vector3(300, 0, 0), 1001), PlaceBed(new Vector3(30, 0, 0), 2002) };
        Console.WriteLine($"bed book: placed 4 (3 own); {Listed(player)}");
        UnityEngine.Object.Destroy(beds[2].gameObject);
        Console.WriteLine($"bed book: far bed unloaded; {Listed(player)}");
        ZDOMan.instance.HandleDestroyedZDO(beds[1].m_nview.GetZDO().m_uid);
        Console.WriteLine($"bed book: bed at (20,0,5) destroyed; {Listed(player)}");
        var pkg = new ZPackage();
        player.Save(pkg);
        UnityEngine.Object.Destroy(player.gameObject);
        player = SpawnPlayer(1001);
        player.Load(new ZPackage(pkg.GetArray()));
        player.OnSpawned();
        Console.WriteLine($"bed book: saved and reloaded; {Listed(player)}");
        UnityEngine.Object.Destroy(player.gameObject);
        foreach (Bed bed in beds) if (bed) UnityEngine.Object.Destroy(bed.gameObject);
        UnityEngine.Object.Destroy(world);
    }

    static Player SpawnPlayer(long id)
    {
        Player player = Program.SpawnPlayer("Player");
        player.m_nview.GetZDO().Set(ZDOVars.s_playerID, id);
        return player;
    }

    // Places a bed (its view wakes with a ZDO in the scene) and gives it an owner.
    static Bed PlaceBed(Vector3 pos, long owner)
    {
        var go = new GameObject("bed");
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Bed bed = go.AddComponent<Bed>();
        bed.RPC_SetOwner(0L, owner, owner == 1001 ? "me" : "other");
        return bed;
    }

    // The beds saved in the player's data and the bed pins on the map.
    static string Listed(Player player)
    {
        string saved = string.Join(" ", player.m_customData.Values);
        int count = saved.Split("\"Id\"").Length - 1;
        var pins = Minimap.instance.m_pins.FindAll(p => p.m_type == Minimap.PinType.Bed).ConvertAll(p => $"{p.m_name} ({p.m_pos.x:0},{p.m_pos.y:0.0},{p.m_pos.z:0})");
        return $"listed={count}, pins: {string.Join(", ", pins)}";
    }

    // Weather bar: day, clock and weather in the HUD dock, 24- and 12-hour, without a weather, and gone after unload.
    static void WeatherBar()
    {
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<Hud>();
        EnvMan env = world.AddComponent<EnvMan>();
        Player player = Program.SpawnPlayer();
        Localization.instance.AddWord("msg_newday", "Day $1");
        env.m_day = 3; env.m_dayFraction = 18.5f / 24f; env.m_weather = "Rain";
        Console.WriteLine($"weather bar: 24h \"{HudDock.Read("travel.weather")}\"");
        TravelPlugin plugin = UnityEngine.Object.FindObjectOfType<TravelPlugin>();
        var clock24 = plugin.Config.Bind("Travel", "clock_24h", true);
        clock24.Value = false;
        Console.WriteLine($"weather bar: 12h \"{HudDock.Read("travel.weather")}\"");
        env.m_weather = "";
        Console.WriteLine($"weather bar: blank weather \"{HudDock.Read("travel.weather")}\"");
        clock24.Value = true;
        // Unload the plug-in as the host does, then load it again for the jobs after this one.
        GameObject host = plugin.gameObject;
        UnityEngine.Object.Destroy(plugin);
        Console.WriteLine($"weather bar: after unload line={HudDock.Read("travel.weather") ?? "(none)"}");
        host.AddComponent<TravelPlugin>();
        UnityEngine.Object.Destroy(player.gameObject); UnityEngine.Object.Destroy(world);
    }
}
