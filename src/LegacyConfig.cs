using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace CyriBex.Travel
{
    // Settings a released build wrote that no longer exist; removing them
    // from the orphaned entries drops them from the saved file.
    public static class LegacyConfig
    {
        /// <summary>
        /// Removal matches these keys only under the "Settings" section.
        /// </summary>
        public static readonly string[] Retired = { "minimap", "cluster_radius" };

        public static bool Retire(ConfigFile config)
        {
            // OrphanedEntries is read by reflection; if it is missing or not this dictionary type,
            // nothing is removed and false is returned.
            var property = typeof(ConfigFile).GetProperty(
                "OrphanedEntries",
                BindingFlags.Instance | BindingFlags.NonPublic);
            var orphans = property == null ? null : property.GetValue(config, null)
                as Dictionary<ConfigDefinition, string>;
            if (orphans == null) return false;

            var any = false;
            foreach (var key in Retired)
                any |= orphans.Remove(new ConfigDefinition("Settings", key));
            // The file is written only when a key was actually removed.
            if (any) config.Save();
            return any;
        }
    }
}
