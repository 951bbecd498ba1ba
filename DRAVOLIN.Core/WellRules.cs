using System;

namespace DRAVOLIN.Core
{
    /// <summary>Wells: a drink heals a gunman.</summary>
    public static class WellRules
    {
        /// <summary>How close one must stand to drink.</summary>
        public const float Radius = 3.2f;

        /// <summary>Health one drink gives, capped at the maximum.</summary>
        public const int Heal = 30;

        /// <summary>After a drink the well runs dry for this long.</summary>
        public const float CooldownSeconds = 60f;

        public static int AfterDrink(int health, int max)
        {
            // Capped at the maximum; health already above it is brought down to the maximum.
            return Math.Min(max, health + Heal);
        }

        public const string MsgDrink = "A drink from the well: +{0} health";
    }
}
