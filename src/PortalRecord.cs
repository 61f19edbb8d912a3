using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Travel
{
    public sealed class PortalRecord
    {
        public string Owner = "";
        public PortalAccess Access;
        public long? SavedCreator;
    }

    public sealed class PortalBook
    {
        private readonly Dictionary<PortalKey, PortalRecord> _records = new Dictionary<PortalKey, PortalRecord>();
        public int Count => _records.Count;

        public bool TryGet(PortalKey key, out PortalRecord record) => _records.TryGetValue(key, out record);

        /// <summary>
        /// The first sighting wins. For a known key the stored values and savedCreator are ignored
        /// and the old record is returned unchanged.
        /// </summary>
        public PortalRecord Keep(PortalKey key, string storedOwner, int storedAccess, long? savedCreator = null)
        {
            if (_records.TryGetValue(key, out var old)) return old;
            var record = new PortalRecord
            {
                Owner = PortalRules.CleanToken(storedOwner),
                Access = PortalRules.Access(storedAccess),
                SavedCreator = savedCreator,
            };
            _records[key] = record;
            return record;
        }

        public PortalRecord Adopt(PortalKey key, string senderToken)
        {
            if (_records.TryGetValue(key, out var old)) return old;
            // An unknown portal reported by a sender becomes owned by that sender, with public
            // access.
            var record = new PortalRecord { Owner = PortalRules.CleanToken(senderToken), Access = PortalAccess.Public };
            _records[key] = record;
            return record;
        }

        public PortalRecord Receive(PortalKey key, bool heldBefore, string ownerBefore, int accessBefore, string senderToken)
        {
            // A portal held before keeps its prior owner and access. Otherwise the sender adopts
            // it.
            return heldBefore ? Keep(key, ownerBefore, accessBefore) : Adopt(key, senderToken);
        }

        public static bool Drifted(PortalRecord record, string copyOwner, int copyAccess)
        {
            // A null record never counts as drifted. A null copyOwner compares as empty, and the
            // owner match is ordinal and case-sensitive.
            return record != null &&
                (!string.Equals(record.Owner, copyOwner ?? "", StringComparison.Ordinal) ||
                 (int)record.Access != copyAccess);
        }

        public void Retain(ICollection<PortalKey> live)
        {
            // A null live set removes nothing rather than everything.
            if (live == null) return;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var remove = new List<PortalKey>();
            foreach (var key in _records.Keys) if (!live.Contains(key)) remove.Add(key);
            foreach (var key in remove) _records.Remove(key);
        }

        public void Clear() => _records.Clear();
    }

    public sealed class PortalCreatorBindings
    {
        private readonly Dictionary<long, string> _accounts = new Dictionary<long, string>();

        public bool Matches(long playerId, string account) =>
            playerId != 0 && account != null && _accounts.TryGetValue(playerId, out var known) && known == account;

        /// <summary>
        /// The first binding of an id wins. A known id returns its stored account even when it
        /// differs, and callers spot the conflict by comparison. Persisting before Add means a
        /// throwing write leaves memory unchanged.
        /// </summary>
        public string Present(long playerId, string account, Action<long, string> persist)
        {
            if (playerId == 0 || !ValidAccount(account)) return null;
            if (_accounts.TryGetValue(playerId, out var known)) return known;
            persist(playerId, account);
            _accounts.Add(playerId, account);
            return account;
        }

        public static PortalCreatorBindings Read(string text)
        {
            var bindings = new PortalCreatorBindings();
            // A file that does not end in a newline ends in a cut-off append, so the whole file is
            // rejected. Id 0, duplicate ids and invalid accounts also reject it.
            if (text.Length != 0 && text[text.Length - 1] != '\n')
                throw new System.IO.InvalidDataException("Incomplete portal creator binding");
            using (var lines = new System.IO.StringReader(text))
            {
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    var parts = line.Split('\t');
                    if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long playerId) ||
                        playerId == 0 || !ValidAccount(parts[1]) || bindings._accounts.ContainsKey(playerId))
                        throw new System.IO.InvalidDataException("Invalid portal creator binding");
                    bindings._accounts.Add(playerId, parts[1]);
                }
            }
            return bindings;
        }

        private static bool ValidAccount(string account)
        {
            // Accounts are 1 to 96 characters with no whitespace or control characters, which
            // keeps tabs and newlines out of the line format.
            if (string.IsNullOrEmpty(account) || account.Length > 96) return false;
            foreach (var c in account) if (char.IsControl(c) || char.IsWhiteSpace(c)) return false;
            return true;
        }
    }
}
