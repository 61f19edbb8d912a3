/*
 * Sorts map pins into ten kinds and turns them into the rows of a filterable list. Of picks a
 * pin's kind from its role, which Prefab, Recover and the site lookup At derive, and otherwise
 * from its native type. Per-kind bit masks drive visibility, the summary and the native type
 * toggles. Each mask is indexed by the kind's value and holds one bit per native type. StoreMask
 * writes these masks as strings and ReadMask reads them back. Lines filters, sorts and caps pins
 * into headed groups, while Home, Nearest and Grave each pick one pin by position or distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Travel
{
    /// <summary>
    /// The map's short list: which kind each listed pin takes, how kinds are filtered,
    /// counted, labelled and laid out as rows.
    /// </summary>
    public static class MapKindRules
    {
        /// <summary>
        /// The kinds, in the order they are laid out.
        /// </summary>
        public enum Kind
        {
            /// <summary>
            /// The values double as indices into the mask, count and saved-value arrays, so each
            /// such array needs at least ten entries.
            /// </summary>
            Home, Portals, Bosses, Dungeons, Camps, Resources, Graves, Vehicles, Players, Mine
        }

        /// <summary>The role a pin's site or name decides for it.</summary>
        public enum Role
        {
            None, Portal, Vehicle, Dungeon, Camp, Tar, Timed
        }

        /// <summary>The tabs of the pane.</summary>
        public enum Tab
        {
            Pins, Places, Players
        }

        /// <summary>A row of the pane: a kind's heading, a pin, or a kind's overflow line.</summary>
        public struct Line
        {
            /// <summary>
            /// Header and overflow rows carry Index -1 and a count. Pin rows carry the pin's own
            /// Index and Count 0.
            /// </summary>
            public bool Header;
            public bool Overflow;
            public Kind Kind;
            public int Count;
            public int Index;
        }

        /// <summary>A pin as the list sees it.</summary>
        public struct Mark
        {
            /// <summary>
            /// The caller's identifier for the pin, copied onto its row. Home, Nearest and Grave
            /// return a list position instead.
            /// </summary>
            public int Index;
            public int Type;
            /// <summary>
            /// A role other than None overrides Type when Of chooses the kind.
            /// </summary>
            public Role Tag;
            public string Name;
            public float Distance;
            public bool CrossedOff;
            /// <summary>
            /// X and Z are compared against the spawn and death positions by the private At lookup.
            /// </summary>
            public float X;
            public float Z;
            public bool Tracked;
        }

        /// <summary>A known site with the role it gives pins of its type.</summary>
        public struct Site
        {
            /// <summary>
            /// Read by the site lookup At, which skips sites whose Tag is None or whose Type
            /// differs from the pin's.
            /// </summary>
            public float X;
            public float Z;
            public Role Tag;
            public int Type;
        }

        /// <summary>
        /// The order Kind sets out: a layout function must read All rather than its own
        /// order, so it cannot disagree on which slot holds which kind.
        /// </summary>
        public static readonly Kind[] All = new Kind[]
        {
            Kind.Home, Kind.Portals, Kind.Bosses, Kind.Dungeons, Kind.Camps,
            Kind.Resources, Kind.Graves, Kind.Vehicles, Kind.Players, Kind.Mine
        };

        /// <summary>
        /// The number of native pin types that can be listed.
        /// </summary>
        private const int NativeTypeCount = 18;

        /// <summary>Twenty rows per kind.</summary>
        public const int PerKindCap = 20;

        /// <summary>The columns the kind glyphs wrap into on their first row.</summary>
        public static readonly int Columns = 5;

        /// <summary>The rows available above the pane.</summary>
        public static readonly int Rows = 2;

        /// <summary>
        /// The kind a listed pin takes: its role where one was decided, otherwise its type's own.
        /// </summary>
        public static Kind Of(int pinType, Role role)
        {
            // A decided role wins, and Role.None falls through to the type switch. For example,
            // type 6 with Role.Portal lists as Portals, while plain type 6 lists as Mine.
            switch (role)
            {
                case Role.Portal: return Kind.Portals;
                case Role.Vehicle: return Kind.Vehicles;
                case Role.Dungeon: return Kind.Dungeons;
                case Role.Camp: return Kind.Camps;
                case Role.Tar: return Kind.Resources;
                case Role.Timed: return Kind.Mine;
            }
            switch (pinType)
            {
                case 0: return Kind.Camps;
                case 1: case 5: return Kind.Home;
                case 2: return Kind.Resources;
                case 4: return Kind.Graves;
                case 9: return Kind.Bosses;
                case 10: return Kind.Players;
                case 14: case 15: case 16: return Kind.Dungeons;
                case 6: return Kind.Mine;
                default: return Kind.Mine;
            }
        }

        /// <summary>
        /// Whether a pin type is listed: below the native type count and listed by the map rules.
        /// </summary>
        public static bool Listed(int type)
        {
            // Types 18 and up are never listed, which also keeps every 1 << type bit inside an
            // int.
            return type < NativeTypeCount && MapRules.IsListed(type);
        }

        /// <summary>
        /// The role a location prefab gives the pins beside it.
        /// </summary>
        public static Role Prefab(string prefab)
        {
            // Names are matched exactly and case-sensitively, and any other prefab gives
            // Role.None.
            if (string.IsNullOrEmpty(prefab)) return Role.None;
            switch (prefab)
            {
                case "Crypt2": case "Crypt3": case "Crypt4":
                case "SunkenCrypt4": case "Hildir_crypt":
                case "MountainCave02": case "Mistlands_DvergrTownEntrance1":
                case "Mistlands_DvergrTownEntrance2": case "Mistlands_DvergrBossEntrance1":
                case "MorgenHole1": case "MorgenHole2": case "MorgenHole3":
                case "TrollCave02": case "Hildir_cave": case "TheHole01":
                case "Hildir_plainsfortress": case "BearCave": case "FortressRuins":
                    return Role.Dungeon;
                case "GoblinCamp2": case "Hildir_camp": case "BogWitch_Camp":
                case "Greydwarf_camp1": case "Lumbercamp":
                    return Role.Camp;
                case "TarPit1": case "TarPit2": case "TarPit3":
                    return Role.Tar;
                default:
                    return Role.None;
            }
        }

        /// <summary>
        /// The role a pin takes from its site, or else from its type and name.
        /// </summary>
        public static Role Recover(int type, string name, Role site)
        {
            // The site's read is trusted only when the pin wears the type that read was of.
            if (site != Role.None && ChartmakerType(site) == type) return site;
            // Without a usable site read, the name decides, and only for the three types a role
            // sits at: camp names for type 2, the tar pit for type 0 and dungeon names for type 6.
            if (type == 2)
            {
                if (name == "$enemy_greydwarfspawner" || name == "Fuling camp"
                    || name == "Hildir's camp" || name == "Bog Witch's camp" || name == "Lumber camp")
                    return Role.Camp;
            }
            else if (type == 0 && name == "Tar pit") return Role.Tar;
            else if (type == 6)
            {
                switch (name)
                {
                    case "$location_forestcrypt": case "$location_sunkencrypt":
                    case "$location_mountaincave": case "$location_dvergrtown":
                    case "$location_forestcave": case "$location_thehole":
                    case "$hud_pin_hildir1": case "$hud_pin_hildir2": case "$hud_pin_hildir3":
                    case "$charredfortress": case "$enemy_seekerqueen":
                    case "$location_bearcave": case "Morgen lair":
                        return Role.Dungeon;
                }
            }
            return Role.None;
        }

        /// <summary>
        /// The pin type a role's pins sit at, or -1 where the role has none.
        /// </summary>
        public static int ChartmakerType(Role role)
        {
            // Portal, Vehicle, Timed and None all give -1, so Recover never keeps those site roles
            // for a non-negative pin type.
            switch (role)
            {
                case Role.Dungeon: return 6;
                case Role.Camp: return 2;
                case Role.Tar: return 0;
            }
            return -1;
        }

        /// <summary>The name a row shows: the pin's own text.</summary>
        public static string ShownName(string name)
        {
            // Null becomes empty, so searching and sorting never meet null.
            return name ?? "";
        }

        /// <summary>
        /// What a tab holds: Places lists portals, dungeons, camps, vehicles and graves,
        /// Players lists players, and Pins shows every kind.
        /// </summary>
        public static bool OnTab(Tab tab, Kind kind)
        {
            // Any tab other than Places and Players, Pins included, admits every kind.
            switch (tab)
            {
                case Tab.Places:
                    return kind == Kind.Portals || kind == Kind.Dungeons || kind == Kind.Camps
                        || kind == Kind.Vehicles || kind == Kind.Graves;
                case Tab.Players:
                    return kind == Kind.Players;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Whether a pin type can take on a kind.
        /// </summary>
        public static bool TypeCanBe(int pinType, Kind kind)
        {
            // The kinds Of can file a type under: its fallback kind plus those its roles give. For
            // example, type 0 is Camps by default and Resources as a tar pit, and type 6 is Mine,
            // Portals or Dungeons.
            switch (pinType)
            {
                case 0:
                    return kind == Kind.Camps || kind == Kind.Resources;
                case 1: case 5:
                    return kind == Kind.Home;
                case 2:
                    return kind == Kind.Resources || kind == Kind.Camps;
                case 3:
                    return kind == Kind.Mine || kind == Kind.Vehicles;
                case 4:
                    return kind == Kind.Graves;
                case 6:
                    return kind == Kind.Mine || kind == Kind.Portals || kind == Kind.Dungeons;
                case 9:
                    return kind == Kind.Bosses;
                case 10:
                    return kind == Kind.Players;
                case 14: case 15: case 16:
                    return kind == Kind.Dungeons;
            }
            // Any other type takes only Mine, and only when it is listed.
            return Listed(pinType) && kind == Kind.Mine;
        }

        /// <summary>
        /// Whether any mask still shows a listed pin type.
        /// </summary>
        public static bool TypeShown(int[] masks, int pinType)
        {
            // A null mask array or an unlisted type counts as hidden here, the opposite of
            // Visible.
            if (masks == null || !Listed(pinType)) return false;
            for (int i = 0; i < masks.Length; i++)
                if ((masks[i] & (1 << pinType)) != 0) return true;
            return false;
        }

        public static bool Visible(int[] masks, int type, Role role)
        {
            // An unlisted type or a missing mask array counts as shown, so such pins are never
            // filtered out. Otherwise only the mask of the pin's own kind is tested.
            if (!Listed(type) || masks == null) return true;
            return (masks[(int)Of(type, role)] & (1 << type)) != 0;
        }

        /// <summary>The listed types a kind takes on.</summary>
        public static int CompleteMask(Kind kind)
        {
            // Home takes types 1 and 5, giving 2 + 32 = 34, and Camps takes types 0 and 2, giving
            // 1 + 4 = 5.
            int mask = 0;
            for (int type = 0; type < NativeTypeCount; type++)
                if (TypeCanBe(type, kind)) mask |= 1 << type;
            return mask;
        }

        /// <summary>Whether every listed type a kind takes on still shows.</summary>
        public static bool AllOn(int[] masks, Kind kind)
        {
            // Needs exact equality, so a kind counts as on only when every one of its bits is set.
            return masks[(int)kind] == CompleteMask(kind);
        }

        /// <summary>
        /// What a saved set of values describes. A stored mask is read as it stands; otherwise
        /// each type the kind takes on shows when the older per-filter setting for that type
        /// was on.
        /// </summary>
        public static int ReadMask(Kind kind, string[] values)
        {
            // A null value reads as empty, which has no slash and so takes the older path below.
            string value = values[(int)kind] ?? "";
            int slash = value.IndexOf('/');
            int mask;
            // The slash must come after at least one character and the prefix must parse. For
            // Camps, "12/on" parses 12 and keeps 12 & 5 = 4, which is type 2 only.
            if (slash > 0 && int.TryParse(value.Substring(0, slash), out mask))
                return mask & CompleteMask(kind);

            // Each type this kind can take is mapped through MapRules to a setting key. If some
            // kind's SettingKey equals that key and that kind's stored value reads as on, the
            // type's bit is set.
            int legacy = 0;
            for (int type = 0; type < NativeTypeCount; type++)
            {
                if (!TypeCanBe(type, kind)) continue;

                string key = MapRules.GetSettingKey(MapRules.ToFilter(type));
                foreach (Kind other in All)
                    if (SettingKey(other) == key && LegacyOn(values[(int)other]))
                        legacy |= 1 << type;
            }
            return legacy;
        }

        /// <summary>
        /// A set mask carries its own on/off, since an empty mask is off and would otherwise
        /// change which is which: a stored value is never "not chosen yet".
        /// </summary>
        public static string StoreMask(int mask, string previous)
        {
            // Mask 5 with previous "false" gives "5/off", and with previous null or "true" gives
            // "5/on".
            return mask.ToString(CultureInfo.InvariantCulture) + (LegacyOn(previous) ? "/on" : "/off");
        }

        private static bool LegacyOn(string value)
        {
            // Off only for "false" in any letter case or for a value ending in "/off"; null, empty
            // and anything else read as on.
            return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
                && (value == null || !value.EndsWith("/off", StringComparison.Ordinal));
        }

        /// <summary>
        /// The setting each kind's filter is stored under.
        /// </summary>
        public static string SettingKey(Kind kind)
        {
            switch (kind)
            {
                case Kind.Home: return "map_filter_home";
                case Kind.Portals: return "map_filter_portal";
                case Kind.Bosses: return "map_filter_boss";
                case Kind.Dungeons: return "map_filter_dungeon";
                case Kind.Camps: return "map_filter_camp";
                case Kind.Resources: return "map_filter_ore";
                case Kind.Graves: return "map_filter_death";
                case Kind.Vehicles: return "map_filter_vehicle";
                case Kind.Players: return "map_filter_players";
                default: return "map_filter_custom";
            }
        }

        /// <summary>
        /// The kind's own title, translated, with the English word as fallback.
        /// </summary>
        public static string Label(Kind kind)
        {
            switch (kind)
            {
                case Kind.Home: return Lang.T("travel.home", "Home");
                case Kind.Portals: return Lang.T("travel.portals", "Portals");
                case Kind.Bosses: return Lang.T("travel.bosses", "Bosses");
                case Kind.Dungeons: return Lang.T("travel.dungeons", "Dungeons");
                case Kind.Camps: return Lang.T("travel.camps", "Camps");
                case Kind.Resources: return Lang.T("travel.resources", "Resources");
                case Kind.Graves: return Lang.T("travel.graves", "Graves");
                case Kind.Vehicles: return Lang.T("travel.vehicles", "Vehicles");
                case Kind.Players: return Lang.T("travel.players", "Players");
            }
            return Lang.T("travel.my_pins", "My pins");
        }

        /// <summary>
        /// The kind's glyph.
        /// </summary>
        public static string Glyph(Kind kind)
        {
            switch (kind)
            {
                case Kind.Home: return "house";
                case Kind.Portals: return "portal";
                case Kind.Bosses: return "crown";
                case Kind.Dungeons: return "doorway";
                case Kind.Camps: return "flame";
                case Kind.Resources: return "rock";
                case Kind.Graves: return "skull";
                case Kind.Vehicles: return "boat";
                case Kind.Players: return "user";
            }
            return "pin";
        }

        /// <summary>
        /// Whether a pin matches a filter query, by its name or its kind's title. Empty
        /// matches everything, and the comparison is case-insensitive.
        /// </summary>
        public static bool Matches(string query, string name, Kind kind)
        {
            // Only the query is trimmed, while the name and the title are searched as they stand.
            string q = (query ?? "").Trim();
            if (q.Length == 0) return true;

            if (ShownName(name).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // The title is translated, so a query such as "port" finds Portals pins only where the
            // current label contains it.
            return Label(kind).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Pins per kind, in kind order: each pin's own kind, so a pin counts how the pane lists it.
        /// </summary>
        public static int[] Counts(IList<Mark> pins)
        {
            int[] counts = new int[All.Length];
            // A null list yields all zeros.
            if (pins == null) return counts;

            for (int i = 0; i < pins.Count; i++)
            {
                Mark pin = pins[i];
                // Counts ignore filters, tab and query, unlike Lines, and only listed types are
                // counted.
                if (!Listed(pin.Type)) continue;
                counts[(int)Of(pin.Type, pin.Tag)]++;
            }

            return counts;
        }

        /// <summary>
        /// The pane's rows: a heading for every kind that has pins on the tab and the query, then
        /// its pins nearest first, at most <paramref name="cap"/> of them unless tracked. A kind
        /// over the cap ends on an overflow line that counts what it omits. Tracked pins are
        /// never truncated.
        /// </summary>
        public static List<Line> Lines(IList<Mark> pins, int[] filters, string query, Tab tab,
            int cap = PerKindCap)
        {
            List<Mark> shown = new List<Mark>();
            int[] total = new int[All.Length];
            List<Line> lines = new List<Line>();

            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    Mark pin = pins[i];
                    // Pins are dropped before counting, so header and overflow counts cover only
                    // pins that pass the filters, the tab and the query.
                    if (!Listed(pin.Type) || !Visible(filters, pin.Type, pin.Tag)) continue;

                    Kind kind = Of(pin.Type, pin.Tag);
                    if (!OnTab(tab, kind) || !Matches(query, pin.Name, kind)) continue;

                    total[(int)kind]++;
                    shown.Add(pin);
                }
            }

            // Compare orders by the Kind enum value, which matches the order of All, so the loop
            // below finds each kind's pins as one consecutive run.
            shown.Sort(Compare);

            int at = 0;
            foreach (Kind kind in All)
            {
                if (total[(int)kind] == 0) continue;

                lines.Add(new Line { Header = true, Kind = kind, Count = total[(int)kind], Index = -1 });

                // used counts tracked pins too, and tracked pins sort first. With cap 20, 2
                // tracked and 23 other pins give 2 + 18 rows and an overflow line counting 5.
                int used = 0;
                while (at < shown.Count && Of(shown[at].Type, shown[at].Tag) == kind)
                {
                    // A negative cap lists everything, and a cap of 0 still lists tracked pins.
                    if (shown[at].Tracked || cap < 0 || used < cap)
                    {
                        lines.Add(PinLine(shown[at]));
                        used++;
                    }
                    at++;
                }

                // No overflow line appears when every pin of the kind was listed.
                if (used < total[(int)kind])
                    lines.Add(new Line { Overflow = true, Kind = kind, Count = total[(int)kind] - used, Index = -1 });
            }

            return lines;
        }

        /// <summary>
        /// A pin's own line: the one place its kind is set, so a tab's own order can never file a
        /// row under the wrong heading.
        /// </summary>
        private static Line PinLine(Mark pin)
        {
            return new Line { Header = false, Kind = Of(pin.Type, pin.Tag), Count = 0, Index = pin.Index };
        }

        /// <summary>
        /// Grouped by kind, tracked pins first within theirs, nearest to you after, so a
        /// kind over its cap loses what is farthest rather than what you asked for.
        /// </summary>
        private static int Compare(Mark a, Mark b)
        {
            int order = Of(a.Type, a.Tag).CompareTo(Of(b.Type, b.Tag));
            if (order != 0) return order;

            // In bool.CompareTo true sorts after false, so comparing b to a puts tracked pins
            // first.
            order = b.Tracked.CompareTo(a.Tracked);
            if (order != 0) return order;

            order = a.Distance.CompareTo(b.Distance);
            if (order != 0) return order;

            // Equal distances fall back to the case-insensitive name and then to Index, so ties
            // get a fixed order.
            order = string.Compare(ShownName(a.Name), ShownName(b.Name), StringComparison.OrdinalIgnoreCase);
            return order != 0 ? order : a.Index.CompareTo(b.Index);
        }

        /// <summary>
        /// The home pin, or -1 where none is there to find: a type-5 pin at the spawn point,
        /// else the nearest type-5 home pin, else the nearest home pin.
        /// </summary>
        public static int Home(IList<Mark> pins, bool hasSpawn, float spawnX, float spawnZ, float tolerance)
        {
            // The tolerance applies only to the spawn match, and both fallbacks ignore position.
            // The result is a list position.
            int at = hasSpawn ? At(pins, 5, spawnX, spawnZ, tolerance) : -1;
            if (at < 0)
                at = Nearest(pins, Kind.Home, 5);
            if (at < 0)
                at = Nearest(pins, Kind.Home, -1);
            return at;
        }

        /// <summary>
        /// The nearest listed pin of a kind, limited to one type when type is not -1.
        /// </summary>
        public static int Nearest(IList<Mark> pins, Kind kind, int type)
        {
            int at = -1;
            float best = float.MaxValue;
            if (pins == null) return at;

            for (int i = 0; i < pins.Count; i++)
            {
                Mark pin = pins[i];
                if (!Listed(pin.Type) || Of(pin.Type, pin.Tag) != kind) continue;
                if (type >= 0 && pin.Type != type) continue;

                // Ties on distance go to the lower Index whatever the list order, and a NaN
                // distance never passes either test.
                if (pin.Distance < best || (pin.Distance == best
                    && (at < 0 || pin.Index < pins[at].Index)))
                {
                    best = pin.Distance;
                    at = i;
                }
            }

            return at;
        }

        /// <summary>
        /// The death marker at the death position where it is known, nearest grave otherwise.
        /// </summary>
        public static int Grave(IList<Mark> pins, bool hasDeath, float deathX, float deathZ, float tolerance)
        {
            // Only type-4 pins are matched at the death position; otherwise the nearest Graves pin
            // is taken.
            int at = hasDeath ? At(pins, 4, deathX, deathZ, tolerance) : -1;
            return at >= 0 ? at : Nearest(pins, Kind.Graves, -1);
        }

        private static int At(IList<Mark> pins, int type, float x, float z, float tolerance)
        {
            int at = -1;
            // A negative or NaN tolerance fails this test and finds nothing. Only the type is
            // checked, so unlisted pins count too.
            if (pins == null || !(tolerance >= 0f)) return at;

            // Squared distances avoid a square root: tolerance 3 gives a bound of 9, so a pin 2
            // east and 2 north (8) matches.
            float bound = tolerance * tolerance;
            float best = float.MaxValue;

            for (int i = 0; i < pins.Count; i++)
            {
                Mark pin = pins[i];
                if (pin.Type != type) continue;

                float dx = pin.X - x;
                float dz = pin.Z - z;
                float distance = dx * dx + dz * dz;

                // The strict comparison keeps the first of equally near pins.
                if (distance <= bound && distance < best)
                {
                    best = distance;
                    at = i;
                }
            }

            return at;
        }

        /// <summary>
        /// The remaining time in whole seconds, or null where there is none to show.
        /// </summary>
        public static string Seconds(float seconds)
        {
            // Negative, NaN and infinite inputs show nothing.
            if (seconds < 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
                return null;

            // Rounds up, so 2.1 seconds shows "3 s" and 0 shows "0 s".
            int left = (int)System.Math.Ceiling(seconds);
            if (left < 0) left = 0;

            return left.ToString(CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// The filter summary: All when every kind shows everything, else how many of the
        /// kinds do.
        /// </summary>
        public static string Summary(int[] masks)
        {
            int on = 0;
            int kinds = All.Length;

            // With null masks no kind counts as on, giving "0 of 10".
            if (masks != null)
                foreach (Kind kind in All)
                    if (AllOn(masks, kind)) on++;

            if (on == kinds) return Lang.T("travel.all", "All");
            return Lang.T("travel.filters_on", "{0} of {1}",
                on.ToString(CultureInfo.InvariantCulture), kinds.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Native type state from the pin filter state. Only listed types are written.
        /// </summary>
        public static bool WriteTypes(bool[] native, int[] masks)
        {
            if (native == null || masks == null) return false;

            bool changed = false;
            // Only indices inside the native array are visited, so listed types past its end stay
            // unwritten.
            for (int type = 0; type < native.Length; type++)
            {
                if (!Listed(type)) continue;

                bool shown = TypeShown(masks, type);
                // A type is on when any kind's mask has its bit, even a kind other than the one
                // its pins are filed under.
                if (native[type] != shown)
                {
                    native[type] = shown;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Whether any listed type other than the prepared one differs from what the masks show.
        /// </summary>
        public static bool TintChanged(bool[] native, int[] masks, int preparedType)
        {
            if (native == null || masks == null) return false;

            for (int type = 0; type < native.Length; type++)
            {
                // The same test as WriteTypes without writing, with the prepared type left out.
                if (type == preparedType || !Listed(type)) continue;
                if (native[type] != TypeShown(masks, type)) return true;
            }
            return false;
        }

        /// <summary>
        /// The role of the site of the pin's type at the pin's position, when exactly one
        /// such site covers it.
        /// </summary>
        public static Role At(float x, float z, int type, IList<Site> sites)
        {
            if (sites == null) return Role.None;

            Role found = Role.None;
            int count = 0;

            for (int i = 0; i < sites.Count; i++)
            {
                Site site = sites[i];
                if (site.Type != type || site.Tag == Role.None) continue;

                float dx = site.X - x;
                float dz = site.Z - z;
                // Sites within 1 unit inclusive cover the pin. Two covering sites give None even
                // when they share a role.
                if (dx * dx + dz * dz > 1f) continue;

                count++;
                found = site.Tag;
            }

            return count == 1 ? found : Role.None;
        }
    }
}
