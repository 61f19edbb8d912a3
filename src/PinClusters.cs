/*
 * Merges map pins that sit close on screen into clusters once the zoom is high enough. Build first
 * files every groupable pin into a grid of square cells, each one merge radius wide. It then walks
 * the pins in index order and gathers, for each seed, every pin not yet taken that lies within the
 * radius, searching the 3x3 cells around the seed. A group of two or more is kept: its members are
 * marked taken, its position is their average and its icon is the one most members carry. Lists,
 * buckets and clusters all come from a Workspace that Build resets, so results stay valid only
 * until the next Build on that workspace.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Travel
{
    // Groups map pins that lie close together on screen, so that a crowded
    // spot shows one marker with the icon most of its pins carry.
    public static class PinClusters
    {
        /// <summary>
        /// Build calls this in both passes, so the answer for a pin must not change between them.
        /// </summary>
        public static bool Groupable(Pin pin)
        {
            if (pin.Protected || pin.WorldSize > 0f)
            {
                return false;
            }

            int type = pin.Type;
            if (type == 7 || type == 8 || (type >= 10 && type <= 13))
            {
                return false;
            }
            return pin.Type >= 0;
        }

        /// <summary>
        /// Returns the workspace's own Result list, which the next Build on the same workspace
        /// clears and refills, so keep a copy if clusters must outlive that call. Pins that end up
        /// in no cluster are not returned.
        /// </summary>
        public static List<Cluster> Build(IList<Pin> pins, float zoom, float pinSize, float minZoom, Workspace work = null)
        {
            if (work == null)
            {
                work = new Workspace();
            }
            // Reset runs before the null check, so clusters from a previous call are cleared even
            // when nothing new is built.
            work.Reset(pins);

            List<Cluster> result = work.Result;
            float radius = pinSize * 0.8f;
            // The negated comparisons also send a NaN zoom or radius to the empty result. Example:
            // minZoom 2 needs a zoom above 2.4.
            if (pins == null || !(zoom > minZoom * 1.2f) || !(radius > 0f))
            {
                return result;
            }

            Dictionary<long, List<int>> cells = work.Cells;
            // The cell size equals the radius, so any pin within the radius of a seed lies in the
            // seed's cell or one of its eight neighbours. Example with radius 8: x 15 falls in
            // cell 1 and x 23 falls in cell 2.
            for (int i = 0; i < pins.Count; i++)
            {
                if (Groupable(pins[i]))
                {
                    long key = Key(Cell(pins[i].X, radius), Cell(pins[i].Y, radius));
                    List<int> bucket;
                    if (!cells.TryGetValue(key, out bucket))
                    {
                        cells[key] = bucket = work.Bucket();
                    }
                    bucket.Add(i);
                }
            }

            // The search is greedy in index order. Each member only has to be within the radius of
            // its seed, so two members can be up to twice the radius apart, and earlier seeds
            // claim shared pins first.
            for (int i = 0; i < pins.Count; i++)
            {
                if (work.Taken[i] || !Groupable(pins[i]))
                {
                    continue;
                }

                Pin pin = pins[i];
                Cluster cluster = work.NextCluster();
                int cellX = Cell(pin.X, radius);
                int cellY = Cell(pin.Y, radius);

                for (int cx = cellX - 1; cx <= cellX + 1; cx++)
                {
                    for (int cy = cellY - 1; cy <= cellY + 1; cy++)
                    {
                        List<int> bucket;
                        if (!cells.TryGetValue(Key(cx, cy), out bucket))
                        {
                            continue;
                        }

                        // The seed sits in its own bucket at distance zero, so it is always added
                        // as a member.
                        foreach (int other in bucket)
                        {
                            if (work.Taken[other])
                            {
                                continue;
                            }

                            float dx = pins[other].X - pin.X;
                            float dy = pins[other].Y - pin.Y;
                            if (dx * dx + dy * dy <= radius * radius)
                            {
                                cluster.Members.Add(other);
                            }
                        }
                    }
                }

                // Because the seed counts itself, fewer than two members means it has no
                // neighbour. Such a pin stays untaken and can still join a later seed's cluster.
                if (cluster.Count < 2)
                {
                    continue;
                }

                // Members arrive in cell order. Sorting puts them in index order for the icon
                // choice below.
                cluster.Members.Sort();
                double sumX = 0d;
                double sumY = 0d;
                work.IconCounts.Clear();
                foreach (int member in cluster.Members)
                {
                    // Pins are marked taken only here, so pins of discarded one-member groups stay
                    // free.
                    work.Taken[member] = true;
                    sumX += pins[member].X;
                    sumY += pins[member].Y;

                    int icon = pins[member].Icon;
                    // int.MinValue means "no icon" and is not counted. If no member has an icon,
                    // the cluster keeps the int.MinValue set by NextCluster.
                    if (icon != int.MinValue)
                    {
                        int count;
                        work.IconCounts.TryGetValue(icon, out count);
                        work.IconCounts[icon] = count + 1;
                    }
                }

                // The most common icon wins; on a tie the lowest pin index does.
                int best = 0;
                // Example: members with icons 3, 5, 5, 3 give each icon a count of 2. Icon 3
                // reaches 2 first, and 5 never beats it, because only a strictly higher count
                // replaces the best.
                foreach (int member in cluster.Members)
                {
                    int icon = pins[member].Icon;
                    if (icon != int.MinValue && work.IconCounts[icon] > best)
                    {
                        best = work.IconCounts[icon];
                        cluster.Icon = icon;
                    }
                }

                // The sums are kept in double to limit rounding over many pins. Count is at least
                // 2 here.
                cluster.X = (float)(sumX / cluster.Count);
                cluster.Y = (float)(sumY / cluster.Count);
                result.Add(cluster);
            }
            return result;
        }

        private static int Cell(float v, float size)
        {
            // Floor, rather than a cast, rounds negative values down: -0.5 with size 8 lands in
            // cell -1, not 0, so cells keep the same width on both sides of zero.
            return (int)Math.Floor(v / size);
        }

        private static long Key(int x, int y)
        {
            // x fills the high 32 bits and y the low 32. The uint cast stops a negative y from
            // sign-extending over x: (1, -1) gives 0x1FFFFFFFF rather than -1.
            return (long)x << 32 | (uint)y;
        }

        public struct Pin
        {
            public float X;
            public float Y;
            public float WorldSize;
            public int Type;
            public int Icon;
            public bool Protected;

            /// <summary>
            /// Without an explicit icon, the type is used as the icon.
            /// </summary>
            public Pin(float x, float y, int type, float worldSize = 0f, bool protectedPin = false, int? icon = null)
            {
                X = x;
                Y = y;
                Type = type;
                WorldSize = worldSize;
                Protected = protectedPin;
                Icon = icon ?? type;
            }
        }

        /// <summary>
        /// Members holds indices into the pin list passed to Build.
        /// </summary>
        public sealed class Cluster
        {
            public int Icon;
            public float X;
            public float Y;

            public int Count => Members.Count;

            public readonly List<int> Members = new List<int>();
        }

        // Reusable buffers, so building clusters every frame allocates nothing
        // once the buffers have grown.
        public sealed class Workspace
        {
            private int _bucketCount;
            private int _clusterCount;

            public List<Cluster> Clusters => Result;

            internal void Reset(IList<Pin> pins)
            {
                Result.Clear();
                IconCounts.Clear();
                Cells.Clear();
                _bucketCount = _clusterCount = 0;

                int count = pins == null ? 0 : pins.Count;
                // Growth at least doubles the array. A new array is already all false, so it is
                // not cleared; otherwise only the first count entries, the ones this build reads,
                // are cleared.
                if (Taken.Length < count)
                {
                    Taken = new bool[Math.Max(count, Taken.Length * 2)];
                    return;
                }
                Array.Clear(Taken, 0, count);
            }

            internal List<int> Bucket()
            {
                // Buckets and clusters from earlier builds are handed out again in order and
                // cleared on handout.
                if (_bucketCount == _buckets.Count)
                {
                    _buckets.Add(new List<int>());
                }

                List<int> bucket = _buckets[_bucketCount++];
                bucket.Clear();
                return bucket;
            }

            internal Cluster NextCluster()
            {
                if (_clusterCount == _clusters.Count)
                {
                    _clusters.Add(new Cluster());
                }

                Cluster cluster = _clusters[_clusterCount++];
                cluster.Icon = int.MinValue;
                cluster.X = cluster.Y = 0f;
                cluster.Members.Clear();
                return cluster;
            }

            public void Clear()
            {
                // With null, the result, dictionaries and counters are emptied, but Taken is left
                // as it is.
                Reset(null);
            }

            internal readonly List<Cluster> Result = new List<Cluster>();
            internal readonly Dictionary<int, int> IconCounts = new Dictionary<int, int>();
            internal readonly Dictionary<long, List<int>> Cells = new Dictionary<long, List<int>>();
            private readonly List<List<int>> _buckets = new List<List<int>>();
            private readonly List<Cluster> _clusters = new List<Cluster>();
            internal bool[] Taken = new bool[0];
        }
    }
}
