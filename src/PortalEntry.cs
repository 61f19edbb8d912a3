/*
 * Defines a value key for a portal, a signed 64-bit user part plus an unsigned 32-bit id part,
 * with equality, hashing and a text form "user.id" that TryParse reads back. Also defines a
 * mutable record for one portal: its key, token, tag and tag author, position, and placement
 * flags.
 */
using System;
using System.Globalization;

namespace CyriBex.Travel
{
    /// Identity of a portal: the user part and the id part of its object id, written "user.id".
    public struct PortalKey : IEquatable<PortalKey>
    {
        public long User;
        public uint Id;

        public PortalKey(long user, uint id)
        {
            User = user;
            Id = id;
        }

        /// <summary>
        /// TryParse treats the all-zero key as a failure even when the text itself parsed.
        /// </summary>
        public bool IsNone { get { return User == 0 && Id == 0; } }

        public bool Equals(PortalKey other) { return User == other.User && Id == other.Id; }
        public override bool Equals(object obj) { return obj is PortalKey && Equals((PortalKey)obj); }
        /// <summary>
        /// The user hash is multiplied by 397 before the XOR, and unchecked lets that product wrap
        /// instead of throwing.
        /// </summary>
        public override int GetHashCode() { return unchecked(User.GetHashCode() * 397 ^ (int)Id); }
        public override string ToString()
        {
            return User.ToString(CultureInfo.InvariantCulture) + "." + Id.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out PortalKey key)
        {
            key = new PortalKey();
            if (string.IsNullOrEmpty(text)) return false;
            // The last dot splits the text, so "12.34" gives user 12 and id 34. A missing or
            // leading dot fails. The id allows no sign or spaces, so "5.-1" fails.
            int dot = text.LastIndexOf('.');
            long user;
            uint id;
            if (dot <= 0 ||
                !long.TryParse(text.Substring(0, dot), NumberStyles.Integer, CultureInfo.InvariantCulture, out user) ||
                !uint.TryParse(text.Substring(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture, out id))
                return false;
            key = new PortalKey(user, id);
            return !key.IsNone;
        }
    }

    /// One known portal in this world. X/Y/Z are where the portal stands.
    public sealed class PortalEntry
    {
        public PortalKey Key;
        public long Token;
        public string Tag = "";
        public string TagAuthor = "";
        public bool UniqueLocation;
        public float X;
        public float Y;
        public float Z;
        /// Placed by this client.
        public bool Mine;
        /// The placer's restriction.
        public PortalAccess Access;
    }
}
