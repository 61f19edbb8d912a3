/*
 * Geometry and click rules for the map frame. Expand grows the world bounds by Width on each side,
 * CloseRect derives a rectangle from a margin, and ClickClosesMap combines three hit tests.
 */
namespace CyriBex.Travel
{
    /// <summary>
    /// The map's viewport: five metres wider than the playable world on every side.
    /// </summary>
    public static class MapFrameRules
    {
        public const float Width = 5f;
        public const float Radius = 12f;

        /// <summary>
        /// The viewport's edges for the playable world's own bounds.
        /// </summary>
        public static void Expand(float minX, float minY, float maxX, float maxY,
            out float left, out float bottom, out float right, out float top)
        {
            // For world bounds of -100 to 100 on both axes this gives -105 to 105.
            left = minX - Width;
            bottom = minY - Width;
            right = maxX + Width;
            top = maxY + Width;
        }

        /// <summary>
        /// The rectangle a click is judged against when deciding whether it closes the map.
        /// </summary>
        public static void CloseRect(float margin,
            out float left, out float bottom, out float right, out float top)
        {
            left = margin;
            bottom = right = top = margin - Width;
        }

        /// <summary>
        /// A click closes the map only when it is neither inside the margin, on the frame
        /// nor over a panel.
        /// </summary>
        public static bool ClickClosesMap(bool insideMargin, bool onFrame, bool overPanel = false)
        {
            // Any one of the three flags being true keeps the map open.
            return !insideMargin && !onFrame && !overPanel;
        }
    }
}
