using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The footprints are (halfX, halfZ), so each part snaps the axis it is wide along: the
    /// face it lines up with and the neighbour on the other side are both on that axis.
    /// </summary>
    public readonly struct Footprint
    {
        /// <summary>
        /// Yaw is in degrees; HalfX and HalfZ are half sizes in the piece's own frame.
        /// </summary>
        public readonly float X, Z, Yaw, HalfX, HalfZ;
        public Footprint(float x, float z, float yaw, float halfX, float halfZ)
        { X = x; Z = z; Yaw = yaw; HalfX = halfX; HalfZ = halfZ; }
    }

    public readonly struct SnapResult
    {
        public readonly float X, Z, Yaw;
        public readonly bool Snapped;
        public readonly int Target;
        public SnapResult(float x, float z, float yaw, bool snapped, int target)
        { X = x; Z = z; Yaw = yaw; Snapped = snapped; Target = target; }
    }

    /// <summary>
    /// Wall markers and target dummies arrive already sitting flush against each
    /// other on the ground, so a long row between two points is one drag instead
    /// of hand-placed segments leaving seams.
    /// </summary>
    public static class PlacementSnap
    {
        /// <summary>How close an edge has to come to a face before the piece lands flush with it.</summary>
        public const float SnapDistance = 1.5f;
        private const float DegToRad = (float)(Math.PI / 180.0);

        /// <summary>
        /// Returns the input unchanged, with Snapped false and Target -1, when nothing is near
        /// enough. Otherwise Target is the index in existing of the neighbour snapped to.
        /// </summary>
        public static SnapResult Snap(float x, float z, float yaw, float halfX, float halfZ, IReadOnlyList<Footprint> existing)
        {
            var none = new SnapResult(x, z, yaw, false, -1);
            if (existing == null || existing.Count == 0) return none;

            float best = float.MaxValue;
            var result = none;
            for (int t = 0; t < existing.Count; t++)
            {
                var o = existing[t];
                // A cheap reject: the two half diagonals plus the snap distance are the farthest
                // apart the centres can be and still have a face in reach. Two 1 by 0.5 pieces
                // give 1.118 + 1.118 + 1.5 = 3.74.
                float reach = Diag(halfX, halfZ) + Diag(o.HalfX, o.HalfZ) + SnapDistance;
                float ddx = x - o.X, ddz = z - o.Z;
                if (ddx * ddx + ddz * ddz > reach * reach) continue;

                // The piece takes the neighbour's yaw turned by the nearest whole quarter. An odd
                // number of quarters lays its width along the neighbour's other axis, so the
                // halves swap.
                int quarters = QuarterTurns(yaw - o.Yaw);
                float newYaw = Normalize(o.Yaw + quarters * 90f);
                bool swapped = (quarters & 1) != 0;
                float newHalfX = swapped ? halfZ : halfX;
                float newHalfZ = swapped ? halfX : halfZ;

                // Both faces along either axis – whichever end of the piece is closer to
                // that face is the one that gets snapped, because it is that pair that
                // can lie flush without passing through each other.
                ToLocal(o, x, z, out float lx, out float lz);
                // gap is how far the piece's near edge stands off this face, negative when they
                // overlap. Example: halves of 1 each and lx 2.5 give a gap of 0.5, and the piece
                // moves to lx 2.
                TryFace(lx - newHalfX - o.HalfX,  lz, newHalfZ, o.HalfZ, true,  1, o, newHalfX, newYaw, t, ref best, ref result);
                TryFace(-o.HalfX - (lx + newHalfX), lz, newHalfZ, o.HalfZ, true, -1, o, newHalfX, newYaw, t, ref best, ref result);
                TryFace(lz - newHalfZ - o.HalfZ,  lx, newHalfX, o.HalfX, false,  1, o, newHalfZ, newYaw, t, ref best, ref result);
                TryFace(-o.HalfZ - (lz + newHalfZ), lx, newHalfX, o.HalfX, false, -1, o, newHalfZ, newYaw, t, ref best, ref result);
            }
            return result;
        }

        private static void TryFace(float gap, float side, float ghostSideHalf, float otherSideHalf,
            bool alongX, int sign, in Footprint o, float ghostNormalHalf, float newYaw,
            int index, ref float bestGap, ref SnapResult best)
        {
            float absGap = Math.Abs(gap);
            // The strictly smaller gap wins over all neighbours and faces; on a tie the first one
            // found stays.
            if (absGap > SnapDistance || absGap >= bestGap) return;
            // The two pieces have to be lined up enough along the face to actually meet –
            // a corner is not close enough to snap to flush together.
            if (Math.Abs(side) > ghostSideHalf + otherSideHalf + SnapDistance) return;

            float normal = sign * ((alongX ? o.HalfX : o.HalfZ) + ghostNormalHalf);
            // Centred on the neighbour or flush with either of its ends, whichever is
            // closest to where the piece is held.
            float snappedSide = side;
            float bestDist = SnapDistance;
            // Consider takes a candidate on a tie, so with equal distances the later one wins. If
            // none is within SnapDistance, the piece keeps its own sideways position.
            Consider(side, 0f, ref snappedSide, ref bestDist);
            Consider(side, otherSideHalf - ghostSideHalf, ref snappedSide, ref bestDist);
            Consider(side, -otherSideHalf + ghostSideHalf, ref snappedSide, ref bestDist);
            // Pieces that would only touch at a corner, or not at all, are not snapped.
            if (Math.Abs(snappedSide) >= ghostSideHalf + otherSideHalf) return;

            ToWorld(o, alongX ? normal : snappedSide, alongX ? snappedSide : normal, out float wx, out float wz);
            bestGap = absGap;
            best = new SnapResult(wx, wz, newYaw, true, index);
        }

        private static void Consider(float side, float candidate, ref float snapped, ref float bestDist)
        {
            float d = Math.Abs(side - candidate);
            if (d <= bestDist) { bestDist = d; snapped = candidate; }
        }

        /// <summary>
        /// Rotates by -yaw into the neighbour's frame. ToWorld below is its exact inverse, so a
        /// round trip returns the point.
        /// </summary>
        public static void ToLocal(in Footprint o, float x, float z, out float lx, out float lz)
        {
            float a = o.Yaw * DegToRad;
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            float dx = x - o.X, dz = z - o.Z;
            lx = dx * cos - dz * sin;
            lz = dx * sin + dz * cos;
        }

        public static void ToWorld(in Footprint o, float lx, float lz, out float x, out float z)
        {
            float a = o.Yaw * DegToRad;
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            x = o.X + lx * cos + lz * sin;
            z = o.Z - lx * sin + lz * cos;
        }

        public static int QuarterTurns(float degrees)
        {
            // The & 3 folds a rounded 4 back to 0: 350 degrees rounds to 4 quarters, which is no
            // turn.
            return (int)Math.Round(Normalize(degrees) / 90f) & 3;
        }

        public static float Normalize(float degrees)
        {
            // C#'s % keeps the sign of the dividend, so -90 comes out as -90 and is lifted to 270.
            float y = degrees % 360f;
            if (y < 0f) y += 360f;
            // A tiny negative value plus 360 can round to exactly 360 in float. That is folded to
            // 0 so the result stays in [0, 360).
            return y >= 360f ? 0f : y;
        }

        private static float Diag(float a, float b) { return (float)Math.Sqrt(a * a + b * b); }
    }
}
