/*
 * Holds the fixed geometry of the full map's side panel and derives the widths laid out from it.
 * The map starts right of the panel: MapLeft is 40 + 320 + 12 = 372, and MapChipLeft is 388.
 */
using System.Collections.Generic;
using System.Text;
using CyriBex.UI;

namespace CyriBex.Travel
{
    // Geometry for the full map's side panel.
    public static class MapPanelRules
    {
        public const float Margin = 40f, PanelWidth = 320f, Gutter = 12f, Inset = 16f;
        public const float FilterGap = 6f, FilterCellHeight = 44f;
        public const float JumpGap = 6f, JumpMeWidth = 49f, JumpHomeWidth = 69f, JumpGraveWidth = 68f;

        public static readonly int FilterColumns = 5;
        public static float MapLeft => Margin + PanelWidth + Gutter;
        public static float MapChipLeft => MapLeft + Inset;
        public static float ChipRowWidth => PanelMath.BodyWidth(PanelWidth);
        /// <summary>
        /// The tracked-pin button takes what remains after the three fixed buttons (49 + 69 + 68 =
        /// 186) and three gaps (18), that is the chip-row width minus 204.
        /// </summary>
        public static float JumpTrackedWidth =>
            ChipRowWidth - JumpMeWidth - JumpHomeWidth - JumpGraveWidth - JumpGap * 3f;

        /// <summary>
        /// Five columns share four gaps; with a gap of 6, each cell is (chip-row width - 24) / 5.
        /// </summary>
        public static float FilterCell(float gap) => (ChipRowWidth - gap * (FilterColumns - 1)) / FilterColumns;
        public static float ChipWidth(float glyph, float label, float count) =>
            ChipMath.Width(glyph + 6f + label, count);

        // The strip rebuilds when this moves.
        public static string ChipSignature(IList<string> labels, IList<string> counts)
        {
            StringBuilder signature = new StringBuilder();
            for (int i = 0; i < labels.Count; i++)
                signature.Append(labels[i]).Append(':').Append(i < counts.Count ? counts[i] : "").Append('|');
            return signature.ToString();
        }
    }
}
