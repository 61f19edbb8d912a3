// Portal jobs driven by the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Travel;
using CyriBex.UI;
using UnityEngine;

static class PortalJobs
{
    public static void Run()
    {
        PortalEffects();
        QuickTrips();
        Companions();
        Travel();
        ClientTravel();
    }

    static T Part<T>(GameObject portal, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(portal.transform, false);
        return go.AddComponent<T>();
    }

    // Two portals, each with a target glow (fade, its sound and light), a fire (particles, a
    // flickering light), a swirl and a humming loop; the portal_effects slider scales them.
    static void PortalEffects()
    {
        var portals = new GameObject[2];
        for (int i = 0; i < 2; i++)
        {
            var go = portals[i] = new GameObject("portal " + (char)('A' + i));
            var glow = new GameObject("glow");
            glow.transform.SetParent(go.transform, false);
            glow.AddComponent<AudioSource>().loop = true;
            glow.AddComponent<Light>().range = 4f;
            glow.AddComponent<EffectFade>().m_baseVolume = 0.6f + i * 0.2f;
            var fire = Part<ParticleSystem>(go, "fire");
            var main = fire.main; main.startSizeMultiplier = 2f + i;
            fire.gameObject.AddComponent<Light>().range = 12f;
            fire.gameObject.AddComponent<LightFlicker>().m_baseIntensity = 1.5f;
            Part<VortexParticles>(go, "swirl").pullStrength = 3f;
            var hum = Part<AudioSource>(go, "hum"); hum.loop = true; hum.volume = 0.8f;
            go.AddComponent<TeleportWorld>();
        }
        Frames.Step();
        var amount = UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.Bind("Travel", "portal_effects", 0f);
        Console.WriteLine($"portal effects default {amount.Value}%: {Describe(portals)}");
        foreach (float percent in new[] { 20f, 20f, 0f, 100f })
        {
            amount.Value = percent;
            Console.WriteLine($"portal effects {percent}%: {Describe(portals)}");
        }
        foreach (var go in portals) UnityEngine.Object.Destroy(go);
    }

    static string Describe(GameObject[] portals) => string.Join(" | ", portals.Select(go =>
    {
        var fade = go.GetComponentInChildren<EffectFade>();
        var fire = go.transform.Find("fire").GetComponent<ParticleSystem>();
        var fireLight = fire.GetComponent<Light>();
        var swirl = go.GetComponentInChildren<VortexParticles>();
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{go.name}: glow volume {fade.m_baseVolume:0.00} light {fade.m_lightBaseIntensity:0.00} range {fade.m_light.range:0.0}, " +
            $"fire size {fire.main.startSizeMultiplier:0.00} rate {fire.emission.rateOverTimeMultiplier:0.0} light {(fireLight.enabled ? "on" : "off")} range {fireLight.range:0.0} " +
            $"flicker {fire.GetComponent<LightFlicker>().m_baseIntensity:0.00}, swirl {(swirl.effectOn ? "on" : "off")} pull {swirl.pullStrength:0.00}, " +
            $"hum {go.transform.Find("hum").GetComponent<AudioSource>().volume:0.00}, arch {go.transform.localScale.x:0.0}");
    }));

    // A portal at (10, 0, 10) sends the local player to a near and a far linked destination, with
    // quick_portals on and then off; the host keeps the streaming reference on the player.
    static void QuickTrips()
    {
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
        var hud = new GameObject("hud").AddComponent<Hud>();
        Player player = Program.SpawnPlayer("traveller");
        var go = new GameObject("portal");
        go.transform.position = new Vector3(10f, 0f, 10f);
        go.AddComponent<ZNetView>();
        var portal = go.AddComponent<TeleportWorld>();
        for (int i = 0; i < 300; i++) Step(player);
        var quick = UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.Bind("Travel", "quick_portals", true);
        foreach (bool on in new[] { true, false })
        {
            quick.Value = on;
            foreach (var (name, to) in new[] { ("near", new Vector3(20f, 0f, -10f)), ("far", new Vector3(6000f, 0f, 0f)) })
            {
                var target = ZDOMan.instance.CreateNewZDO(to, "portal_wood".GetStableHashCode());
                ZDOExtraData.SetConnection(portal.m_nview.GetZDO().m_uid, ZDOExtraData.ConnectionType.Portal, target.m_uid);
                float began = Time.time, moved = -1f, black = 0f;
                portal.Teleport(player);
                while (player.IsTeleporting() && Time.time - began < 30f)
                {
                    Step(player);
                    if (moved < 0f && player.m_placed) moved = Time.time - began;
                    black = Mathf.Max(black, hud.m_blackScreenAlpha);
                }
                Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"quick portals {(on ? "on" : "off")}, {name} trip ({Vector3.Distance(go.transform.position, to):0} m): moved after {moved:0.00} s, " +
                    $"wait used {Time.time - began:0.00} s, finished at frame {Time.frameCount}, black screen peak {black:0.00}"));
            }
        }
        quick.Value = true;
        foreach (var o in new[] { go, player.gameObject, hud.gameObject, world }) UnityEngine.Object.Destroy(o);
    }

    // One frame as the game runs it: the world streams around the player.
    static void Step(Player player)
    {
        ZNet.instance.SetReferencePosition(player.transform.position);
        Frames.Step();
    }

    // A playing server: its player steps through a portal with two tamed followers and a hitched cart;
    // a wolf that follows another player and a horse that player rides stand beside them.
    static void Companions()
    {
        var made = new List<GameObject>();
        GameObject Make(string name) { var go = new GameObject(name); made.Add(go); return go; }
        new ZDOMan(1);
        GameObject world = Make("world");
        ZNet net = world.AddComponent<ZNet>();
        ZNetScene scene = world.AddComponent<ZNetScene>();
        ZoneSystem zones = world.AddComponent<ZoneSystem>();
        int character = LayerMask.NameToLayer("character"), vehicle = LayerMask.NameToLayer("vehicle");

        // Prefabs, kept inactive as the scene keeps them.
        GameObject Prefab(string name) { GameObject p = Make(name); p.SetActive(false); scene.m_prefabs.Add(p); return p; }
        GameObject wolf = Prefab("Wolf"); wolf.AddComponent<Tameable>(); wolf.AddComponent<CapsuleCollider>();
        GameObject horse = Prefab("Horse"); horse.AddComponent<Tameable>(); horse.AddComponent<CapsuleCollider>().radius = 0.8f;
        Make("saddle").transform.SetParent(horse.transform); horse.transform.GetChild(0).gameObject.AddComponent<Sadle>();
        GameObject cartKind = Prefab("Cart"); Make("hitch").transform.SetParent(cartKind.transform, false);
        cartKind.transform.GetChild(0).localPosition = new Vector3(0f, 0.6f, 2f);
        cartKind.AddComponent<Vagon>().m_attachPoint = cartKind.transform.GetChild(0);

        // Ground at both ends, top at 0.5; the exit zone is loaded.
        foreach (float x in new[] { 0f, 200f })
        {
            GameObject ground = Make("ground"); ground.layer = LayerMask.NameToLayer("terrain");
            ground.transform.position = new Vector3(x, 0f, 0f); ground.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
        }
        ZDO exitPortal = ZDOMan.instance.CreateNewZDO(new Vector3(200f, 0f, 0f), "portal_wood".GetStableHashCode());
        zones.m_zones[ZoneSystem.GetZone(exitPortal.GetPosition())] = new ZoneSystem.ZoneData();

        ZNetView View(GameObject go, string prefab, Vector3 at)
        {
            go.transform.position = at;
            ZNetView v = go.AddComponent<ZNetView>();
            v.m_zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            return v;
        }
        GameObject playerGo = Make("player"); playerGo.layer = character;
        View(playerGo, "Player", new Vector3(0f, 1f, 0f)); playerGo.AddComponent<Rigidbody>(); playerGo.AddComponent<CapsuleCollider>();
        Player player = Player.m_localPlayer = playerGo.AddComponent<Player>();
        player.m_playerName = "Eira";

        // Another player online, standing by her horse.
        var other = new ZNetPeer(7) { m_playerName = "Brynja" };
        other.m_characterID = ZDOMan.instance.CreateNewZDO(new ZDOID(7, 1), new Vector3(4f, 1f, 4f)).m_uid;
        net.m_peers.Add(other);

        Character Animal(string name, string prefab, Vector3 at, string owner, GameObject follows)
        {
            GameObject go = Make(name); go.layer = character;
            ZNetView v = View(go, prefab, at);
            v.m_zdo.Set(ZDOVars.s_tamed, true); v.m_zdo.Set(ZDOVars.s_follow, owner);
            go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>(); go.AddComponent<Tameable>();
            go.AddComponent<MonsterAI>().m_follow = follows;
            if (prefab == "Horse") Make("saddle").transform.SetParent(go.transform);
            if (prefab == "Horse") go.transform.GetChild(0).gameObject.AddComponent<Sadle>();
            return go.AddComponent<Character>();
        }
        Character fenrir = Animal("Fenrir", "Wolf", new Vector3(2f, 1f, -1f), "Eira", playerGo);
        Character skadi = Animal("Skadi", "Wolf", new Vector3(-2f, 1f, 1f), "Eira", playerGo);
        Character stray = Animal("Grim", "Wolf", new Vector3(3f, 1f, 2f), "Brynja", null);
        Character ridden = Animal("Sleipnir", "Horse", new Vector3(4f, 1f, 4f), "Eira", playerGo);
        ridden.m_nview.GetZDO().Set(ZDOVars.s_user, 7L);

        GameObject cartGo = Make("cart"); cartGo.layer = vehicle;
        View(cartGo, "Cart", new Vector3(0f, 0.4f, -2f)); cartGo.AddComponent<Rigidbody>();
        Make("chest").transform.SetParent(cartGo.transform, false); cartGo.transform.GetChild(0).gameObject.AddComponent<Container>();
        Make("hitch").transform.SetParent(cartGo.transform, false); cartGo.transform.GetChild(1).localPosition = new Vector3(0f, 0.6f, 2f);
        Vagon cart = cartGo.AddComponent<Vagon>();
        cart.m_attachPoint = cartGo.transform.GetChild(1);
        cart.AttachTo(playerGo);

        GameObject portalGo = Make("portal");
        ZNetView portalView = View(portalGo, "portal_wood", Vector3.zero);
        ZDOExtraData.SetConnection(portalView.m_zdo.m_uid, ZDOExtraData.ConnectionType.Portal, exitPortal.m_uid);
        TeleportWorld portal = portalGo.AddComponent<TeleportWorld>();

        Frames.Step(0.1f);                                      // the plug-in's ticker registers its calls on this world
        portal.Teleport(player);
        Console.WriteLine($"companions: {player.GetPlayerName()} steps through the portal with the cart hitched={cart.IsAttached(player)}, teleporting={player.IsTeleporting()}");
        for (int i = 0; i < 300 && !(!player.IsTeleporting() && cart.IsAttached(player) && Vector3.Distance(cartGo.transform.position, player.transform.position) < 5f); i++)
            Frames.Step(0.1f);

        Vector3 exit = player.transform.position;
        Console.WriteLine($"companions: {player.GetPlayerName()} came out at {exit} (time {Time.time:0.0} s)");
        foreach (Character c in new[] { fenrir, skadi })
            Console.WriteLine($"companions: {c.name} now at {c.m_nview.GetZDO().GetPosition()}, {Vector3.Distance(c.transform.position, exit):0.00} m from {player.GetPlayerName()}");
        Console.WriteLine($"companions: cart now at {cart.m_nview.GetZDO().GetPosition()}, {Vector3.Distance(cartGo.transform.position, exit):0.00} m away, re-hitched={cart.IsAttached(player)}");

        // Why the other two stayed: the rule the plug-in applies to each animal at the entrance.
        foreach (Character c in new[] { stray, ridden })
        {
            ZDO zdo = c.m_nview.GetZDO();
            bool follows = PortalCompanionRules.Follows(zdo.IsOwner(), c.GetComponent<MonsterAI>().GetFollowTarget() == playerGo, zdo.GetString(ZDOVars.s_follow, ""), player.GetPlayerName(), 1);
            bool riding = PortalCompanionRules.Ridden(zdo.GetLong(ZDOVars.s_user, 0L), Vector3.Distance(ZDOMan.instance.GetZDO(other.m_characterID).GetPosition(), zdo.GetPosition()), c.GetComponentInChildren<Sadle>(true)?.m_maxUseRange ?? 0f);
            Console.WriteLine($"companions: {c.name} stayed at {zdo.GetPosition()}: {PortalCompanionRules.Animal(true, zdo.Persistent, c.IsTamed(), follows, riding)}");
        }

        foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        ZNet.instance = null; ZRoutedRpc.instance = null; ZNetScene.instance = null; ZoneSystem.instance = null; ZDOMan.instance = null;
        Frames.Step();
    }

    // A server with four portals: home, a tagged mine, a hut and a hall inside another player's ward.
    static Dictionary<string, TeleportWorld> PortalWorld(List<GameObject> made, out Minimap map)
    {
        GameObject Make(string name) { var go = new GameObject(name); made.Add(go); return go; }
        new ZDOMan(1);
        GameObject world = Make("world");
        world.AddComponent<ZNet>(); ZNetScene scene = world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
        Game game = world.AddComponent<Game>();
        game.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
        GameObject wardKind = Make("guard_stone"); wardKind.SetActive(false); wardKind.AddComponent<PrivateArea>().m_radius = 8f;
        scene.m_prefabs.Add(wardKind);
        map = MapJobs.MakeMap();
        made.Add(map.gameObject); made.Add(map.m_largeRoot); made.Add(map.m_smallRoot);

        var portals = new Dictionary<string, TeleportWorld>();
        foreach (var (name, at, tag) in new[] { ("home", new Vector3(0f, 0f, 0f), ""), ("mine", new Vector3(300f, 0f, 0f), "Mine"),
            ("hut", new Vector3(-500f, 0f, 200f), "Hut"), ("hall", new Vector3(0f, 0f, 900f), "Hall") })
        {
            GameObject go = Make("portal_wood"); go.transform.position = at;
            go.AddComponent<ZNetView>();
            if (tag.Length > 0) go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
            portals[name] = go.AddComponent<TeleportWorld>();
            GameObject arch = Make("trigger"); arch.transform.SetParent(go.transform, false);
            arch.AddComponent<BoxCollider>().isTrigger = true; arch.AddComponent<TeleportWorldTrigger>();
        }
        ZDO ward = ZDOMan.instance.CreateNewZDO(new Vector3(2f, 0f, 902f), "guard_stone".GetStableHashCode());
        ward.Set(ZDOVars.s_enabled, true); ward.Set(ZDOVars.s_creator, 22L);
        return portals;
    }

    static KitRow[] PickerRows(Minimap map) => map.m_largeRoot.transform.Find("CyriBex.PortalPicker").GetComponentsInChildren<KitRow>(false);
    static string Rows(Minimap map) => string.Join(", ", PickerRows(map).Select(r => $"{r.Label} {r.Meta}"));

    // The player walks into the portal's arch; a few frames pass.
    static void WalkInto(TeleportWorld portal, Player player, Action<float> step)
    {
        Frames.Enter(portal.GetComponentInChildren<Collider>(), player.GetComponent<Collider>());
        for (int i = 0; i < 3; i++) step(0.02f);
    }

    // Clicks the listed portal and steps frames until the player is through.
    static void PickRow(Minimap map, Player player, string label, Action<float> step)
    {
        player.m_lastMessage = null;
        PickerRows(map).First(r => r.Label == label).Click();
        for (int i = 0; i < 300 && (i < 3 || player.IsTeleporting()); i++) step(0.1f);
    }

    // A playing server with the portal world. The player walks into home, picks the mine on the map,
    // walks into the mine and picks the warded hall; its own calls go to its server side as routed calls.
    static void Travel()
    {
        var made = new List<GameObject>();
        GameObject Make(string name) { var go = new GameObject(name); made.Add(go); return go; }
        Dictionary<string, TeleportWorld> portals = PortalWorld(made, out Minimap map);
        Player player = Program.SpawnPlayer("Player");
        made.Add(player.gameObject); player.transform.position = new Vector3(0f, 0f, -1f);
        player.m_nview.GetZDO().Set(ZDOVars.s_playerID, 11L);

        // The server's file binding characters to accounts is corrupt (not UTF-8): it is refused whole
        // when the host's character is set, and nothing is appended to it.
        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = new Splatform.PlatformUserID("Steam", "1001");
        string bindings = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "cyribex.travel.player-bindings.v1.tsv");
        System.IO.File.WriteAllBytes(bindings, new byte[] { (byte)'7', (byte)'\t', 0xC3, 0x28, (byte)'\n' });
        ZNet.instance.SetCharacterID(player.GetZDOID());
        Console.WriteLine($"portal travel: corrupt creator file kept as it was ({System.IO.File.ReadAllBytes(bindings).Length} bytes), host not bound");
        Frames.Step();

        KitRow[] PickerRows() => PortalJobs.PickerRows(map);
        KitButton Star(KitRow row) => row.GetComponentsInChildren<KitButton>().First(b => b.Glyph == "star");
        string Rows() => PortalJobs.Rows(map);
        void Walk(string name)
        {
            WalkInto(portals[name], player, Frames.Step);
            Console.WriteLine($"portal travel: walked into {name}, map {map.m_mode}, rows: {Rows()}");
        }
        void Pick(string label) => PickRow(map, player, label, Frames.Step);
        Walk("home");
        Pick("Mine");
        Console.WriteLine($"portal travel: picked Mine, player at {player.transform.position}, map {map.m_mode}");
        Walk("mine");
        Pick("Hall");
        Console.WriteLine($"portal travel: picked Hall, refused \"{player.m_lastMessage}\", player at {player.transform.position}, map {map.m_mode}");

        // The picker stays open at the mine: a search narrows the rows, two stars mark favourites,
        // kept in the player's custom data for this world.
        void Wait(float seconds) { for (float t = 0f; t < seconds; t += 0.1f) Frames.Step(0.1f); }
        KitSearch search = map.m_largeRoot.transform.Find("CyriBex.PortalPicker").GetComponentInChildren<KitSearch>();
        search.Type("h");
        Frames.Step();
        Console.WriteLine($"portal favourites: search \"h\" leaves {Rows()}");
        search.Type("");
        foreach (string name in new[] { "Hut", "Hall" })
            Star(PickerRows().First(r => r.Label == name)).Click();
        Wait(1f);
        string Starred() => string.Join(", ", PickerRows().Where(r => Star(r).Selected).Select(r => r.Label));
        Console.WriteLine($"portal favourites: starred {Starred()}, saved {player.m_customData.Count(kv => kv.Key.Contains("portal_favorites"))} world key");
        var saved = new ZPackage();
        player.Save(saved);
        player.m_customData.Clear();
        saved.SetPos(0);
        player.Load(saved);
        Wait(4.5f);
        Console.WriteLine($"portal favourites: after the player is saved and loaded, starred {Starred()}");
        // The hut is torn down and built again at the same place with the same name: a new portal,
        // so the saved favourite no longer matches it.
        ZDOMan.instance.HandleDestroyedZDO(portals["hut"].m_nview.GetZDO().m_uid);
        GameObject rebuilt = Make("portal_wood"); rebuilt.transform.position = new Vector3(-500f, 0f, 200f);
        rebuilt.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "Hut");
        rebuilt.AddComponent<TeleportWorld>();
        Wait(4.5f);
        Console.WriteLine($"portal favourites: hut rebuilt, rows {Rows()}, starred {Starred()}");

        // An admin presses the page's "Portal management" button: the picker closes and the server's
        // listing opens; the mine is made private and handed to another account.
        CyriBex.Core.SettingsWindow.Press("portal_management");
        Frames.Step();
        KitDialog Dialog() => UnityEngine.Object.FindObjectsOfType<KitDialog>().Last();
        string Listed() => string.Join(", ", Dialog().GetComponentsInChildren<KitRow>().Select(r => $"{r.Label} ({r.Meta})"));
        Console.WriteLine($"portal management: map {map.m_mode}, listing {Listed()}");
        Dialog().GetComponentsInChildren<KitRow>().First(r => r.Label == "Mine").Click();
        string owner = portals["mine"].m_nview.GetZDO().GetString("mw.travel.portal_owner", "");
        KitDialog edit = Dialog();
        edit.GetComponentInChildren<KitSegmented>().Click((int)PortalAccess.Private);
        edit.GetComponentInChildren<KitTextField>().Type("Steam_2002");
        edit.GetComponentsInChildren<KitButton>().First(b => b.Label == "Save").Click();
        Frames.Step();
        ZDO mine = portals["mine"].m_nview.GetZDO();
        Console.WriteLine($"portal management: saved, reply \"{player.m_lastMessage}\", mine's ZDO access {(PortalAccess)mine.GetInt("mw.travel.portal_access", 0)}, " +
            $"owner changed={mine.GetString("mw.travel.portal_owner", "") != owner}");
        CyriBex.Core.SettingsWindow.Press("portal_management");
        Frames.Step();
        Console.WriteLine($"portal management: listing again {Listed()}");
        Dialog().Close();

        foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        ZNet.instance = null; ZRoutedRpc.instance = null; ZNetScene.instance = null; ZoneSystem.instance = null; ZDOMan.instance = null;
        Frames.Step();
    }

    // The same process plays a client (peer 2) of a server (peer 1) whose handshake reports travel as
    // supported. The client walks into home, picks the mine, walks into the mine and picks the warded hall;
    // its calls reach the server's side as routed calls from peer 2 and the answers come back to it.
    static void ClientTravel()
    {
        var made = new List<GameObject>();
        Dictionary<string, TeleportWorld> portals = PortalWorld(made, out Minimap map);
        ZNetPeer client = ZNet.instance.JoinAsClient(1, 2);
        CyriBex.Core.ModuleSetParity.Report("travel", CyriBex.Core.ModulePresence.Supported);

        Player player = Program.SpawnPlayer("Player");
        made.Add(player.gameObject); player.transform.position = new Vector3(0f, 0f, -1f);
        client.m_characterID = player.GetZDOID();
        // Each frame the client sends the server its reference position, the player's place.
        void Step(float dt) { client.m_refPos = player.transform.position; Frames.Step(dt); }
        Step(0.02f);
        WalkInto(portals["home"], player, Step);
        Console.WriteLine($"portal client: walked into home, map {map.m_mode}, rows: {Rows(map)}");
        PickRow(map, player, "Mine", Step);
        Console.WriteLine($"portal client: picked Mine, player at {player.transform.position}, map {map.m_mode}");
        WalkInto(portals["mine"], player, Step);
        Console.WriteLine($"portal client: walked into mine, map {map.m_mode}, rows: {Rows(map)}");
        // The hut is torn down on the server while the client's picker still lists it: the server refuses the pick.
        ZDOMan.instance.HandleDestroyedZDO(portals["hut"].m_nview.GetZDO().m_uid);
        PickRow(map, player, "Hut", Step);
        for (int i = 0; i < 10; i++) Step(0.1f);
        Console.WriteLine($"portal client: picked Hut, refused \"{player.m_lastMessage}\", player at {player.transform.position}, map {map.m_mode}, rows now: {Rows(map)}");
        // The server checks wards only on the host's own journey, so the client is sent into the warded hall.
        PickRow(map, player, "Hall", Step);
        Console.WriteLine($"portal client: picked Hall inside another player's ward, player at {player.transform.position}, map {map.m_mode}");

        CyriBex.Core.ModuleSetParity.Report("travel", CyriBex.Core.ModulePresence.Present);
        foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
        ZNet.instance = null; ZRoutedRpc.instance = null; ZNetScene.instance = null; ZoneSystem.instance = null; ZDOMan.instance = null;
        ZDOMan.SetSessionID(1);
        Frames.Step();
    }
}
