/*
 * Holds per-portal access data and the table of player-id-to-account bindings that the creator
 * store persists. PortalCreatorBindings accepts each player once: Present returns the existing
 * account for a known player and only persists and stores a player not seen before. Read rebuilds
 * the table from file text and rejects the whole text on any malformed, incomplete or duplicate
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Travel
{
    public sealed class PortalRecord
    {
        public PortalAccess Access;
        public long? SavedCreator;
        /// <summary>
        /// Owner starts as an empty string, which matches how Drifted treats a null owner on the
        /// other side.
        /// </summary>
        public string Owner = "";
    }

    public sealed class PortalCreatorBindings
    {
        private readonly Dictionary<long, string> _accounts = new Dictionary<long, string>();

        /// <summary>
        /// Uses exact ordinal string equality; player 0 or a null account never matches.
        /// </summary>
        public bool Matches(long playerId, string account) =>
            playerId != 0 && account != null && _accounts.TryGetValue(playerId, out var known) && known == account;

        public string Present(long playerId, string account, Action<long, string> persist)
        {
            if (playerId == 0 || !ValidAccount(account)) return null;
            if (_accounts.TryGetValue(playerId, out var known)) return known;
            // persist runs before the in-memory add, so if it throws, the pair is not recorded and
            // the exception reaches the caller.
            persist(playerId, account);
            _accounts.Add(playerId, account);
            return account;
        }

        public static PortalCreatorBindings Read(string text)
        {
            var bindings = new PortalCreatorBindings();
            // Non-empty text must end in a newline, so a line cut off mid-write fails the whole
            // read.
            if (text.Length != 0 && text[text.Length - 1] != '\n')
                throw new System.IO.InvalidDataException("Incomplete portal creator binding");
            using (var lines = new System.IO.StringReader(text))
            {
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    var parts = line.Split('\t');
                    // Each line needs exactly one tab; an empty line splits into one part and is
                    // rejected, as are player 0 and a repeated id.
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
            // keeps tabs and newlines out of the file format.
            if (string.IsNullOrEmpty(account) || account.Length > 96) return false;
            foreach (var c in account) if (char.IsControl(c) || char.IsWhiteSpace(c)) return false;
            return true;
        }
    }
}
