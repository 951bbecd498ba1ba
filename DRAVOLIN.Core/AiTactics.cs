using System;

namespace DRAVOLIN.Core
{
    /// <summary>Knobs only the script opponent reads.</summary>
    public static class AiTactics
    {
        public const float SiegeRadius = 70f;
        public const int SiegeEnemies = 4;

        /// <summary>Defend at home if the free men are at least this times the threat.</summary>
        public const float DefendRatio = 1.1f;
        public const float StrikeRatio = 1.6f;
        public const float WarEconomyRatio = 0.8f;

        public const float LateGoShare = 0.5f;
        public const int MinBlob = 3;

        /// <summary>Hold back while our blob is smaller than this times their army.</summary>
        public const float HoldBackRatio = 0.6f;

        /// <summary>After holding back, come out again once our blob beats this times theirs.</summary>
        public const float MarchAgainRatio = 0.8f;

        /// <summary>A siege this many times our free men is hopeless: hold at home.</summary>
        public const float HopelessRatio = 3f;

        /// <summary>Raid weight multiplier for dollar ground while dollars are short.</summary>
        public const float DollarPointBonus = 3f;

        /// <summary>How many stay home: a base plus more for every human beyond the first.</summary>
        public static int GuardFor(AiPlan plan, int humans)
        {
            // Example: GuardSize 2, GuardPerHuman 1 and three humans give 2 + 1 * 2 = 4. Zero or
            // one human adds nothing.
            return plan.GuardSize + plan.GuardPerHuman * Math.Max(0, humans - 1);
        }

        /// <summary>
        /// Order matters: before the marshals arrive every man rushes; with four or more enemies
        /// near home the choice is defend, hold or break out; only otherwise expand.
        /// </summary>
        public static AiTacticsOrders Decide(in AiPicture p, AiPlan plan)
        {
            AiTacticsOrders o = new AiTacticsOrders { BlobGo = Math.Max(MinBlob, plan.BlobSize) };
            int free = Math.Max(0, p.Gunmen);

            if (!p.MarshalsArrived)
            {
                o.Posture = AiPosture.Rush;
                o.Raiders = free;
                return o;
            }

            if (p.EnemyNearHome >= SiegeEnemies)
            {
                // Under siege: the economy turns to war.
                o.WarEconomy = true;

                // Example: four attackers need 4.4 men, so five free men defend and four do not.
                if (free >= p.EnemyNearHome * DefendRatio)
                {
                    o.Posture = AiPosture.Defend;
                    o.Guard = free;
                    return o;
                }

                // Example: two free men against six attackers is hopeless (6 >= 2 * 3). With no
                // free men every siege lands here.
                if (p.EnemyNearHome >= free * HopelessRatio)
                {
                    // Hopelessly outnumbered: hold at home with every man there is.
                    o.Posture = AiPosture.Hold;
                    o.Guard = free;
                    return o;
                }

                o.Posture = AiPosture.Breakout;
                // Never below MinBlob, even when fewer men are free.
                o.BlobGo = Math.Max(MinBlob, Math.Min(o.BlobGo, free));      // out with every man there is
                return o;
            }

            o.Posture = AiPosture.Expand;
            // Capped at a quarter of the free men: ten free allow at most two guards.
            o.Guard = Math.Min(GuardFor(plan, p.Humans), free / 4);
            // Raiders come only from what is left after the guard and a minimal blob.
            o.Raiders = Math.Min(plan.RaidSquad, Math.Max(0, free - o.Guard - MinBlob));

            // Against their army: a lead is worth ground, a shortage is worth home.
            o.WarEconomy = p.EnemyArmy > 0 && free < p.EnemyArmy * WarEconomyRatio;

            int blob = free - o.Guard;
            // Example: against an army of five the blob needs eight (5 * 1.6). With no enemy
            // points, any blob of MinBlob strikes.
            o.StrikeBase = blob >= MinBlob && (p.EnemyPoints == 0 || blob >= p.EnemyArmy * StrikeRatio);

            // Weaker than their army: hold back instead of fighting in the open.
            o.HoldBack = p.EnemyArmy > 0 && blob < p.EnemyArmy * (p.WasHoldingBack ? MarchAgainRatio : HoldBackRatio);
            return o;
        }

        /// <summary>A dollar-short side counts its own dollar ground heavily enough to chase it.</summary>
        public static float RaidWeight(float weight, bool paysDollars, bool dollarsShort)
        {
            return paysDollars && dollarsShort ? weight * DollarPointBonus : weight;
        }

        /// <summary>The blob leaves once everyone is here, or is due with at least half.</summary>
        public static bool BlobMarches(int gathered, int blobGo, float secondsGathering, AiPlan plan)
        {
            if (gathered >= blobGo)
            {
                return true;
            }

            // Example: blobGo 10 gives 5; blobGo 4 gives 2, raised to MinBlob 3.
            int half = Math.Max(MinBlob, (int)Math.Ceiling(blobGo * LateGoShare));
            return secondsGathering >= plan.GatherSeconds && gathered >= half;
        }

        /// <summary>Down to less than 40% of its march size (at least two).</summary>
        public static bool BlobBroken(int alive, int blobGo)
        {
            // Example: blobGo 10 gives a floor of 4, so three survivors are broken.
            int floor = Math.Max(2, (int)Math.Ceiling(blobGo * 0.4f));
            return alive < floor;
        }

        /// <summary>Lower is better; three defenders or more is not worth a man.</summary>
        public static float RaidScore(float distance, bool enemyHeld, int defenders, float weight)
        {
            // MaxValue sorts such targets after every real one.
            if (defenders >= 3)
            {
                return float.MaxValue;
            }

            float risk = distance + defenders * 80f - (enemyHeld ? 30f : 0f);
            // The floors keep the score positive and avoid dividing by a zero weight.
            return Math.Max(1f, risk) / Math.Max(0.01f, weight);
        }

        /// <summary>What an objective is worth sent as a whole team instead of one man.</summary>
        public static float BlobScore(float distance, float weight)
        {
            return Math.Max(1f, distance) / Math.Max(0.01f, weight);
        }
    }
}
