using System;
using BType = DRAVOLIN.Core.BuildingType;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The dynamite payoff (points2.md): a blast drops a building whole – the mesh pitches to
    /// rubble and sinks into the ground – and towers crumble: the upper shaft falls over, the base
    /// stump stays standing. Pure rule half (tested); the View side tags and animates the pieces.
    /// </summary>
    public static class CollapseRules
    {
        /// <summary>Time of the pitch-over.</summary>
        public const float Seconds = 2.2f;
        /// <summary>Where the piece ends sunk relative to its size: buried after the collapse and the linger.</summary>
        public const float SinkShare = 0.7f;
        /// <summary>Forward pitch of a collapsing building.</summary>
        public const float TiltDegrees = 14f;
        /// <summary>How long sunk rubble lingers after the fall before it is destroyed.</summary>
        public const float LingerSeconds = 25f;
        /// <summary>Tower fall: the upper shaft from the fall plane up, pivoting at that plane.</summary>
        public const float TowerFallSeconds = 1.7f;
        public const float TowerFallDegrees = 84f;
        /// <summary>Fall plane as a share of the shaft height: the base stump keeps this share and stays.</summary>
        public const float TowerTopShare = 0.55f;

        /// <summary>Wall pieces lean over from their base and fall within these times and angles.</summary>
        public const float WallFallMinSeconds = 1f;
        public const float WallFallMaxSeconds = 1.6f;
        public const float WallFallMinDegrees = 78f;
        public const float WallFallMaxDegrees = 92f;
        public const float Gravity = 9.81f;
        /// <summary>A felled wall piece sinks away after this many seconds.</summary>
        public const float SinkAwaySeconds = 3f;

        /// <summary>Collapse animation 0..1 for a fall running for t seconds (clamped).</summary>
        public static float Fall01(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= Seconds) return 1f;
            float u = t / Seconds;
            // This is u³(3-2u), flat at the start. For example, at 1.1 s, u is 0.5 and the fall is
            // 0.25. Times outside 0..Seconds clamp to 0 or 1.
            return u * u * u * (3f - 2f * u);
        }

        public static bool IsTower(BType t)
        {
            // Only these two types count as towers here.
            return t == BType.WoodTower || t == BType.StoneTower;
        }

        /// <summary>A piece falls as a wall piece when it is tall and wide enough and sits low.</summary>
        public static bool IsWallPiece(float height, float width, float height01)
        {
            return height > Seconds && width > 2.5f && height01 < 0.6f;
        }

        /// <summary>Start delay for a falling piece: the higher it stands, the sooner it falls; steady 0..1 random spread on top.</summary>
        public static float Delay(float height01, float random01)
        {
            // The delay ranges over 0..0.5 s. A top piece with random 0 starts at once, and a
            // ground piece with random 1 waits 0.5 s.
            return Clamp01(1f - height01) * 0.35f + Clamp01(random01) * 0.15f;
        }

        /// <summary>
        /// One piece's throw speed (points4.md: "each piece picks a slightly different throw speed
        /// and direction"): 1 up to 3.5, scaled down for anything larger than 2.5 (never below 0.3).
        /// </summary>
        public static float ThrowSpeed(float size, float random01)
        {
            // Pieces up to 2.5 keep full speed. Size 5 gets half, so random 1 gives 1.75, and from
            // about 8.3 up the 0.3 floor holds. Sizes under 0.1 are read as 0.1.
            float boost = Math.Max(0.3f, Math.Min(1f, 2.5f / Math.Max(0.1f, size)));
            return (1f + 2.5f * Clamp01(random01)) * boost;
        }

        static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
