/*
 * Checks the quick-portal timing: a live trip test on a scene with the network, zone and HUD
 * singletons, followed by direct checks of the QuickPortalRules and PortalAreaResidence helpers.
 * The live test warms the world up for 300 frames before any trip, and every frame goes through
 * Step.
 */
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class QuickPortalTests
{
    [Fact]
    public void NearTripSkipsTheFadeAndFarTripWaitsLongerThanNearButLessThanNative()
    {
        using var host = new PluginHost();
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
        var hud = new GameObject("hud").AddComponent<Hud>();
        Player player = PluginHost.SpawnLocalPlayer();
        var go = new GameObject("portal");
        go.AddComponent<ZNetView>();
        var portal = go.AddComponent<TeleportWorld>();
        // The 300 warm-up frames run before the first trip, so the near trip starts from a world
        // that has already been stepped.
        for (int i = 0; i < 300; i++) Step(player);

        // Points the portal at a fresh ZDO at the target and times the teleport. It stops after 20
        // seconds of game time, so a teleport that never finishes returns about 20 and fails the
        // range checks.
        float Trip(Vector3 to)
        {
            ZDOExtraData.SetConnection(portal.m_nview.GetZDO().m_uid, ZDOExtraData.ConnectionType.Portal,
                ZDOMan.instance.CreateNewZDO(to, 1).m_uid);
            float began = Time.time;
            portal.Teleport(player);
            while (player.IsTeleporting() && Time.time - began < 20f) Step(player);
            return Time.time - began;
        }
        // A trip of about 14 units should finish in 0.4 to 1 second, and the black screen alpha
        // should stay at 0, so no fade is shown.
        Assert.InRange(Trip(new Vector3(10f, 0f, 10f)), 0.4f, 1f);
        Assert.Equal(0f, hud.m_blackScreenAlpha);
        // A trip of 5000 units should take 3 to 7 seconds: longer than the near trip, but with a
        // cap below 7.
        Assert.InRange(Trip(new Vector3(5000f, 0f, 0f)), 3f, 7f);
        foreach (var o in new[] { go, player.gameObject, hud.gameObject, world }) Object.Destroy(o);
    }

    /// <summary>
    /// Sets the network reference position to the player before each frame, so zone loading follows
    /// the player after a teleport.
    /// </summary>
    static void Step(Player player)
    {
        ZNet.instance.SetReferencePosition(player.transform.position);
        Frames.Step();
    }

    [Fact]
    public void WaitGrowsWithinRangeAndFallsBackToNative()
    {
        // With the third argument at 1000 and the fourth (fallback) at 8, the expected values fit
        // a line from the second argument: 1 + 500/1000 × (8 − 1) = 4.5, and 3000 caps at 8.
        Assert.Equal(1f, QuickPortalRules.Wait(0f, 1f, 1000f, 8f), 5);
        Assert.Equal(4.5f, QuickPortalRules.Wait(500f, 1f, 1000f, 8f), 5);
        Assert.Equal(8f, QuickPortalRules.Wait(3000f, 1f, 1000f, 8f), 5);
        // A minimum of 9 above the fallback of 5 gives 5, so the fallback also acts as an upper
        // bound.
        Assert.Equal(5f, QuickPortalRules.Wait(0f, 9f, 1000f, 5f), 5);
        // A NaN or negative first argument, or a range of 0, returns the fallback 8 instead of a
        // scaled value.
        Assert.Equal(8f, QuickPortalRules.Wait(float.NaN, 1f, 1000f, 8f));
        Assert.Equal(8f, QuickPortalRules.Wait(-1f, 1f, 1000f, 8f));
        Assert.Equal(8f, QuickPortalRules.Wait(10f, 1f, 0f, 8f));
        // Both flags must be true for the scaled wait. If either is false, the result is the
        // fallback 5.
        Assert.Equal(1f, QuickPortalRules.MoveWait(true, true, 0f, 1f, 1000f, 5f), 5);
        Assert.Equal(5f, QuickPortalRules.MoveWait(false, true, 0f, 1f, 1000f, 5f));
        Assert.Equal(5f, QuickPortalRules.MoveWait(true, false, 0f, 1f, 1000f, 5f));
        // A far first argument gives the cap 10. At 0, the expected 4 is the minimum 1 plus the
        // fifth argument 3.
        Assert.Equal(10f, QuickPortalRules.LoadingReleaseWait(5000f, 1f, 1000f, 10f, 3f), 5);
        Assert.Equal(4f, QuickPortalRules.LoadingReleaseWait(0f, 1f, 1000f, 10f, 3f), 5);
        Assert.Equal(10f, QuickPortalRules.LoadingReleaseWait(0f, 1f, 1000f, 10f, 1f));
    }

    [Fact]
    public void ReleaseNeedsZonesObjectsAndFloorAndSkipNeedsALoadedStart()
    {
        // Release needs all three flags. Fade skipping, per these cases, fails when the first or
        // the third flag is false.
        Assert.True(QuickPortalRules.CanRelease(true, true, true));
        Assert.False(QuickPortalRules.CanRelease(false, true, true));
        Assert.False(QuickPortalRules.CanRelease(true, false, true));
        Assert.False(QuickPortalRules.CanRelease(true, true, false));
        Assert.True(QuickPortalRules.CanSkipFade(true, true, true, true));
        Assert.False(QuickPortalRules.CanSkipFade(false, true, true, true));
        Assert.False(QuickPortalRules.CanSkipFade(true, true, false, true));
        // Observe at time 10 for the pair (1, 2). Settled becomes true only from 10 + 5 = 15, and
        // only for that same pair.
        var residence = new PortalAreaResidence();
        residence.Observe(1, 2, 10f);
        Assert.False(residence.Settled(1, 2, 14.9f));
        Assert.True(residence.Settled(1, 2, 15f));
        Assert.False(residence.Settled(1, 3, 15f));
    }
}
