using System;
using System.Globalization;
using CyriBex.Core;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Travel
{
    [BepInPlugin(Guid, DisplayName, "1.0.1")]
    [BepInDependency("miteren.cyribex.core")]
    public class TravelPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.travel";
        public const string DisplayName = "Cyribex: Travel";

        /// <summary>
        /// Setup runs through ModuleLife under the "travel" id, which the disable and destroy hooks
        /// also report.
        /// </summary>
        void Awake() { ModuleLife.Start("travel", Init); }
        void OnDisable() { ModuleLife.Leaving("travel"); }
        void OnDestroy() { ModuleLife.End("travel"); }

        void Init()
        {
            SettingsPage page = Settings.Page(Config, "travel", "Travel");
            MapPins.Init(page);
            BedBook.Init();
            ShipTuning.Init(page);
            Roads.Init(page);
            ShipDeck.Init();
            QuickPortals.Init(page);
            Portals.Init(page);
            PortalEffects.Init(page);
            WeatherBar.Init(page);
            FullMap.Init(page);
            TransportMarkers.Init(page);
            // Retired keys are dropped only after every module has declared its own settings.
            Settings.DropRetired(Config, "weather_bar");
            LegacyConfig.Retire(Config);
            MwLog.Debug("travel ready");
        }
    }

    /// <summary>
    /// Adds a day, clock and weather line to the HUD dock while the HUD shell is enabled.
    /// </summary>
    public static class WeatherBar
    {
        const string LineId = "travel.weather";
        static bool _live;
        static Setting<bool> _clock24;

        public static bool Enabled { get { return _live; } }

        public static void Init(SettingsPage page)
        {
            // Set before Refresh so the first Refresh registers the line.
            _live = true;
            _clock24 = page.Toggle("clock_24h", "24-hour clock", true);
            HudShell.EnabledChanged += Refresh;
            WeatherDisplay.Changed += Refresh;
            // Batch mode has no HUD, so the Hud patch is skipped there.
            if (!Application.isBatchMode)
            {
                Harmony harmony = new Harmony("miteren.cyribex.travel.weatherline");
                harmony.PatchAll(typeof(Patches));
                LedgerTrack.Patch(harmony, "travel weather line");
            }
            Refresh();
            Ledger.Add("travel weather line", () =>
            {
                HudDock.ClearLine(LineId); HudShell.EnabledChanged -= Refresh;
                WeatherDisplay.Changed -= Refresh; _live = false; _clock24 = null;
            });
        }

        static string Read()
        {
            EnvMan env = EnvMan.instance;
            // Returns empty unless enabled, minimap text is on, and player, EnvMan and ZNet all
            // exist. That check guarantees env is non-null below.
            if (!WeatherBarMath.Shows(Enabled, HudParts.MinimapText, Player.m_localPlayer != null && env != null && ZNet.instance != null))
                return "";
            WeatherDisplayData weather = WeatherDisplay.Read();
            int day = env.GetDay();
            // Without localization newDay stays null, and TextLine falls back to its own "Day N".
            string newDay = Localization.instance == null ? null : Localization.instance.Localize("$msg_newday", day.ToString());
            // A null setting counts as the 24-hour clock.
            return WeatherBarMath.TextLine(day, env.GetDayFraction(), _clock24 == null || _clock24.Value,
                weather.Name, newDay, WeatherBarMath.ShowsWeatherName(weather.Id));
        }

        static void Refresh()
        {
            if (Enabled && HudShell.Enabled) HudDock.SetLine(LineId, 1, Read);
            else HudDock.ClearLine(LineId);
        }

        static class Patches
        {
            [HarmonyPatch(typeof(Hud), "Awake")]
            [HarmonyPostfix]
            static void HudAwake() { WeatherBar.Refresh(); }
        }
    }

    public static class WeatherBarMath
    {
        public static bool Shows(bool enabled, bool minimapText, bool inWorld) { return enabled && minimapText && inWorld; }
        public static string TextLine(int day, float dayFraction, bool clock24, string weather,
            string dayText = null, bool withWeather = true)
        {
            // Day is at least 1, so day 0 shows "Day 1". Digits use the invariant culture.
            if (dayText == null) dayText = Lang.T("travel.day", "Day {0}", Math.Max(1, day).ToString(CultureInfo.InvariantCulture));
            string clock = dayText + " · " + WeatherDisplay.FormatClock(dayFraction, clock24);
            // The weather part is omitted when the name is blank or withWeather is false.
            return !withWeather || string.IsNullOrWhiteSpace(weather) ? clock : clock + " · " + weather;
        }
        /// <summary>
        /// The weather name is shown only when there is no cyribex weather id.
        /// </summary>
        public static bool ShowsWeatherName(string cyribexWeatherId) { return string.IsNullOrEmpty(cyribexWeatherId); }
    }
}
