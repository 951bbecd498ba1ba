using System;

namespace DRAVOLIN.Core
{
    /// <summary>Upgrades ordered by telegraph and delivered by train.</summary>
    public enum Tech : byte
    {
        /// <summary>+15 % range of all guns.</summary>
        Cartridges = 0,
        /// <summary>−30 % reload time, −15 % cooldown of NPC gunmen.</summary>
        QuickLoaders = 1,
        /// <summary>−15 % of damage taken by gunmen and doctors.</summary>
        LeatherVests = 2,
        /// <summary>+25 % wood per trip at all your sawmills.</summary>
        SteelTools = 3,
        /// <summary>−30 % house cost.</summary>
        MailOrderHomes = 4,
        /// <summary>Every lode, ranch, station and town quarter you hold raises an armed townsman.</summary>
        TownMilitia = 5
    }

    /// <summary>Rules of the Telegraph office and the upgrades ordered through it.</summary>
    public static class ResearchRules
    {
        /// <summary>
        /// Must equal the number of Tech values. IsValid and CountOf look only at bits below it,
        /// and since the mask is a byte it cannot pass 8.
        /// </summary>
        public const int Count = 6;
        public const BuildingType Building = BuildingType.Telegraph;
        public const int TelegraphHealth = 400;
        /// <summary>
        /// Matches EraRules.IsAvailable, which also allows the Telegraph from the Wood age.
        /// </summary>
        public const Era TelegraphEra = Era.Wood; // built from the Wood age
        /// <summary>
        /// Check compares the number of bits set in onTheWay against this.
        /// </summary>
        public const int MaxOnTheWay = 2;          // at most 2 crates on the train

        // --- Costs ---
        public static readonly Cost TelegraphCost = new Cost(60, 0, 40, 0);
        public const int TownMilitiaSilver = 80;

        // --- Effects ---
        public const float CartridgesRange = 1.15f;       // +15 % gun range
        public const float QuickLoadersReload = 0.7f;     // −30 % reload time
        public const float QuickLoadersNpcCooldown = 0.85f; // −15 % cooldown of NPC gunmen
        public const float VestsDamageTaken = 0.85f;      // gunmen and doctors take 15 % less damage
        public const float SteelToolsGather = 1.25f;      // +25 % per gathering trip
        // --- Sawmill ---
        public const float SawmillWoodMul = 1.25f;        // +25 % wood at the sawmill
        public const float MailOrderHouseCost = 0.7f;     // −30 % house cost
        // --- AI ---
        public const int AiMilitiaPoints = 2;             // points the AI must hold before it orders the town militia first

        // --- Messages ---
        public const string MsgNoResources = "Not enough resources – missing {0}";
        /// <summary>
        /// MessageKey also returns this text for ResearchBlock.Unknown.
        /// </summary>
        public const string MsgOwned = "Already delivered";
        public const string MsgOnTheWay = "Already on the way";
        public const string MsgNoTelegraph = "Build a Telegraph office to order goods from the East";
        public const string MsgNeedsEra = "Needs the {0}";
        public const string MsgBusy = "The train is full – wait for the crates on the way ({0})";
        public const string MsgOrdered = "Ordered by telegraph: {0} – the train brings it in about {1} s";
        public const string MsgDelivered = "{0} delivered – the whole team benefits";
        public const string MsgLost = "The crate with {0} was lost";
        public const string MsgEnemyGot = "{0} got {1}";
        public const string MsgShipmentOurs = "The {0} shipment is at the station – a wagon brings it home";
        public const string MsgShipmentTheirs = "An enemy shipment ({0}) reached the station – raid the wagon!";

        public static bool IsValid(Tech t) => (byte)t < Count;

        /// <summary>Bit in the research mask; 0 for an invalid Tech.</summary>
        public static byte Bit(Tech t) => IsValid(t) ? (byte)(1 << (byte)t) : (byte)0;

        /// <summary>
        /// An invalid Tech has bit 0, so Has is false for it, and With and Without leave the mask
        /// unchanged.
        /// </summary>
        public static bool Has(byte mask, Tech t) => (mask & Bit(t)) != 0;
        public static byte With(byte mask, Tech t) => (byte)(mask | Bit(t));
        public static byte Without(byte mask, Tech t) => (byte)(mask & ~Bit(t));

        public static int CountOf(byte mask)
        {
            int n = 0;
            // Bits at Count and above are ignored, so a mask of 0xFF counts 6.
            for (int i = 0; i < Count; i++) if ((mask & (1 << i)) != 0) n++;
            return n;
        }

        public static Cost CostOf(Tech t)
        {
            switch (t)
            {
                case Tech.Cartridges: return new Cost(0, 60, 0);
                case Tech.QuickLoaders: return new Cost(0, 120, 0);
                // Leather vests reuse the militia price, so changing TownMilitiaSilver reprices
                // both.
                case Tech.LeatherVests: return new Cost(0, TownMilitiaSilver, 0);
                case Tech.SteelTools: return new Cost(0, 40, 0);
                case Tech.MailOrderHomes: return new Cost(0, 50, 0);
                case Tech.TownMilitia: return new Cost(0, TownMilitiaSilver, 0);
                // Check tests IsValid before calling this, so its refusals never reach the throw.
                default: throw new ArgumentOutOfRangeException(nameof(t));
            }
        }

        /// <summary>Seconds until the train delivers the order.</summary>
        public static float DeliverySeconds(Tech t)
        {
            switch (t)
            {
                case Tech.Cartridges: return 90f;
                case Tech.QuickLoaders: return 120f;
                case Tech.LeatherVests: return 80f;
                case Tech.SteelTools: return 60f;
                case Tech.MailOrderHomes: return 70f;
                case Tech.TownMilitia: return 75f;
                default: throw new ArgumentOutOfRangeException(nameof(t));
            }
        }

        /// <summary>Minimum era for the order (speed loaders need the Stone age).</summary>
        public static Era RequiredEra(Tech t) => t == Tech.QuickLoaders ? Era.Stone : Era.Wood;

        // --- Multipliers for a team's research mask ---

        public static float RangeMul(byte mask) => Has(mask, Tech.Cartridges) ? CartridgesRange : 1f;
        /// <summary>
        /// Speed loaders drive two multipliers: the reload time here and the NPC cooldown below.
        /// </summary>
        public static float ReloadMul(byte mask) => Has(mask, Tech.QuickLoaders) ? QuickLoadersReload : 1f;
        public static float NpcCooldownMul(byte mask) => Has(mask, Tech.QuickLoaders) ? QuickLoadersNpcCooldown : 1f;
        public static float DamageTakenMul(byte mask) => Has(mask, Tech.LeatherVests) ? VestsDamageTaken : 1f;
        public static float GatherMul(byte mask) => Has(mask, Tech.SteelTools) ? SteelToolsGather : 1f;
        /// <summary>
        /// Steel tools drive both GatherMul and SawmillMul, which are both 1.25.
        /// </summary>
        public static float SawmillMul(byte mask) => Has(mask, Tech.SteelTools) ? SawmillWoodMul : 1f;
        public static bool HasMilitia(byte mask) => Has(mask, Tech.TownMilitia);
        public static float HouseCostMul(byte mask) => Has(mask, Tech.MailOrderHomes) ? MailOrderHouseCost : 1f;

        /// <summary>Damage after the vests, at least 1 (a hit always bites).</summary>
        public static int DamageTaken(int damage, byte mask)
        {
            // Zero or negative damage is returned unchanged, so it is not raised to the minimum of
            // 1.
            if (damage <= 0) return damage;
            // 10 × 0.85 = 8.5 rounds to 9, and 2 × 0.85 = 1.7 rounds to 2. The floor of 1 means a
            // positive hit is never reduced to nothing.
            return Math.Max(1, RoundHalfUp(damage * DamageTakenMul(mask)));
        }

        /// <summary>Amount gathered in one trip with the steel tools.</summary>
        public static int Gather(int perTrip, byte mask)
            => perTrip <= 0 ? perTrip : RoundHalfUp(perTrip * GatherMul(mask));

        /// <summary>House cost with the research.</summary>
        public static Cost BuildCost(BuildingType type, byte mask)
        {
            Cost c = Balance.CostOf(type);
            if (type != BuildingType.House) return c;
            float m = HouseCostMul(mask);
            // Only houses are scaled, and each resource is rounded on its own: 25 × 0.7 = 17.5
            // becomes 18. At a multiplier of exactly 1 the cost from Balance is returned as is.
            return m == 1f ? c : new Cost(RoundHalfUp(c.Wood * m), RoundHalfUp(c.Stone * m), RoundHalfUp(c.Gold * m), RoundHalfUp(c.Food * m));
        }

        /// <summary>
        /// The small nudge makes a product meant to be exactly .5, but stored in float just below
        /// it, still round up. Floor is used, so only non-negative input rounds as described; both
        /// callers pass only positive values.
        /// </summary>
        private static int RoundHalfUp(float v) => (int)Math.Floor(v + 0.5f + 1e-4f);

        /// <summary>Order in which the AI buys upgrades.</summary>
        static readonly Tech[] AiOrder = { Tech.Cartridges, Tech.LeatherVests, Tech.TownMilitia, Tech.QuickLoaders, Tech.MailOrderHomes, Tech.SteelTools };

        public static ResearchVerdict Check(Tech t, Era era, bool hasTelegraph, byte owned, byte onTheWay, Treasury treasury)
        {
            // Tested first because CostOf and DeliverySeconds throw for an unknown Tech. The
            // verdict then carries Camp and a default cost.
            if (!IsValid(t))
                return new ResearchVerdict(ResearchBlock.Unknown, t, Era.Camp, default);
            Era req = RequiredEra(t);
            Cost cost = CostOf(t);
            Cost none = new Cost(0, 0, 0, 0);

            // The order of the checks decides which single reason the player sees. Owned comes
            // before on the way, then telegraph, Age and train space, and the treasury is checked
            // last. Every early refusal reports a zero missing cost.
            if (Has(owned, t)) return new ResearchVerdict(ResearchBlock.Owned, t, req, none);
            if (Has(onTheWay, t)) return new ResearchVerdict(ResearchBlock.OnTheWay, t, req, none);
            if (!hasTelegraph) return new ResearchVerdict(ResearchBlock.NoTelegraph, t, req, none);
            if (era < req) return new ResearchVerdict(ResearchBlock.NeedsEra, t, req, none);
            if (CountOf(onTheWay) >= MaxOnTheWay) return new ResearchVerdict(ResearchBlock.Busy, t, req, none);

            // Ok only when nothing is missing. Otherwise the verdict carries the shortfall for the
            // MsgNoResources text.
            Cost missing = Population.MissingFor(cost, treasury);
            return new ResearchVerdict(missing.IsZero ? ResearchBlock.Ok : ResearchBlock.NoResources, t, req, missing);
        }

        /// <summary>The opponent's order – militia first once it holds enough points, else in the AI order.</summary>
        public static Tech? NextForAi(Era era, byte owned, byte onTheWay, int militiaPointsHeld = 0)
        {
            // Once the AI holds at least AiMilitiaPoints (2), the militia jumps ahead of AiOrder.
            // Orderable ignores the telegraph, the train limit and the treasury, so Check can
            // still refuse the returned Tech.
            if (militiaPointsHeld >= AiMilitiaPoints && Orderable(Tech.TownMilitia, era, owned, onTheWay))
                return Tech.TownMilitia;
            foreach (Tech t in AiOrder)
                if (Orderable(t, era, owned, onTheWay)) return t;
            // Null when every Tech is owned, on the way, or needs a later Age.
            return null;
        }

        private static bool Orderable(Tech t, Era era, byte owned, byte onTheWay)
            => !Has(owned, t) && !Has(onTheWay, t) && era >= RequiredEra(t);

        /// <summary>English titles and descriptions for the player.</summary>
        public static string NameOf(Tech t) => t switch
        {
            Tech.Cartridges => "Factory cartridges",
            Tech.QuickLoaders => "Speed loaders",
            Tech.LeatherVests => "Leather vests",
            Tech.SteelTools => "Steel saw blades",
            Tech.MailOrderHomes => "Mail-order homes",
            Tech.TownMilitia => "Town militia",
            _ => t.ToString()
        };

        public static string DescriptionOf(Tech t) => t switch
        {
            Tech.Cartridges => "+15 % range of all the team's guns",
            Tech.QuickLoaders => "−30 % reload time, deputies fire faster",
            Tech.LeatherVests => "Gunmen and doctors take 15 % less damage",
            Tech.SteelTools => "+25 % wood from your sawmills",
            Tech.MailOrderHomes => "Houses cost 30 % less",
            Tech.TownMilitia => "Every lode, ranch, station and town quarter you hold raises an armed townsman",
            _ => ""
        };

        /// <summary>Message for a refusal, or null when the order can go ahead.</summary>
        public static string MessageKey(in ResearchVerdict v) => v.Reason switch
        {
            ResearchBlock.Owned => MsgOwned,
            ResearchBlock.OnTheWay => MsgOnTheWay,
            ResearchBlock.NoTelegraph => MsgNoTelegraph,
            ResearchBlock.NeedsEra => MsgNeedsEra,
            ResearchBlock.Busy => MsgBusy,
            ResearchBlock.NoResources => MsgNoResources,
            ResearchBlock.Unknown => MsgOwned,
            _ => null
        };
    }
}
