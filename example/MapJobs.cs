// Map jobs driven by the example host.
using System;
using System.Linq;
using CyriBex.Core;
using CyriBex.Travel;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs four map jobs in a fixed order; each builds its own map, player and helper objects, prints
/// what it sees, and destroys them again before the next one starts.
/// </summary>
static class MapJobs
{
    public static void Run()
    {
        CrosshairPing();
        GreatDropStars();
        FullMapOverlay();
        PinCard();
    }

    // Crosshair ping: middle mouse at a rock ahead pings its face; turned to empty space, nothing is pinged.
    static void CrosshairPing()
    {
        // The chat component collects the pings, so the job reads them back from chat.m_pings.
        var chatGo = new GameObject("chat");
        Chat chat = chatGo.AddComponent<Chat>();
        Player player = Program.SpawnPlayer();
        var rock = new GameObject("rock");
        // A capsule collider gives the raycast something to hit; the rock sits 12 units along +z,
        // ahead of the freshly spawned player.
        rock.AddComponent<CapsuleCollider>();
        rock.transform.position = new Vector3(0f, 0f, 12f);

        // The key press is only seen on the next simulated frame, so every press is followed by
        // Frames.Step.
        ZInput.PressKey(KeyCode.Mouse2);
        Frames.Step();
        Console.WriteLine($"crosshair ping: looking at the rock pinged {string.Join(", ", chat.m_pings)}");
        // Turning the look direction to the left points the crosshair away from the rock, so no
        // collider lies on the ray.
        player.SetLookDir(Vector3.left);
        ZInput.PressKey(KeyCode.Mouse2);
        Frames.Step();
        // Releasing the middle button keeps the later jobs from seeing it held.
        ZInput.ReleaseKey(KeyCode.Mouse2);
        Console.WriteLine($"crosshair ping: looking at empty space, pings sent={chat.m_pings.Count} (no new ping)");
        UnityEngine.Object.Destroy(rock); UnityEngine.Object.Destroy(player.gameObject); UnityEngine.Object.Destroy(chatGo);
    }

    // Great drop stars: two announced drops show two stars on the small map; a drop whose ZDO is gone loses its star.
    static void GreatDropStars()
    {
        // The previous manager is kept in saved and put back at the end, so later jobs still see
        // it.
        ZDOMan saved = ZDOMan.instance, zdos = new ZDOMan(1);
        // Two ZDOs thousands of units apart, each standing for one announced drop.
        ZDO first = zdos.CreateNewZDO(new Vector3(2000f, 0f, -1000f), 0), second = zdos.CreateNewZDO(new Vector3(-3000f, 0f, 500f), 0);
        var mapGo = new GameObject("map");
        Minimap map = mapGo.AddComponent<Minimap>();
        // The small map image and its pin root must exist before the first frame, or there is
        // nowhere to place the stars.
        map.m_mapImageSmall = new GameObject("small map", typeof(RectTransform)).AddComponent<RawImage>();
        map.m_pinRootSmall = (RectTransform)new GameObject("small pins", typeof(RectTransform)).transform;
        // The expiry is 600 s ahead, so no announcement runs out during the few frames of this
        // job.
        double expiry = Time.realtimeSinceStartupAsDouble + 600.0;
        GreatDrops.Announce(first.m_uid, Color.yellow, expiry);
        GreatDrops.Announce(second.m_uid, Color.cyan, expiry);
        // The first uid is announced a second time in another colour; the printout expects two
        // stars, not three.
        GreatDrops.Announce(first.m_uid, Color.red, expiry);

        // Only active children are listed, so a star that is hidden but not yet destroyed does not
        // show up in the positions.
        string Stars() => string.Join(", ", map.m_pinRootSmall.Cast<Transform>()
            .Where(t => t.gameObject.activeSelf).Select(t => ((RectTransform)t).anchoredPosition));
        Frames.Step();
        Console.WriteLine($"great drops: stars at {Stars()}");
        zdos.HandleDestroyedZDO(second.m_uid);
        Frames.Step();
        Console.WriteLine($"great drops: second drop gone, stars at {Stars()}");
        GreatDrops.Clear();
        Frames.Step();
        // childCount also counts inactive children, so this checks that Clear removes the stars
        // rather than hiding them.
        Console.WriteLine($"great drops: cleared, stars left={map.m_pinRootSmall.childCount}");
        UnityEngine.Object.Destroy(mapGo); UnityEngine.Object.Destroy(map.m_mapImageSmall.gameObject); UnityEngine.Object.Destroy(map.m_pinRootSmall.gameObject);
        ZDOMan.instance = saved;
    }

    // A stand-in map with a large view: root 1920x1080, map image and pin roots inside it.
    internal static Minimap MakeMap()
    {
        var go = new GameObject("minimap");
        // The object stays inactive while the fields are wired, because Unity delays Awake on an
        // inactive object until it is activated, so the Minimap starts up with every root already
        // set.
        go.SetActive(false);
        Minimap mm = go.AddComponent<Minimap>();
        var large = new GameObject("large", typeof(RectTransform));
        ((RectTransform)large.transform).sizeDelta = new Vector2(1920f, 1080f);
        mm.m_largeRoot = large;
        mm.m_smallRoot = new GameObject("small", typeof(RectTransform));
        mm.m_mapImageLarge = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        mm.m_mapImageLarge.transform.SetParent(large.transform, false);
        mm.m_mapImageSmall = new GameObject("small map", typeof(RectTransform)).AddComponent<RawImage>();
        mm.m_mapImageSmall.transform.SetParent(mm.m_smallRoot.transform, false);
        // The pin roots are the map images themselves, so pins and cluster badges become children
        // of the images, which is where Badges and Shown look for them.
        mm.m_pinRootSmall = (RectTransform)mm.m_mapImageSmall.transform;
        mm.m_pinRootLarge = (RectTransform)mm.m_mapImageLarge.transform;
        mm.m_pinNameRootLarge = (RectTransform)new GameObject("names", typeof(RectTransform)).transform;
        mm.m_pinNameRootLarge.SetParent(mm.m_mapImageLarge.transform, false);
        go.SetActive(true);
        return mm;
    }

    /// <summary>
    /// Lists the count text of each active cluster badge on the large map, one number per cluster.
    /// </summary>
    static string Badges(Minimap mm) =>
        string.Join(",", mm.m_mapImageLarge.GetComponentsInChildren<KitButton>(false)
            .Where(b => b.gameObject.name == "CyriBex.ClusterBadge").Select(b => b.transform.Find("CountTag").GetComponentInChildren<TMPro.TextMeshProUGUI>().text));

    /// <summary>
    /// Reads the first list in the large root, even if inactive; Unity's bool test drops destroyed
    /// rows, and faint, parented, non-hairline rows with an empty Lead print as "[label meta]".
    /// </summary>
    static string PanelRows(Minimap mm) =>
        string.Join(" | ", mm.m_largeRoot.GetComponentsInChildren<KitList>(true).First().Rows.Where(r => r)
            .Select(r => r.Faint && !r.Hairline && r.Slot.parent != null && r.Lead.childCount == 0 ? $"[{r.Label} {r.Meta}]" : r.Label));

    static bool Shown(Minimap.PinData p) => p.m_uiElement != null && p.m_uiElement.gameObject.activeInHierarchy;
    /// <summary>
    /// One character per native icon type, 1 when visible, so the state can be compared before and
    /// after the overlay.
    /// </summary>
    static string Flags(Minimap mm) => string.Concat(mm.m_visibleIconTypes.Select(f => f ? '1' : '0'));

    static void FullMapOverlay()
    {
        Player player = Program.SpawnPlayer();
        Minimap mm = MakeMap();
        Frames.Step();
        // Pins come in close groups (two Icon0 about 15 apart, three Icon1 about 20 apart, two
        // Icon2 about 15 apart) plus five lone pins, so the overlay has clusters to form.
        var pins = new (float x, float z, Minimap.PinType type, string name)[] {
            (10, 10, Minimap.PinType.Icon0, "Camp A"), (25, 12, Minimap.PinType.Icon0, "Camp B"),
            (-200, 100, Minimap.PinType.Icon1, "Hall"), (-190, 110, Minimap.PinType.Icon1, "Shed"), (-180, 95, Minimap.PinType.Icon1, "Barn"),
            (300, -200, Minimap.PinType.Icon2, "Copper"), (315, -205, Minimap.PinType.Icon2, "Tin"),
            (-400, -300, Minimap.PinType.Bed, "Bed"), (400, 300, Minimap.PinType.Icon3, "Marker"),
            (150, 250, Minimap.PinType.Icon2, "Silver"), (-300, 350, Minimap.PinType.Icon0, "Ruin"), (500, -50, Minimap.PinType.Icon3, "Far"),
        };
        foreach (var p in pins) mm.AddPin(new Vector3(p.x, 0f, p.z), p.type, p.name, true, false, 0L, default);
        // Captured before the large map opens, to compare with the flags while the overlay runs
        // and after it closes.
        string native = Flags(mm);
        mm.SetMapMode(Minimap.MapMode.Large);
        // Three frames give the overlay time to build its badges and panel.
        for (int i = 0; i < 3; i++) Frames.Step();
        Console.WriteLine($"full map: open={FullMap.Active}, clusters (members)={Badges(mm)}, rows={FullMap.ListCount}");
        Console.WriteLine($"full map panel: {PanelRows(mm)}");

        // Pins visible before the filter change are kept, so the next printout can name just those
        // the filter hid.
        var shown = mm.m_pins.Where(Shown).ToList();
        FullMap.SetFilter(MapKindRules.Kind.Home, false);
        Frames.Step();
        Console.WriteLine($"full map filter Home off: pins hidden={string.Join(",", shown.Where(p => !Shown(p)).Select(p => p.m_name))}, " +
            $"clusters={Badges(mm)}, native flags {native} -> {Flags(mm)}");

        // The wheel stays at 1 for twelve frames and the zoom is printed after every four.
        ZInput.s_scroll = 1f;
        for (int step = 0; step < 3; step++) {
            for (int i = 0; i < 4; i++) Frames.Step();
            Console.WriteLine($"full map wheel in: zoom={mm.m_largeZoom:0.000}, clusters={Badges(mm)}");
        }
        float zoom = mm.m_largeZoom;
        // The pointer is put over the side panel, where a wheel turn must not change the map zoom.
        ZInput.pointerPosition = mm.m_largeRoot.GetComponentsInChildren<KitList>(true).First().GetComponentInParent<KitPanel>(true).transform.position;
        Frames.Step();
        // Both inputs are reset after the frame, so nothing leaks into the checks that follow.
        ZInput.s_scroll = 0f;
        ZInput.pointerPosition = Vector3.zero;
        Console.WriteLine($"full map wheel over the side panel: zoom kept={mm.m_largeZoom == zoom}");

        mm.SetMapMode(Minimap.MapMode.Small);
        Frames.Step();
        // Passing false finds only active lists, so an empty result means the overlay is hidden
        // once the map is small.
        Console.WriteLine($"full map closed: overlay shown={mm.m_largeRoot.GetComponentsInChildren<KitList>(false).Any()}, native flags={Flags(mm)}");
        // BepInEx returns the already bound entry for the same section and key, so setting Value
        // here drives the plug-in's own setting.
        var restyle = UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.Bind("Travel", "map_restyle", true);
        restyle.Value = false;
        Console.WriteLine($"full map restyle off: active={FullMap.Active}, native flags restored={Flags(mm)}");
        restyle.Value = true;
        // Turning the Home filter back on leaves the shared filter state as the next job expects.
        FullMap.SetFilter(MapKindRules.Kind.Home, true);
        UnityEngine.Object.Destroy(mm.gameObject);
        UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>
    /// The card is found through its "Go here" button, searching inactive objects too, so it is
    /// found even while closed.
    /// </summary>
    static KitPanel Card(Minimap mm) => mm.m_largeRoot.GetComponentsInChildren<KitButton>(true).First(b => b.Label == "Go here").GetComponentInParent<KitPanel>(true);
    static void Press(Minimap mm, string label) => Card(mm).GetComponentsInChildren<KitButton>(true).First(b => b.Label == label).Click();
    static string CardText(Minimap mm)
    {
        KitPanel card = Card(mm);
        // A closed card shows as "(closed)" instead of its stale text.
        if (!card.gameObject.activeSelf) return "(closed)";
        var head = card.Content.Find("Head").GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text;
        var buttons = card.GetComponentsInChildren<KitButton>(false).Select(b => b.Label);
        var coords = card.Content.Find("Coords").GetComponent<TMPro.TextMeshProUGUI>();
        // Coordinates are added only while their label is active; only active buttons are listed.
        return $"{head}{(coords.gameObject.activeSelf ? " / " + coords.text : "")} [{string.Join(", ", buttons)}]";
    }
    static void Click(Minimap mm, Minimap.PinData pin)
    {
        // A click is simulated as a left release with the pointer on the pin's UI element, then
        // one frame to let the card open.
        ZInput.pointerPosition = pin.m_uiElement.position;
        mm.OnMapLeftUp();
        Frames.Step();
    }

    static void PinCard()
    {
        new ZDOMan(1);
        var zones = new GameObject("zones").AddComponent<ZoneSystem>();
        Player player = Program.SpawnPlayer();
        var chat = new GameObject("chat").AddComponent<Chat>();
        Minimap mm = MakeMap();
        Frames.Step();
        Minimap.PinData camp = mm.AddPin(new Vector3(120f, 0f, 80f), Minimap.PinType.Icon0, "Camp", true, false, 0L, default);
        Minimap.PinData mine = mm.AddPin(new Vector3(-150f, 0f, -60f), Minimap.PinType.Icon2, "Copper", true, false, 0L, default);
        mm.SetMapMode(Minimap.MapMode.Large);
        for (int i = 0; i < 3; i++) Frames.Step();

        Click(mm, camp);
        Console.WriteLine($"pin card: {CardText(mm)}");
        Press(mm, "Edit");
        Card(mm).GetComponentInChildren<KitTextField>(true).Type("Camp by the lake");
        Press(mm, "Save");
        Frames.Step();
        Console.WriteLine($"pin card renamed: pin name={camp.m_name}, card={CardText(mm)}");
        Press(mm, "Track");
        Frames.Step();
        Console.WriteLine($"pin card tracked: compass={CyriBex.Core.CompassPins.Tracked?.m_name}, button={Card(mm).GetComponentsInChildren<KitButton>(false).Any(b => b.Label == "Stop tracking")}");
        Press(mm, "Ping");
        Console.WriteLine($"pin card ping: sent at {chat.m_pings.Last()}");

        Click(mm, mine);
        Press(mm, "Remove");
        Frames.Step();
        Console.WriteLine($"pin card removed: pins={mm.m_pins.Count}, card={CardText(mm)}");
        // Undo must come before PinCardRules.UndoSeconds pass.
        for (int i = 0; i < 100; i++) Frames.Step();   // 2 s, inside the undo window
        Press(mm, "Undo");
        Frames.Step();
        Console.WriteLine($"pin card undo after 2 s (window {PinCardRules.UndoSeconds} s): pins={string.Join(",", mm.m_pins.Select(p => p.m_name))}, card={CardText(mm)}");

        Click(mm, camp);
        Press(mm, "Go here");
        // Press also finds hidden buttons, so "Go here" is clicked even when travel is off; the
        // check is that nothing teleports.
        Console.WriteLine($"go here, travel off: Go shown={Card(mm).GetComponentsInChildren<KitButton>(false).Any(b => b.Label == "Go here")}, teleporting={player.IsTeleporting()}, map={mm.m_mode}");
        var travel = UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.Bind("Travel", "map_pin_travel", false);
        travel.Value = true;
        zones.m_globalKeys[GlobalKeys.NoPortals] = 0f;
        Frames.Step();
        Press(mm, "Go here");
        Console.WriteLine($"go here, travel on, portals off in world: refused with message {player.m_lastMessage}, map={mm.m_mode}");
        zones.m_globalKeys.Remove(GlobalKeys.NoPortals);
        Press(mm, "Go here");
        // Six half-second frames give the trip 3 s to finish.
        for (int i = 0; i < 6; i++) Frames.Step(0.5f);
        Console.WriteLine($"go here, travel on: player at {player.transform.position}, map={mm.m_mode}");

        mm.SetMapMode(Minimap.MapMode.Large);
        Frames.Step();
        Click(mm, camp);
        Press(mm, "Edit");
        // An empty name checks what the card shows when the pin has no name of its own.
        Card(mm).GetComponentInChildren<KitTextField>(true).Type("");
        Press(mm, "Save");
        Frames.Step();
        Console.WriteLine($"pin card empty name edit: saved (PinCardRules.Apply keeps an empty name), pin name=\"{camp.m_name}\", card shows the type's name: {CardText(mm)}");

        travel.Value = false;
        mm.SetMapMode(Minimap.MapMode.Small);
        Frames.Step();

        // Pin travel stays off; the game's cheats are switched on at its console, then off again.
        for (int i = 0; i < 40 && player.IsTeleporting(); i++) Frames.Step(0.5f);
        // Each pass turns cheats on or off, reopens the map, and clicks the Copper pin.
        foreach (bool cheats in new[] { true, false })
        {
            Terminal.m_cheat = cheats;
            Vector3 before = player.transform.position;
            mm.SetMapMode(Minimap.MapMode.Large);
            Frames.Step();
            Click(mm, mm.m_pins.First(p => p.m_name == "Copper"));
            // The button is only pressed if visible, because Press would also click a hidden one.
            bool shown = Card(mm).GetComponentsInChildren<KitButton>(false).Any(b => b.Label == "Go here");
            if (shown) Press(mm, "Go here");
            // At least six half-second frames pass, then the loop waits while a trip runs, for at
            // most 40 frames (20 s).
            for (int i = 0; i < 40 && (i < 6 || player.IsTeleporting()); i++) Frames.Step(0.5f);
            Console.WriteLine($"go here, travel off, cheats {(cheats ? "on" : "off")}: Go shown={shown}, player at {player.transform.position}, moved={player.transform.position != before}, map={mm.m_mode}");
        }
        mm.SetMapMode(Minimap.MapMode.Small);
        Frames.Step();
        // The whole object behind each component is destroyed, the player included.
        foreach (var c in new Component[] { mm, zones, chat, player }) UnityEngine.Object.Destroy(c.gameObject);
    }
}
