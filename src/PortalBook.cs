/*
 * Holds one PortalRecord per PortalKey. Keep and Adopt create a record only when the key has none,
 * and otherwise return the existing one untouched, so the first call for a key fixes its owner and
 * access. Receive chooses between those two, Drifted compares a record with another copy's values,
 * and Retain prunes keys that are no longer live.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Travel
{
    // Owner and access of every known portal, by its key.
    public sealed class PortalBook
    {
        private readonly Dictionary<PortalKey, PortalRecord> _records = new Dictionary<PortalKey, PortalRecord>();

        public int Count => _records.Count;

        public bool TryGet(PortalKey key, out PortalRecord record)
        {
            return _records.TryGetValue(key, out record);
        }

        // An existing record is kept as it is.
        public PortalRecord Keep(PortalKey key, string storedOwner, int storedAccess, long? savedCreator = null)
        {
            PortalRecord record;
            if (_records.TryGetValue(key, out record))
            {
                return record;
            }

            record = new PortalRecord
            {
                Owner = PortalRules.CleanToken(storedOwner),
                Access = PortalRules.Access(storedAccess),
                SavedCreator = savedCreator
            };
            _records[key] = record;
            return record;
        }

        // A portal nobody held before becomes the sender's and public.
        public PortalRecord Adopt(PortalKey key, string senderToken)
        {
            PortalRecord record;
            if (_records.TryGetValue(key, out record))
            {
                return record;
            }

            record = new PortalRecord
            {
                Owner = PortalRules.CleanToken(senderToken),
                Access = PortalAccess.Public
            };
            _records[key] = record;
            return record;
        }

        /// <summary>
        /// A portal held before keeps its earlier owner and access; one that was not held is
        /// adopted by the sender as public. An existing record wins either way, and SavedCreator
        /// stays null.
        /// </summary>
        public PortalRecord Receive(PortalKey key, bool heldBefore, string ownerBefore, int accessBefore, string senderToken)
        {
            if (!heldBefore)
            {
                return Adopt(key, senderToken);
            }
            return Keep(key, ownerBefore, accessBefore);
        }

        /// <summary>
        /// A null record never counts as drifted. Example: owner "a" against copy owner "A" drifts,
        /// because the comparison is ordinal; owner "" against a null copy owner with equal access
        /// does not.
        /// </summary>
        public static bool Drifted(PortalRecord record, string copyOwner, int copyAccess)
        {
            if (record == null)
            {
                return false;
            }
            return !string.Equals(record.Owner, copyOwner ?? "", StringComparison.Ordinal)
                || (int)record.Access != copyAccess;
        }

        // Drops every record whose portal is no longer live.
        public void Retain(ICollection<PortalKey> live)
        {
            if (live == null)
            {
                return;
            }

            // Keys are gathered first because removing from a Dictionary while enumerating its
            // keys throws. A null live collection removes nothing.
            List<PortalKey> gone = new List<PortalKey>();
            foreach (PortalKey key in _records.Keys)
            {
                if (!live.Contains(key))
                {
                    gone.Add(key);
                }
            }

            foreach (PortalKey key in gone)
            {
                _records.Remove(key);
            }
        }

        public void Clear()
        {
            _records.Clear();
        }
    }
}
