using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel;

/// <summary>
/// Middle mouse pings the world point under the crosshair, the same ping that the map card
/// sends through Chat.SendPing. Nothing is sent when the look ray hits nothing in range.
/// </summary>
internal static class CrosshairPing
{
    private const float Range = 1000f;
    private static Setting<bool> _enabled;

    public static void Init(SettingsPage page)
    {
        _enabled = page.Toggle("crosshair_ping", "Ping under the crosshair (middle mouse)", true);
        Harmony harmony = new Harmony("miteren.cyribex.travel.crosshairping");
        LedgerTrack.Patch(harmony, "travel crosshair ping");
        harmony.PatchAll(typeof(Patches));
        Ledger.Add("travel crosshair ping state", () => { _enabled = null; });
    }

    public static bool Ping(Player player)
    {
        if (Chat.instance == null || player.m_eye == null
            || !Physics.Raycast(player.m_eye.position, player.m_lookDir, out RaycastHit hit, Range)) return false;
        Chat.instance.SendPing(hit.point);
        return true;
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        private static void Update(Player __instance)
        {
            if (__instance == Player.m_localPlayer && _enabled != null && _enabled.Value
                && ZInput.GetKeyDown(KeyCode.Mouse2)) Ping(__instance);
        }
    }
}
