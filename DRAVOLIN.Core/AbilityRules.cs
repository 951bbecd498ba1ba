namespace DRAVOLIN.Core
{
    // Scout and armored train as one rule shape.
    //
    // Pure: reads an existing Treasury, returns a Cost and a Block reason.  The
    // cooldown is kept by the caller.
    public static class AbilityRules
    {
        /// <summary>
        /// Matches the three slots per team that AbilityCooldowns keeps.
        /// </summary>
        public const int Count = 3;

        public static readonly Cost TrainCost = new Cost(80, 80, 150, 0);
        public const Era TrainEra = Era.Stone;
        public const float TrainCooldown = 300f;
        public const float TrainSeconds = 120f;
        public const int TrainDeputies = 3;

        // The town glass: sending someone out to have a look.
        public static readonly Cost ScoutCost = new Cost(0, 0, 30, 0);
        public const Era ScoutEra = Era.Camp;
        public const float ScoutCooldown = 90f;
        public const float ScoutSeconds = 25f;
        public const float ScoutRadius = 45f;
        // The reach rule: more than this from anything of ours, nobody walks
        // out there.
        public const float ScoutReach = 110f;

        // Messages shown to the player.
        public const string MsgTrainOurs = "Our armored train is at the station – the Gatling holds it for 2 minutes";
        public const string MsgTrainTheirs = "An enemy armored train pulled into the station!";
        public const string MsgTrainLeaves = "The armored train steams off";
        public const string MsgArmScout = "Click where the scout should look (RMB: cancel)";
        public const string MsgScout = "Scout report: the fog lifts there for a while";

        public static Cost CostOf(MarshalAbility a)
        {
            // Anything that is not the train, the retired Barrage included, takes the scout's
            // cost, era and cooldown.
            return a == MarshalAbility.ArmoredTrain ? TrainCost : ScoutCost;
        }
        public static Era EraOf(MarshalAbility a)
        {
            return a == MarshalAbility.ArmoredTrain ? TrainEra : ScoutEra;
        }
        public static float CooldownOf(MarshalAbility a)
        {
            return a == MarshalAbility.ArmoredTrain ? TrainCooldown : ScoutCooldown;
        }
        // Barrage is retired: the id stays so nothing renumbers.
        public static bool Retired(MarshalAbility a) { return a == MarshalAbility.Barrage; }
        // The train arrives by itself; the scout needs a spot.
        public static bool NeedsSpot(MarshalAbility a) { return a != MarshalAbility.ArmoredTrain; }

        public enum Block : byte
        {
            Ok = 0, Cooldown = 1, NeedsEra = 2, NoResources = 3, NoMarshal = 4,
            OutOfReach = 5, NotSeen = 6
        }

        // Reach check for the spot-picked one.  nearestOwnDistance is the
        // distance from the spot to the nearest of our people; the scout rides
        // out from us, so anything farther than ScoutReach is out of reach.
        public static Block CanTarget(MarshalAbility a, float nearestOwnDistance, bool seenNow)
        {
            // Retirement is checked first, so Barrage never reads Ok, even for a spot in reach.
            if (Retired(a)) return Block.NoMarshal;   // retired slot: nobody holds it
            if (a == MarshalAbility.ArmoredTrain) return Block.Ok;
            // Written as a negated "within reach", so a NaN distance also counts as out of reach.
            if (!(nearestOwnDistance <= ScoutReach)) return Block.OutOfReach;
            return Block.Ok;
        }

        public static Block CanUse(MarshalAbility a, Team team, Era era,
            float cooldownLeft, Treasury treasury)
        {
            // The order of these checks decides which single message the player sees: marshal,
            // then era, then cooldown, then silver.
            if (team != Team.Red && team != Team.Blue || Retired(a)) return Block.NoMarshal;
            // Eras compare by enum order, so any later era also passes the gate.
            if (era < EraOf(a)) return Block.NeedsEra;
            if (cooldownLeft > 0f) return Block.Cooldown;
            // A missing treasury reads as "can't afford", not as an error.
            if (treasury == null || !treasury.CanAfford(CostOf(a))) return Block.NoResources;
            return Block.Ok;
        }

        public static string Name(MarshalAbility a)
        {
            return a == MarshalAbility.ArmoredTrain ? "Armored train"
                 : a == MarshalAbility.Barrage ? "Barrage" : "Scout";
        }
        public static string Description(MarshalAbility a)
        {
            return a == MarshalAbility.ArmoredTrain
                ? "An armoured train pulls into the station: a Gatling holds it for 2 minutes, three rifle deputies get off and stay"
                : "A scout rides out from our men: the fog lifts around the spot for a while (up to 110 m from our people)";
        }
        // The era gate's message.
        public static string EraKey(MarshalAbility a)
        {
            return a == MarshalAbility.ArmoredTrain ? "Needs High Noon" : MessageKey(Block.NeedsEra);
        }

        // {0} is the cost or the cooldown time.
        public static string MessageKey(Block b)
        {
            // The caller fills {0}; Ok and any unlisted value give an empty string.
            switch (b)
            {
                case Block.Cooldown: return "Ready again in {0} s";
                case Block.NeedsEra: return "Needs the frontier town";
                case Block.NoResources: return "Costs {0}";
                case Block.NoMarshal: return "Only a marshal can do that";
                case Block.OutOfReach: return "Too far from our people – the scout rides out from our men and buildings";
                case Block.NotSeen: return "The guns need a spotter – only where we can see right now";
                default: return "";
            }
        }
    }
}
