/*
 * Scales the particles, vortex swirl, looping audio, lights and fade of each tracked portal by one
 * shared percent slider. Each portal gets a Bind component: its Start snapshots the portal's
 * original values into a Record kept in Live by instance id, and its OnDestroy drops that record.
 * Apply multiplies those captured originals, so repeated changes never compound. Moving the slider
 * reapplies every record with a particle restart, a newly captured portal is applied once without
 * one, and the teardown callback puts everything back at 100 percent.
 */
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel
{
    internal static class PortalEffects
    {
        /// <summary>
        /// Baseline snapshot for one portal; values are taken once at capture and never refreshed,
        /// so changes made elsewhere after capture are overwritten by the next Apply.
        /// </summary>
        private sealed class Record
        {
            public TeleportWorld Portal;
            public EffectFade Fade;
            public float BaseVolume, BaseLight;
            public readonly List<Particle> Particles = new List<Particle>();
            public readonly List<Swirl> Swirls = new List<Swirl>();
            public readonly List<Loop> Loops = new List<Loop>();
            public readonly List<Glow> Lights = new List<Glow>();
        }
        private struct Particle { public ParticleSystem System; public float Size, Speed, Rate; }
        private struct Swirl { public VortexParticles Vortex; public float Pull, Spin; public bool On; }
        private struct Loop { public AudioSource Source; public float Volume; }
        private struct Glow { public Light Light; public LightLod Lod; public LightFlicker Flicker; public float Range, FlickerBase; public bool On; }
        /// <summary>
        /// Captured is set in Start so Watch can tell a component still waiting for Start, which
        /// will do the capture itself, from one that has already run.
        /// </summary>
        private sealed class Bind : MonoBehaviour
        {
            public bool Captured;
            private TeleportWorld _portal;
            private void Start() { Captured = true; _portal = GetComponent<TeleportWorld>(); Note(_portal); }
            private void OnDestroy() { Forget(_portal); }
        }

        private static Setting<float> _amount;
        /// <summary>
        /// Keyed by Unity instance id; an entry lives from the first Note until OnDestroy removes
        /// it or ApplyAll finds its portal destroyed.
        /// </summary>
        private static readonly Dictionary<int, Record> Live = new Dictionary<int, Record>();

        public static void Init(SettingsPage page)
        {
            _amount = page.Slider("portal_effects", "Portal effects", PortalEffectRules.Default,
                0, 100, PortalEffectRules.Step);
            _amount.Changed += ApplyAll;
            // The registered callback detaches the slider handler, restores every live portal to
            // full strength without a restart and drops all records, after which Current reports
            // 100.
            Ledger.Add("travel portal effects", () =>
            {
                if (_amount != null) _amount.Changed -= ApplyAll;
                foreach (var item in Live) Apply(item.Value, 100, false);
                Live.Clear(); _amount = null;
            });
            // Portals already in the scene at init are picked up here; any others depend on calls
            // to Watch.
            foreach (var portal in Object.FindObjectsOfType<TeleportWorld>()) Watch(portal);
        }

        internal static void Watch(TeleportWorld portal)
        {
            if (portal == null) return;
            var binding = portal.GetComponent<Bind>();
            // Three cases: with no Bind, one is added and its Start does the capture; a started
            // Bind means reapplying now; an unstarted Bind needs nothing, because its Start is
            // still to come.
            if (binding == null) portal.gameObject.AddComponent<Bind>();
            else if (binding.Captured) Note(portal);
        }

        private static void Note(TeleportWorld portal)
        {
            if (portal == null) return;
            var id = portal.GetInstanceID();
            // Capture runs only once per instance id, so a second Note reuses the first baseline
            // instead of snapshotting values that are already scaled.
            if (!Live.TryGetValue(id, out var record))
            {
                record = Capture(portal);
                Live[id] = record;
            }
            Apply(record, Current(), false);
        }

        private static void Forget(TeleportWorld portal)
        {
            if (portal != null) Live.Remove(portal.GetInstanceID());
        }

        /// <summary>
        /// Full strength when the slider does not exist, which is the state before Init and after
        /// teardown.
        /// </summary>
        private static float Current() => _amount == null ? 100f : _amount.Value;

        private static Record Capture(TeleportWorld portal)
        {
            var record = new Record { Portal = portal };
            var fade = portal.m_target_found;
            record.Fade = fade;
            if (fade != null)
            {
                record.BaseVolume = fade.m_baseVolume;
                record.BaseLight = fade.m_lightBaseIntensity;
            }
            // Only active children are collected, so parts that are inactive at capture are never
            // scaled.
            foreach (var p in portal.GetComponentsInChildren<ParticleSystem>(false))
            {
                var main = p.main;
                record.Particles.Add(new Particle
                {
                    System = p, Size = main.startSizeMultiplier, Speed = main.simulationSpeed,
                    Rate = p.emission.rateOverTimeMultiplier,
                });
            }
            foreach (var vortex in portal.GetComponentsInChildren<VortexParticles>(false))
                record.Swirls.Add(new Swirl
                {
                    Vortex = vortex, Pull = vortex.pullStrength, Spin = vortex.vortexStrength,
                    On = vortex.effectOn,
                });
            // Apply sets that source's volume from the fade's scaled base, so listing it here as
            // well would scale it a second way.
            foreach (var audio in portal.GetComponentsInChildren<AudioSource>(false))
                if (audio.loop && (fade == null || audio != fade.m_audioSource))  // EffectFade owns its source
                    record.Loops.Add(new Loop { Source = audio, Volume = audio.volume });
            foreach (var light in portal.GetComponentsInChildren<Light>(false))
            {
                var lod = light.GetComponent<LightLod>();
                var flicker = light.GetComponent<LightFlicker>();
                record.Lights.Add(new Glow
                {
                    Light = light, Lod = lod, Flicker = flicker,
                    Range = lod != null ? lod.m_baseRange : light.range,
                    FlickerBase = flicker != null ? flicker.m_baseIntensity : 0f,
                    On = light.enabled,
                });
            }
            return record;
        }

        /// <summary>
        /// Destroyed portals are gathered and removed after the loop, because removing from Live
        /// while enumerating it would throw.
        /// </summary>
        private static void ApplyAll()
        {
            var percent = Current();
            List<int> dead = null;
            foreach (var item in Live)
            {
                if (item.Value.Portal == null)
                { (dead ?? (dead = new List<int>())).Add(item.Key); continue; }
                Apply(item.Value, percent, true);
            }
            if (dead != null) foreach (var id in dead) Live.Remove(id);
        }

        private static void Apply(Record record, float percent, bool restart)
        {
            // All scaling uses this factor; for example, a base volume of 0.8 at 25 percent
            // becomes 0.2.
            var unit = PortalEffectRules.Unit(percent);
            var fade = record.Fade;
            if (fade != null)
            {
                fade.m_baseVolume = record.BaseVolume * unit;
                fade.m_lightBaseIntensity = record.BaseLight * unit;
                // The fade's audio volume and light intensity are recomputed from its current
                // intensity so the new level shows at once, and a fade light that ends at zero
                // intensity is switched off.
                if (fade.m_audioSource != null) fade.m_audioSource.volume = fade.m_intensity * fade.m_baseVolume;
                if (fade.m_light != null)
                {
                    fade.m_light.intensity = fade.m_intensity * fade.m_lightBaseIntensity;
                    fade.m_light.enabled = fade.m_light.intensity > 0f;
                }
            }
            for (int i = 0; i < record.Particles.Count; i++)
            {
                var item = record.Particles[i];
                if (item.System == null) continue;
                var main = item.System.main;
                main.startSizeMultiplier = item.Size * unit;
                main.simulationSpeed = item.Speed * unit;
                var emission = item.System.emission;
                emission.rateOverTimeMultiplier = item.Rate * unit;
                // A restart clears and replays the systems so existing particles take the new size
                // and speed; without one, live particles are cleared only at zero.
                if (restart) { item.System.Clear(true); item.System.Play(true); }
                else if (unit <= 0f) item.System.Clear(false);
            }
            for (int i = 0; i < record.Swirls.Count; i++)
            {
                var item = record.Swirls[i];
                if (item.Vortex == null) continue;
                item.Vortex.pullStrength = PortalEffectRules.Swirl(item.Pull, percent);
                item.Vortex.vortexStrength = PortalEffectRules.Swirl(item.Spin, percent);
                // The vortex stays on only when it was on at capture and the percent is above
                // zero.
                item.Vortex.effectOn = !PortalEffectRules.StopsSwirl(percent) && item.On;
            }
            for (int i = 0; i < record.Lights.Count; i++)
            {
                var item = record.Lights[i];
                if (item.Light == null) continue;
                // Range scales from the captured baseline, so a range of 10 at 50 percent gives 5
                // however many times Apply has run.
                var range = item.Range * unit;
                if (item.Lod != null) item.Lod.m_baseRange = range;
                item.Light.range = range;
                // A light hidden at zero comes back if it was on at capture; the fade decides its own.
                if (unit <= 0f) item.Light.enabled = false;
                else if (item.On && (fade == null || item.Light != fade.m_light)) item.Light.enabled = true;
                // The flicker's base intensity scales too; a light without LightFlicker keeps its
                // own intensity.
                if (item.Flicker != null) item.Flicker.m_baseIntensity = item.FlickerBase * unit;
            }
            for (int i = 0; i < record.Loops.Count; i++)
            {
                var item = record.Loops[i];
                if (item.Source != null) item.Source.volume = item.Volume * unit;
            }
        }
    }
}
