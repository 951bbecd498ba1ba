using System;

namespace DRAVOLIN.Core
{
    /// <summary>Veterans: a notch at three kills and another at eight; each makes a gunman aim better and take less damage.</summary>
    public static class VeteranRules
    {
        public const int FirstNotchKills = 3;

        public const int SecondNotchKills = 8;

        public const int MaxNotches = 2;

        /// <summary>+10% accuracy per notch, as a multiplier on the base hit chance.</summary>
        public const float AimPerNotch = 0.1f;

        public const float MaxHitChance = 0.97f;

        /// <summary>+10% toughness per notch: incoming damage is divided down.</summary>
        public const float ToughnessPerNotch = 0.1f;

        public const string MsgNotch1 = "{0} cut a notch in his stock";

        public const string MsgNotch2 = "{0} cut a second notch – a true veteran";

        public const string MsgFell = "Veteran {0} fell ({1} notches on the stock)";

        public static readonly string[] Nicknames =
        {
            "One-Eyed Sam", "Dusty Pete", "Quiet Joe", "Lucky Lou", "Two-Bit Hank", "Long Tom",
            "Coyote Bill", "Doc Hollis", "Smiling Jack", "Iron Ned", "Sly Rafael", "Old Mose",
        };

        public const string MsgTooltip = "{0} · notches {1} · kills {2}";

        /// <summary>
        /// 0 to 2 kills give no notch, 3 to 7 give one, and 8 or more give two.
        /// </summary>
        public static int NotchesFor(int kills)
        {
            if (kills >= SecondNotchKills)
            {
                return MaxNotches;
            }
            return kills >= FirstNotchKills ? 1 : 0;
        }

        /// <summary>True when this total of kills earns a new notch.</summary>
        public static bool NewNotch(int kills)
        {
            // Only the exact totals 3 and 8 return true.
            return kills == FirstNotchKills || kills == SecondNotchKills;
        }

        public static float HitChance(float baseChance, int notches)
        {
            // Multiplies the base chance, then caps it: 0.8 with two notches gives 0.96, and 0.9
            // gives 0.97 rather than 1.08.
            return Math.Min(MaxHitChance, baseChance * (1f + AimPerNotch * Clamp(notches)));
        }

        /// <summary>Damage after toughness: round(damage / (1 + 0.1 * notches)), at least 1.</summary>
        public static int DamageTaken(int damage, int notches)
        {
            int n = Clamp(notches);
            // Zero or negative damage, and damage to an unnotched gunman, pass through unchanged.
            if (damage <= 0 || n == 0)
            {
                return damage;
            }
            // 10 with two notches gives 10 / 1.2 = 8.33, so 8; a hit of 1 still lands as 1.
            int hit = (int)Math.Round(damage / (1f + ToughnessPerNotch * n), MidpointRounding.AwayFromZero);
            return Math.Max(1, hit);
        }

        static int Clamp(int notches)
        {
            return Math.Max(0, Math.Min(MaxNotches, notches));
        }

        /// <summary>Deterministic nickname from an id or spawn counter (seed 0 = first in list).</summary>
        public static string NicknameOf(int seed)
        {
            // Reading the 32-bit product as unsigned keeps the index non-negative, negative seeds
            // included. Seed 0 always gives the first name.
            uint h = (uint)(seed * unchecked((int)0x9E3779B1));
            return Nicknames[(int)(h % (uint)Nicknames.Length)];
        }
    }
}
