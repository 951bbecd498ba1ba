using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The plain, testable part of the wall-line tool: how many pieces a drag buys,
    /// where each one stands, where a new wall is allowed to begin, and what the
    /// journal says when a line does not finish itself.
    /// </summary>
    public static class WallLineRules
    {
        /// <summary>Below this the mouse was only clicked – nothing to build.</summary>
        public const float MinDrag = 2f;

        /// <summary>A line never buys more pieces than this, whatever the settings say.</summary>
        public const int MaxSegments = 60;

        /// <summary>A new wall may begin within this many metres of an existing one's end.</summary>
        public const float EndSnapRadius = 2.5f;

        /// <summary>Within this of a main direction, the line hops to it: six degrees.</summary>
        public const float AngleMagnet = 6f;

        const float Deg = 57.29578f; // 180 / PI
        const float Rad = 0.017453292f; // PI / 180


        // ===== the allowance =====

        /// <summary>How many pieces the drag's length buys, at most. The bottom is one:
        /// a line exists because it is longer than the minimum drag.</summary>
        public static int Count(float length, float segment)
        {
            // A non-positive segment would divide by zero, so the line is one piece.
            if (segment <= 0f) return 1;
            // Halves round up: length 10 with segment 4 is 2.5, so 3 pieces. The result is then
            // held to 1..MaxSegments.
            int c = (int)Math.Round(length / segment, MidpointRounding.AwayFromZero);
            return Math.Max(1, Math.Min(MaxSegments, c));
        }

        /// <summary>How many of <paramref name="piece"/>'s cost the purse covers –
        /// the lesser, taken over every resource demanded.</summary>
        public static int Affordable(Cost piece, int wood, int silver, int dollars, int food)
        {
            // A piece that costs nothing at all returns int.MaxValue. Negative purses count as
            // zero. Piece 10 wood + 5 silver against 35 wood and 12 silver gives min(3, 2) = 2.
            int by = int.MaxValue;
            if (piece.Wood > 0) by = Math.Min(by, Math.Max(0, wood) / piece.Wood);
            if (piece.Stone > 0) by = Math.Min(by, Math.Max(0, silver) / piece.Stone);
            if (piece.Gold > 0) by = Math.Min(by, Math.Max(0, dollars) / piece.Gold);
            if (piece.Food > 0) by = Math.Min(by, Math.Max(0, food) / piece.Food);
            return by;
        }

        /// <summary>Did the mouse go anywhere – is this a line or only a click.</summary>
        public static bool IsLine(float dragLength) => dragLength >= MinDrag;

        /// <summary>The yaw, in degrees, of a direction in the ground plane: 0 along +x,
        /// 90 along -z, always in [0, 360).</summary>
        public static float YawOf(float dx, float dz)
        {
            // Negating dz makes yaw grow from +x towards -z, so (0, -1) gives 90.
            float yaw = (float)Math.Atan2(-dz, dx) * Deg;
            // Atan2 yields (-180, 180], so adding 360 to negatives maps into [0, 360).
            return yaw < 0f ? yaw + 360f : yaw;
        }

        /// <summary>The ground direction of a yaw – the inverse of <see cref="YawOf"/>.</summary>
        public static void Direction(float yaw, out float dx, out float dz)
        {
            dx = (float)Math.Cos(yaw * Rad);
            // This minus matches the one in YawOf, so a unit direction survives the round trip.
            dz = -(float)Math.Sin(yaw * Rad);
        }

        /// <summary>The angle between two yaws in degrees, from 0 to 180.</summary>
        public static float AngleBetween(float a, float b)
        {
            // Inputs may be any size; the modulo folds them. 350 and 10 give 340, reported as 20.
            float d = Math.Abs(a - b) % 360f;
            return d > 180f ? 360f - d : d;
        }

        /// <summary>
        /// The yaw a line actually sets: the mouse's, unless it is within
        /// <see cref="AngleMagnet"/> of a main direction (every 45°) or, given a wall, of
        /// one of that wall's four sides – which is how a line taken off a wall's end runs
        /// parallel to it.
        /// </summary>
        public static float Magnet(float yaw, float wallYaw = float.NaN)
        {
            // The epsilon lets exactly 6° still snap. The strict < keeps the first candidate on
            // ties, so a wall's sides win over the 45° grid.
            float best = yaw, bestD = AngleMagnet + 1e-4f;
            void Try(float d)
            {
                // Wall yaws below 0 or above 360 are brought into [0, 360) before comparing.
                d = (d % 360f + 360f) % 360f;
                float dd = AngleBetween(yaw, d);
                if (dd < bestD) { bestD = dd; best = d; }
            }
            if (!float.IsNaN(wallYaw))
                for (int i = 0; i < 4; i++)
                    Try(wallYaw + 90f * i);
            for (int i = 0; i < 8; i++)
                Try(45f * i);
            return best;
        }

        /// <summary>
        /// The centre of the <paramref name="i"/>th piece of a line: the line starts at
        /// (<paramref name="ax"/>, <paramref name="az"/>) and runs along
        /// <paramref name="yaw"/>, and every piece is <paramref name="segment"/> long –
        /// so the pieces meet end to end instead of overlapping.
        /// </summary>
        public static void Center(float ax, float az, float yaw, float segment, int i, out float x, out float z)
        {
            Direction(yaw, out float dx, out float dz);
            // The half piece puts each centre mid-piece: segment 4 and i = 2 lie 10 from the
            // start.
            float d = segment * (i + 0.5f);
            x = ax + dx * d;
            z = az + dz * d;
        }

        /// <summary>The two ends of a standing wall.</summary>
        public static void Ends(in Footprint f, out float x0, out float z0, out float x1, out float z1)
        {
            Direction(f.Yaw, out float dx, out float dz);
            // HalfX is the half-length along the wall's yaw, so the ends lie HalfX either side of
            // the centre.
            x0 = f.X - dx * f.HalfX; z0 = f.Z - dz * f.HalfX;
            x1 = f.X + dx * f.HalfX; z1 = f.Z + dz * f.HalfX;
        }

        /// <summary>
        /// Where a new wall may begin: the nearest end of a standing wall within
        /// <see cref="EndSnapRadius"/> of (<paramref name="x"/>, <paramref name="z"/>),
        /// handed out in (<paramref name="sx"/>, <paramref name="sz"/>) – and the yaw to
        /// start at, that wall's. False when no end is close enough, and then the point
        /// stays as it was.
        /// </summary>
        public static bool SnapToEnd(float x, float z, IReadOnlyList<Footprint> walls,
            out float sx, out float sz, out float wallYaw)
        {
            sx = x; sz = z; wallYaw = float.NaN;
            if (walls == null) return false;
            // Squared distances spare a square root; a radius of 2.5 compares against 6.25.
            float best = EndSnapRadius * EndSnapRadius;
            bool found = false;
            foreach (var w in walls)
            {
                Ends(w, out float ax, out float az, out float bx, out float bz);
                float da = (ax - x) * (ax - x) + (az - z) * (az - z);
                float db = (bx - x) * (bx - x) + (bz - z) * (bz - z);
                // With <=, a later end at an equal distance replaces an earlier one.
                if (da <= best) { best = da; sx = ax; sz = az; wallYaw = w.Yaw; found = true; }
                if (db <= best) { best = db; sx = bx; sz = bz; wallYaw = w.Yaw; found = true; }
            }
            return found;
        }

        /// <summary>What the line costs together.</summary>
        public static Cost Total(Cost each, int count) =>
            new Cost(each.Wood * count, each.Stone * count, each.Gold * count, each.Food * count);


        // ===== what goes in the journal when a line does not finish itself =====

        /// <summary>"14 of 16 pieces – the money runs out (red ones are not built)".</summary>
        public const string MsgPoorPieces = "{0} of {1} pieces – the money runs out (red ones are not built)";

        /// <summary>Seconds between two pieces rising.</summary>
        public const float PieceSeconds = 0.15f;

        /// <summary>"Built 18 of 24 wall pieces – the rest is blocked or too expensive".</summary>
        public const string MsgBuiltSome = "Built {0} of {1} wall pieces – the rest is blocked or too expensive";

        /// <summary>"Built 17 of 24 wall pieces – then the resources ran out".</summary>
        public const string MsgBuiltPoor = "Built {0} of {1} wall pieces – then the resources ran out";

        /// <summary>"Built 14 of 24 wall pieces – the rest was in the way or outside your land".</summary>
        public const string MsgBuiltBlocked = "Built {0} of {1} wall pieces – the rest was in the way or outside your land";

        /// <summary>No piece went up for want of resources.</summary>
        public const string MsgNonePoor = "Not enough resources – missing {0}";

        /// <summary>No piece went up because none of them fitted inside build land.</summary>
        public const string MsgNoneOutside = "Outside your area – build within the blue circles";

        /// <summary>No piece went up because something stands in the way.</summary>
        public const string MsgNoneBlocked = "Something is in the way";

        /// <summary>No piece went up because the piece needs a later age.</summary>
        public const string MsgNoneAge = "{0} needs a later age";

        /// <summary>
        /// The line's report in the journal: nothing when every piece went up, one of the
        /// reasons above when none did, and the mixed one when some of them did.
        /// </summary>
        public static string MessageKey(int built, int count, bool ranOut, bool tooEarly, int outside)
        {
            // Null means the journal gets no line.
            if (count <= 0 || built >= count) return null;
            // Once anything went up, only ranOut decides the message; tooEarly matters only when
            // nothing did.
            if (built > 0) return ranOut ? MsgBuiltPoor : MsgBuiltBlocked;
            // A missing age outranks a missing resource.
            if (tooEarly) return MsgNoneAge;
            if (ranOut) return MsgNonePoor;
            // Nothing went up – either the whole of the line lay outside the circles,
            // or something stands in its way.
            return outside < count ? MsgNoneBlocked : MsgNoneOutside;
        }
    }
}
