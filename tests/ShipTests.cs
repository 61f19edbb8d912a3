/*
 * Checks ship tuning: live ships are rescaled from their stock values when the propulsion setting
 * changes and restored when the plugin unloads, and ShipTuningRules.Scale clamps its multiplier.
 * Checks ship decks: a logout point on a ship follows the ship, and the deck resolve and profile
 * read rules hold.
 */
using BepInEx.Configuration;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class ShipTests
{
    /// <summary>
    /// Ship is added while the object is inactive, so its Awake runs on activation, after
    /// m_sailForceFactor already holds the given value.
    /// </summary>
    static Ship SpawnShip(float sail)
    {
        var go = new GameObject("Karve");
        go.SetActive(false);
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>();
        Ship ship = go.AddComponent<Ship>();
        ship.m_sailForceFactor = sail;
        go.SetActive(true);
        return ship;
    }

    [Fact]
    public void PropulsionScalesEachLiveShipFromItsBaselineAndUnloadRestoresStock()
    {
        // No using here, because the test disposes the host partway through to check the restore.
        var host = new PluginHost();
        new ZDOMan(1);
        Ship a = SpawnShip(0.05f), b = SpawnShip(0.1f);
        host.Host.GetComponent<TravelPlugin>().Config.TryGetEntry("Travel", "ship_propulsion", out ConfigEntry<float> drive);

        // Setting 1.5 and then 0.8 gives 0.05 × 0.8 = 0.04, not 0.05 × 1.5 × 0.8, so each change
        // scales from the stock value rather than compounding.
        drive.Value = 1.5f; drive.Value = 0.8f;
        Assert.Equal(0.04f, a.m_sailForceFactor, 5);
        Assert.Equal(0.08f, b.m_sailForceFactor, 5);
        Object.Destroy(b.gameObject);
        // 3 is clamped to 2, giving 0.05 × 2 = 0.1. The destroyed ship b must not break the
        // update.
        drive.Value = 3f;
        Assert.Equal(0.1f, a.m_sailForceFactor, 5);
        // Unloading puts the stock 0.05 back on the surviving ship.
        host.Dispose();
        Assert.Equal(0.05f, a.m_sailForceFactor, 5);
        Object.Destroy(a.gameObject);
    }

    [Fact]
    public void ScaleClampsTheMultiplierAndTreatsNonFiniteAsOne()
    {
        // The multiplier is clamped to the range 0.5 to 2. NaN and negative infinity count as 1.
        Assert.Equal(20f, ShipTuningRules.Scale(10f, 3f));
        Assert.Equal(5f, ShipTuningRules.Scale(10f, 0.2f));
        Assert.Equal(12f, ShipTuningRules.Scale(10f, 1.2f), 5);
        Assert.Equal(10f, ShipTuningRules.Scale(10f, float.NaN));
        Assert.Equal(10f, ShipTuningRules.Scale(10f, float.NegativeInfinity));
    }
}

public class ShipDeckTests
{
    [Fact]
    public void SavedDeckPointFollowsTheMovedShipOnTheNextLogin()
    {
        using var host = new PluginHost();
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>().m_worldUID = 5;
        world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
        // An inactive Karve prefab is registered with the scene, and the world UID is set, before
        // the boat and the player are built.
        var prefab = new GameObject("Karve");
        prefab.SetActive(false);
        prefab.AddComponent<Ship>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        var boat = new GameObject("Karve");
        boat.AddComponent<ZNetView>(); boat.AddComponent<Rigidbody>();
        CapsuleCollider hull = boat.AddComponent<CapsuleCollider>();
        // Hull along local z: radius 2, length 10.
        hull.radius = 2f; hull.height = 10f; hull.direction = 2;
        Ship ship = boat.AddComponent<Ship>();
        Player player = PluginHost.SpawnLocalPlayer();
        // The player stands at (1, 2, 2) on a ship at the origin, and is saved as the logout
        // point.
        player.transform.position = new Vector3(1f, 2f, 2f);
        ship.m_players.Add(player);
        var pkg = new ZPackage();
        player.Save(pkg);
        var profile = new PlayerProfile { m_playerData = pkg.GetArray(), m_haveLogoutPoint = true, m_logoutPoint = player.transform.position };
        Object.Destroy(player.gameObject);
        // The ship moves to (40, 0, 30) and turns 90° about y. The local point (1, 2, 2) rotates
        // to (2, 2, −1), so the expected spawn is (42, 2, 29), with the height lifted by 0.1 to
        // 2.1.
        boat.transform.SetPositionAndRotation(new Vector3(40f, 0f, 30f), Quaternion.Euler(0f, 90f, 0f));
        ship.m_nview.GetZDO().SetPosition(boat.transform.position);
        Game game = new GameObject("game").AddComponent<Game>();
        game.m_playerProfile = profile; game.m_respawnLoadDuration = 0f;

        Assert.True(game.FindSpawnPoint(out Vector3 point, out bool logout, 0.02f));
        Assert.True(logout);
        // Checks the result within 0.001 units.
        Assert.True(Vector3.Distance(new Vector3(42f, 2.1f, 29f), point) < 0.001f);
        Object.Destroy(game.gameObject); Object.Destroy(boat); Object.Destroy(prefab); Object.Destroy(world);
    }

    [Fact]
    public void ResolveWaitsRestoresOrFallsBack()
    {
        // Ready gives Restore, while Missing and Streaming wait up to 19.9. Unavailable falls back
        // at once, and so does Ready at 20, so the time limit beats readiness.
        Assert.Equal(ShipDeckRules.Decision.Restore, ShipDeckRules.Resolve(ShipDeckRules.Target.Ready, 0f));
        Assert.Equal(ShipDeckRules.Decision.Wait, ShipDeckRules.Resolve(ShipDeckRules.Target.Missing, 5f));
        Assert.Equal(ShipDeckRules.Decision.Wait, ShipDeckRules.Resolve(ShipDeckRules.Target.Streaming, 19.9f));
        Assert.Equal(ShipDeckRules.Decision.Fallback, ShipDeckRules.Resolve(ShipDeckRules.Target.Unavailable, 0f));
        Assert.Equal(ShipDeckRules.Decision.Fallback, ShipDeckRules.Resolve(ShipDeckRules.Target.Ready, 20f));
    }

    [Fact]
    public void ProfileReadRefusesCutDataMissingEntryAndBadJson()
    {
        var pkg = new ZPackage();
        var player = new GameObject("p").AddComponent<Player>();
        player.Save(pkg);
        Object.Destroy(player.gameObject);
        byte[] data = pkg.GetArray();
        // Data cut by 4 bytes, complete data without the entry "k", and broken JSON are each
        // refused.
        Assert.False(ShipDeckProfile.TryRead(data[..^4], "k", out _));
        Assert.False(ShipDeckProfile.TryRead(data, "k", out _));
        Assert.False(ShipDeckRules.TryRead("{not json", out _));
    }
}
