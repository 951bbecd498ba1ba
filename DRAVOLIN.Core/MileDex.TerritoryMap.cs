#nullable enable
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// The sector graph: a square grid over the world, every cell labelled with the nearest
/// site, and two sectors neighbours when cells of both touch.
/// </summary>
public sealed class SectorMap
{
    public readonly int Size;
    public readonly float HalfWorld;
    /// <summary>Row-major, z outer, x inner; -1 is outside the map.</summary>
    public readonly short[] Cells;
    public readonly List<int>[] Neighbours;

    public int Count => Neighbours.Length;

    /// <summary>
    /// Build the grid. <paramref name="points"/> x,z in metres;
    /// <paramref name="inside"/> the clip test – without it the whole square counts.
    /// </summary>
    public SectorMap(IReadOnlyList<(float X, float Z)> points, float halfWorld, int size,
        Func<float, float, bool>? inside = null)
    {
        if (points == null)
        {
            throw new ArgumentNullException(nameof(points));
        }
        // Below these limits the cell size would be zero or negative.
        if (size < 2 || halfWorld <= 0f)
        {
            throw new ArgumentException("bad grid");
        }
        Size = size;
        HalfWorld = halfWorld;
        // Cells are shorts, so sector indices above 32767 would not survive the cast.
        Cells = new short[size * size];
        Neighbours = new List<int>[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            Neighbours[i] = new List<int>();
        }
        // Example: halfWorld 500 and size 100 give 10 m cells, with the first centre at −495.
        float cell = 2f * halfWorld / size;
        for (int iz = 0; iz < size; iz++)
        {
            float z = -halfWorld + (iz + 0.5f) * cell;
            for (int ix = 0; ix < size; ix++)
            {
                float x = -halfWorld + (ix + 0.5f) * cell;
                // Each cell is decided by its centre. With no points, Nearest returns −1 and every
                // cell counts as outside.
                Cells[(iz * size) + ix] = (short)((inside != null && !inside(x, z))
                    ? -1 : Nearest(points, x, z));
            }
        }
        // Only the right and lower neighbours are linked, so each touching pair is visited once.
        // Cells meeting only at a corner never make sectors neighbours.
        for (int iz = 0; iz < size; iz++)
        {
            for (int ix = 0; ix < size; ix++)
            {
                int a = Cells[(iz * size) + ix];
                if (a < 0)
                {
                    continue;
                }
                if (ix + 1 < size)
                {
                    Link(a, Cells[(iz * size) + ix + 1]);
                }
                if (iz + 1 < size)
                {
                    Link(a, Cells[((iz + 1) * size) + ix]);
                }
            }
        }
    }

    private void Link(int a, int b)
    {
        if (b < 0 || a == b)
        {
            return;
        }
        List<int> one = Neighbours[a];
        List<int> two = Neighbours[b];
        // Both lists always grow together, so checking one side is enough to avoid duplicates.
        if (one.Contains(b))
        {
            return;
        }
        one.Add(b);
        two.Add(a);
    }

    /// <summary>First nearest wins.</summary>
    private static int Nearest(IReadOnlyList<(float X, float Z)> points, float x, float z)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            float dx = points[i].X - x;
            float dz = points[i].Z - z;
            float d = (dx * dx) + (dz * dz);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>The cell's sector, -1 outside the map.</summary>
    public int SectorAt(float x, float z)
    {
        // Example: halfWorld 500 and Size 100 put x = −495 in column 0. x = +500 gives column 100,
        // which falls outside and returns −1.
        int ix = (int)Math.Floor((x + HalfWorld) / (2f * HalfWorld) * Size);
        int iz = (int)Math.Floor((z + HalfWorld) / (2f * HalfWorld) * Size);
        if (ix < 0 || iz < 0 || ix >= Size || iz >= Size)
        {
            return -1;
        }
        return Cells[(iz * Size) + ix];
    }

    public bool AreNeighbours(int a, int b) =>
        a >= 0 && a < Count && Neighbours[a].Contains(b);

    /// <summary>
    /// <c>kinds[i]</c> is that sector's kind, <c>owner[i]</c> which team holds it.
    /// Returns each sector's membership in the team's network: the team's bases, and every
    /// sector the team owns that is reachable from them over neighbours it also owns.
    /// A team other than red or blue gets all-false.
    /// </summary>
    public bool[] Connected(IReadOnlyList<PointKind> kinds, IReadOnlyList<Team> owner, Team team)
    {
        if (kinds == null || owner == null)
        {
            throw new ArgumentNullException();
        }
        if (kinds.Count != Count || owner.Count != Count)
        {
            throw new ArgumentException("lists differ from the sectors");
        }
        var supplied = new bool[Count];
        if (team != Team.Red && team != Team.Blue)
        {
            return supplied;
        }
        var queue = new Queue<int>();
        for (int i = 0; i < Count; i++)
        {
            // All of the team's bases seed the search together. A base held by the other team is
            // not a source.
            if (kinds[i] == PointKind.Base && owner[i] == team)
            {
                supplied[i] = true;
                queue.Enqueue(i);
            }
        }
        while (queue.Count > 0)
        {
            int s = queue.Dequeue();
            foreach (int n in Neighbours[s])
            {
                // A sector is enqueued at most once, so the search visits each sector once.
                if (supplied[n] || owner[n] != team)
                {
                    continue;
                }
                supplied[n] = true;
                queue.Enqueue(n);
            }
        }
        return supplied;
    }

    /// <summary>
    /// True when the sector touches at least one supplied sector.
    /// <paramref name="supplied"/> is a team's network from <see cref="Connected"/>.
    /// </summary>
    public bool BordersSupplied(int s, bool[] supplied)
    {
        if (s < 0 || s >= Count || supplied == null)
        {
            return false;
        }
        foreach (int n in Neighbours[s])
        {
            // An index past the end of a shorter supplied array counts as not supplied instead of
            // throwing.
            if (n < supplied.Length && supplied[n])
            {
                return true;
            }
        }
        return false;
    }
}
