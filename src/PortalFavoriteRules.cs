/*
 * Stores and checks a player's favorite portals as JSON entries. Each entry names a portal either
 * by a nonzero token or, as a legacy form, by tag and position. MarkUniqueLocations flags the
 * portals that can be found by location alone. Resolve, ToggleFavorite and Matches read that flag,
 * so it has to be set before they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CyriBex.Travel
{
    public static class PortalFavoriteRules
    {
        /// <summary>
        /// A zero Token marks a legacy entry that is identified by Tag and X, Y, Z.
        /// </summary>
        public sealed class Entry
        {
            public long Token;
            public string Tag;
            public float X, Y, Z;
        }

        private static (string, float, float, float) Location(Entry entry) => (entry.Tag, entry.X, entry.Y, entry.Z);
        private static (string, float, float, float) Location(PortalEntry portal) => (portal.Tag, portal.X, portal.Y, portal.Z);

        /// <summary>
        /// Counts portals per tag and position, for example two "home" portals at (1,2,3) give a
        /// count of 2, so neither of them is unique.
        /// </summary>
        public static void MarkUniqueLocations(IList<PortalEntry> portals)
        {
            var counts = new Dictionary<(string, float, float, float), int>();
            foreach (var portal in portals)
            {
                var key = Location(portal);
                counts.TryGetValue(key, out var count);
                counts[key] = count + 1;
            }
            foreach (var portal in portals) portal.UniqueLocation = counts[Location(portal)] == 1;
        }

        /// <summary>
        /// On any rejection the out list stays empty. Null text counts as an empty, valid list.
        /// </summary>
        public static bool TryRead(string text, out List<Entry> entries)
        {
            entries = new List<Entry>();
            if (text == null) return true;
            if (text.Length > 32768) return false;
            try
            {
                var parsed = JsonConvert.DeserializeObject<List<Entry>>(text);
                // Legacy entries need a tag of allowed length and finite coordinates, because
                // their location is their only identity.
                if (parsed == null || parsed.Count > PortalRules.MaxFavorites || parsed.Any(e => e == null || (e.Token == 0 && (e.Tag == null || e.Tag.Length > PortalRules.MaxTag || !PortalRules.FinitePosition(e.X, e.Y, e.Z))))) return false;
                // Duplicate tokens or duplicate legacy locations are rejected, since either would
                // make one portal match twice.
                if (parsed.Where(e => e.Token != 0).GroupBy(e => e.Token).Any(g => g.Count() > 1) || parsed.Where(e => e.Token == 0).GroupBy(Location).Any(g => g.Count() > 1)) return false;
                entries = parsed;
                return true;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Collects the keys of favorited portals and upgrades legacy entries that match a portal
        /// with a token. The changed flag tells the caller that the entries need saving.
        /// </summary>
        public static HashSet<PortalKey> Resolve(List<Entry> entries, IList<PortalEntry> portals, out bool changed)
        {
            changed = false;
            var tokens = new HashSet<long>();
            var locations = new Dictionary<(string, float, float, float), Entry>();
            foreach (var e in entries)
            {
                if (e.Token != 0) tokens.Add(e.Token); else locations[Location(e)] = e;
            }
            var result = new HashSet<PortalKey>();
            foreach (var portal in portals)
            {
                if (portal.Token != 0 && tokens.Contains(portal.Token)) result.Add(portal.Key);
                // A legacy entry only matches a portal whose location is unique.
                if (!portal.UniqueLocation || !locations.TryGetValue(Location(portal), out var legacy)) continue;
                result.Add(portal.Key);
                if (portal.Token == 0) continue;
                // If the token is new, the legacy entry becomes a token-only entry in place. If
                // the token is already listed, the legacy entry is a duplicate and is dropped.
                if (tokens.Add(portal.Token))
                {
                    legacy.Token = portal.Token;
                    legacy.Tag = null;
                    legacy.X = legacy.Y = legacy.Z = 0;
                }
                else entries.Remove(legacy);
                changed = true;
            }
            return result;
        }

        public static bool ToggleFavorite(List<Entry> entries, PortalEntry portal)
        {
            // A portal with no token and a shared location cannot be told apart, so it cannot be
            // toggled.
            if (portal.Token == 0 && !portal.UniqueLocation) return false;
            if (entries.RemoveAll(e => Matches(e, portal)) > 0) return true;
            // When the list is full, the oldest entry at index 0 is evicted to make room.
            if (entries.Count == PortalRules.MaxFavorites) entries.RemoveAt(0);
            entries.Add(portal.Token == 0 ? new Entry { Tag = portal.Tag, X = portal.X, Y = portal.Y, Z = portal.Z } : new Entry { Token = portal.Token });
            return true;
        }

        internal static bool Matches(Entry entry, PortalEntry portal)
        {
            if (entry.Token == 0) return portal.UniqueLocation && Location(entry).Equals(Location(portal));
            return entry.Token == portal.Token;
        }
    }
}
