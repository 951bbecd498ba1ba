using System;
using System.Globalization;

namespace DRAVOLIN.Core
{
    /// <summary>One faction's running match totals (pure; offline-playable).</summary>
    public sealed class TeamStats
    {
        public int Kills;            // enemy GUNSLINGERS killed by this team's people
        public int Deaths;           // this team's own gunslingers who died
        public int BuildingsBuilt;
        public int BuildingsLost;    // this team's buildings the enemy destroyed
        /// <summary>
        /// Time is added per held lode, so two lodes held for 10 s add 20.
        /// </summary>
        public float LodeSeconds;    // held any iron lode, summed (overlapping lodes count twice)
        public int SilverEarned;     // iron-lode payouts banked
        public int WoodEarned;       // forests cashed out (manual or the Trading Post gate)
        public int BountiesCollected;
        public int BountyDollars;    // what the held bounties themselves paid out

        public void Reset()
        {
            // Zeroed field by field because Red and Blue are readonly and reused across matches.
            Kills = Deaths = BuildingsBuilt = BuildingsLost = SilverEarned = WoodEarned = BountiesCollected = BountyDollars = 0;
            LodeSeconds = 0f;
        }
    }

    /// <summary>
    /// Per-team match totals for the end-of-round report.
    /// The report builder below owns every line's condition, so a quiet match says nothing
    /// about itself instead of printing zeros the winner "won".
    /// </summary>
    public sealed class MatchStats
    {
        public const float LodeMinSeconds = 60f; // the lode line needs at least this much iron
        public const float LodeMinShare = 0.5f; // ...and at least this share of the match
        public const int KillsMin = 5;
        public const int BuildingsMin = 5;

        public readonly TeamStats Red = new TeamStats();
        public readonly TeamStats Blue = new TeamStats();

        public float DurationSeconds { get; private set; }

        public TeamStats Of(Team team)
        {
            switch (team)
            {
                case Team.Red: return Red;
                case Team.Blue: return Blue;
                default: return null;
            }
        }

        public void OnKill(Team killer, Team victim, bool victimIsBuilding)
        {
            // The victim's loss is booked before the self-kill check, so a team that destroys its
            // own building still records it as lost.
            TeamStats victimStats = Of(victim);
            if (victimStats != null)
            {
                if (victimIsBuilding)
                {
                    victimStats.BuildingsLost++;
                }
                else
                {
                    victimStats.Deaths++;
                }
            }
            // Buildings never count as kills, nor does a kill inside one team.
            if (victimIsBuilding || killer == victim)
            {
                return; // a kill within the own team is no score
            }
            TeamStats killerStats = Of(killer);
            // A kill scores only when both teams map to Red or Blue.
            if (killerStats != null && victimStats != null)
            {
                killerStats.Kills++;
            }
        }

        public void OnBuilt(Team team)
        {
            TeamStats s = Of(team);
            if (s != null)
            {
                s.BuildingsBuilt++;
            }
        }

        // The gate money and the manual cash-out are Wood, the lode is Silver.
        public void OnIncome(Team team, ResourceType type, int amount)
        {
            TeamStats s = Of(team);
            // Zero or negative amounts are ignored, so a refund cannot lower a total.
            if (s == null || amount <= 0)
            {
                return;
            }
            if (type == ResourceType.Wood)
            {
                s.WoodEarned += amount;
            }
            else if (type == ResourceType.Stone)
            {
                s.SilverEarned += amount;
            }
        }

        public void OnBountyCollected(Team team, int dollars)
        {
            TeamStats s = Of(team);
            if (s == null)
            {
                return;
            }
            // Counted even at zero dollars; only a positive payout adds to BountyDollars.
            s.BountiesCollected++;
            if (dollars > 0)
            {
                s.BountyDollars += dollars;
            }
        }

        public void OnLodeHeld(Team owner, float dt)
        {
            TeamStats s = Of(owner);
            if (s != null && dt > 0f)
            {
                s.LodeSeconds += dt;
            }
        }

        public void Tick(float dt)
        {
            // Non-positive dt is ignored, so a paused or stalled frame cannot shorten the match.
            if (dt > 0f)
            {
                DurationSeconds += dt;
            }
        }

        public void Reset()
        {
            Red.Reset();
            Blue.Reset();
            DurationSeconds = 0f;
        }

        public static string Clock(float seconds)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f)
            {
                // NaN, infinite and negative times print as 0:00.
                seconds = 0f;
            }
            int total = (int)Math.Floor(seconds);
            // Floors to whole seconds: 125.7 gives "2:05". Minutes are not wrapped into hours.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", total / 60, total % 60);
        }

        // The winner's highlight line, or "" when nobody earned it.
        public static string MvpLine(MatchStats s, Team winner)
        {
            string value;
            // Returns a format string with a {0} slot, or "" when nothing qualifies; value fills
            // the slot.
            return MvpLine(s, winner, out value);
        }

        // The line AND its value.
        public static string MvpLine(MatchStats s, Team winner, out string value)
        {
            value = "";
            if (s == null)
            {
                return "";
            }
            TeamStats mine = s.Of(winner);
            if (mine == null)
            {
                return "";
            }
            TeamStats theirs = s.Of(Factions.Enemy(winner));
            // The iron only counts with enough time held, at least half the match, and more than the loser.
            if (mine.LodeSeconds >= LodeMinSeconds && s.DurationSeconds > 0f
                && mine.LodeSeconds >= LodeMinShare * s.DurationSeconds
                && mine.LodeSeconds > theirs.LodeSeconds)
            {
                value = Clock(mine.LodeSeconds);
                return "Lode held for {0}";
            }
            // Needs both the minimum and a strict lead; a tie with the loser prints nothing.
            if (mine.Kills >= KillsMin && mine.Kills > theirs.Kills)
            {
                value = mine.Kills.ToString(CultureInfo.InvariantCulture);
                return "Most kills: {0}";
            }
            if (mine.BuildingsBuilt >= BuildingsMin && mine.BuildingsBuilt > theirs.BuildingsBuilt)
            {
                value = mine.BuildingsBuilt.ToString(CultureInfo.InvariantCulture);
                return "Most buildings: {0}";
            }
            return "";
        }
    }
}
