/*
 * Keeps the game's tuning numbers. Cost bundles four resource amounts, and the static Balance
 * class holds constants plus lookups that give each BuildingType its build cost and health.
 * Several building types take their numbers from other rules classes (PalisadeRules, OutpostRules,
 * ResearchRules, BarbedWireRules, HorseRules, WallGateRules, MarketRules), so those classes stay
 * the one place to change them. Two helpers scale bullet damage down for buildings and vehicles.
 * Balance holds no mutable state: every member is a constant, a read-only Cost or a function of
 * its arguments.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>Resource bundle: wood, silver, gold, food.</summary>
    public readonly struct Cost
    {
        public readonly int Wood;
        /// <summary>"Silver" from the mine, held in the `Stone` field.</summary>
        public readonly int Stone;
        public readonly int Gold;
        public readonly int Food;

        /// <summary>
        /// Food defaults to 0, which is why three-argument calls such as the research costs carry
        /// no food. Amounts are stored as given, with no check for negatives.
        /// </summary>
        public Cost(int wood, int stone, int gold, int food = 0)
        {
            Wood = wood;
            Stone = stone;
            Gold = gold;
            Food = food;
        }

        /// <summary>
        /// A negative amount makes this false. ResearchRules.Check treats a zero missing-cost as
        /// permission to order.
        /// </summary>
        public bool IsZero => Wood == 0 && Stone == 0 && Gold == 0 && Food == 0;

        public override string ToString()
        {
            // Only positive amounts are listed, each with a one-letter tag, and silver shows as S.
            // For example, new Cost(60, 0, 40, 0) gives "60 W 40 G", and a cost with nothing
            // positive gives "0".
            var parts = new List<string>();
            if (Wood > 0) parts.Add(Wood + " W");
            if (Stone > 0) parts.Add(Stone + " S");
            if (Gold > 0) parts.Add(Gold + " G");
            if (Food > 0) parts.Add(Food + " F");
            return parts.Count == 0 ? "0" : string.Join(" ", parts);
        }
    }

    /// <summary>
    /// All balance numbers in one place so they can be tuned without hunting through code.
    /// Everything gameplay-relevant is data; nothing here touches Unity.
    /// </summary>
    public static class Balance
    {
        // --- Economy (starting stock: 100 wood, 0 silver, 100 gold, 100 food) ---
        public const int StartWood = 100;
        public const int StartStone = 0; // "Stone" = silver in this economy
        public const int StartGold = 100;
        public const int StartFood = 100;
        /// <summary>
        /// Also the settler's price in the recruitment roster.
        /// </summary>
        public static readonly Cost PeasantCost = new Cost(0, 0, 25, 0);

        // --- Gathering (5 wood or 4 silver per trip) ---
        public const int WoodPerTrip = 5;
        public const int StonePerTrip = 4;

        // --- Taxes (gold only) ---
        public const int GoldPerPeasantPerTick = 1;
        public const int BaseGoldPerTick = 2;
        public const float TaxTickSeconds = 3f;
        public const int MaxPeasantsPerTeam = 12;
        public const int StartPeasants = 3;

        // --- Healers ---
        public static readonly Cost HealerCost = new Cost(0, 0, 60, 0);
        public const int MaxHealersPerTeam = 3;
        public const int HealerHealth = 80;
        public const int HealerHealPerSecond = 6;
        public const float HealerRange = 7f;

        // --- Soldiers ---
        public const int SoldierHealth = 100;

        // --- King ---

        public const int KingHealth = 400;
    public const float KingRegenDelay = 5f;   // seconds after damage before regeneration starts
    public const int KingRegenPerSecond = 8;
    public const float KingDraftSeconds = 8f;

        // --- Guards ---
        public static readonly Cost GuardCost = new Cost(0, 0, 40, 0);
        public const int MaxGuardsPerTeam = 6;
        public const int StartGuards = 2;
        public const int GuardHealth = 150;
        public const int GuardDamage = 18;

        public const int PeasantHealth = 40;

    public const int BanditHealth = 60;
    public const int BanditDamage = 10;

        // --- Combat ---
        public const int GunDamage = 34;
        public const float GunRange = 90f;
        public const float GunCooldown = 0.45f;
        public const int MagazineSize = 6;
        public const float ReloadSeconds = 2.2f;
        public const float NpcGunRange = 14f;

        // --- Respawn ---
        public const float RespawnSeconds = 15f;
        public const int MaxBandits = 5;
        public const float BanditRespawnSeconds = 20f;

        /// <summary>Share of bullet damage that reaches buildings (10 %) and vehicles (50 %).</summary>
        public const float BulletDamageToBuildings = 0.1f;
        /// <summary>
        /// Both shares feed the helpers below, which round half away from zero and then raise any
        /// positive hit to at least 1. A 34-damage gun hit does 3 to a building and 17 to a
        /// vehicle, a 4-damage hit still does 1 to a building, and a 3-damage hit does 2 to a
        /// vehicle. Zero or negative damage passes through unscaled.
        /// </summary>
        public const float BulletDamageToVehicles = 0.5f;

        /// <summary>Bullet damage dealt to a building, at least 1.</summary>
        public static int BulletDamageToBuilding(int damage)
            => damage > 0 ? Math.Max(1, (int)Math.Round(damage * BulletDamageToBuildings, MidpointRounding.AwayFromZero)) : damage;

        /// <summary>Bullet damage dealt to a vehicle, at least 1.</summary>
        public static int BulletDamageToVehicle(int damage)
            => damage > 0 ? Math.Max(1, (int)Math.Round(damage * BulletDamageToVehicles, MidpointRounding.AwayFromZero)) : damage;

        // --- Buildings ---

        public static Cost CostOf(BuildingType type)
        {
            // Any BuildingType without a case throws ArgumentOutOfRangeException, so a new type
            // needs a case here and in HealthOf. ResearchRules.BuildCost starts from these numbers
            // and cuts only the House: 60 wood times 0.7 gives 42 once mail-order homes are owned.
            switch (type)
            {
                case BuildingType.Palisade: return PalisadeRules.PieceCost;
                // WoodTower, StoneWall and StoneTower are the types EraRules.WallFor and TowerFor
                // hand out per Age, and IsAvailable allows each only in that Age.
                case BuildingType.WoodTower: return new Cost(40, 0, 10, 0);
                case BuildingType.StoneWall: return new Cost(30, 0, 10, 0);
                case BuildingType.StoneTower: return new Cost(60, 0, 30, 0);
                // Storehouse keeps a cost and health, but EraRules.IsAvailable reports it
                // unavailable in every Age.
                case BuildingType.Storehouse: return new Cost(60, 0, 0, 0);
                case BuildingType.Outpost: return OutpostRules.BuildCost;
                case BuildingType.House: return new Cost(60, 0, 0, 0);
                case BuildingType.Saloon: return new Cost(50, 0, 20, 0);
                case BuildingType.Cantina: return new Cost(60, 0, 40, 0);
                case BuildingType.SheriffOffice: return new Cost(80, 0, 80, 0);
                case BuildingType.DoctorOffice: return new Cost(50, 0, 40, 0);
                case BuildingType.Telegraph: return ResearchRules.TelegraphCost;
                case BuildingType.BarbedWire: return BarbedWireRules.BuildCost;
                case BuildingType.Stables: return HorseRules.StablesCost;
                case BuildingType.WallGate: return WallGateRules.BuildCost;
                case BuildingType.Market: return MarketRules.BuildCost;
                default: throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// Mirrors CostOf case for case, with the same exception for an unlisted type.
        /// </summary>
        public static int HealthOf(BuildingType type)
        {
            switch (type)
            {
                case BuildingType.Palisade: return PalisadeRules.Health;
                case BuildingType.WoodTower: return 500;
                case BuildingType.StoneWall: return 600;
                case BuildingType.StoneTower: return 900;
                case BuildingType.Storehouse: return 300;
                case BuildingType.Outpost: return OutpostRules.Health;
                case BuildingType.House: return 300;
                case BuildingType.Saloon: return 500;
                case BuildingType.Cantina: return 500;
                case BuildingType.SheriffOffice: return 600;
                case BuildingType.DoctorOffice: return 400;
                case BuildingType.Telegraph: return ResearchRules.TelegraphHealth;
                case BuildingType.BarbedWire: return BarbedWireRules.Health;
                case BuildingType.Stables: return HorseRules.StablesHealth;
                case BuildingType.WallGate: return WallGateRules.Health;
                case BuildingType.Market: return MarketRules.Health;
                default: throw new ArgumentOutOfRangeException(nameof(type));
            }
        }
    }
}
