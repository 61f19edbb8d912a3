/*
 * Scales the propulsion and steering fields of every tracked ship by two server-or-solo sliders,
 * and adds a HUD line with the local ship's speed and hull. Ships enter the Ships table through
 * Init's scan of ships already loaded and through the Awake postfix. They leave it through the
 * OnDestroyed postfix, and Capture also prunes destroyed keys. A slider change calls ApplyAll,
 * which rewrites each live ship from its stored baseline. The teardown given to Ledger writes the
 * baselines back with multiplier 1, then drops the table, the HUD line and the change handlers.
 */
namespace CyriBex.Travel;

using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Record each loaded ship's stock propulsion once, then scale that record as a
/// whole. Applying from the current value would drift during host editing.
/// </summary>
internal static class ShipTuning
{
    private static Setting<float> _drive;
    private static Setting<float> _steering;
    /// <summary>
    /// Keys are Unity objects, so a destroyed ship can stay in the table while comparing equal to
    /// null; the loops check for that.
    /// </summary>
    private static readonly Dictionary<Ship, Baseline> Ships = new();

    /// <summary>
    /// Stock values read once in Capture; Apply scales these and never reads the ship's current
    /// fields.
    /// </summary>
    private sealed class Baseline
    {
        public float Sail;
        public float Paddle;
        public float Rudder;
        public float Steer;
        public float SteerVelocity;
    }

    public static void Init(SettingsPage page)
    {
        _drive = page.Slider("ship_propulsion", "Ship propulsion",
            1f, 0.5f, 2f, 0.1f, SettingPolicy.ServerOrSolo);
        _steering = page.Slider("ship_steering", "Ship steering",
            1f, 0.5f, 2f, 0.1f, SettingPolicy.ServerOrSolo);
        _drive.Changed += ApplyAll;
        _steering.Changed += ApplyAll;

        HudDock.SetLine("travel.ship", -1, Read);
        Harmony harmony = new("miteren.cyribex.travel.ships");
        LedgerTrack.Patch(harmony, "travel ship tuning");
        harmony.PatchAll(typeof(Patches));

        // Multiplier 1 makes Scale return the baseline unchanged, which restores surviving ships
        // to stock before the table is cleared.
        Ledger.Add("travel ship tuning state", () =>
        {
            foreach (KeyValuePair<Ship, Baseline> item in Ships)
            {
                if (item.Key != null)
                    Apply(item.Key, item.Value, 1f, 1f);
            }

            Ships.Clear();
            HudDock.ClearLine("travel.ship");
            _drive.Changed -= ApplyAll;
            _steering.Changed -= ApplyAll;
            _drive = null;
            _steering = null;
        });

        // The Awake postfix only sees ships spawned from now on, so ships already in the scene are
        // captured here.
        foreach (Ship ship in Object.FindObjectsOfType<Ship>())
            Capture(ship);
    }

    private static void Capture(Ship ship)
    {
        // The keys are copied first because removing from a dictionary while enumerating it
        // throws.
        List<Ship> tracked = new(Ships.Keys);
        foreach (Ship item in tracked)
        {
            if (item == null)
                Ships.Remove(item);
        }

        // An already tracked ship is skipped, so its baseline is never replaced by values that
        // were already scaled.
        if (ship.m_nview == null || !ship.m_nview.IsValid() || Ships.ContainsKey(ship))
            return;

        Baseline baseline = new()
        {
            Sail = ship.m_sailForceFactor,
            Paddle = ship.m_backwardForce,
            Rudder = ship.m_rudderSpeed,
            Steer = ship.m_stearForce,
            SteerVelocity = ship.m_stearVelForceFactor,
        };
        Ships[ship] = baseline;
        Apply(ship, baseline, _drive.Value, _steering.Value);
    }

    /// <summary>
    /// Sail force and backward force follow the drive multiplier; rudder speed and both steering
    /// forces follow the steering one.
    /// </summary>
    private static void Apply(
        Ship ship,
        Baseline baseline,
        float drive,
        float steering)
    {
        ship.m_sailForceFactor =
            ShipTuningRules.Scale(baseline.Sail, drive);
        ship.m_backwardForce =
            ShipTuningRules.Scale(baseline.Paddle, drive);
        ship.m_rudderSpeed =
            ShipTuningRules.Scale(baseline.Rudder, steering);
        ship.m_stearForce =
            ShipTuningRules.Scale(baseline.Steer, steering);
        ship.m_stearVelForceFactor =
            ShipTuningRules.Scale(baseline.SteerVelocity, steering);
    }

    private static void ApplyAll()
    {
        foreach (KeyValuePair<Ship, Baseline> item in Ships)
        {
            if (item.Key != null)
            {
                Apply(item.Key, item.Value, _drive.Value,
                    _steering.Value);
            }
        }
    }

    private static string Read()
    {
        Ship ship = Ship.GetLocalShip();
        if (ship == null || Player.m_localPlayer == null ||
            !ship.IsPlayerInBoat(Player.m_localPlayer))
        {
            return "";
        }

        WearNTear hull = ship.GetComponent<WearNTear>();
        // The hull health fraction becomes a percent: 0.734 prints as 73%, and a speed of 4.26
        // prints as 4.3 m/s. Without a WearNTear component only the speed is shown.
        return hull == null
            ? Lang.T("travel.ship_speed", "{0:0.0} m/s", ship.GetSpeed())
            : Lang.T("travel.ship_speed_hull", "{0:0.0} m/s · Hull {1:0}%",
                ship.GetSpeed(), hull.GetHealthPercentage() * 100f);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Ship), "Awake")]
        [HarmonyPostfix]
        private static void Spawn(Ship __instance) => Capture(__instance);

        [HarmonyPatch(typeof(Ship), "OnDestroyed")]
        [HarmonyPostfix]
        private static void Destroyed(Ship __instance) => Ships.Remove(__instance);
    }
}

public static class ShipTuningRules
{
    /// <summary>
    /// The multiplier is clamped to 0.5–2, and NaN or infinity count as 1. With baseline 10, a
    /// multiplier of 3 gives 20, 0.2 gives 5 and NaN gives 10.
    /// </summary>
    public static float Scale(float baseline, float multiplier)
    {
        return baseline * (float.IsNaN(multiplier) ||
            float.IsInfinity(multiplier)
                ? 1f
                : System.Math.Max(0.5f, System.Math.Min(2f, multiplier)));
    }
}
