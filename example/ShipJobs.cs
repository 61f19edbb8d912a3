// Ship jobs driven by the example host.
using System;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.Travel;
using UnityEngine;

static class ShipJobs
{
    public static void Run()
    {
        ShipTuning();
    }

    // Loads a ship as the world does: its stock values are in place before it wakes.
    static Ship SpawnShip(string prefab, Vector3 at, float sail, float backward, float rudder, float steer, float steerVel)
    {
        var go = new GameObject(prefab);
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>();
        Ship ship = go.AddComponent<Ship>();
        ship.m_sailForceFactor = sail; ship.m_backwardForce = backward;
        ship.m_rudderSpeed = rudder; ship.m_stearForce = steer; ship.m_stearVelForceFactor = steerVel;
        go.SetActive(true);
        return ship;
    }

    static ConfigEntry<float> Slider(string key)
    {
        UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.TryGetEntry("Travel", key, out ConfigEntry<float> entry);
        return entry;
    }

    static string Fields(Ship s) => FormattableString.Invariant(
        $"{s.name}: sail {s.m_sailForceFactor:0.000} back {s.m_backwardForce:0.000} rudder {s.m_rudderSpeed:0.000} steer {s.m_stearForce:0.000} steerVel {s.m_stearVelForceFactor:0.000}");

    static void ShipTuning()
    {
        new ZDOMan(1);
        Ship karve = SpawnShip("Karve", new Vector3(0, 30, 0), 0.05f, 0.4f, 0.5f, 0.5f, 0.1f);
        Ship longship = SpawnShip("VikingShip", new Vector3(50, 30, 0), 0.1f, 0.6f, 0.8f, 0.9f, 0.2f);
        Console.WriteLine("ship tuning: default 1x");
        Console.WriteLine("  " + Fields(karve)); Console.WriteLine("  " + Fields(longship));
        foreach (string key in new[] { "ship_propulsion", "ship_steering" })
            foreach (float value in new[] { 1.5f, 0.8f })
            {
                Slider(key).Value = value;
                Console.WriteLine(FormattableString.Invariant($"ship tuning: {key} {value * 100:0}%"));
                Console.WriteLine("  " + Fields(karve)); Console.WriteLine("  " + Fields(longship));
            }

        Player player = new GameObject("player").AddComponent<Player>();
        Player.m_localPlayer = player;
        karve.m_players.Add(player);
        karve.m_body.linearVelocity = new Vector3(0, 0, 4.26f);
        WearNTear hull = karve.gameObject.AddComponent<WearNTear>();
        hull.m_currentHealth = hull.m_health * 0.734f;
        Console.WriteLine("ship tuning: HUD line aboard the Karve: " + HudDock.Read("travel.ship"));

        UnityEngine.Object.Destroy(longship.gameObject);
        Slider("ship_propulsion").Value = 1.2f;
        Console.WriteLine("ship tuning: VikingShip destroyed, ship_propulsion 120%");
        Console.WriteLine("  " + Fields(karve));

        TravelPlugin plugin = UnityEngine.Object.FindObjectOfType<TravelPlugin>();
        GameObject host = plugin.gameObject;
        UnityEngine.Object.Destroy(plugin);
        Console.WriteLine("ship tuning: after unload (stock restored)");
        Console.WriteLine("  " + Fields(karve));
        host.AddComponent<TravelPlugin>();
        Slider("ship_propulsion").Value = 1f; Slider("ship_steering").Value = 1f;
        UnityEngine.Object.Destroy(karve.gameObject); UnityEngine.Object.Destroy(player.gameObject);
    }
}
