/*
 * Checks ship gates end to end and rule by rule. Signs whose text reads "Ship gate: <name>
 * <pair><side>" mark berths. Pairs of level signs form berths, and pressing the crossing action
 * moves a ship berthed at one pair, together with its riders, to the paired berth. The other tests
 * cover marker parsing, route refusals, berth geometry, mapping refusals to notices, and the step
 * machine used while a crossing loads.
 */
using System.Linq;
using System.Threading;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using CyriBex.UI;
using UnityEngine;
using Xunit;

public class ShipGateTests
{
    /// <summary>
    /// Prefab hash used for the marker ZDOs, so the gate index sees them as signs.
    /// </summary>
    static readonly int Sign = "sign".GetStableHashCode();

    [Fact]
    public void PressedCrossingMovesShipAndRiderToThePairedBerth()
    {
        using var host = new PluginHost();
        // Ship gates are turned off by default, so the test enables them before building the
        // world.
        host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "ship_gates", false).Value = true;
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>().PokeLocalZone(new Vector2s(0, 0));
        // Two sign pairs: pair 1 around x = 0 and pair 2 around x = 200, all at height 30.
        foreach (var (x, label) in new[] { (-5f, "1L"), (5f, "1R"), (195f, "2L"), (205f, "2R") })
            ZDOMan.instance.CreateNewZDO(new Vector3(x, 30f, 0f), Sign).Set(ZDOVars.s_text, "Ship gate: Ferry " + label);
        // The ship sits between the pair-1 signs. The rider is offset (1, 0.5, 0.5) from the hull.
        Ship ship = Spawn<Ship>("Karve", new Vector3(0f, 29.5f, 0f));
        Player rider = Player.m_localPlayer = Spawn<Player>("Player", new Vector3(1f, 30f, 0.5f));
        ship.m_players.Add(rider);

        Assert.True(CyriBex.Core.SettingsWindow.Press("ship_gate_crossing"));
        // Confirms the dialog opened by the press by clicking its last button.
        Object.FindObjectsOfType<KitDialog>().Last().GetComponentsInChildren<KitButton>().Last().Click();
        // Gives the crossing up to 100 frames, with 30 ms of real time each, to move the ship past
        // x = 100.
        for (int i = 0; i < 100 && ship.transform.position.x < 100f; i++) { Frames.Step(); Thread.Sleep(30); }

        // The ship lands at the midpoint of signs 195 and 205 and keeps its height. The rider
        // keeps the same offset from the hull: (200 + 1, 29.5 + 0.5, 0.5).
        Assert.Equal(new Vector3(200f, 29.5f, 0f), ship.m_nview.GetZDO().GetPosition());
        Assert.Equal(new Vector3(201f, 30f, 0.5f), rider.transform.position);
        Assert.StartsWith("The ship crossed", rider.m_lastMessage);
        Object.Destroy(rider.gameObject); Object.Destroy(ship.gameObject); Object.Destroy(world);
    }

    /// <summary>
    /// Builds a bare networked body with a physics body and collider, then adds the component under
    /// test.
    /// </summary>
    static T Spawn<T>(string prefab, Vector3 at) where T : Component
    {
        var go = new GameObject(prefab);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>();
        return go.AddComponent<T>();
    }

    [Theory]
    [InlineData("Ship gate: Ferry 1L", "Ferry", 0)]
    [InlineData("ship GATE: a-b_9 2r", "a-b_9", 3)]
    [InlineData("Ship gate: Ferry 3L", null, -1)]
    [InlineData("Ship gate: Ferry 1X", null, -1)]
    [InlineData("Ship gate: Fer ry 1L", null, -1)]
    [InlineData("Ship gate: Ferry1L", null, -1)]
    [InlineData("Ship gate:  1L", null, -1)]
    [InlineData("Ship gate: ABCDEFGHIJKLMNOPQRSTUVWXY 1L", null, -1)]
    [InlineData("Gate: Ferry 1L", null, -1)]
    public void MarkerTextNamesGateAndSlot(string text, string name, int slot)
    {
        Assert.Equal(name != null, ShipGateRules.TryMarker(text, out string got, out int gotSlot));
        Assert.Equal(name, got);
        Assert.Equal(slot, gotSlot);
    }

    /// <summary>
    /// Builds a marker whose sign id has the first part 1, at height 30 on the x axis.
    /// </summary>
    static ShipGateIndex.Marker Mark(uint id, string name, int slot, float x) =>
        new ShipGateIndex.Marker(new ShipGateIndex.SignId(1, id), name, slot, new Vector3(x, 30f, 0f));

    [Fact]
    public void RouteRefusalTellsNoGateMissingSignAndAmbiguousGateApart()
    {
        var ship = new Vector3(0f, 29.5f, 0f);
        // A full set of four slots in which the slot-1 sign spells the name "ferry".
        var whole = new[] { Mark(1, "Ferry", 0, -5), Mark(2, "ferry", 1, 5), Mark(3, "Ferry", 2, 195), Mark(4, "Ferry", 3, 205) };
        // A ship at x = 100 is at no pair and gets NoGate. At x = 0, the full set gives
        // AmbiguousGate.
        Assert.Equal(ShipGateRefusal.NoGate, ShipGateRules.RouteRefusal(whole, new Vector3(100f, 29.5f, 0f)));
        Assert.Equal(ShipGateRefusal.AmbiguousGate, ShipGateRules.RouteRefusal(whole, ship));
        // A missing far pair, or a second sign in slot 1, gives GateSigns. With only the far pair
        // present, a ship at x = 0 gives NoGate.
        Assert.Equal(ShipGateRefusal.GateSigns, ShipGateRules.RouteRefusal(whole.Take(2), ship));
        Assert.Equal(ShipGateRefusal.GateSigns, ShipGateRules.RouteRefusal(whole.Append(Mark(5, "Ferry", 1, 4)), ship));
        Assert.Equal(ShipGateRefusal.NoGate, ShipGateRules.RouteRefusal(whole.Skip(2), ship));
    }

    [Fact]
    public void BerthsFormOnlyFromNearLevelSignsAndShipMustBeAtExactlyOne()
    {
        // Signs 4 or 37 apart, or 4 units apart in height, form no berth. Signs 10 apart on the
        // same level do, and the berth faces (0, 0, 1), across the line between the signs.
        Assert.False(ShipGateRules.TryBerth(new Vector3(0, 30, 0), new Vector3(4, 30, 0), out _));
        Assert.False(ShipGateRules.TryBerth(new Vector3(0, 30, 0), new Vector3(37, 30, 0), out _));
        Assert.False(ShipGateRules.TryBerth(new Vector3(0, 30, 0), new Vector3(10, 34, 0), out _));
        Assert.True(ShipGateRules.TryBerth(new Vector3(0, 30, 0), new Vector3(10, 30, 0), out var a));
        Assert.Equal(new Vector3(0, 0, 1), a.Forward);
        ShipGateRules.TryBerth(new Vector3(8, 30, 0), new Vector3(18, 30, 0), out var near);
        ShipGateRules.TryBerth(new Vector3(200, 30, 0), new Vector3(210, 30, 0), out var far);
        // Departure gives 0 or 2 for a position inside one of the two berths, and −1 between them.
        // At x = 9 the berths (0..10) and near (8..18) overlap, so it also gives −1.
        Assert.Equal(0, ShipGateRules.Departure(a, far, new Vector3(5, 30, 0)));
        Assert.Equal(2, ShipGateRules.Departure(a, far, new Vector3(205, 30, 0)));
        Assert.Equal(-1, ShipGateRules.Departure(a, far, new Vector3(100, 30, 0)));
        Assert.Equal(-1, ShipGateRules.Departure(a, near, new Vector3(9, 30, 0)));
    }

    [Fact]
    public void RefusalsMapToTheirNoticesAndUnknownNoticesReadAsBlocked()
    {
        // Each refusal maps to its own notice. Unavailable, and an undefined code such as 99, both
        // read as Blocked.
        Assert.Equal(CrossingNotice.LooseItems, ShipGateRules.NoticeFor(ShipGateRefusal.LooseObject));
        Assert.Equal(CrossingNotice.Ward, ShipGateRules.NoticeFor(ShipGateRefusal.WardDenied));
        Assert.Equal(CrossingNotice.Moved, ShipGateRules.NoticeFor(ShipGateRefusal.HullMoved));
        Assert.Equal(CrossingNotice.BerthBlocked, ShipGateRules.NoticeFor(ShipGateRefusal.BerthObstructed));
        Assert.Equal(CrossingNotice.NoGate, ShipGateRules.NoticeFor(ShipGateRefusal.NoGate));
        Assert.Equal(CrossingNotice.Blocked, ShipGateRules.NoticeFor(ShipGateRefusal.Unavailable));
        Assert.Equal(CrossingNotice.Blocked, ShipGateRules.DecodeNotice(99));
    }

    [Fact]
    public void LoadingStepCancelsWaitsRequestsReleaseSavesThenCommits()
    {
        // With the source checkpoint Needed, a value of 1 asks to save the source, and 30 cancels.
        var needed = ShipGateRules.SourceCheckpoint.Needed;
        Assert.Equal(ShipGateRules.CrossingStep.Cancel, ShipGateRules.LoadingStep(true, true, needed, 30f));
        // Custody Cancel wins over everything. A Saving checkpoint waits, and a Durable one
        // commits.
        Assert.Equal(ShipGateRules.CrossingStep.Cancel, ShipGateRules.LoadingStep(true, true, needed, 1f, ShipGateRules.Custody.Cancel));
        Assert.Equal(ShipGateRules.CrossingStep.Wait, ShipGateRules.LoadingStep(true, true, ShipGateRules.SourceCheckpoint.Saving, 1f));
        // With custody Waiting and the last argument at 1, a fourth argument of 2 still waits,
        // while 3 requests release.
        Assert.Equal(ShipGateRules.CrossingStep.Wait, ShipGateRules.LoadingStep(true, true, needed, 2f, ShipGateRules.Custody.Waiting, 1f));
        Assert.Equal(ShipGateRules.CrossingStep.RequestRelease, ShipGateRules.LoadingStep(true, true, needed, 3f, ShipGateRules.Custody.Waiting, 1f));
        Assert.Equal(ShipGateRules.CrossingStep.SaveSource, ShipGateRules.LoadingStep(true, true, needed, 1f));
        Assert.Equal(ShipGateRules.CrossingStep.Commit, ShipGateRules.LoadingStep(true, true, ShipGateRules.SourceCheckpoint.Durable, 1f));
    }
}
