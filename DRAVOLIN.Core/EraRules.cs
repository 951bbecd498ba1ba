using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Age rules: what moving up an Age costs, which walls and towers each Age builds,
    /// which buildings are available, and when the gate can be rebuilt.
    /// </summary>
    public static class EraRules
    {
        /// <summary>Is this the last Age – the Stone.</summary>
        public static bool IsFinal(Era era) => era == Era.Stone;

        /// <summary>The Age after this one. After the Stone it stays the Stone (check <see cref="IsFinal"/> first).</summary>
        public static Era Next(Era era) => era == Era.Camp ? Era.Wood : Era.Stone;

        /// <summary>Cost of moving to the next Age; throws for the Stone age.</summary>
        public static Cost UpgradeCost(Era current) => current switch
        {
            Era.Camp => new Cost(0, 120, 0, 0),
            Era.Wood => new Cost(0, 300, 0, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(current), "Stone is the final age.")
        };

        /// <summary>Can the team afford the next Age.</summary>
        public static bool CanUpgrade(Era current, Treasury treasury)
            => !IsFinal(current) && treasury != null && treasury.CanAfford(UpgradeCost(current));

        /// <summary>Wall type: palisade in the Camp and Wood ages, stone wall in the Stone age.</summary>
        public static BuildingType WallFor(Era era) => era == Era.Stone ? BuildingType.StoneWall : BuildingType.Palisade;

        /// <summary>Tower type; no towers in the Camp age.</summary>
        public static BuildingType? TowerFor(Era era) => era == Era.Camp ? null
            : (era == Era.Wood ? BuildingType.WoodTower : BuildingType.StoneTower);

        /// <summary>Can the type be built in that Age.</summary>
        public static bool IsAvailable(BuildingType type, Era era) => type switch
        {
            BuildingType.Storehouse => false,
            // The House and the Saloon are there in every age.
            BuildingType.House or BuildingType.Saloon => true,
            BuildingType.Cantina or BuildingType.DoctorOffice => era >= Era.Wood,
            BuildingType.Telegraph => era >= Era.Wood,
            BuildingType.BarbedWire => era >= Era.Wood,
            BuildingType.Stables => era >= Era.Wood,
            BuildingType.Market => era >= Era.Wood,
            BuildingType.WallGate => true,
            BuildingType.Palisade => true,
            BuildingType.SheriffOffice => era >= Era.Stone,
            _ => type == BuildingType.Outpost || type == WallFor(era) || type == TowerFor(era)
        };

        /// <summary>Healers can be hired from the Stone age.</summary>
        public static bool CanHireHealer(Era era) => era >= Era.Stone;

        /// <summary>First Age in which the type can be built; null if none (see <see cref="IsAvailable"/>).</summary>
        public static Era? FirstEraFor(BuildingType type)
        {
            // The Ages are tried in order, so the first match is the earliest Age. A type allowed
            // from era >= Wood gets Wood, Palisade gets Camp, and StoneWall, which comes only
            // through WallFor, gets Stone.
            foreach (Era era in new[] { Era.Camp, Era.Wood, Era.Stone })
                if (IsAvailable(type, era)) return era;
            // Null for a type that IsAvailable refuses in every Age, such as Storehouse, which is
            // never available. Callers must handle null, not assume a default Age.
            return null;
        }

        /// <summary>Health of a rebuilt gate in that Age; 0 in the Camp age.</summary>
        public static int GateHealth(Era era) => era switch
        {
            Era.Camp => 0,
            Era.Wood => 500,
            _ => 1000
        };

        /// <summary>Cost of rebuilding the gate (wood; in the Stone age some gold too); free in the Camp age.</summary>
        public static Cost GateRebuildCost(Era era) => era switch
        {
            Era.Camp => new Cost(0, 0, 0, 0),
            Era.Wood => new Cost(80, 0, 0, 0),
            _ => new Cost(100, 0, 20, 0)
        };

        public const float GateRebuildSafeRadius = 15f;

        /// <summary>Can the gate be rebuilt in that Age (destroyed, and enough in the treasury).</summary>
        public static bool CanRebuildGate(Era era, bool gateStanding, Treasury treasury)
            => era != Era.Camp && !gateStanding && treasury != null && treasury.CanAfford(GateRebuildCost(era));
    }
}
