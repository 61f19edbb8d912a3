// Ship jobs driven by the example host.
using System;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.Travel;
using CyriBex.UI;
using Object = UnityEngine.Object;
using UnityEngine;

/// <summary>
/// Runs five ship jobs in a fixed order that matters: ShipTuning builds its own object manager and
/// ships before any world exists; TransportMarkers, ShipDeck and GateCrossing call World, which
/// builds the shared world only once; ClientCrossing does not call it and uses the world, the ships
/// and the client peer left by the earlier jobs.
/// </summary>
static class ShipJobs
{
    public static void Run()
    {
        // Runs before World, so it creates its own object manager.
        ShipTuning();
        TransportMarkers();
        ShipDeck();
        GateCrossing();
        ClientCrossing();
    }

    // The world the later jobs need: objects, network, scene, zones and the minimap.
    static void World()
    {
        // Only the first call builds the world. Later calls keep the existing one, including the
        // object manager made here.
        if (ZNetScene.instance != null) return;
        // The result is not kept. Later code reaches the object manager only through
        // ZDOMan.instance.
        new ZDOMan(1);
        var world = new GameObject("world");
        // ShipDeck sets this world id to 777 for one login and then restores 4242, so both values
        // must match.
        world.AddComponent<ZNet>().m_worldUID = 4242;
        world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>(); world.AddComponent<Minimap>();
        Frames.Step();
    }

    static GameObject Spawn(string prefab, Vector3 at, params Type[] parts)
    {
        var go = new GameObject(prefab);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        foreach (Type part in parts) go.AddComponent(part);
        return go;
    }

    /// <summary>
    /// Prints only the pins that TransportMarkers.IsMarker accepts. x and z are rounded to whole
    /// metres in the invariant culture, and y is left out.
    /// </summary>
    static void PrintPins(string when)
    {
        Console.WriteLine("transport markers: " + when);
        foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            if (CyriBex.Travel.TransportMarkers.IsMarker(pin))
                Console.WriteLine(FormattableString.Invariant($"  {pin.m_name} at ({pin.m_pos.x:0}, {pin.m_pos.z:0})"));
    }

    static void TransportMarkers()
    {
        World();
        Player player = Player.m_localPlayer = Spawn("player", new Vector3(100, 30, 100), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player)).GetComponent<Player>();
        TeleportWorld home = Spawn("portal_wood", new Vector3(100, 30, 120), typeof(TeleportWorld)).GetComponent<TeleportWorld>();
        TeleportWorld plain = Spawn("portal_wood", new Vector3(140, 30, 80), typeof(TeleportWorld)).GetComponent<TeleportWorld>();
        // The tag changes through the view's RPC, as in play. The frame stepped afterwards gives
        // the plug-in a chance to react before the pins are printed.
        home.m_nview.InvokeRPC("SetTag", "Home");
        Frames.Step();
        PrintPins("two portals placed, one tagged Home");
        home.m_nview.InvokeRPC("SetTag", "Meadows");
        Frames.Step();
        PrintPins("Home retagged Meadows");

        // The helm child and its ShipControlls are created before Ship is added. The steps below
        // read ship.m_shipControlls.
        GameObject boat = Spawn("Karve", new Vector3(60, 30, 160), typeof(Rigidbody));
        new GameObject("helm").transform.SetParent(boat.transform, false);
        boat.transform.GetChild(0).gameObject.AddComponent<ShipControlls>();
        Ship ship = boat.AddComponent<Ship>();
        ship.m_nview.GetZDO().Set(TransportRules.LabelKey, "The Long Voyage Home of the Western Fjord Crew");
        // The player is attached at the helm and then stops using it, which leaves the ship at the
        // helm.
        player.m_attached = true; player.m_attachPoint = ship.m_shipControlls.transform;
        ship.m_shipControlls.OnUseStop(player);
        // The first Interact is made with the cart 1 m from the player. The second comes after the
        // cart has moved to (130, 110), and the printed step calls that state detached.
        Vagon cart = Spawn("Cart", new Vector3(101, 30, 100), typeof(Vagon)).GetComponent<Vagon>();
        cart.Interact(player, false, false);
        cart.transform.position = new Vector3(130, 30, 110);
        cart.Interact(player, false, false);
        PrintPins("ship left at the helm, cart detached");

        // The cart goes through the scene. For the untagged portal only its ZDO is destroyed, and
        // its GameObject stays.
        ZNetScene.instance.Destroy(cart.gameObject);
        ZDOMan.instance.HandleDestroyedZDO(plain.m_nview.GetZDO().m_uid);
        PrintPins("cart destroyed, untagged portal's object destroyed");

        // This needs the plug-in to have bound transport_markers as a bool. Otherwise toggle is
        // null and setting its Value throws.
        UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.TryGetEntry("Travel", "transport_markers", out ConfigEntry<bool> toggle);
        toggle.Value = false;
        PrintPins("toggle off");
        // The toggle is switched back on before cleanup, so later jobs start with markers enabled.
        toggle.Value = true;
        UnityEngine.Object.Destroy(boat); UnityEngine.Object.Destroy(home.gameObject); UnityEngine.Object.Destroy(player.gameObject);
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

    /// <summary>
    /// Returns null when the key is not bound as a float.
    /// </summary>
    static ConfigEntry<float> Slider(string key)
    {
        UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.TryGetEntry("Travel", key, out ConfigEntry<float> entry);
        return entry;
    }

    /// <summary>
    /// Uses three decimals in the invariant culture, so output does not depend on the machine's
    /// locale.
    /// </summary>
    static string Fields(Ship s) => FormattableString.Invariant(
        $"{s.name}: sail {s.m_sailForceFactor:0.000} back {s.m_backwardForce:0.000} rudder {s.m_rudderSpeed:0.000} steer {s.m_stearForce:0.000} steerVel {s.m_stearVelForceFactor:0.000}");

    static void ShipTuning()
    {
        new ZDOMan(1);
        Ship karve = SpawnShip("Karve", new Vector3(0, 30, 0), 0.05f, 0.4f, 0.5f, 0.5f, 0.1f);
        Ship longship = SpawnShip("VikingShip", new Vector3(50, 30, 0), 0.1f, 0.6f, 0.8f, 0.9f, 0.2f);
        Console.WriteLine("ship tuning: default 1x");
        Console.WriteLine("  " + Fields(karve)); Console.WriteLine("  " + Fields(longship));
        // Four changes run in this order: propulsion 150% then 80%, then steering 150% then 80%.
        // Propulsion stays at 80% while steering is tried. For example, 0.8f × 100 prints as "80".
        foreach (string key in new[] { "ship_propulsion", "ship_steering" })
            foreach (float value in new[] { 1.5f, 0.8f })
            {
                Slider(key).Value = value;
                Console.WriteLine(FormattableString.Invariant($"ship tuning: {key} {value * 100:0}%"));
                Console.WriteLine("  " + Fields(karve)); Console.WriteLine("  " + Fields(longship));
            }

        // The player is put aboard the Karve at 4.26 m/s with its hull at 73.4% of full health, so
        // the HUD line has speed and hull values to show.
        Player player = new GameObject("player").AddComponent<Player>();
        Player.m_localPlayer = player;
        karve.m_players.Add(player);
        karve.m_body.linearVelocity = new Vector3(0, 0, 4.26f);
        WearNTear hull = karve.gameObject.AddComponent<WearNTear>();
        hull.m_currentHealth = hull.m_health * 0.734f;
        Console.WriteLine("ship tuning: HUD line aboard the Karve: " + HudDock.Read("travel.ship"));

        // The longship is removed first, so the 120% change prints only the Karve.
        UnityEngine.Object.Destroy(longship.gameObject);
        Slider("ship_propulsion").Value = 1.2f;
        Console.WriteLine("ship tuning: VikingShip destroyed, ship_propulsion 120%");
        Console.WriteLine("  " + Fields(karve));

        TravelPlugin plugin = UnityEngine.Object.FindObjectOfType<TravelPlugin>();
        GameObject host = plugin.gameObject;
        // Only the plug-in component is destroyed, not its host object, so the plug-in can be
        // added back to the same host.
        UnityEngine.Object.Destroy(plugin);
        Console.WriteLine("ship tuning: after unload (stock restored)");
        Console.WriteLine("  " + Fields(karve));
        host.AddComponent<TravelPlugin>();
        // With this ConfigFile, each Value change saves the file. The re-added plug-in therefore
        // reads 120% and 80% back, and both sliders are reset to 100% here for the later jobs.
        Slider("ship_propulsion").Value = 1f; Slider("ship_steering").Value = 1f;
        UnityEngine.Object.Destroy(karve.gameObject); UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>
    /// Rounds to two decimals in the invariant culture.
    /// </summary>
    static string At(Vector3 p) => FormattableString.Invariant($"({p.x:0.00}, {p.y:0.00}, {p.z:0.00})");

    // Stands a new local player on the deck at the ship-local point, facing yaw, and saves the profile as the game does at logout.
    static PlayerProfile SaveOnDeck(Ship ship, Vector3 local, float yaw)
    {
        Player player = Player.m_localPlayer = Spawn("player", ship.transform.TransformPoint(local), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player)).GetComponent<Player>();
        player.transform.rotation = ship.transform.rotation * Quaternion.Euler(0, yaw, 0);
        // The player is counted aboard only while it is saved, then removed and destroyed. The
        // profile keeps the save data and the player's world position as the logout point.
        ship.m_players.Add(player);
        var pkg = new ZPackage();
        player.Save(pkg);
        var profile = new PlayerProfile { m_playerData = pkg.GetArray(), m_haveLogoutPoint = true, m_logoutPoint = player.transform.position };
        ship.m_players.Remove(player);
        UnityEngine.Object.Destroy(player.gameObject);
        return profile;
    }

    // A new session with the profile: the game asks for the spawn point each frame until it has one; whileWaiting runs after the first wait.
    static string Login(PlayerProfile profile, Action whileWaiting = null)
    {
        Game game = new GameObject("game").AddComponent<Game>();
        game.m_playerProfile = profile; game.m_respawnLoadDuration = 0.5f;
        int waits = 0;
        Vector3 point; bool logout;
        // There is no upper bound: the loop polls with a 0.05 s step and sleeps 50 ms until a
        // spawn point is returned.
        while (!game.FindSpawnPoint(out point, out logout, 0.05f))
        {
            // The callback is cleared after it runs, so it fires only once, after the first wait.
            waits++; whileWaiting?.Invoke(); whileWaiting = null;
            System.Threading.Thread.Sleep(50);
        }
        Player player = Player.m_localPlayer = Spawn("player", point, typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player)).GetComponent<Player>();
        player.Load(new ZPackage(profile.m_playerData));
        string text = FormattableString.Invariant($"after {waits} waits at {At(point)}, facing {player.transform.eulerAngles.y:0}°, velocity {At(player.m_body.linearVelocity)}");
        UnityEngine.Object.Destroy(player.gameObject); UnityEngine.Object.Destroy(game.gameObject);
        return text;
    }

    static void ShipDeck()
    {
        World();
        var prefab = new GameObject("Karve");
        // An inactive Karve is registered in the scene's prefab list under the boat's name, and it
        // is destroyed at the end of the job. The boat itself stays.
        prefab.SetActive(false);
        prefab.AddComponent<Ship>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        GameObject boat = Spawn("Karve", new Vector3(200, 30, 200), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Ship));
        CapsuleCollider hull = boat.GetComponent<CapsuleCollider>();
        // A capsule of radius 2 and length 10 lies along the z axis, since direction 2 is z.
        hull.radius = 2f; hull.height = 10f; hull.direction = 2;
        Ship ship = boat.GetComponent<Ship>();
        var deck = new Vector3(1f, 2f, 2f);

        PlayerProfile profile = SaveOnDeck(ship, deck, 30f);
        Console.WriteLine("ship deck: saved on the Karve's deck at " + At(profile.m_logoutPoint) + ", facing 30°");
        boat.transform.SetPositionAndRotation(new Vector3(240, 30, 230), Quaternion.Euler(0, 90, 0));
        // The ZDO gets the same position and rotation as the transform, so both agree on where the
        // ship is.
        ship.m_nview.GetZDO().SetPosition(boat.transform.position); ship.m_nview.GetZDO().SetRotation(boat.transform.rotation);
        ship.m_body.linearVelocity = boat.transform.forward * 3f;
        // With standard rotation maths, yaw 90° maps the local point (1, 2, 2) to (242, 32, 229).
        // The point printed is 0.1 above that, at (242.00, 32.10, 229.00).
        Console.WriteLine("ship deck: ship moved to " + At(boat.transform.position) + ", turned 90°, sailing 3 m/s; deck point now " + At(boat.transform.TransformPoint(deck) + boat.transform.up * 0.1f));
        Console.WriteLine("ship deck: new session restored " + Login(profile));

        // A new snapshot is saved at the moved position before the world id is changed.
        profile = SaveOnDeck(ship, deck, 30f);
        ZNet.instance.m_worldUID = 777;
        Console.WriteLine("ship deck: snapshot from another world ignored, native spawn " + Login(profile));
        ZNet.instance.m_worldUID = 4242;

        // The ship's id is captured before the session starts. The callback destroys the ship's
        // object after the first wait.
        ZDOID id = ship.m_nview.GetZDO().m_uid;
        Console.WriteLine("ship deck: ship gone while loading, native spawn " + Login(profile, () => ZDOMan.instance.HandleDestroyedZDO(id)));
        UnityEngine.Object.Destroy(prefab);
    }

    // Two signed berths of the route "Ferry", 200 apart; a ship with its rider crosses from the first to the second.
    static void GateCrossing()
    {
        // Bind returns the existing entry when ship_gates is already bound, so this only forces
        // gates on.
        Object.FindObjectsOfType<TravelPlugin>()[0].Config.Bind("Travel", "ship_gates", false).Value = true;
        World();
        ZoneSystem zones = ZoneSystem.instance;
        // Two berths are each marked by a pair of signs: berth 1 at x −5 and 5, berth 2 at x 195
        // and 205.
        Signs((-5f, "1L"), (5f, "1R"), (195f, "2L"), (205f, "2R"));
        Ship ship = Spawn<Ship>("Karve", new Vector3(0f, 29.5f, 0f));
        Player rider = Player.m_localPlayer = Spawn<Player>("Player", new Vector3(1f, 30f, 0.5f), typeof(CapsuleCollider));
        ship.m_players.Add(rider);
        // Marks the zone at the origin, where the ship and rider start, as a local zone.
        zones.PokeLocalZone(ZoneSystem.GetZone(Vector3.zero));

        Console.WriteLine($"ship gate: cross {Cross(rider)}; ship at {ship.transform.position}, rider at {rider.transform.position}");

        // The crate is placed by the second berth, at x 199.
        GameObject crate = Spawn<ItemDrop>("crate", new Vector3(199f, 30f, 1f), typeof(CapsuleCollider)).gameObject;
        Console.WriteLine($"ship gate: loose object aboard: {Cross(rider)}; ship at {ship.transform.position}");
        Object.Destroy(crate);

        // Removes the berth 1 signs (x below 50). ToList copies the matches first, so the
        // dictionary is not changed while it is being enumerated.
        foreach (ZDO sign in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPosition().x < 50f && z.GetPrefab() == "sign".GetStableHashCode()).ToList())
            ZDOMan.instance.HandleDestroyedZDO(sign.m_uid);
        Console.WriteLine($"ship gate: paired berth gone: {Cross(rider)}; ship at {ship.transform.position}");

        Object.Destroy(rider.gameObject);
    }

    static void Signs(params (float x, string label)[] signs)
    {
        // Each sign is a ZDO at (x, 30, 0) with the "sign" prefab hash. For example, (5, "1R")
        // gives the text "Ship gate: Ferry 1R".
        foreach (var (x, label) in signs)
            ZDOMan.instance.CreateNewZDO(new Vector3(x, 30f, 0f), "sign".GetStableHashCode()).Set(ZDOVars.s_text, "Ship gate: Ferry " + label);
    }

    // The same process now plays a client (peer 2) of the server (peer 1): the client on shore asks the server to
    // send the ship at the second berth back to the first; the server runs its frames for the crossing.
    static void ClientCrossing()
    {
        // Re-creates the berth 1 signs that GateCrossing removed.
        Signs((-5f, "1L"), (5f, "1R"));
        ZNet net = ZNet.instance;
        Ship ship = Object.FindObjectsOfType<Ship>()[0];
        ZNetPeer client = net.JoinAsClient(1, 2);
        // The client's reference point is on the shore by the second berth. The server's point is
        // far away at (5000, 5000).
        client.m_refPos = new Vector3(200f, 31f, 8f); net.GetPeer(1).m_refPos = new Vector3(5000f, 0f, 5000f);

        var shore = new GameObject("shore");
        shore.AddComponent<CapsuleCollider>().transform.position = new Vector3(200f, 30f, 8f);
        Player player = Player.m_localPlayer = Spawn<Player>("Player", new Vector3(200f, 31f, 8f), typeof(CapsuleCollider));
        // Links the client peer to this local player's ZDO.
        client.m_characterID = player.GetZDOID();
        CyriBex.Core.SettingsWindow.Press("ship_gate_crossing");
        KitDialog dialog = Object.FindObjectsOfType<KitDialog>().LastOrDefault();
        Console.WriteLine($"ship gate client: preview {(dialog != null ? "shown" : "missing")}");
        dialog?.GetComponentsInChildren<KitButton>().Last().Click();
        Console.WriteLine($"ship gate client: confirmed, notice {player.m_lastMessage}");
        // Frames are stepped as peer 1, the server. A null notice ends this loop (== true), while
        // Cross keeps stepping on null (!= false). Both stop after 100 steps.
        for (int i = 0; i < 100 && player.m_lastMessage?.StartsWith("Preparing") == true; i++) { ZNet.AsPeer(1, () => Frames.Step()); Thread.Sleep(30); }
        Console.WriteLine($"ship gate client: {player.m_lastMessage}; ship at {ship.transform.position}");
        // The ZNet sits on the world object, so destroying it removes the shared world.
        Object.Destroy(player.gameObject); Object.Destroy(shore); Object.Destroy(ship.gameObject); Object.Destroy(net.gameObject);
        // Sets the session id back to 1.
        ZDOMan.SetSessionID(1);
    }

    // Presses the page button, confirms the dialog and steps frames until the crossing reports; returns the last notice.
    static string Cross(Player rider)
    {
        // The notice is cleared, so the result comes only from this press.
        rider.m_lastMessage = null;
        CyriBex.Core.SettingsWindow.Press("ship_gate_crossing");
        KitDialog dialog = Object.FindObjectsOfType<KitDialog>().LastOrDefault();
        // With no dialog, returns whatever notice the press itself set, which may be null.
        if (dialog == null) return rider.m_lastMessage;
        dialog.GetComponentsInChildren<KitButton>().Last().Click();
        // Waits at most 100 frames of about 30 ms each, roughly 3 s.
        for (int i = 0; i < 100 && rider.m_lastMessage?.StartsWith("Preparing") != false; i++) { Frames.Step(); Thread.Sleep(30); }
        return rider.m_lastMessage;
    }

    /// <summary>
    /// Unlike Spawn, this version always adds a Rigidbody. The requested component is added last,
    /// after the listed parts.
    /// </summary>
    static T Spawn<T>(string prefab, Vector3 at, params Type[] parts) where T : Component
    {
        var go = new GameObject(prefab);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        foreach (Type part in parts) go.AddComponent(part);
        return go.AddComponent<T>();
    }
}
