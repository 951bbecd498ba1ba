using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The gunslinger's lasso (v1.25 §1/§7): a forward cone throw that holds a caught man (or horse) in place for a few seconds.
    /// Durable balance numbers live here as named constants; the server owns cooldowns and range checks.
    /// </summary>
    public static class LassoRules
    {
        /// <summary>
        /// InReach counts 14 m as in reach and refuses anything within 0.3 m.
        /// </summary>
        public const float Range = 14f;
        /// <summary>
        /// This is a half-angle: InReach accepts |angle| ≤ 25°, so the cone is 50° wide. When
        /// choosing between catches, A at 10° and 8 m scores 14 and B at 2° and 14 m scores 9, so B
        /// wins; a tie returns false.
        /// </summary>
        public const float ConeDegrees = 25f;
        public const float HoldSeconds = 3f;
        public const float CooldownSeconds = 15f;

        /// <summary>A lassoed man crawls at this share of his speed.</summary>
        public const float RopedSpeedMul = 0.25f;

        public const string HintThrow = "Lasso";
        public const string MsgMiss = "Nobody in reach of the lasso";
        /// <summary>
        /// The caller fills {0} with the seconds left.
        /// </summary>
        public const string MsgRecharge = "The lasso is coiled again in {0} s";
        public const string MsgRoped = "Lassoed! You cannot move for a moment";
        public const string MsgCaught = "Lassoed {0}";

        /// <summary>Whether a candidate inside the cone at these coordinates can be the lasso's catch (not point-blank, not past the range).</summary>
        public static bool InReach(float distance, float angleDegrees) =>
            distance > 0.3f && distance <= Range && Math.Abs(angleDegrees) <= ConeDegrees;

        /// <summary>The better of two in-cone catches: the lower sum of angle off the throw and half the distance.</summary>
        public static bool Better(float angleA, float distA, float angleB, float distB) =>
            Math.Abs(angleA) + distA * 0.5f < Math.Abs(angleB) + distB * 0.5f;
    }
}
