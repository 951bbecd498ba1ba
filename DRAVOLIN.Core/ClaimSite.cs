using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// A mining claim (points5.md): an unowned well spot a gunslinger stakes by standing on it,
    /// owned ground that pays its owner silver, and pulled back out by standing on it without
    /// the owner there. Pure state machine; the game owns the positions, the pit meshes, the
    /// income wording and the persisted packing.
    /// </summary>
    public sealed class ClaimSite
    {
        public const float Radius = 6f;
        /// <summary>Seconds a gunslinger stands on an unowned site to stake it.</summary>
        public const float GunslingerStakeSeconds = 45f;
        public const float PullSeconds = 10f;
        /// <summary>Seconds of hold per income point.</summary>
        public const float IncomeSeconds = 10f;
        public const int SilverPerIncome = 3;
        /// <summary>The owner's settlement must hold influence here for the ground to pay its owner: same radius as the farms.</summary>
        public const float InfluenceRadius = 18f;

        public const string MsgStakedOurs = "We staked a mining claim";
        public const string MsgStakedTheirs = "The enemy staked a mining claim";
        public const string MsgJumpedOurs = "Claim jumped! Our stake was pulled out";
        public const string MsgJumpedTheirs = "We pulled out an enemy stake";

        public Team Owner { get; private set; }            // None on a fresh-start board
        public Team Staker { get; private set; }           // whose unfinished stake this is
        /// <summary>0..1: the stake filling up, or a foreign stake being pulled back down.</summary>
        public float Progress { get; private set; }
        public bool Contested { get; private set; }

        float _income;    // seconds since the last income point

        /// <summary>
        /// Advance the capture by dt seconds. Events fire once when a stake completes, a claim is
        /// jumped, or a hold pays.
        /// </summary>
        public ClaimEvent Tick(in ClaimPresence p, float dt)
        {
            // A zero or negative step changes nothing, not even Contested.
            if (dt <= 0f) return ClaimEvent.None;
            int red = p.Of(Team.Red), blue = p.Of(Team.Blue);
            Contested = red > 0 && blue > 0;

            // An unowned site builds a stake only while one team alone stands on it; 45 s of
            // standing completes it.
            if (Owner == Team.None)
            {
                _income = 0f;
                // Progress is kept, so the stake resumes once one team is left alone.
                if (Contested) return ClaimEvent.None; // both teams: neither stake, progress freezes
                Team side = red > 0 ? Team.Red : (blue > 0 ? Team.Blue : Team.None);
                if (side == Team.None)
                {
                    // The stake decays at the staking rate, so a half-built stake crumbles in 22.5
                    // s.
                    Progress = Math.Max(0f, Progress - dt / GunslingerStakeSeconds); // walked away: the stake crumbles
                    if (Progress == 0f) Staker = Team.None;
                    return ClaimEvent.None;
                }
                // Progress belongs to one staker, so another team starts again from zero.
                if (side != Staker) { Staker = side; Progress = 0f; } // a different team takes over: restart
                Progress += dt / GunslingerStakeSeconds;
                // 0.9999 rather than 1 absorbs the float drift that builds up from summing many
                // small dt steps.
                if (Progress < 0.9999f) return ClaimEvent.None;
                Owner = side; Staker = Team.None; Progress = 0f;
                return ClaimEvent.Staked;
            }

            // On owned ground Progress measures the enemy's pull: 10 s of the enemy alone on the
            // site.
            Team enemy = Factions.Enemy(Owner);
            bool mine = p.Of(Owner) > 0;
            if (!mine && p.Of(enemy) > 0)
            {
                Progress += dt / PullSeconds;
                if (Progress >= 0.9999f)
                {
                    Owner = Team.None; Staker = Team.None; Progress = 0f; _income = 0f;
                    return ClaimEvent.Jumped;
                }
            }
            // With the owner present the pull unwinds at the same rate. With nobody there it
            // holds.
            if (mine) Progress = Math.Max(0f, Progress - dt / PullSeconds); // our gunslinger drives strangers off
            // Income keeps accruing during a pull until the claim is jumped. At most one Income
            // fires per Tick and the remainder carries: a dt of 25 fires once and leaves 15 s.
            _income += dt;
            if (_income < IncomeSeconds) return ClaimEvent.None;
            _income -= IncomeSeconds;
            return ClaimEvent.Income;
        }

        public void Reset() { Owner = Staker = Team.None; Progress = 0f; Contested = false; _income = 0f; }

        /// <summary>Load a saved state. The site's place is fixed (world-placed, never saved).</summary>
        public void Set(Team owner, Team staker, float progress)
        {
            Owner = owner;
            Staker = staker;
            // Progress is clamped to 0..1. The income timer and Contested keep their current
            // values.
            Progress = Math.Max(0f, Math.Min(1f, progress));
        }

        /// <summary>World spots of all well sites (parallel to SpotsZ).</summary>
        public static readonly float[] SpotsX = new float[0];
        public static readonly float[] SpotsZ = new float[0];

        public static int Count { get { return SpotsX.Length; } }

        // 11 bits: owner 2, staker 2, progress 0..100 in 7 bits (1% steps)
        public static ushort Pack(Team owner, Team staker, float progress)
        {
            // Bits 0-1 hold the owner, bits 2-3 the staker and bits 4-10 the percent. For example,
            // 0.456 is stored as 46 and loads back as 0.46.
            int pct = (int)Math.Round(Math.Max(0f, Math.Min(1f, progress)) * 100f);
            return (ushort)(((byte)owner & 3) | (((byte)staker & 3) << 2) | (pct << 4));
        }
        public static void Unpack(ushort v, out Team owner, out Team staker, out float progress)
        {
            // These masks must mirror Pack's layout.
            owner = (Team)(byte)(v & 3);
            staker = (Team)(byte)((v >> 2) & 3);
            progress = ((v >> 4) & 0x7F) / 100f;
        }
        public ushort Packed { get { return Pack(Owner, Staker, Progress); } }
    }
}
