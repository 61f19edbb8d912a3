using System;
using System.Collections.Generic;

namespace CyriBex.Travel
{
    /// <summary>
    /// Groups nearby map pins into clusters. Pure logic: no UnityEngine.
    /// </summary>
    public static class PinClusters
    {
        public struct Pin
        {
            public float X, Y;
            public float WorldSize;
            public int Type;
            public int Icon;
            public bool Protected;

            public Pin(float x, float y, int type, float worldSize = 0f, bool protectedPin = false, int? icon = null)
            {
                X = x; Y = y; Type = type; WorldSize = worldSize; Protected = protectedPin;
                // With no icon given, the pin type stands in as its icon.
                Icon = icon ?? type;
            }
        }

        public sealed class Cluster
        {
            public readonly List<int> Members = new List<int>();
            public int Count => Members.Count;
            public int Icon;
            public float X, Y;
        }

        // Bucket lists, the cluster list and the taken mask are reused across frames.
        public sealed class Workspace
        {
            /// <summary>
            /// The list and its Cluster objects are pooled, so the next Build or Clear on this
            /// workspace overwrites what an earlier call returned.
            /// </summary>
            public List<Cluster> Clusters => Result;

            internal readonly List<Cluster> Result = new List<Cluster>();
            internal readonly Dictionary<int, int> IconCounts = new Dictionary<int, int>();
            internal readonly Dictionary<long, List<int>> Cells = new Dictionary<long, List<int>>();
            private readonly List<List<int>> _buckets = new List<List<int>>();
            private readonly List<Cluster> _clusters = new List<Cluster>();
            private int _bucketCount, _clusterCount;
            internal bool[] Taken = new bool[0];

            internal void Reset(IList<Pin> pins)
            {
                Result.Clear();
                IconCounts.Clear();
                Cells.Clear();
                _bucketCount = _clusterCount = 0;
                int n = pins?.Count ?? 0;
                if (Taken.Length < n)
                {
                    // Grow geometrically so a slowly rising pin count does not reallocate every time.
                    Taken = new bool[Math.Max(n, Taken.Length * 2)];
                }
                else
                {
                    // Only the first n flags are read by Build, so entries past n can stay stale.
                    Array.Clear(Taken, 0, n);
                }
            }

            internal List<int> Bucket()
            {
                if (_bucketCount == _buckets.Count) _buckets.Add(new List<int>());
                var list = _buckets[_bucketCount++];
                list.Clear();
                return list;
            }

            internal Cluster NextCluster()
            {
                if (_clusterCount == _clusters.Count) _clusters.Add(new Cluster());
                var cluster = _clusters[_clusterCount++];
                cluster.Icon = int.MinValue;
                cluster.X = cluster.Y = 0f;
                cluster.Members.Clear();
                return cluster;
            }

            public void Clear() => Reset(null);
        }

        public static bool Groupable(Pin pin)
        {
            if (pin.Protected || pin.WorldSize > 0f) return false;
            int t = pin.Type;
            // Pin types 7, 8 and 10 to 13, negative types, protected pins and pins with a world
            // size never join a cluster.
            if (t == 7 || t == 8) return false;
            if (t >= 10 && t <= 13) return false;
            return t >= 0;
        }

        /// <param name="work">optional reusable buffers; passing one removes the
        /// per-frame allocations. When null a fresh workspace is used.</param>
        public static List<Cluster> Build(IList<Pin> pins, float zoom, float pinSize, float minZoom,
                                          Workspace work = null)
        {
            if (work == null) work = new Workspace();
            work.Reset(pins);
            var clusters = work.Result;
            float threshold = pinSize * 0.8f;
            // The comparisons are negated so a NaN zoom or threshold also yields no clusters.
            // Grouping starts only above 1.2 times minZoom. Example: pinSize 40 gives threshold
            // 32.
            if (pins == null || !(zoom > minZoom * 1.2f) || !(threshold > 0f)) return clusters;

            // Within a bucket the ids stay ascending.
            var cells = work.Cells;
            for (int i = 0; i < pins.Count; i++)
            {
                if (!Groupable(pins[i])) continue;
                // The cell size equals the threshold, so every pin within threshold of a seed lies
                // in the 3×3 cells around the seed's cell.
                long key = Key(Cell(pins[i].X, threshold), Cell(pins[i].Y, threshold));
                if (!cells.TryGetValue(key, out var bucket)) cells[key] = bucket = work.Bucket();
                bucket.Add(i);
            }

            float limit = threshold * threshold;
            // Seeds are taken greedily in index order, so the result depends on pin order. Members
            // are within threshold of the seed, not always of each other.
            for (int seed = 0; seed < pins.Count; seed++)
            {
                if (work.Taken[seed] || !Groupable(pins[seed])) continue;
                var s = pins[seed];
                var cluster = work.NextCluster();
                int cx = Cell(s.X, threshold), cz = Cell(s.Y, threshold);
                for (int ix = cx - 1; ix <= cx + 1; ix++)
                for (int iz = cz - 1; iz <= cz + 1; iz++)
                {
                    if (!cells.TryGetValue(Key(ix, iz), out var bucket)) continue;
                    foreach (int j in bucket)
                    {
                        if (work.Taken[j]) continue;
                        float dx = pins[j].X - s.X, dz = pins[j].Y - s.Y;
                        if (dx * dx + dz * dz <= limit) cluster.Members.Add(j);
                    }
                }
                // A lone seed is not marked taken, so a later seed can still pull it into a
                // cluster.
                if (cluster.Count < 2) continue;
                // The 3×3 scan visits buckets out of index order. Sorting makes the icon tie-break
                // below pick the lowest-index pin among equally common icons, since only a
                // strictly higher count replaces it.
                cluster.Members.Sort();
                var sums = work;
                // Sums are kept in double to limit float rounding over many members.
                double sx = 0, sz = 0;
                sums.IconCounts.Clear();
                foreach (int id in cluster.Members)
                {
                    work.Taken[id] = true;
                    sx += pins[id].X; sz += pins[id].Y;
                    int icon = pins[id].Icon;
                    // int.MinValue marks a pin with no icon. It still counts toward the position
                    // but casts no vote, and Icon stays int.MinValue if no member has one.
                    if (icon != int.MinValue)
                    {
                        sums.IconCounts.TryGetValue(icon, out int old);
                        sums.IconCounts[icon] = old + 1;
                    }
                }
                int best = 0;
                foreach (int id in cluster.Members)
                {
                    int icon = pins[id].Icon;
                    if (icon != int.MinValue && sums.IconCounts[icon] > best)
                    {
                        best = sums.IconCounts[icon];
                        cluster.Icon = icon;
                    }
                }
                // Example: members at (0,0), (10,0) and (20,6) give a centre of (10,2).
                cluster.X = (float)(sx / cluster.Count);
                cluster.Y = (float)(sz / cluster.Count);
                clusters.Add(cluster);
            }
            return clusters;
        }

        private static int Cell(float v, float size) => (int)Math.Floor(v / size);
        /// <summary>
        /// y is widened as unsigned so a negative y cannot sign-extend over the x half of the key.
        /// </summary>
        private static long Key(int x, int y) => ((long)x << 32) | (uint)y;
    }
}
