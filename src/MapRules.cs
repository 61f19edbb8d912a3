/*
 * Sorts the game's numeric pin types into eight filter groups and decides from them which pins are
 * filtered, counted, searched, listed and labelled. FilterState keeps one on/off flag per group,
 * separate from the game's native bool array indexed by raw pin type. AdoptNativeFilter copies one
 * native flag into that state, ReconcileFilters writes every listed type back, and
 * FilterTintChanged reports whether the two disagree. Overlapping labels are culled by sorting
 * PinName rectangles by priority and hiding them greedily. The remaining helpers build
 * invariant-culture text for distance, coordinates, scale and time, and compute row wrapping and
 * card placement.
 */
using CyriBex.Core;

namespace CyriBex.Travel
{
    // Pure map decisions: filters, search, labels, formatting and layout.
    public static class MapRules
    {
        public const float DefaultHideZoom = .15f;
        /// <summary>
        /// BuildList uses this as its default cap, applied after sorting, so only the 200 nearest
        /// matching pins survive.
        /// </summary>
        public const int ListCap = 200;
        /// <summary>
        /// The order matches the enum values 0 to 7, so arrays sized by AllFilters.Length can be
        /// indexed with (int)filter.
        /// </summary>
        public static readonly PinFilter[] AllFilters = { PinFilter.Home, PinFilter.Portal, PinFilter.Boss, PinFilter.Camp, PinFilter.Ore, PinFilter.Death, PinFilter.Custom, PinFilter.Players };
        /// <summary>
        /// CanEdit in PinCardRules accepts only these raw pin types.
        /// </summary>
        public static readonly int[] PlaceableTypes = { 3, 1, 0, 6, 2 };
        public enum PinFilter { Home, Portal, Boss, Camp, Ore, Death, Custom, Players }
        /// <summary>
        /// Holds one flag per filter group, indexed by the enum value, and starts with every group
        /// set to the constructor's default.
        /// </summary>
        public sealed class FilterState
        {
            readonly bool[] _enabled = new bool[AllFilters.Length];
            public FilterState(bool defaultState = true)
            {
                for (int i = 0; i < _enabled.Length; i++) _enabled[i] = defaultState;
            }
            public bool IsEnabled(PinFilter filter) => _enabled[(int)filter];
            public void SetEnabled(PinFilter filter, bool value) => _enabled[(int)filter] = value;
            /// <summary>
            /// The raw type goes through ToFilter, so any unmatched number, including negative
            /// ones, reads the Custom flag.
            /// </summary>
            public bool IsPinVisible(int pinType) => _enabled[(int)ToFilter(pinType)];
        }
        /// <summary>
        /// Label rectangle with its priority data; sorting puts protected labels first, then own
        /// labels, then nearer ones, then lower Index.
        /// </summary>
        public struct PinName : System.IComparable<PinName>
        {
            public int Index;
            public float Left, Bottom, Right, Top, DistanceSquared;
            public bool Protected, Own, Hidden;
            /// <summary>
            /// Strict comparisons mean rectangles that only share an edge do not overlap; Bottom is
            /// expected to be below Top.
            /// </summary>
            public bool Overlaps(PinName other) => Left < other.Right && Right > other.Left && Bottom < other.Top && Top > other.Bottom;
            public int CompareTo(PinName other)
            {
                // Comparing other against this reverses the order, so true sorts first:
                // this.Protected true and other false gives false.CompareTo(true) = -1.
                int n = other.Protected.CompareTo(Protected); if (n != 0) return n;
                n = other.Own.CompareTo(Own); if (n != 0) return n;
                n = DistanceSquared.CompareTo(other.DistanceSquared);
                // Index breaks the last tie, so labels at equal distance always sort the same way.
                return n == 0 ? Index.CompareTo(other.Index) : n;
            }
        }
        public struct PinEntry { public int Index, Type; public string Name; public float Distance; public bool CrossedOff; }
        /// <summary>
        /// The marker is dropped once now reaches expiresAt, not only after it.
        /// </summary>
        public static bool KeepDropMarker(bool dropExists, double now, double expiresAt) => dropExists && now < expiresAt;
        /// <summary>
        /// Types 1 and 5 share Home; 3 and every unmatched number, including 14 to 17 and unlisted
        /// types, fall into Custom.
        /// </summary>
        public static PinFilter ToFilter(int pinType) => pinType switch
        {
            1 or 5 => PinFilter.Home,
            6 => PinFilter.Portal,
            9 => PinFilter.Boss,
            0 => PinFilter.Camp,
            2 => PinFilter.Ore,
            4 => PinFilter.Death,
            10 => PinFilter.Players,
            _ => PinFilter.Custom
        };
        /// <summary>
        /// This reverses ToFilter for display purposes, but Custom lists only 3 and 14 to 17, while
        /// ToFilter sends any other number to Custom too. Each call returns a new array.
        /// </summary>
        public static int[] PinTypes(PinFilter filter) => filter switch
        {
            PinFilter.Home => new[] { 1, 5 },
            PinFilter.Portal => new[] { 6 },
            PinFilter.Boss => new[] { 9 },
            PinFilter.Camp => new[] { 0 },
            PinFilter.Ore => new[] { 2 },
            PinFilter.Death => new[] { 4 },
            PinFilter.Players => new[] { 10 },
            _ => new[] { 3, 14, 15, 16, 17 }
        };
        /// <summary>
        /// Turns on one native flag and returns the type it set. It returns -1 if the array is
        /// null, if the flag is already on, or if even the fallback type 3 is outside the array.
        /// </summary>
        public static int PrepareAddPin(bool[] native, int type)
        {
            if (native == null) return -1;
            if (type < 0 || type >= native.Length) type = 3;
            // Example: native length 2 and type 5 give fallback type 3, which is still out of
            // range, so the result is -1.
            if (type >= native.Length || native[type]) return -1;
            native[type] = true;
            return type;
        }
        /// <summary>
        /// Compares each listed native flag with its group's state, skipping preparedType so the
        /// flag PrepareAddPin just set is not counted; passing -1 compares them all.
        /// </summary>
        public static bool FilterTintChanged(bool[] native, FilterState state, int preparedType)
        {
            if (native == null || state == null) return false;
            for (int i = 0; i < native.Length; i++)
                if (i != preparedType && IsListed(i) && native[i] != state.IsPinVisible(i)) return true;
            return false;
        }
        /// <summary>
        /// Because Home covers types 1 and 5, adopting type 5 also sets the flag that type 1 reads.
        /// </summary>
        public static bool AdoptNativeFilter(bool[] native, int type, FilterState state)
        {
            if (native == null || state == null || type < 0 || type >= native.Length || !IsListed(type)) return false;
            state.SetEnabled(ToFilter(type), native[type]);
            return true;
        }
        // Writes the private filter state back into the native filter array.
        public static bool ReconcileFilters(bool[] native, FilterState state)
        {
            if (native == null || state == null) return false;
            bool changed = false;
            for (int type = 0; type < native.Length; type++)
            {
                // Unlisted types keep their native value. Types 1 and 5 both receive the one Home
                // flag.
                if (!IsListed(type)) continue;
                bool desired = state.IsPinVisible(type);
                if (native[type] == desired) continue;
                native[type] = desired;
                changed = true;
            }
            return changed;
        }
        /// <summary>
        /// The default arm is reached only for enum values cast from numbers outside 0 to 7.
        /// </summary>
        public static string GetSettingKey(PinFilter filter) => filter switch
        {
            PinFilter.Home => "map_filter_home", PinFilter.Portal => "map_filter_portal", PinFilter.Boss => "map_filter_boss",
            PinFilter.Camp => "map_filter_camp", PinFilter.Ore => "map_filter_ore", PinFilter.Death => "map_filter_death",
            PinFilter.Custom => "map_filter_custom", PinFilter.Players => "map_filter_players", _ => "map_filter_custom"
        };
        /// <summary>
        /// Each label is looked up by key, with the English word as fallback.
        /// </summary>
        public static string GetFilterLabel(PinFilter filter) => filter switch
        {
            PinFilter.Home => Lang.T("travel.home", "Home"), PinFilter.Portal => Lang.T("travel.portal", "Portal"), PinFilter.Boss => Lang.T("travel.boss", "Boss"),
            PinFilter.Camp => Lang.T("travel.camp", "Camp"), PinFilter.Ore => Lang.T("travel.ore", "Ore"), PinFilter.Death => Lang.T("travel.death", "Death"),
            PinFilter.Custom => Lang.T("travel.custom", "Custom"), PinFilter.Players => Lang.T("travel.players", "Players"), _ => Lang.T("travel.custom", "Custom")
        };
        public static string Glyph(PinFilter filter) => filter switch
        {
            PinFilter.Home => "house", PinFilter.Portal => "portal", PinFilter.Boss => "crown", PinFilter.Camp => "fire",
            PinFilter.Ore => "gem", PinFilter.Death => "skull", PinFilter.Players => "user", _ => "pin"
        };
        // Pin types 7, 8 and 11-13 never enter the search or the filter list.
        public static bool IsListed(int pinType) =>
            pinType is not (7 or 8 or 11 or 12 or 13)
            && pinType >= 0;

        /// <summary>
        /// On the restyled map a plain click does not mark a pin; ctrl or touch still does. Without
        /// the restyle every click marks.
        /// </summary>
        public static bool ClickMarksPin(bool restyled, bool ctrl, bool touch) => !restyled || ctrl || touch;
        /// <summary>
        /// Both active and overlayVisible are required; after that, any of popover, current search
        /// focus or the earlier search focus flag counts as typing.
        /// </summary>
        public static bool Typing(bool active, bool overlayVisible, bool popover, bool searchFocused, bool searchWasFocused)
            => active && overlayVisible && (popover || searchFocused || searchWasFocused);
        /// <summary>
        /// Returns 0 to swallow the wheel only when all four conditions hold; otherwise the native
        /// value passes through unchanged.
        /// </summary>
        public static float ScrollWheel(float native, bool enabled, bool active, bool largeMap, bool overPanel)
            => enabled && active && largeMap && overPanel ? 0f : native;
        /// <summary>
        /// Ignores filters; VisiblePin adds the FilterState check on top.
        /// </summary>
        public static bool AvailablePin(int type, long owner, float sharedFade)
            => IsListed(type) && SharedPinVisible(owner, sharedFade);
        public static bool VisiblePin(int type, long owner, float sharedFade, FilterState state)
            => AvailablePin(type, owner, sharedFade) && state.IsPinVisible(type);
        /// <summary>
        /// Owner 0 is always shown; pins with another owner show only while sharedFade is above 0.
        /// </summary>
        public static bool SharedPinVisible(long ownerID, float sharedFade) => ownerID == 0 || sharedFade > 0f;
        /// <summary>
        /// Only types 0, 1, 2, 3 and 6 on the large map can hide, so Home type 5 never does.
        /// Checked or important pins stay, and a threshold of 0 or less turns this off. Example:
        /// threshold .15, zoom .2, type 2 gives true.
        /// </summary>
        public static bool HidePinAtZoom(int type, bool checkedPin, bool important, bool largeMap, float zoom, float threshold)
            => largeMap && !checkedPin && !important && threshold > 0f && zoom > threshold
               && (type == 0 || type == 1 || type == 2 || type == 3 || type == 6);
        /// <summary>
        /// Returns per-group counts indexed by enum value; unlisted types are skipped and null
        /// input gives all zeros.
        /// </summary>
        public static int[] Counts(System.Collections.Generic.IList<int> pinTypes)
        {
            int[] counts = new int[AllFilters.Length];
            if (pinTypes == null) return counts;
            foreach (int type in pinTypes)
                if (IsListed(type)) counts[(int)ToFilter(type)]++;
            return counts;
        }
        public static int Total(int[] counts) { int total = 0; if (counts != null) foreach (var count in counts) total += count; return total; }
        /// <summary>
        /// The singular form is used only for exactly 1; a negative total prints as 0 with the
        /// plural text.
        /// </summary>
        public static string SearchPlaceholder(int total)
            => total == 1 ? Lang.T("travel.search_pin", "Search {0} pin", System.Math.Max(0, total).ToString()) : Lang.T("travel.search_pins", "Search {0} pins", System.Math.Max(0, total).ToString());
        /// <summary>
        /// Every group on gives "All", none gives "None", and otherwise text such as "3 of 8".
        /// </summary>
        public static string ShowMeta(FilterState state)
        {
            int on = 0;
            foreach (PinFilter filter in AllFilters) if (state.IsEnabled(filter)) on++;
            if (on == AllFilters.Length) return Lang.T("travel.all", "All");
            return on == 0 ? Lang.T("travel.none", "None") : Lang.T("travel.filters_on", "{0} of {1}", on.ToString(), AllFilters.Length.ToString());
        }
        /// <summary>
        /// Angle brackets become spaces, so names carry no rich-text tag syntax. A null, empty or
        /// whitespace-only name falls back to the group label, so an unnamed type 9 shows "Boss".
        /// </summary>
        public static string DisplayName(string name, int pinType)
        {
            string trimmed = (name ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
            return trimmed.Length > 0 ? trimmed : GetFilterLabel(ToFilter(pinType));
        }
        /// <summary>
        /// An empty or whitespace query matches everything. Otherwise a case-insensitive substring
        /// hit on either the name or the group label counts, so "ore" matches every Ore pin.
        /// </summary>
        public static bool Matches(string query, string name, int pinType)
        {
            string q = (query ?? "").Trim();
            if (q.Length == 0) return true;
            return DisplayName(name, pinType).IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
                   || GetFilterLabel(ToFilter(pinType)).IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Steps run in order: listed check, filter (skipped when state is null), query, sort, cap.
        /// A negative cap keeps every entry.
        /// </summary>
        public static System.Collections.Generic.List<PinEntry> BuildList(System.Collections.Generic.IList<PinEntry> pins,
            FilterState state, string query, int cap = ListCap)
        {
            var result = new System.Collections.Generic.List<PinEntry>();
            if (pins == null) return result;
            foreach (var pin in pins)
            {
                if (!IsListed(pin.Type)) continue;
                if (state != null && !state.IsPinVisible(pin.Type)) continue;
                if (!Matches(query, pin.Name, pin.Type)) continue;
                result.Add(pin);
            }
            result.Sort(CompareEntries);
            if (cap >= 0 && result.Count > cap) result.RemoveRange(cap, result.Count - cap);
            return result;
        }
        /// <summary>
        /// Sorts by distance, then by display name ignoring case, then by Index, which makes the
        /// order total.
        /// </summary>
        static int CompareEntries(PinEntry a, PinEntry b)
        {
            int distance = a.Distance.CompareTo(b.Distance);
            if (distance != 0) return distance;
            int name = string.Compare(DisplayName(a.Name, a.Type), DisplayName(b.Name, b.Type),
                System.StringComparison.OrdinalIgnoreCase);
            return name != 0 ? name : a.Index.CompareTo(b.Index);
        }
        public static string RowLabel(string name, int pinType, bool crossedOff)
        {
            string label = DisplayName(name, pinType);
            // <s> is the rich-text strikethrough tag; DisplayName has already turned any brackets
            // in the name into spaces.
            return crossedOff ? "<s>" + label + "</s>" : label;
        }
        public static bool IsCrowded(int pinCount) => pinCount >= 2;
        public static bool HidePin(bool hiddenAtZoom, bool folded, bool protectedPin) => !protectedPin && (hiddenAtZoom || folded);
        /// <summary>
        /// Highlighting makes a name visible even when the native flag is off, and it overrides
        /// folding, but it does not override hiding at zoom. Example: nativeVisible false,
        /// highlighted true, folded true and hiddenAtZoom false give visible.
        /// </summary>
        public static bool PinNameVisible(bool nativeVisible, bool hiddenAtZoom, bool folded, bool protectedPin, bool highlighted = false)
            => (nativeVisible || highlighted) && !HidePin(hiddenAtZoom, folded && !highlighted, protectedPin);
        /// <summary>
        /// Sorts the caller's list in place, so positions change and Index maps entries back. Any
        /// name touching a chrome rectangle is hidden, protected or not. An unprotected name is
        /// also hidden when it overlaps an earlier name that is still visible.
        /// </summary>
        public static void CullPinNames(System.Collections.Generic.List<PinName> names, System.Collections.Generic.List<PinName> chrome = null)
        {
            names.Sort();
            for (int i = 0; i < names.Count; i++)
            {
                // Hidden is reset on every pass so results from a previous call do not persist;
                // the element is a struct copy and is written back below.
                var name = names[i]; name.Hidden = false;
                if (chrome != null) foreach (var rect in chrome) if (name.Overlaps(rect)) { name.Hidden = true; break; }
                if (!name.Hidden && !name.Protected)
                    for (int j = 0; j < i; j++) if (!names[j].Hidden && name.Overlaps(names[j])) { name.Hidden = true; break; }
                names[i] = name;
            }
        }
        public static string ClusterTitle(int pinCount) => Lang.T("travel.pins_here", "{0} pins here", System.Math.Max(0, pinCount).ToString());
        /// <summary>
        /// Sorts positions rather than members, then maps them back, so it returns a new list and
        /// leaves both inputs unchanged.
        /// </summary>
        public static System.Collections.Generic.List<int> OrderMembers(System.Collections.Generic.IList<int> members, System.Collections.Generic.IList<float> distances)
        {
            var indices = new System.Collections.Generic.List<int>();
            if (members == null) return indices;
            for (int i = 0; i < members.Count; i++) indices.Add(i);
            // Ties keep the source order.
            indices.Sort((a, b) => {
                // A missing distance, from a null or shorter list, counts as 0 and so sorts ahead
                // of positive distances.
                float da = distances != null && a < distances.Count ? distances[a] : 0f; float db = distances != null && b < distances.Count ? distances[b] : 0f;
                int distance = da.CompareTo(db); return distance == 0 ? a.CompareTo(b) : distance;
            });
            // The index list is reused to hold the member values.
            for (int i = 0; i < indices.Count; i++) indices[i] = members[indices[i]];
            return indices;
        }
        /// <summary>
        /// Insertion sort that moves distances in lockstep with members; the strict &gt; keeps ties
        /// in place. distances needs at least members.Count entries. Example: [a,b,c] with [5,2,5]
        /// becomes [b,a,c] with [2,5,5].
        /// </summary>
        public static void OrderMembersInPlace(System.Collections.Generic.List<int> members, System.Collections.Generic.List<float> distances)
        {
            for (int i = 1; i < members.Count; i++)
            {
                int member = members[i]; float distance = distances[i]; int j = i;
                while (j > 0 && distances[j - 1] > distance) { members[j] = members[j - 1]; distances[j] = distances[j - 1]; j--; }
                members[j] = member; distances[j] = distance;
            }
        }
        public static string FormatDistance(float meters)
        {
            if (meters < 0f) meters = 0f;
            // Math.Round uses banker's rounding, so 12.5 gives "12 m".
            if (meters < 1000f) return ((int)System.Math.Round(meters)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
            float km = meters / 1000f;
            // Example: 1500 gives "1.5 km" and 2000 gives "2 km".
            return km.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " km";
        }
        /// <summary>
        /// Uses invariant thousands separators, so 12345.6 gives "12,346".
        /// </summary>
        public static string FormatCoord(float val) => ((int)System.Math.Round(val)).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
        public static string FormatPinCoords(float x, float z) { return "X " + FormatCoord(x) + "   Z " + FormatCoord(z); }
        public static string FormatCursor(float x, float z) => ((int)System.Math.Round(x)).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + ((int)System.Math.Round(z)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Picks the largest length of 1, 2, 2.5, 5 or 10 times a power of ten that fits in the
        /// pixel budget. Example: 3 m per pixel over 100 pixels is 300, the magnitude is 100, and
        /// 250 wins. Zero, negative, NaN or infinite spans return 0.
        /// </summary>
        public static float ScaleMeters(float metersPerPixel, float maxPixels)
        {
            double maxMeters = (double)metersPerPixel * maxPixels; if (!(maxMeters > 0d) || double.IsInfinity(maxMeters)) return 0f;
            double magnitude = System.Math.Pow(10d, System.Math.Floor(System.Math.Log10(maxMeters))), scale = magnitude;
            // Multipliers rise, so the last one that fits wins; the 1.0001 slack lets an exact 500
            // pick 500 despite float error.
            foreach (double multiplier in new[] { 2d, 2.5d, 5d, 10d }) if (multiplier * magnitude <= maxMeters * 1.0001) scale = multiplier * magnitude;
            return (float)scale;
        }
        public static string FormatScale(float meters)
        {
            if (meters < 0f) meters = 0f;
            // Example: 250 gives "250 m" and 2500 gives "2.5 km".
            return meters < 1000f ? meters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m"
                : (meters / 1000f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " km";
        }
        public static string FormatDayTime(int day, float dayFraction)
        {
            // Only the fractional part is used. Example: 3.75 gives 1080 minutes, which prints as
            // 18:00; -0.25 also gives 18:00.
            int minute = (int)System.Math.Floor((dayFraction - (float)System.Math.Floor(dayFraction)) * 1440f);
            if (minute > 1439) minute = 1439; if (minute < 0) minute = 0;
            return Lang.T("travel.day", "Day {0}", System.Math.Max(0, day).ToString()) + " · " + (minute / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" + (minute % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Packs items into rows in order, starting a new row when the next item
        // does not fit. Returns 0-based row index per item.
        public static int[] WrapRows(System.Collections.Generic.IList<float> widths, float maxWidth, float gap)
        {
            var rows = new int[widths != null ? widths.Count : 0];
            int row = 0; float used = 0f;
            for (int i = 0; i < rows.Length; i++)
            {
                float w = widths[i];
                // A new row starts only when the current row is not empty, so an item wider than
                // maxWidth sits alone. Example: widths 40, 50, 30 with max 100 and gap 10 give
                // rows 0, 0, 1.
                if (used > 0f && used + gap + w > maxWidth) { row++; used = 0f; }
                used += (used > 0f ? gap : 0f) + w; rows[i] = row;
            }
            return rows;
        }
        // Places a card beside pin x: right, else left; vertically centred on
        // the pin and clamped to the viewport.
        public static void PlaceCard(float x, float y, float width, float height, float gap,
            float minX, float minY, float maxX, float maxY, out float left, out float top,
            float hintsHeight = 0f)
        {
            // Hints reserve a band of their height plus gap at minY. The card spans top - height
            // to top, so y grows upward.
            if (hintsHeight > 0f) minY += hintsHeight + gap;
            left = x + gap;
            if (left + width > maxX) left = x - gap - width;
            // The minX clamp comes last, so a card too wide for the viewport is pinned to the left
            // edge.
            if (left < minX) left = minX;
            top = y + height * .5f;
            if (top > maxY) top = maxY;
            // This clamp runs after the maxY one, so minY wins when the card is taller than the
            // viewport.
            if (top - height < minY) top = minY + height;
        }
    }
}
