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
        Frames.Step();
        foreach (var p in pins) mm.AddPin(new Vector3(p.x, 0f, p.z), p.type, p.name, true, false, 0L, default);
        return mm;
    }

    internal static void Drop(Minimap mm, Player player)
    {
        Object.Destroy(mm.gameObject); Object.Destroy(mm.m_largeRoot); Object.Destroy(mm.m_smallRoot);
        Object.Destroy(player.gameObject);
        Minimap.instance = null; Player.m_localPlayer = null;
    }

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
        for (int i = 0; i < 3; i++) Frames.Step();
        Assert.True(FullMap.Active);
        Assert.Equal(new[] { 2 }, Badges(mm));
        Assert.Equal(4, FullMap.ListCount);

        FullMap.SetFilter(MapKindRules.Kind.Home, false);
        Frames.Step();
        Assert.False(mm.m_visibleIconTypes[(int)Minimap.PinType.Bed]);
        Assert.Null(mm.m_pins[2].m_uiElement);

        ZInput.s_scroll = 1f;
        for (int i = 0; i < 12; i++) Frames.Step();
        ZInput.s_scroll = 0f;
        Assert.True(mm.m_largeZoom < 0.03f);
        Assert.Empty(Badges(mm));

        mm.SetMapMode(Minimap.MapMode.Small);
        host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "map_restyle", true).Value = false;
        Assert.False(FullMap.Active);
        Assert.All(mm.m_visibleIconTypes, Assert.True);
        Drop(mm, player);
    }

    [Fact]
    public void PinClustersNeedTwoCloseGroupablePinsAboveMinZoom()
    {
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
        values[(int)MapKindRules.Kind.Camps] = MapKindRules.StoreMask(camps & 4, "true");
        Assert.Equal(camps & 4, MapKindRules.ReadMask(MapKindRules.Kind.Camps, values));
        values[(int)MapKindRules.Kind.Camps] = "255/on";
        Assert.Equal(camps, MapKindRules.ReadMask(MapKindRules.Kind.Camps, values));
        Assert.EndsWith("/off", MapKindRules.StoreMask(0, "false"));
        var native = new bool[18];
        var masks = new int[MapKindRules.All.Length];
        foreach (MapKindRules.Kind kind in MapKindRules.All) masks[(int)kind] = MapKindRules.CompleteMask(kind);
        Assert.True(MapKindRules.WriteTypes(native, masks));
        Assert.False(MapKindRules.WriteTypes(native, masks));
    }

    [Fact]
    public void FilterSnapshotGivesBackTheOldOwnersFlagsOnSwitch()
    {
        var snapshot = new MapFilterSnapshot();
        bool[] first = { true, true }, second = { true, false };
        object a = new object(), b = new object();
        snapshot.Capture(a, first);
        first[0] = false;
        snapshot.Capture(a, first);
        snapshot.Capture(b, second);
        Assert.Equal(new[] { true, true }, first);
        Assert.Same(b, snapshot.Owner);
        second[1] = true;
        Assert.Same(b, snapshot.Restore());
        Assert.Equal(new[] { true, false }, second);
        Assert.Null(snapshot.Restore());
        snapshot.Capture(a, null);
        Assert.Null(snapshot.Owner);
    }
}
