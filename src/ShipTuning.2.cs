using System.Collections.Generic;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>
    /// Every scaled value is computed from the baseline captured when the ship was first seen, so
    /// repeated slider changes never compound.
    /// </summary>
    internal static class ShipTuning
    {
        private sealed class Baseline
        {
            public float Sail, Paddle, Rudder, Steer, Velocity;
        }
        /// <summary>
        /// Keys are Unity objects. Destroyed ones compare equal to null, so stale entries are swept
        /// in Capture and skipped in loops.
        /// </summary>
        private static readonly Dictionary<Ship, Baseline> Ships = new Dictionary<Ship, Baseline>();
        private static Setting<float> _drive, _steering;

        private static class Patches
        {
            [HarmonyPatch(typeof(Ship), "Awake")]
            [HarmonyPostfix]
            private static void Spawn(Ship __instance)
            {
                // Catches ships spawned after Init. Ships already present are captured by the scan
                // at the end of Init.
                Capture(__instance);
            }
            [HarmonyPatch(typeof(Ship), "OnDestroyed")]
            [HarmonyPostfix]
            private static void Destroyed(Ship __instance) { Ships.Remove(__instance); }
        }

        public static void Init(SettingsPage page)
        {
            _drive = page.Slider("ship_propulsion", "Ship propulsion", 1f, 0.5f, 2f, 0.1f,
                SettingPolicy.TimedApply);
            _steering = page.Slider("ship_steering", "Ship steering", 1f, 0.5f, 2f, 0.1f,
                SettingPolicy.TimedApply);
            _drive.Changed += ApplyAll;
            _steering.Changed += ApplyAll;
            HudDock.SetLine("travel.ship", -1, Read);
            Harmony harmony = new Harmony("miteren.cyribex.travel.ships");
            LedgerTrack.Patch(harmony, "travel ship tuning");
            harmony.PatchAll(typeof(Patches));
            Ledger.Add("travel ship tuning state", () =>
            {
                // Restores each live ship to multiplier 1 before its baseline is forgotten.
                foreach (KeyValuePair<Ship, Baseline> item in Ships)
                    if (item.Key != null) Apply(item.Key, item.Value, 1f, 1f);
                Ships.Clear(); HudDock.ClearLine("travel.ship");
                _drive.Changed -= ApplyAll; _steering.Changed -= ApplyAll;
                _drive = null; _steering = null;
            });
            // ContainsKey in Capture makes this scan harmless for ships the Awake hook already
            // recorded.
            foreach (Ship ship in UnityEngine.Object.FindObjectsOfType<Ship>()) Capture(ship);
        }

        private static void Capture(Ship ship)
        {
            // Keys are copied first because the dictionary cannot be modified while it is
            // enumerated.
            foreach (Ship stale in new List<Ship>(Ships.Keys))
                if (stale == null) Ships.Remove(stale);
            if (ship.m_nview == null || !ship.m_nview.IsValid() || Ships.ContainsKey(ship)) return;
            Baseline b = new Baseline
            {
                Sail = ship.m_sailForceFactor, Paddle = ship.m_backwardForce,
                Rudder = ship.m_rudderSpeed, Steer = ship.m_stearForce,
                Velocity = ship.m_stearVelForceFactor
            };
            Ships[ship] = b;
            // Example: a sail baseline of 0.05 with drive 1.5 becomes 0.075.
            Apply(ship, b, _drive.Value, _steering.Value);
        }
        private static void Apply(Ship ship, Baseline b, float drive, float steering)
        {
            ship.m_sailForceFactor = ShipTuningRules.Scale(b.Sail, drive);
            ship.m_backwardForce = ShipTuningRules.Scale(b.Paddle, drive);
            ship.m_rudderSpeed = ShipTuningRules.Scale(b.Rudder, steering);
            ship.m_stearForce = ShipTuningRules.Scale(b.Steer, steering);
            ship.m_stearVelForceFactor = ShipTuningRules.Scale(b.Velocity, steering);
        }
        private static void ApplyAll()
        {
            foreach (KeyValuePair<Ship, Baseline> item in Ships)
                if (item.Key != null) Apply(item.Key, item.Value, _drive.Value, _steering.Value);
        }
        private static string Read()
        {
            Ship ship = Ship.GetLocalShip();
            // An empty line hides the readout whenever the local player is not aboard.
            if (ship == null || Player.m_localPlayer == null || !ship.IsPlayerInBoat(Player.m_localPlayer)) return "";
            WearNTear hull = ship.GetComponent<WearNTear>();
            return hull == null
                ? Lang.T("travel.ship_speed", "{0:0.0} m/s", ship.GetSpeed())
                : Lang.T("travel.ship_speed_hull", "{0:0.0} m/s · Hull {1:0}%", ship.GetSpeed(), hull.GetHealthPercentage() * 100f);
        }
    }

    public static class ShipTuningRules
    {
        public static float Scale(float baseline, float multiplier)
        {
            // NaN and infinity act as 1, and other values clamp to [0.5, 2]. For example, 3 gives
            // 2 and 0.2 gives 0.5.
            float m = float.IsNaN(multiplier) || float.IsInfinity(multiplier) ? 1f : System.Math.Max(0.5f, System.Math.Min(2f, multiplier));
            return baseline * m;
        }
    }
}
