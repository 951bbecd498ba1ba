using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The ping – where your horse stands, in your team’s colour, for a few seconds so
    /// your own squad can see where you are and how far away.
    /// </summary>
    public static class PingRules
    {
        /// <summary>How long a ping stays on screen, in seconds.</summary>
        public const float Seconds = 8f;
        /// <summary>The least time between two pings.</summary>
        public const float CooldownSeconds = 1f;

        /// <summary>How far a ping reaches.</summary>
        public const float Range = 150f;

        /// <summary>The words under our own ping: its name and how far away the horse stands.</summary>
        public const string Label = "{0} · {1} m";

        /// <summary>The words under an enemy's ping: how far away it is.</summary>
        public const string EnemyLabel = "{0} m";

        /// <summary>The distance in whole metres – always at least one, so a ping never says zero.</summary>
        public static int Metres(float distance)
        {
            // Halves round away from zero, so 2.5 gives 3, not the 2 of the default even rounding.
            // Anything under 1.5, zero included, reads 1.
            return Math.Max(1, (int)Math.Round(distance, MidpointRounding.AwayFromZero));
        }

        /// <summary>How strong the mark is when it is this old: whole while there is enough time left, faded over the last second.</summary>
        public static float Alpha(float age)
        {
            // Negative ages and ages of 8 or more give nothing.
            if (age < 0f || age >= Seconds) return 0f;
            float left = Seconds - age;
            // Example: age 7.5 leaves 0.5, so the mark is half strong. Up to age 7 it is full.
            return left < 1f ? left : 1f;
        }

        /// <summary>Whether a ping sent to the squad reaches a horse this far away.</summary>
        public static bool InReach(float dx, float dz)
        {
            // Compared squared, without a square root; a horse exactly on the circle is in reach.
            return dx * dx + dz * dz <= 155f * 155f;
        }
    }

    /// <summary>
    /// When the name over a horse is shown: only for the own team, close up in full and
    /// farther away as a far mark.
    /// </summary>
    public static class NameplateRules
    {
        /// <summary>Within this distance the full nameplate is shown.</summary>
        public const float Range = 10f;
        /// <summary>Beyond this distance nothing is shown.</summary>
        public const float FarRange = 400f;

        /// <summary>Whether the full nameplate shows.</summary>
        public static bool Shows(bool sameTeam, float distance)
        {
            return sameTeam && distance <= Range;
        }

        /// <summary>Whether the far mark shows.</summary>
        public static bool ShowsFar(bool sameTeam, float distance)
        {
            // The two ranges split at 10. At exactly 10 the full plate shows, and from just above
            // 10 to 400 the far mark, so the two never show together. The other team sees neither.
            return sameTeam && distance > Range && distance <= FarRange;
        }
    }
}
