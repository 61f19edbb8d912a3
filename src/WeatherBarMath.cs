/*
 * Builds the weather HUD text and decides when the line and the weather name are shown.
 */
namespace CyriBex.Travel;

using CyriBex.Core;
using System;
using System.Globalization;

public static class WeatherBarMath
{
    public static bool Shows(bool enabled, bool minimapText, bool inWorld)
    {
        return enabled & minimapText & inWorld;
    }

    public static string TextLine(int day, float dayFraction, bool clock24,
        string weather, string dayText = null, bool withWeather = true)
    {
        // Day is clamped to at least 1, so day 0 gives "Day 1 · clock · weather".
        string label = dayText ?? Lang.T("travel.day", "Day {0}",
            Math.Max(1, day).ToString(CultureInfo.InvariantCulture));
        string line = label + " · " + WeatherDisplay.FormatClock(dayFraction, clock24);
        // A blank weather name, or withWeather false, leaves only the day and the clock.
        if (!withWeather || string.IsNullOrWhiteSpace(weather))
            return line;
        return line + " · " + weather;
    }

    public static bool ShowsWeatherName(string cyribexWeatherId)
    {
        // True only for a null or empty id.
        return string.IsNullOrEmpty(cyribexWeatherId);
    }
}
