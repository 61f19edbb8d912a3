/*
 * Holds an index of sign markers keyed by the sign's network id and a filter for ZDO data packets.
 * ShipGateIndex keeps one Marker per sign, adding, replacing or removing it as sign text and
 * persistence change, and it reports whether the index changed. ShipGatePackets.Filter walks a
 * packet's id list and its update entries, cuts out the ones its callbacks reject and rebuilds the
 * package. FilterHullData drives Filter for one hull to detect a release of ownership to the
 * server and to flag hull data that conflicts with custody or that release.
 */
using System;
using System.Collections.Generic;

using CyriBex.Core;

using UnityEngine;

namespace CyriBex.Travel
{
    public sealed class ShipGateIndex
    {
        public readonly struct SignId : IEquatable<SignId>
        {
            public readonly long User;
            public readonly uint Number;
            public SignId(long user, uint number) { User = user; Number = number; }
            public bool Equals(SignId other) => User == other.User && Number == other.Number;
            public override bool Equals(object obj) => obj is SignId id && Equals(id);
            public override int GetHashCode() => User.GetHashCode() ^ Number.GetHashCode();
        }
        /// <summary>
        /// Equality covers id, slot, position and name with ordinal comparison, so a change in any
        /// of them counts as a new marker; Position uses Unity's Vector3 ==, which treats nearly
        /// equal vectors as equal.
        /// </summary>
        public readonly struct Marker : IEquatable<Marker>
        {
            public readonly SignId Id;
            public readonly string Name;
            public readonly int Slot;
            public readonly Vector3 Position;
            public Marker(SignId id, string name, int slot, Vector3 position)
            { Id = id; Name = name; Slot = slot; Position = position; }
            public bool Equals(Marker other) => Id.Equals(other.Id) && Slot == other.Slot && Position == other.Position && string.Equals(Name, other.Name, StringComparison.Ordinal);
            public override bool Equals(object obj) => obj is Marker marker && Equals(marker);
            /// <summary>
            /// Only id and slot feed the hash, and markers equal under Equals share both, so the
            /// hash stays consistent with Equals.
            /// </summary>
            public override int GetHashCode() => Id.GetHashCode() ^ Slot;
        }

        readonly Dictionary<SignId, Marker> _markers = new Dictionary<SignId, Marker>();
        /// <summary>
        /// A live view of the dictionary values, so it reflects later Set, Unload and Clear calls.
        /// </summary>
        public IReadOnlyCollection<Marker> Markers => _markers.Values;

        /// <summary>
        /// Returns true only when the index changed.
        /// </summary>
        public bool Set(SignId id, bool persistentSign, string text, Vector3 position)
        {
            string name;
            int slot;
            // A non-persistent sign, or text that ShipGateRules.TryMarker does not accept, removes
            // the marker, and the result is true only if one was there.
            if (!persistentSign || !ShipGateRules.TryMarker(text, out name, out slot))
                return _markers.Remove(id);
            var marker = new Marker(id, name, slot, position);
            // An identical marker leaves the index unchanged and reports no change.
            if (_markers.TryGetValue(id, out var old) && old.Equals(marker)) return false;
            _markers[id] = marker;
            return true;
        }
        public bool Unload(SignId id) => _markers.Remove(id);
        public void Clear() => _markers.Clear();
    }

    public static class ShipGatePackets
    {
        /// <summary>
        /// Result of FilterHullData: Release carries the revisions when a release to the server was
        /// found, and Rejected marks hull data that was dropped or conflicted.
        /// </summary>
        public readonly struct HullUpdate
        {
            public readonly bool Release;
            public readonly bool Rejected;
            public readonly ushort OwnerRevision;
            public readonly uint DataRevision;

            internal HullUpdate((ushort OwnerRevision, uint DataRevision)? release, bool rejected)
            {
                Release = release.HasValue;
                Rejected = rejected;
                // Revisions stay zero when no release was found.
                OwnerRevision = release.HasValue ? release.Value.OwnerRevision : (ushort)0;
                DataRevision = release.HasValue ? release.Value.DataRevision : 0u;
            }
        }

        /// <summary>
        /// Reads the fields in the order Write writes them, which is also the layout of one update
        /// entry that Filter walks, so the three must change together.
        /// </summary>
        public readonly struct HullSnapshot
        {
            public readonly ZDOID Id;
            public readonly ushort OwnerRevision;
            public readonly uint DataRevision;
            public readonly long Owner;
            public readonly Vector3 Position;
            public readonly ZPackage Payload;

            public HullSnapshot(ZPackage packet)
            {
                Id = packet.ReadZDOID();
                OwnerRevision = packet.ReadUShort();
                DataRevision = packet.ReadUInt();
                Owner = packet.ReadLong();
                Position = packet.ReadVector3();
                // The payload is a length-prefixed nested package.
                Payload = packet.ReadPackage();
            }

            public static ZPackage Write(ZDOID id, ushort ownerRevision, uint dataRevision, long owner, Vector3 position, ZPackage payload)
            {
                var pkg = new ZPackage();
                pkg.Write(id);
                pkg.Write(ownerRevision);
                pkg.Write(dataRevision);
                pkg.Write(owner);
                pkg.Write(position);
                pkg.Write(payload);
                return pkg;
            }
        }

        /// <summary>
        /// Returns false for a malformed packet; otherwise packet may be replaced with a filtered
        /// copy and update reports what was found for the hull.
        /// </summary>
        public static bool FilterHullData(
            ref ZPackage packet, ZDOID hull, long sender, long currentOwner,
            long server, long initialOwner, bool releaseRequested,
            ushort currentOwnerRevision, uint currentDataRevision, bool hasCustody,
            out HullUpdate update)
        {
            update = default;
            // With no hull there is nothing to filter, so the packet is left alone and update
            // stays default.
            if (hull.IsNone()) return true;
            (ushort OwnerRevision, uint DataRevision)? release = null;
            bool rejected = false;
            bool ownerChanged = false;
            bool valid = Filter(ref packet, id =>
            {
                // While the hull is in custody, every hull entry is removed and marked rejected;
                // because Filter tries reject before rejectUpdate, rejectUpdate then never sees
                // the hull.
                if (id != hull || !hasCustody) return false;
                rejected = true; return true;
            }, hasUpdates: true, rejectUpdate: (id, ownerRevision, dataRevision, owner) =>
            {
                if (id != hull) return false;
                // After a release is recorded, any further hull update is dropped, and it is
                // marked rejected unless it names the server as owner with the same revisions.
                if (release.HasValue)
                { rejected |= owner != server || ownerRevision != release.Value.OwnerRevision || dataRevision != release.Value.DataRevision; return true; }
                // An update that keeps the current owner, or is newer in neither revision, passes
                // untouched; with current revisions 5 and 10, an update carrying 5 and 9 passes.
                if (owner == currentOwner || ownerRevision <= currentOwnerRevision && dataRevision <= currentDataRevision)
                    return false;
                // Only the first owner-changing update can count as a release, and only when
                // ShipGateRules.IsNativeRelease accepts it; that update itself is kept either way.
                if (!ownerChanged && ShipGateRules.IsNativeRelease(
                    sender, initialOwner, currentOwner, owner, server, releaseRequested,
                    ownerRevision, currentOwnerRevision, dataRevision, currentDataRevision))
                    release = (ownerRevision, dataRevision);
                ownerChanged = true;
                return false;
            });
            // A malformed packet leaves update at its default.
            if (valid) update = new HullUpdate(release, rejected);
            return valid;
        }

        /// <summary>
        /// Expects an int count of 12-byte ids and then update entries ended by a none id. Rejected
        /// ids and updates are cut out into a new package that replaces packet, and packet is left
        /// as it was when nothing is rejected; a layout that does not fit gives false.
        /// </summary>
        public static bool Filter(ref ZPackage packet, Func<ZDOID, bool> reject, bool hasUpdates,
            Func<ZDOID, ushort, uint, long, bool> rejectUpdate = null)
        {
            var original = packet;
            // The original package is rewound to start in finally, on every exit.
            var start = packet.GetPos();
            var size = packet.Size();
            try
            {
                var count = packet.ReadInt();
                // Each id takes 12 bytes, so a count that cannot fit in the remaining bytes is
                // refused.
                if (count < 0 || count > (size - packet.GetPos()) / 12) return false;
                List<int> removed = null;
                for (var i = 0; i < count; i++)
                {
                    // Only start offsets are recorded, because each removed id spans a known 12
                    // bytes.
                    var entry = packet.GetPos();
                    if (reject(packet.ReadZDOID()))
                        (removed ?? (removed = new List<int>())).Add(entry);
                }
                var updateStart = packet.GetPos();
                List<(int Start, int End)> spans = null;
                if (hasUpdates)
                {
                    while (true)
                    {
                        var entry = packet.GetPos();
                        var id = packet.ReadZDOID();
                        if (id.IsNone()) break;
                        var ownerRevision = packet.ReadUShort();
                        var dataRevision = packet.ReadUInt();
                        var owner = packet.ReadLong();
                        packet.ReadVector3();
                        var payloadSize = packet.ReadInt();
                        var payload = packet.GetPos();
                        // A negative payload size, or one reaching past the end, is malformed.
                        if (payloadSize < 0 || payloadSize > size - payload) return false;
                        packet.SetPos(payload + payloadSize);
                        // A whole update entry, from its id to the end of its payload, becomes one
                        // span to cut.
                        if (reject(id) || (rejectUpdate != null && rejectUpdate(id, ownerRevision, dataRevision, owner)))
                            (spans ?? (spans = new List<(int, int)>())).Add((entry, packet.GetPos()));
                    }
                }
                // Bytes left after the terminating id mean the layout is wrong.
                if (packet.GetPos() != size) return false;
                // With nothing rejected, the original package is kept.
                if (removed == null && spans == null) return true;

                var bytes = packet.GetArray();
                var filtered = new ZPackage();
                // The new package starts with the reduced count and holds only the bytes from the
                // count onward.
                filtered.Write(count - (removed?.Count ?? 0));
                var cursor = start + 4;
                // Copies the gaps between removed ids: three ids at start+4, +16 and +28 with the
                // second rejected copy start+4 to start+16, then resume at start+28.
                if (removed != null) foreach (var end in removed) { filtered.m_writer.Write(bytes, cursor, end - cursor); cursor = end + 8 + 4; }
                filtered.m_writer.Write(bytes, cursor, updateStart - cursor);
                cursor = updateStart;
                // Update spans are cut the same way, and the rest up to size, including the
                // terminating id, is copied after them.
                if (spans != null) foreach (var (entryStart, entryEnd) in spans) { filtered.m_writer.Write(bytes, cursor, entryStart - cursor); cursor = entryEnd; }
                filtered.m_writer.Write(bytes, cursor, size - cursor);
                // The filtered package is rewound for reading.
                filtered.SetPos(0);
                packet = filtered;
                return true;
            }
            catch (System.IO.IOException)
            {
                // Short reads surface as IOException and count as a malformed packet.
                return false;
            }
            finally { original.SetPos(start); }
        }

    }
}
