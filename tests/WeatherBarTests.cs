/*
 * Checks the weather bar docked on the HUD: its line follows the day, the time and the weather,
 * and the clock setting switches between 24-hour and 12-hour text. It reads null while the HUD
 * shell is off or after the plugin unloads. The WeatherBarMath tests cover day clamping, dropping
 * the weather and the display gates.
 */
using CyriBex.Core;
using CyriBex.Travel;
using CyriBex.Travel.Tests;
using UnityEngine;
using Xunit;

public class WeatherBarTests
{
    [Fact]
    public void LoadedPluginDocksDayClockAndWeatherUntilUnload()
    {
        var host = new PluginHost();
        new ZDOMan(1);
        var world = new GameObject("world");
        world.AddComponent<ZNet>(); world.AddComponent<Hud>();
        EnvMan env = world.AddComponent<EnvMan>();
        Player player = PluginHost.SpawnLocalPlayer();
        // The day label comes from the localized "msg_newday" word, with $1 replaced by the day
        // number.
        Localization.instance.AddWord("msg_newday", "Day $1");
        // A day fraction of 18.5/24 is 18:30, which reads 6:30 PM in 12-hour mode.
        env.m_day = 3; env.m_dayFraction = 18.5f / 24f; env.m_weather = "Rain";

        Assert.Equal("Day 3 · 18:30 · Rain", HudDock.Read("travel.weather"));
        host.Host.GetComponent<TravelPlugin>().Config.Bind("Travel", "clock_24h", true).Value = false;
        Assert.Equal("Day 3 · 6:30 PM · Rain", HudDock.Read("travel.weather"));
        // The docked line is gated by HudShell.Enabled and comes back when the shell is enabled
        // again.
        HudShell.Enabled = false;
        Assert.Null(HudDock.Read("travel.weather"));
        HudShell.Enabled = true;
        Assert.NotNull(HudDock.Read("travel.weather"));
        host.Dispose();
        Assert.Null(HudDock.Read("travel.weather"));
        Object.Destroy(player.gameObject); Object.Destroy(world);
    }

    [Fact]
    public void TextLineClampsDayAndDropsBlankOrUnwantedWeather()
    {
        // Day 0 is shown as Day 1. A fraction of 0.25 is 06:00. Blank weather, or a sixth argument
        // of false, drops the weather part.
        Assert.Equal("Day 1 · 06:00 · Fog", WeatherBarMath.TextLine(0, 0.25f, true, "Fog"));
        Assert.Equal("Day 2 · 06:00", WeatherBarMath.TextLine(2, 0.25f, true, "  "));
        Assert.Equal("Day 2 · 06:00", WeatherBarMath.TextLine(2, 0.25f, true, "Fog", null, false));
        // A fifth argument replaces the day label. The 12-hour clock has no leading zero.
        Assert.Equal("Dawn · 6:00 AM · Fog", WeatherBarMath.TextLine(2, 0.25f, false, "Fog", "Dawn"));
    }

    [Fact]
    public void LineAndWeatherNameShowOnlyWhenAllowed()
    {
        // The line shows only when all three flags are true. A weather name is allowed when it is
        // null or empty, and "storm" is not.
        Assert.True(WeatherBarMath.Shows(true, true, true));
        Assert.False(WeatherBarMath.Shows(false, true, true));
        Assert.False(WeatherBarMath.Shows(true, false, true));
        Assert.False(WeatherBarMath.Shows(true, true, false));
        Assert.True(WeatherBarMath.ShowsWeatherName(null));
        Assert.True(WeatherBarMath.ShowsWeatherName(""));
        Assert.False(WeatherBarMath.ShowsWeatherName("storm"));
    }
}
