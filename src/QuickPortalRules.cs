/*
 * Timing and release rules for quick portal travel, computed from plain numbers and flags. Waits
 * grow linearly from a short wait to the native wait as the destination distance approaches the
 * far range, and release needs zones, objects and floor all ready.
 */
using UnityEngine;

namespace CyriBex.Travel
{
    /// <summary>Wait and release rules for quick portal travel.</summary>
    public static class QuickPortalRules
    {
        /// <summary>Return how long the fade, requests, and loading wait after a jump. The wait is longer when
        /// the destination is farther away.</summary>
        public static float Wait(float distance, float shortest, float farRange, float nativeWait)
        {
            // Any non-finite or out-of-range input returns nativeWait unchanged.
            if (!Finite(distance) || distance < 0f || !Finite(shortest) || shortest < 0f || !Finite(farRange)
                || farRange <= 0f || !Finite(nativeWait) || nativeWait <= 0f) return nativeWait;
            float shortWait = Mathf.Min(shortest, nativeWait);
            // Distance 500, shortest 1, farRange 1000, nativeWait 8: shortWait 1, plus 7 × 0.5,
            // gives 4.5; from 1000 onward the full 8.
            return shortWait + (nativeWait - shortWait) * Mathf.Min(distance / farRange, 1f);
        }

        /// <summary>Release only when zones are active, objects are created and a floor is found.</summary>
        public static bool CanRelease(bool zonesActive, bool objectsCreated, bool floorFound)
        {
            return zonesActive && objectsCreated && floorFound;
        }

        /// <summary>Use the short wait only for a traveller who skips the fade.</summary>
        public static float MoveWait(bool isTraveller, bool skipFade, float distance, float shortest, float farRange,
            float nativeWait)
        {
            // 8 s is the reference wait, then capped by nativeWait: with nativeWait 5, distance 0
            // and shortest 1 the result is 1.
            return isTraveller && skipFade ? Mathf.Min(nativeWait, Wait(distance, shortest, farRange, 8f)) : nativeWait;
        }

        /// <summary>Use the destination's scene-load wait too.</summary>
        public static float LoadingReleaseWait(float distance, float shortest, float farRange, float nativeWait,
            float placedAt)
        {
            // nativeWait 10, placedAt 3, a far destination: Wait gives 8, so 3 + 8 = 11, capped to
            // 10.
            return Finite(placedAt) && placedAt >= 2f && nativeWait > 2f
                ? System.Math.Min(nativeWait, placedAt + Wait(distance, shortest, farRange, nativeWait - 2f))
                : nativeWait;
        }

        public static bool CanSkipFade(bool loadedAtStart, bool zonesActive, bool objectsCreated, bool floorFound)
        {
            // The fade is skipped only when the area was loaded at the start and release already
            // holds.
            return loadedAtStart && CanRelease(zonesActive, objectsCreated, floorFound);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>Tracks how long the player has stayed in one area.</summary>
    public sealed class PortalAreaResidence
    {
        bool _seen;
        int _x, _y;
        float _entered;

        /// <summary>Starts or restarts the residence when the area is entered.</summary>
        public void Observe(int x, int y, float now)
        {
            // Restarts on first sight, on a change of area, or if the clock runs backwards.
            if (!_seen || x != _x || y != _y || now < _entered)
            {
                _seen = true;
                _x = x;
                _y = y;
                _entered = now;
            }
        }

        /// <summary>Whether the area has lasted long enough since its last entry.</summary>
        public bool Settled(int x, int y, float now)
        {
            // The area counts as settled after five seconds in the same area.
            return _seen && x == _x && y == _y && now - _entered >= 5f;
        }

        /// <summary>Forgets the residence.</summary>
        public void Clear()
        {
            _seen = false;
        }
    }
}
