/*
 * Works out a team's income per minute from its supplied map points and its buildings, then pays
 * that rate out over time in whole units. The fullest TeamIncome.PerMinute overload adds up each
 * supplied point's rate, adds the sawmill research bonus and the doctrine silver bonus, and adds
 * building income. Upkeep then cuts only the Gold and Food fields as the unit count grows, and the
 * income multiplier scales the result last. IncomeCarry turns that per-minute rate into whole
 * amounts for each slice of elapsed time and keeps the fractions between calls.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    public static class Upkeep
    {
        public const int PopCap = 60;

        /// <summary>
        /// Each unit trims gold and food income by 1.2%; at 50 units the cut reaches MaxCut and
        /// stops growing.
        /// </summary>
        public const float CutPerUnit = 0.012f;

        public const float MaxCut = 0.6f;

        /// <summary>
        /// Returns the share left after upkeep: 20 units give 1 - 0.24 = 0.76, 50 or more give 0.4,
        /// and zero or negative counts give 1.
        /// </summary>
        public static float Mul(int units)
        {
            return 1f - Math.Min(MaxCut, CutPerUnit * Math.Max(0, units));
        }

        /// <summary>
        /// Only Gold and Food are reduced; Wood and Stone pass through unchanged. For example, 100
        /// gold with 20 units becomes 76.
        /// </summary>
        public static Cost Apply(Cost perMinute, int units)
        {
            float m = Mul(units);
            return new Cost(
                perMinute.Wood,
                perMinute.Stone,
                (int)Math.Round(perMinute.Gold * m),
                (int)Math.Round(perMinute.Food * m));
        }

        /// <summary>
        /// Checks room against the fixed cap of 60. A negative count is refused and a slot count
        /// below 1 counts as 1, so with 59 in use one more fits but two do not.
        /// </summary>
        public static bool CanAdd(int used, int slots = 1)
        {
            if (used >= 0)
            {
                return used + Math.Max(1, slots) <= PopCap;
            }
            return false;
        }

        /// <summary>
        /// Same check, but against the era's cap from Population.Cap instead of PopCap.
        /// </summary>
        public static bool CanAdd(int used, Era era, int slots = 1)
        {
            if (used >= 0)
            {
                return used + Math.Max(1, slots) <= Population.Cap(era);
            }
            return false;
        }
    }
    public static class TeamIncome
    {
        /// <summary>
        /// Finds which points link to the team's supply network with SupplyNet.Connected at the
        /// default link range, then goes through the overloads below.
        /// </summary>
        public static Cost PerMinute(
            IReadOnlyList<PointKind> kinds,
            IReadOnlyList<(float X, float Z)> pos,
            IReadOnlyList<Team> owner,
            Team team,
            IEnumerable<BuildingType> buildings,
            int units)
        {
            return PerMinute(
                kinds,
                SupplyNet.Connected(kinds, pos, owner, team, SupplyNet.LinkRange),
                buildings,
                units);
        }

        /// <summary>
        /// Each shorter overload fills in neutral defaults (no research bits, multiplier 1,
        /// Doctrine.None, no bands) and forwards to the next one, ending in the full version.
        /// </summary>
        public static Cost PerMinute(
            IReadOnlyList<PointKind> kinds,
            bool[] supplied,
            IEnumerable<BuildingType> buildings,
            int units)
        {
            return PerMinute(kinds, supplied, buildings, units, 0, 1f);
        }

        public static Cost PerMinute(
            IReadOnlyList<PointKind> kinds,
            bool[] supplied,
            IEnumerable<BuildingType> buildings,
            int units,
            byte techMask,
            float incomeMul)
        {
            return PerMinute(kinds, supplied, buildings, units, techMask, incomeMul, Doctrine.None);
        }

        public static Cost PerMinute(
            IReadOnlyList<PointKind> kinds,
            bool[] supplied,
            IEnumerable<BuildingType> buildings,
            int units,
            byte techMask,
            float incomeMul,
            Doctrine doctrine)
        {
            return PerMinute(kinds, supplied, buildings, units, techMask, incomeMul, doctrine, null);
        }

        public static Cost PerMinute(
            IReadOnlyList<PointKind> kinds,
            bool[] supplied,
            IEnumerable<BuildingType> buildings,
            int units,
            byte techMask,
            float incomeMul,
            Doctrine doctrine,
            IReadOnlyList<PointBand> bands)
        {
            Cost sum = default(Cost);
            int rawWood = 0;
            int rawSilver = 0;

            // Walks only indices that exist in both lists, so the shorter of supplied and kinds
            // limits which points are counted; points that are not supplied add nothing.
            for (int i = 0; i < supplied.Length && i < kinds.Count; i++)
            {
                if (!supplied[i])
                {
                    continue;
                }
                // A point with no band entry, or any point when bands is null, is rated as Middle.
                PointBand band = bands != null && i < bands.Count ? bands[i] : PointBand.Middle;
                var c = TerritoryRules.PerMinute(kinds[i], band);
                // Sawmill wood, and the Stone field of Mine and Lode points (counted here as
                // silver), are tracked apart so that the bonuses below apply only to what those
                // points produce.
                if (kinds[i] == PointKind.Sawmill)
                {
                    rawWood += c.Wood;
                }
                if (kinds[i] == PointKind.Mine || kinds[i] == PointKind.Lode)
                {
                    rawSilver += c.Stone;
                }
                sum = TerritoryRules.Plus(sum, c);
            }

            if (rawWood > 0)
            {
                // Adds the part of the research multiplier above 1: 30 sawmill wood at a
                // multiplier of 1.2 adds round(30 × 0.2) = 6.
                int extra = (int)Math.Round(rawWood * (ResearchRules.SawmillMul(techMask) - 1f));
                sum = TerritoryRules.Plus(sum, new Cost(extra, 0, 0, 0));
            }

            float silverExtra = DoctrineRules.SilverMul(doctrine);
            if (rawSilver > 0 && silverExtra != 1f)
            {
                int extra = (int)Math.Round(rawSilver * (silverExtra - 1f));
                sum = TerritoryRules.Plus(sum, new Cost(0, extra, 0, 0));
            }

            if (buildings != null)
            {
                foreach (BuildingType t in buildings)
                {
                    sum = TerritoryRules.Plus(sum, TerritoryRules.BuildingPerMinute(t));
                }
            }

            // Upkeep runs after building income is added, so it also cuts the gold and food that
            // buildings earn; incomeMul then scales all four fields of the result.
            Cost cost = Upkeep.Apply(sum, units);
            if (incomeMul != 1f)
            {
                return Scale(cost, incomeMul);
            }
            return cost;
        }

        public static Cost Scale(Cost c, float k)
        {
            return new Cost(
                (int)Math.Round(c.Wood * k),
                (int)Math.Round(c.Stone * k),
                (int)Math.Round(c.Gold * k),
                (int)Math.Round(c.Food * k));
        }
    }

    /// <summary>
    /// Keeps fractional income between calls so that rates too small to pay out on each call still
    /// arrive over time. _silver carries the Stone field and _dollars the Gold field.
    /// </summary>
    public sealed class IncomeCarry
    {
        float _wood;

        float _silver;

        float _dollars;

        float _food;

        public Cost Pay(Cost perMinute, float seconds)
        {
            // Zero or negative time pays nothing and leaves the carries untouched.
            if (seconds <= 0f)
            {
                return default(Cost);
            }
            // Holds the elapsed fraction of a minute: 10 wood per minute over 1 second adds about
            // 0.167 to the carry, which pays 1 wood roughly every sixth second.
            float perSecond = seconds / 60f;
            return new Cost(
                Take(ref _wood, perMinute.Wood * perSecond),
                Take(ref _silver, perMinute.Stone * perSecond),
                Take(ref _dollars, perMinute.Gold * perSecond),
                Take(ref _food, perMinute.Food * perSecond));
        }

        public void Reset()
        {
            _wood = _silver = _dollars = _food = 0f;
        }

        static int Take(ref float carry, float add)
        {
            // A zero or negative rate pays nothing and keeps the carry as it is, so negative
            // income is never taken away here.
            if (add <= 0f)
            {
                return 0;
            }
            carry += add;
            // The small epsilon lets a carry that float error left at 0.99999 pay out as 1 instead
            // of waiting another call; the remainder stays in the carry for the next call.
            int whole = (int)(carry + 0.0001f);
            carry -= whole;
            return whole;
        }
    }
}
