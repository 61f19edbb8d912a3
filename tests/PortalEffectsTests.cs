/*
 * Checks the portal_effects percentage setting. Changing it rescales a portal's particles, light,
 * hum and swirl from the values they had when the portal was first seen, and the pure Unit rule
 * turns the percentage into a factor.
 */
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class PortalEffectsTests
{
    [Fact]
    public void SliderScalesAPortalFromItsOriginalsWithoutCompounding()
    {
        using var host = new PluginHost();
        var portal = new GameObject("portal");
        var fire = new GameObject("fire");
        fire.transform.SetParent(portal.transform, false);
        var particles = fire.AddComponent<ParticleSystem>();
        var light = fire.AddComponent<Light>();
        var swirl = fire.AddComponent<VortexParticles>();
        var hum = fire.AddComponent<AudioSource>(); hum.loop = true;
        portal.AddComponent<TeleportWorld>();
        Frames.Step();
        var amount = host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "portal_effects", 0f);

        // Ending at 20 after 40 yields a factor of 0.2 on the Unity defaults (emission 10, volume
        // 1, light range 10), not 0.2 of an already scaled value.
        foreach (float percent in new[] { 20f, 40f, 20f }) amount.Value = percent;
        Assert.Equal(2f, particles.emission.rateOverTimeMultiplier, 4);
        Assert.Equal(0.2f, hum.volume, 4);
        Assert.Equal(2f, light.range, 4);
        // Zero turns the swirl and light off and shrinks particles to zero size; the later 100
        // restores the originals, including the light range of 10.
        amount.Value = 0f;
        Assert.False(swirl.effectOn);
        Assert.False(light.enabled);
        Assert.Equal(0f, particles.main.startSizeMultiplier);
        amount.Value = 100f;
        Assert.True(swirl.effectOn);
        Assert.True(light.enabled);
        Assert.Equal(10f, light.range, 4);
        Assert.Equal(1f, swirl.pullStrength, 4);
        // The portal's own transform is never rescaled.
        Assert.Equal(Vector3.one, portal.transform.localScale);
        Object.Destroy(portal);
    }

    [Fact]
    public void UnitKeepsOriginalsOnNaNAndClampsToZeroAndFull()
    {
        // Non-finite input keeps the originals with a factor of 1, out-of-range values clamp to 0
        // or 1, and 35 becomes 0.35.
        Assert.Equal(1f, PortalEffectRules.Unit(float.NaN));
        Assert.Equal(1f, PortalEffectRules.Unit(float.PositiveInfinity));
        Assert.Equal(0f, PortalEffectRules.Unit(-5f));
        Assert.Equal(1f, PortalEffectRules.Unit(150f));
        Assert.Equal(0.35f, PortalEffectRules.Unit(35f), 5);
        Assert.True(PortalEffectRules.StopsSwirl(-1f));
        Assert.False(PortalEffectRules.StopsSwirl(float.NaN));
    }
}
