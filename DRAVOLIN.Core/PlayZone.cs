using System;


namespace DRAVOLIN.Core
{
    /// <summary>
    /// Where a horse stands relative to the border of the playable valley.
    /// </summary>
    public enum ZoneState { Inside, Warning, Outside, Dead }

    /// <summary>
    /// The valley’s border, as numbers any tool can test: an ellipse round the world
    /// origin, with a warning band just inside it.
    /// </summary>
    public static class PlayZone
    {
        /// <summary>The valley’s half-size along the axis the teams come and go on.</summary>
        public const float RadiusX = 675f;
        /// <summary>The valley’s half-size across it.</summary>
        public const float RadiusZ = 480f;
        /// <summary>The length of the longer axis, for the words that speak of one radius.</summary>
        public const float Radius = RadiusX;
        /// <summary>How close to the radius is already a warning.</summary>
        public const float WarnBand = 15f;
        /// <summary>Seconds a horse may stay outside before it is taken.</summary>
        public const float GraceSeconds = 5f;
        /// <summary>Horse health lost per second past the grace time.</summary>
        public const float DamagePerSecond = 10f;

        /// <summary>What the warning word says – the same everywhere.</summary>
        public const string WarningKey = "You are nearing the edge of the valley.";
        /// <summary>What the countdown word says, with the seconds left.</summary>
        public const string OutsideKey = "Return to the valley! {0} s";
        /// <summary>What the last word says before the horse is taken.</summary>
        public const string HurtingKey = "You are outside the valley and losing health!";

        /// <summary>Whether a point is inside, in the warning band or outside the valley.</summary>
        public static ZoneState Classify(float x, float z)
        {
            float toEdge = DistanceToEdge(x, z);
            // Exactly on the border counts as the warning band, not outside. Classify never
            // returns Dead.
            if (toEdge < 0f) return ZoneState.Outside;
            return toEdge <= WarnBand ? ZoneState.Warning : ZoneState.Inside;
        }

        /// <summary>The distance from the centre to the border in the direction of this point.</summary>
        public static float EdgeRadius(float x, float z)
        {
            float len = (float)Math.Sqrt(x * x + z * z);
            // At the centre every direction is as good as the next – take the shorter radius.
            if (len < 0.0001f) return RadiusZ;
            float cx = x / len, cz = z / len;
            // The polar radius of the ellipse: 675 straight along X, 480 along Z, about 553 on the
            // diagonal.
            return 1f / (float)Math.Sqrt(cx * cx / (RadiusX * RadiusX) + cz * cz / (RadiusZ * RadiusZ));
        }

        /// <summary>How far inside the border the point lies – negative outside.</summary>
        public static float DistanceToEdge(float x, float z)
        {
            // Measured along the line from the centre, not as the shortest way to the border, so
            // the 15 m band is radial.
            return EdgeRadius(x, z) - (float)Math.Sqrt(x * x + z * z);
        }

        /// <summary>The point on the valley's border at this angle from the centre.</summary>
        public static (float X, float Z) EdgePoint(float angle)
        {
            // The angle is in radians and is the ellipse's own parameter. It matches the direction
            // from the centre only along the axes.
            return (RadiusX * (float)Math.Cos(angle), RadiusZ * (float)Math.Sin(angle));
        }
    }
}
