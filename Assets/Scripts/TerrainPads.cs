/*
 * Levels ground for a building footprint. TerrainAt finds the terrain under a point; Measure
 * samples a grid across the rotated footprint for its lowest and highest ground, which TooSteep
 * and FloorY turn into a placement check and a floor height. Apply then blends the heightmap
 * around the footprint toward that floor and clears detail grass inside it. Before its first edit
 * each terrain gets its own cloned TerrainData, assigned to both the Terrain and its collider so
 * physics sees the new ground; _copied records which terrains already have one.
 */
using System.Collections.Generic;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// Levels the terrain heightmap under a building's footprint and clears the grass there.
    /// Terrain data is shared with the asset, so each terrain is copied on its first edit.
    public static class TerrainPads
    {
        /// <summary>
        /// Terrains that already own a cloned TerrainData; cleared by ResetStatics.
        /// </summary>
        static readonly List<Terrain> _copied = new();

        internal static void ResetStatics() => _copied.Clear();

        /// <summary>
        /// Returns the first active terrain whose XZ rectangle holds p (edges included), or null if
        /// none does.
        /// </summary>
        public static Terrain TerrainAt(Vector3 p)
        {
            foreach (Terrain t in Terrain.activeTerrains)
            {
                if (t == null || t.terrainData == null) continue;
                Vector3 o = t.transform.position, s = t.terrainData.size;
                if (p.x >= o.x && p.x <= o.x + s.x && p.z >= o.z && p.z <= o.z + s.z) return t;
            }
            return null;
        }

        static float Height(Terrain t, Vector3 p)
        {
            // SampleHeight is relative to the terrain's origin, so the terrain's y is added; with
            // no terrain the map's own ground height is used.
            return t == null ? GameMap.GroundY(p.x, p.z) : t.SampleHeight(p) + t.transform.position.y;
        }

        /// Lowest and highest ground over a grid across the footprint.
        public static void Measure(BuildingType type, Vector3 pos, Quaternion rot,
            out float lowest, out float highest)
        {
            // Size gives full extents, so half is the distance from centre to each edge.
            Vector3 half = KingCommand.Size(type) * 0.5f;
            Terrain t = TerrainAt(pos);
            lowest = float.MaxValue;
            highest = float.MinValue;
            // nx counts intervals, so the loop takes nx+1 samples including both edges: a 10 m
            // width with a 2 m step gives nx 5 and 6 samples. The minimum of 1 keeps the division
            // below away from zero.
            int nx = Mathf.Max(1, Mathf.CeilToInt(half.x * 2f / TerrainPadRules.SampleStep));
            int nz = Mathf.Max(1, Mathf.CeilToInt(half.z * 2f / TerrainPadRules.SampleStep));
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                {
                    Vector3 local = new(-half.x + half.x * 2f * i / nx, 0f, -half.z + half.z * 2f * j / nz);
                    // Local offsets are rotated so the sample grid follows the building's yaw.
                    Vector3 p = pos + rot * local;
                    float h = Height(t, p);
                    if (h < lowest) lowest = h;
                    if (h > highest) highest = h;
                }
        }

        public static bool TooSteep(BuildingType type, Vector3 pos, Quaternion rot)
        {
            // Types without footing are never rejected for slope.
            if (!Building.HasFooting(type)) return false;
            Measure(type, pos, rot, out float lo, out float hi);
            return TerrainPadRules.TooSteep(lo, hi);
        }

        /// Where the floor lands if the pad flattens; the highest ground counts at most 2.4 above
        /// the lowest.
        public static float FloorY(BuildingType type, Vector3 pos, Quaternion rot)
        {
            Measure(type, pos, rot, out float lo, out float hi);
            // Capping the high value limits how far one high point can raise the floor.
            return TerrainPadRules.FloorY(lo, Mathf.Min(hi, lo + TerrainPadRules.MaxSpread));
        }

        public static void Apply(BuildingType type, Vector3 pos, Quaternion rot, float floorY)
        {
            Terrain t = TerrainAt(pos);
            if (t == null) return;
            EnsureCopy(t);
            TerrainData td = t.terrainData;
            Vector3 o = t.transform.position, size = td.size;
            Vector3 half = KingCommand.Size(type) * 0.5f;
            // 1.42 is just over √2, so the square of side twice the larger half-extent, and its
            // corners at any yaw, fit inside the radius, plus a blend margin.
            float radius = Mathf.Max(half.x, half.z) * 1.42f + TerrainPadRules.Blend;

            int res = td.heightmapResolution;
            // The heightmap has res samples over size.x, so res−1 gaps: 513 samples across 1000 m
            // gives about 1.95 m per sample.
            float step = size.x / (res - 1);
            int x0 = Mathf.Clamp(Mathf.FloorToInt((pos.x - radius - o.x) / step), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((pos.x + radius - o.x) / step), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((pos.z - radius - o.z) / step), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((pos.z + radius - o.z) / step), 0, res - 1);
            int w = x1 - x0 + 1, d = z1 - z0 + 1;
            if (w <= 0 || d <= 0) return;

            // GetHeights returns rows by z and columns by x, with values scaled 0–1 of terrain
            // height, hence heights[j, i].
            float[,] heights = td.GetHeights(x0, z0, w, d);
            // Converts the world floor to that 0–1 scale: origin y 0, height 600 and floor 30 give
            // 0.05.
            float target = Mathf.Clamp01((floorY - o.y) / size.y);
            // World XZ to the footprint's local frame, so the rect matches any yaw.
            Quaternion inv = Quaternion.Inverse(rot);
            for (int j = 0; j < d; j++)
                for (int i = 0; i < w; i++)
                {
                    Vector3 p = new(o.x + (x0 + i) * step, 0f, o.z + (z0 + j) * step);
                    Vector3 local = inv * (p - new Vector3(pos.x, 0f, pos.z));
                    float outside = TerrainPadRules.Outside(local.x, local.z, half.x, half.z);
                    float k = TerrainPadRules.Weight(outside);
                    // A weight of zero leaves the sample as it was; higher weights pull it further
                    // toward the floor.
                    if (k > 0f) heights[j, i] = Mathf.Lerp(heights[j, i], target, k);
                }
            // Writes back only the edited block, into the clone made by EnsureCopy.
            td.SetHeights(x0, z0, heights);
            ClearGrass(t, pos, rot, half);
        }

        /// Detail grass would stand inside the building; zero the footprint in every detail layer.
        static void ClearGrass(Terrain t, Vector3 pos, Quaternion rot, Vector3 half)
        {
            TerrainData td = t.terrainData;
            int res = td.detailResolution;
            // A terrain without detail data or prototypes has no grass to clear.
            if (res <= 0 || td.detailPrototypes.Length == 0) return;
            Vector3 o = t.transform.position;
            // Detail cells are size/res wide and tested at their centres (the +0.5 below), unlike
            // the heightmap's corner samples.
            float step = td.size.x / res;
            float radius = Mathf.Max(half.x, half.z) * 1.42f + 1f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt((pos.x - radius - o.x) / step), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((pos.x + radius - o.x) / step), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((pos.z - radius - o.z) / step), 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((pos.z + radius - o.z) / step), 0, res - 1);
            int w = x1 - x0 + 1, d = z1 - z0 + 1;
            Quaternion inv = Quaternion.Inverse(rot);
            for (int l = 0; l < td.detailPrototypes.Length; l++)
            {
                int[,] layer = td.GetDetailLayer(x0, z0, w, d, l);
                for (int j = 0; j < d; j++)
                    for (int i = 0; i < w; i++)
                    {
                        Vector3 p = new(o.x + (x0 + i + 0.5f) * step, 0f, o.z + (z0 + j + 0.5f) * step);
                        Vector3 local = inv * (p - new Vector3(pos.x, 0f, pos.z));
                        // Cells with an Outside value of 1 or less are zeroed in this layer.
                        if (TerrainPadRules.Outside(local.x, local.z, half.x, half.z) <= 1f)
                            layer[j, i] = 0;
                    }
                td.SetDetailLayer(x0, z0, l, layer);
            }
        }

        static void EnsureCopy(Terrain t)
        {
            if (_copied.Contains(t)) return;
            // Recorded first, so later calls skip the clone even for this same terrain.
            _copied.Add(t);
            TerrainData copy = Object.Instantiate(t.terrainData);
            copy.name = t.terrainData.name + " (match)";
            t.terrainData = copy;
            // The collider gets the clone too; otherwise it would keep colliding with the old,
            // unlevelled heights.
            if (t.TryGetComponent(out TerrainCollider tc)) tc.terrainData = copy;
        }
    }
}
