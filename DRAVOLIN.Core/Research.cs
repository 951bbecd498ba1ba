/*
 * Research forwards names, costs, timings and bonus multipliers to ResearchRules. It adds its own
 * order check and player messages. Owned and ordered techs are passed as byte bitmasks, and Has
 * tests a tech's bit in such a mask. FromBlock converts a ResearchBlock into an OrderVerdict so
 * both paths share MessageKey.
 */
namespace DRAVOLIN.Core
{
    public static class Research
    {
        public static string NameOf(Tech t) => ResearchRules.NameOf(t);
        public static string DescOf(Tech t) => ResearchRules.DescriptionOf(t);
        public static Cost CostOf(Tech t) => ResearchRules.CostOf(t);
        public static float DeliverySeconds(Tech t) => ResearchRules.DeliverySeconds(t);
        public static Era RequiredEra(Tech t) => ResearchRules.RequiredEra(t);
        public static byte Bit(Tech t) => ResearchRules.Bit(t);
        public static bool Has(byte mask, Tech t) => ResearchRules.Has(mask, t);

        public enum OrderVerdict : byte
        {
            Ok, NoTelegraph, NeedsEra, AlreadyOwned, AlreadyOrdered, NoResources, TrainFull
        }

        /// <summary>
        /// The order is owned, ordered, telegraph, then era. A tech already owned reports
        /// AlreadyOwned even without a telegraph. This check never returns NoResources or
        /// TrainFull; those come only through FromBlock.
        /// </summary>
        public static OrderVerdict CanOrder(Tech t, Era era, byte ownedMask, byte orderedMask,
            bool hasTelegraph)
        {
            if (Has(ownedMask, t)) return OrderVerdict.AlreadyOwned;
            if (Has(orderedMask, t)) return OrderVerdict.AlreadyOrdered;
            if (!hasTelegraph) return OrderVerdict.NoTelegraph;
            if (era < RequiredEra(t)) return OrderVerdict.NeedsEra;
            return OrderVerdict.Ok;
        }

        public static float RangeMul(byte mask) => ResearchRules.RangeMul(mask);
        public static float ReloadMul(byte mask) => ResearchRules.ReloadMul(mask);
        public static float DamageTakenMul(byte mask) => ResearchRules.DamageTakenMul(mask);
        public static float GatherMul(byte mask) => ResearchRules.GatherMul(mask);
        public static float SawmillMul(byte mask) => ResearchRules.SawmillMul(mask);
        public static float HouseCostMul(byte mask) => ResearchRules.HouseCostMul(mask);
        public static bool HasMilitia(byte mask) => ResearchRules.HasMilitia(mask);

        /// <summary>
        /// Ok maps to null. The {0} placeholders (era name, shortfall, crates on the way) are
        /// filled by the caller.
        /// </summary>
        public static string MessageKey(OrderVerdict v) => v switch
        {
            OrderVerdict.NoTelegraph => "Build a Telegraph office to order goods from the East",
            OrderVerdict.NeedsEra => "Needs the {0}",
            OrderVerdict.AlreadyOwned => "Already delivered",
            OrderVerdict.AlreadyOrdered => "Already on the way",
            OrderVerdict.NoResources => "Not enough resources – missing {0}",
            OrderVerdict.TrainFull => "The train is full – wait for the crates on the way ({0})",
            _ => null
        };

        /// <summary>
        /// Any ResearchBlock value not listed maps to AlreadyOwned.
        /// </summary>
        public static OrderVerdict FromBlock(ResearchBlock b) => b switch
        {
            ResearchBlock.Ok => OrderVerdict.Ok,
            ResearchBlock.Owned => OrderVerdict.AlreadyOwned,
            ResearchBlock.OnTheWay => OrderVerdict.AlreadyOrdered,
            ResearchBlock.NoTelegraph => OrderVerdict.NoTelegraph,
            ResearchBlock.NeedsEra => OrderVerdict.NeedsEra,
            ResearchBlock.Busy => OrderVerdict.TrainFull,
            ResearchBlock.NoResources => OrderVerdict.NoResources,
            _ => OrderVerdict.AlreadyOwned
        };
    }

    /// <summary>
    /// Carries the block reason, tech, era and missing cost of one research check. IsOk is true
    /// only for ResearchBlock.Ok.
    /// </summary>
    public readonly struct ResearchVerdict
    {
        public readonly ResearchBlock Reason;
        public readonly Tech Tech;
        public readonly Era Era;
        public readonly Cost Missing;

        public ResearchVerdict(ResearchBlock reason, Tech tech, Era era, Cost missing)
        { Reason = reason; Tech = tech; Era = era; Missing = missing; }

        public bool IsOk => Reason == ResearchBlock.Ok;
    }
}
