using System;

namespace DRAVOLIN.Core
{
    /// <summary>Dusty Creek's breakable buildings: their health and the blast damage they take.</summary>
    public static class TownRuinRules
    {
        public const int MaxBuildings = 192;

        /// <summary>Health of a building lies between these.</summary>
        public const int MinHealth = 350;

        public const int MaxHealth = 1600;

        public const float HealthPerSquareMetre = 9f;

        public const string MsgFell = "A building in Dusty Creek came down";

        /// <summary>Hit points from the built-up footprint, clamped to 350 to 1600.</summary>
        public static int HealthFor(float footprint)
        {
            // Clamped before rounding: 100 m² gives 900, 20 m² gives 350, and 200 m² gives 1600.
            return (int)Math.Round(Math.Max(MinHealth, Math.Min(MaxHealth, footprint * HealthPerSquareMetre)));
        }

        /// <summary>The damage left after distance: nothing past the radius, full at the centre, two fifths at the edge.</summary>
        public static int BlastDamage(int damage, float d, float radius)
        {
            // A zero or negative radius deals nothing.
            if (radius <= 0f || d > radius)
            {
                return 0;
            }
            // A negative distance counts as the centre. For example, 100 damage at half the radius
            // gives 70.
            return (int)Math.Round(damage * (1f - 0.6f * Math.Max(0f, d) / radius));
        }

        /// <summary>The named groups the town and farm buildings are spread over.</summary>
        public static readonly string[] Groups =
        {
            "Old Town", "Ranch", "Flank Ranch", "Farm", "Outlaw Hideout", "Railway", "Silver Mine"
        };
    }
}
