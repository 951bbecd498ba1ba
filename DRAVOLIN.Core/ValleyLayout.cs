using System;

namespace DRAVOLIN.Core
{
    /// <summary>The two-team Dusty Creek layout: valley, station, bridge, ford, farm, wells.</summary>
    public static class ValleyLayout
    {
        public const float Spread = 1.5f;

        public const float BaseX = 540f;

        /// <summary>The railway: an east-west line.</summary>
        public const float RailZ = -367f;

        /// <summary>The river: a sine line down the valley between the holds.</summary>
        public const float RiverZ0 = -195f;

        public const float RiverMeander = 11f;

        public const float RiverHalfWidth = 7f;

        public const float RiverDepth = 3.2f;

        /// <summary>Water sits this far below the bank.</summary>
        public const float WaterBelowBank = 1.3f;

        /// <summary>The bridge: a walkable road span across the river.</summary>
        public const float BridgeX = 0f;

        /// <summary>The ford: a waist-deep crossing in the open, slower to cross.</summary>
        public const float FordX = 240f;

        public const float FordHalfWidth = 9f;

        public const float FordDepth = 1.6f;

        public const float WadeSpeedMul = 0.55f;

        /// <summary>The farm, below the railway.</summary>
        public const float FarmX = 0f;

        public const float FarmZ = -423f;

        /// <summary>One well per hold.</summary>
        public static readonly float[] WellX = { -345f, 345f };

        public const float WellZ = -117f;

        /// <summary>River centre line z at a given x.</summary>
        public static float RiverZ(float x)
        {
            // Swings 11 either side of -195; the sine's period in x is 2π / 0.021, about 299.
            return RiverZ0 + RiverMeander * (float)Math.Sin(x * 0.021f);
        }

        /// <summary>Distance from (x, z) to the river centre line.</summary>
        public static float RiverDistance(float x, float z)
        {
            // Measured along z only, not perpendicular to the bend.
            return Math.Abs(z - RiverZ(x));
        }

        public static bool AtFord(float x)
        {
            // Mirrored about x = 0, so there is a ford on each side, from 231 to 249 in |x|.
            return Math.Abs(Math.Abs(x) - FordX) <= FordHalfWidth;
        }

        /// <summary>In the water: half a metre inside the banks.</summary>
        public static bool InWater(float x, float z)
        {
            // Anything up to 6.5 from the centre line counts as water.
            return RiverDistance(x, z) <= RiverHalfWidth - 0.5f;
        }
    }
}
