using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Which way a killed man's ragdoll is pushed: along the shot that killed him while it is
    /// remembered, otherwise the way he was facing, shifted to one side by a drawn share.
    /// </summary>
    public static class BodyFallRules
    {
        /// <summary>How long a hit is remembered as the direction of the fall.</summary>
        public const float ShotMemorySeconds = 1.2f;
        /// <summary>A man shot at this close falls from the hit itself.</summary>
        public const float ShotReach = 1.6f;
        /// <summary>A man killed by a blast within this reach falls away from the blast centre.</summary>
        public const float BlastReach = 9f;
        /// <summary>The side share of the push for a killing shot.</summary>
        public const float ShotSide = 0.25f;
        /// <summary>The side share when no shot was seen.</summary>
        public const float BlindSide = 0.55f;

        /// <summary>
        /// Horizontal view of a killed man's drop: the shot that killed him while it is still
        /// remembered, otherwise the way he was facing, either way shifted by the drawn side share.
        /// </summary>
        public static void Direction(bool shotKnown, float shotX, float shotZ, float forwardX, float forwardZ,
            float rightX, float rightZ, float side, out float x, out float z)
        {
            // A remembered shot sets the fall; without one the man falls the way he was facing.
            float dx = shotKnown ? shotX : forwardX;
            float dz = shotKnown ? shotZ : forwardZ;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // A near-zero shot vector gives no direction, so the fall uses the facing instead and
            // takes the wider blind side share.
            if (len < 0.0001f)
            {
                dx = forwardX; dz = forwardZ; shotKnown = false;
                len = (float)Math.Sqrt(dx * dx + dz * dz);
            }
            // With neither vector usable the push goes straight along +z.
            if (len < 0.0001f) { x = 0f; z = 1f; return; }
            // The side is clamped to -1..1. For example, side 0.5 with a known shot shifts the
            // push by 0.125 of the right vector.
            float a = Math.Max(-1f, Math.Min(1f, side)) * (shotKnown ? ShotSide : BlindSide);
            x = dx / len + rightX * a;
            z = dz / len + rightZ * a;
            len = (float)Math.Sqrt(x * x + z * z);
            // If the side shift cancelled the push, the base vector is kept.
            if (len < 0.0001f) { x = dx; z = dz; return; }
            x /= len; z /= len;
        }
    }
}
