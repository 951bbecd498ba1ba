using System;
using System.Linq;

namespace DRAVOLIN.Core
{
    // An AI plan, as a value the caller keeps with the match: numbers and no behaviour.
    //
    // Arrays are indexed by Era; AiPlan.Target reads them clamped, so an era past the
    // end of an array means the last value.
    public sealed class AiPlan
    {
        public float ThinkSeconds;
        // Indexed by Era: how many of each the age keeps.
        public int[] Army;
        public int[] Towers;
        public int[] Walls;
        public int Doctors;
        public int WaveSize, EliteWeight = 1;
        public float FirstWaveSeconds, WaveEverySeconds;
        public int QueueDepth;
        // Houses goal per age.
        public int[] Houses = new int[] { 1, 2, 3 };
        /// <summary>
        /// Era 0 reads 0, meaning unset; any later era reads 720 s.
        /// </summary>
        public float[] AgeBySeconds = new float[] { 0f, 720f };
        public int AgeSaveRoom = 6;
        public float RetreatBelow;
        public int EmergencyGunmen;
        public bool StormWaves, SpendsExcess;
        public bool RaidWagons;
        /// <summary>
        /// A constant, the same for every plan.
        /// </summary>
        public const int RaidSize = 4;
        public float WaveMinRatio;
        public float GatherSeconds = 60f;
        public bool FocusWeakPoints;
        public int BlobSize;
        public bool Tactics;
        public int GuardSize;
        public int GuardPerHuman;
        public int RaidSquad;
        public float TakeEverySeconds = 10f;
        public int TakeSquad = 2;
        public float RetakeBias = 60f;
        /// <summary>
        /// Only the top is clamped. A null array throws, and so does an empty one, because it
        /// indexes -1.
        /// </summary>
        public int Target(int[] perEra, Era era) { return perEra[Math.Min((int)era, perEra.Length - 1)]; }
        // The second by which the plan wants to have reached the given era; 0 when unset.
        public float AgeBy(Era era)
        {
            // Unlike Target, a missing or empty array reads as 0 here.
            if (AgeBySeconds == null || AgeBySeconds.Length == 0) return 0f;
            return AgeBySeconds[Math.Min((int)era, AgeBySeconds.Length - 1)];
        }
    }
}
