/*
 * BepInEx entry point: Awake hands Init to ModuleLife under the module key travel, and OnDisable
 * and OnDestroy report leaving and ending to ModuleLife.
 */
namespace CyriBex.Travel;

using BepInEx;
using CyriBex.Core;

[BepInPlugin(Guid, DisplayName, "1.5.1")]
[BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
public class TravelPlugin : BaseUnityPlugin
{
    public const string Guid = "miteren.cyribex.travel";
    public const string DisplayName = "Cyribex: Travel";

    private void Awake()
    {
        ModuleLife.Start("travel", Init);
    }

    private void OnDisable()
    {
        ModuleLife.Leaving("travel");
    }

    private void OnDestroy()
    {
        ModuleLife.End("travel");
    }

    /// <summary>
    /// All features share one settings page. The portal panel, the weather line and the map
    /// features start only if PanelOwners allows their surface, while the rest always start.
    /// Retired config keys are dropped after every feature has registered its settings.
    /// </summary>
    private void Init()
    {
        SettingsPage page = Settings.Page(Config, "travel", "Travel");
        CrosshairPing.Init(page);
        GreatDropMarkers.Init();
        BedBook.Init();
        ShipTuning.Init(page);
        Roads.Init(page);
        ShipDeck.Init();
        ShipGates.Init(page);
        QuickPortals.Init(page);
        PortalCompanions.Init(page);
        if (PanelOwners.CanUse(PanelSurface.Portals))
            Portals.Init(page);
        PortalEffects.Init(page);
        if (PanelOwners.CanUse(PanelSurface.Weather | PanelSurface.Clock))
            WeatherBar.Init(page);
        if (PanelOwners.CanUse(PanelSurface.Map))
        {
            MapPins.Init(page);
            FullMap.Init(page);
        }
        TransportMarkers.Init(page);
        Settings.DropRetired(Config, new[] { "weather_bar" });
        LegacyConfig.Retire(Config);
        MwLog.Debug("travel ready");
    }
}
