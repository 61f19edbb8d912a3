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
        QuickTrips();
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

    // A portal at (10, 0, 10) sends the local player to a near and a far linked destination, with
    // quick_portals on and then off; the host keeps the streaming reference on the player.
    static void QuickTrips()
    {
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<ZNetScene>(); world.AddComponent<ZoneSystem>();
        var hud = new GameObject("hud").AddComponent<Hud>();
        var body = new GameObject("traveller");
        body.AddComponent<ZNetView>(); body.AddComponent<Rigidbody>(); body.AddComponent<CapsuleCollider>();
        Player player = Player.m_localPlayer = body.AddComponent<Player>();
        var go = new GameObject("portal");
        go.transform.position = new Vector3(10f, 0f, 10f);
        go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(go.transform.position, "portal_wood".GetStableHashCode());
        var portal = go.AddComponent<TeleportWorld>();
        for (int i = 0; i < 300; i++) Step(player);
        var quick = UnityEngine.Object.FindObjectOfType<TravelPlugin>().Config.Bind("Travel", "quick_portals", true);
        foreach (bool on in new[] { true, false })
        {
            quick.Value = on;
            foreach (var (name, to) in new[] { ("near", new Vector3(20f, 0f, -10f)), ("far", new Vector3(6000f, 0f, 0f)) })
            {
                var target = ZDOMan.instance.CreateNewZDO(to, "portal_wood".GetStableHashCode());
                ZDOExtraData.SetConnection(portal.m_nview.GetZDO().m_uid, ZDOExtraData.ConnectionType.Portal, target.m_uid);
                float began = Time.time, moved = -1f, black = 0f;
                portal.Teleport(player);
                while (player.IsTeleporting() && Time.time - began < 30f)
                {
                    Step(player);
                    if (moved < 0f && player.m_placed) moved = Time.time - began;
                    black = Mathf.Max(black, hud.m_blackScreenAlpha);
                }
                Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"quick portals {(on ? "on" : "off")}, {name} trip ({Vector3.Distance(go.transform.position, to):0} m): moved after {moved:0.00} s, " +
                    $"wait used {Time.time - began:0.00} s, finished at frame {Time.frameCount}, black screen peak {black:0.00}"));
            }
        }
        quick.Value = true;
        foreach (var o in new[] { go, body, hud.gameObject, world }) UnityEngine.Object.Destroy(o);
    }

    // One frame as the game runs it: the world streams around the player.
    static void Step(Player player)
    {
        ZNet.instance.SetReferencePosition(player.transform.position);
        Frames.Step();
    }
}
