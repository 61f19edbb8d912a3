// The example host: it plays the part of the game and of BepInEx. It builds a small stand-in world,
// loads the plug-in the way the host does, drives each job from its real entry point and prints
// what came back.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CyriBex.Travel;
using HarmonyLib;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("travel-host").FullName;
        string cfg = Path.Combine(Paths.ConfigPath, TravelPlugin.Guid + ".cfg");
        File.WriteAllText(cfg, "[Travel]\nweather_bar = true\n\n[Settings]\nminimap = true\ncluster_radius = 4\n");

        var host = new GameObject("plugin host");
        host.AddComponent<TravelPlugin>();
        string saved = File.ReadAllText(cfg);
        Console.WriteLine($"start: page [Travel] saved={saved.Contains("[Travel]")}, settings={saved.Split('\n').Count(l => l.Contains(" = "))}, " +
            $"patched methods={Harmony.GetAllPatchedMethods().Count()}, weather_bar dropped={!saved.Contains("weather_bar")}, " +
            $"minimap/cluster_radius dropped={!saved.Contains("minimap") && !saved.Contains("cluster_radius")}");

        for (int i = 0; i < 5; i++) Frames.Step();
        Console.WriteLine($"frames: stepped to frame {Time.frameCount}, time {Time.time:0.00} s");

        foreach (Action job in new Action[] { MapJobs.Run, PortalJobs.Run, ShipJobs.Run, HudJobs.Run })
            job();

        UnityEngine.Object.Destroy(host);
        Console.WriteLine($"stop: patched methods left={Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Any())}");
    }

    // Spawns a player as the game does (view, body, collider) and makes it the local one.
    internal static Player SpawnPlayer(string name = "player")
    {
        var go = new GameObject(name);
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
        return Player.m_localPlayer = go.AddComponent<Player>();
    }
}
