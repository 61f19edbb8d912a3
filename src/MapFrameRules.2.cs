namespace CyriBex.Travel
{
    public static class MapFrameRules
    {
        public const float Width = 5f;
        public const float Radius = 12f;

        /// <summary>
        /// Grows the box by Width on every side, e.g. min (0,0) and max (100,50) give -5,-5 to
        /// 105,55.
        /// </summary>
        public static void Expand(float minX, float minY, float maxX, float maxY, out float left, out float bottom, out float right, out float top)
        {
            left = minX - Width; bottom = minY - Width; right = maxX + Width; top = maxY + Width;
        }
        public static void CloseRect(float margin, out float left, out float bottom, out float right, out float top)
        {
            left = margin; bottom = right = top = margin - Width;
        }
        /// <summary>
        /// Any one of the three conditions keeps the map open.
        /// </summary>
        public static bool ClickClosesMap(bool insideMargin, bool onFrame, bool overPanel = false)
        { return !insideMargin && !onFrame && !overPanel; }
    }
}
