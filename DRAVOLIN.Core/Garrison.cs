using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>Gunmen in towers — v1.23 §2/§3. A stone tower holds up to two gunmen, a wooden tower one; each posted gunman gets extra range.</summary>
    public static class Garrison
    {
        /// <summary>Range multiplier for a garrisoned gunman – v1.24 §1 balance pack: +30%.</summary>
        public const float RangeMultiplier = 1.3f;
        /// <summary>Share of incoming damage that is taken while garrisoned.</summary>
        public const float DamageTakenFactor = 0.25f;
        /// <summary>How close a man must be to the tower to be stepped in, m.</summary>
        public const float EntryDistance = 1.6f;

        public const string MsgTowerFull = "The tower is full";
        public const string MsgOnlyGunmen = "Only gunmen can man a tower";

        /// <summary>Capacity per tower type; 0 for everything else.</summary>
        public static int Capacity(BuildingType type) => type switch
        {
            BuildingType.StoneTower => 2,
            BuildingType.WoodTower => 1,
            _ => 0,
        };

        /// <summary>Gunman kinds man a tower — civilians and miners do not.</summary>
        public static bool CanGarrison(RecruitKind kind) => Roster.IsGunman(kind);

        /// <summary>Range of a posted gunman: base range times the multiplier (v1.24 §1).</summary>
        public static float Range(float baseRange) => baseRange * RangeMultiplier;

        /// <summary>Wire encoding: 0 = not garrisoned, tower objectId + 1, or −(hold index + 1) for a hold. So every hold is a negative ordinal and every real objectId a positive one, even though object ids start at 0.</summary>
        public static int PackTower(int towerObjectId) => towerObjectId + 1;

        /// <summary>
        /// Hold 0 packs to −1 and hold 2 to −3, while tower 0 packs to 1, which leaves 0 free for
        /// "not garrisoned".
        /// </summary>
        public static int PackHold(int holdIndex) => -(holdIndex + 1);

        /// <summary>
        /// A packed 0 is neither a tower nor a hold.
        /// </summary>
        public static bool IsTower(int packed) => packed > 0;
        public static bool IsHold(int packed) => packed < 0;

        public static int TowerId(int packed) => packed - 1;
        /// <summary>
        /// Inverse of PackHold: −3 gives back hold 2.
        /// </summary>
        public static int HoldIndex(int packed) => -packed - 1;

        /// <summary>Share of an incoming hit that is taken while garrisoned; at least 1 damage lands whenever any did.</summary>
        public static int DamageTaken(int incoming) =>
            incoming <= 0 ? 0 : Math.Max(1, (int)(incoming * DamageTakenFactor));
    }

    /// <summary>The container behind a fortification's capacity: which units are in it. Engine-free.</summary>
    public sealed class GarrisonSlots
    {
        public int Capacity { get; }
        public int Count => _units.Count;
        /// <summary>
        /// A capacity of 0, which every non-tower type gets, is full from the start, so TryEnter
        /// never admits anyone.
        /// </summary>
        public bool IsFull => _units.Count >= Capacity;
        public IReadOnlyList<int> Units => _units;

        public GarrisonSlots(BuildingType tower) : this(Garrison.Capacity(tower)) { }

        /// <summary>
        /// The initial capacity of 2 matches the largest tower, so posting men never makes the list
        /// grow.
        /// </summary>
        readonly List<int> _units = new(2);

        public GarrisonSlots(int capacity)
        {
            // Only a negative capacity is rejected; 0 is allowed.
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            Capacity = capacity;
        }

        public bool Contains(int unitId) => _units.Contains(unitId);

        /// <summary>False if full (the caller must say MsgTowerFull) or the man is already posted.</summary>
        public bool TryEnter(int unitId)
        {
            // A second entry by the same man is refused, so one man never takes two slots.
            if (IsFull || _units.Contains(unitId)) return false;
            _units.Add(unitId);
            return true;
        }

        /// <summary>False if he is not posted here (idempotent on the dead-man path).</summary>
        public bool Leave(int unitId) => _units.Remove(unitId);

        /// <summary>Clear the tower and hand back who was in it.</summary>
        public int[] Eject()
        {
            // The copy is taken before clearing, so the returned array still holds the ejected
            // men.
            var a = _units.ToArray();
            _units.Clear();
            return a;
        }
    }
}
