using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CyriBex.Core;

namespace CyriBex.Travel
{
    /// <summary>Pure portal policy; deterministic and unity-free.</summary>
    public static class PortalRules
    {
        public const string PickOnMap = "Pick on map";
        public const string TagPairing = "Tag pairing";

        /// <summary>Every client work is bounded so no peer can force unbounded map/rebuild work.</summary>
        public const int MaxPortals = 4096;

        /// <summary>Portal-name bound enforced while decoding and drawing directory data.</summary>
        public const int MaxTag = 64;

        /// <summary>Favourite bound for each world.</summary>
        public const int MaxFavorites = 64;

        /// <summary>World bound in the favourites store; the oldest lines drop first.</summary>
        public const int MaxFavoriteWorlds = 16;

        /// <summary>The largest player-to-portal distance accepted for using or changing a portal.</summary>
        public const float ServerReach = 40f;

        // v3 adds the portal token and UniqueLocation; v2 directory entries still decode (token 0, unknown uniqueness).
        private const byte WireVersion = 3;
        public const float RefreshEvery = 4f, ListGap = 0.5f;
        /// <summary>
        /// A length in hex characters: 32 characters hold 16 digest bytes.
        /// </summary>
        public const int TokenLength = 32;

        /// <summary>Wire value to access; unknown raw values map to public.</summary>
        public static PortalAccess Access(int raw)
        {
            switch (raw)
            {
                case 2:
                    return PortalAccess.Admin;
                case 1:
                    return PortalAccess.Private;
                default:
                    return PortalAccess.Public;
            }
        }

        public static bool TryAccess(int raw, out PortalAccess access)
        {
            // Out-of-range values still produce Public here; only the return value reports that
            // the raw value was invalid.
            access = Access(raw);
            return raw >= 0 && raw <= 2;
        }

        /// <summary>Admin portals accept admins only; there is no Valheim-style guest invitation semantics here.</summary>
        public static bool MayUse(PortalAccess access, bool owns, bool admin)
        {
            if (admin)
            {
                return true;
            }
            if (access == PortalAccess.Public)
            {
                return true;
            }
            // An Admin portal falls through to false for a non-admin, whatever the ownership.
            return access == PortalAccess.Private && owns;
        }

        /// <summary>Only an admin may change an admin portal or create one.</summary>
        public static bool MaySet(PortalAccess current, PortalAccess next, bool owns, bool admin)
        {
            if (admin)
            {
                return true;
            }
            // A non-admin owner can only move between Public and Private; an Admin portal is out
            // of reach even for its owner.
            return owns && current != PortalAccess.Admin && next != PortalAccess.Admin;
        }

        /// <summary>The submenu rows a viewer is offered; empty means "show the state read-only".</summary>
        public static PortalAccess[] Choices(PortalAccess current, bool owns, bool admin)
        {
            if (admin)
            {
                return new[] { PortalAccess.Public, PortalAccess.Private, PortalAccess.Admin };
            }
            // Passing current as both values asks whether a non-admin may touch this portal at
            // all; an Admin portal or a non-owner gets the empty, read-only list.
            return MaySet(current, current, owns, false)
                ? new[] { PortalAccess.Public, PortalAccess.Private }
                : new PortalAccess[0];
        }

        /// <summary>Menu rows as a bitmask of <see cref="PortalAccess"/>.</summary>
        public static int ChoiceMask(PortalAccess[] choices)
        {
            int mask = 0;
            if (choices != null)
            {
                foreach (PortalAccess choice in choices)
                {
                    // Each access value sets the bit at its own integer value, so ChoicesOf must
                    // use the same shift.
                    mask |= 1 << (int)choice;
                }
            }
            return mask;
        }

        public static PortalAccess[] ChoicesOf(int mask)
        {
            var list = new List<PortalAccess>();
            // Unknown bits are ignored, and the result is always in Public, Private, Admin order
            // whatever the mask.
            foreach (PortalAccess choice in new[] { PortalAccess.Public, PortalAccess.Private, PortalAccess.Admin })
            {
                if ((mask & (1 << (int)choice)) != 0)
                {
                    list.Add(choice);
                }
            }
            return list.ToArray();
        }

        /// <summary>Per-world identity proof: the account id hashed together with the world network id, so a token does not carry between worlds; an empty account gets no token.</summary>
        public static string OwnerToken(string account, long world)
        {
            // Surrounding whitespace is trimmed, so padded and unpadded account ids produce the
            // same token.
            account = (account ?? "").Trim();
            if (account.Length == 0)
            {
                return "";
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The world id is formatted with the invariant culture and separated by '|', so
                // the same account and world give the same token on every machine locale.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(world.ToString(CultureInfo.InvariantCulture) + "|" + account));
                var text = new StringBuilder(TokenLength);
                // Only the first 16 digest bytes are kept, giving TokenLength (32) lowercase hex
                // characters, the exact form CleanToken accepts.
                for (int i = 0; i < TokenLength / 2; i++)
                {
                    text.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return text.ToString();
            }
        }

        /// <summary>Accepts a lowercase-hex digest of the token length only; anything else becomes empty.</summary>
        public static string CleanToken(string stored)
        {
            if (stored == null || stored.Length != TokenLength)
            {
                return "";
            }
            foreach (char c in stored)
            {
                // Uppercase hex is rejected, since OwnerToken only ever produces lowercase.
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex)
                {
                    return "";
                }
            }
            return stored;
        }

        public static bool Owns(string ownerToken, string askerToken)
        {
            // Two empty tokens never match, so an unowned portal and an asker without a token do
            // not count as owner.
            return !string.IsNullOrEmpty(ownerToken) && !string.IsNullOrEmpty(askerToken)
                && string.Equals(ownerToken, askerToken, StringComparison.Ordinal);
        }

        public static string Label(PortalAccess access)
        {
            switch (access)
            {
                case PortalAccess.Admin:
                    return Lang.T("travel.admin", "Admin");
                case PortalAccess.Private:
                    return Lang.T("travel.private", "Private");
                default:
                    return Lang.T("travel.public", "Public");
            }
        }

        /// <summary>Whether map picking is active: pick mode, a network, a map, and a server that runs travel.</summary>
        public static bool PickActive(string mode, bool hasNet, bool isServer, bool serverHasTravel, bool noMap)
        {
            return mode == PickOnMap && hasNet && !noMap && (isServer || serverHasTravel);
        }

        /// <summary>Access rules apply unless a locked server uses tag pairing.</summary>
        public static bool AccessApplies(string serverMode, bool locked)
        {
            // Only the combination of a locked server and tag pairing switches the access rules
            // off.
            return !locked || serverMode != TagPairing;
        }

        /// <summary>Access and pick policy is live while the map is on and access rules apply.</summary>
        public static bool Serving(string serverMode, bool locked, bool noMap)
        {
            return !noMap && AccessApplies(serverMode, locked);
        }

        /// <summary>Whether to intercept Valheim's own portal pairing: only with a network and a server that runs travel; in tag pairing while no server setting is in effect, in pick mode only without a map.</summary>
        public static bool GuardsPairs(string mode, bool serverInEffect, bool hasNet, bool isServer, bool serverHasTravel, bool noMap)
        {
            // Without a network or a server running travel, pairing is never intercepted, whatever
            // the mode.
            if (!hasNet || !(isServer || serverHasTravel))
            {
                return false;
            }
            if (mode == TagPairing)
            {
                return !serverInEffect;
            }
            return mode == PickOnMap && noMap;
        }

        /// <summary>The teleport verdict, in order.</summary>
        public static PortalVerdict Judge(PortalTravelCheck c)
        {
            if (!c.Serving)
            {
                return PortalVerdict.Off;
            }
            if (c.NoPortals)
            {
                return PortalVerdict.Blocked;
            }
            if (c.BossBlocked)
            {
                return PortalVerdict.BossBlocked;
            }
            if (!c.SourceFound)
            {
                return PortalVerdict.MissingSource;
            }
            // A NaN or infinite distance counts as too far, never as in reach.
            if (!Finite(c.PlayerDistance) || c.PlayerDistance > ServerReach)
            {
                return PortalVerdict.TooFar;
            }
            if (!MayUse(c.SourceAccess, c.SourceOwned, c.Admin))
            {
                return PortalVerdict.SourceDenied;
            }
            if (c.Same)
            {
                return PortalVerdict.SameTarget;
            }
            if (!c.TargetFound)
            {
                return PortalVerdict.MissingTarget;
            }
            if (!MayUse(c.TargetAccess, c.TargetOwned, c.Admin))
            {
                return PortalVerdict.TargetDenied;
            }
            return PortalVerdict.Ok;
        }

        /// <summary>Whether <paramref name="requested"/> may be applied; non-admins must be serving and within reach (admins bypass reach via <paramref name="admin"/>). On success <paramref name="next"/> carries the applied value.</summary>
        public static bool MayChange(bool serving, bool found, float playerDistance, int requested, PortalAccess current, bool owns, bool admin, out PortalAccess next)
        {
            next = current;
            PortalAccess wanted;
            if (!found || !TryAccess(requested, out wanted))
            {
                return false;
            }
            // Admins may edit from anywhere; everyone else must be serving and within reach.
            if (!admin)
            {
                if (!serving || !Finite(playerDistance) || playerDistance > ServerReach)
                {
                    return false;
                }
            }
            if (!MaySet(current, wanted, owns, admin))
            {
                return false;
            }
            next = wanted;
            return true;
        }

        /// <summary>An unowned portal may be claimed by its saved creator with a valid token, and by nobody else.</summary>
        public static bool CanClaim(PortalRecord record, long player, string token)
        {
            // Player id 0 never claims, and the token only has to be well formed; it is not
            // compared with anything here.
            return record != null && string.IsNullOrEmpty(record.Owner) && player != 0L
                && record.SavedCreator == player && CleanToken(token).Length != 0;
        }

        /// <summary>Applies an access change and, for admins only, an owner <paramref name="assignment"/>; an unowned portal's creator claims it on change. Nothing changes when the change is unauthorised.</summary>
        public static bool TryEdit(PortalRecord record, bool serving, float distance, int requested, long player, string asker, bool admin, string assignment, out PortalAccess access, out string owner)
        {
            // On failure the out values hold the record's current owner and access, so callers can
            // write them back unchanged.
            owner = record != null ? record.Owner ?? "" : "";
            access = record != null ? record.Access : PortalAccess.Public;
            // The assignment is validated before any other rule, so a bad assignment fails the
            // edit even for a change that would otherwise pass.
            if (!string.IsNullOrEmpty(assignment))
            {
                // Owner assignments are admin-only and must be a valid token.
                if (!admin || CleanToken(assignment).Length == 0)
                {
                    return false;
                }
            }
            // A creator who may still claim the portal counts as its owner for this change, so
            // they can pick Public or Private but still not Admin.
            bool claimable = CanClaim(record, player, asker);
            if (!MayChange(serving, record != null, distance, requested, access, Owns(owner, asker) || claimable, admin, out access))
            {
                return false;
            }
            // An admin assignment takes precedence over a creator's claim made in the same edit.
            if (!string.IsNullOrEmpty(assignment))
            {
                owner = assignment;
            }
            else if (claimable)
            {
                owner = asker;
            }
            return true;
        }

        /// <summary>The message shown for a failed verdict, or null.</summary>
        public static string Message(PortalVerdict verdict)
        {
            switch (verdict)
            {
                case PortalVerdict.Blocked:
                    return "$msg_blocked";
                case PortalVerdict.BossBlocked:
                    return "$msg_blockedbyboss";
                case PortalVerdict.SourceDenied:
                case PortalVerdict.TargetDenied:
                    return "$piece_noaccess";
                case PortalVerdict.MissingTarget:
                    return Lang.T("travel.that_portal_is_gone", "That portal is gone");
                // Off, MissingSource, TooFar, SameTarget and Ok all yield null.
                default:
                    return null;
            }
        }

        /// <summary>The portals this viewer may use, bounded to the nearest <see cref="MaxPortals"/>.</summary>
        public static List<PortalEntry> Usable(IEnumerable<PortalEntry> all, bool admin, float px, float pz)
        {
            var kept = new List<PortalEntry>();
            if (all == null)
            {
                return kept;
            }
            foreach (PortalEntry item in all)
            {
                if (item != null && !item.Key.IsNone && MayUse(item.Access, item.Mine, admin))
                {
                    kept.Add(item);
                }
            }
            // Entries are trimmed only when over the bound; otherwise they keep their input order.
            // Past the bound, the nearest MaxPortals are kept.
            if (kept.Count > MaxPortals)
            {
                kept.Sort(delegate (PortalEntry a, PortalEntry b)
                {
                    return FlatDistance(a, px, pz).CompareTo(FlatDistance(b, px, pz));
                });
                kept.RemoveRange(MaxPortals, kept.Count - MaxPortals);
            }
            return kept;
        }

        /// <summary>Sort and search the directory snapshot for one submenu frame: favourites first, then flat distance, then a stable name and id order.</summary>
        public static List<PortalRow> Rows(IList<PortalEntry> portals, PortalKey source, float px, float pz, ICollection<PortalKey> favorites, string query)
        {
            var rows = new List<PortalRow>();
            if (portals == null)
            {
                return rows;
            }
            // A query of only whitespace trims to empty and filters nothing.
            query = (query ?? "").Trim();
            for (int i = 0; i < portals.Count; i++)
            {
                PortalEntry portal = portals[i];
                // The source portal is never offered as its own destination.
                if (portal == null || portal.Key.Equals(source))
                {
                    continue;
                }
                string name = TransportRules.PortalName(portal.Tag);
                if (query.Length > 0)
                {
                    // Search names only; owners and ids stay out.
                    if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                }
                rows.Add(new PortalRow
                {
                    Portal = portal,
                    Name = name,
                    Distance = FlatDistance(portal, px, pz),
                    Favorite = favorites != null && favorites.Contains(portal.Key)
                });
            }
            rows.Sort(CompareRows);
            return rows;
        }

        /// <summary>
        /// List.Sort is not stable, so ties fall through name, user and id to a total order, and
        /// equal rows do not swap between frames.
        /// </summary>
        private static int CompareRows(PortalRow a, PortalRow b)
        {
            if (a.Favorite != b.Favorite)
            {
                return a.Favorite ? -1 : 1;
            }
            int distance = a.Distance.CompareTo(b.Distance);
            if (distance != 0)
            {
                return distance;
            }
            int name = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (name != 0)
            {
                return name;
            }
            int user = a.Portal.Key.User.CompareTo(b.Portal.Key.User);
            return user != 0 ? user : a.Portal.Key.Id.CompareTo(b.Portal.Key.Id);
        }

        /// <summary>The search field placeholder with the portal count.</summary>
        public static string SearchPlaceholder(int total)
        {
            // A negative total shows as 0; only exactly 1 uses the singular text, so 0 uses the
            // plural.
            string count = Math.Max(0, total).ToString(CultureInfo.InvariantCulture);
            return total == 1
                ? Lang.T("travel.search_portal", "Search {0} portal", count)
                : Lang.T("travel.search_portals", "Search {0} portals", count);
        }

        private static float FlatDistance(PortalEntry portal, float px, float pz)
        {
            float dx = portal.X - px, dz = portal.Z - pz;
            // Height is ignored; the distance is measured in the horizontal plane only.
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Whether the periodic pass is due.</summary>
        public static bool RefreshDue(float now, float nextAt)
        {
            return now >= nextAt;
        }

        /// <summary>Whether a deferred list would land within <paramref name="gap"/> of the previous one (or the clock went backwards).</summary>
        public static bool TooSoon(float now, float last, float gap)
        {
            // A clock that runs backwards (now before last) counts as not too soon.
            return now >= last && now - last < gap;
        }

        /// <summary>A hash that changes only when the visible list, availability, portal access, or access menu changes.</summary>
        public static long Stamp(byte[] list, bool sourceUsable, PortalAccess sourceAccess, int choiceMask)
        {
            // 64-bit FNV-1a offset basis and prime; the arithmetic is unchecked so the multiply
            // wraps instead of throwing.
            long hash = 1469598103934665603L;
            if (list != null)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    hash = unchecked((hash ^ list[i]) * 1099511628211L);
                }
            }
            // The flag folds in as 1 or 2, so false still changes the hash rather than mixing in a
            // zero.
            hash = unchecked((hash ^ (sourceUsable ? 1 : 2)) * 1099511628211L);
            hash = unchecked((hash ^ (int)sourceAccess) * 1099511628211L);
            hash = unchecked((hash ^ choiceMask) * 1099511628211L);
            // Zero is never returned, so a stored zero can stand for "no stamp yet" without
            // colliding.
            return hash != 0 ? hash : 1;
        }

        /// <summary>Center and zoom show every valid visible portal with margin while remaining inside Valheim's normal zoom bounds.</summary>
        public static bool Fit(IList<PortalEntry> portals, float px, float pz, float aspect, float worldSpan, float minZoom, float maxZoom, out float centerX, out float centerZ, out float zoom)
        {
            centerX = px;
            centerZ = pz;
            zoom = minZoom;
            if (portals == null || portals.Count == 0 || !(worldSpan > 0f) || !(aspect > 0f))
            {
                return false;
            }
            // The bounds start at the player, so the player is always inside the framed area.
            float minX = px, maxX = px, minZ = pz, maxZ = pz;
            bool any = false;
            for (int i = 0; i < portals.Count; i++)
            {
                PortalEntry p = portals[i];
                if (p == null || !Finite(p.X) || !Finite(p.Z))
                {
                    continue;
                }
                any = true;
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minZ = Math.Min(minZ, p.Z);
                maxZ = Math.Max(maxZ, p.Z);
            }
            if (!any)
            {
                return false;
            }
            centerX = (minX + maxX) * 0.5f;
            centerZ = (minZ + maxZ) * 0.5f;
            // Width is divided by the aspect ratio so both axes compare in height units, and 1.30
            // adds a 30% margin. Example: span 1000 by 400, aspect 2, worldSpan 10000 gives
            // max(500, 400) * 1.3 / 10000 = 0.065 before clamping.
            float required = Math.Max((maxX - minX) / aspect, maxZ - minZ) * 1.30f / worldSpan;
            // If minZoom exceeds maxZoom, minZoom wins.
            zoom = Math.Max(minZoom, Math.Min(maxZoom, required));
            return true;
        }

        public static readonly string[] Modes = { PickOnMap, TagPairing };

        /// <summary>True once the player has stepped away from the portal (NaN counts: a broken distance never keeps a portal armed).</summary>
        public static bool SteppedOut(float flatDistance, float activationRange)
        {
            // The stay radius is never below 3. Example: range 1.5 gives 3, range 5 gives 6.
            // Standing exactly at the slack still counts as near.
            float slack = Math.Max(activationRange, 2f) + 1f;
            return !Finite(flatDistance) || flatDistance > slack;
        }

        public static PortalDeparture Departure(bool alive, bool portalStands, float flatDistance, float activationRange, bool teleportable)
        {
            // A dead player, a removed portal or having stepped away all win over the carry check.
            if (!alive || !portalStands || SteppedOut(flatDistance, activationRange))
            {
                return PortalDeparture.Gone;
            }
            return teleportable ? PortalDeparture.Go : PortalDeparture.CannotCarry;
        }

        public static byte[] Encode(IList<PortalEntry> portals)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Only the first MaxPortals entries are sent, which keeps the count within the
                // decoder's accepted range.
                int count = portals == null ? 0 : Math.Min(portals.Count, MaxPortals);
                writer.Write(WireVersion);
                writer.Write(count);
                // The field order here must match TryDecode exactly; inserting or reordering a
                // field needs a new wire version.
                for (int i = 0; i < count; i++)
                {
                    PortalEntry p = portals[i];
                    writer.Write(p.Key.User);
                    writer.Write(p.Key.Id);
                    writer.Write(p.X);
                    writer.Write(p.Y);
                    writer.Write(p.Z);
                    // The tag is cut to MaxTag characters, the same unit the decoder checks, so an
                    // encoded long name cannot make the receiver reject the whole list.
                    writer.Write(WireTag(p.Tag));
                    writer.Write(p.Token);
                    writer.Write(p.UniqueLocation);
                    writer.Write(p.Mine);
                    writer.Write((byte)p.Access);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static bool TryDecode(byte[] data, out List<PortalEntry> portals)
        {
            portals = new List<PortalEntry>();
            // Five bytes is the smallest possible header: one version byte plus the four-byte
            // count.
            if (data == null || data.Length < 5)
            {
                return false;
            }
            try
            {
                using (var stream = new MemoryStream(data, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    byte version = reader.ReadByte();
                    if (version != 2 && version != WireVersion)
                    {
                        return false;
                    }
                    int count = reader.ReadInt32();
                    if (count < 0 || count > MaxPortals)
                    {
                        return false;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        var entry = new PortalEntry();
                        entry.Key = new PortalKey(reader.ReadInt64(), reader.ReadUInt32());
                        entry.X = reader.ReadSingle();
                        entry.Y = reader.ReadSingle();
                        entry.Z = reader.ReadSingle();
                        entry.Tag = reader.ReadString();
                        // Version 2 entries carry neither token nor uniqueness byte, so they keep
                        // the entry defaults.
                        if (version == WireVersion)
                        {
                            entry.Token = reader.ReadInt64();
                            byte unique = reader.ReadByte();
                            if (unique > 1)
                            {
                                portals.Clear();
                                return false;
                            }
                            entry.UniqueLocation = unique == 1;
                        }
                        byte mine = reader.ReadByte();
                        byte access = reader.ReadByte();
                        // Every field is validated before the entry is kept, and any failure
                        // clears the list, so a caller never sees a partial or half-trusted
                        // directory from a peer.
                        if (entry.Key.IsNone || entry.Tag.Length > MaxTag || access > 2 || mine > 1 || !Finite(entry.X) || !Finite(entry.Y) || !Finite(entry.Z))
                        {
                            portals.Clear();
                            return false;
                        }
                        entry.Mine = mine == 1;
                        entry.Access = (PortalAccess)access;
                        portals.Add(entry);
                    }
                    // Trailing bytes after the last entry reject the whole payload, so a length
                    // that disagrees with the count is never silently accepted.
                    if (stream.Position != stream.Length)
                    {
                        portals.Clear();
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                portals.Clear();
                return false;
            }
        }

        internal static string WireTag(string tag)
        {
            return tag != null && tag.Length > MaxTag ? tag.Substring(0, MaxTag) : (tag ?? "");
        }

        /// <summary>Favourites of one world from one "worldNetworkId:k1,k2" line per world, bounded per world; malformed entries and invalid keys are disregarded.</summary>
        public static HashSet<PortalKey> Favorites(string stored, long world)
        {
            var set = new HashSet<PortalKey>();
            foreach (PortalKey key in WorldFavorites(stored, world))
            {
                set.Add(key);
            }
            return set;
        }

        /// <summary>Toggle one favourite of a world; the world's own line keeps its order and moves last, and the oldest world lines drop first when bounds matter.</summary>
        public static string ToggleFavorite(string stored, long world, PortalKey key)
        {
            // An empty key leaves the store untouched apart from turning null into "".
            if (key.IsNone)
            {
                return stored ?? "";
            }
            var list = WorldFavorites(stored, world);
            if (!list.Remove(key))
            {
                list.Add(key);
            }
            // Past the bound, the earliest added favourites drop first.
            while (list.Count > MaxFavorites)
            {
                list.RemoveAt(0);
            }
            var lines = new List<string>();
            // Every line of this world is dropped here and rewritten once at the end, so the
            // toggled world becomes the most recent line. Lines without a world prefix vanish on
            // rewrite.
            foreach (string line in Lines(stored))
            {
                if (LineWorld(line) != world)
                {
                    lines.Add(line);
                }
            }
            // When the last favourite is removed, the world's line disappears entirely.
            if (list.Count > 0)
            {
                var keys = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    keys[i] = list[i].ToString();
                }
                lines.Add(world.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(",", keys));
            }
            // The first lines are the least recently toggled worlds, so they drop first.
            while (lines.Count > MaxFavoriteWorlds)
            {
                lines.RemoveAt(0);
            }
            return string.Join("\n", lines.ToArray());
        }

        private static List<PortalKey> WorldFavorites(string stored, long world)
        {
            var list = new List<PortalKey>();
            foreach (string line in Lines(stored))
            {
                if (LineWorld(line) != world)
                {
                    continue;
                }
                string[] keys = line.Substring(line.IndexOf(':') + 1).Split(',');
                foreach (string token in keys)
                {
                    PortalKey key;
                    if (!PortalKey.TryParse(token.Trim(), out key))
                    {
                        continue;
                    }
                    // Several lines of the same world merge, duplicates collapse, and the first
                    // MaxFavorites keys win.
                    if (!list.Contains(key) && list.Count < MaxFavorites)
                    {
                        list.Add(key);
                    }
                }
            }
            return list;
        }

        private static IEnumerable<string> Lines(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                yield break;
            }
            foreach (string raw in stored.Split('\n'))
            {
                // A colon after at least one character is required; LineWorld relies on the colon
                // being present.
                if (raw.IndexOf(':') > 0)
                {
                    yield return raw.Trim();
                }
            }
        }

        private static long LineWorld(string line)
        {
            long value;
            // An unparseable world prefix gives long.MinValue, which matches no world except that
            // exact id.
            return long.TryParse(line.Substring(0, line.IndexOf(':')), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : long.MinValue;
        }

        /// <summary>Whether all three coordinates are finite.</summary>
        internal static bool FinitePosition(float x, float y, float z)
        {
            return Finite(x) && Finite(y) && Finite(z);
        }

        /// <summary>The ward-search extent in sectors for one radius, capped at a hard ceiling; invalid sectors give -1, invalid radii 0.</summary>
        public static int WardSearchDistance(float radius, float sectorSize)
        {
            if (!Finite(sectorSize) || sectorSize <= 0f) return -1;
            if (!Finite(radius) || radius < 0f) return 0;
            const int MaxSearchDistance = 8;
            // Example: radius 70 with sector size 64 gives ceil(1.09) = 2 sectors; radius 0 gives
            // 0.
            double squares = Math.Ceiling((double)radius / sectorSize);
            // This rejects a NaN quotient, so the int cast below only sees a non-negative value.
            if (!(squares >= 0d)) return 0;
            return squares > MaxSearchDistance ? MaxSearchDistance : (int)squares;
        }

        /// <summary>The largest ward-search extent over all radii; invalid sectors give -1.</summary>
        public static int WardSearchSpan(IEnumerable<float> radii, float sectorSize)
        {
            if (!Finite(sectorSize) || sectorSize <= 0f) return -1;
            // Starting at 0 means no radii, or only invalid radii, gives 0 rather than -1.
            int result = 0;
            if (radii == null) return result;
            foreach (float r in radii)
            {
                int candidate = WardSearchDistance(r, sectorSize);
                if (candidate > result) result = candidate;
            }
            return result;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
