/*
 * Tests the restyled large map and its pin card, plus the rule classes behind them. MakeMap builds
 * a minimal Minimap whose large view is 1920x1080 and adds pins. OpenMap adds the plug-in host and
 * a local player with Chat and ZoneSystem, and opens that map in large mode. Click selects a pin
 * through the map's own left-click handler, and Card, Button and CardName read the pin card the
 * plug-in draws. Tests that use OpenMap dispose the host themselves and call Drop, which destroys
 * the objects and clears the static map and player; the last five tests call the rule classes
 * without any scene.
 */
using System.Linq;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FullMapTests
{
    /// <summary>A stand-in map with a 1920x1080 large view and pins at the given x/z.</summary>
    internal static Minimap MakeMap(params (float x, float z, Minimap.PinType type, string name)[] pins)
    {
        var go = new GameObject("minimap");
        // Kept inactive while its fields are wired, because Unity runs Awake of a component added
        // to an inactive object only once the object is activated.
        go.SetActive(false);
        Minimap mm = go.AddComponent<Minimap>();
        mm.m_largeRoot = new GameObject("large", typeof(RectTransform));
        ((RectTransform)mm.m_largeRoot.transform).sizeDelta = new Vector2(1920f, 1080f);
        mm.m_smallRoot = new GameObject("small", typeof(RectTransform));
        mm.m_mapImageLarge = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        mm.m_mapImageLarge.transform.SetParent(mm.m_largeRoot.transform, false);
        mm.m_mapImageSmall = new GameObject("small map", typeof(RectTransform)).AddComponent<RawImage>();
        mm.m_pinRootLarge = mm.m_mapImageLarge.rectTransform;
        mm.m_pinRootSmall = mm.m_mapImageSmall.rectTransform;
        go.SetActive(true);
        // One frame runs on the active map before any pin is added.
        Frames.Step();
        foreach (var p in pins) mm.AddPin(new Vector3(p.x, 0f, p.z), p.type, p.name, true, false, 0L, default);
        return mm;
    }

    internal static void Drop(Minimap mm, Player player)
    {
        // The large and small roots are separate objects, never parented to the map, so each is
        // destroyed on its own.
        Object.Destroy(mm.gameObject); Object.Destroy(mm.m_largeRoot); Object.Destroy(mm.m_smallRoot);
        Object.Destroy(player.gameObject);
        // Clearing the statics keeps the next test from seeing this map or player.
        Minimap.instance = null; Player.m_localPlayer = null;
    }

    /// <summary>
    /// Reads the counts on the active cluster badges: buttons named CyriBex.ClusterBadge under the
    /// large image, each parsed from the text under its CountTag child.
    /// </summary>
    static int[] Badges(Minimap mm) => mm.m_mapImageLarge.GetComponentsInChildren<KitButton>(false)
        .Where(b => b.gameObject.name == "CyriBex.ClusterBadge")
        .Select(b => int.Parse(b.transform.Find("CountTag").GetComponentInChildren<TMPro.TextMeshProUGUI>().text)).ToArray();

    [Fact]
    public void OpenMapClustersFiltersZoomsAndRestoresNativeFilters()
    {
        using var host = new PluginHost();
        Player player = PluginHost.SpawnLocalPlayer();
        Minimap mm = MakeMap((10, 10, Minimap.PinType.Icon0, "A"), (25, 12, Minimap.PinType.Icon0, "B"),
            (-200, 100, Minimap.PinType.Bed, "Bed"), (400, 300, Minimap.PinType.Icon3, "Far"));
        mm.SetMapMode(Minimap.MapMode.Large);
        // Three frames let the restyle come up after the mode change.
        for (int i = 0; i < 3; i++) Frames.Step();
        Assert.True(FullMap.Active);
        // Pins A and B, 15 apart on x, merge into one badge of 2; the bed and far pins stay
        // single, while the list still holds all four.
        Assert.Equal(new[] { 2 }, Badges(mm));
        Assert.Equal(4, FullMap.ListCount);

        // Turning off the Home kind hides the native Bed icon type and drops the UI element of the
        // bed pin, the third one added.
        FullMap.SetFilter(MapKindRules.Kind.Home, false);
        Frames.Step();
        Assert.False(mm.m_visibleIconTypes[(int)Minimap.PinType.Bed]);
        Assert.Null(mm.m_pins[2].m_uiElement);

        // Twelve frames of upward scroll zoom in; then one more scroll frame with the pointer over
        // the list's panel must leave the zoom unchanged.
        ZInput.s_scroll = 1f;
        for (int i = 0; i < 12; i++) Frames.Step();
        float zoom = mm.m_largeZoom;
        ZInput.pointerPosition = mm.m_largeRoot.GetComponentInChildren<KitList>(true).GetComponentInParent<KitPanel>(true).transform.position;
        Frames.Step();
        ZInput.s_scroll = 0f; ZInput.pointerPosition = Vector3.zero;
        Assert.Equal(zoom, mm.m_largeZoom);
        Assert.True(mm.m_largeZoom < 0.03f);
        // Zoomed in this far, no badges show.
        Assert.Empty(Badges(mm));

        // Back in small mode, switching map_restyle off turns the restyle off and sets every
        // native icon flag true again.
        mm.SetMapMode(Minimap.MapMode.Small);
        host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "map_restyle", true).Value = false;
        Assert.False(FullMap.Active);
        Assert.All(mm.m_visibleIconTypes, Assert.True);
        Drop(mm, player);
    }

    /// <summary>
    /// Card finds the pin card through its Go here button, searching inactive objects too; Button
    /// looks only at active buttons and gives null when none has the label.
    /// </summary>
    static KitPanel Card(Minimap mm) => mm.m_largeRoot.GetComponentsInChildren<KitButton>(true).First(b => b.Label == "Go here").GetComponentInParent<KitPanel>(true);
    static KitButton Button(Minimap mm, string label) => Card(mm).GetComponentsInChildren<KitButton>(false).FirstOrDefault(b => b.Label == label);
    static string CardName(Minimap mm) => Card(mm).Content.Find("Head").GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text;

    /// <summary>Loads the plug-in with a player, a chat and an open large map holding a camp and a mine pin.</summary>
    static (PluginHost host, Player player, Minimap mm) OpenMap()
    {
        // The host is not in a using block here, so each caller disposes it.
        var host = new PluginHost();
        new ZDOMan(1);
        Player player = PluginHost.SpawnLocalPlayer();
        player.gameObject.AddComponent<Chat>();
        player.gameObject.AddComponent<ZoneSystem>();
        Minimap mm = MakeMap((120, 80, Minimap.PinType.Icon0, "Camp"), (-150, -60, Minimap.PinType.Icon2, "Copper"));
        mm.SetMapMode(Minimap.MapMode.Large);
        for (int i = 0; i < 3; i++) Frames.Step();
        return (host, player, mm);
    }

    static void Click(Minimap mm, Minimap.PinData pin)
    {
        // Points at the pin's UI element and sends a left button release, so selection goes
        // through the map's normal click path.
        ZInput.pointerPosition = pin.m_uiElement.position;
        mm.OnMapLeftUp();
        Frames.Step();
    }

    [Fact]
    public void PinCardRenamesTracksAndPings()
    {
        var (host, player, mm) = OpenMap();
        Minimap.PinData camp = mm.m_pins[0];
        Click(mm, camp);
        Assert.Equal("Camp", CardName(mm));
        Button(mm, "Edit").Click();
        // Angle brackets in typed text are saved as spaces, and the card title shows the name
        // without its trailing space.
        Card(mm).GetComponentInChildren<KitTextField>(true).Type("Lake <b>");
        Button(mm, "Save").Click();
        Frames.Step();
        Assert.Equal("Lake  b ", camp.m_name);
        Assert.Equal("Lake  b", CardName(mm));
        // Track sets the compass target to this pin; after a frame the same button reads Stop
        // tracking, and pressing it clears the target.
        Button(mm, "Track").Click();
        Assert.Same(camp, CyriBex.Core.CompassPins.Tracked);
        Frames.Step();
        Button(mm, "Stop tracking").Click();
        Assert.Null(CyriBex.Core.CompassPins.Tracked);
        // Ping adds the pin's position as the only chat ping.
        Button(mm, "Ping").Click();
        Assert.Equal(camp.m_pos, Chat.instance.m_pings.Single());
        host.Dispose(); Drop(mm, player);
    }

    [Fact]
    public void RemovedPinComesBackOnlyWithinTheUndoWindow()
    {
        var (host, player, mm) = OpenMap();
        // Copper is removed; 100 frames later Undo still brings it back at the end of the list
        // with its name and position.
        Click(mm, mm.m_pins[1]);
        Button(mm, "Remove").Click();
        Frames.Step();
        Assert.Single(mm.m_pins);
        for (int i = 0; i < 100; i++) Frames.Step();
        Button(mm, "Undo").Click();
        Assert.Equal("Copper", mm.m_pins[1].m_name);
        Assert.Equal(mm.m_pins[1].m_pos, new Vector3(-150f, 0f, -60f));

        // After a step of UndoSeconds and one more frame, the card closes and the pin stays gone.
        Button(mm, "Remove").Click();
        Frames.Step(PinCardRules.UndoSeconds);
        Frames.Step();
        Assert.False(Card(mm).gameObject.activeSelf);
        Assert.Single(mm.m_pins);
        host.Dispose(); Drop(mm, player);
    }

    [Fact]
    public void GoHereMovesThePlayerOnlyWhenTravelIsOnAndAllowed()
    {
        var (host, player, mm) = OpenMap();
        Click(mm, mm.m_pins[0]);
        // Go here is hidden while map_pin_travel is off; one frame after it is turned on, the
        // button appears.
        Assert.Null(Button(mm, "Go here"));
        host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "map_pin_travel", false).Value = true;
        Frames.Step();
        // With the NoPortals global key set, the press gives the blocked message and starts no
        // teleport.
        ZoneSystem.instance.m_globalKeys[GlobalKeys.NoPortals] = 0f;
        Button(mm, "Go here").Click();
        Assert.Equal("$msg_blocked", player.m_lastMessage);
        Assert.False(player.IsTeleporting());
        ZoneSystem.instance.m_globalKeys.Clear();
        Button(mm, "Go here").Click();
        // An allowed press drops the map to small mode; six half-second steps later the player
        // stands at the pin.
        Assert.Equal(Minimap.MapMode.Small, mm.m_mode);
        for (int i = 0; i < 6; i++) Frames.Step(0.5f);
        Assert.Equal(new Vector3(120f, 0f, 80f), player.transform.position);
        host.Dispose(); Drop(mm, player);
    }

    [Fact]
    public void GoHereWithTravelOffMovesThePlayerOnlyWhileTheGamesCheatsAreOn()
    {
        var (host, player, mm) = OpenMap();
        try
        {
            // With travel off, cheats alone enable Go here; the finally block resets the static
            // cheat flag so later tests start without it.
            Terminal.m_cheat = true;
            Click(mm, mm.m_pins[1]);
            Button(mm, "Go here").Click();
            Assert.Equal(Minimap.MapMode.Small, mm.m_mode);
            for (int i = 0; i < 6; i++) Frames.Step(0.5f);
            Assert.Equal(new Vector3(-150f, 0f, -60f), player.transform.position);

            Terminal.m_cheat = false;
            mm.SetMapMode(Minimap.MapMode.Large);
            Frames.Step();
            Click(mm, mm.m_pins[0]);
            // With cheats off again the button is absent.
            Assert.Null(Button(mm, "Go here"));
        }
        finally { Terminal.m_cheat = false; host.Dispose(); Drop(mm, player); }
    }

    [Fact]
    public void PinCardRulesGateEditsTrackingAndUndo()
    {
        Assert.False(PinCardRules.CanEdit(0, false));
        // Apply with the first argument false is refused; with it true, "$abcdef" comes back as "
        // abc", the dollar sign turned into a space and the text cut to four characters, and an
        // empty name stays empty.
        Assert.False(PinCardRules.Apply(false, "x", 0, 0, false, 0L, null).Ok);
        PinCardRules.Edit edit = PinCardRules.Apply(true, "$abcdef", 0, 4, true, 7L, null);
        Assert.True(edit.Ok);
        Assert.Equal(" abc", edit.Name);
        Assert.Equal("", PinCardRules.Apply(true, "", 0, 0, false, 0L, null).Name);
        Assert.False(PinCardRules.CanTrack(10));
        var pin = new object();
        // Track toggles: an untracked pin becomes the destination, and tracking it again clears
        // it.
        var course = PinCardRules.Track(default, pin);
        Assert.Same(pin, course.Destination);
        Assert.Null(PinCardRules.Track(course, pin).Destination);
        // A removal remembered at 10 keeps its undo at 17.9 and loses it at 18; with the third
        // argument false it is dropped already at 11.
        course = PinCardRules.Remember(course, new PinCardRules.Removed { Name = "a" }, 10f);
        Assert.NotNull(PinCardRules.ExpireUndo(course, 17.9f, true).Undo);
        Assert.Null(PinCardRules.ExpireUndo(course, 18f, true).Undo);
        Assert.Null(PinCardRules.ExpireUndo(course, 11f, false).Undo);
        course.Grave = true;
        // Clear empties the destination and the undo but keeps Grave.
        PinCardRules.Course cleared = PinCardRules.Clear(course);
        Assert.True(cleared.Grave);
        Assert.Null(cleared.Destination);
        Assert.Null(cleared.Undo);
    }

    [Fact]
    public void PinTravelModeAndRefusalsFollowTheirOrder()
    {
        // Mode gives Player for the first flag alone and Cheat for the second alone; the fourth
        // flag, no flags, or the first three together give None.
        Assert.Equal(MapPinTravelMode.None, MapPinTravelRules.Mode(true, true, true, false));
        Assert.Equal(MapPinTravelMode.Player, MapPinTravelRules.Mode(true, false, false, false));
        Assert.Equal(MapPinTravelMode.None, MapPinTravelRules.Mode(true, false, false, true));
        Assert.Equal(MapPinTravelMode.Cheat, MapPinTravelRules.Mode(false, true, false, false));
        Assert.Equal(MapPinTravelMode.None, MapPinTravelRules.Mode(false, false, false, false));
        // CanStart needs the first flag and fails when the third is set.
        Assert.True(MapPinTravelRules.CanStart(true, false, false, false, false));
        Assert.False(MapPinTravelRules.CanStart(false, false, false, false, false));
        Assert.False(MapPinTravelRules.CanStart(true, false, true, false, false));
        // Refusal checks its flags in order and gives the message of the first one set, falling
        // back to $msg_noteleport; with only the fourth set it gives null.
        Assert.Equal("$msg_blocked", MapPinTravelRules.Refusal(true, true, true, false));
        Assert.Equal("$msg_blockedbyboss", MapPinTravelRules.Refusal(false, true, true, false));
        Assert.Equal("$msg_portal_blocked", MapPinTravelRules.Refusal(false, false, true, false));
        Assert.Equal("$msg_noteleport", MapPinTravelRules.Refusal(false, false, false, false));
        Assert.Null(MapPinTravelRules.Refusal(false, false, false, true));
    }

    [Fact]
    public void PinClustersNeedTwoCloseGroupablePinsAboveMinZoom()
    {
        // Build makes no cluster from no, null or one pin; two pins 10 apart form one at zoom 0.1
        // and radius 48, but not at zoom 0.012, not with radius 0, and not when one pin sets the
        // fifth Pin argument.
        Assert.Empty(PinClusters.Build(new PinClusters.Pin[0], 0.1f, 48f, 0.01f));
        Assert.Empty(PinClusters.Build(null, 0.1f, 48f, 0.01f));
        Assert.Empty(PinClusters.Build(new[] { new PinClusters.Pin(0f, 0f, 0) }, 0.1f, 48f, 0.01f));
        var two = new[] { new PinClusters.Pin(0f, 0f, 0), new PinClusters.Pin(10f, 0f, 0) };
        Assert.Single(PinClusters.Build(two, 0.1f, 48f, 0.01f));
        Assert.Empty(PinClusters.Build(two, 0.012f, 48f, 0.01f));
        Assert.Empty(PinClusters.Build(two, 0.1f, 0f, 0.01f));
        Assert.Empty(PinClusters.Build(new[] { two[0], new PinClusters.Pin(10f, 0f, 0, 0f, true) }, 0.1f, 48f, 0.01f));
    }

    [Fact]
    public void KindMasksRoundTripThroughStoredText()
    {
        int camps = MapKindRules.CompleteMask(MapKindRules.Kind.Camps);
        var values = new string[MapKindRules.All.Length];
        // A camp mask stored with StoreMask reads back unchanged; stored "255/on" reads as the
        // complete camp mask, and "false" gives text ending in /off.
        values[(int)MapKindRules.Kind.Camps] = MapKindRules.StoreMask(camps & 4, "true");
        Assert.Equal(camps & 4, MapKindRules.ReadMask(MapKindRules.Kind.Camps, values));
        values[(int)MapKindRules.Kind.Camps] = "255/on";
        Assert.Equal(camps, MapKindRules.ReadMask(MapKindRules.Kind.Camps, values));
        Assert.EndsWith("/off", MapKindRules.StoreMask(0, "false"));
        var native = new bool[18];
        var masks = new int[MapKindRules.All.Length];
        foreach (MapKindRules.Kind kind in MapKindRules.All) masks[(int)kind] = MapKindRules.CompleteMask(kind);
        // WriteTypes reports true when complete masks change an all-false array of 18 flags and
        // false when the same masks are written again.
        Assert.True(MapKindRules.WriteTypes(native, masks));
        Assert.False(MapKindRules.WriteTypes(native, masks));
    }

    [Fact]
    public void FilterSnapshotGivesBackTheOldOwnersFlagsOnSwitch()
    {
        var snapshot = new MapFilterSnapshot();
        bool[] first = { true, true }, second = { true, false };
        object a = new object(), b = new object();
        // Capture copies flags only on an owner change: the second capture for a is ignored, and
        // capturing for b first writes a's saved flags back into first.
        snapshot.Capture(a, first);
        first[0] = false;
        snapshot.Capture(a, first);
        snapshot.Capture(b, second);
        Assert.Equal(new[] { true, true }, first);
        Assert.Same(b, snapshot.Owner);
        second[1] = true;
        // Restore writes b's saved flags back into second, returns b and leaves no owner, so a
        // second Restore returns null.
        Assert.Same(b, snapshot.Restore());
        Assert.Equal(new[] { true, false }, second);
        Assert.Null(snapshot.Restore());
        // Capturing a null array leaves no owner.
        snapshot.Capture(a, null);
        Assert.Null(snapshot.Owner);
    }
}
