/*
 * Keeps a server-side, append-only table that binds each player id to one account string, loaded
 * from a tab-separated file in the BepInEx config folder. Open reads and parses the file on the
 * first call made while the game reports itself as server, and Matches and Present both go through
 * it. Present hands Append to the bindings object, which writes a new pair to disk before
 * recording it in memory. A single warning is logged when a player who is already bound presents a
 * different account.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Travel
{
    internal static class PortalCreatorStore
    {
        internal const string FileName = "cyribex.travel.player-bindings.v1.tsv";
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Parsed table, or null when reading failed or a save threw; _opened records that loading
        /// was tried, so a failed read is not retried.
        /// </summary>
        private static PortalCreatorBindings _bindings;
        private static bool _opened;

        private static string PathOnServer => Path.Combine(Paths.ConfigPath, FileName);

        private static PortalCreatorBindings Open()
        {
            // Clients, and calls made before networking exists, get null, so Matches is false and
            // Present does nothing; _opened stays unset, so a later server-side call still loads.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return null;
            if (_opened) return _bindings;
            _opened = true;
            try
            {
                string text;
                try
                {
                    using (var stream = new FileStream(PathOnServer, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Rejects files over 16 MiB before reading; Append checks the same cap.
                        if (stream.Length > 16777216) throw new InvalidDataException("Portal creator bindings exceed the file limit");
                        using (var reader = new StreamReader(stream, Utf8, false)) text = reader.ReadToEnd();
                    }
                }
                catch (FileNotFoundException) { text = ""; }
                return _bindings = PortalCreatorBindings.Read(text);
            }
            catch (Exception ex)
            {
                MwLog.WarnOnce("travel.creator-bindings-read",
                    "Portal creator bindings could not be read (" + ex.GetType().Name + ")");
                return null;
            }
        }

        internal static bool Matches(long player, string account) => Open()?.Matches(player, account) ?? false;

        internal static void Present(long player, string account)
        {
            if (player == 0 || string.IsNullOrEmpty(account)) return;
            try
            {
                var accepted = Open()?.Present(player, account, Append);
                // Present returns the account already bound when the player is known, so a
                // different value means a conflict; null means the input was rejected or nothing
                // is loaded.
                if (accepted != null && accepted != account)
                    MwLog.WarnOnce("travel.creator-binding-conflict:" + player.ToString(CultureInfo.InvariantCulture) + ":" + account,
                        "Portal claims refused for " + Short(account) + ". This character is bound to " + Short(accepted) + ".");
            }
            catch (Exception ex)
            {
                // Clearing the table while _opened stays set leaves every later call without
                // bindings for the rest of the run.
                _bindings = null;
                MwLog.WarnOnce("travel.creator-bindings-write",
                    "Portal creator bindings could not be saved (" + ex.GetType().Name + ")");
            }
        }

        private static void Append(long player, string account)
        {
            var line = player.ToString(CultureInfo.InvariantCulture) + "\t" + account + "\n";
            var bytes = Utf8.GetBytes(line);
            using (var stream = new FileStream(PathOnServer, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                // In append mode Length is the current file size, so the check counts the existing
                // content plus this line.
                if (stream.Length + bytes.Length > 16777216) throw new IOException("Portal creator bindings exceed the file limit");
                stream.Write(bytes, 0, bytes.Length);
                // Flushing to disk before returning keeps memory from getting ahead of the file,
                // since the caller adds the pair only after this returns.
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Masks an account for logs: "abcdefghij" gives "ab…ghij", while six characters or fewer,
        /// such as "abc", show only the last one, "…c".
        /// </summary>
        private static string Short(string account) =>
            account.Length <= 6 ? "…" + account.Substring(account.Length - 1)
            : account.Substring(0, 2) + "…" + account.Substring(account.Length - 4);
    }
}
