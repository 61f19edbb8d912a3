/*
 * Holds the plain persisted bed record and its rules: building and parsing token ids, matching
 * legacy position records, and checking a stored JSON list before BedBook loads it. Nothing here
 * touches game objects, so every check works on strings and floats alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace CyriBex.Travel
{
    /// <summary>
    /// Persistent bed-book values, independent of Unity Minimap.  Stable identities live in
    /// ZDO; older point records remain only as legacy matches.
    /// </summary>
    public static class BedBookRules
    {
        /// <summary>
        /// Marks ids built from stable tokens; ids without this prefix are legacy point records.
        /// </summary>
        private const string TokenPrefix = "token:";

        /// <summary>
        /// Serialized as JSON fields Id, X, Y and Z, where the coordinates are the bed's spawn
        /// point.
        /// </summary>
        public sealed class Entry
        {
            public string Id;
            public float X;
            public float Y;
            public float Z;
        }

        /// <summary>
        /// Rejects null entries, empty ids, ids longer than 80 characters, and coordinates that are
        /// NaN, infinite or 100000 or more in absolute value.
        /// </summary>
        public static bool Valid(Entry e)
        {
            return e != null && !string.IsNullOrEmpty(e.Id) && e.Id.Length <= 80 &&
                Finite(e.X) && Finite(e.Y) && Finite(e.Z);
        }

        /// <summary>
        /// Token 0 means no token and gives null; 42 gives "token:42", formatted with the invariant
        /// culture so the text is the same on every machine.
        /// </summary>
        public static string Identity(long token)
        {
            return token == 0L ? null :
                TokenPrefix + token.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverse of Identity: "token:42" yields 42, while a missing prefix, a non-number or
        /// "token:0" returns false.
        /// </summary>
        public static bool TryToken(string id, out long token)
        {
            token = 0L;
            return id != null && id.StartsWith(TokenPrefix, StringComparison.Ordinal) &&
                long.TryParse(id.Substring(TokenPrefix.Length), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out token) && token != 0L;
        }

        /// <summary>
        /// Accept old point entries only when their spawn lies within SamePoint's epsilon.
        /// A tokenized record never adopts another bed.
        /// </summary>
        public static bool LegacyMatch(Entry entry, float x, float y, float z)
        {
            return !entry.Id.StartsWith(TokenPrefix, StringComparison.Ordinal) &&
                SamePoint(entry, x, y, z);
        }

        /// <summary>
        /// Compares the squared distance with 0.0025, which means within 0.05 units; offsets (0.03,
        /// 0.04, 0) give exactly 0.0025 and still match.
        /// </summary>
        internal static bool SamePoint(Entry entry, float x, float y, float z)
        {
            float dx = entry.X - x, dy = entry.Y - y, dz = entry.Z - z;
            return dx * dx + dy * dy + dz * dz <= 0.0025f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 100000f;
        }

        /// <summary>Decode a bounded, unique customData list or reject it as unreadable.</summary>
        public static bool TryRead(string text, out List<Entry> entries)
        {
            entries = null;
            // These limits match BedBook's 128-entry cap and bound the work done on stored text.
            if (text == null || text.Length > 65536)
            {
                return false;
            }
            try
            {
                List<Entry> decoded = JsonConvert.DeserializeObject<List<Entry>>(text);
                if (decoded == null || decoded.Count > 128)
                {
                    return false;
                }
                var seen = new HashSet<string>();
                foreach (Entry entry in decoded)
                {
                    // One invalid entry or repeated id rejects the whole list, so BedBook never
                    // loads part of a list.
                    if (!Valid(entry) || !seen.Add(entry.Id))
                    {
                        return false;
                    }
                }
                entries = decoded;
                return true;
            }
            catch (JsonException)
            {
                // Only JSON errors are turned into false here.
                return false;
            }
        }
    }
}
