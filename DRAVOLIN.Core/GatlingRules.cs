using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The team Gatling gun (v1.26 §2): order rules, stats and messages, engine-free so the server can validate
    /// the order and price the unit the same way as the client.
    /// </summary>
    public static class GatlingRules
    {
        public const float TrainSeconds = 35f;
        /// <summary>
        /// MsgPopulation and MsgTooltip both spell out "4 places", so changing this value means
        /// changing that text too.
        /// </summary>
        public const int Population = 4;
        /// <summary>
        /// CanOrder counts queued guns as well as those on the map against this limit.
        /// </summary>
        public const int MaxPerTeam = 1;
        public const Era RequiredEra = Era.Stone;
        public const BuildingType Trainer = BuildingType.SheriffOffice;

        /// <summary>HP – v1.26 §1 balance: 300 (was 260).</summary>
        public const int Health = 300;
        public const float Speed = 3.8f;
        public const float DeploySeconds = 2f;

        // Firing.
        public const float Range = 32f;                  // m
        public const int BurstShots = 10;
        public const float ShotInterval = 0.1f;
        /// <summary>
        /// Ten shots 0.1 s apart give roughly a second of fire before this pause.
        /// </summary>
        public const float BurstCooldown = 2.5f;
        public const int ShotDamage = 9;                 // 10 × 9 = 90 per burst
        public const float GunnerSpreadDegrees = 1.5f;

        public const string Name = "Gatling gun";
        public const string MsgOrdered = Name + " ordered at the sheriff's office";
        public const string MsgReady = "The " + Name + " is ready – RMB drives it, it sets up where it stops";
        public const string MsgNeedsEra = "The " + Name + " needs High Noon";
        public const string MsgLimit = "One Gatling gun per team";
        /// <summary>
        /// The {0}/{1} placeholders are returned unformatted by MessageOf, so callers fill in used
        /// and cap. The same goes for the tooltip's {0}.
        /// </summary>
        public const string MsgPopulation = "Not enough room: the Gatling takes 4 places (population {0}/{1})";
        public const string MsgNoResources = "Not enough resources for the Gatling gun";
        public const string MsgTooltip = "Sweeps enemy men up to {0} m away with bursts – no use against buildings. Takes 4 places.";

        public static readonly Cost Cost = new(100, 60, 120, 0);

        /// <summary>Hit chance for a burst round, linear from close to absolute range.</summary>
        public static float HitChance(float distance)
        {
            if (distance <= 8f) return 0.85f;
            if (distance >= Range) return 0.35f;
            // The chance falls linearly between 8 m and Range. At 20 m it is 0.85 − 0.5 × (12 /
            // 24) = 0.60.
            return 0.85f - 0.5f * ((distance - 8f) / (Range - 8f));
        }

        /// <summary>Order decision, engine-free – shared by the panel and the server's re-check.</summary>
        public static CannonOrder CanOrder(Era era, bool sheriff, int onMap, int queued, int queueCount, int queueMax,
                                           int popUsed, int popCap, Treasury treasury)
        {
            // Checks run in this order and the first failure is the one reported. A full queue,
            // for example, is reported before the team limit or a short treasury.
            if (era < RequiredEra) return CannonOrder.NeedsEra;
            if (!sheriff) return CannonOrder.NeedsSheriff;
            if (queueCount >= queueMax) return CannonOrder.QueueFull;
            // One gun per team: a queued one counts, so two clicks cannot order two.
            if (onMap + queued >= MaxPerTeam) return CannonOrder.LimitReached;
            // 46 used + 4 = 50 fits a cap of 50, but 47 used does not.
            if (popUsed + Population > popCap) return CannonOrder.PopulationFull;
            // A null treasury counts as unable to afford the gun.
            if (treasury == null || !treasury.CanAfford(Cost)) return CannonOrder.NoResources;
            return CannonOrder.Ok;
        }

        /// <summary>The message for an order result, with the Gatling's wording.</summary>
        public static string MessageOf(CannonOrder v) => v switch
        {
            CannonOrder.Ok => MsgOrdered,
            CannonOrder.NeedsEra => MsgNeedsEra,
            CannonOrder.NeedsSheriff => "Build a sheriff's office first – the gun is trained there",
            CannonOrder.LimitReached => MsgLimit,
            CannonOrder.QueueFull => "The sheriff's queue is full",
            CannonOrder.PopulationFull => MsgPopulation,
            _ => MsgNoResources,
        };
    }
}
