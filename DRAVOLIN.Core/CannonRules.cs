using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Siege artillery: the field gun the sheriff's office trains. It shells buildings within its
    /// range, drives where it is sent and unlimbers where it stops. All constants in one place.
    /// </summary>
    public static class CannonRules
    {
        // The cannon costs:
        // 120 Silver + 80 Gold + 150 Wood.
        public static readonly Cost Cost = new Cost(120, 80, 150, 0);

        /// <summary>Seconds the sheriff's office spends training the gun.</summary>
        public const float TrainSeconds = 40;
        /// <summary>Population one loaned gun occupies: two gunners plus 3 for shell bearers, mule and limber.</summary>
        public const int Population = 5;
        /// <summary>At most this many field guns per team on the map (ordered or driven, alive or wrecked).</summary>
        public const int MaxPerTeam = 2;
        public const Era RequiredEra = Era.Stone;             // the fort
        public const BuildingType Trainer = BuildingType.SheriffOffice;
        public const int Health = 350;
        /// <summary>Share of a bullet's damage that a cart or cannon takes.</summary>
        public const float BulletShare = 0.5f;
        public const float Speed = 3.5f;                      // the mules haul the gun
        public const float DeploySeconds = 3;                 // the limber sits a few seconds at the spot
        public const float Range = 45;                        // metres the gun reaches around itself
        public const float MinRange = 8;                      // closer than this you are the target
        public const float ReloadSeconds = 8;
        public const float ShellSpeed = 30;                   // the shell's ground speed
        public const int BuildingDamage = 120;                // own buildings, direct hit
        public const int PersonDamage = 30;                   // people, direct hit
        public const float SplashRadius = 3f;                 // men this close to a hit are thrown about
        // The impact spot is the aim with a step each way: the gunners eyeball it from a lurching cart.
        public const float Scatter = 1.2f;

        // Announcements and the tooltip's wording, short so they fit the message strip
        public const string Name = "Field gun";
        public const string MsgOrdered = "Field gun ordered at the sheriff's office";
        public const string MsgReady = "The field gun is ready – RMB drives it, it unlimbers where it stops";
        public const string MsgNeedsEra = "The field gun needs the fort";
        public const string MsgNeedsSheriff = "Build a sheriff's office first – the gun is trained there";
        /// <summary>
        /// The limit and the five places are written into these texts, not formatted in, so keep
        /// them in step with MaxPerTeam and Population.
        /// </summary>
        public const string MsgLimit = "At most 2 field guns per team";
        public const string MsgQueueFull = "The sheriff's queue is full";
        public const string MsgPopulation = "Not enough room: the gun takes 5 places (population {0}/{1})";
        public const string MsgNoResources = "Not enough resources for the field gun";
        public const string MsgTooltip = "Shells buildings up to {0} m away (not under {1} m); unlimbers where it stops. Takes 5 places.";
        public const string MsgOutOfRange = "Out of the gun's range – it drives closer";
        public const string MsgHeard = "Cannon fire!";

        /// <summary>
        /// The checks run in this order, and the first one that fails decides the verdict. A null
        /// treasury reads as not enough resources.
        /// </summary>
        public static CannonOrder CanOrder(Era era, bool sheriff, int onMap, int queued,
            int queueCount, int queueMax, int popUsed, int popCap, Treasury treasury)
        {
            if (era < RequiredEra) return CannonOrder.NeedsEra;
            if (!sheriff) return CannonOrder.NeedsSheriff;
            // Queued guns count toward the limit, so two in the queue block a third order even
            // with none on the map.
            if (onMap + queued >= MaxPerTeam) return CannonOrder.LimitReached;
            if (queueCount >= queueMax) return CannonOrder.QueueFull;
            // For example, with 96 of 100 places used the order is refused, because 96 + 5 is over
            // 100. With 95 used it fits exactly.
            if (popUsed + Population > popCap) return CannonOrder.PopulationFull;
            return treasury != null && treasury.CanAfford(Cost) ? CannonOrder.Ok : CannonOrder.NoResources;
        }

        /// <summary>The gun shells where its aim is; ranges too close to aim at are out.</summary>
        public static bool InRange(float distance) => distance >= MinRange && distance <= Range;

        /// <summary>Shell damage at this distance from the impact: full at the centre, half at the rim.</summary>
        public static int SplashDamage(float distance)
        {
            if (distance > SplashRadius || distance < 0) return 0;
            float falloff = 1f - 0.5f * (distance / SplashRadius);
            return Math.Max(1, (int)Math.Round(ShellSpeed * falloff, MidpointRounding.AwayFromZero));
        }

        /// <summary>A bullet at a cart or cannon does its bullet share of the damage, at least one point.</summary>
        public static int BulletDamage(int amount)
        {
            // Zero and negative amounts pass through unchanged. For example, 1 stays 1 because 0.5
            // rounds away from zero, and 25 becomes 13.
            return amount > 0 ? Math.Max(1, (int)Math.Round(amount * BulletShare, MidpointRounding.AwayFromZero)) : amount;
        }

        /// <summary>The shell's flight time from the gun's own speed and range; floor 0.4 s (near shots).</summary>
        public static float FlightSeconds(float distance)
        {
            // For example, 45 m takes 1.5 s. Anything under 12 m takes the 0.4 s floor.
            return Math.Max(0.4f, distance / ShellSpeed);
        }

        /// <summary>The shell arcs over: apex height at the middle of the flight (never flat at short range).</summary>
        public static float ArcHeight(float distance, float t01)
        {
            // The term 4t(1-t) peaks at 1 when t01 is 0.5. The apex is a quarter of the distance
            // but never under 4, so 40 m peaks at 10 and 10 m peaks at 4.
            return Math.Max(4f, distance * 0.25f) * 4f * t01 * (1f - t01);
        }

        /// <summary>Direct hits a wall needs: 120 a shell, so 350 HP is three of them to a wooden wall.</summary>
        public static int ShellsFor(int health)
        {
            // This is integer ceiling division. 350 gives (350+119)/120 = 3, 240 gives exactly 2,
            // and 0 gives 0.
            return (health + BuildingDamage - 1) / BuildingDamage;
        }

        /// <summary>
        /// Any verdict not listed, NoResources included, falls to the resources message.
        /// </summary>
        public static string MessageOf(CannonOrder v)
        {
            switch (v)
            {
                case CannonOrder.Ok: return MsgOrdered;
                case CannonOrder.NeedsEra: return MsgNeedsEra;
                case CannonOrder.NeedsSheriff: return MsgNeedsSheriff;
                case CannonOrder.LimitReached: return MsgLimit;
                case CannonOrder.QueueFull: return MsgQueueFull;
                case CannonOrder.PopulationFull: return MsgPopulation;
                default: return MsgNoResources;
            }
        }
    }
}
