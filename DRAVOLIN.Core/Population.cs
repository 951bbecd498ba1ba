/*
 * Decides whether one recruit may be hired and explains why not. HireCheck runs its checks in a
 * fixed order: era, trainer building, queue length, population room, then resources. It returns a
 * HireVerdict holding the first check that failed, along with the cap and any shortfall.
 * MessageKey turns that verdict into a format string. SlotsOf gives the population places each
 * unit kind takes, and the era alone decides the cap.
 */
using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Describes the result of one hire check. Missing can be non-zero only when Reason is
    /// NoResources, because every earlier block leaves it at zero.
    /// </summary>
    public readonly struct HireVerdict
    {
        public readonly HireBlock Reason;
        public readonly RecruitKind Kind;
        public readonly BuildingType? Building;
        public readonly Era Era;
        public readonly Cost Missing;
        /// <summary>
        /// Used and Cap are copied from the check so the caller can fill "{0}/{1}" in the
        /// population messages.
        /// </summary>
        public readonly int Used, Cap;

        public HireVerdict(HireBlock reason, RecruitKind kind, BuildingType? building,
            Era era, Cost missing, int used, int cap)
        { Reason = reason; Kind = kind; Building = building; Era = era; Missing = missing; Used = used; Cap = cap; }

        public bool IsOk => Reason == HireBlock.Ok;
    }

    public static class Population
    {
        public const int CampCap = 25;
        public const int WoodCap = 45;
        public const int StoneCap = 60;

        public const int PerHouse = 0;
        public const int MaxHouses = 12;
        public const string MsgHouseLimit = "At most {0} houses – the town has no more room";

        /// <summary>
        /// Equal to StoneCap. MessageKey compares against it to tell "maximum reached" apart from
        /// "the next age makes room".
        /// </summary>
        public const int MaxCap = 60;

        public const int ShotgunnerSlots = 3;
        public const int RiflemanSlots = 2;

        public const string MsgPopulation = "Population {0}/{1}";
        public const string MsgFullBuildHouse = "Population {0}/{1} – build a house";
        public const string MsgFullMax = "Population {0}/{1} – maximum reached";
        public const string MsgFullNextAge = "Population {0}/{1} – the next age makes room for more men";
        public const string MsgTakesPlaces = "takes {0} places";
        public const string MsgQueueFull = "Queue is full ({0}/{1})";
        public const string MsgNoResources = "Not enough resources – missing {0}";
        public const string MsgEraShotgunner = "Shotgunners are trained at the Cantina (Frontier town)";
        public const string MsgEraRifle = "Rifle deputies are trained at the Sheriff's office (Fort)";
        public const string MsgEraDoctor = "Doctors are trained at the Doctor's office (Frontier town)";
        public const string MsgBuildSaloon = "Build a Saloon to hire pistoleros";
        public const string MsgBuildCantina = "Build a Cantina to hire shotgunners";
        public const string MsgBuildSheriff = "Build a Sheriff's office to hire rifle deputies";
        public const string MsgBuildDoctor = "Build a Doctor's office to hire doctors";

        /// <summary>
        /// A shotgunner takes 3 places. With 23 of 25 used in the camp era it is blocked
        /// (23+3=26&gt;25), while a one-place recruit still fits.
        /// </summary>
        public static int SlotsOf(RecruitKind kind) => kind switch
        {
            RecruitKind.ShotgunMexican => ShotgunnerSlots,
            RecruitKind.RifleDeputy => RiflemanSlots,
            _ => 1
        };

        public static int SlotsOf(GunmanKind kind) => SlotsOf(Roster.ToRecruit(kind));

        /// <summary>
        /// Siege units cost more room: a cannon takes 5 places and a gatling takes 4. Any kind not
        /// listed takes 1.
        /// </summary>
        public static int SlotsOf(ProductionKind kind) => kind switch
        {
            ProductionKind.Shotgunner => ShotgunnerSlots,
            ProductionKind.Rifleman => RiflemanSlots,
            ProductionKind.Cannon => 5,
            ProductionKind.Gatling => 4,
            _ => 1
        };

        /// <summary>
        /// Any era other than Stone or Wood falls to the camp cap of 25.
        /// </summary>
        public static int CoreCap(Era era) => era switch
        {
            Era.Stone => StoneCap,
            Era.Wood => WoodCap,
            _ => CampCap
        };

        public static int Cap(Era era) => CoreCap(era);
        public static int Cap(Era era, int houses) => Cap(era);

        /// <summary>
        /// Always false in the final era. Otherwise it is true only when the next era's cap is
        /// strictly larger.
        /// </summary>
        public static bool NextAgeRaisesCap(Era era)
            => !EraRules.IsFinal(era) && Cap(EraRules.Next(era)) > Cap(era);

        public static int HousesFor(Era era, int cap) => 0;

        public static bool HouseHelps(Era era, int houses) => false;

        /// <summary>
        /// The first failing check wins. A recruit that is both too early and missing its building
        /// reports NeedsEra. The treasury is examined only after all other checks pass. An invalid
        /// kind throws instead of returning a verdict.
        /// </summary>
        public static HireVerdict HireCheck(RecruitKind kind, Era era, int used, int houses,
            bool trainerBuilt, int queueCount, Treasury treasury)
        {
            if (!Roster.IsValid(kind))
                throw new ArgumentOutOfRangeException(nameof(kind));

            BuildingType? building = Roster.TrainerOf(kind);
            Era required = Roster.RequiredEra(kind);
            int cap = Cap(era, houses);

            HireBlock reason;
            Cost missing = new Cost(0, 0, 0, 0);
            // Population uses strict "greater than": with used 24, cap 25 and a one-place recruit,
            // 25 > 25 is false and hiring proceeds.
            if (era < required) reason = HireBlock.NeedsEra;
            else if (building.HasValue && !trainerBuilt) reason = HireBlock.NeedsBuilding;
            else if (queueCount >= ProductionRules.MaxQueue) reason = HireBlock.QueueFull;
            else if (used + SlotsOf(kind) > cap) reason = HireBlock.PopulationFull;
            else
            {
                missing = MissingFor(Roster.StatsOf(kind).Cost, treasury);
                reason = IsZero(missing) ? HireBlock.Ok : HireBlock.NoResources;
            }
            return new HireVerdict(reason, kind, building, required, missing, used, cap);
        }

        /// <summary>
        /// Gives the per-resource shortfall, never negative. With wood cost 50 and 30 in the
        /// treasury, 20 wood is missing. A null treasury counts the whole cost as missing.
        /// </summary>
        public static Cost MissingFor(Cost cost, Treasury treasury)
        {
            if (treasury == null) return cost;
            return new Cost(
                Math.Max(0, cost.Wood - treasury.Wood),
                Math.Max(0, cost.Stone - treasury.Stone),
                Math.Max(0, cost.Gold - treasury.Gold),
                Math.Max(0, cost.Food - treasury.Food));
        }

        public static bool IsZero(Cost c) => c.IsZero;

        /// <summary>
        /// Returns null for Ok. Under NeedsEra, any kind other than shotgunner or rifle deputy gets
        /// the doctor text. Under NeedsBuilding, any kind not listed gets the saloon text.
        /// </summary>
        public static string MessageKey(in HireVerdict v) => v.Reason switch
        {
            HireBlock.PopulationFull => v.Cap >= MaxCap ? MsgFullMax : MsgFullNextAge,
            HireBlock.QueueFull => MsgQueueFull,
            HireBlock.NoResources => MsgNoResources,
            HireBlock.NeedsEra => v.Kind switch
            {
                RecruitKind.ShotgunMexican => MsgEraShotgunner,
                RecruitKind.RifleDeputy => MsgEraRifle,
                _ => MsgEraDoctor
            },
            HireBlock.NeedsBuilding => v.Kind switch
            {
                RecruitKind.ShotgunMexican => MsgBuildCantina,
                RecruitKind.RifleDeputy => MsgBuildSheriff,
                RecruitKind.Doctor => MsgBuildDoctor,
                _ => MsgBuildSaloon
            },
            _ => null
        };
    }
}
