/*
 * Sets repair rules: when a building may be repaired, when work pauses under fire, and what
 * repairs cost. The cost is half the building's wood and stone price, scaled by the share of hit
 * points restored. Charge bills work in small steps and keeps fractions in caller-owned carries so
 * rounding never loses or gains resources.
 */
using System;

namespace DRAVOLIN.Core
{
    public static class RepairRules
    {
        public const float HpPerSecond = 10f;
        public const float SafeSeconds = 5f;
        public const float EnemyRadius = 15f;
        public const float PriceShare = 0.5f;

        public const string MsgUnderFire = "Repairs wait – the building is under fire";
        public const string MsgNoWood = "Repairs stopped – not enough wood";
        public const string MsgOrdered = "Repairing: {0}";
        public const string MsgNotDamaged = "The building is not damaged";

        /// <summary>
        /// A building at 0 hp counts as destroyed and is not repairable.
        /// </summary>
        public static bool NeedsRepair(int hp, int maxHp) => hp > 0 && hp < maxHp;

        public static bool UnderFire(float secondsSinceHit, bool enemyNear)
            => enemyNear || secondsSinceHit < SafeSeconds;

        /// <summary>
        /// With wood price 100 and hp 40/100, missing is 0.6, f is 0.3 and the cost is 30 wood.
        /// Gold and food are always 0.
        /// </summary>
        public static Cost FullRepairCost(BuildingType type, int hp, int maxHp)
        {
            if (maxHp <= 0 || hp >= maxHp) return new Cost(0, 0, 0, 0);
            float missing = (float)(maxHp - Math.Max(0, hp)) / maxHp;
            float f = missing * PriceShare;
            Cost c = Balance.CostOf(type);
            return new Cost(Ceil(c.Wood * f), Ceil(c.Stone * f), 0, 0);
        }

        /// <summary>
        /// The small epsilon keeps float noise such as 30.00001 from rounding up to 31.
        /// </summary>
        private static int Ceil(float v) => (int)Math.Ceiling(v - 0.0001f);

        /// <summary>
        /// The fractions build up across calls. With wood price 100, maxHp 1000 and 10 hp healed
        /// per call, each call adds 0.5 wood, so 1 wood is charged every second call. The caller
        /// must keep woodCarry and stoneCarry between calls.
        /// </summary>
        public static void Charge(BuildingType type, int maxHp, float healed,
            ref float woodCarry, ref float stoneCarry, out int wood, out int stone)
        {
            wood = stone = 0;
            if (maxHp <= 0 || healed <= 0f) return;

            Cost c = Balance.CostOf(type);
            float f = healed / maxHp * PriceShare;
            woodCarry += c.Wood * f;
            stoneCarry += c.Stone * f;
            wood = (int)woodCarry;
            stone = (int)stoneCarry;
            woodCarry -= wood;
            stoneCarry -= stone;
        }
    }
}
