using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// One circle of team territory – a camp core, a stone core or a building (v1.22 §7). The disc makes "may build/spawn here"
    /// a single predicate instead of scattered distance checks. Engine-free so the dedicated server holds the same numbers.
    /// </summary>
    public readonly struct InfluenceSource
    {
        public readonly float X;
        public readonly float Z;
        public readonly float Radius;

        public InfluenceSource(float x, float z, float radius)
        {
            X = x; Z = z; Radius = radius;
        }

        /// <summary>Horizontal containment, radius inclusive.</summary>
        public bool Contains(float x, float z)
        {
            var dx = x - X;
            var dz = z - Z;
            return dx * dx + dz * dz <= Radius * Radius;
        }
    }

    /// <summary>Influence discs as pure data: radii by era, and binary containment for any point against a disc set. Engine-free.</summary>
    public static class Influence
    {
        /// <summary>Core radius per era: camp 45 m, wood 55 m, stone 65 m.</summary>
        public const float CampCoreRadius = 45f;
        public const float WoodCoreRadius = 55f;
        public const float StoneCoreRadius = 65f;
        public const float BuildingRadius = 22f;
        public const float WallRadius = 8f;

        /// <summary>
        /// Any era other than Wood or Stone falls back to the camp radius.
        /// </summary>
        public static float CoreRadius(Era era) => era switch
        {
            Era.Stone => StoneCoreRadius,
            Era.Wood => WoodCoreRadius,
            _ => CampCoreRadius,
        };

        /// <summary>Whether this building is a wall piece – it gets the 8 m disc.</summary>
        public static bool IsWall(BuildingType type) => type switch
        {
            BuildingType.Palisade or BuildingType.StoneWall or BuildingType.BarbedWire or BuildingType.WallGate => true,
            _ => false,
        };

        /// <summary>Whether a map drag line (v1.28 §6.1) covers this type — everything IsWall covers except the gate, which sits in a wall the player already built.</summary>
        public static bool IsDragWall(BuildingType type) => IsWall(type) && type != BuildingType.WallGate;

        /// <summary>The 8 m wall disc, or the 22 m building disc for everything else.</summary>
        public static float RadiusOf(BuildingType type) => IsWall(type) ? WallRadius : BuildingRadius;

        /// <summary>Whether a building type draws any influence circle at all (v1.26 §8) — every type does except the outpost.</summary>
        public static bool GivesArea(BuildingType type) => type != BuildingType.Outpost;

        public static InfluenceSource FromCore(float x, float z, Era era) => new(x, z, CoreRadius(era));

        public static InfluenceSource FromBuilding(float x, float z, BuildingType type) => new(x, z, RadiusOf(type));

        /// <summary>True if (x, z) lies inside any disc of the set. The caller owns which discs participate.</summary>
        public static bool IsInside(float x, float z, IReadOnlyList<InfluenceSource> sources)
        {
            // A null or empty set means no territory, so every point is outside.
            if (sources == null) return false;
            for (var i = 0; i < sources.Count; i++)
                if (sources[i].Contains(x, z)) return true;
            return false;
        }
    }

    /// <summary>
    /// Outer polylines of the union of a set of influence circles.
    /// Each drawn point lies outside every other circle, so an inner segment never appears.
    /// Deterministic: a repeat build of the same set is identical.
    /// </summary>
    public static class InfluenceOutline
    {
        /// <summary>
        /// This is subtracted from the squared radius of the other circles. A point exactly on
        /// another circle's rim therefore counts as outside, so tangent or touching rims are still
        /// drawn.
        /// </summary>
        const float Eps = 0.001f;

        public sealed class Line
        {
            public readonly List<float> X = new();
            public readonly List<float> Z = new();
            public bool Loop;
            public int Count => X.Count;
            internal void Add(float x, float z) { X.Add(x); Z.Add(z); }
        }

        /// <summary>The union-boundary lines of the circles, each point clear of every other circle.</summary>
        public static List<Line> Of(IReadOnlyList<InfluenceSource> circles, int segments = 96)
        {
            var lines = new List<Line>();
            if (circles == null) return lines;
            for (var i = 0; i < circles.Count; i++)
            {
                var c = circles[i];
                // Circles with zero or negative radius are skipped. Identical circles are drawn
                // once: each lies on the other's rim, which counts as outside, so both would
                // otherwise emit the same full loop.
                if (c.Radius <= 0f || IsDuplicate(circles, i)) continue;
                var outside = new bool[segments];
                var outCount = 0;
                for (var k = 0; k < segments; k++)
                {
                    Point(in c, Angle(k, segments), out var px, out var pz);
                    outside[k] = Outside(circles, i, px, pz);
                    if (outside[k]) outCount++;
                }
                // With no sample outside, the circle is fully covered by others and adds nothing.
                if (outCount == 0) continue;
                // With every sample outside, the circle is untouched and becomes one closed loop.
                if (outCount == segments)
                {
                    var loop = new Line { Loop = true };
                    for (var k = 0; k < segments; k++)
                    {
                        Point(in c, Angle(k, segments), out var px, out var pz);
                        loop.Add(px, pz);
                    }
                    lines.Add(loop);
                    continue;
                }
                for (var k = 0; k < segments; k++)
                {
                    var prev = (k - 1 + segments) % segments;
                    // An arc starts at each step from inside to outside. The forward walk always
                    // stops, because outCount < segments means an inside sample exists.
                    if (!outside[k] || outside[prev]) continue;
                    var arc = new Line();
                    // At k = 0, Angle(k − 1) is negative and sin/cos wrap it. The same holds for
                    // Angle(segments) at the far end.
                    Cross(circles, i, Angle(k - 1, segments), Angle(k, segments), out var x, out var z);
                    arc.Add(x, z);
                    for (var j = k; outside[j]; j = (j + 1) % segments)
                    {
                        Point(in c, Angle(j, segments), out x, out z);
                        arc.Add(x, z);
                        var next = (j + 1) % segments;
                        if (!outside[next])
                        {
                            // Both arc ends are refined to the real crossing, so arcs meet other
                            // circles' rims instead of stopping at the last sample.
                            Cross(circles, i, Angle(j + 1, segments), Angle(j, segments), out x, out z);
                            arc.Add(x, z);
                            break;
                        }
                    }
                    lines.Add(arc);
                }
            }
            return lines;
        }

        static void Point(in InfluenceSource c, float a, out float x, out float z)
        {
            x = c.X + (float)Math.Cos(a) * c.Radius;
            z = c.Z + (float)Math.Sin(a) * c.Radius;
        }

        static bool IsDuplicate(IReadOnlyList<InfluenceSource> circles, int i)
        {
            var c = circles[i];
            for (var other = 0; other < i; other++)
            {
                var d = circles[other];
                // Centre and radius are compared with a 0.01 tolerance. Only earlier indices are
                // checked, so the first copy is the one kept.
                if (Math.Abs(d.X - c.X) < 0.01f && Math.Abs(d.Z - c.Z) < 0.01f && Math.Abs(d.Radius - c.Radius) < 0.01f)
                    return true;
            }
            return false;
        }

        static float Angle(int k, int segments) => k * 2f * (float)Math.PI / segments;

        /// <summary>True when (x, z) lies in none of the participating circles but the one at <paramref name="self"/>.</summary>
        public static bool Outside(IReadOnlyList<InfluenceSource> circles, int self, float x, float z)
        {
            for (var j = 0; j < circles.Count; j++)
            {
                if (j == self) continue;
                var d = circles[j];
                var dx = x - d.X;
                var dz = z - d.Z;
                if (dx * dx + dz * dz < d.Radius * d.Radius - Eps) return false;
            }
            return true;
        }

        static void Cross(IReadOnlyList<InfluenceSource> circles, int i, float aInside, float aOutside,
                          out float x, out float z)
        {
            var c = circles[i];
            var lo = aInside;
            var hi = aOutside;
            // Fourteen halvings shrink the bracket from one segment (2π/96 ≈ 0.065 rad by default)
            // to about 4e-6 rad, roughly 0.26 mm on a 65 m circle.
            for (var it = 0; it < 14; it++)
            {
                var m = (lo + hi) * 0.5f;
                Point(in c, m, out var px, out var pz);
                if (Outside(circles, i, px, pz)) hi = m; else lo = m;
            }
            // Returning hi, the outside end of the bracket, keeps the endpoint clear of every
            // other circle, as the class promises.
            Point(in c, hi, out x, out z);
        }

    }
}
