/*
 * Holds the production tables: training time per kind, which trainer queue each kind uses, and
 * mappings between trainer slots and buildings. ProductionYard and ProductionQueue use these for
 * routing and timing, and Population uses the queue limit.
 */
namespace DRAVOLIN.Core
{
    public static class ProductionRules
    {
        /// <summary>
        /// The limit applies per queue, so a yard can hold up to 25 items across its five slots.
        /// </summary>
        public const int MaxQueue = 5;
        public const float SettlerSeconds = 8f;
        public const float DeputySeconds = 12f;
        public const float DoctorSeconds = 15f;
        /// <summary>
        /// Number of trainer slots. It matches the five queues in ProductionYard and the five
        /// columns in RallyBoard.
        /// </summary>
        public const int Slots = 5;

        /// <summary>
        /// Shotgunner and rifleman times come from their Roster stats. Any kind not listed, Settler
        /// included, takes 8 seconds.
        /// </summary>
        public static float Seconds(ProductionKind kind) => kind switch
        {
            ProductionKind.Deputy => DeputySeconds,
            ProductionKind.Doctor => DoctorSeconds,
            ProductionKind.Shotgunner => Roster.ShotgunMexican.TrainSeconds,
            ProductionKind.Rifleman => Roster.RifleDeputy.TrainSeconds,
            ProductionKind.Caravan => 20f,
            ProductionKind.Cannon => 40f,
            ProductionKind.Gatling => 35f,
            _ => SettlerSeconds
        };

        /// <summary>
        /// Rejects any enum value above Gatling. Values at or below it are accepted.
        /// </summary>
        public static bool IsValid(ProductionKind kind) => kind <= ProductionKind.Gatling;

        /// <summary>
        /// Cannon and gatling share the Sheriff queue with riflemen, so they wait behind each
        /// other. Settler, caravan and anything else not listed go to the Core queue.
        /// </summary>
        public static TrainerSlot SlotOf(ProductionKind kind) => kind switch
        {
            ProductionKind.Deputy => TrainerSlot.Saloon,
            ProductionKind.Shotgunner => TrainerSlot.Cantina,
            ProductionKind.Rifleman => TrainerSlot.Sheriff,
            ProductionKind.Cannon => TrainerSlot.Sheriff,
            ProductionKind.Gatling => TrainerSlot.Sheriff,
            ProductionKind.Doctor => TrainerSlot.Doctor,
            _ => TrainerSlot.Core
        };

        /// <summary>
        /// Core has no training building and maps to null.
        /// </summary>
        public static BuildingType? BuildingOf(TrainerSlot slot) => slot switch
        {
            TrainerSlot.Saloon => BuildingType.Saloon,
            TrainerSlot.Cantina => BuildingType.Cantina,
            TrainerSlot.Sheriff => BuildingType.SheriffOffice,
            TrainerSlot.Doctor => BuildingType.DoctorOffice,
            _ => null
        };

        /// <summary>
        /// A null building means the Core queue. A building with no trainer slot returns null,
        /// which is different from Core.
        /// </summary>
        public static TrainerSlot? SlotOf(BuildingType? building) => building switch
        {
            null => TrainerSlot.Core,
            BuildingType.Saloon => TrainerSlot.Saloon,
            BuildingType.Cantina => TrainerSlot.Cantina,
            BuildingType.SheriffOffice => TrainerSlot.Sheriff,
            BuildingType.DoctorOffice => TrainerSlot.Doctor,
            _ => null
        };

        /// <summary>
        /// Gives one kind per slot. Sheriff maps to Rifleman even though cannons and gatlings also
        /// train there.
        /// </summary>
        public static ProductionKind KindOf(TrainerSlot slot) => slot switch
        {
            TrainerSlot.Saloon => ProductionKind.Deputy,
            TrainerSlot.Cantina => ProductionKind.Shotgunner,
            TrainerSlot.Sheriff => ProductionKind.Rifleman,
            TrainerSlot.Doctor => ProductionKind.Doctor,
            _ => ProductionKind.Settler
        };
    }
}
