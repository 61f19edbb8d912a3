/*
 * Pure helpers behind the map overlay: they sort native pin type numbers into eight filter groups,
 * hold each group's on/off switch, sync those switches with the native per-type visibility array,
 * and build the sorted, capped pin search list. ToFilter and PinTypes map between types and groups
 * in both directions. IsListed decides which native types count at all, and Counts, BuildList and
 * the reconcile helpers skip every unlisted type. FilterState and Counts index arrays by the
 * PinFilter enum's integer value, so AllFilters and the enum must keep the same length and order.
 * The remaining members are stateless formatters and layout calculations for labels, clusters, the
 * scale bar, the clock and the info card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Travel
{
    // Map pin filters, search list and formatters.
    public static class MapRules
    {
        /// <summary>
        /// Listed in the enum's own order, so position i holds the filter whose integer value is i;
        /// its Length sizes the FilterState and Counts arrays.
        /// </summary>
        public static readonly PinFilter[] AllFilters =
        {
            PinFilter.Home, PinFilter.Portal, PinFilter.Boss, PinFilter.Camp,
            PinFilter.Ore, PinFilter.Death, PinFilter.Custom, PinFilter.Players,
        };

        /// <summary>
        /// The five plain icon types, the same set HidePinAtZoom treats as plain icons, here in a
        /// display order rather than numeric order.
        /// </summary>
        public static readonly int[] PlaceableTypes =
        {
            (int)Minimap.PinType.Icon3,
            (int)Minimap.PinType.Icon1,
            (int)Minimap.PinType.Icon0,
            (int)Minimap.PinType.Icon4,
            (int)Minimap.PinType.Icon2,
        };

        public const float DefaultHideZoom = 0.15f;
        /// <summary>
        /// Default cap for BuildList.
        /// </summary>
        public const int ListCap = 200;

        // One switch per filter.
        public sealed class FilterState
        {
            /// <summary>
            /// AllFilters is a static field of the outer class, so it is already initialised when
            /// this instance field is sized.
            /// </summary>
            private readonly bool[] _enabled = new bool[AllFilters.Length];
            public FilterState(bool defaultState = true)
            { for (int i = 0; i < _enabled.Length; i++) _enabled[i] = defaultState; }
            /// <summary>
            /// Indexes by the enum's integer value; a value cast from outside 0 to 7 throws an
            /// index exception.
            /// </summary>
            public bool IsEnabled(PinFilter filter)
            { return _enabled[(int)filter]; }
            public void SetEnabled(PinFilter filter, bool value)
            { _enabled[(int)filter] = value; }
            /// <summary>
            /// Never throws for any pin type, because ToFilter sends every unknown or negative type
            /// to Custom.
            /// </summary>
            public bool IsPinVisible(int pinType)
            { return _enabled[(int)ToFilter(pinType)]; }
        }

        // Label candidates: protected labels first, then own labels, then the
        // nearest. Usable with List.Sort.
        public struct PinName : IComparable<PinName>
        {
            public int Index;
            public float Left, Bottom, Right, Top, DistanceSquared;
            public bool Protected, Own, Hidden;
            /// <summary>
            /// Strict comparisons on all four edges, so two boxes that only share an edge, such as
            /// Right 10 against Left 10, do not overlap.
            /// </summary>
            public bool Overlaps(PinName other)
            { return Left < other.Right && Right > other.Left && Bottom < other.Top && Top > other.Bottom; }
            /// <summary>
            /// Sorts protected labels first, then own labels, then by ascending distance. Index
            /// breaks the last tie, so no two candidates compare equal. Comparing other against
            /// this on the bool fields puts true before false.
            /// </summary>
            public int CompareTo(PinName other)
            {
                int c = other.Protected.CompareTo(Protected); if (c != 0) return c;
                c = other.Own.CompareTo(Own); if (c != 0) return c;
                c = DistanceSquared.CompareTo(other.DistanceSquared);
                return c != 0 ? c : Index.CompareTo(other.Index);
            }
        }

        // Hides a label that overlaps an earlier visible one; protected labels stay.
        public static void CullPinNames(List<PinName> names)
        {
            // After sorting, every earlier entry has higher priority, so a label only has to be
            // checked against the ones before it.
            names.Sort();
            for (int i = 0; i < names.Count; i++)
            {
                PinName name = names[i];
                // Clears the flag left by an earlier call, because the inner loop relies only on
                // flags set during this pass.
                name.Hidden = false;
                // Protected labels are never hidden, even when they overlap each other.
                if (!name.Protected)
                    for (int j = 0; j < i; j++)
                        if (!names[j].Hidden && name.Overlaps(names[j])) { name.Hidden = true; break; }
                // PinName is a struct, so the changed copy must be written back into the list.
                names[i] = name;
            }
        }

        /// <summary>
        /// One search list row; Distance is the main sort key and Name is always passed through
        /// DisplayName before it is shown or compared.
        /// </summary>
        public struct PinEntry
        {
            public int Index;
            public int Type; // native pin type
            public string Name; // raw native name
            public float Distance;
            public bool CrossedOff;
        }

        /// <summary>
        /// Two native types fold into Home. Everything else that is not named here falls into
        /// Custom, including unlisted and negative types.
        /// </summary>
        public static PinFilter ToFilter(int pinType)
        {
            switch (pinType)
            {
                case (int)Minimap.PinType.Icon1:
                case (int)Minimap.PinType.Bed: return PinFilter.Home;
                case (int)Minimap.PinType.Icon4: return PinFilter.Portal;
                case (int)Minimap.PinType.Boss: return PinFilter.Boss;
                case (int)Minimap.PinType.Icon0: return PinFilter.Camp;
                case (int)Minimap.PinType.Icon2: return PinFilter.Ore;
                case (int)Minimap.PinType.Death: return PinFilter.Death;
                case (int)Minimap.PinType.Player: return PinFilter.Players;
                default: return PinFilter.Custom;
            }
        }

        /// <summary>
        /// The reverse of ToFilter. Custom returns only the five named markers, not every type that
        /// ToFilter would put into Custom.
        /// </summary>
        public static int[] PinTypes(PinFilter filter)
        {
            switch (filter)
            {
                case PinFilter.Home:
                    return new[] { (int)Minimap.PinType.Icon1, (int)Minimap.PinType.Bed };
                case PinFilter.Portal:
                    return new[] { (int)Minimap.PinType.Icon4 };
                case PinFilter.Boss:
                    return new[] { (int)Minimap.PinType.Boss };
                case PinFilter.Camp:
                    return new[] { (int)Minimap.PinType.Icon0 };
                case PinFilter.Ore:
                    return new[] { (int)Minimap.PinType.Icon2 };
                case PinFilter.Death:
                    return new[] { (int)Minimap.PinType.Death };
                case PinFilter.Players:
                    return new[] { (int)Minimap.PinType.Player };
                default: // Custom collects the remaining native markers.
                    return new[]
                    {
                        (int)Minimap.PinType.Icon3, (int)Minimap.PinType.Hildir1,
                        (int)Minimap.PinType.Hildir2, (int)Minimap.PinType.Hildir3,
                        (int)Minimap.PinType.Hildir4
                    };
            }
        }

        // Turns on the native bin for a pin about to be added; returns the
        // bin that was turned on, or -1 when nothing changed.
        public static int PrepareAddPin(bool[] native, int type)
        {
            if (native == null) return -1;
            // An out-of-range type falls back to the Icon3 bin before it is checked.
            if (type < 0 || type >= native.Length) type = (int)Minimap.PinType.Icon3;
            // Covers an array too short to hold the Icon3 index, and a bin that is already on.
            if (type >= native.Length || native[type]) return -1;
            native[type] = true;
            return type;
        }

        // True when a listed bin other than the prepared one differs from the
        // filter state.
        public static bool FilterTintChanged(bool[] native, FilterState state,
            int preparedType)
        {
            // Pass -1 as preparedType to check every listed bin.
            if (native == null || state == null) return false;
            for (int i = 0; i < native.Length; i++)
                if (i != preparedType && IsListed(i) && native[i] != state.IsPinVisible(i)) return true;
            return false;
        }

        // Takes a listed native bin's value into the filter state.
        public static bool AdoptNativeFilter(bool[] native, int type, FilterState state)
        {
            // Rejects unlisted and out-of-range types, and null inputs, with false.
            if (native == null || state == null || type < 0 || type >= native.Length || !IsListed(type)) return false;
            // Sets the whole group. For example, adopting the Bed bin also decides Icon1 the next
            // time ReconcileFilters runs.
            state.SetEnabled(ToFilter(type), native[type]);
            return true;
        }

        // Only listed bins. Returns true if any native bin changed.
        public static bool ReconcileFilters(bool[] native, FilterState state)
        {
            if (native == null || state == null) return false;
            bool changed = false;
            for (int i = 0; i < native.Length; i++)
            {
                if (!IsListed(i)) continue;
                if (native[i] != state.IsPinVisible(i)) { native[i] = state.IsPinVisible(i); changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// Config key per filter; an out-of-range enum value shares the Custom key.
        /// </summary>
        public static string GetSettingKey(PinFilter filter)
        {
            switch (filter)
            {
                case PinFilter.Home: return "map_filter_home";
                case PinFilter.Portal: return "map_filter_portal";
                case PinFilter.Boss: return "map_filter_boss";
                case PinFilter.Camp: return "map_filter_camp";
                case PinFilter.Ore: return "map_filter_ore";
                case PinFilter.Death: return "map_filter_death";
                case PinFilter.Custom: return "map_filter_custom";
                case PinFilter.Players: return "map_filter_players";
                default: return "map_filter_custom";
            }
        }

        /// <summary>
        /// Localised label through Lang.T with an English fallback. It also names unnamed pins and
        /// is searched by Matches.
        /// </summary>
        public static string GetFilterLabel(PinFilter filter)
        {
            switch (filter)
            {
                case PinFilter.Home: return Lang.T("travel.home", "Home");
                case PinFilter.Portal: return Lang.T("travel.portal", "Portal");
                case PinFilter.Boss: return Lang.T("travel.boss", "Boss");
                case PinFilter.Camp: return Lang.T("travel.camp", "Camp");
                case PinFilter.Ore: return Lang.T("travel.ore", "Ore");
                case PinFilter.Death: return Lang.T("travel.death", "Death");
                case PinFilter.Custom: return Lang.T("travel.custom", "Custom");
                case PinFilter.Players: return Lang.T("travel.players", "Players");
                default: return Lang.T("travel.custom", "Custom");
            }
        }

        // Icon glyph name per filter.
        public static string Glyph(PinFilter filter)
        {
            switch (filter)
            {
                case PinFilter.Home: return "house";
                case PinFilter.Portal: return "portal";
                case PinFilter.Boss: return "crown";
                case PinFilter.Camp: return "fire";
                case PinFilter.Ore: return "gem";
                case PinFilter.Death: return "skull";
                case PinFilter.Players: return "user";
                default: return "pin";
            }
        }

        // Native markers that the filter and search lists can draw.
        public static bool IsListed(int pinType)
        {
            // Five native types are never listed. Every other non-negative type is listed, even
            // one that no filter names explicitly.
            if (pinType == (int)Minimap.PinType.Shout
                || pinType == (int)Minimap.PinType.None
                || pinType == (int)Minimap.PinType.RandomEvent
                || pinType == (int)Minimap.PinType.Ping
                || pinType == (int)Minimap.PinType.EventArea)
                return false;
            return pinType >= 0;
        }

        // A text field takes the keys while the popover is open or the search
        // field has, or just had, focus.
        public static bool Typing(bool active, bool overlayVisible,
            bool popover, bool searchFocused, bool searchWasFocused)
        {
            // All three gates must hold. Keeping the previous frame's focus lets a keypress that
            // blurs the field still count as typing.
            return active && overlayVisible && (popover || searchFocused || searchWasFocused);
        }

        // Over the panel on the large map, the wheel does not zoom the map.
        public static float ScrollWheel(float native, bool enabled,
            bool active, bool largeMap, bool overPanel)
        {
            // Returning 0 swallows the wheel input; in every other case the native value passes
            // through unchanged.
            return enabled && active && largeMap && overPanel ? 0f : native;
        }

        public static bool AvailablePin(int type, long owner, float sharedFade)
        { return IsListed(type) && SharedPinVisible(owner, sharedFade); }
        public static bool VisiblePin(int type, long owner, float sharedFade,
            FilterState state)
        { return AvailablePin(type, owner, sharedFade) && state.IsPinVisible(type); }
        /// <summary>
        /// An owner ID of zero passes whatever the fade is; any other owner needs a fade above
        /// zero.
        /// </summary>
        public static bool SharedPinVisible(long ownerID, float sharedFade)
        { return ownerID == 0 || sharedFade > 0f; }

        // Past the zoom threshold on the large map, plain icons hide unless
        // checked or important.
        public static bool HidePinAtZoom(int type, bool checkedPin, bool important,
            bool largeMap, float zoom, float threshold)
        {
            // A threshold at or below zero turns hiding off, and a zoom exactly at the threshold
            // still shows the pin.
            if (!largeMap || checkedPin || important || threshold <= 0f || zoom <= threshold) return false;
            return type == (int)Minimap.PinType.Icon0 || type == (int)Minimap.PinType.Icon1
                || type == (int)Minimap.PinType.Icon2 || type == (int)Minimap.PinType.Icon3
                || type == (int)Minimap.PinType.Icon4;
        }

        /// <summary>
        /// Indexed by the enum's integer value; a null list gives all zeros.
        /// </summary>
        public static int[] Counts(IList<int> pinTypes)
        {
            int[] counts = new int[AllFilters.Length];
            if (pinTypes == null) return counts;
            foreach (int type in pinTypes)
                if (IsListed(type)) counts[(int)ToFilter(type)]++;
            return counts;
        }

        public static int Total(int[] counts)
        {
            int total = 0;
            if (counts != null) foreach (int c in counts) total += c;
            return total;
        }

        /// <summary>
        /// The singular form is used only for exactly 1. A negative total prints as 0 in the plural
        /// form.
        /// </summary>
        public static string SearchPlaceholder(int total)
        {
            string count = Math.Max(0, total).ToString(CultureInfo.InvariantCulture);
            return total == 1
                ? Lang.T("travel.search_pin", "Search {0} pin", count)
                : Lang.T("travel.search_pins", "Search {0} pins", count);
        }

        /// <summary>
        /// With five of the eight switches on, this returns the "{0} of {1}" text filled as 5 of 8.
        /// </summary>
        public static string ShowMeta(FilterState state)
        {
            int count = 0;
            foreach (PinFilter filter in AllFilters) if (state.IsEnabled(filter)) count++;
            if (count == AllFilters.Length) return Lang.T("travel.all", "All");
            if (count == 0) return Lang.T("travel.none", "None");
            return Lang.T("travel.filters_on", "{0} of {1}",
                count.ToString(CultureInfo.InvariantCulture),
                AllFilters.Length.ToString(CultureInfo.InvariantCulture));
        }

        public static string DisplayName(string name, int pinType)
        {
            // Angle brackets become spaces so a raw name cannot open or close markup such as the
            // <s> tag RowLabel adds. For example, a blank Bed pin name falls back to the Home
            // label.
            var trimmed = (name ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
            return trimmed.Length > 0 ? trimmed : GetFilterLabel(ToFilter(pinType));
        }

        /// <summary>
        /// Case-insensitive ordinal substring match against the display name or the group label, so
        /// a query that matches a group label, such as "ore" against Ore, lists every pin in that
        /// group.
        /// </summary>
        public static bool Matches(string query, string name, int pinType)
        {
            var q = (query ?? "").Trim();
            if (q.Length == 0) return true;
            if (DisplayName(name, pinType).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return GetFilterLabel(ToFilter(pinType)).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // Returns at most ListCap; total matches come from a caller-kept count.
        public static List<PinEntry> BuildList(IList<PinEntry> pins,
            FilterState state, string query, int cap = ListCap)
        {
            var matched = new List<PinEntry>();
            if (pins == null) return matched;
            foreach (PinEntry pin in pins)
            {
                if (!IsListed(pin.Type)) continue;
                // A null state applies no filtering.
                if (state != null && !state.IsPinVisible(pin.Type)) continue;
                if (!Matches(query, pin.Name, pin.Type)) continue;
                matched.Add(pin);
            }
            // Sorted before trimming, so the cap keeps the nearest matches.
            matched.Sort(CompareEntries);
            // A negative cap keeps everything and a cap of 0 returns an empty list; any count
            // beyond the cap is lost here.
            if (cap >= 0 && matched.Count > cap) matched.RemoveRange(cap, matched.Count - cap);
            return matched;
        }

        /// <summary>
        /// Order is distance, then display name, then Index, so rows with equal distance and name
        /// still have a fixed order.
        /// </summary>
        private static int CompareEntries(PinEntry a, PinEntry b)
        {
            int c = a.Distance.CompareTo(b.Distance);
            if (c != 0) return c;
            c = string.Compare(DisplayName(a.Name, a.Type),
                               DisplayName(b.Name, b.Type), StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        }

        public static string RowLabel(string name, int pinType, bool crossedOff)
        {
            string display = DisplayName(name, pinType);
            return crossedOff ? "<s>" + display + "</s>" : display;
        }

        public static bool IsCrowded(int pinCount) { return pinCount >= 2; }
        /// <summary>
        /// Protection beats both zoom hiding and folding.
        /// </summary>
        public static bool HidePin(bool hiddenAtZoom, bool folded, bool protectedPin)
        { return !protectedPin && (hiddenAtZoom || folded); }
        /// <summary>
        /// Highlighting shows a name the native map hides and cancels folding, but zoom hiding
        /// still applies unless the pin is protected.
        /// </summary>
        public static bool PinNameVisible(bool nativeVisible, bool hiddenAtZoom,
            bool folded, bool protectedPin, bool highlighted = false)
        { return (nativeVisible || highlighted)
            && !HidePin(hiddenAtZoom, folded && !highlighted, protectedPin); }

        /// <summary>
        /// Always the plural form, because clusters start at two pins (IsCrowded).
        /// </summary>
        public static string ClusterTitle(int pinCount)
        {
            return Lang.T("travel.pins_here", "{0} pins here",
                Math.Max(0, pinCount).ToString(CultureInfo.InvariantCulture));
        }

        // Cluster members, nearest first.
        public static List<int> OrderMembers(IList<int> members, IList<float> distances)
        {
            // Sorts positions rather than members, then maps them back to members at the end.
            List<int> order = new List<int>();
            if (members == null) return order;
            for (int i = 0; i < members.Count; i++) order.Add(i);
            order.Sort((a, b) => {
                // A missing or short distance list counts as 0, so those members sort first.
                float da = distances != null && a < distances.Count ? distances[a] : 0f;
                float db = distances != null && b < distances.Count ? distances[b] : 0f;
                int c = da.CompareTo(db);
                // Ties fall back to the original position, which keeps equal distances in input
                // order.
                return c != 0 ? c : a.CompareTo(b);
            });
            for (int n = 0; n < order.Count; n++) order[n] = members[order[n]];
            return order;
        }

        // Stable insertion sort of members by distance.
        public static void OrderMembersInPlace(List<int> members, List<float> distances)
        {
            // Moves both lists together. It needs distances to be at least as long as members, and
            // the strict greater-than keeps equal distances in their input order.
            for (int m = 1; m < members.Count; m++)
            {
                int member = members[m]; float distance = distances[m]; int y = m;
                while (y > 0 && distances[y - 1] > distance)
                {
                    members[y] = members[y - 1];
                    distances[y] = distances[y - 1];
                    y--;
                }
                members[y] = member;
                distances[y] = distance;
            }
        }

        public static string FormatDistance(float meters)
        {
            // The limit is checked before rounding, so 999.6 prints "1000 m", while 1234 prints
            // "1.2 km". Math.Round rounds halves to even, so 2.5 gives "2 m".
            if (meters < 0) meters = 0;
            if (meters < 1000f) return ((int)Math.Round(meters)).ToString(CultureInfo.InvariantCulture) + " m";
            float km = meters / 1000f;
            return km.ToString("0.#", CultureInfo.InvariantCulture) + " km";
        }

        // Thousands separators regardless of locale.
        public static string FormatCoord(float val)
        {
            // For example, -1234.6 becomes "-1,235".
            return ((int)Math.Round(val)).ToString("#,##0", CultureInfo.InvariantCulture);
        }

        public static string FormatPinCoords(float x, float z)
        {
            return "X " + FormatCoord(x) + "   Z " + FormatCoord(z);
        }

        public static string FormatCursor(float x, float z)
        {
            // Unlike FormatCoord, this has no separators, so 12345.4 becomes "12345".
            return ((int)Math.Round(x)).ToString(CultureInfo.InvariantCulture)
                + ", " + ((int)Math.Round(z)).ToString(CultureInfo.InvariantCulture);
        }

        // The largest readable 1/2/2.5/5 x 10^n value that fits the track.
        public static float ScaleMeters(float metersPerPixel, float maxPixels)
        {
            // Worked example: 3 m per pixel over 100 pixels gives a max of 300. The order is 100,
            // and both 200 and 250 fit, so the result is 250.
            double max = (double)metersPerPixel * maxPixels;
            // A zero, negative or infinite span returns 0.
            if (max <= 0d || double.IsInfinity(max)) return 0f;
            double order = Math.Pow(10d, Math.Floor(Math.Log10(max))), units = order;
            foreach (double unit in new[] { 2d, 2.5d, 5d, 10d })
                if (unit * order <= max * 1.0001) units = unit * order;
            return (float)units;
        }

        // Metres under one kilometre, kilometres above.
        public static string FormatScale(float meters)
        {
            if (meters < 0f) meters = 0f;
            // For example, 250 gives "250 m" and 2500 gives "2.5 km".
            if (meters < 1000f) return meters.ToString("0.##", CultureInfo.InvariantCulture) + " m";
            return (meters / 1000f).ToString("0.##", CultureInfo.InvariantCulture) + " km";
        }

        public static string FormatDayTime(int day, float dayFraction)
        {
            // Only the fractional part counts, times 1440 minutes. For day 3 with fraction 2.75,
            // that is 0.75 times 1440, which is 1080, giving "Day 3 · 18:00". A negative fraction
            // such as -0.25 still maps to 0.75.
            int minute = (int)Math.Floor((dayFraction - (float)Math.Floor(dayFraction)) * 1440f);
            // Guards the top end against float rounding.
            if (minute > 1439) minute = 1439;
            if (minute < 0) minute = 0;
            return Lang.T("travel.day", "Day {0}", Math.Max(0, day).ToString(CultureInfo.InvariantCulture))
                + " · " + (minute / 60).ToString("00", CultureInfo.InvariantCulture)
                + ":" + (minute % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // Greedy wrap: an item starts a new row when it would pass maxWidth.
        public static int[] WrapRows(IList<float> widths, float maxWidth, float gap)
        {
            // Each entry holds the zero-based row of the matching width. Worked example with
            // widths 40, 50, 30, a max of 100 and a gap of 10: 40 plus 10 plus 50 is exactly 100
            // and stays on row 0, so the 30 wraps and the result is 0, 0, 1.
            int[] rows = new int[widths != null ? widths.Count : 0];
            int row = 0; float width = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                float item = widths[i];
                // An item wider than maxWidth on an empty row stays there rather than forcing an
                // empty row.
                if (width > 0 && width + gap + item > maxWidth) { row++; width = 0; }
                width += (width > 0 ? gap : 0) + item;
                rows[i] = row;
            }
            return rows;
        }

        // Try right, then left, then clamp; vertical centre is clamped too.
        public static void PlaceCard(float x, float y, float width, float height,
            float gap, float minX, float minY, float maxX, float maxY,
            out float left, out float top)
        {
            // If the right side overflows, the card flips left; if that then passes minX, it is
            // clamped and may cover the anchor.
            left = x + gap;
            if (left + width > maxX) left = x - gap - width;
            if (left < minX) left = minX;
            // Top sits half a height above y, so the card's vertical centre lines up with y;
            // bottom is top minus height.
            top = y + height * 0.5f;
            if (top > maxY) top = maxY;
            // Applied after the maxY clamp, so a card taller than the area is pinned to minY.
            if (top - height < minY) top = minY + height;
        }

        /// <summary>
        /// The integer values index FilterState and Counts arrays, so this enum must match
        /// AllFilters in count and order.
        /// </summary>
        public enum PinFilter
        {
            Home,
            Portal,
            Boss,
            Camp,
            Ore,
            Death,
            Custom,
            Players,
        }
    }
}
