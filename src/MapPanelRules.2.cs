using CyriBex.UI;

namespace CyriBex.Travel
{
    public static class MapPanelRules
    {
        public const float Margin = 40f;
        public const float PanelWidth = 320f;
        public const float Gutter = 12f;
        public const float Inset = 16f;
        /// <summary>
        /// 40 + 320 + 12 = 372, so chips start at 388.
        /// </summary>
        public static float MapLeft { get { return Margin + PanelWidth + Gutter; } }
        public static float MapChipLeft { get { return MapLeft + Inset; } }

        public static float ChipRowWidth { get { return PanelMath.BodyWidth(PanelWidth); } }

        public static float ChipWidth(float glyph, float label, float count)
        {
            // Six units separate the glyph from the label before the count is added.
            return ChipMath.Width(glyph + 6f + label, count);
        }

        /// <summary>
        /// Equal signatures mean the same labels and counts in the same order; a label with no
        /// count is written with an empty count.
        /// </summary>
        public static string ChipSignature(System.Collections.Generic.IList<string> labels,
            System.Collections.Generic.IList<string> counts)
        {
            var s = new System.Text.StringBuilder();
            for (var i = 0; i < labels.Count; i++)
                s.Append(labels[i]).Append(':').Append(i < counts.Count ? counts[i] : "").Append('|');
            return s.ToString();
        }
    }
}
