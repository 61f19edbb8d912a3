using BepInEx.Configuration;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class ShipTests
{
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
        var host = new PluginHost();
        new ZDOMan(1);
        Ship a = SpawnShip(0.05f), b = SpawnShip(0.1f);
        host.Host.GetComponent<TravelPlugin>().Config.TryGetEntry("Travel", "ship_propulsion", out ConfigEntry<float> drive);

        drive.Value = 1.5f; drive.Value = 0.8f;
        Assert.Equal(0.04f, a.m_sailForceFactor, 5);
        Assert.Equal(0.08f, b.m_sailForceFactor, 5);
        Object.Destroy(b.gameObject);
        drive.Value = 3f;
        Assert.Equal(0.1f, a.m_sailForceFactor, 5);
        host.Dispose();
        Assert.Equal(0.05f, a.m_sailForceFactor, 5);
        Object.Destroy(a.gameObject);
    }

    [Fact]
    public void ScaleClampsTheMultiplierAndTreatsNonFiniteAsOne()
    {
        Assert.Equal(20f, ShipTuningRules.Scale(10f, 3f));
        Assert.Equal(5f, ShipTuningRules.Scale(10f, 0.2f));
        Assert.Equal(12f, ShipTuningRules.Scale(10f, 1.2f), 5);
        Assert.Equal(10f, ShipTuningRules.Scale(10f, float.NaN));
        Assert.Equal(10f, ShipTuningRules.Scale(10f, float.NegativeInfinity));
    }
}
