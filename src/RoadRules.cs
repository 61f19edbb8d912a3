/*
 * Bonus clamps percent to 0–20 and divides by 100, so 10 gives 0.1: speed times 1.1, stamina times
 * 0.9.
 */
using System;

namespace CyriBex.Travel;

public static class RoadRules
{
    public static float Bonus(bool grounded, bool terrain, float paved, float percent)
    {
        return grounded && terrain && paved >= 0.5f && !float.IsNaN(percent) && !float.IsInfinity(percent) ?
            Math.Max(0f, Math.Min(20f, percent)) / 100f : 0f;
    }
    public static float Speed(float native, float bonus) { return native * (1f + bonus); }
    public static float Stamina(float native, float bonus) { return native * (1f - bonus); }
}
