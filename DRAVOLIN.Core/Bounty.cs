/*
 * Counts bandit kills by Red and Blue at the outlaw camp. When the camp is cleared, it awards the
 * bounty to the team with more kills and splits it on a tie. OnCampCleared starts a respawn
 * countdown and resets the counts. While the camp stays cleared, kills are ignored and further
 * clears pay nothing until Tick runs the timer out. Reset wipes all of it for a new round.
 */
namespace DRAVOLIN.Core
{
    /// <summary>Outcome of clearing the outlaw camp.</summary>
    public readonly struct BountyResult
    {
        public readonly Team Winner;
        public readonly Cost Red;
        public readonly Cost Blue;
        public readonly bool Tie;

        public BountyResult(Team winner, Cost red, Cost blue, bool tie)
        {
            Winner = winner;
            Red = red;
            Blue = blue;
            Tie = tie;
        }

        public bool AnyReward
        {
            // Adds only the Gold and Stone of both teams' shares, so it is false for an empty
            // result.
            get { return Red.Gold + Red.Stone + Blue.Gold + Blue.Stone > 0; }
        }

        /// <summary>
        /// Teams other than Red and Blue get an empty cost.
        /// </summary>
        public Cost For(Team team)
        {
            switch (team)
            {
                case Team.Blue:
                    return Blue;
                case Team.Red:
                    return Red;
                default:
                    return default;
            }
        }
    }

    public sealed class Bounty
    {
        public const int RewardDollars = 80;

        public const int RewardSilver = 40;
        public const float RespawnSeconds = 120f;

        public const string WonOursKey = "We cleared the outlaw camp: bounty +{0} $, +{1} silver.";
        public const string WonTheirsKey = "The enemy cleared the outlaw camp and took the bounty.";
        public const string TieKey = "The outlaw camp is cleared: bounty split, +{0} $, +{1} silver.";
        public const string ReturnedKey = "Outlaws have returned to their camp.";

        public static readonly Cost Reward = new Cost(0, RewardSilver, RewardDollars, 0);
        /// <summary>
        /// Half of Reward in each of its two non-zero parts, given to both teams on a tie.
        /// </summary>
        public static readonly Cost HalfReward = new Cost(0, 20, 40, 0);

        // Bandits killed by each team since the camp was last cleared.
        public int RedKills { get; private set; }

        public int BlueKills { get; private set; }

        public bool Cleared { get; private set; }
        public float RespawnIn { get; private set; }

        /// <param name="killer">Team.Red or Team.Blue; anything else counts for nobody.</param>
        public void OnBanditKilled(Team killer)
        {
            if (Cleared)
            {
                return; // camp already empty until the respawn timer runs out
            }

            if (killer == Team.Red)
            {
                RedKills++;
            }
            else if (killer == Team.Blue)
            {
                BlueKills++;
            }
        }

        /// <returns>Winner and reward; Winner == Team.None and AnyReward == false if nobody killed any.</returns>
        public BountyResult OnCampCleared()
        {
            // A second clear before the respawn pays nothing and leaves the timer alone.
            if (Cleared)
            {
                return new BountyResult(Team.None, default, default, false);
            }

            Cleared = true;
            RespawnIn = RespawnSeconds;

            BountyResult result;
            // Red 3 against Blue 2 gives Red the full Reward; 3 against 3 gives both HalfReward
            // with Tie set; 0 against 0 gives nobody anything, though the camp still counts as
            // cleared.
            if (RedKills == 0 && BlueKills == 0)
            {
                result = new BountyResult(Team.None, default, default, false);
            }
            else if (RedKills > BlueKills)
            {
                result = new BountyResult(Team.Red, Reward, default, false);
            }
            else if (BlueKills > RedKills)
            {
                result = new BountyResult(Team.Blue, default, Reward, false);
            }
            else
            {
                result = new BountyResult(Team.None, HalfReward, HalfReward, true);
            }

            // Counts start from zero for the next clearing.
            RedKills = 0;
            BlueKills = 0;
            return result;
        }

        /// <returns>true once, on the tick the respawn timer runs out (camp may be populated again)</returns>
        public bool Tick(float dt)
        {
            // Zero or negative steps never advance the timer.
            if (!Cleared || dt <= 0f)
            {
                return false;
            }

            RespawnIn -= dt;
            if (RespawnIn > 0f)
            {
                return false;
            }

            // Clamped so an overshoot leaves no negative time; Cleared drops so kills count again.
            RespawnIn = 0f;
            Cleared = false;
            return true;
        }

        /// <summary>New round: no leftover kill count or cooldown.</summary>
        public void Reset()
        {
            RedKills = 0;
            BlueKills = 0;
            Cleared = false;
            RespawnIn = 0f;
        }
    }
}
