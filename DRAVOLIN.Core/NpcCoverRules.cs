using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Where a horse takes cover while someone is shooting at it. The horse stops on the
    /// far side of an obstacle, away from the shooter, and peeks out from either side of
    /// it. Everything in here is plain numbers, with nothing about the game inside it.
    /// </summary>
    public static class NpcCoverRules
    {
        /// <summary>How far from its own place a horse looks for cover when it is shot at.</summary>
        public const float SearchRadius = 12f;
        /// <summary>How often the cover is looked for while the fire keeps coming.</summary>
        public const float SearchEvery = 1.5f;
        /// <summary>How long a run for cover is held while something is shot at it.</summary>
        public const float HoldSeconds = 6f;
        /// <summary>Within this close a shooter is answered on the spot – a run for cover
        /// that ends two metres away is not shelter from that gun.</summary>
        public const float MinShooterDistance = 6f;
        /// <summary>How far past the gun's range a shooter still makes a run for cover worth it.</summary>
        public const float ShooterRangeMul = 1.25f;
        /// <summary>The horse stops this far across the cover to its own side of it.</summary>
        public const float Margin = 0.9f;
        /// <summary>A rock or a stack too small to hide a horse behind is no cover at all.</summary>
        public const float MinHeight = 1.2f;
        /// <summary>A crate is no cover, a wall is.</summary>
        public const float MinWidth = 1.2f;
        /// <summary>How often the horse comes out from the other side while it is being shot.</summary>
        public const float PeekEvery = 2.5f;
        /// <summary>How long each look – from cover and back again.</summary>
        public const float PeekSeconds = 2f;
        /// <summary>What a candidate costs when it lies beyond the shooter's gun range.</summary>
        public const float OutOfRangePenalty = 20f;

        /// <summary>Only a horse that is taking fire, with no order, outside a posse and not
        /// pursuing, from a shooter neither too close nor too far, runs for cover.</summary>
        public static bool ShouldSeek(bool underFire, bool hasOrder, bool inPosse, Stance stance,
            float shooterDistance, float gunRange)
        {
            // Both distance bounds are inclusive. With a gun range of 20, a shooter from 6 m up to
            // 25 m sends the horse to cover, while one at 5.9 m or 25.1 m does not. Any one of the
            // four flags alone keeps the horse where it is.
            return underFire && !hasOrder && !inPosse && stance != Stance.Pursue
                && shooterDistance >= MinShooterDistance && shooterDistance <= gunRange * ShooterRangeMul;
        }

        /// <summary>A fence has no depth at all – it is not cover and never was.</summary>
        public static bool IsObstacle(float width, float depth, float height)
            => height >= MinHeight && System.Math.Max(width, depth) >= MinWidth;

        /// <summary>The standing spot of an obstacle: in line with the shooter and over to
        /// the side away from it.</summary>
        public static void CoverSpot(float cx, float cz, float ex, float ez, float sx, float sz,
            out float x, out float z)
        {
            // (dx, dz) is the unit direction from the shooter through the cover's centre, so the
            // spot always lies on the side facing away from the shooter.
            Away(cx, cz, sx, sz, out float dx, out float dz);
            // ex and ez are the footprint's half sizes along X and Z. Example: with halves 2 by 1
            // and the shooter straight down -X, the ray leaves at 2, so the horse stands 2.9 past
            // the centre. From a diagonal the Z edge comes first at 1.41, and the spot sits 2.31
            // out along the diagonal.
            float clear = ExitDistance(dx, dz, ex, ez) + Margin;
            x = cx + dx * clear;
            z = cz + dz * clear;
        }

        /// <summary>A look around the corner – the horse stands a step off the end of the
        /// cover on one side and leans. <c>side</c> is 1 or -1.</summary>
        public static void PeekSpot(float cx, float cz, float ex, float ez, float sx, float sz, int side,
            out float x, out float z)
        {
            // The peek starts from the cover spot itself, so it stays on the sheltered side and
            // only moves sideways.
            CoverSpot(cx, cz, ex, ez, sx, sz, out float sx2, out float sz2);
            Away(cx, cz, sx, sz, out float awayX, out float awayZ);
            // Sidestep – perpendicular to the line towards the shooter, to either side.
            float px = -awayZ * (side < 0 ? -1f : 1f);
            // (px, pz) is the away direction turned a quarter turn and still of unit length. Any
            // negative side takes one flank; zero and positive take the other.
            float pz = awayX * (side < 0 ? -1f : 1f);
            // Clear of the obstacle end-on, on the far side of it.
            float clear = Math.Abs(px) * ex + Math.Abs(pz) * ez;
            // clear is the footprint's half size measured along the sidestep. For a sidestep
            // straight along Z it is exactly ez.
            x = sx2 + px * (clear + 0.54f);
            z = sz2 + pz * (clear + 0.54f);
        }

        /// <summary>How bad a candidate is – nearer to the gunman wins, and one beyond the
        /// shooter's gun range costs a penalty on top.</summary>
        public static float Score(float distanceFromGunman, float distanceFromShooter, float gunRange)
            => distanceFromGunman + (distanceFromShooter > gunRange ? OutOfRangePenalty : 0f);

        /// <summary>
        /// Gives the unit direction from the shooter (sx, sz) to the point (cx, cz).
        /// </summary>
        private static void Away(float cx, float cz, float sx, float sz, out float dx, out float dz)
        {
            dx = cx - sx; dz = cz - sz;
            // A length under 0.01 takes the fixed +X direction below instead of being divided by,
            // which would give NaN or a wild direction.
            float len = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // No reading of where the gun is – any direction is as good as the next.
            if (len < 0.01f) { dx = 1f; dz = 0f; return; }
            dx /= len; dz /= len;
        }

        // How far along (dx, dz) the point leaves the obstacle's footprint – the nearer edge
        // in X or Z, for a footprint given as (halfX, halfZ).
        private static float ExitDistance(float dx, float dz, float ex, float ez)
        {
            // An axis the direction barely moves along is never the one the ray leaves through, so
            // it gets MaxValue and the other axis decides. Away always returns unit length, so
            // both components are never under 1e-4 at once.
            float tx = Math.Abs(dx) > 1e-4f ? ex / Math.Abs(dx) : float.MaxValue;
            float tz = Math.Abs(dz) > 1e-4f ? ez / Math.Abs(dz) : float.MaxValue;
            return Math.Min(tx, tz);
        }
    }

    /// <summary>
    /// Which stage each victory clock is in, so that a stage change is reported once:
    /// running, half done, the final stretch, and stopped.
    /// </summary>
    public sealed class VictoryClockWatch
    {
        /// <summary>The last stretch of a winning run, in seconds.</summary>
        public const float FinalSeconds = 30f;

        /// <summary>Stage 0 = not counting, 1 = running, 2 = half done, 3 = final.</summary>
        public static int StageOf(float left, float need)
        {
            // A clock with no need or no time left is stage 0, whatever the other value is.
            if (left <= 0f || need <= 0f) return 0;
            // The final stretch is tested before half done, so a short run skips stage 2: need 40
            // with 20 left gives 3. With need 300, 200 left is 1, 150 is 2 and 30 is 3.
            if (left <= FinalSeconds) return 3;
            if (left <= need * 0.5f) return 2;
            return 1;
        }

        /// <summary>0 red – 3 blue wealth: the counting the clock can do at once.</summary>
        public static int Slot(Team team, bool wealth)
        {
            // Teams other than Red and Blue have no slot and are never tracked.
            if (team != Team.Red && team != Team.Blue) return -1;
            // Red 0, Blue 1, Red wealth 2, Blue wealth 3, each holding one stored stage.
            return (team == Team.Blue ? 1 : 0) + (wealth ? 2 : 0);
        }

        /// <summary>
        /// Reports a stage only when it rises, so calling every frame gives each stage once per
        /// run. A stage that falls back, say from 3 to 1, is stored silently and reports again when
        /// it climbs.
        /// </summary>
        public ClockEvent Update(Team team, bool wealth, float left, float need)
        {
            int slot = Slot(team, wealth);
            if (slot < 0) return ClockEvent.None;
            int stage = StageOf(left, need);
            int before = _stage[slot];
            _stage[slot] = stage;
            // Dropping to 0 reports Stopped only if the clock was counting; an idle clock stays
            // silent.
            if (stage == 0)
                return before > 0 ? ClockEvent.Stopped : ClockEvent.None;
            if (stage <= before) return ClockEvent.None;
            // The cast relies on ClockEvent's values 1, 2 and 3 meaning the same stages as
            // StageOf.
            return (ClockEvent)stage;
        }

        /// <summary>Back to the start of a match.</summary>
        public void Reset()
        {
            // Every slot goes back to 0, so each clock's first stage in the next match reports
            // again.
            Array.Clear(_stage, 0, _stage.Length);
        }

        /// <summary>
        /// Indexed by Slot, 0 to 3.
        /// </summary>
        private readonly int[] _stage = new int[4];
    }

    /// <summary>
    /// The alarm rings once when a team's marshal is shot at, not in every frame the shots
    /// keep falling.
    /// </summary>
    public sealed class MarshalAlarm
    {
        /// <summary>How long the bell stays quiet after ringing once – then a new shooting is news again.</summary>
        public const float CooldownSeconds = 15f;
        public const string MsgUnderFire = "Our marshal is under fire!";
        public const string MsgYouUnderFire = "You are under fire, Marshal!";

        /// <summary>True when the alarm rings now (only once per cooldown).</summary>
        public bool Raise(Team team, float now)
        {
            // Each team has its own bell. The first call always rings, since now minus negative
            // infinity is infinite. A ring at 100 silences calls until 115, and a call at exactly
            // 115 rings.
            if (team == Team.Red) { if (now - _red < CooldownSeconds) return false; _red = now; return true; }
            if (team == Team.Blue) { if (now - _blue < CooldownSeconds) return false; _blue = now; return true; }
            // Any other team never rings.
            return false;
        }

        /// <summary>A new match – the bells ring again right away.</summary>
        public void Reset() { _red = _blue = float.NegativeInfinity; }

        private float _red = float.NegativeInfinity, _blue = float.NegativeInfinity;
    }

    /// <summary>
    /// The objective panel's numbers and words. The rows are the victory paths.
    /// </summary>
    public static class ObjectiveText
    {
        // The panel's fixed words.
        public const string Title = "HOW TO WIN";
        public const string RowMarshal = "Shoot their marshal";
        public const string OurMarshal = "our marshal";
        public const string TheirMarshal = "theirs";
        /// <summary>
        /// {0} is the minutes and {1} the number of districts, the same order as CardLaw.
        /// </summary>
        public const string RowLaw = "Law: town hall + {1} districts {0} min";
        public const string RowLawShowdown = "Showdown: hold the town hall {0} min";
        public const string RowFort = "Destroy their camp core";
        /// <summary>
        /// Our count, their count, then the total.
        /// </summary>
        public const string ChipDistricts = "Districts: we {0} · they {1} of {2}";
        public const string RowWealth = "Wealth: keep {0} $ for {1} min";
        public const string TimeEndsIn = "The match ends in {0}: then the town hall decides";
        /// <summary>Who a district or the hall belongs to.</summary>
        public const string Us = "we";
        public const string Them = "they";
        public const string OwnerOurs = "ours";
        public const string OwnerTheirs = "theirs";
        public const string OwnerNobody = "nobody";
        /// <summary>The two clocks whose win needs the town hall are replaced by the showdown when times runs out.</summary>
        public const string ShowdownIn = "Showdown at the town hall in {0}";

        // The card that explains the paths once, on the title screen.
        public const string CardTitle = "FOUR WAYS TO WIN";
        public const string CardMarshal = "Shoot the enemy marshal (and guard your own)";
        public const string CardLaw = "Rule Dusty Creek – the town hall and {1} more districts – for {0} minutes";
        public const string CardWealth = "Gather {0} $ and keep it for {1} minutes";
        public const string CardFort = "Destroy the enemy camp core";
        public const string CardShowdown = "At minute {0} comes the showdown: only the town hall decides. At minute {1} the match ends. You see how it goes in the panel on the right.";
        public const string CardArrival = "The marshals arrive after {0} minutes – until then nobody can shoot them. Law and wealth count from minute {1}. Build up and take the points!";

        public const string Victory = "VICTORY";
        public const string Defeat = "DEFEAT";

        // The end screen's named reasons, one per victory kind and way round.
        public const string WonMarshal = "We shot the enemy marshal.";
        public const string LostMarshal = "The enemy shot our marshal.";
        /// <summary>
        /// {0} is the winner's dollars and {1} the minutes, as ReasonArgs builds them. A line may
        /// use only one of the two.
        /// </summary>
        public const string WonLaw = "We ruled Dusty Creek for {1} minutes and brought the law to the valley.";
        public const string LostLaw = "The enemy ruled Dusty Creek for {1} minutes and brought the law to the valley.";
        public const string WonWealth = "We kept {0} $ for {1} minutes and bought the valley.";
        public const string LostWealth = "The enemy kept {0} $ for {1} minutes and bought the valley.";
        public const string WonShowdown = "We held the town hall in the showdown.";
        public const string LostShowdown = "The enemy held the town hall in the showdown.";
        public const string WonTimeUp = "Time ran out and we held the most of the valley.";
        public const string LostTimeUp = "Time ran out and the enemy held the most of the valley.";
        public const string WonFort = "We destroyed the enemy camp core.";
        public const string LostFort = "The enemy destroyed our camp core.";
        public const string WonSurrender = "The enemy surrendered.";
        public const string LostSurrender = "We surrendered.";
        // What the loser missed out on – one line naming the path they left open.
        public const string TipMarshal = "Next time: keep gunslingers by your marshal – the panel on the right shows his health.";
        public const string TipLaw = "Next time: taking back the town hall or just one district stops the law clock.";
        public const string TipWealth = "Next time: raid their stagecoach and shipments, or win another way first.";
        public const string TipShowdown = "Next time: be at the town hall in the last minutes – in the showdown only it counts.";
        public const string TipTimeUp = "Next time: hold the town hall when the hour runs out – it decides first, then the districts, the points and the dollars.";
        public const string TipFort = "Next time: walls, towers and gunmen around the camp – and shoot their field guns first.";
        public const string TipSurrender = "Next time: hold the districts of the town early – they pay and give the law.";
        public const string HeldSinceOurs = "We held it from {0} · the match lasted {1}";
        public const string HeldSinceTheirs = "They held it from {0} · the match lasted {1}";
        public const string MatchLasted = "The match lasted {0}";

        /// <summary>The big time on the clocks – the hands carry nothing.</summary>
        public static string Clock(int seconds)
        {
            // Negative seconds show as 0:00. Minutes are not wrapped into hours: 125 gives "2:05"
            // and 3725 gives "62:05".
            if (seconds < 0) seconds = 0;
            int m = seconds / 60;
            return m + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>How long one kind of victory needs to hold – zero for the kinds that have no clock.</summary>
        public static float NeedFor(VictoryKind kind)
        {
            switch (kind)
            {
                // These holds must stay in step with the whole-minute figures below: 180 s is
                // ShowdownMinutes 3, and 300 s is LawMinutes and WealthMinutes 5.
                case VictoryKind.Showdown: return 180f;
                case VictoryKind.Wealth: return 300f;
                case VictoryKind.Law: return 300f;
                default: return 0f;
            }
        }

        /// <summary>When the winner's long run began, given when it ended – -1 when the kind has no long run.</summary>
        public static int HeldSince(VictoryKind kind, int endedAt)
        {
            float need = NeedFor(kind);
            // Example: a law win at 1000 s began at 700 s. One at 250 s clamps to 0 rather than
            // going negative.
            return need > 0f ? Math.Max(0, endedAt - (int)need) : -1;
        }
        // The whole-minute figures the words use.
        public static int LawDistricts { get { return 3; } }
        public static int LawMinutes { get { return 5; } }
        public static int WealthMinutes { get { return 5; } }
        public static int ShowdownMinutes { get { return 3; } }
        public static int ShowdownAtMinutes { get { return 45; } }
        public static int EndAtMinutes { get { return 60; } }
        public static int ArrivalMinutes { get { return 5; } }
        public static int AltFromMinutes { get { return 30; } }

        /// <summary>What a named end reason is filled in with – the winner's figures, and
        /// the length of the hold it describes, which changes with the kind.</summary>
        public static object[] ReasonArgs(VictoryKind kind, int winnerGold)
        {
            // Minutes are whole: 300 s gives 5, 180 s gives 3, and a kind without a clock gives 0.
            return new object[] { winnerGold, (int)(NeedFor(kind) / 60f) };
        }

        /// <summary>The key to show under the result line for this kind and way round.</summary>
        public static string ReasonKey(VictoryKind kind, bool weWon)
        {
            switch (kind)
            {
                case VictoryKind.Law: return weWon ? WonLaw : LostLaw;
                case VictoryKind.Wealth: return weWon ? WonWealth : LostWealth;
                case VictoryKind.Showdown: return weWon ? WonShowdown : LostShowdown;
                case VictoryKind.TimeUp: return weWon ? WonTimeUp : LostTimeUp;
                case VictoryKind.Fort: return weWon ? WonFort : LostFort;
                case VictoryKind.Surrender: return weWon ? WonSurrender : LostSurrender;
                // Any kind not listed, the marshal shot included, falls to the marshal line.
                default: return weWon ? WonMarshal : LostMarshal;
            }
        }
        /// <summary>What the loser missed out on – the path that was theirs to take.</summary>
        public static string TipKey(VictoryKind kind, bool weWon)
        {
            if (weWon) return "";
            switch (kind)
            {
                case VictoryKind.Law: return TipLaw;
                case VictoryKind.Wealth: return TipWealth;
                case VictoryKind.Showdown: return TipShowdown;
                case VictoryKind.TimeUp: return TipTimeUp;
                case VictoryKind.Fort: return TipFort;
                case VictoryKind.Surrender: return TipSurrender;
                default: return TipMarshal;
            }
        }
        public const string LawStoppedTheirs = "We broke the enemy's rule over the town – their law clock stopped";
        public const string LawStoppedOurs = "We lost a district – our law clock stopped";
        public const string ShowdownStoppedTheirs = "The enemy lost the town hall – their showdown clock stopped";
        public const string ShowdownStoppedOurs = "We lost the town hall – our showdown clock stopped";
        /// <summary>
        /// {2} is the dollar figure, so these lines need at least three format arguments even
        /// though they leave {0} and {1} unused.
        /// </summary>
        public const string WealthStoppedTheirs = "The enemy is under {2} $ – their purchase is off";
        public const string WealthStoppedOurs = "We are under {2} $ – our purchase is off";

        /// <summary>The panel line that matches one clock report. "Ours" is the team whose
        /// clock it is, seen from the team the line is said to.</summary>
        public static string ClockKey(ClockEvent e, bool wealth, bool showdown, bool ours)
        {
            if (e == ClockEvent.None) return "";
            // A stop picks its line from the same wealth, showdown and ours choice as a rising
            // stage. The three rising stages share one line each.
            if (e == ClockEvent.Stopped)
            {
                // Wealth wins over showdown: when wealth is true the showdown flag is not read.
                if (!wealth) return showdown ? (ours ? ShowdownStoppedOurs : ShowdownStoppedTheirs) : (ours ? LawStoppedOurs : LawStoppedTheirs);
                return ours ? WealthStoppedOurs : WealthStoppedTheirs;
            }
            if (!wealth)
                return showdown ? (ours ? ShowdownOurs : ShowdownTheirs) : (ours ? LawOurs : LawTheirs);
            return ours ? WealthOurs : WealthTheirs;
        }

        // The shown rows, and the clock lines.
        public const string TheyHoldValley = "THE ENEMY RULES THE TOWN – {0}";
        public const string WeHoldValley = "WE RULE THE TOWN – {0}";
        public const string TheyHoldLode = "THE ENEMY HOLDS THE TOWN HALL – {0}";
        public const string WeHoldLode = "WE HOLD THE TOWN HALL – {0}";
        public const string TheyAreRich = "THE ENEMY IS BUYING THE VALLEY – {0}";
        public const string WeAreRich = "WE ARE BUYING THE VALLEY – {0}";
        public const string ToggleHint = "F2 or click: fold / hide / show";
        public const string CountsFrom = "counts from {0}";
        public const string LawTheirs = "The enemy rules the town – they win by law in {0}. Take back the town hall or a district!";
        public const string LawOurs = "We rule the town – hold on for {0} and we win!";
        public const string ShowdownTheirs = "The enemy holds the town hall – showdown lost in {0}. Take it back!";
        public const string ShowdownOurs = "We hold the town hall – hold on for {0} and we win!";
        public const string WealthTheirs = "The enemy has {1} $ – they buy the valley in {0}. Raid their wagons!";
        public const string WealthOurs = "We have {1} $ – keep it for {0} and we buy the valley!";
        public const string ShowdownNow = "Showdown: only the town hall counts";
    }
}
