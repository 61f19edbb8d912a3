/*
 * Pure rules for a sign-marked boat crossing, plus a guard that moves the hull and riders and
 * defers saves. Sign text becomes a gate name and slot through TryMarker. RouteRefusal and
 * TryBerth turn pairs of marks into berths, and Departure checks the ship against those berths.
 * Stateless predicates judge ownership, stopping, draft and crew, and LoadingStep combines custody
 * and save state into one step each tick. ShipGateMove is the only stateful type: its MaySave and
 * Apply must share one instance so that a save requested mid-move runs after the references are
 * restored.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CyriBex.Travel;

/// <summary>Pure checks for one sender-stamped mark at each end of a raft crossing.</summary>
public static class ShipGateRules
{
    /// <summary>
    /// Required start of every marker label, matched case-insensitively; its 11 characters are
    /// skipped when the name is cut out.
    /// </summary>
    internal const string Prefix = "Ship gate: ";
    /// <summary>
    /// Smallest reach around any berth center, so short berths still get a usable approach circle.
    /// </summary>
    const float ApproachRadius = 6;
    /// <summary>
    /// Longest allowed distance between the two marks of one end; wider pairs form no berth.
    /// </summary>
    const float MaxBerthSpan = 36;

    /// <summary>Maps only concrete hull facts to player-facing notices.</summary>
    public static CrossingNotice NoticeFor(ShipGateRefusal refusal) => refusal switch
    {
        ShipGateRefusal.HullMoved => CrossingNotice.Moved,
        ShipGateRefusal.BerthObstructed => CrossingNotice.BerthBlocked,
        ShipGateRefusal.LooseObject => CrossingNotice.LooseItems,
        ShipGateRefusal.WardDenied => CrossingNotice.Ward,
        ShipGateRefusal.NoGate => CrossingNotice.NoGate,
        ShipGateRefusal.GateSigns => CrossingNotice.GateSigns,
        ShipGateRefusal.AmbiguousGate => CrossingNotice.AmbiguousGate,
        _ => CrossingNotice.Blocked
    };

    /// <summary>
    /// Any integer that is not a defined CrossingNotice value maps to Blocked.
    /// </summary>
    public static CrossingNotice DecodeNotice(int notice) =>
        Enum.IsDefined(typeof(CrossingNotice), notice) ? (CrossingNotice)notice : CrossingNotice.Blocked;

    /// <summary>
    /// Horizontal distance only; height differences between the signs are ignored.
    /// </summary>
    static float Distance(Vector3 first, Vector3 second)
    {
        var x = first.x - second.x;
        var z = first.z - second.z;
        return (float)Math.Sqrt(x * x + z * z);
    }

    /// <summary>A requested terminal must be near its berth center; a boat perpendicular to that same line may
    /// launch or arrive from either long side.</summary>
    public static float Reach(float span) => Math.Max(ApproachRadius, span * 0.5f);

    /// <summary>
    /// Compares squared values to skip a square root; a point exactly on the radius counts as near.
    /// </summary>
    static bool NearXZ(Vector3 first, Vector3 second, float radius)
    {
        var dx = first.x - second.x;
        var dz = first.z - second.z;
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>Treats a marked end as claimed only when the boat is near that exact end and specific mark;
    /// ordinary decorative text may not create a refusal.</summary>
    public static ShipGateRefusal RouteRefusal(System.Collections.Generic.IEnumerable<ShipGateIndex.Marker> markers, Vector3 ship)
    {
        // Stays NoGate unless some name group has a marked end near the ship.
        var result = ShipGateRefusal.NoGate;
        // Names differing only in letter case form one gate.
        foreach (var group in markers.GroupBy(marker => marker.Name, StringComparer.OrdinalIgnoreCase))
        {
            var ends = group.ToLookup(marker => marker.Slot);
            // A gate is well formed only when each of the four slots 0 to 3 holds exactly one
            // mark; a missing or duplicate mark makes it ambiguous.
            var ambiguous = Enumerable.Range(0, 4).Any(slot => ends[slot].Count() != 1);
            // Slots 0 and 1 are one end, and slots 2 and 3 the other. A near end of an ambiguous
            // group returns GateSigns at once, while a well-formed near group sets AmbiguousGate
            // and the loop goes on.
            if (MarkedEndNear(ends[0], ends[1], ship, ambiguous) || MarkedEndNear(ends[2], ends[3], ship, ambiguous))
                if (ambiguous) return ShipGateRefusal.GateSigns;
                else result = ShipGateRefusal.AmbiguousGate;
        }
        // Reached with AmbiguousGate when at least one well-formed group was near, otherwise with
        // NoGate.
        return result;
    }

    static bool MarkedEndNear(System.Collections.Generic.IEnumerable<ShipGateIndex.Marker> left,
        System.Collections.Generic.IEnumerable<ShipGateIndex.Marker> right, Vector3 ship, bool ambiguous)
    {
        const float signRange = 24;
        // With only one side marked, a single sign within 24 units counts as near.
        if (!left.Any()) return right.Any(marker => NearXZ(marker.Position, ship, signRange));
        if (!right.Any()) return left.Any(marker => NearXZ(marker.Position, ship, signRange));
        // Each left and right pair is tried. The ship must lie within Reach of their midpoint. For
        // an ambiguous group, the left sign must also be within 24 units and the pair must form a
        // valid berth.
        foreach (var first in left)
            if (!ambiguous || NearXZ(first.Position, ship, signRange))
                foreach (var second in right)
                    if (NearXZ((first.Position + second.Position) * 0.5f, ship, Reach(Distance(first.Position, second.Position))) &&
                        (!ambiguous || TryBerth(first.Position, second.Position, out _))) return true;
        return false;
    }

    /// <summary>Accepts only an address of one gate name plus one physical marker end.</summary>
    public static bool TryMarker(string text, out string name, out int slot)
    {
        name = null;
        slot = -1;
        if (text == null || !text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // The trailing 3 characters are a space, a gate digit and an end letter, so "Ship gate:
        // Ferry 2R" (length 19) gives nameLength 5.
        var nameLength = text.Length - Prefix.Length - 3;
        // Names must be 1 to 24 characters, which also rejects a label too short to hold the
        // suffix.
        if (nameLength is < 1 or > 24 || text[text.Length - 3] != ' ') return false;
        var gate = text[text.Length - 2];
        // The end letter is upper-cased, so "2r" is accepted like "2R".
        var end = char.ToUpperInvariant(text[text.Length - 1]);
        if (gate is not ('1' or '2') || end is not ('L' or 'R')) return false;
        var gateName = text.Substring(Prefix.Length, nameLength);
        // The name may hold only ASCII letters, digits, hyphen and underscore.
        foreach (var c in gateName) if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')) return false;
        name = gateName;
        // 1L gives 0, 1R gives 1, 2L gives 2 and 2R gives 3; "Ferry 2R" maps to slot 3.
        slot = (gate - '1') * 2 + (end == 'R' ? 1 : 0);
        return true;
    }

    /// <summary>
    /// Describes one end of a gate: the midpoint of its two signs, a unit horizontal normal to the
    /// sign line, and the horizontal sign spacing.
    /// </summary>
    public readonly struct Berth
    {
        public readonly Vector3 Center;
        public readonly Vector3 Forward;
        public readonly float Span;

        internal Berth(Vector3 center, Vector3 forward, float span)
        {
            Center = center;
            Forward = forward;
            Span = span;
        }

        /// <summary>
        /// A point counts as near when it lies within max(6, Span/2) of the center.
        /// </summary>
        public bool Near(Vector3 point) => NearXZ(Center, point, Reach(Span));
    }

    const float MinBerthSpan = 5;

    public static bool TryBerth(Vector3 left, Vector3 right, out Berth berth)
    {
        berth = default;
        // The signs' heights may differ by at most 3 units, and any NaN or infinite coordinate
        // rejects the pair.
        if (!Finite(left) || !Finite(right) || Math.Abs(left.y - right.y) > 3) return false;
        var dx = right.x - left.x;
        var dz = right.z - left.z;
        var span = (float)Math.Sqrt(dx * dx + dz * dz);
        // Spacing must lie from 5 to 36 units inclusive.
        if (span < MinBerthSpan || span > MaxBerthSpan) return false;
        // Rotating (dx, dz) by 90 degrees gives the normal. Signs at (0,0,0) and (10,0,0) give
        // center (5,0,0), forward (0,0,1) and span 10.
        berth = new((left + right) * 0.5f, new(-dz / span, 0, dx / span), span);
        return true;
    }

    /// <summary>A launch must depart from exactly one berth and face toward the other.</summary>
    public static int Departure(Berth first, Berth second, Vector3 ship)
    {
        // Both ends are tested so that a ship inside overlapping reaches is refused.
        var firstNear = first.Near(ship);
        var secondNear = second.Near(ship);
        // Near both ends or near neither returns -1.
        if (firstNear == secondNear) return -1;
        // Returns the first slot of the departing end, 0 or 2, matching the slot numbers from
        // TryMarker.
        return firstNear ? 0 : 2;
    }

    /// <summary>Only the server may move the hull, and only a controlling peer may move its riders.</summary>
    public static bool CanMove(bool server, bool hullOwned, bool riderOwned) => server && hullOwned && riderOwned;

    /// <summary>A peer request tells its beneficiary character, native presence, own reference and hull apart; a
    /// remote character is never accepted merely because the peer chose its selected hull.</summary>
    public static bool RequesterNear(long peer, long characterCreator, long characterOwner, bool nativePlayer,
        Vector3 character, Vector3 reference, Vector3 hull, float range) =>
        peer != 0 && characterCreator == peer && characterOwner == peer && nativePlayer &&
        Finite(character) && Finite(reference) && Finite(hull) &&
        (character - hull).sqrMagnitude <= range * range && (reference - hull).sqrMagnitude <= range * range;

    /// <summary>
    /// HullCustody cancels on a zero initial owner or a disconnected owner. A server-held hull
    /// continues only when the server was the initial owner or a native release occurred. A hull
    /// still held by its initial owner waits.
    /// </summary>
    public enum Custody
    {
        Waiting,
        ServerOwned,
        Cancel,
        Lost
    }

    /// <summary>Continues only from a connected ZDO whose original owner still holds it, or once that server ZDO wins
    /// a rare conflict.</summary>
    public static Custody HullCustody(long initialOwner, long currentOwner, long server, bool ownerConnected, bool nativeRelease) =>
        initialOwner == 0 || !ownerConnected ? Custody.Cancel :
        currentOwner == server
            ? initialOwner == server || nativeRelease ? Custody.ServerOwned : Custody.Cancel
            : currentOwner == initialOwner ? Custody.Waiting : Custody.Cancel;

    /// <summary>A request begins authority, not native persistence. Only its original peer may later present the
    /// sender-stamped, newer original R+W handoff, and that same peer must report the exact data pair applied.</summary>
    public static bool IsNativeRelease(long sender, long initialOwner, long currentOwner, long advertisedOwner,
        long server, bool requested, ushort ownerRevision, ushort currentOwnerRevision, uint dataRevision,
        uint currentDataRevision) =>
        requested && sender == initialOwner && sender == currentOwner && sender != server &&
        advertisedOwner == server && ownerRevision > currentOwnerRevision &&
        dataRevision > currentDataRevision;

    public static bool AppliedReleaseData(uint applied, uint sent) => applied == sent || applied == sent + 1;

    public static bool CanIgnoreUnspawnedCrew(bool requester, bool ready, Vector3 reference,
        Vector3 hull, float range) =>
        !requester && (!ready || Finite(reference) && Utils.DistanceXZ(reference, hull) > range *2);

    /// <summary>Only the requester may leave once the hull is already clear of its own ground perimeter. That
    /// still-present ground player is anchored for the store's normal native-range wait; no native recipient or
    /// crew desertion exists.</summary>
    public static bool CanLeaveCrew(bool aboard, bool nearHull, bool dryGround) =>
        !aboard && (!nearHull || dryGround);

    public static bool Stopped(float forwardSpeed, float horizontalSpeedSquared,
        float angularSpeedSquared, float upright) =>
        forwardSpeed == 0 && horizontalSpeedSquared is >= 0 and <= .5625f &&
        angularSpeedSquared is >= 0 and <= .0625f && upright >= .94f;

    public static bool Fits(float span, float halfWidth) =>
        halfWidth > 0 && halfWidth *2 +1f <= span;

    /// <summary>Requires clear draft for a conventional hull and a real column of water for its wave pose.</summary>
    public static bool WaterClear(float seaFloor, float keel, float water) =>
        Finite(seaFloor) && Finite(keel) && Finite(water) && seaFloor +.25f < keel && seaFloor +1 < water;

    /// <summary>
    /// Source save state: Needed leads LoadingStep to SaveSource, Saving makes it wait, and Durable
    /// lets it commit.
    /// </summary>
    public enum SourceCheckpoint
    {
        Needed,
        Saving,
        Durable
    }

    /// <summary>
    /// LoadingStep checks in order: cancel on an invalid departure, on lost custody or at 30
    /// seconds; wait for the destination or a running save; then, while custody is Waiting, request
    /// a release once at least 1.5 seconds have passed since the last one, else save and finally
    /// commit. With Waiting custody, 3 seconds waited and the last release at 1, the gap is 2 and a
    /// release is requested.
    /// </summary>
    public enum CrossingStep
    {
        Wait,
        RequestRelease,
        SaveSource,
        Commit,
        Cancel
    }

    /// <summary>Waits for its preconditions, but abandons a crossing that is no longer valid, has lost hull custody
    /// or has waited 30 seconds.</summary>
    public static CrossingStep LoadingStep(bool departureValid, bool destinationReady,
        SourceCheckpoint checkpoint, float secondsWaiting,
        Custody custody = Custody.ServerOwned, float lastReleaseAt = float.NegativeInfinity) =>
        !departureValid || custody == Custody.Cancel || secondsWaiting >= 30 ? CrossingStep.Cancel :
        !destinationReady || checkpoint == SourceCheckpoint.Saving ? CrossingStep.Wait :
        custody == Custody.Waiting ? (secondsWaiting - lastReleaseAt) >= 1.5f ? CrossingStep.RequestRelease : CrossingStep.Wait :
        checkpoint != SourceCheckpoint.Durable ? CrossingStep.SaveSource : CrossingStep.Commit;

    /// <summary>
    /// The same reference is equal, which includes two nulls; one null against an array is not;
    /// otherwise the bytes are compared in order.
    /// </summary>
    public static bool SameCargo(byte[] expected, byte[] actual) =>
        ReferenceEquals(expected, actual) || expected != null && actual != null && expected.SequenceEqual(actual);

    /// <summary>
    /// Rejects a vector with any NaN or infinite component.
    /// </summary>
    public static bool Finite(Vector3 point) => Finite(point.x) && Finite(point.y) && Finite(point.z);

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>Owns the ship-movement guard and a save deferred until every shifted reference has been restored.</summary>
public sealed class ShipGateMove
{
    /// <summary>
    /// True only while Apply is running its move or restore callbacks.
    /// </summary>
    bool _moving;
    /// <summary>
    /// Set by a save refused during a move; cleared at the end of Apply.
    /// </summary>
    bool _saveRequested;
    /// <summary>
    /// Becomes true if any refused request asked for a synchronous save.
    /// </summary>
    bool _syncSave;

    /// <summary>Defers a runtime save during a move, and remembers an explicit restart save's synchronous contract.</summary>
    public bool MaySave(bool sync)
    {
        // Outside a move the caller may save at once.
        if (!_moving) return true;
        _saveRequested = true;
        // A synchronous request is kept even when later requests are asynchronous.
        _syncSave |= sync;
        return false;
    }

    /// <summary>Always leaves both logical and tracker references restored before the deferred save runs.</summary>
    public void Apply(Action moveHull, Action moveRider, Action restoreHull, Action restoreRider, Action<bool> save)
    {
        // Nested or overlapping crossings on one instance are refused before any state changes.
        if (_moving) throw new InvalidOperationException("Ship gate crossing already in progress.");
        _moving = true;
        var restored = false;
        try
        {
            // The hull moves before its riders; a failure in either step goes to the restore path.
            moveHull();
            moveRider();
            restored = true;
        }
        catch
        {
            // The rider restore runs even if the hull restore throws. In that case restored stays
            // false and no deferred save runs.
            try { restoreHull(); }
            finally { restoreRider(); }
            restored = true;
            throw;
        }
        finally
        {
            // The deferred save runs only if both moves finished or both restores finished, and
            // only if a save was refused during the move.
            var request = restored && _saveRequested;
            var sync = _syncSave;
            // Flags are cleared before save is called, so MaySave inside the save callback returns
            // true.
            _moving = _saveRequested = _syncSave = false;
            if (request) save(sync);
        }
    }
}
