/*
 * Place moves a point lying outside the map onto an inset rectangle around the centre, along the
 * line from the centre, then shifts the result by the pivot.
 */
namespace CyriBex.Travel
{
    // A tracked pin that has run off the map is anchored to its rim.
    public static class MapRimRules
    {
        // Moves a point outside the map onto the inset rectangle, along the line from its centre.
        public static bool Place(float x, float y, float width, float height,
            float pivotX, float pivotY, float inset, out float rimX, out float rimY)
        {
            // The pivot-shifted point is written first, so callers still get usable coordinates
            // when Place returns false.
            rimX = x - width * pivotX;
            rimY = y - height * pivotY;
            // A zero, negative or NaN size returns false.
            if (!(width > 0f) || !(height > 0f)) return false;

            // Only points strictly inside return false, and a point exactly on the edge is moved.
            if (x > 0f && y > 0f && x < width && y < height) return false;

            float halfW = width * 0.5f, halfH = height * 0.5f;
            float dx = x - halfW, dy = y - halfH;
            // A negative inset counts as zero, and an inset larger than half a side collapses that
            // side to the centre.
            float innerW = System.Math.Max(0f, halfW - System.Math.Max(0f, inset));
            float innerH = System.Math.Max(0f, halfH - System.Math.Max(0f, inset));
            // The smaller ratio wins, so the point lands on whichever side of the rim it reaches
            // first; a zero offset on one axis leaves only the other ratio.
            float scale = System.Math.Min(dx == 0f ? float.PositiveInfinity : innerW / System.Math.Abs(dx),
                dy == 0f ? float.PositiveInfinity : innerH / System.Math.Abs(dy));

            // Example: width 200, height 100, inset 10, point (300, 50), pivot 0.5: dx = 200, dy =
            // 0, scale = 90 / 200 = 0.45, giving rim (90, 0).
            rimX = halfW + dx * scale - width * pivotX;
            rimY = halfH + dy * scale - height * pivotY;
            return true;
        }
    }
}
