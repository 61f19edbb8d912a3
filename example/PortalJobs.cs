// Portal jobs driven by the example host.
using System;
using System.Linq;
using CyriBex.Travel;
using UnityEngine;

static class PortalJobs
{
    public static void Run()
    {
        PortalEffects();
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
}
