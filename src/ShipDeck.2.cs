using System;
using System.IO;
using CyriBex.Core;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>
    /// Steps through a player profile blob up to its key/value map and parses the value stored
    /// under key. A bad format, short data or impossible count returns false instead of throwing
    /// one of the caught exception types.
    /// </summary>
    public static class ShipDeckProfile
    {
        public static bool TryRead(byte[] data, string key, out ShipDeckRules.Snapshot snapshot)
        {
            snapshot = null;
            // Caps input at 16 * 1024 * 1024 = 16,777,216 bytes.
            if (data == null || data.Length > 16 * 1024 * 1024) return false;
            try
            {
                var p = new ZPackage(data);
                int format = p.ReadInt();
                // Only these format numbers are accepted, because every skip below assumes their
                // exact layout.
                if (format != 33 && format != 34) return false;
                Skip(p, 16); p.ReadString(); Skip(p, 4);
                int v = p.ReadInt(); if (v < 108 || v > 110) return false;
                // Items are loaded rather than skipped because their length is not fixed; the read
                // version is passed through.
                int n = p.ReadUShort(); for (int i = 0; i < n; i++) ItemDrop.ItemData.Load(p, (Version.Item)v);
                SkipStrings(p); SkipStrings(p, 1, 4); for (int i = 0; i < 5; i++) SkipStrings(p);
                // Any value other than 2 here means the layout does not match these skips.
                SkipStrings(p, 2); p.ReadString(); p.ReadString(); Skip(p, 28); SkipStrings(p, 1, 4); if (p.ReadInt() != 2) return false;
                Skip(p, Count(p, 12) * 12); string raw = null; n = Count(p, 2);
                for (int i = 0; i < n; i++)
                {
                    string k = p.ReadString(), val = p.ReadString();
                    // If a key repeats, the last value wins.
                    if (k == key) raw = val;
                }
                // The trailing 12 bytes must be present or the read fails. An absent key leaves
                // raw null, which TryRead rejects.
                Skip(p, 12); return ShipDeckRules.TryRead(raw, out snapshot);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException ||
                e is FormatException || e is ArgumentException) { return false; }
        }
        private static void SkipStrings(ZPackage pkg, int stringsPerEntry = 1, int trailingBytes = 0)
        {
            // The minimum entry size counts each string as at least one byte. For example, (1, 4)
            // entries with 50 bytes left allow at most 10.
            for (int n = Count(pkg, stringsPerEntry + trailingBytes), i = 0; i < n; i++)
            {
                for (int s = 0; s < stringsPerEntry; s++) pkg.ReadString();
                Skip(pkg, trailingBytes);
            }
        }
        private static int Count(ZPackage pkg, int minimumEntrySize)
        {
            int n = pkg.ReadInt();
            // Rejects negative counts and counts that cannot fit in the remaining bytes, so
            // corrupt data fails at once instead of looping.
            if (n < 0 || n > (pkg.Size() - pkg.GetPos()) / minimumEntrySize) throw new InvalidDataException();
            return n;
        }
        private static void Skip(ZPackage pkg, int bytes)
        {
            // Checked before SetPos so a skip never moves past the end.
            if (bytes > pkg.Size() - pkg.GetPos()) throw new EndOfStreamException();
            pkg.SetPos(pkg.GetPos() + bytes);
        }
    }

    public static class ShipDeckRules
    {
        public enum Target { Missing, Streaming, Ready, Unavailable }
        public enum Decision { Wait, Restore, Fallback }
        public sealed class Snapshot
        {
            public int Version = 1; public long World, User; public uint Ship;
            public int Prefab; public float X, Y, Z, Yaw;
        }
        public static bool TimedOut(float elapsed) { return elapsed >= 20f; }
        /// <summary>
        /// A 20 s timeout overrides every target. Unavailable falls back at once, Ready restores,
        /// and Missing or Streaming wait.
        /// </summary>
        public static Decision Resolve(Target target, float elapsed)
        {
            if (TimedOut(elapsed) || target == Target.Unavailable) return Decision.Fallback;
            return target == Target.Ready ? Decision.Restore : Decision.Wait;
        }
        public static bool Valid(Snapshot s)
        {
            // Zero ids and prefab are rejected. X and Z must lie within ±100, Y within ±50 and Yaw
            // within ±360, all finite.
            return s != null && s.Version == 1 && s.World != 0 && s.User != 0 && s.Ship != 0 && s.Prefab != 0 &&
                Finite(s.X, 100f) && Finite(s.Y, 50f) && Finite(s.Z, 100f) && Finite(s.Yaw, 360f);
        }
        private static bool Finite(float value, float bound)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= bound;
        }
        public static bool Matches(Snapshot s, long world, long user, uint ship, int prefab)
        {
            return Valid(s) && s.World == world && s.User == user && s.Ship == ship && s.Prefab == prefab;
        }
        public static bool TryRead(string text, out Snapshot snapshot)
        {
            snapshot = null;
            // Text over 4096 chars is refused. JSON "null" deserializes to null, which Valid
            // rejects.
            if (string.IsNullOrEmpty(text) || text.Length > 4096) return false;
            try { snapshot = JsonConvert.DeserializeObject<Snapshot>(text); return Valid(snapshot); }
            catch (JsonException) { return false; }
        }
    }
}
