/*
 * Registers the pin-clustering toggle in the HUD page's Map group and forwards clustering to
 * PinClusters, passing a pin size of zero when the toggle is off or not registered. Toggling
 * refreshes the full map's pins.
 */
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Travel
{
    // Clusters the full map pins. The arithmetic and its bounds are PinClusters'.
    public static class MapPins
    {
        private static Setting<bool> _on;
        public static bool Enabled => _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            page.ShowOn("hud");
            page.Group("Map");
            _on = page.Toggle("pin_clusters", "Cluster map pins", true);
            page.Group(null);
            page.ShowOn(null);
            _on.Changed += FullMap.RefreshPins;
            // Teardown unsubscribes and nulls the setting, so Enabled reads false afterwards.
            Ledger.Add("travel map pins state", () => { _on.Changed -= FullMap.RefreshPins; _on = null; });
        }

        public static List<PinClusters.Cluster> Build(IList<PinClusters.Pin> pins, float zoom,
            float pinSize, float minZoom, PinClusters.Workspace work = null)
        {
            // The zoom, minimum zoom and workspace pass through unchanged, and only the pin size
            // is gated.
            return PinClusters.Build(pins, zoom, Enabled ? pinSize : 0f, minZoom, work);
        }
    }
}
