/*
 * Tracks the town districts as capture points and works out who rules the town. ValleyHold takes a
 * snapshot of that state together with the owners of three outer points, and VictoryTracker scores
 * that snapshot on each tick. The tracker reads only the snapshot, so district changes reach it
 * only when a new ValleyHold is built with From. On each tick the tracker advances the match clock
 * and updates the law and wealth timers. It then checks law, then wealth, then time-up, and
 * returns at most one winning team along with the kind of victory.
 */
using System;

namespace DRAVOLIN.Core
{
    /// <summary>The town's districts as capture points, and who rules the town.</summary>
    public sealed class TownControl
    {
        /// <summary>
        /// Holds one capture point per district, indexed by the DistrictId value; a DistrictId
        /// outside 0 to Count - 1 makes the lookups below throw IndexOutOfRangeException.
        /// </summary>
        readonly CapturePoint[] _districts = new CapturePoint[TownDistrictRules.Count];

        public TownControl()
        {
            for (int i = 0; i < _districts.Length; i++)
            {
                _districts[i] = new CapturePoint();
            }
        }

        public CapturePoint Point(DistrictId d)
        {
            return _districts[(int)d];
        }

        public Team Owner(DistrictId d)
        {
            return _districts[(int)d].Owner;
        }

        /// <summary>
        /// Counts only for Red and Blue; any other team, None included, gets 0 rather than the
        /// number of unowned districts.
        /// </summary>
        public int Held(Team t)
        {
            if (t != Team.Red && t != Team.Blue)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < _districts.Length; i++)
            {
                if (_districts[i].Owner == t)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>The holder of the town hall, when it also holds enough districts.</summary>
        public Team Ruler
        {
            get
            {
                Team hall = Owner(DistrictId.TownHall);
                // Held includes the town hall itself, so Red with the hall and three other
                // districts (4 in all) rules, while the hall plus two does not.
                if (hall == Team.None || Held(hall) < TownDistrictRules.RuleNeeds)
                {
                    return Team.None;
                }
                return hall;
            }
        }

        /// <summary>Ticks one district; the team the bank pays, with its silver, or none.</summary>
        public Team Tick(DistrictId d, int redCount, int blueCount, float dt, out int silver)
        {
            // Every district's capture point is ticked, but only the bank's result is reported.
            // silver is set to 0 first so that it always has a defined value.
            silver = 0;
            Team paid = _districts[(int)d].Tick(redCount, blueCount, dt);
            if (d != DistrictId.Bank || paid == Team.None)
            {
                return Team.None;
            }
            // The bank pays a fixed amount whenever its capture point's Tick returns a team.
            silver = TownDistrictRules.BankSilverPerTick;
            return paid;
        }

        public void Set(DistrictId d, float progress, Team owner)
        {
            _districts[(int)d].Set(progress, owner);
        }

        public void Reset()
        {
            for (int i = 0; i < _districts.Length; i++)
            {
                _districts[i].Reset();
            }
        }
    }

    /// <summary>
    /// An unchanging snapshot of who holds what at one moment; both Tick and TimeUpLeader score
    /// from it.
    /// </summary>
    public readonly struct ValleyHold
    {
        public readonly Team TownHall;

        public readonly Team Ruler;

        public readonly Team Lode;

        public readonly Team Ranch;

        public readonly Team Station;

        public readonly int RedDistricts;

        public readonly int BlueDistricts;

        /// <summary>
        /// Takes the two district counts before the three outer owners, unlike the field order;
        /// From passes them in this order.
        /// </summary>
        public ValleyHold(Team townHall, Team ruler, int redDistricts, int blueDistricts, Team lode, Team ranch, Team station)
        {
            TownHall = townHall;
            Ruler = ruler;
            RedDistricts = redDistricts;
            BlueDistricts = blueDistricts;
            Lode = lode;
            Ranch = ranch;
            Station = station;
        }

        /// <summary>
        /// Reads the hall owner, the ruler and both district counts from the town at the moment of
        /// the call; the caller supplies the three outer owners.
        /// </summary>
        public static ValleyHold From(TownControl town, Team lode, Team ranch, Team station)
        {
            return new ValleyHold(
                town.Owner(DistrictId.TownHall),
                town.Ruler,
                town.Held(Team.Red),
                town.Held(Team.Blue),
                lode,
                ranch,
                station);
        }

        /// <summary>Outer points held: lode, ranch and station.</summary>
        public int OuterPoints(Team t)
        {
            // Returns 0 to 3; asking for Team.None counts the outer points that no one holds.
            return (Lode == t ? 1 : 0) + (Ranch == t ? 1 : 0) + (Station == t ? 1 : 0);
        }
    }

    public sealed class VictoryTracker
    {
        /// <summary>Ruling the town (town hall plus 4 districts) for five minutes wins.</summary>
        public const float LawSeconds = 300f;

        public const float WealthSeconds = 300f;

        public const int WealthGold = 5000;

        public const float AltVictoriesAfter = 1800f;

        public const float ShowdownAfter = 2700f;

        public const float ShowdownWarnBefore = 60f;

        /// <summary>Law and wealth victories count only after this much game time.</summary>
        public float ArmedAfter { get; set; }

        /// <summary>When the showdown begins.</summary>
        public float ShowdownAt { get; set; } = ShowdownAfter;

        /// <summary>Seconds to hold the town hall to win the showdown.</summary>
        public const float ShowdownSeconds = 180f;

        public const float WarnSecondsLeft = 30f;

        /// <summary>Match length.</summary>
        public const float TimeLimit = 3600f;

        public float EndAt { get; set; } = TimeLimit;

        /// <summary>
        /// Seconds each team has held the hall (law) or 5000 or more gold (wealth) without a break;
        /// any tick without that condition resets the timer to 0.
        /// </summary>
        float _redLaw;
        float _blueLaw;
        float _redWealth;
        float _blueWealth;
        float _elapsed;

        public const string MsgWonLaw = "{0} rule Dusty Creek – the town hall and most of the town held";

        public const string MsgWonFort = "{0} brought down the enemy fort";

        public const string MsgWonSurrender = "{0} won – the enemy surrendered";

        public const string MsgWonWealth = "{0} bought the valley – {1} dollars in the treasury";

        public const string MsgLawCountdown = "{0} rule the town – law in {1} s!";

        public const string MsgWealthCountdown = "{0} are rich – they buy the valley in {1} s!";

        /// <summary>
        /// ArmedAfter starts at 0, so law and wealth count from the start unless UseClock or the
        /// setter moves it.
        /// </summary>
        public bool Armed => _elapsed >= ArmedAfter;

        public float Elapsed => _elapsed;

        /// <summary>True once the clock has reached the final showdown.</summary>
        public bool Showdown => _elapsed >= ShowdownAt;

        public const string MsgShowdownSoon =
            "Showdown in one minute: then the town hall alone decides the match";

        public const string MsgShowdownStart =
            "Showdown! Whoever holds the town hall for {0} s wins the valley";

        public const string MsgShowdownCountdown = "{0} hold the town hall – showdown won in {1} s!";

        public const string MsgWonShowdown = "{0} won the showdown at the town hall";

        public const string MsgShowdownTag = "SHOWDOWN";

        public const string MsgShowdownTagLeft = "SHOWDOWN – {0} s";

        public const string MsgWealthHint = "Wealth victory: keep {0} dollars for 3 minutes";

        /// <summary>Warn this long before time runs out.</summary>
        public const float TimeWarnBefore = 300f;

        public const string MsgTimeSoon =
            "Five minutes left: at 60:00 whoever holds the town hall wins (no one: more districts, then more points, then more dollars)";

        public const string MsgWonTimeUp = "{0} held the most of the valley when time ran out";

        public void UseClock(in MatchClock c)
        {
            // Arming waits for the later of the two clock times; the showdown start and the end
            // time are copied as given.
            ArmedAfter = Math.Max(c.Arrival, c.AltAfter);
            ShowdownAt = c.ShowdownAt;
            EndAt = c.TimeLimit;
        }

        /// <summary>Seconds until the showdown, 0 once it has begun.</summary>
        public float ShowdownIn => Math.Max(0f, ShowdownAt - _elapsed);

        /// <summary>What the warning countdown counts: 300 s of law, 180 s of town hall in the showdown.</summary>
        public float LawNeeded => Showdown ? ShowdownSeconds : LawSeconds;

        public float LawHeld(Team t)
        {
            // Teams other than Red and Blue always read 0 here and in WealthHeld.
            return t == Team.Red ? _redLaw : t == Team.Blue ? _blueLaw : 0f;
        }

        public float WealthHeld(Team t)
        {
            return t == Team.Red ? _redWealth : t == Team.Blue ? _blueWealth : 0f;
        }

        public Team Tick(in ValleyHold v, int redGold, int blueGold, float dt, out VictoryKind kind)
        {
            // kind stays Marshal whenever no team is returned.
            kind = VictoryKind.Marshal;
            // A zero or negative dt leaves the clock and every timer unchanged.
            if (dt <= 0f)
            {
                return Team.None;
            }
            _elapsed += dt;

            bool armed = Armed;
            // Before the showdown only the ruler (hall plus enough districts) counts; from
            // ShowdownAt on, owning the hall alone is enough.
            Team hallHolder = Showdown && v.TownHall != Team.None ? v.TownHall : v.Ruler;
            bool someoneRules = armed && hallHolder != Team.None;

            // Only one team can be hallHolder, so at most one law timer is above 0 after this; the
            // other resets, and both reset while not armed.
            _redLaw = someoneRules && hallHolder == Team.Red ? _redLaw + dt : 0f;
            _blueLaw = someoneRules && hallHolder == Team.Blue ? _blueLaw + dt : 0f;

            // Wealth is a timer victory too: it only counts once the match has armed, so the clock is flat before.
            _redWealth = armed && redGold >= WealthGold ? _redWealth + dt : 0f;
            _blueWealth = armed && blueGold >= WealthGold ? _blueWealth + dt : 0f;

            float law = LawNeeded;
            // The win is reported as Law only if the holder also rules and already has 300 s.
            // Because the showdown needs just 180 s, a win there usually comes as Showdown; for
            // example, Red holding the hall with only two districts wins after 180 s.
            VictoryKind byLaw = v.Ruler == hallHolder && LawHeld(hallHolder) >= LawSeconds
                ? VictoryKind.Law
                : VictoryKind.Showdown;
            // Law is checked before wealth, so it wins out when both are due on the same tick.
            if (_redLaw >= law)
            {
                kind = byLaw;
                return Team.Red;
            }
            if (_blueLaw >= law)
            {
                kind = byLaw;
                return Team.Blue;
            }

            bool red = _redWealth >= WealthSeconds;
            bool blue = _blueWealth >= WealthSeconds;
            // If both teams reach 300 s of wealth, the one with more gold wins. With equal gold
            // neither wins on this tick; both timers keep running, so the first later tick with
            // different gold decides.
            if (red && (!blue || redGold > blueGold))
            {
                kind = VictoryKind.Wealth;
                return Team.Red;
            }
            if (blue && (!red || blueGold > redGold))
            {
                kind = VictoryKind.Wealth;
                return Team.Blue;
            }

            // From EndAt on, every tick asks for a leader; a full tie returns None and the match
            // goes on, still open to law and wealth wins.
            if (_elapsed >= EndAt)
            {
                Team leader = TimeUpLeader(v, redGold, blueGold);
                if (leader != Team.None)
                {
                    kind = VictoryKind.TimeUp;
                    return leader;
                }
            }

            return Team.None;
        }

        /// <summary>When the clock runs out, score the match: town hall first, then districts, then outer points, then dollars.</summary>
        public static Team TimeUpLeader(in ValleyHold v, int redGold, int blueGold)
        {
            // Breaks ties in order. For example, with no hall owner and 3 districts each, Red
            // holding lode and ranch beats Blue holding the station; if all four measures are
            // equal, no one leads.
            if (v.TownHall == Team.Red || v.TownHall == Team.Blue)
            {
                return v.TownHall;
            }
            if (v.RedDistricts != v.BlueDistricts)
            {
                return v.RedDistricts > v.BlueDistricts ? Team.Red : Team.Blue;
            }
            int red = v.OuterPoints(Team.Red);
            int blue = v.OuterPoints(Team.Blue);
            if (red != blue)
            {
                return red > blue ? Team.Red : Team.Blue;
            }
            if (redGold != blueGold)
            {
                return redGold > blueGold ? Team.Red : Team.Blue;
            }
            return Team.None;
        }

        /// <summary>Seconds until the time-up leader decides, 0 once it has.</summary>
        public float TimeLeft => Math.Max(0f, EndAt - _elapsed);

        public float LawLeft(Team t)
        {
            // Reads 0 for a team whose timer is 0. The target switches from 300 to 180 at the
            // showdown, so a team with 150 s of law sees 150 s left before ShowdownAt and 30 s
            // after it.
            return LawHeld(t) <= 0f ? 0f : Math.Max(0f, LawNeeded - LawHeld(t));
        }

        public float WealthLeft(Team t)
        {
            return WealthHeld(t) <= 0f ? 0f : Math.Max(0f, WealthSeconds - WealthHeld(t));
        }

        public void Reset()
        {
            // Clears the timers and the clock but keeps ArmedAfter, ShowdownAt and EndAt, so times
            // set by UseClock survive a reset.
            _redLaw = _blueLaw = _redWealth = _blueWealth = _elapsed = 0f;
        }

        public void SkipAhead(float seconds)
        {
            // Moves only the clock; law and wealth timers are not advanced, and zero or negative
            // seconds are ignored, so arming, the showdown or the end can be reached without any
            // law time building up.
            if (seconds > 0f)
            {
                _elapsed += seconds;
            }
        }
    }
}
