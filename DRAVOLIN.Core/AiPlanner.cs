namespace DRAVOLIN.Core
{
    // One thing the AI should do this cycle. Building or recruit is named by what is wanted.
    public readonly struct AiDecision
    {
        public readonly AiStep Step;
        public readonly BuildingType Building;
        public readonly RecruitKind Recruit;
        /// <summary>
        /// Building and Recruit still get these defaults when the step has no use for them.
        /// ToString reads Building only for Build and Recruit only for HireGunman.
        /// </summary>
        public AiDecision(AiStep step, BuildingType building = BuildingType.Palisade, RecruitKind recruit = RecruitKind.Pistolero)
        { Step = step; Building = building; Recruit = recruit; }
        public static readonly AiDecision None = new AiDecision(AiStep.None);
        public override string ToString()
        { return Step == AiStep.Build ? "Build " + Building : Step == AiStep.HireGunman ? "Hire " + Recruit : Step.ToString(); }
    }

    // The numbers the next choice depends on, and nothing else. Treasury covers silver and
    // wood; the rest are counts the world already holds.
    public struct AiState
    {
        public Era Era;
        public int Wood, Stone, Gold, Food;
        /// <summary>
        /// Treasury takes wood, gold, stone, food in that order, not the field order here.
        /// </summary>
        public Treasury Purse { get { return new Treasury(Wood, Gold, Stone, Food); } }
        public int Gunmen, Doctors, PopUsed, PopCap;
        public int Houses, Saloons, Cantinas, Sheriffs, DoctorOffices, Towers, Walls;
        /// <summary>
        /// Both tower types share Towers and both wall types share Walls. Any other type reads 0,
        /// so it always looks unbuilt.
        /// </summary>
        public int Count(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.House: return Houses;
                case BuildingType.Saloon: return Saloons;
                case BuildingType.Cantina: return Cantinas;
                case BuildingType.SheriffOffice: return Sheriffs;
                case BuildingType.DoctorOffice: return DoctorOffices;
                case BuildingType.WoodTower: case BuildingType.StoneTower: return Towers;
                case BuildingType.Palisade: case BuildingType.StoneWall: return Walls;
                default: return 0; // other types are not counted
            }
        }
        public int QCore, QSaloon, QCantina, QSheriff, QDoctor;   // queued, per trainer
        /// <summary>
        /// Any slot not named, Core included, reads QCore.
        /// </summary>
        public int Queued(TrainerSlot s)
        {
            switch (s)
            {
                case TrainerSlot.Saloon: return QSaloon;
                case TrainerSlot.Cantina: return QCantina;
                case TrainerSlot.Sheriff: return QSheriff;
                case TrainerSlot.Doctor: return QDoctor;
                default: return QCore;
            }
        }
        public bool UnderAttack;
        public float Seconds;        // since the match started
        public int SkipBuilds;       // bitmask, one bit per BuildingType to skip -- see Skips().
        public AgeBlock AgeCheck;
        /// <summary>
        /// C# masks an int shift to its low 5 bits, so this is only one bit per type while
        /// BuildingType values stay below 32.
        /// </summary>
        public bool Skips(BuildingType t) { return (SkipBuilds & (1 << (int)t)) != 0; }
    }
    // One of the five trainer queues: the keep or one of the four trainer rooms.
    public enum TrainerSlot { Core, Saloon, Cantina, Sheriff, Doctor }
}
