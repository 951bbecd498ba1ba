using System;

namespace DRAVOLIN.Core
{
    /// <summary>Holding a building: gunmen inside shoot farther and take less damage.</summary>
    public static class TownHoldRules
    {
        /// <summary>Gunmen a medium building holds.</summary>
        public const int Capacity = 4;

        /// <summary>Gunmen standing inside reach farther than they would out in the open.</summary>
        public const float RangeMultiplier = 1.2f;

        /// <summary>The walls stop part of the fire: 40% of it lands.</summary>
        public const float DamageTakenFactor = 0.4f;

        /// <summary>Footprints below these hold two and four gunmen; larger ones six.</summary>
        public const float SmallUpTo = 110f;
        public const float MediumUpTo = 220f;

        public const string MsgEntered = "Gunmen are on their way into the building";

        public const string MsgFull = "The building is full";

        public const string MsgEnemy = "The enemy holds that building";

        public static float Range(float baseRange)
        {
            return baseRange * RangeMultiplier;
        }

        /// <summary>Damage that gets through the walls; nothing in, nothing out.</summary>
        public static int DamageTaken(int incoming)
        {
            if (incoming <= 0)
            {
                return 0;
            }
            // 40% rounded, and never below 1 for a real hit: 10 becomes 4, 4 becomes 2, and 1
            // becomes 1 rather than 0.
            return Math.Max(1, (int)Math.Round(incoming * DamageTakenFactor, MidpointRounding.AwayFromZero));
        }

        public static int CapacityFor(float footprint)
        {
            // The negated comparisons send NaN to the largest size. Under 110 holds 2, under 220
            // holds 4, anything larger holds 6.
            if (!(footprint < SmallUpTo))
            {
                if (!(footprint < MediumUpTo))
                {
                    return Capacity + 2;
                }
                return Capacity;
            }
            return Capacity / 2;
        }
    }

    /// <summary>Who is holding a building and how full it is. Pure bookkeeping behind the scene's seats.</summary>
    public sealed class TownHoldState
    {
        readonly bool[] _seat;

        public Team Holder { get; private set; } = Team.None;

        public int Count { get; private set; }

        public int Capacity => _seat.Length;

        public TownHoldState(int capacity = TownHoldRules.Capacity)
        {
            // At least one seat, even for a zero or negative capacity.
            _seat = new bool[Math.Max(1, capacity)];
        }

        /// <summary>Only the empty building or the team already in it, and only while it has room.</summary>
        public bool CanEnter(Team team)
        {
            // Team.None and any other value can never enter.
            if (team == Team.Red || team == Team.Blue)
            {
                return (Holder == Team.None || Holder == team) && Count < Capacity;
            }
            return false;
        }

        /// <summary>The seat taken, or -1.</summary>
        public int Enter(Team team)
        {
            if (!CanEnter(team))
            {
                return -1;
            }
            // Takes the lowest free seat; the first one in sets the holder.
            for (int i = 0; i < _seat.Length; i++)
            {
                if (!_seat[i])
                {
                    _seat[i] = true;
                    Count++;
                    Holder = team;
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Whoever leaves, dying or walking out, frees the seat, and the last one out frees the building.</summary>
        public void Leave(int seat)
        {
            // Out-of-range or already free seats are ignored, so a second Leave on the same seat
            // cannot push Count below 0.
            if (seat < 0 || seat >= _seat.Length || !_seat[seat])
            {
                return;
            }
            _seat[seat] = false;
            Count--;
            if (Count == 0)
            {
                Holder = Team.None;
            }
        }

        /// <summary>
        /// Frees the building at once, whatever seats were handed out.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _seat.Length; i++)
            {
                _seat[i] = false;
            }
            Count = 0;
            Holder = Team.None;
        }
    }
}
