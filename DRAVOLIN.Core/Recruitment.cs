using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>Recruitable unit classes.</summary>
    public enum RecruitKind : byte
    {
        /// <summary>
        /// IsValid treats Doctor as the last value, so the numbering must stay contiguous and new
        /// classes must come after it.
        /// </summary>
        Settler = 0,
        /// <summary>Saloon, from the Camp age – the all-round gunman.</summary>
        Pistolero = 1,
        /// <summary>Cantina, Wood age – heavy damage at close range.</summary>
        ShotgunMexican = 2,
        /// <summary>Sheriff's office, Stone age – long range.</summary>
        RifleDeputy = 3,
        /// <summary>Doctor's office, Wood age – carries no damage.</summary>
        Doctor = 4
    }

    /// <summary>Cost, training time and combat stats of one recruitable class.</summary>
    public readonly struct RecruitStats
    {
        public readonly Cost Cost;
        public readonly float TrainSeconds;
        public readonly int Health;
        public readonly int Damage;
        public readonly float Range;
        public readonly float Cooldown;
        public readonly WeaponKind Weapon;

        public RecruitStats(Cost cost, float trainSeconds, int health, int damage, float range, float cooldown, WeaponKind weapon)
        {
            Cost = cost;
            TrainSeconds = trainSeconds;
            Health = health;
            Damage = damage;
            Range = range;
            Cooldown = cooldown;
            Weapon = weapon;
        }

        /// <summary>
        /// A zero cooldown (settler, doctor) gives 0 instead of a division by zero. Pistolero: 18 /
        /// 1.0 = 18 per second; rifle deputy: 38 / 2.0 = 19.
        /// </summary>
        public float DamagePerSecond => Cooldown > 0f ? Damage / Cooldown : 0f;
    }

    /// <summary>The recruitment roster – stats, trainers and ages of each class.</summary>
    public static class Roster
    {
        /// <summary>Health of a standard unit and of a shotgunner.</summary>
        public const int UnitHealth = 100;
        /// <summary>
        /// Shotgunners get one and a half times the standard health.
        /// </summary>
        public const int ShotgunnerHealth = 150;

        /// <summary>Silver costs of the shotgunner and the rifleman.</summary>
        public const int ShotgunnerSilver = 40;
        /// <summary>
        /// These silver figures go in the second Cost field (Stone), which is the one NeedsSilver
        /// and the income code read as silver.
        /// </summary>
        public const int RiflemanSilver = 50;

        /// <summary>
        /// Settler and doctor have zero damage, range and cooldown, so their Revolver never deals
        /// damage and DamagePerSecond is 0.
        /// </summary>
        public static readonly RecruitStats Settler =
            new RecruitStats(Balance.PeasantCost, 8f, Balance.PeasantHealth, 0, 0f, 0f, WeaponKind.Revolver);

        /// <summary>
        /// Cost fields are wood, silver, dollars, food. The pistolero needs no silver: 55 dollars
        /// and 30 food.
        /// </summary>
        public static readonly RecruitStats Pistolero =
            new RecruitStats(new Cost(0, 0, 55, 30), 12f, UnitHealth, 18, 14f, 1.0f, WeaponKind.Revolver);

        public static readonly RecruitStats ShotgunMexican =
            new RecruitStats(new Cost(0, ShotgunnerSilver, 45, 40), 15f, ShotgunnerHealth, 40, 9f, 1.8f, WeaponKind.Shotgun);

        public static readonly RecruitStats RifleDeputy =
            new RecruitStats(new Cost(0, RiflemanSilver, 50, 40), 18f, UnitHealth, 38, 24f, 2.0f, WeaponKind.Rifle);

        public static readonly RecruitStats Doctor =
            new RecruitStats(new Cost(0, 0, 60, 30), 15f, UnitHealth, 0, 0f, 0f, WeaponKind.Revolver);

        /// <summary>Every class the player can order, in menu order.</summary>
        public static readonly RecruitKind[] All = { RecruitKind.Settler, RecruitKind.Pistolero, RecruitKind.ShotgunMexican, RecruitKind.RifleDeputy, RecruitKind.Doctor };

        /// <summary>
        /// This bound depends on Doctor being the highest value.
        /// </summary>
        public static bool IsValid(RecruitKind kind) => (byte)kind <= (byte)RecruitKind.Doctor;

        /// <summary>
        /// Unknown values throw; guard with IsValid when the value may be out of range.
        /// </summary>
        public static RecruitStats StatsOf(RecruitKind kind) => kind switch
        {
            RecruitKind.Settler => Settler,
            RecruitKind.Pistolero => Pistolero,
            RecruitKind.ShotgunMexican => ShotgunMexican,
            RecruitKind.RifleDeputy => RifleDeputy,
            RecruitKind.Doctor => Doctor,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

        /// <summary>The three gunmen as recruits – the roster is the single cost table.</summary>
        public static RecruitStats StatsOf(GunmanKind kind) => StatsOf(ToRecruit(kind));

        /// <summary>
        /// Every value except shotgunner and rifle deputy maps to Pistolero.
        /// </summary>
        public static RecruitKind ToRecruit(GunmanKind kind) => kind switch
        {
            GunmanKind.ShotgunMexican => RecruitKind.ShotgunMexican,
            GunmanKind.RifleDeputy => RecruitKind.RifleDeputy,
            _ => RecruitKind.Pistolero
        };

        /// <summary>Does the class cost silver.</summary>
        public static bool NeedsSilver(RecruitKind kind)
            => IsValid(kind) && StatsOf(kind).Cost.Stone > 0;

        public static bool IsGunman(RecruitKind kind)
            => kind == RecruitKind.Pistolero || kind == RecruitKind.ShotgunMexican || kind == RecruitKind.RifleDeputy;

        public static GunmanKind? ToGunman(RecruitKind kind) => kind switch
        {
            RecruitKind.Pistolero => GunmanKind.Pistolero,
            RecruitKind.ShotgunMexican => GunmanKind.ShotgunMexican,
            RecruitKind.RifleDeputy => GunmanKind.RifleDeputy,
            _ => null
        };

        /// <summary>
        /// Unknown production kinds fall back to Settler, as does ToProduction the other way. The
        /// five classes therefore round-trip.
        /// </summary>
        public static RecruitKind FromProduction(ProductionKind kind) => kind switch
        {
            ProductionKind.Deputy => RecruitKind.Pistolero,
            ProductionKind.Doctor => RecruitKind.Doctor,
            ProductionKind.Shotgunner => RecruitKind.ShotgunMexican,
            ProductionKind.Rifleman => RecruitKind.RifleDeputy,
            _ => RecruitKind.Settler
        };

        public static ProductionKind ToProduction(RecruitKind kind) => kind switch
        {
            RecruitKind.Pistolero => ProductionKind.Deputy,
            RecruitKind.Doctor => ProductionKind.Doctor,
            RecruitKind.ShotgunMexican => ProductionKind.Shotgunner,
            RecruitKind.RifleDeputy => ProductionKind.Rifleman,
            _ => ProductionKind.Settler
        };

        /// <summary>The building that trains this class. The pistolero stands at the Saloon, the shotgunner at the Cantina, the rifle deputy at the Sheriff's office and the doctor at the Doctor's office; settlers have none.</summary>
        public static BuildingType? TrainerOf(RecruitKind kind) => kind switch
        {
            RecruitKind.Pistolero => BuildingType.Saloon,
            RecruitKind.ShotgunMexican => BuildingType.Cantina,
            RecruitKind.RifleDeputy => BuildingType.SheriffOffice,
            RecruitKind.Doctor => BuildingType.DoctorOffice,
            _ => null
        };

        /// <summary>
        /// ToRecruit only yields gunman classes, and each of them has a trainer, so Value always
        /// holds.
        /// </summary>
        public static BuildingType TrainerOf(GunmanKind kind) => TrainerOf(ToRecruit(kind)).Value;

        /// <summary>The Age that opens the class – the shotgunner and the doctor from the Wood, the rifleman only from the Stone.</summary>
        public static Era RequiredEra(RecruitKind kind) => kind switch
        {
            RecruitKind.ShotgunMexican => Era.Wood,
            RecruitKind.RifleDeputy => Era.Stone,
            RecruitKind.Doctor => Era.Wood,
            _ => Era.Camp
        };

        /// <summary>Is the class on offer at that building in that Age.</summary>
        public static bool CanTrain(BuildingType? building, RecruitKind kind, Era era)
        {
            // This is a nullable comparison: a null building matches only classes with no trainer,
            // so a settler is trainable there. The era check relies on Camp < Wood < Stone.
            return IsValid(kind) && TrainerOf(kind) == building && era >= RequiredEra(kind);
        }

        /// <summary>All classes on offer at that building now.</summary>
        public static IReadOnlyList<RecruitKind> TrainableAt(BuildingType? building, Era era)
        {
            // The 2 is only an initial capacity; the list grows if a building offers more classes.
            var list = new List<RecruitKind>(2);
            foreach (RecruitKind kind in All)
                if (CanTrain(building, kind, era)) list.Add(kind);
            return list;
        }

        /// <summary>Does the building train any class.</summary>
        public static bool IsTrainer(BuildingType building)
            => TrainableAt(building, Era.Stone).Count > 0;

        // --- The camp core ---

        /// <summary>Core according to the Age: Camp – a fire, Wood – a tent, Stone – the Marshal's house.</summary>
        public static CampCoreLevel CoreLevel(Era era) => era >= Era.Stone ? CampCoreLevel.House
            : era >= Era.Wood ? CampCoreLevel.Tent : CampCoreLevel.Campfire;

        /// <summary>
        /// Any unknown level gets the campfire's name; CoreDescription does the same.
        /// </summary>
        public static string CoreName(CampCoreLevel level) => level switch
        {
            CampCoreLevel.House => CoreHouseName,
            CampCoreLevel.Tent => CoreTentName,
            _ => CoreCampfireName
        };

        public static string CoreDescription(CampCoreLevel level) => level switch
        {
            CampCoreLevel.House => CoreHouseDesc,
            CampCoreLevel.Tent => CoreTentDesc,
            _ => CoreCampfireDesc
        };

        public const string CoreCampfireName = "Campfire";
        public const string CoreCampfireDesc = "A campfire with a few logs – the heart of the camp.";
        public const string CoreTentName = "Tent with seating";
        public const string CoreTentDesc = "A canvas tent with benches around the fire.";
        public const string CoreHouseName = "Marshal's house";
        public const string CoreHouseDesc = "A timber house with a porch – the Marshal's seat.";

        /// <summary>
        /// Any unknown kind is named "Settler".
        /// </summary>
        public static string NameOf(RecruitKind kind) => kind switch
        {
            RecruitKind.Pistolero => "Pistolero",
            RecruitKind.ShotgunMexican => "Shotgunner",
            RecruitKind.RifleDeputy => "Rifle deputy",
            RecruitKind.Doctor => "Doctor",
            _ => "Settler"
        };

        /// <summary>
        /// Other building types give null, so callers must allow for it.
        /// </summary>
        public static string NameOf(BuildingType type) => type switch
        {
            BuildingType.House => "House",
            BuildingType.Saloon => "Saloon",
            BuildingType.Cantina => "Cantina",
            BuildingType.SheriffOffice => "Sheriff's office",
            BuildingType.DoctorOffice => "Doctor's office",
            BuildingType.Telegraph => "Telegraph office",
            BuildingType.BarbedWire => "Barbed wire",
            BuildingType.Stables => "Stables",
            BuildingType.WallGate => "Fence gate",
            BuildingType.Market => "Market",
            _ => null
        };
    }
}
