/*
 * Shows a HUD line in slot 1 with the day, the clock and the weather, while the module is live and
 * the HUD shell is enabled. Refresh decides whether the line is set or cleared. It runs at Init,
 * on changes to the HUD shell or weather display, and after Hud.Awake. Read is the callback handed
 * to HudDock and builds the text.
 */
namespace CyriBex.Travel;

using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

/// <summary>HUD line with the day, the clock and the current weather.</summary>
public static class WeatherBar
{
    private const string LineId = "travel.weather";
    /// <summary>
    /// Set by Init and cleared by the teardown; Enabled reports it.
    /// </summary>
    private static bool _live;
    private static Setting<bool> _clock24;

    public static bool Enabled => _live;

    public static void Init(SettingsPage page)
    {
        _live = true;
        page.ShowOn("hud");
        page.Group("HUD");
        _clock24 = page.Toggle("clock_24h", "24-hour clock", true,
            SettingPolicy.Client);
        page.Group(null);
        page.ShowOn(null);
        HudShell.EnabledChanged += Refresh;
        WeatherDisplay.Changed += Refresh;
        // In batch mode Unity runs without graphics, so the Hud patch is not applied.
        if (!Application.isBatchMode)
        {
            Harmony h = new("miteren.cyribex.travel.weatherline");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "travel weather line");
        }

        Refresh();
        Ledger.Add("travel weather line", () =>
        {
            HudDock.ClearLine(LineId);
            HudShell.EnabledChanged -= Refresh;
            WeatherDisplay.Changed -= Refresh;
            _live = false;
            _clock24 = null;
        });
    }

    private static string Read()
    {
        EnvMan env = EnvMan.instance;
        // env is only used after Shows passes, and Shows requires env to be non-null.
        if (!WeatherBarMath.Shows(Enabled, HudParts.MinimapText,
            Player.m_localPlayer != null && env != null && ZNet.instance != null))
        {
            return "";
        }

        WeatherDisplayData weather = WeatherDisplay.Read();
        int day = env.GetDay();
        // Without a Localization instance dayText stays null, and TextLine falls back to its own
        // Day N label.
        string dayText = Localization.instance == null
            ? null
            : Localization.instance.Localize("$msg_newday", day.ToString());
        // A missing clock setting counts as 24-hour. The weather name is shown only when the
        // weather data has no id.
        return WeatherBarMath.TextLine(day, env.GetDayFraction(),
            _clock24 == null || _clock24.Value, weather.Name, dayText,
            WeatherBarMath.ShowsWeatherName(weather.Id));
    }

    private static void Refresh()
    {
        if (Enabled && HudShell.Enabled)
        {
            HudDock.SetLine(LineId, 1, Read);
            return;
        }
        HudDock.ClearLine(LineId);
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        private static void HudAwake() => Refresh();
    }
}
