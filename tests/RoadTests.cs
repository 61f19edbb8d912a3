/*
 * Checks the paved-road bonus: once through the patched Player speed factors on a painted
 * heightmap, and once directly against RoadRules.Bonus, including clamping and bad inputs.
 */
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class RoadTests
{
    [Fact]
    public void LoadedPluginSpeedsTheLocalPlayerOnRoadOnly()
    {
        using var host = new PluginHost();
        Player player = PluginHost.SpawnLocalPlayer();
        player.m_lastGroundHeightmap = new GameObject("ground").AddComponent<Heightmap>();
        // A full blue channel in the paint marks the ground under the player as paved for this
        // test.
        player.m_lastGroundHeightmap.m_paint = new Color(0f, 0f, 1f, 1f);

        // Run and jog on paved ground both give a factor of 1.1. Swimming, being attached, or
        // black paint each bring it back to 1.
        Assert.Equal(1.1f, player.GetRunSpeedFactor(), 4);
        Assert.Equal(1.1f, player.GetJogSpeedFactor(), 4);
        player.m_swimming = true;
        Assert.Equal(1f, player.GetRunSpeedFactor(), 4);
        player.m_swimming = false; player.m_attached = true;
        Assert.Equal(1f, player.GetRunSpeedFactor(), 4);
        player.m_attached = false; player.m_lastGroundHeightmap.m_paint = Color.black;
        Assert.Equal(1f, player.GetRunSpeedFactor(), 4);
        Object.Destroy(player.gameObject);
    }

    [Fact]
    public void BonusOnlyOnPavedGroundAndClamped()
    {
        // The third argument must be at least 0.5 (0.49 gives 0). The fourth is read as a
        // percentage: 15 gives 0.15.
        Assert.Equal(0.15f, RoadRules.Bonus(true, true, 0.5f, 15f), 5);
        Assert.Equal(0f, RoadRules.Bonus(false, true, 1f, 15f));
        Assert.Equal(0f, RoadRules.Bonus(true, false, 1f, 15f));
        Assert.Equal(0f, RoadRules.Bonus(true, true, 0.49f, 15f));
        // 80 is clamped to 0.2. NaN, infinity and negative values give no bonus at all.
        Assert.Equal(0.2f, RoadRules.Bonus(true, true, 1f, 80f), 5);
        Assert.Equal(0f, RoadRules.Bonus(true, true, 1f, float.NaN));
        Assert.Equal(0f, RoadRules.Bonus(true, true, 1f, float.PositiveInfinity));
        Assert.Equal(0f, RoadRules.Bonus(true, true, 1f, -5f));
    }
}
