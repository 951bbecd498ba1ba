namespace DRAVOLIN.Core {
    /// <summary>
    /// The market buys wood, food and silver for dollars, one lot at a time. Each lot sold lowers the
    /// price by <see cref="DropPerSale"/>, never below <see cref="MinPrice"/>; it climbs back
    /// <see cref="RecoverPerMinute"/> per minute up to full price. Pure: the caller keeps the price.
    /// </summary>
    public static class MarketRules
    {
        /// <summary>Hit points of a market.</summary>
        public const int Health = 450;
        /// <summary>The era a market needs.</summary>
        public const Era RequiredEra = Era.Wood;
        /// <summary>How much the price multiplier drops with each lot sold.</summary>
        public const float DropPerSale = 0.12f;
        /// <summary>The lowest price multiplier.</summary>
        public const float MinPrice = 0.3f;
        /// <summary>How much the price multiplier climbs back per minute.</summary>
        public const float RecoverPerMinute = 0.15f;

        public const string MsgNoMarket = "Build a market first";
        public const string MsgNotEnough = "Not enough to sell {0}";
        public const string MsgSold = "Sold {0} for ${1}";
        public const string MsgSellLine = "{0} → ${1}";
        public const string MsgPanel = "Each sale lowers the price, it climbs back with time";

        /// <summary>A bot only sells while it has fewer dollars than this.</summary>
        public const int AiDollarsBelow = 120;

        /// <summary>The lot one sale takes (one button, fixed lot).</summary>
        public static Cost Lot(MarketGood g) => g switch {
            MarketGood.Wood => new Cost(100, 0, 0, 0), MarketGood.Food => new Cost(0, 0, 0, 100),
            MarketGood.Silver => new Cost(0, 50, 0, 0), _ => throw new System.ArgumentOutOfRangeException(nameof(g)) };
        /// <summary>The payout at full price.</summary>
        public static int FullDollars(MarketGood g) => g switch {
            MarketGood.Wood => 40, MarketGood.Food => 45, MarketGood.Silver => 50,
            _ => throw new System.ArgumentOutOfRangeException(nameof(g)) };

        /// <summary>What one lot pays at the given price, rounded. The price is clamped to
        /// <see cref="MinPrice"/>..1 instead of trusting it.</summary>
        public static int Dollars(MarketGood g, float price)
            => (int)System.Math.Round(FullDollars(g) * Clamp(price), System.MidpointRounding.AwayFromZero);

        /// <summary>The price after one sale: down a step, never below the floor.</summary>
        public static float AfterSale(float price) => System.Math.Max(MinPrice, Clamp(price) - DropPerSale);

        /// <summary>The price after recovery: climbs 0.15 per minute back to 1.</summary>
        public static float Recover(float price, float seconds)
            => System.Math.Min(1f, Clamp(price) + RecoverPerMinute * System.Math.Max(0f, seconds) / 60f);

        /// <summary>Whether a sale is allowed: a market standing, the lot in stock and no round over.</summary>
        public static SaleVerdict Check(bool hasMarket, Treasury purse, MarketGood g, bool matchOver)
        {
            // A finished round wins over every other reason.
            if (matchOver) return SaleVerdict.Over;
            if (!hasMarket) return SaleVerdict.NoMarket;
            if (purse == null || !purse.CanAfford(Lot(g))) return SaleVerdict.NotEnough;
            return SaleVerdict.Ok;
        }

        /// <summary>The commodity's name in text.</summary>
        public static string NameOf(MarketGood g) => g switch {
            MarketGood.Food => "food", MarketGood.Wood => "wood", _ => "silver" };

        /// <summary>A lot's name as the dialog button paints it.</summary>
        public static string LotName(MarketGood g) => g switch {
            MarketGood.Food => "100 food", MarketGood.Wood => "100 wood", _ => "50 silver" };

        /// <summary>A bot's sale: only below <see cref="AiDollarsBelow"/> dollars, the good with the best
        /// price (at least 0.5) whose stock still keeps its reserve after the lot; null for none.</summary>
        public static MarketGood? AiSells(int dollars, int wood, int food, int silver, int silverKept, System.Func<MarketGood, float> price)
        {
            // A null price function means no sale at all.
            if (dollars >= AiDollarsBelow || price == null) return null;
            MarketGood? best = null;
            // The 0.5 start means a good priced under 0.5 is never picked. Because only a lower
            // price is skipped, an equal price later in Goods replaces the earlier pick.
            float bestP = 0.5f;   // never the floor itself
            foreach (var g in Goods) {
                int stock = g switch { MarketGood.Food => food, MarketGood.Wood => wood, _ => silver };
                // Reserve each good must keep after the lot: food 200, wood 250, silver whatever
                // the caller passes.
                int keep = g switch { MarketGood.Food => 200, MarketGood.Wood => 250, _ => silverKept };
                var lot = Lot(g);
                // The lot is taken from the stock as the sum of its Wood, Food and Stone fields.
                // The good is skipped when what remains falls below its reserve.
                if (stock - (lot.Wood + lot.Food + lot.Stone) < keep) continue;
                float p = price(g);
                if (p < bestP) continue;
                bestP = p;
                best = g;
            }
            return best;
        }

        /// <summary>Clamps a price to <see cref="MinPrice"/>..1.</summary>
        private static float Clamp(float p) => p < MinPrice ? MinPrice : p > 1f ? 1f : p;

        public static readonly Cost BuildCost = new Cost(150, 30, 0, 0);

        /// <summary>All goods, in the order a bot considers them.</summary>
        public static readonly MarketGood[] Goods = { MarketGood.Wood, MarketGood.Food, MarketGood.Silver };
    }
}
