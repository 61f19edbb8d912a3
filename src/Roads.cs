/*
 * Applies the paved-road bonus to the local player: postfixes raise the run and jog speed factors,
 * and a prefix lowers run stamina drain for the duration of CheckRun.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel;

internal static class Roads
{
    private static Setting<float> _bonus;

    public static void Init(SettingsPage page)
    {
        _bonus = page.Slider("paved_road_bonus", "Paved-road bonus (%)", 10f, 0f,
            20f, 1f, SettingPolicy.ServerOwned, false);
        Harmony harmony = new Harmony("miteren.cyribex.travel.roads");
        LedgerTrack.Patch(harmony, "travel paved roads");
        harmony.PatchAll(typeof(Patches));
        Ledger.Add("travel paved roads state", () => { _bonus = null; });
    }

    /// <summary>
    /// Zero for other players and while swimming or attached; otherwise the blue channel of the
    /// terrain paint mask at the last ground point is the paved amount, and a cleared setting
    /// counts as 0 percent.
    /// </summary>
    private static float Bonus(Player player)
    {
        if (player != Player.m_localPlayer || player.IsSwimming() || player.IsAttached()) return 0f;
        Heightmap ground = player.m_lastGroundHeightmap;
        return RoadRules.Bonus(player.IsOnGround(), ground != null,
            ground == null ? 0f : ground.GetPaintMask(player.m_lastGroundPoint).b,
            _bonus == null ? 0f : _bonus.Value);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor"), HarmonyPostfix]
        private static void Run(Player __instance, ref float __result)
        { __result = RoadRules.Speed(__result, Bonus(__instance)); }
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor"), HarmonyPostfix]
        private static void Jog(Player __instance, ref float __result)
        { __result = RoadRules.Speed(__result, Bonus(__instance)); }

        [HarmonyPatch(typeof(Player), "CheckRun"), HarmonyPrefix]
        private static void BeginRun(Player __instance, out float __state)
        {
            __state = __instance.m_runStaminaDrain;
            __instance.m_runStaminaDrain = RoadRules.Stamina(__state, Bonus(__instance));
        }
        /// <summary>
        /// Restores the saved drain even if CheckRun throws; without it each call would scale the
        /// already reduced value again.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CheckRun"), HarmonyFinalizer]
        private static void EndRun(Player __instance, float __state)
        { __instance.m_runStaminaDrain = __state; }
    }
}
