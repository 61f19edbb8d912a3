/*
 * Maps a 0–100 percent setting to multipliers for portal scale, emission, volume and swirl, each
 * being the original value times the clamped unit factor.
 */
namespace CyriBex.Travel
{
    public static class PortalEffectRules
    {
        public const float Default = 50f;
        public const float Step = 5f;

        public static float Unit(float percent)
        {
            // NaN or infinite input falls back to full strength; otherwise 150 clamps to 1, -5 to
            // 0, and 50 gives 0.5.
            if (float.IsNaN(percent) || float.IsInfinity(percent)) return 1f;
            if (percent < 0f) percent = 0f; else if (percent > 100f) percent = 100f;
            return percent / 100f;
        }
        public static float Scale(float original, float percent) => original * Unit(percent);
        public static float Emission(float original, float percent) => original * Unit(percent);
        public static float Volume(float original, float percent) => original * Unit(percent);
        public static float Swirl(float original, float percent) => original * Unit(percent);
        public static bool StopsSwirl(float percent) => Unit(percent) == 0f;
        public static bool HidesFire(float percent) => Unit(percent) == 0f;
        public static bool Restores(float percent) => Unit(percent) == 1f;
        public static float Arch(float percent) => 1f;
    }
}
