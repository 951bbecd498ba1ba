/*
 * Keeps the round's replicated state and the server-only bookkeeping behind it. On the server,
 * live objects such as the purses, armories, wanted board, vote trackers, claim sites and victory
 * tracker change first. Helpers like SyncPurse, WriteStats, WriteTeam and SyncPrices then copy
 * what clients may see into SyncVars, which the public getters read on both peers. Some getters
 * branch on IsServerInitialized to read the live server object instead. News goes out as
 * ObserversRpcs; each client filters by the local avatar's team before posting through
 * GameHud.Announce. Update drives the clock and stops ticking once ServerWin has set a winner.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The match's shared state: what every client reads of the round – each side's purse, age,
    /// techs and armory, the capture points and the town, the clock, the votes and the end.
    /// The server changes it only through the core's rules; clients see it through the
    /// SyncVars below and hear about it through the Rpcs. GameServer spawns one per match.
    /// </summary>
    public class MatchState : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnStartNetwork and cleared in OnStopNetwork only while it still points at this
        /// object, so a newer match's instance is never wiped by an older one shutting down.
        /// </summary>
        public static MatchState Instance { get; private set; }

        /// <summary>Where the local side was last attacked; the marshal's Space jumps there.</summary>
        public static Vector3? LastAlarmAt { get; private set; }

        /// <summary>The winner's highlight line of the last match (a format key) and its value.</summary>
        public static string LastMvpKey { get; private set; } = "";
        public static string LastMvpValue { get; private set; } = "";

        /// <summary>The last match's tallies per side, in the scoreboard's row order; null before the end.</summary>
        public static int[] LastRed { get; private set; }
        /// <summary>
        /// Both arrays come from Tallies, so index 0 is kills, 1 deaths, 2 buildings built, 3
        /// buildings lost, 4 lode seconds, 5 silver earned and 6 wood earned.
        /// </summary>
        public static int[] LastBlue { get; private set; }

        /// <summary>GameServer's telegram: spawns what the telegram calls for; false when it cannot now.</summary>
        public static Func<Team, Telegram, bool> ServerTelegramHandler;

        /// <summary>
        /// Clears every static, the telegram handler included, so the handler has to be set again
        /// before ServerSendTelegram can return true.
        /// </summary>
        internal static void ResetStatics()
        {
            Instance = null;
            LastAlarmAt = null;
            LastMvpKey = LastMvpValue = "";
            LastRed = LastBlue = null;
            ServerTelegramHandler = null;
        }

        /// <summary>One side's state that KingdomStats does not carry.</summary>
        public struct TeamSync
        {
            public byte Armory;
            /// <summary>
            /// Whole seconds, rounded up by ServerSetCrateLeft and never below zero.
            /// </summary>
            public short CrateLeft;
            public byte Requests;
            /// <summary>
            /// Whole-second cooldowns written by ServerSyncAbilities; clients answer AbilityLeft
            /// from these, while the server computes from Abilities directly.
            /// </summary>
            public short ScoutLeft, TrainLeft;
            public byte Escorts;                 // bit per squad whose leader may take deputies along
            public int ScoutUntil;               // match second the scout's look ends
            public float ScoutX, ScoutZ;
            /// <summary>
            /// Filled by SyncPrices. A default struct holds zeros here, so MarketPrice on a client
            /// treats any value of zero or less as the neutral 1.
            /// </summary>
            public float WoodPrice, FoodPrice, SilverPrice;
            /// <summary>
            /// Mirror whether each vote is running, written by SyncVotes after every change to a
            /// vote.
            /// </summary>
            public bool SurrenderVote, NoConfidenceVote;
        }

        // ---- synced ----

        public readonly SyncVar<KingdomStats> _redStats = new SyncVar<KingdomStats>();
        /// <summary>
        /// Both stats SyncVars hold structs, so every change follows the same path: Stats copies
        /// the value out, the copy is edited, and WriteStats assigns it back. Editing the copy
        /// alone would never reach the SyncVar or the clients.
        /// </summary>
        public readonly SyncVar<KingdomStats> _blueStats = new SyncVar<KingdomStats>();
        /// <summary>
        /// TeamSync follows the same copy, edit and assign path through TeamOf and WriteTeam.
        /// </summary>
        public readonly SyncVar<TeamSync> _redTeam = new SyncVar<TeamSync>();
        public readonly SyncVar<TeamSync> _blueTeam = new SyncVar<TeamSync>();
        /// <summary>
        /// Written once in OnStartServer from GameServer.Mode; Mode, Clock and FullKit all derive
        /// from it.
        /// </summary>
        public readonly SyncVar<byte> _mode = new SyncVar<byte>();
        /// <summary>
        /// Whole match seconds, the floor of _elapsed, refreshed once a second in Update and frozen
        /// by ServerWin.
        /// </summary>
        public readonly SyncVar<int> _matchSeconds = new SyncVar<int>();
        public readonly SyncVar<int> _draftSeconds = new SyncVar<int>();
        /// <summary>
        /// Holds Team.None until ServerWin; its OnChange hook stamps _wonAt on every peer.
        /// </summary>
        public readonly SyncVar<byte> _winner = new SyncVar<byte>();
        public readonly SyncVar<byte> _howWon = new SyncVar<byte>();
        public readonly SyncVar<bool> _showdown = new SyncVar<bool>();
        public readonly SyncVar<int> _showdownIn = new SyncVar<int>();
        public readonly SyncVar<int> _trainIn = new SyncVar<int>();
        // Capture points and districts, each packed by PackCapture: the bar, the holder, the contest.
        public readonly SyncVar<int> _lode = new SyncVar<int>();
        public readonly SyncVar<int> _ranch = new SyncVar<int>();
        public readonly SyncVar<int> _station = new SyncVar<int>();
        /// <summary>
        /// DistrictVar falls back to this one, so any district id it does not list maps to the town
        /// hall's value.
        /// </summary>
        public readonly SyncVar<int> _townHall = new SyncVar<int>();
        public readonly SyncVar<int> _saloon = new SyncVar<int>();
        public readonly SyncVar<int> _bank = new SyncVar<int>();
        public readonly SyncVar<int> _store = new SyncVar<int>();
        public readonly SyncVar<int> _church = new SyncVar<int>();
        public readonly SyncVar<int> _sheriff = new SyncVar<int>();
        // The fallen town buildings, a bit each (TownRuinRules.MaxBuildings = 192).
        public readonly SyncVar<ulong> _ruins0 = new SyncVar<ulong>();
        /// <summary>
        /// Building i lives in word i / 64 at bit i &amp; 63. For example, building 70 goes to
        /// _ruins1, bit 6.
        /// </summary>
        public readonly SyncVar<ulong> _ruins1 = new SyncVar<ulong>();
        public readonly SyncVar<ulong> _ruins2 = new SyncVar<ulong>();

        // ---- server only ----

        public readonly MatchRules Rules = new MatchRules();
        /// <summary>
        /// Reset by ServerResetDistricts and read every frame by Update, through ValleyHold.From,
        /// for the victory tick.
        /// </summary>
        public readonly TownControl Town = new TownControl();
        /// <summary>
        /// Cooldowns here are measured against Time.time, not _elapsed, so they keep running while
        /// the match clock is paused.
        /// </summary>
        public readonly AbilityCooldowns Abilities = new AbilityCooldowns();

        /// <summary>
        /// The real purses exist only on the server. Clients rebuild copies from the synced
        /// KingdomStats through TreasurySnapshot.
        /// </summary>
        private readonly Treasury _redPurse = NewPurse();
        private readonly Treasury _bluePurse = NewPurse();
        private readonly ArmoryState _redArmory = new ArmoryState();
        private readonly ArmoryState _blueArmory = new ArmoryState();
        private readonly WantedBoard _wantedBoard = new WantedBoard();
        /// <summary>
        /// A buffer reused once a second; it is cleared before WantedBoard.Expire fills it with the
        /// posters that ran out.
        /// </summary>
        private readonly List<WantedPoster> _expired = new List<WantedPoster>();
        private readonly VictoryTracker _victory = new VictoryTracker();
        private readonly RallyBoard _rallies = new RallyBoard();
        private readonly AlarmBoard _alarms = new AlarmBoard();
        /// <summary>
        /// Every hit with a known attacker is recorded; on a kill, Resolve fills _assisters, which
        /// is itself a reused buffer.
        /// </summary>
        private readonly AssistTracker _assists = new AssistTracker();
        private readonly List<int> _assisters = new List<int>();
        private readonly MarshalAlarm _marshalAlarm = new MarshalAlarm();
        private readonly VictoryClockWatch _clocks = new VictoryClockWatch();
        private readonly SurrenderVote[] _surrender = { new SurrenderVote(), new SurrenderVote() };
        /// <summary>
        /// Unlike surrender, which uses the default settings, no-confidence votes carry their own
        /// share needed and their own length.
        /// </summary>
        private readonly SurrenderVote[] _noConfidence =
        {
            new SurrenderVote(NoConfidenceRules.Share, NoConfidenceRules.VoteSeconds),
            new SurrenderVote(NoConfidenceRules.Share, NoConfidenceRules.VoteSeconds)
        };
        /// <summary>
        /// The match time of each side's last failed vote, or -1 if none has failed. The offer
        /// checks compare it with _elapsed to enforce a cooldown.
        /// </summary>
        private readonly float[] _surrenderFailedAt = { -1f, -1f };
        private readonly float[] _noConfidenceFailedAt = { -1f, -1f };
        /// <summary>
        /// Starts as if each side's last telegram was sent a full cooldown before match time zero.
        /// </summary>
        private readonly float[] _telegramAt = { -DoctrineRules.TelegramSeconds, -DoctrineRules.TelegramSeconds };
        /// <summary>
        /// Indexed [side, good], with goods in GoodIndex order: wood 0, food 1, silver 2. Each
        /// holds the multiplier right after the last sale, starting at 1.
        /// </summary>
        private readonly float[,] _price = { { 1f, 1f, 1f }, { 1f, 1f, 1f } };
        /// <summary>
        /// The _elapsed time of each side's last sale of each good; MarketRules.Recover lets the
        /// price climb back from it.
        /// </summary>
        private readonly float[,] _soldAt = new float[2, 3];
        /// <summary>
        /// Keyed by the shooter's ObjectId; the value is the Time.time of that shooter's last
        /// reveal.
        /// </summary>
        private readonly Dictionary<int, float> _lastShotReveal = new Dictionary<int, float>();
        private readonly ClaimSite[] _claims = NewClaims();
        /// <summary>
        /// The packed state last sent for each claim. On the server it is compared against the site
        /// to send only changes; on clients RpcClaim fills it.
        /// </summary>
        private readonly ushort[] _claimState = new ushort[ClaimSite.Count];
        /// <summary>
        /// Advanced only in Update while the match runs, so it pauses during the draft, while
        /// GameServer awaits the start, and after a win. The market, telegram, vote and poster
        /// timings all read it.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// The next whole second of _elapsed at which the once-a-second block in Update runs.
        /// </summary>
        private float _nextSecond;

        /// <summary>Clients read the wanted posters from here; the server keeps them in its board.</summary>
        public readonly List<WantedSync> Wanted = new List<WantedSync>();

        /// <summary>
        /// Local Time.time when a winner appeared, or -1 while there is none; RestartIn counts down
        /// from it.
        /// </summary>
        private float _wonAt = -1f;

        private static Treasury NewPurse()
        {
            // Treasury takes wood, gold, stone and food in that order, as TreasurySnapshot also
            // passes them.
            return new Treasury(Balance.StartWood, Balance.StartGold, Balance.StartStone, Balance.StartFood);
        }

        private static ClaimSite[] NewClaims()
        {
            ClaimSite[] claims = new ClaimSite[ClaimSite.Count];
            for (int i = 0; i < claims.Length; i++)
            {
                claims[i] = new ClaimSite();
            }

            return claims;
        }

        // ---- life cycle ----

        public override void Awake()
        {
            base.Awake();
            // Subscribed in Awake rather than in a server callback, so the hook fires on clients
            // too and each peer has its own _wonAt.
            _winner.OnChange += OnWinnerChanged;
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            Instance = this;
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _mode.Value = (byte)GameServer.Mode;
            _victory.UseClock(Clock);
            // Read once here so clients have a showdown countdown before the first once-a-second
            // update.
            _showdownIn.Value = Mathf.CeilToInt(_victory.ShowdownIn);
            // Every server-side hit passes through OnServerHit until OnStopServer unsubscribes it.
            Unit.ServerHit += OnServerHit;
            foreach (Team t in Sides)
            {
                KingdomStats s = Stats(t);
                // Both sides begin in the camp era; SyncPurse, the armory mask and SyncPrices then
                // publish the starting purse, starting armory and neutral prices.
                s.Era = (byte)Era.Camp;
                s.KingIsAI = true;   // until a player takes the seat
                WriteStats(t, s);
                SyncPurse(t);
                TeamSync ts = TeamOf(t);
                ts.Armory = ArmoryOf(t).Mask;
                WriteTeam(t, ts);
                SyncPrices(t);
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            Unit.ServerHit -= OnServerHit;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A new match: the old record and the old alarm are gone.
            LastRed = LastBlue = null;
            LastMvpKey = LastMvpValue = "";
            LastAlarmAt = null;
            MessageFeed.ClearForNewMatch();
            MarkerView.ClearAll();
        }

        private void OnWinnerChanged(byte prev, byte next, bool asServer)
        {
            // Example: when the winner changes from None to Red, _wonAt becomes the current time;
            // when it changes back to None, _wonAt becomes -1 and RestartIn reads 0.
            _wonAt = next != (byte)Team.None ? Time.time : -1f;
        }

        private static readonly Team[] Sides = { Team.Red, Team.Blue };

        private static int Side(Team t)
        {
            // Anything other than Blue lands on index 0, so Team.None would use Red's slot. That
            // is why many server entry points test IsSide before indexing.
            return t == Team.Blue ? 1 : 0;
        }

        private static bool IsSide(Team t)
        {
            return t == Team.Red || t == Team.Blue;
        }

        // ---- the treasury ----

        public KingdomStats Stats(Team team)
        {
            // Returns a copy of the struct; for a team that is neither side it returns a zeroed
            // default, so every getter built on it reads 0 or false.
            return team == Team.Blue ? _blueStats.Value : team == Team.Red ? _redStats.Value : default(KingdomStats);
        }

        /// <summary>
        /// Writes for any team other than Red or Blue are dropped silently.
        /// </summary>
        private void WriteStats(Team team, KingdomStats s)
        {
            if (team == Team.Red)
            {
                _redStats.Value = s;
            }
            else if (team == Team.Blue)
            {
                _blueStats.Value = s;
            }
        }

        private TeamSync TeamOf(Team team)
        {
            return team == Team.Blue ? _blueTeam.Value : team == Team.Red ? _redTeam.Value : default(TeamSync);
        }

        private void WriteTeam(Team team, TeamSync s)
        {
            if (team == Team.Red)
            {
                _redTeam.Value = s;
            }
            else if (team == Team.Blue)
            {
                _blueTeam.Value = s;
            }
        }

        /// <summary>
        /// These read the synced stats, so they give the same answer on server and client, up to
        /// replication delay.
        /// </summary>
        public int Wood(Team team) => Stats(team).Wood;
        public int Stone(Team team) => Stats(team).Stone;
        public int Gold(Team team) => Stats(team).Gold;
        public int Food(Team team) => Stats(team).Food;

        private Treasury PurseOf(Team team)
        {
            return team == Team.Red ? _redPurse : team == Team.Blue ? _bluePurse : null;
        }

        /// <summary>The side's purse: the live one on the server (the rules spend from it), a copy on clients.</summary>
        public Treasury TreasuryOf(Team team)
        {
            // On the server the live purse is returned, and the rules spend from it directly. For
            // Team.None, PurseOf is null, so the call falls through to a zeroed snapshot.
            Treasury purse = IsServerInitialized ? PurseOf(team) : null;
            return purse ?? TreasurySnapshot(team);
        }

        /// <summary>A copy of the side's purse that planners may look at without touching the real one.</summary>
        public Treasury TreasurySnapshot(Team team)
        {
            KingdomStats s = Stats(team);
            return new Treasury(s.Wood, s.Gold, s.Stone, s.Food);
        }

        private void SyncPurse(Team team)
        {
            // Copies the four amounts from the live purse into the stats and assigns them back;
            // every change to a purse must be followed by this call, or clients keep the old
            // amounts.
            Treasury purse = PurseOf(team);
            if (purse == null)
            {
                return;
            }

            KingdomStats s = Stats(team);
            s.Wood = purse.Wood;
            s.Stone = purse.Stone;
            s.Gold = purse.Gold;
            s.Food = purse.Food;
            WriteStats(team, s);
        }

        public void ServerAdd(Team team, ResourceType type, int amount)
        {
            Treasury purse = PurseOf(team);
            // A zero or negative amount is ignored, so this can only add.
            if (purse == null || amount <= 0)
            {
                return;
            }

            purse.Add(type, amount);
            SyncPurse(team);
        }

        /// <summary>Pays the cost if the purse holds it all; a refusal touches nothing.</summary>
        public bool ServerTrySpend(Team team, Cost cost)
        {
            Treasury purse = PurseOf(team);
            // On a refusal, SyncPurse is skipped because the purse has not changed.
            if (purse == null || !purse.TrySpend(cost))
            {
                return false;
            }

            SyncPurse(team);
            return true;
        }

        /// <summary>The territory's 6 s pay, and the per-minute rate the resource bar shows.</summary>
        public void ServerPayTerritory(Team team, Cost paid, Cost perMinute)
        {
            Treasury purse = PurseOf(team);
            if (purse == null)
            {
                return;
            }

            purse.Add(paid);
            // Only wood and stone are noted as income here, even though gold and food may be paid
            // too.
            GameServer.ServerNoteIncome(team, ResourceType.Wood, paid.Wood);
            GameServer.ServerNoteIncome(team, ResourceType.Stone, paid.Stone);
            SyncPurse(team);
            KingdomStats s = Stats(team);
            // The per-minute rates are narrowed to short for the synced struct.
            s.RateWood = (short)perMinute.Wood;
            s.RateSilver = (short)perMinute.Stone;
            s.RateGold = (short)perMinute.Gold;
            s.RateFood = (short)perMinute.Food;
            WriteStats(team, s);
        }

        public Cost BuildCostFor(Team team, BuildingType type)
        {
            return DoctrineRules.BuildCost(type, TechMask(team), DoctrineOf(team));
        }

        // ---- the market ----

        private static int GoodIndex(MarketGood g)
        {
            // Anything that is neither food nor wood maps to the silver slot, index 2.
            return g == MarketGood.Food ? 1 : g == MarketGood.Wood ? 0 : 2;
        }

        /// <summary>The price multiplier of one lot now: down with each sale, back up with time.</summary>
        public float MarketPrice(Team team, MarketGood g)
        {
            if (!IsSide(team))
            {
                return 1f;
            }

            if (IsServerInitialized)
            {
                int t = Side(team), i = GoodIndex(g);
                // The server derives the current price from the stored post-sale multiplier and
                // the seconds since that sale, so prices recover without any stored timer.
                return MarketRules.Recover(_price[t, i], _elapsed - _soldAt[t, i]);
            }

            TeamSync s = TeamOf(team);
            // Clients see the price from the last SyncPrices call, which runs after each sale and
            // once a second in Update.
            float price = g == MarketGood.Food ? s.FoodPrice : g == MarketGood.Wood ? s.WoodPrice : s.SilverPrice;
            return price > 0f ? price : 1f;
        }

        public SaleVerdict ServerSell(Team team, MarketGood g, out int gold)
        {
            gold = 0;
            Treasury purse = PurseOf(team);
            bool hasMarket = Structure.Count(team, BuildingType.Market) > 0;
            SaleVerdict verdict = MarketRules.Check(hasMarket, purse, g, Winner != Team.None);
            if (verdict != SaleVerdict.Ok || !purse.TrySpend(MarketRules.Lot(g)))
            {
                return verdict;
            }

            // The price is read before _price is lowered, so this lot pays the current price and
            // only later lots pay the reduced one.
            float price = MarketPrice(team, g);
            gold = MarketRules.Dollars(g, price);
            purse.Add(ResourceType.Gold, gold);
            int t = Side(team), i = GoodIndex(g);
            _price[t, i] = MarketRules.AfterSale(price);
            // Resetting the sale time restarts the recovery from the new, lower multiplier.
            _soldAt[t, i] = _elapsed;
            SyncPurse(team);
            SyncPrices(team);
            return verdict;
        }

        private void SyncPrices(Team team)
        {
            TeamSync s = TeamOf(team);
            s.WoodPrice = MarketPrice(team, MarketGood.Wood);
            s.FoodPrice = MarketPrice(team, MarketGood.Food);
            s.SilverPrice = MarketPrice(team, MarketGood.Silver);
            WriteTeam(team, s);
        }

        // ---- ages ----

        public Era EraOf(Team team) => (Era)Stats(team).Era;

        public AgeBlock AgeCheck(Team team)
        {
            // Uses TreasuryOf, so the server checks the live purse and a client checks the synced
            // snapshot.
            return AgeRules.CanAdvance(EraOf(team), TreasuryOf(team));
        }

        public void ServerSetEra(Team team, Era era)
        {
            KingdomStats s = Stats(team);
            s.Era = (byte)era;
            // The railway flag follows the era: true from the wood era up, false below it.
            s.Railway = era >= Era.Wood;
            WriteStats(team, s);
            RpcEra((byte)team, (byte)era);
        }

        [ObserversRpc]
        private void RpcEra(byte team, byte era)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null || (byte)me.Team != team)
            {
                return;
            }

            // Reaching the wood era announces the railway message instead of the age name.
            GameHud.Announce((Era)era == Era.Wood ? Loc.T(AgeRules.MsgRailway) : Loc.T(AgeRules.AgeName((Era)era)), MessageKind.Good, me.transform.position);
        }

        // ---- techs and the armory ----

        public byte TechMask(Team team) => Stats(team).Techs;

        /// <summary>Techs ordered by telegraph and not yet delivered.</summary>
        public byte TechsOnTheWay(Team team) => Stats(team).TechsOnTheWay;

        public void ServerSetOrdered(Team team, Tech tech, bool on)
        {
            KingdomStats s = Stats(team);
            // Sets or clears one tech's bit in the on-the-way mask and leaves the owned techs
            // untouched.
            s.TechsOnTheWay = on ? ResearchRules.With(s.TechsOnTheWay, tech) : ResearchRules.Without(s.TechsOnTheWay, tech);
            WriteStats(team, s);
        }

        /// <summary>The team owns the tech from now on; what was on the way for it has arrived.</summary>
        public void ServerGrant(Team team, Tech tech)
        {
            if (!IsSide(team))
            {
                return;
            }

            KingdomStats s = Stats(team);
            s.Techs = ResearchRules.With(s.Techs, tech);
            // Owning a tech and having it on the way are kept exclusive: granting sets the owned
            // bit and clears the pending one.
            s.TechsOnTheWay = ResearchRules.Without(s.TechsOnTheWay, tech);
            WriteStats(team, s);
            RpcTech((byte)team, (byte)tech, false);
        }

        public void ServerAnnounceShipment(Team team, Tech tech)
        {
            RpcTech((byte)team, (byte)tech, true);
        }

        [ObserversRpc]
        private void RpcTech(byte team, byte tech, bool shipment)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null || !IsSide(me.Team))
            {
                return;
            }

            // Both sides hear about every shipment and delivery. The local side gets the good-news
            // wording, and the enemy side gets an alarm naming the team.
            bool ours = (byte)me.Team == team;
            string name = Loc.T(ResearchRules.NameOf((Tech)tech));
            string text = shipment
                ? Loc.F(ours ? ResearchRules.MsgShipmentOurs : ResearchRules.MsgShipmentTheirs, name)
                : ours ? Loc.F(ResearchRules.MsgDelivered, name) : Loc.F(ResearchRules.MsgEnemyGot, Loc.TeamName((Team)team), name);
            // The ping points at the station when the map has one, otherwise at the listener.
            GameHud.Announce(text, ours ? MessageKind.Good : MessageKind.Alarm, GameMap.Instance != null && GameMap.Instance.Station != null ? GameMap.Instance.Station.position : me.transform.position);
        }

        private ArmoryState ArmoryOf(Team team)
        {
            // Any team other than Blue gets Red's armory; ServerTryUnlockMedkit tests IsSide
            // before it gets here.
            return team == Team.Blue ? _blueArmory : _redArmory;
        }

        public byte ArmoryMask(Team team) => TeamOf(team).Armory;

        public bool MedkitUnlocked(Team team) => MedkitRules.IsUnlocked(ArmoryMask(team));

        public bool ServerTryUnlockMedkit(Team team)
        {
            // MedkitRules checks the era and the purse and spends from it; only on success are the
            // purse and the armory mask republished.
            if (!IsSide(team) || !MedkitRules.TryUnlock(ArmoryOf(team), EraOf(team), PurseOf(team)))
            {
                return false;
            }

            SyncPurse(team);
            TeamSync s = TeamOf(team);
            s.Armory = ArmoryOf(team).Mask;
            WriteTeam(team, s);
            return true;
        }

        /// <summary>Tells the side what its armory now hands out; 200 is the medkit (it has no WeaponKind).</summary>
        public void ServerAnnounceUnlock(Team team, WeaponKind kind)
        {
            string text = (byte)kind == 200
                ? "The armory hands out medkits now – every gunslinger carries one"
                : Loc.F("{0} unlocked in the armory", kind.ToString());
            ServerToast(team, text);
        }

        /// <summary>Posse hands out every class and gun from the start.</summary>
        public bool FullKit => MatchModeRules.FullKit(Mode);

        /// <summary>Whether the side's armory hands out the weapon.</summary>
        public bool IsUnlocked(Team team, WeaponKind kind)
        {
            return FullKit || ArmoryRules.IsUnlocked(ArmoryMask(team), kind);
        }

        /// <summary>What the side's settlement unlocks of the classes: its age, charter and buildings.</summary>
        public ClassRules.Unlocks ClassUnlocks(Team team)
        {
            // In full-kit mode every flag is true and dynamite is open from the camp era on.
            bool all = FullKit;
            return new ClassRules.Unlocks
            {
                Era = EraOf(team),
                DynamiteEra = all ? Era.Camp : DoctrineRules.DynamiteEra(DoctrineOf(team)),
                Rifle = all || ArmoryRules.IsUnlocked(ArmoryMask(team), WeaponKind.Rifle),
                Telegraph = all || Structure.Count(team, BuildingType.Telegraph) > 0,
                DoctorOffice = all || Structure.Count(team, BuildingType.DoctorOffice) > 0,
                Stables = all || Structure.Count(team, BuildingType.Stables) > 0,
                Gatling = all || Structure.Count(team, BuildingType.SheriffOffice) > 0,
                Cantina = all || Structure.Count(team, BuildingType.Cantina) > 0,
            };
        }

        public bool ClassUnlocked(Team team, GunslingerClass c)
        {
            return ClassRules.Unlocked(c, ClassUnlocks(team));
        }

        // ---- capture points, the town and claims ----

        private static int PackCapture(float progress, Team owner, bool contested)
        {
            // The bar uses the low 11 bits, the owner the next 2, and the contest flag bit 13. For
            // example, progress 0.5 gives round(500) + 1000 = 1500, and BarOf(1500) = 500 / 1000 =
            // 0.5. Progress -1 packs to 0. The top value, 2000, fits below 2048, so it never
            // spills into the owner bits.
            int bar = Mathf.RoundToInt(Mathf.Clamp(progress, -1f, 1f) * 1000f) + 1000;   // 0..2000
            return bar | ((byte)owner & 3) << 11 | (contested ? 1 << 13 : 0);
        }

        private static float BarOf(int packed) => ((packed & 0x7FF) - 1000) / 1000f;
        /// <summary>
        /// Only the low two bits of the team survive packing.
        /// </summary>
        private static Team OwnerOf(int packed) => (Team)((packed >> 11) & 3);
        private static bool ContestedOf(int packed) => (packed & (1 << 13)) != 0;

        private SyncVar<int> PointVar(CapturePointId id)
        {
            switch (id)
            {
                case CapturePointId.Ranch: return _ranch;
                case CapturePointId.Station: return _station;
                // The lode is the fallback for any id not listed.
                default: return _lode;
            }
        }

        private SyncVar<int> DistrictVar(DistrictId id)
        {
            switch (id)
            {
                case DistrictId.Saloon: return _saloon;
                case DistrictId.Bank: return _bank;
                case DistrictId.Store: return _store;
                case DistrictId.Church: return _church;
                case DistrictId.Sheriff: return _sheriff;
                default: return _townHall;
            }
        }

        // The bar runs from -1 (Blue holds) to +1 (Red holds), as CapturePoint's does.
        public Team PointOwner(CapturePointId id) => OwnerOf(PointVar(id).Value);
        public float PointProgress(CapturePointId id) => BarOf(PointVar(id).Value);
        public bool PointContested(CapturePointId id) => ContestedOf(PointVar(id).Value);
        public Team LodeOwner => PointOwner(CapturePointId.Lode);
        public float LodeProgress => PointProgress(CapturePointId.Lode);

        public void ServerSetPoint(CapturePointId id, float progress, Team owner, bool contested)
        {
            PointVar(id).Value = PackCapture(progress, owner, contested);
        }

        public void ServerSetLode(float progress, Team owner, bool contested)
        {
            ServerSetPoint(CapturePointId.Lode, progress, owner, contested);
        }

        public void ServerAnnouncePoint(CapturePointId id, Team owner)
        {
            RpcPoint((byte)id, (byte)owner);
        }

        [ObserversRpc]
        private void RpcPoint(byte id, byte owner)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            GameMap map = GameMap.Instance;
            // Spectators and players without a side hear nothing. The map may still be missing, in
            // which case the ping falls back to the listener.
            if (me == null || !IsSide(me.Team))
            {
                return;
            }

            CapturePointId point = (CapturePointId)id;
            string name = point == CapturePointId.Ranch ? "the ranch" : point == CapturePointId.Station ? "the station" : "the silver lode";
            Transform place = map == null ? null : point == CapturePointId.Ranch ? map.Ranch : point == CapturePointId.Station ? map.Station : map.ContestedLode;
            bool ours = (byte)me.Team == owner;
            GameHud.Announce(Loc.F(ours ? "We took {0}" : "The enemy took {0}", Loc.T(name)),
                ours ? MessageKind.Good : MessageKind.Alarm, place != null ? place.position : me.transform.position);
        }

        public Team DistrictOwner(DistrictId id) => OwnerOf(DistrictVar(id).Value);
        public float DistrictProgress(DistrictId id) => BarOf(DistrictVar(id).Value);
        public bool DistrictContested(DistrictId id) => ContestedOf(DistrictVar(id).Value);

        public int DistrictsHeld(Team team)
        {
            int n = 0;
            for (int i = 0; i < TownDistrictRules.Count; i++)
            {
                // For a team that is not a side, every test fails, so the count is 0.
                if (IsSide(team) && DistrictOwner((DistrictId)i) == team)
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>Whoever holds the town hall and enough of the town, as the clients see it.</summary>
        public Team TownRuler
        {
            get
            {
                Team hall = DistrictOwner(DistrictId.TownHall);
                // The hall's holder rules only with at least RuleNeeds districts, the hall
                // included; otherwise the town has no ruler.
                return hall != Team.None && DistrictsHeld(hall) >= TownDistrictRules.RuleNeeds ? hall : Team.None;
            }
        }

        public void ServerSetDistrict(DistrictId id, float progress, Team owner, bool contested)
        {
            DistrictVar(id).Value = PackCapture(progress, owner, contested);
        }

        public void ServerResetDistricts()
        {
            // Clears the server's town logic and zeroes every district's synced bar, owner and
            // contest flag.
            Town.Reset();
            for (int i = 0; i < TownDistrictRules.Count; i++)
            {
                ServerSetDistrict((DistrictId)i, 0f, Team.None, false);
            }
        }

        public int ClaimCount => ClaimSite.Count;

        public static Vector3 ClaimPosition(int i)
        {
            // An index out of range gives the origin. The height is 0, because claims are placed
            // in x and z only.
            return i >= 0 && i < ClaimSite.Count ? new Vector3(ClaimSite.SpotsX[i], 0f, ClaimSite.SpotsZ[i]) : Vector3.zero;
        }

        /// <summary>Who holds the claim, whose stake is going in, and how far the stake (or the pull) is.</summary>
        public void ClaimState(int i, out Team holder, out Team setting, out float progress)
        {
            if (i < 0 || i >= _claimState.Length)
            {
                // An index out of range reads as unclaimed, with no stake going in.
                holder = setting = Team.None;
                progress = 0f;
                return;
            }

            ClaimSite.Unpack(_claimState[i], out holder, out setting, out progress);
        }

        /// <summary>An owned claim extends its owner's building area.</summary>
        public void AddClaimInfluence(Team team, List<InfluenceSource> list)
        {
            for (int i = 0; i < _claimState.Length; i++)
            {
                ClaimState(i, out Team holder, out _, out _);
                // Only claims whose holder is a side add influence, each as a circle of
                // InfluenceRadius around the claim.
                if (holder == team && IsSide(team))
                {
                    Vector3 at = ClaimPosition(i);
                    list.Add(new InfluenceSource(at.x, at.z, ClaimSite.InfluenceRadius));
                }
            }
        }

        private void ServerTickClaims(float dt)
        {
            for (int i = 0; i < _claims.Length; i++)
            {
                Vector3 at = ClaimPosition(i);
                ClaimPresence here = new ClaimPresence();
                foreach (PlayerAvatar p in PlayerAvatar.All)
                {
                    // Only living gunslinger avatars count. Marshals and AI gunmen do not. Squared
                    // distances are compared, so no square root is taken.
                    if (p == null || p.Dead || p.Role != Role.Gunslinger || (p.transform.position - at).sqrMagnitude > ClaimSite.Radius * ClaimSite.Radius)
                    {
                        continue;
                    }

                    if (p.Team == Team.Red)
                    {
                        here.RedGunslingers++;
                    }
                    else if (p.Team == Team.Blue)
                    {
                        here.BlueGunslingers++;
                    }
                }

                // The owner before the tick is kept so a jumped claim can tell the side that lost
                // it.
                Team before = _claims[i].Owner;
                ClaimEvent e = _claims[i].Tick(here, dt);
                if (e == ClaimEvent.Income)
                {
                    // The income goes to the claim's current owner through ServerAdd, which also
                    // republishes the purse.
                    ServerAdd(_claims[i].Owner, ResourceType.Stone, ClaimSite.SilverPerIncome);
                }
                else if (e == ClaimEvent.Staked)
                {
                    ServerToast(_claims[i].Owner, ClaimSite.MsgStakedOurs);
                    ServerToast(Factions.Enemy(_claims[i].Owner), ClaimSite.MsgStakedTheirs);
                }
                else if (e == ClaimEvent.Jumped)
                {
                    ServerToast(before, ClaimSite.MsgJumpedOurs);
                    ServerToast(Factions.Enemy(before), ClaimSite.MsgJumpedTheirs);
                }

                ushort packed = _claims[i].Packed;
                // The RPC is sent only when the packed state changes, so an idle claim costs
                // nothing on the wire.
                if (packed != _claimState[i])
                {
                    _claimState[i] = packed;
                    RpcClaim(i, packed);
                }
            }
        }

        [ObserversRpc(BufferLast = true)]
        private void RpcClaim(int i, ushort packed)
        {
            // On a host, the server's own copy gets the same value again.
            if (i >= 0 && i < _claimState.Length)
            {
                _claimState[i] = packed;
            }
        }

        // ---- town ruins ----

        private SyncVar<ulong> RuinWord(int i) => i < 64 ? _ruins0 : i < 128 ? _ruins1 : _ruins2;

        public bool RuinFallen(int i)
        {
            // Indexes outside 0..MaxBuildings-1 read as standing.
            return i >= 0 && i < TownRuinRules.MaxBuildings && (RuinWord(i).Value & (1UL << (i & 63))) != 0;
        }

        /// <summary>Changes whenever a building falls, so a view redraws only then.</summary>
        public ulong RuinsKey => _ruins0.Value ^ (_ruins1.Value * 0x9E3779B97F4A7C15UL) ^ (_ruins2.Value * 0xC2B2AE3D27D4EB4FUL);

        public void ServerSetRuin(int i)
        {
            if (i < 0 || i >= TownRuinRules.MaxBuildings)
            {
                return;
            }

            SyncVar<ulong> word = RuinWord(i);
            // This only sets bits. Assigning back through Value marks the word for sync, so
            // clients and RuinsKey see the fall.
            word.Value |= 1UL << (i & 63);
        }

        // ---- resource nodes ----

        /// <summary>Nothing takes from a node yet, so a node holds its full capacity.</summary>
        public int NodeLeft(int id, NodeKind kind) => NodeRules.Capacity(kind);

        /// <summary>A new match: groves set on fire in the last one stand again.</summary>
        public void ServerResetNodes()
        {
            // Only the burnt state resets; NodeLeft reports full capacity regardless.
            ResourceNode.ResetBurning();
        }

        // ---- the clock and the draft ----

        public MatchMode Mode => (MatchMode)_mode.Value;
        public MatchClock Clock => MatchModeRules.Clock(Mode);
        public int MatchSeconds => _matchSeconds.Value;
        /// <summary>
        /// Whether the marshals have arrived is the mode's clock applied to the synced whole
        /// seconds, so every peer answers alike.
        /// </summary>
        public bool MarshalsArrived => Clock.Arrived(MatchSeconds);

        /// <summary>Seconds left in the king draft; 0 once the match runs.</summary>
        public int DraftSeconds => _draftSeconds.Value;

        public void ServerSetDraftSeconds(int seconds)
        {
            // Negative values clamp to 0, which lets KingAI and Update treat the draft as over.
            _draftSeconds.Value = Mathf.Max(0, seconds);
        }

        public int TrainIn => _trainIn.Value;

        public void ServerSetTrainIn(int seconds)
        {
            _trainIn.Value = Mathf.Max(0, seconds);
        }

        public bool ShowdownOn => _showdown.Value;
        public int ShowdownIn => _showdownIn.Value;

        /// <summary>The showdown's tag for the HUD: empty before it, with the holder's seconds once it counts.</summary>
        public string ShowdownTag()
        {
            if (!ShowdownOn)
            {
                return "";
            }

            // Shows the longer of the two law timers. When neither is counting, the tag without
            // seconds is shown.
            int left = Mathf.Max(LawLeft(Team.Red), LawLeft(Team.Blue));
            return left > 0 ? Loc.F(VictoryTracker.MsgShowdownTagLeft, left) : Loc.T(VictoryTracker.MsgShowdownTag);
        }

        public int LawLeft(Team team) => Stats(team).LawLeft;
        public int WealthLeft(Team team) => Stats(team).WealthLeft;

        // ---- the king ----

        public bool KingIsAI(Team team) => Stats(team).KingIsAI;

        public void ServerSetKingAI(Team team, bool ai)
        {
            KingdomStats s = Stats(team);
            s.KingIsAI = ai;
            WriteStats(team, s);
        }

        /// <summary>The marshal fell: the other side wins the match.</summary>
        public void ServerKingKilled(Team team)
        {
            // Team.None and other non-sides are ignored, so an unowned death ends nothing.
            if (IsSide(team))
            {
                ServerWin(Factions.Enemy(team), VictoryKind.Marshal);
            }
        }

        // ---- charter and telegram ----

        public Doctrine DoctrineOf(Team team) => (Doctrine)Stats(team).Doctrine;

        /// <summary>A side chooses its charter once.</summary>
        public void ServerChooseDoctrine(Team team, Doctrine d)
        {
            // A side keeps its first valid charter; later calls, including KingAI's on activation,
            // do nothing.
            if (!IsSide(team) || !DoctrineRules.IsValid(d) || DoctrineOf(team) != Doctrine.None)
            {
                return;
            }

            KingdomStats s = Stats(team);
            s.Doctrine = (byte)d;
            WriteStats(team, s);
            RpcDoctrine((byte)team, (byte)d);
        }

        [ObserversRpc]
        private void RpcDoctrine(byte team, byte d)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me != null && (byte)me.Team == team)
            {
                GameHud.Announce(Loc.F(DoctrineRules.MsgChosen, Loc.T(DoctrineRules.NameOf((Doctrine)d)), Loc.T(DoctrineRules.DescriptionOf((Doctrine)d))));
            }
        }

        /// <summary>Seconds until the side's telegram is ready again.</summary>
        public int TelegramLeft(Team team)
        {
            if (!IsSide(team))
            {
                return 0;
            }

            // The server computes from the last send time and _elapsed. Clients read the short
            // that Update refreshes once a second and that SyncTelegram writes on each send.
            return IsServerInitialized
                ? Mathf.CeilToInt(DoctrineRules.TelegramLeft(_telegramAt[Side(team)], _elapsed))
                : Stats(team).TelegramLeft;
        }

        /// <summary>Wires the charter's telegram through GameServer; false when there is none to send now.</summary>
        public bool ServerSendTelegram(Team team)
        {
            Doctrine d = DoctrineOf(team);
            Telegram telegram = DoctrineRules.TelegramOf(d);
            // Every check runs before the handler. The handler spawns the telegram's effect, and
            // only when it returns true does the cooldown start and the news go out.
            if (!IsSide(team) || telegram == Telegram.None || TelegramLeft(team) > 0 || Winner != Team.None
                || ServerTelegramHandler == null || !ServerTelegramHandler(team, telegram))
            {
                return false;
            }

            _telegramAt[Side(team)] = _elapsed;
            SyncTelegram(team);
            RpcTelegram((byte)team, (byte)telegram);
            return true;
        }

        private void SyncTelegram(Team team)
        {
            KingdomStats s = Stats(team);
            s.TelegramLeft = (short)TelegramLeft(team);
            WriteStats(team, s);
        }

        [ObserversRpc]
        private void RpcTelegram(byte team, byte telegram)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null || !IsSide(me.Team))
            {
                return;
            }

            bool ours = (byte)me.Team == team;
            GameHud.Announce(Loc.F(ours ? DoctrineRules.MsgSentOurs : DoctrineRules.MsgSentTheirs,
                    Loc.TeamName((Team)team), Loc.T(DoctrineRules.NameOf((Telegram)telegram))),
                ours ? MessageKind.Good : MessageKind.Alarm, me.transform.position);
        }

        // ---- abilities, crates, requests ----

        /// <summary>Whole seconds until the ability is ready again.</summary>
        public int AbilityLeft(Team team, MarshalAbility a)
        {
            if (IsServerInitialized)
            {
                // On the server this is computed from Abilities. Clients know only scout and the
                // armored train and report 0 for any other ability.
                return Mathf.CeilToInt(Abilities.Left(team, a, Time.time));
            }

            TeamSync s = TeamOf(team);
            return a == MarshalAbility.ArmoredTrain ? s.TrainLeft : a == MarshalAbility.Scout ? s.ScoutLeft : 0;
        }

        public void ServerSyncAbilities()
        {
            foreach (Team t in Sides)
            {
                TeamSync s = TeamOf(t);
                s.ScoutLeft = (short)AbilityLeft(t, MarshalAbility.Scout);
                s.TrainLeft = (short)AbilityLeft(t, MarshalAbility.ArmoredTrain);
                WriteTeam(t, s);
            }
        }

        public void ServerResetAbilities()
        {
            Abilities.Reset();
            ServerSyncAbilities();
        }

        /// <summary>The scout rides out: the fog lifts around the spot for a while.</summary>
        public void ServerScout(Team team, Vector3 at)
        {
            TeamSync s = TeamOf(team);
            s.ScoutX = at.x;
            s.ScoutZ = at.z;
            // Example: at match second 120 with a 20-second scout, the look lasts until second
            // 140. ScoutActive compares against the synced whole seconds, so it turns off at
            // second 140.
            s.ScoutUntil = MatchSeconds + Mathf.CeilToInt(AbilityRules.ScoutSeconds);
            WriteTeam(team, s);
            ServerHeadline(team, AbilityRules.MsgScout, false, at);
        }

        public bool ScoutActive(Team team, out Vector3 at)
        {
            TeamSync s = TeamOf(team);
            at = new Vector3(s.ScoutX, 0f, s.ScoutZ);
            return IsSide(team) && s.ScoutUntil > MatchSeconds;
        }

        public int CrateLeft(Team team) => TeamOf(team).CrateLeft;

        public void ServerSetCrateLeft(Team team, float seconds)
        {
            TeamSync s = TeamOf(team);
            s.CrateLeft = (short)Mathf.CeilToInt(Mathf.Max(0f, seconds));
            WriteTeam(team, s);
        }

        public int RequestsOpen(Team team) => TeamOf(team).Requests;

        public void ServerSetRequests(Team team, int open)
        {
            TeamSync s = TeamOf(team);
            // The count is clamped to the byte's 0..255 range before the narrowing cast.
            s.Requests = (byte)Mathf.Clamp(open, 0, 255);
            WriteTeam(team, s);
        }

        // ---- wanted posters ----

        /// <summary>What a poster on this unit is: the marshal, a gunslinger, a building, anyone else.</summary>
        public static WantedTarget WantedKindOf(Unit target)
        {
            if (target == null)
            {
                return WantedTarget.Npc;
            }

            // Gates count as buildings for the poster's price and wording.
            if (target.Kind == UnitKind.Building || target.Kind == UnitKind.Gate)
            {
                return WantedTarget.Building;
            }

            PlayerAvatar avatar = target.GetComponent<PlayerAvatar>();
            if (avatar != null && avatar.Role == Role.Marshal)
            {
                return WantedTarget.Marshal;
            }

            return avatar != null ? WantedTarget.Gunslinger : WantedTarget.Npc;
        }

        /// <summary>Pays and puts up the poster, or says why not (WantedBoard decides).</summary>
        public WantedBlock ServerPostWanted(Team team, Unit target)
        {
            WantedTarget kind = WantedKindOf(target);
            // A dead target or one on a friendly side is passed to the board as not hostile; the
            // board decides what that blocks.
            bool hostile = target != null && target.Alive && Factions.AreHostile(team, target.Team);
            // A team without a purse gets an empty one, so the board sees no money rather than
            // null. A missing target is posted with id -1.
            WantedBlock block = _wantedBoard.Post(team, target != null ? target.ObjectId : -1, kind, hostile, PurseOf(team) ?? new Treasury(0, 0, 0, 0), _elapsed);
            if (block != WantedBlock.Ok)
            {
                return block;
            }

            SyncPurse(team);
            SyncWanted();
            RpcWantedNews((byte)team, (byte)kind, WantedRules.PriceOf(kind), 0, target.transform.position);
            return block;
        }

        private void SyncWanted()
        {
            // The whole board is sent every time, and each client's Wanted list is replaced, not
            // patched.
            WantedSync[] all = new WantedSync[_wantedBoard.Posters.Count];
            for (int i = 0; i < all.Length; i++)
            {
                WantedPoster p = _wantedBoard.Posters[i];
                all[i] = new WantedSync { Id = p.TargetId, Team = (byte)p.Team, Reward = (short)p.Reward };
            }

            RpcWanted(all);
        }

        [ObserversRpc(BufferLast = true)]
        private void RpcWanted(WantedSync[] all)
        {
            Wanted.Clear();
            Wanted.AddRange(all);
        }

        // news: 0 posted, 1 collected, 2 taken down by someone else, 3 expired
        [ObserversRpc]
        private void RpcWantedNews(byte team, byte kind, int reward, byte news, Vector3 at)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null || !IsSide(me.Team))
            {
                return;
            }

            bool ours = (byte)me.Team == team;
            string what = Loc.T(((WantedTarget)kind).ToString());
            // News 2 and 3, taken down by someone else and expired, share the expired wording.
            string text = news == 0 ? Loc.F(ours ? WantedRules.MsgPostedOurs : WantedRules.MsgPostedTheirs, what, reward)
                : news == 1 ? (ours ? Loc.F(WantedRules.MsgClaimedOurs, what, reward) : Loc.F(WantedRules.MsgClaimedTheirs, what))
                : Loc.F(WantedRules.MsgExpired, what);
            GameHud.Announce(text, ours ? MessageKind.Good : MessageKind.Alarm, at);
        }

        // ---- rally points ----

        public void ServerSetRally(Team team, TrainerSlot slot, Vector3 at)
        {
            _rallies.Set(team, slot, at.x, at.z);
        }

        public bool RallyFor(Team team, TrainerSlot slot, out Vector3 at)
        {
            bool set = _rallies.TryGet(team, slot, out float x, out float z);
            // Only x and z are stored, so the point is dropped back onto the ground when read.
            at = set ? GameMap.OnGround(new Vector3(x, 0f, z)) : Vector3.zero;
            return set;
        }

        /// <summary>The slot's rally point, or the spot in front of the marshal's desk.</summary>
        public Vector3 RallyOrDefault(Team team, TrainerSlot slot)
        {
            if (RallyFor(team, slot, out Vector3 at))
            {
                return at;
            }

            Transform desk = GameMap.Instance != null ? GameMap.Instance.Throne(team) : null;
            if (desk == null)
            {
                return Vector3.zero;
            }

            // With no rally set, the point is derived from the desk's position and its forward
            // direction on the ground plane.
            RallyRules.DefaultPoint(desk.position.x, desk.position.z, desk.forward.x, desk.forward.z, out float dx, out float dz);
            return GameMap.OnGround(new Vector3(dx, 0f, dz));
        }

        // ---- escorts, population, guards ----

        public bool EscortAllowed(Team team, int squad)
        {
            return EscortRules.Allowed(TeamOf(team).Escorts, squad);
        }

        public void ServerSetEscortPermit(Team team, int squad, bool on)
        {
            // Escort permits live in one byte, so only squads 0 to 7 can be stored.
            if (!IsSide(team) || !SquadRules.IsSquad(squad) || squad >= 8)
            {
                return;
            }

            TeamSync s = TeamOf(team);
            // Example: squad 3 sets or clears bit 3, the value 8, and leaves the other squads'
            // bits alone.
            s.Escorts = on ? (byte)(s.Escorts | (1 << squad)) : (byte)(s.Escorts & ~(1 << squad));
            WriteTeam(team, s);
        }

        public void ServerSetPopulation(Team team, int used, int cap)
        {
            KingdomStats s = Stats(team);
            s.PopUsed = used;
            s.PopCap = cap;
            WriteStats(team, s);
        }

        /// <summary>The production queues, ProductionYard.Pack.</summary>
        public void ServerSetQueues(Team team, long packed)
        {
            KingdomStats s = Stats(team);
            s.Queues = packed;
            WriteStats(team, s);
        }

        public int Guards(Team team) => Stats(team).Guards;
        public int Healers(Team team) => Stats(team).Healers;

        public void ServerChangeGuards(Team team, int delta)
        {
            KingdomStats s = Stats(team);
            // Counts never go below zero, however large a negative delta.
            s.Guards = Mathf.Max(0, s.Guards + delta);
            WriteStats(team, s);
        }

        public void ServerChangeHealers(Team team, int delta)
        {
            KingdomStats s = Stats(team);
            s.Healers = Mathf.Max(0, s.Healers + delta);
            WriteStats(team, s);
        }

        // ---- news and toasts ----

        /// <summary>A line for one side's feed.</summary>
        public void ServerToast(Team team, string englishText)
        {
            if (IsSide(team))
            {
                RpcToast((byte)team, englishText);
            }
        }

        [ObserversRpc]
        private void RpcToast(byte team, string englishText)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me != null && (byte)me.Team == team)
            {
                // Only the English key travels; each client translates it when it posts the line.
                GameHud.Announce(Loc.T(englishText));
            }
        }

        /// <summary>A line for one side's feed with a place on the map; an alarm when it is bad news.</summary>
        public void ServerHeadline(Team team, string englishText, bool alarm, Vector3 at)
        {
            if (IsSide(team))
            {
                RpcHeadline((byte)team, englishText, alarm, at);
            }
        }

        [ObserversRpc]
        private void RpcHeadline(byte team, string englishText, bool alarm, Vector3 at)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me != null && (byte)me.Team == team)
            {
                GameHud.Announce(Loc.T(englishText), alarm ? MessageKind.Alarm : MessageKind.Good, at);
            }
        }

        /// <summary>Valley news for everyone: the supply train, the outlaw bounty, the camp.</summary>
        public void ServerNews(MatchNews news, Team team, int a, int b)
        {
            RpcNews((byte)news, (byte)team, a, b);
        }

        [ObserversRpc]
        private void RpcNews(byte news, byte team, int a, int b)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            // Without a local avatar, ours is false, so the line shows as plain info.
            bool ours = me != null && (byte)me.Team == team;
            string side = Loc.TeamName((Team)team);
            string text;
            switch ((MatchNews)news)
            {
                case MatchNews.TrainIncoming: text = Loc.F("The supply train arrives at the station in {0} s – hold the station", a); break;
                case MatchNews.TrainDelivered: text = Loc.F("The supply train unloaded for {0}: +{1} $ and +{2} silver", side, a, b); break;
                case MatchNews.TrainEmpty: text = Loc.T("The supply train passed through – nobody held the station"); break;
                case MatchNews.BountyWon: text = Loc.F("{0} cleared the outlaw camp: +{1} $ and +{2} silver", side, a, b); break;
                case MatchNews.BountyTie: text = Loc.F("The outlaw camp is cleared – the bounty is shared: +{0} $ and +{1} silver each", a, b); break;
                case MatchNews.OutlawsReturned: text = Loc.T("Outlaws have moved back into their camp"); break;
                case MatchNews.ForestCleared: text = Loc.T(NodeRules.ForestClearedKey); break;
                default: text = Loc.T(NodeRules.MineExhaustedKey); break;
            }

            // Valley news pings the station when the map has one, otherwise the world origin.
            GameHud.Announce(text, ours ? MessageKind.Good : MessageKind.Info, GameMap.Instance != null && GameMap.Instance.Station != null ? GameMap.Instance.Station.position : Vector3.zero);
        }

        /// <summary>A marshal's order posted or ended; the side's views show it.</summary>
        public void ServerOrderNews(Team team, MarshalOrderEnd end, MarshalOrderKind kind, Vector3 at, string nameKey, int seconds, string who)
        {
            // Nulls are sent as empty strings.
            RpcOrderNews((byte)team, (byte)end, (byte)kind, at, nameKey ?? "", seconds, who ?? "");
        }

        [ObserversRpc]
        private void RpcOrderNews(byte team, byte end, byte kind, Vector3 at, string nameKey, int seconds, string who)
        {
            MarshalOrderView.Receive(this, (Team)team, (MarshalOrderEnd)end, (MarshalOrderKind)kind, at, nameKey, seconds, who);
        }

        /// <summary>A veteran cut a notch (fell == false) or fell with his notches.</summary>
        public void ServerVeteranNews(Team team, string nickname, int notches, bool fell)
        {
            // A fall takes priority; otherwise two or more notches choose the second wording.
            string text = fell ? VeteranRules.MsgFell : notches >= 2 ? VeteranRules.MsgNotch2 : VeteranRules.MsgNotch1;
            RpcVeteran((byte)team, text, nickname ?? "", notches);
        }

        [ObserversRpc]
        private void RpcVeteran(byte team, string key, string nickname, int notches)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me != null && (byte)me.Team == team)
            {
                GameHud.Announce(Loc.F(key, nickname, notches));
            }
        }

        /// <summary>A death: the kill feed, and the wanted poster on the victim comes down.</summary>
        public void ServerAnnounceKill(Unit victim, Unit killer, Team killerTeam)
        {
            if (victim == null)
            {
                return;
            }

            PlayerAvatar killerAvatar = killer != null ? killer.GetComponent<PlayerAvatar>() : null;
            bool gunslinger = killerAvatar != null && killerAvatar.Role == Role.Gunslinger;
            // Resolve pays only when it finds a poster on the victim; whether the killer qualifies
            // also depends on the killer's team and whether the killer is a gunslinger.
            if (_wantedBoard.Resolve(victim.ObjectId, killerTeam, gunslinger, out WantedPoster poster))
            {
                ServerAdd(killerTeam, ResourceType.Gold, poster.Reward);
                GameServer.Instance?.Stats.OnBountyCollected(killerTeam, poster.Reward);
                RpcWantedNews((byte)poster.Team, (byte)poster.Kind, poster.Reward, 1, victim.transform.position);
                SyncWanted();
            }
            else if (poster.TargetId == victim.ObjectId && poster.Reward > 0)
            {
                // When Resolve declines, its poster output is still inspected. If it names this
                // victim with a reward, the poster came down without a payout, which is news 2.
                RpcWantedNews((byte)poster.Team, (byte)poster.Kind, poster.Reward, 2, victim.transform.position);
                SyncWanted();
            }

            UnitKind? killerKind = killer != null ? killer.Kind : (UnitKind?)null;
            // Posters are settled before this check, so a kill left out of the feed still resolves
            // its poster.
            if (!KillFeed.Worth(victim.Kind, killerKind))
            {
                return;
            }

            RpcKill((byte)victim.Kind, (byte)victim.Team, KillFeed.PlayerNameOf(victim),
                killer != null, killer != null ? (byte)killer.Kind : (byte)0, (byte)killerTeam, KillFeed.PlayerNameOf(killer));
        }

        [ObserversRpc]
        private void RpcKill(byte victimKind, byte victimTeam, string victimName, bool killerKnown, byte killerKind, byte killerTeam, string killerName)
        {
            KillFeed.Add(new KillFeed.Entry
            {
                VictimKind = (UnitKind)victimKind,
                VictimTeam = (Team)victimTeam,
                VictimName = victimName,
                KillerKnown = killerKnown,
                KillerKind = (UnitKind)killerKind,
                KillerTeam = (Team)killerTeam,
                KillerName = killerName,
            });
        }

        // ---- spotting, shots, pings, alarms ----

        /// <summary>The side sees the unit for a while; a called spot also marks it on the side's map.</summary>
        public void ServerSpot(Team team, Unit target, bool called)
        {
            if (target == null || !IsSide(team))
            {
                return;
            }

            ServerFog.Spots.Spot(team, target.ObjectId, Time.time);
            // Every spotted unit is revealed to the side for SpotSeconds. A called spot also pings
            // the map.
            RpcSpot((byte)team, target.ObjectId, FogRules.SpotSeconds, false);
            if (called)
            {
                RpcTeamPing((byte)team, target.transform.position, "");
            }
        }

        /// <summary>A shot gives the shooter away to the other side, at most once a second.</summary>
        public void ServerShotReveal(Unit shooter)
        {
            if (shooter == null || !IsSide(shooter.Team))
            {
                return;
            }

            // A shooter never seen before counts as last revealed at -1, so the first shot is
            // always checked as due.
            float last = _lastShotReveal.TryGetValue(shooter.ObjectId, out float at) ? at : -1f;
            if (!FogRules.ShotRevealDue(Time.time, last))
            {
                return;
            }

            _lastShotReveal[shooter.ObjectId] = Time.time;
            Team enemy = Factions.Enemy(shooter.Team);
            // The enemy side, not the shooter's own, gets the reveal, with its own duration,
            // separate from spotting.
            ServerFog.Shots.Spot(enemy, shooter.ObjectId, Time.time, FogRules.ShotRevealSeconds);
            RpcSpot((byte)enemy, shooter.ObjectId, FogRules.ShotRevealSeconds, true);
        }

        [ObserversRpc]
        private void RpcSpot(byte team, int unitId, float seconds, bool shot)
        {
            (shot ? FogView.Shots : FogView.Spots).Spot((Team)team, unitId, Time.time, seconds);
        }

        public void ServerTeamPing(Team team, Vector3 at, string who)
        {
            if (IsSide(team))
            {
                RpcTeamPing((byte)team, at, who ?? "");
            }
        }

        [ObserversRpc]
        private void RpcTeamPing(byte team, Vector3 at, string who)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me != null && (byte)me.Team == team)
            {
                TeamPings.Add(at, who);
            }
        }

        // Every hit is journaled and kept for assists; a killing hit credits the killer, the fallen player and the
        // assisters. A side's building under fire raises its alarm, once per area and cooldown (AlarmBoard).
        private void OnServerHit(Unit.HitInfo h)
        {
            Unit v = h.Victim;
            PlayerAvatar hurt = v != null ? v.GetComponent<PlayerAvatar>() : null;
            if (hurt != null)
            {
                // The report runs before anything else, so the victim hears of every hit,
                // including ones after the win.
                hurt.ServerReportHit(h);   // the victim's own screen learns where the hit came from and who killed it
            }

            MatchJournal.Hit(h);
            if (v != null && h.Attacker != null)
            {
                // Hits without a known attacker cannot earn assists, so they are not recorded.
                _assists.Record(v.ObjectId, h.Attacker.ObjectId, Time.time);
            }

            if (v != null && h.Killed && KillFeed.IsPerson(v.Kind))
            {
                ServerCreditKill(h, hurt);
            }

            // Raise runs only for a marshal hit before the win, and it decides whether this hit is
            // far enough from the last alarm to warn again.
            if (hurt != null && hurt.Role == Role.Marshal && Winner == Team.None && _marshalAlarm.Raise(v.Team, Time.time))
            {
                RpcMarshalAlarm((byte)v.Team, v.transform.position);
            }

            // Building alarms are for a side's buildings and gates only, and stop once the match
            // is won.
            if (v == null || !IsSide(v.Team) || (v.Kind != UnitKind.Building && v.Kind != UnitKind.Gate) || Winner != Team.None)
            {
                return;
            }

            Vector3 at = v.transform.position;
            if (_alarms.Raise(v.Team, at.x, at.z, Time.time))
            {
                RpcAlarm((byte)v.Team, at);
            }
        }

        // The killer (a player or an AI gunman) scores the kill, a fallen player his death, every other player who
        // hit the victim within the window an assist; the probe notes the kill.
        private void ServerCreditKill(Unit.HitInfo h, PlayerAvatar fallen)
        {
            Unit killer = h.Attacker;
            PlayerAvatar killerAvatar = killer != null ? killer.GetComponent<PlayerAvatar>() : null;
            GuardAI gunman = killer != null ? killer.GetComponent<GuardAI>() : null;
            if (killerAvatar != null)
            {
                // A player killer is credited first; a gunman is credited only when the killer has
                // no avatar.
                killerAvatar.ServerAddKill();
            }
            else if (gunman != null)
            {
                gunman.ServerAddKill();
            }

            if (fallen != null)
            {
                fallen.ServerAddDeath();
            }

            _assisters.Clear();
            // The killer's id is passed, or -1 when there is none, so the tracker can tell the
            // killer from the assisters.
            _assists.Resolve(h.Victim.ObjectId, killer != null ? killer.ObjectId : -1, Time.time, _assisters);
            // Only player avatars get assists; other ids among the assisters are ignored.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && _assisters.Contains(p.ObjectId))
                {
                    p.ServerAddAssist();
                }
            }

            NetProbe.NoteKill(h.Victim.Team, h.AttackerTeam);
        }

        [ObserversRpc]
        private void RpcAlarm(byte team, Vector3 at)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null || (byte)me.Team != team)
            {
                return;
            }

            // Only the attacked side's client stores the spot, which the marshal's jump key then
            // uses.
            LastAlarmAt = at;
            GameHud.Announce(Loc.F(AlarmBoard.MsgBuilding, Loc.T(AlarmBoard.SomeBuilding)), MessageKind.Alarm, at);
        }

        // His team hears that their marshal is under fire, he hears it of himself; the screen flashes red.
        [ObserversRpc]
        private void RpcMarshalAlarm(byte team, Vector3 at)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null || (byte)me.Team != team)
            {
                return;
            }

            // The marshal himself gets the personal wording; his gunslingers get the team wording.
            GameHud.Announce(Loc.T(me.Role == Role.Marshal ? MarshalAlarm.MsgYouUnderFire : MarshalAlarm.MsgUnderFire), MessageKind.Alarm, at);
            ObjectivesPanel.FlashDanger();
        }

        // ---- surrender and no confidence ----

        public bool SurrenderVoteOf(Team team) => TeamOf(team).SurrenderVote;
        public bool NoConfidenceVoteOf(Team team) => TeamOf(team).NoConfidenceVote;

        private List<int> VotersOf(Team team)
        {
            List<int> ids = new List<int>();
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                // Only human gunslingers vote; AI avatars and the marshal are left out.
                if (p != null && p.Team == team && p.Role == Role.Gunslinger && !p.IsAI)
                {
                    ids.Add(p.ObjectId);
                }
            }

            return ids;
        }

        /// <summary>The marshal offers surrender; null when the vote starts, else the refusal's format key.</summary>
        public string ServerOfferSurrender(Team team)
        {
            if (!IsSide(team) || Winner != Team.None)
            {
                return null;
            }

            int t = Side(team);
            if (!SurrenderRules.CanOffer(_elapsed, _surrenderFailedAt[t], _surrender[t].Running || _noConfidence[t].Running))
            {
                // The refusal names the too-early key before the earliest time and the cooldown
                // key after it; SurrenderRefusalArg supplies the number.
                return _elapsed < SurrenderRules.EarliestSeconds ? SurrenderRules.MsgTooEarly : SurrenderRules.MsgCooldown;
            }

            List<int> voters = VotersOf(team);
            if (_surrender[t].Start(voters, _elapsed) == SurrenderResult.Passed)
            {
                ServerWin(Factions.Enemy(team), VictoryKind.Surrender);   // nobody to ask: the marshal's word stands
                return null;
            }

            SyncVotes(team);
            // RpcVote's last two numbers are the vote length in seconds and the yes count needed.
            RpcVote((byte)team, SurrenderRules.MsgVoteStarted, "", Mathf.RoundToInt(SurrenderRules.VoteSeconds), _surrender[t].Needed);
            ServerToast(Factions.Enemy(team), SurrenderRules.MsgEnemyOffers);
            return null;
        }

        /// <summary>The number the refusal's format key names: the minute or the seconds to wait.</summary>
        public int SurrenderRefusalArg(Team team)
        {
            if (_elapsed < SurrenderRules.EarliestSeconds)
            {
                // Example: an earliest time of 300 s would give 5, the minute from which surrender
                // may be offered.
                return Mathf.CeilToInt(SurrenderRules.EarliestSeconds / 60f);
            }

            float failed = _surrenderFailedAt[Side(team)];
            // Example: a 120 s cooldown after a failure at 400 s, asked at 450 s, gives ceil(120 -
            // 50) = 70 seconds.
            return failed < 0f ? 0 : Mathf.CeilToInt(SurrenderRules.CooldownSeconds - (_elapsed - failed));
        }

        public void ServerSurrenderVote(Team team, int voterId, bool yes)
        {
            if (IsSide(team))
            {
                Settle(team, _surrender[Side(team)].Cast(voterId, yes, _elapsed), false);
            }
        }

        /// <summary>A gunslinger calls a vote of no confidence; null when it starts, else the refusal key and the wait.</summary>
        public string ServerCallNoConfidence(PlayerAvatar caller, out int wait)
        {
            wait = 0;
            if (caller == null || !IsSide(caller.Team) || caller.Role != Role.Gunslinger || Winner != Team.None)
            {
                return null;
            }

            Team team = caller.Team;
            int t = Side(team);
            List<int> voters = VotersOf(team);
            // Whether the marshal is a human decides which blocks apply; without a GameServer it
            // counts as not human.
            bool player = GameServer.Instance != null && GameServer.Instance.IsHumanMarshal(team);
            NoConfidenceRules.Block block = NoConfidenceRules.CanCall(player, _elapsed, _noConfidenceFailedAt[t], voters.Count,
                _surrender[t].Running || _noConfidence[t].Running);
            if (block != NoConfidenceRules.Block.Ok)
            {
                // Too early gives the minute of the earliest call, cooldown gives the seconds
                // left, and any other block gives 0.
                wait = block == NoConfidenceRules.Block.TooEarly ? Mathf.CeilToInt(NoConfidenceRules.EarliestSeconds / 60f)
                     : block == NoConfidenceRules.Block.Cooldown ? Mathf.CeilToInt(NoConfidenceRules.CooldownSeconds - (_elapsed - _noConfidenceFailedAt[t]))
                     : 0;
                return NoConfidenceRules.MessageKey(block);
            }

            _noConfidence[t].Start(voters, _elapsed);
            // The caller's yes is cast at once, so a vote starts with one yes already counted.
            _noConfidence[t].Cast(caller.ObjectId, true, _elapsed);   // the caller is for it
            SyncVotes(team);
            RpcVote((byte)team, NoConfidenceRules.MsgStarted, caller.DisplayName, Mathf.RoundToInt(NoConfidenceRules.VoteSeconds), _noConfidence[t].Needed);
            return null;
        }

        public void ServerNoConfidenceVote(Team team, int voterId, bool yes)
        {
            if (IsSide(team))
            {
                Settle(team, _noConfidence[Side(team)].Cast(voterId, yes, _elapsed), true);
            }
        }

        private void Settle(Team team, SurrenderResult result, bool noConfidence)
        {
            int t = Side(team);
            SurrenderVote vote = noConfidence ? _noConfidence[t] : _surrender[t];
            if (result == SurrenderResult.Pending)
            {
                // A pending vote reports the yes count as text, then the count needed, with the
                // third number 0.
                RpcVote((byte)team, noConfidence ? NoConfidenceRules.MsgState : SurrenderRules.MsgVoteState, vote.Yes.ToString(), vote.Needed, 0);
            }
            else if (result == SurrenderResult.Failed)
            {
                if (noConfidence)
                {
                    _noConfidenceFailedAt[t] = _elapsed;
                }
                else
                {
                    _surrenderFailedAt[t] = _elapsed;
                }

                ServerToast(team, noConfidence ? NoConfidenceRules.MsgFailed : SurrenderRules.MsgVoteFailed);
            }
            else if (result == SurrenderResult.Passed)
            {
                if (!noConfidence)
                {
                    ServerWin(Factions.Enemy(team), VictoryKind.Surrender);
                }
                else if (GameServer.Instance != null && GameServer.Instance.ServerVoteOutMarshal(team))
                {
                    ServerToast(team, NoConfidenceRules.MsgPassed);
                }
            }

            // Runs whatever the result, so the running flags on clients drop as soon as a vote
            // ends.
            SyncVotes(team);
        }

        private void SyncVotes(Team team)
        {
            TeamSync s = TeamOf(team);
            s.SurrenderVote = _surrender[Side(team)].Running;
            s.NoConfidenceVote = _noConfidence[Side(team)].Running;
            WriteTeam(team, s);
        }

        [ObserversRpc]
        private void RpcVote(byte team, string key, string arg0, int arg1, int arg2)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me != null && (byte)me.Team == team)
            {
                GameHud.Announce(Loc.F(key, arg0, arg1, arg2), MessageKind.Alarm, me.transform.position);
            }
        }

        // ---- the end ----

        public Team Winner => (Team)_winner.Value;
        public VictoryKind HowWon => (VictoryKind)_howWon.Value;

        /// <summary>Seconds until GameServer starts the next match.</summary>
        public float RestartIn => _wonAt < 0f ? 0f : Mathf.Max(0f, _wonAt + GameServer.RestartDelay - Time.time);

        /// <summary>The match is decided: once, for the first win only.</summary>
        public void ServerWin(Team winner, VictoryKind how)
        {
            // Only the first win for a real side counts; any later call does nothing, so Winner,
            // HowWon and the match time stay as first set.
            if (Winner != Team.None || !IsSide(winner))
            {
                return;
            }

            Rules.OnVictory(winner);
            _howWon.Value = (byte)how;
            _winner.Value = (byte)winner;
            // The synced clock is frozen at the whole second of the win, which Update no longer
            // changes.
            _matchSeconds.Value = Mathf.FloorToInt(_elapsed);
            GameServer.Instance?.ServerSendFinalStats();
            MatchJournal.End(winner, how.ToString());
            Debug.Log("[DRAVOLIN] " + winner + " won the match (" + how + ") after " + MatchStats.Clock(_elapsed) + ".");
        }

        /// <summary>Sends the final tallies and the winner's highlight line to every client.</summary>
        public void ServerBroadcastStats(MatchStats stats)
        {
            if (stats == null)
            {
                return;
            }

            // The winner's highlight key and its value come from the same call; the value arrives
            // through the out parameter.
            string key = MatchStats.MvpLine(stats, Winner, out string value);
            RpcStats(key, value, Tallies(stats.Red), Tallies(stats.Blue));
        }

        private static int[] Tallies(TeamStats s)
        {
            return new[] { s.Kills, s.Deaths, s.BuildingsBuilt, s.BuildingsLost, (int)s.LodeSeconds, s.SilverEarned, s.WoodEarned };
        }

        [ObserversRpc(BufferLast = true)]
        private void RpcStats(string mvpKey, string mvpValue, int[] red, int[] blue)
        {
            LastMvpKey = mvpKey ?? "";
            LastMvpValue = mvpValue ?? "";
            LastRed = red;
            LastBlue = blue;
        }

        // A law, wealth or showdown clock that starts, reaches half, enters its last stretch or stops: once, to both sides.
        private void ServerClockNews(Team team, bool wealth, ClockEvent e, int left)
        {
            if (e != ClockEvent.None)
            {
                // The side's gold rides along for the wealth wording, read at the moment of the
                // event.
                RpcClock((byte)team, wealth, _victory.Showdown, (byte)e, left, Gold(team));
            }
        }

        [ObserversRpc]
        private void RpcClock(byte team, bool wealth, bool showdown, byte e, int left, int gold)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null)
            {
                return;
            }

            bool ours = (byte)me.Team == team;
            string key = ObjectiveText.ClockKey((ClockEvent)e, wealth, showdown, ours);
            // Good when the news is ours and the clock did not stop, or when it is theirs and it
            // stopped. For example, the enemy's wealth clock stopping reaches us as good news.
            GameHud.Announce(Loc.F(key, ObjectiveText.Clock(left), gold, VictoryTracker.WealthGold),
                ours == ((ClockEvent)e != ClockEvent.Stopped) ? MessageKind.Good : MessageKind.Alarm);
        }

        // ---- the server's clock ----

        private void Update()
        {
            // Only the server ticks, and only while the match runs: no winner, no draft, and
            // GameServer no longer awaiting the start.
            if (!IsServerInitialized || Winner != Team.None || DraftSeconds > 0
                || GameServer.Instance == null || GameServer.Instance.AwaitingStart)
            {
                return;
            }

            float dt = Time.deltaTime;
            _elapsed += dt;
            ServerTickClaims(dt);
            ValleyHold hold = ValleyHold.From(Town, PointOwner(CapturePointId.Lode), PointOwner(CapturePointId.Ranch), PointOwner(CapturePointId.Station));
            // Victory is checked every frame from the current holdings and both sides' gold; a win
            // ends the frame before the per-second work.
            Team won = _victory.Tick(hold, Gold(Team.Red), Gold(Team.Blue), dt, out VictoryKind how);
            if (won != Team.None)
            {
                ServerWin(won, how);
                return;
            }

            if (_elapsed < _nextSecond)
            {
                return;
            }

            // Once a second: the clock, the showdown, the countdowns and what runs out by itself.
            _nextSecond = Mathf.Floor(_elapsed) + 1f;
            // Example: at _elapsed 12.3, the next tick is due at 13 and the synced clock reads 12.
            _matchSeconds.Value = Mathf.FloorToInt(_elapsed);
            _showdown.Value = _victory.Showdown;
            _showdownIn.Value = Mathf.CeilToInt(_victory.ShowdownIn);
            foreach (Team t in Sides)
            {
                KingdomStats s = Stats(t);
                s.LawLeft = (short)Mathf.CeilToInt(_victory.LawLeft(t));
                s.WealthLeft = (short)Mathf.CeilToInt(_victory.WealthLeft(t));
                // The clock watch reports an event only when a timer starts, reaches half, enters
                // its last stretch or stops; ServerClockNews drops the rest.
                ServerClockNews(t, false, _clocks.Update(t, false, _victory.LawLeft(t), _victory.LawNeeded), s.LawLeft);
                ServerClockNews(t, true, _clocks.Update(t, true, _victory.WealthLeft(t), VictoryTracker.WealthSeconds), s.WealthLeft);
                s.TelegramLeft = (short)TelegramLeft(t);
                WriteStats(t, s);
                // Runs every second so recovering prices reach clients even when nobody sells.
                SyncPrices(t);
                int i = Side(t);
                // Vote timeouts are settled here, so a vote that runs out fails or passes within a
                // second.
                if (_surrender[i].Running)
                {
                    Settle(t, _surrender[i].Tick(_elapsed), false);
                }

                if (_noConfidence[i].Running)
                {
                    Settle(t, _noConfidence[i].Tick(_elapsed), true);
                }
            }

            _expired.Clear();
            _wantedBoard.Expire(_elapsed, _expired);
            if (_expired.Count > 0)
            {
                foreach (WantedPoster p in _expired)
                {
                    // Each expired poster is announced to both sides with no place to ping; the
                    // whole list is synced once afterwards.
                    RpcWantedNews((byte)p.Team, (byte)p.Kind, p.Reward, 3, Vector3.zero);
                }

                SyncWanted();
            }
        }
    }
}
