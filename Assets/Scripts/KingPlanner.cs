/*
 * Picks one action per call for an AI-run kingdom on the server by walking a fixed ladder of
 * priorities in Decide: gate handling, defence, attack waves, wagon raids, claims, market, medkit,
 * point capture, stagecoach, telegraph and research, stables, fence gate, the strategy layer's
 * plan step, lode holding or recall, and finally an outpost. Each rung returns as soon as it
 * yields an action, so an earlier rung shadows the later ones for that call. Per-team cooldowns in
 * static arrays indexed by Ti keep an order from being reissued on every think; ResetStatics
 * clears them and the duty table. Placement helpers turn a building choice into a spot and yaw,
 * and a failed placement blocks that type for a while through NoteBuildFailed, which feeds the
 * skip mask in the AiState built by Observe.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The King as an AI player: picks the next action for one kingdom on the server,
    /// using the same orders a human player has.
    /// </summary>
    public static class KingPlanner
    {
        /// <summary>A threat this close to one of our buildings or outposts counts as a raid.</summary>
        public const float RaidRadius = 18f;
        /// <summary>A guard farther than this from the throne has strayed and may be recalled.</summary>
        public const float RecallDistance = 30f;
        /// <summary>
        /// Guards within this flat distance of the throne count as at home in GunmenAtHome, and so
        /// as available for waves and wagon raids.
        /// </summary>
        public const float HomeRadius = 40f;
        public const float LodeHoldDistance = 24f;
        /// <summary>Re-issue the lode order this often, at most.</summary>
        public const float LodeOrderSeconds = 15f;
        public const float TakeOrderSeconds = 10f;
        /// <summary>Armed hostiles within this distance of a point count as its defenders.</summary>
        public const float DefenderRadius = 25f;
        /// <summary>
        /// Cooldown after a defend or a recall order; both share _nextDefend, so a defend order
        /// also holds back the next recall.
        /// </summary>
        public const float DefendOrderSeconds = 6f;
        /// <summary>
        /// Time between RebuildGate attempts; the timer is set before the action returns, so a
        /// refused rebuild is not retried on the next think.
        /// </summary>
        public const float GateRebuildRetrySeconds = 20f;
        /// <summary>
        /// Research cooldown, started only when a research action is actually returned.
        /// </summary>
        public const float ResearchRetrySeconds = 12f;
        /// <summary>
        /// How long a building type stays out of the plan after no spot was found for it; the fence
        /// gate uses 120 seconds instead.
        /// </summary>
        public const float BuildRetrySeconds = 20f;
        /// <summary>
        /// Cooldown between stagecoach orders, started when one is sent.
        /// </summary>
        public const float CoachRetrySeconds = 15f;
        /// <summary>
        /// Cooldown between wagon raids; it only starts when a raid is ordered, so a missing wagon
        /// is looked for again on the next think.
        /// </summary>
        public const float RaidRetrySeconds = 25f;
        /// <summary>An enemy wagon is only raided when one of our units is this close to it.</summary>
        public const float RaidSightRadius = 50f;
        /// <summary>
        /// Cooldown between claim orders, started only when a claim was found and ordered.
        /// </summary>
        public const float ClaimRetrySeconds = 60f;
        /// <summary>Guards needed before the King stakes a claim.</summary>
        public const int ClaimArmy = 4;
        /// <summary>How long a guard sent to a point stays on that duty.</summary>
        public const float DutySeconds = 90f;

        /// <summary>The squad sent to take a point, from the difficulty's plan.</summary>
        public static int TakeSquad
        {
            // Looks up the difficulty's plan on every read, so a difficulty change takes effect
            // immediately.
            get { return AiStrategy.Plan(GameServer.Difficulty).TakeSquad; }
        }

        /// <summary>
        /// Per-team cooldown deadlines in Time.time seconds, slot chosen by Ti; 0 means ready at
        /// once, since Time.time is never negative.
        /// </summary>
        private static readonly float[] _nextLodeOrder = new float[2];
        private static readonly float[] _nextTake = new float[2];
        /// <summary>
        /// Time of each team's last wave; -999 puts it far in the past so no wave counts as under
        /// way at the start.
        /// </summary>
        private static readonly float[] _lastWave = new float[] { -999f, -999f };
        private static readonly float[] _nextDefend = new float[2];
        private static readonly float[] _nextGateRebuild = new float[2];
        private static readonly float[] _nextResearch = new float[2];
        private static readonly float[] _nextCoach = new float[2];
        private static readonly float[] _nextRaid = new float[2];
        private static readonly float[] _nextClaim = new float[2];
        /// <summary>
        /// Per team and per building type value below 32, the Time.time until which the King will
        /// not try that type; 32 columns match the bits of the int mask from BlockedBuilds.
        /// </summary>
        private static readonly float[,] _buildBlockedUntil = new float[2, 32];
        /// <summary>
        /// The reason behind each team's last decision, read through LastWhy.
        /// </summary>
        private static readonly string[] _why = new string[] { "", "" };
        /// <summary>
        /// Scratch list reused by NextPointToTake and OnDuty; CollectPoints clears and refills it,
        /// so no caller may keep its contents across another CollectPoints call.
        /// </summary>
        private static readonly List<(Vector3, Team, PointKind)> _points = new List<(Vector3, Team, PointKind)>();
        /// <summary>
        /// Duties by unit ObjectId: the goal point and the Time.time at which the duty lapses.
        /// </summary>
        private static readonly Dictionary<int, (Vector3, float)> _duty = new Dictionary<int, (Vector3, float)>();

        /// <summary>The nearest unclaimed claim on our side of the map, if any.</summary>
        public static Vector3? NearestFreeClaim(MatchState ms, Team team, Vector3 home, Vector3 enemyHome)
        {
            // Keeps the unowned claim nearest our throne among those no farther from us than from
            // the enemy throne; squared distances keep the ordering without a square root.
            Vector3? best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < ms.ClaimCount; i++)
            {
                Team owner, claimer;
                float progress;
                ms.ClaimState(i, out owner, out claimer, out progress);
                if (owner != Team.None) continue;
                // A claim we are already claiming stays a candidate; one the enemy is claiming is
                // skipped.
                if (claimer != Team.None && claimer != team) continue;
                Vector3 at = MatchState.ClaimPosition(i);
                float toHome = (at - home).sqrMagnitude;
                float toEnemy = (at - enemyHome).sqrMagnitude;
                // Example: a claim 30 from our throne and 50 from theirs is kept; one 60 from ours
                // and 40 from theirs is on their side and skipped. Exact ties still count as our
                // side.
                if (toHome > toEnemy || toHome >= bestSq) continue;
                bestSq = toHome;
                best = at;
            }
            return best;
        }

        /// <summary>An enemy stagecoach or shipment on the road that one of our units can see.</summary>
        public static Vector3? FindEnemyWagon(Team team)
        {
            // Returns the first visible match in list order, not the nearest; coaches are checked
            // before shipments, and anything being carried is ignored.
            Team enemy = Factions.Enemy(team);
            foreach (Stagecoach c in Stagecoach.All)
            {
                if (c != null && c.Owner == enemy && c.Now != Stagecoach.State.Carried && Seen(team, c.transform.position))
                    return c.transform.position;
            }
            foreach (Shipment s in Shipment.All)
            {
                if (s != null && s.Owner == enemy && s.Now != Shipment.State.Carried && Seen(team, s.transform.position))
                    return s.transform.position;
            }
            return null;
        }

        /// <summary>
        /// True when any living unit of the team, buildings included, stands within RaidSightRadius
        /// of the point on the ground plane.
        /// </summary>
        private static bool Seen(Team team, Vector3 at)
        {
            // Compares squared lengths: 50 becomes 2500.
            float sightSq = RaidSightRadius * RaidSightRadius;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team) continue;
                Vector3 d = u.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude <= sightSq) return true;
            }
            return false;
        }

        /// <summary>
        /// Puts every timer back to ready, wave times back to -999, and clears duties, reasons and
        /// build blocks, so a new match starts with no state from the last one.
        /// </summary>
        internal static void ResetStatics()
        {
            _nextLodeOrder[0] = _nextLodeOrder[1] = 0f;
            _nextTake[0] = _nextTake[1] = 0f;
            _duty.Clear();
            _lastWave[0] = _lastWave[1] = -999f;
            for (int i = 0; i < 2; i++)
            {
                _nextDefend[i] = _nextGateRebuild[i] = _nextResearch[i] = _nextCoach[i] = _nextRaid[i] = _nextClaim[i] = 0f;
                _why[i] = "";
                for (int b = 0; b < 32; b++) _buildBlockedUntil[i, b] = 0f;
            }
        }

        /// <summary>
        /// Reason recorded by the last Decide for the team; Decide's early return for a missing
        /// state or a finished match leaves the previous reason in place.
        /// </summary>
        public static string LastWhy(Team team) { return _why[Ti(team)]; }

        /// <summary>
        /// A build that found no spot is not asked for again until the cooldown runs out;
        /// the fence gate waits longer than other buildings.
        /// </summary>
        public static void NoteBuildFailed(Team team, BuildingType type)
        {
            // Example: a Market that failed at Time.time 100 stays blocked until 120; a WallGate
            // failing at 100 stays blocked until 220.
            float sec = type == BuildingType.WallGate ? 120f : BuildRetrySeconds;
            // Types at index 32 or above have no column, so they are never blocked.
            if ((int)type < 32) _buildBlockedUntil[Ti(team), (int)type] = Time.time + sec;
        }

        /// <summary>Every building the King may not set this moment — bit i = BuildingType i.</summary>
        public static int BlockedBuilds(Team team)
        {
            // Bit t is set while Decide must not ask for type t; Decide ORs this into the AiState
            // skip mask so the strategy layer passes over it.
            int m = 0;
            int i = Ti(team);
            for (int t = 0; t < 32; t++)
                if (Time.time < _buildBlockedUntil[i, t]) m |= 1 << t;
            return m;
        }

        /// <summary>
        /// Soldiers, kings, guards and bandits count as armed; any other kind, buildings included,
        /// does not.
        /// </summary>
        private static bool IsArmed(Unit u)
        {
            return u.Kind == UnitKind.Soldier || u.Kind == UnitKind.King || u.Kind == UnitKind.Guard || u.Kind == UnitKind.Bandit;
        }

        /// <summary>The armed hostile nearest to a point, within range.</summary>
        public static Unit FindArmedHostile(Vector3 from, Team team, float range)
        {
            // Starting from range squared means only units strictly inside the range can win;
            // distance is measured flat, ignoring height.
            Unit best = null;
            float bestSq = range * range;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || !Factions.AreHostile(team, u.Team) || !IsArmed(u)) continue;
                Vector3 d = u.transform.position - from; d.y = 0f;
                if (d.sqrMagnitude < bestSq) { bestSq = d.sqrMagnitude; best = u; }
            }
            return best;
        }

        /// <summary>
        /// Blue uses slot 1; every other team, including None and Bandits, shares slot 0.
        /// </summary>
        private static int Ti(Team t) { return t == Team.Blue ? 1 : 0; }

        /// <summary>
        /// The only place that records a wave time; Decide returns an AttackWave action without
        /// recording it here.
        /// </summary>
        public static void NoteWave(Team team, float now) { _lastWave[Ti(team)] = now; }

        public static bool WaveUnderWay(Team team, AiPlan plan)
        {
            // True for 80 percent of the wave interval after the last wave; with WaveEverySeconds
            // of 100 that is 80 seconds, during which Decide issues no recall.
            return Time.time - _lastWave[Ti(team)] < plan.WaveEverySeconds * 0.8f;
        }

        /// <summary>A hostile armed thing near any of our buildings or outposts.</summary>
        public static Unit FindRaider(Team team)
        {
            // Our buildings are scanned before our standing outposts, and the first hit is
            // returned, so the raider is the nearest one to that building, not the nearest
            // overall.
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team || u.Kind != UnitKind.Building) continue;
                Unit r = FindArmedHostile(u.transform.position, team, RaidRadius);
                if (r != null) return r;
            }
            foreach (Outpost o in Outpost.All)
            {
                if (o == null || !o.Standing || o.Team != team) continue;
                Unit r = FindArmedHostile(o.transform.position, team, RaidRadius);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>Our guards standing near the throne and not otherwise engaged.</summary>
        public static int GunmenAtHome(Team team, Vector3 throne)
        {
            // Counts only non-militia guards that have a GuardAI and are not attack-moving,
            // garrisoned or in a posse; a guard without GuardAI is never counted.
            int count = 0;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team || u.Kind != UnitKind.Guard || u.Militia) continue;
                GuardAI ai = u.GetComponent<GuardAI>();
                if (ai == null || ai.AttackMoving || ai.Garrisoned || ai.InPosse) continue;
                Vector3 d = u.transform.position - throne; d.y = 0f;
                // Flat distance, so height differences near the throne do not push a guard out of
                // range.
                if (d.magnitude <= HomeRadius) count++;
            }
            return count;
        }

        /// <summary>A snapshot of the kingdom for the strategy layer: era, purse, tallies and queues.</summary>
        public static AiState Observe(Team team, MatchState ms, Treasury purse, bool underAttack, float matchSeconds, AiPlan plan)
        {
            // Counts of guards and doctors include those queued in trainer slots, and towers and
            // walls include sites still under construction, while other buildings use
            // Structure.Count.
            KingdomStats s = ms.Stats(team);
            Era era = ms.EraOf(team);
            return new AiState
            {
                Era = era,
                Wood = purse.Wood,
                Stone = purse.Stone,
                Gold = purse.Gold,
                Food = purse.Food,
                Gunmen = s.Guards + s.SlotCount(TrainerSlot.Saloon) + s.SlotCount(TrainerSlot.Cantina) + s.SlotCount(TrainerSlot.Sheriff),
                Doctors = s.Healers + s.SlotCount(TrainerSlot.Doctor),
                PopUsed = s.PopUsed,
                PopCap = Population.Cap(era),
                Houses = Structure.Count(team, BuildingType.House),
                Saloons = Structure.Count(team, BuildingType.Saloon),
                Cantinas = Structure.Count(team, BuildingType.Cantina),
                Sheriffs = Structure.Count(team, BuildingType.SheriffOffice),
                DoctorOffices = Structure.Count(team, BuildingType.DoctorOffice),
                Towers = CountWithSites(team, BuildingType.WoodTower) + CountWithSites(team, BuildingType.StoneTower),
                Walls = CountWithSites(team, BuildingType.Palisade) + CountWithSites(team, BuildingType.StoneWall),
                QCore = s.SlotCount(TrainerSlot.Core),
                QSaloon = s.SlotCount(TrainerSlot.Saloon),
                QCantina = s.SlotCount(TrainerSlot.Cantina),
                QSheriff = s.SlotCount(TrainerSlot.Sheriff),
                QDoctor = s.SlotCount(TrainerSlot.Doctor),
                UnderAttack = underAttack,
                Seconds = matchSeconds,
                SkipBuilds = SiteMask(team),
                AgeCheck = ms.AgeCheck(team),
            };
        }

        /// <summary>Buildings of a type that are standing or still a site with a living unit.</summary>
        public static int CountWithSites(Team team, BuildingType type)
        {
            // Counts a structure when its unit is alive, whether it is finished or still a site.
            int n = 0;
            foreach (Structure s in Structure.All)
            {
                if (s == null || s.Team != team || s.Type != type) continue;
                Unit u = s.Unit;
                if (u != null && u.Alive) n++;
            }
            return n;
        }

        /// <summary>Buildings of a type that are still sites, not yet standing.</summary>
        public static int Sites(Team team, BuildingType type)
        {
            // Example: 3 markets with live units and 2 standing gives 1 site; the clamp keeps the
            // answer at 0 if the standing count is ever larger.
            return Mathf.Max(0, CountWithSites(team, type) - Structure.Count(team, type));
        }

        /// <summary>A site per non-defence type, by bit.</summary>
        public static int SiteMask(Team team)
        {
            // Sets a bit for each unfinished structure with a living unit; defence types never set
            // a bit, so this mask never stops walls or towers from being queued.
            int mask = 0;
            foreach (Structure s in Structure.All)
            {
                if (s == null || s.Team != team || s.Standing) continue;
                if ((int)s.Type >= 32 || IsDefence(s.Type)) continue;
                if (s.Unit != null && s.Unit.Alive) mask |= 1 << (int)s.Type;
            }
            return mask;
        }

        /// <summary>
        /// Passing -1 for the match time switches off the wave branch, and Observe is given 0
        /// instead.
        /// </summary>
        public static KingAction Decide(Team team, MatchState ms, Treasury purse)
        {
            return Decide(team, ms, purse, -1f, AiStrategy.Plan(GameServer.Difficulty));
        }

        /// <summary>The King's next action, in order of urgency; <see cref="LastWhy"/> tells why.</summary>
        public static KingAction Decide(Team team, MatchState ms, Treasury purse, float matchSeconds, AiPlan plan)
        {
            // Returns None when the match state, map or purse is missing, or once a winner is
            // known.
            KingAction none = new KingAction { Type = KingAction.Kind.None };
            GameMap map = GameMap.Instance;
            if (ms == null || map == null || ms.Winner != Team.None || purse == null) return none;

            Era era = ms.EraOf(team);
            KingdomStats stats = ms.Stats(team);
            Vector3 home = map.Throne(team).position;
            int ti = Ti(team);
            // Cleared here so every branch below reports only its own reason.
            _why[ti] = "";

            // Close the gate on an approaching enemy, open it when the way is clear.
            Gate gate = Gate.ForTeam(team);
            if (gate != null)
            {
                // The search radius is 30 while the gate is closed and 22 while open, so a hostile
                // hovering between the two does not make the gate flap.
                Unit near = Unit.FindNearestHostile(gate.transform.position, team, gate.Closed ? RecallDistance : 22f, false);
                Vector3 off = near != null ? near.transform.position - gate.transform.position : Vector3.zero;
                off.y = 0f;
                // Bandits close the gate only when within 10 flat; any other hostile closes it
                // anywhere in the search radius. Example: a bandit 15 from an open gate leaves it
                // open.
                bool shouldClose = near != null && (near.Team != Team.Bandits || off.magnitude < 10f);
                // Toggles only when the wanted state differs from the current one, so a settled
                // gate falls through to the other checks.
                if (shouldClose != gate.Closed)
                {
                    _why[ti] = "gate";
                    return new KingAction { Type = KingAction.Kind.ToggleGate };
                }
            }
            else if (Time.time >= _nextGateRebuild[ti] && EraRules.CanRebuildGate(era, false, purse))
            {
                // ServerRebuildGate may still refuse (enemies at the gate): try again later, not every think
                _nextGateRebuild[ti] = Time.time + GateRebuildRetrySeconds;
                // Rebuilding is only tried when no gate exists and the era rules allow it with the
                // current purse.
                _why[ti] = "rebuild gate";
                return new KingAction { Type = KingAction.Kind.RebuildGate };
            }

            // While tactics are active, defence, waves, raids, point capture, lode holding and
            // recall are left out here; a war economy also drops claims, stagecoach, telegraph,
            // stables, fence gate and outposts.
            bool tactics = KingTactics.Active(team);
            bool warEconomy = tactics && KingTactics.WarEconomy(team);
            // A hostile near any building or outpost comes first; otherwise any armed hostile
            // within 30 of the throne.
            Unit raider = FindRaider(team) ?? FindArmedHostile(home, team, RecallDistance);

            // One pass finds whether any non-militia guard exists and whether any free guard has
            // strayed past RecallDistance; guards attacking, in a posse or on duty never count as
            // strayed.
            bool strayed = false;
            Unit anyGuard = null;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team || u.Kind != UnitKind.Guard || u.Militia) continue;
                anyGuard = u;
                GuardAI ai = u.GetComponent<GuardAI>();
                if (ai != null && (ai.AttackMoving || ai.InPosse)) continue;
                // OnDuty may drop an expired or finished duty as a side effect, so from then on
                // that guard can count as strayed.
                if (OnDuty(u)) continue;
                Vector3 d = u.transform.position - home; d.y = 0f;
                if (d.magnitude > RecallDistance) strayed = true;
            }

            // Defence needs a raider and at least one guard; the order targets the raider itself.
            if (!tactics && raider != null && anyGuard != null && Time.time >= _nextDefend[ti])
            {
                _nextDefend[ti] = Time.time + DefendOrderSeconds;
                _why[ti] = "defend vs " + raider.Team + " " + raider.Kind;
                return new KingAction { Type = KingAction.Kind.SendGuards, Target = raider };
            }

            if (matchSeconds >= 0f && !tactics)
            {
                // Turns the Time.time stamp of the last wave into match seconds. Example:
                // Time.time 500, last wave at 440, match time 300 gives 240.
                float lastWaveAt = _lastWave[ti] - Time.time + matchSeconds;
                int atHome = GunmenAtHome(team, home);
                bool storm = ValleyWeather.Now == ValleyWeather.Phase.Storm;
                // A wave needs enough guards against the enemy's count, then either the normal
                // launch test or, during a storm, the storm launch test.
                if (AiStrategy.StrongEnough(stats.Guards, ms.Stats(Factions.Enemy(team)).Guards, plan)
                    && (AiStrategy.LaunchWave(atHome, false, matchSeconds, lastWaveAt, plan)
                        || storm && AiStrategy.LaunchStormWave(atHome, false, matchSeconds, lastWaveAt, plan)))
                {
                    _why[ti] = "wave of " + atHome + (storm ? " (storm)" : "");
                    // Waves always aim at the enemy throne.
                    return new KingAction { Type = KingAction.Kind.AttackWave, Point = WaveGoal(map, team) };
                }
            }

            if (plan.RaidWagons && !tactics && Time.time >= _nextRaid[ti])
            {
                Vector3? wagon = FindEnemyWagon(team);
                // A visible wagon alone is not enough: at least two guards must be at home to
                // send.
                if (wagon.HasValue && GunmenAtHome(team, home) >= 2)
                {
                    _nextRaid[ti] = Time.time + RaidRetrySeconds;
                    _why[ti] = "raid wagon";
                    return new KingAction { Type = KingAction.Kind.Raid, Point = wagon.Value };
                }
            }

            // Claims need the Wood era, no raider, no war economy and at least ClaimArmy guards in
            // total, counted from stats rather than at home.
            if (era >= Era.Wood && raider == null && !warEconomy && Time.time >= _nextClaim[ti] && stats.Guards >= ClaimArmy)
            {
                Vector3? claim = NearestFreeClaim(ms, team, home, map.Throne(Factions.Enemy(team)).position);
                if (claim.HasValue)
                {
                    _nextClaim[ti] = Time.time + ClaimRetrySeconds;
                    _why[ti] = "stake claim";
                    return new KingAction { Type = KingAction.Kind.StakeClaim, Point = claim.Value };
                }
            }

            // A war economy is reported to the strategy layer as being under attack; the clamp
            // turns the short overload's -1 into 0.
            AiState state = Observe(team, ms, purse, raider != null | warEconomy, Mathf.Max(0f, matchSeconds), plan);
            // Types that recently failed placement are skipped by the plan, on top of types with a
            // site already under way.
            state.SkipBuilds |= BlockedBuilds(team);

            if (Structure.Count(team, BuildingType.Market) > 0)
            {
                // The stone kept back is the next upgrade's stone cost, or 100 once no further era
                // exists.
                int stoneGoal = EraRules.IsFinal(era) ? 100 : EraRules.UpgradeCost(era).Stone;
                MarketGood? sell = MarketRules.AiSells(purse.Gold, purse.Wood, purse.Food, purse.Stone, stoneGoal, g => ms.MarketPrice(team, g));
                if (sell.HasValue)
                {
                    _why[ti] = "sell " + MarketRules.NameOf(sell.Value);
                    return new KingAction { Type = KingAction.Kind.Sell, Good = sell.Value };
                }
            }
            else if (EraRules.IsAvailable(BuildingType.Market, era) && Sites(team, BuildingType.Market) == 0
                && Structure.Count(team, BuildingType.Saloon) > 0 && purse.CanAfford(MarketRules.BuildCost)
                && purse.Wood >= MarketRules.BuildCost.Wood + 100 && HasPrefab(BuildingType.Market)
                && Time.time >= _buildBlockedUntil[ti, (int)BuildingType.Market])
            {
                KingAction market = PlaceNearHome(map, team, BuildingType.Market);
                if (market.Type == KingAction.Kind.Build)
                {
                    _why[ti] = "market";
                    return market;
                }
                // A market that found no spot is blocked for BuildRetrySeconds.
                NoteBuildFailed(team, BuildingType.Market);
            }

            // Every spending check after this point uses spare rather than the full purse.
            Treasury spare = AiStrategy.Spare(ref state, plan);
            if (MedkitRules.CanUnlock(era, ms.ArmoryMask(team), spare))
            {
                // No reason is recorded for the unlock, so LastWhy reads empty after it.
                return new KingAction { Type = KingAction.Kind.Unlock, Weapon = WeaponKind.Medkit };
            }

            if (raider == null && !tactics && Time.time >= _nextTake[ti])
            {
                bool enemyHeld;
                Vector3? point = NextPointToTake(ms, map, team, plan, out enemyHeld);
                if (point.HasValue)
                {
                    // The capture cooldown comes from the plan, not from TakeOrderSeconds.
                    _nextTake[ti] = Time.time + plan.TakeEverySeconds;
                    _why[ti] = enemyHeld ? "retake point" : "take point";
                    return new KingAction { Type = KingAction.Kind.TakePoint, Point = point.Value, EnemyHeld = enemyHeld };
                }
            }

            // One stagecoach at a time: the order needs a station on the map and none of ours
            // already on the road.
            if (era >= Era.Wood && !warEconomy && map.Station != null && !Stagecoach.OnTheRoad(team)
                && spare.CanAfford(Stagecoach.SendCost) && Time.time >= _nextCoach[ti])
            {
                _nextCoach[ti] = Time.time + CoachRetrySeconds;
                _why[ti] = "stagecoach";
                return new KingAction { Type = KingAction.Kind.Stagecoach };
            }

            if (era >= Era.Wood && !warEconomy)
            {
                bool hasOffice = Structure.Count(team, BuildingType.Telegraph) > 0;
                // With a telegraph site but no finished office, this block does nothing and
                // control moves on.
                bool officeSite = Sites(team, BuildingType.Telegraph) > 0;
                if (!hasOffice && !officeSite)
                {
                    if (Structure.Count(team, BuildingType.Saloon) > 0 && spare.CanAfford(ResearchRules.TelegraphCost)
                        && HasPrefab(BuildingType.Telegraph) && Time.time >= _buildBlockedUntil[ti, (int)BuildingType.Telegraph])
                    {
                        KingAction office = PlaceNearHome(map, team, BuildingType.Telegraph);
                        if (office.Type == KingAction.Kind.Build)
                        {
                            _why[ti] = "telegraph office";
                            return office;
                        }
                        NoteBuildFailed(team, BuildingType.Telegraph);
                    }
                }
                else if (hasOffice)
                {
                    // Research is chosen before the cooldown is checked, and the cooldown only
                    // starts when a tech is actually returned.
                    Tech? tech = AiStrategy.NextResearch(ref state, plan, true, ms.TechMask(team), ms.TechsOnTheWay(team), MilitiaPointsHeld(ms, team));
                    if (tech.HasValue && Time.time >= _nextResearch[ti])
                    {
                        _nextResearch[ti] = Time.time + ResearchRetrySeconds;
                        _why[ti] = "research " + tech.Value;
                        return new KingAction { Type = KingAction.Kind.Research, Tech = tech.Value };
                    }
                }
            }

            // Stables are built only once, when none stands and none is under way, and only after
            // a saloon exists.
            if (era >= Era.Wood && !warEconomy && Structure.Count(team, BuildingType.Stables) == 0
                && Sites(team, BuildingType.Stables) == 0 && Structure.Count(team, BuildingType.Saloon) > 0
                && spare.CanAfford(HorseRules.StablesCost) && HasPrefab(BuildingType.Stables)
                && Time.time >= _buildBlockedUntil[ti, (int)BuildingType.Stables])
            {
                KingAction stables = PlaceNearHome(map, team, BuildingType.Stables);
                if (stables.Type == KingAction.Kind.Build)
                {
                    _why[ti] = "stables";
                    return stables;
                }
                NoteBuildFailed(team, BuildingType.Stables);
            }

            // Whether a gate is wanted depends on standing palisades and stone walls against gates
            // that exist or are under way.
            if (!warEconomy && HasPrefab(BuildingType.WallGate) && spare.CanAfford(WallGateRules.BuildCost)
                && Time.time >= _buildBlockedUntil[ti, (int)BuildingType.WallGate]
                && WallGateRules.AiWantsGate(Structure.Count(team, BuildingType.Palisade) + Structure.Count(team, BuildingType.StoneWall),
                    CountWithSites(team, BuildingType.WallGate)))
            {
                KingAction fence = PlaceGate(map, team);
                if (fence.Type == KingAction.Kind.Build)
                {
                    _why[ti] = "fence gate";
                    return fence;
                }
                NoteBuildFailed(team, BuildingType.WallGate);
            }

            AiDecision next = AiStrategy.Next(ref state, plan);
            // The reason names the building or the recruit for those steps, for example "plan
            // Build House".
            string detail = next.Step == AiStep.Build ? " " + next.Building
                : next.Step == AiStep.HireGunman ? " " + next.Recruit
                : "";
            _why[ti] = "plan " + next.Step + detail;
            switch (next.Step)
            {
                case AiStep.Upgrade:
                    return new KingAction { Type = KingAction.Kind.Upgrade };
                case AiStep.HireGunman:
                    return new KingAction { Type = KingAction.Kind.HireGuard, Recruit = next.Recruit };
                case AiStep.HireDoctor:
                    return new KingAction { Type = KingAction.Kind.HireHealer, Recruit = RecruitKind.Doctor };
                case AiStep.Build:
                    // Defence types go on the ring of fort slots; everything else is placed at
                    // random near the throne.
                    KingAction build = IsDefence(next.Building) ? PlaceDefence(map, team, next.Building) : PlaceNearHome(map, team, next.Building);
                    if (build.Type == KingAction.Kind.Build) return build;
                    NoteBuildFailed(team, next.Building);
                    // After a failed build, control falls through to the checks below, and a later
                    // branch may replace this reason.
                    _why[ti] += " (no spot)";
                    break;
            }

            // Holding the lode needs no raider, no tactics, a contested lode on the map, the Wood
            // era, at least 3 guards and enough strength against the enemy.
            bool holdLode = raider == null && !tactics && map.ContestedLode != null && era >= Era.Wood && stats.Guards >= 3
                && AiStrategy.StrongEnough(stats.Guards, ms.Stats(Factions.Enemy(team)).Guards, plan);
            if (holdLode)
            {
                // holdLode already ensured the lode exists, which TownTarget relies on; while its
                // cooldown runs, the recall branch below is skipped as well.
                Vector3 target = TownTarget(map, ms, team);
                if (Time.time >= _nextLodeOrder[ti])
                {
                    _nextLodeOrder[ti] = Time.time + LodeOrderSeconds;
                    _why[ti] = "hold lode";
                    return new KingAction { Type = KingAction.Kind.HoldLode, Point = target };
                }
            }
            else if (raider == null && !tactics && strayed && !WaveUnderWay(team, plan) && Time.time >= _nextDefend[ti])
            {
                _nextDefend[ti] = Time.time + DefendOrderSeconds;
                _why[ti] = "recall";
                return new KingAction { Type = KingAction.Kind.RecallGuards };
            }

            // Only one outpost is sought; a failed placement is not recorded, so it is retried on
            // the next think.
            if (!warEconomy && Outpost.CountFor(team) == 0 && spare.CanAfford(OutpostRules.BuildCost))
            {
                KingAction outpost = PlaceOutpost(map, team, spare);
                if (outpost.Type == KingAction.Kind.Build) return outpost;
            }
            // Nothing to do this think.
            return none;
        }

        /// <summary>Every capturable point on the map with its owner and kind.</summary>
        public static void CollectPoints(MatchState ms, GameMap map, List<(Vector3, Team, PointKind)> into)
        {
            // Fixed points come first, then the farm, districts and territory points; this order
            // decides ties in NextPointToTake and which point OnDuty matches first.
            into.Clear();
            GameServer server = GameServer.Instance;
            // Lode, ranch and station owners come from the server, so these three are left out
            // without one.
            if (map.ContestedLode != null && server != null)
                into.Add((map.ContestedLode.position, server.Point(CapturePointId.Lode).Owner, PointKind.Lode));
            if (map.Ranch != null && server != null)
                into.Add((map.Ranch.position, server.Point(CapturePointId.Ranch).Owner, PointKind.Ranch));
            if (map.Station != null && server != null)
                into.Add((map.Station.position, server.Point(CapturePointId.Station).Owner, PointKind.Station));
            if (FarmPoint.Instance != null)
                into.Add((FarmPoint.Instance.transform.position, FarmPoint.Instance.Owner, PointKind.Farm));
            foreach (TownDistrict d in TownDistrict.All)
                into.Add((d.transform.position, ms.DistrictOwner(d.Id), PointKind.Quarter));
            foreach (TerritoryPoint t in TerritoryPoint.All)
            {
                if (t != null) into.Add((t.transform.position, t.Owner, t.Kind));
            }
        }

        /// <summary>
        /// A null plan means defenders are not counted.
        /// </summary>
        public static Vector3? NextPointToTake(MatchState ms, GameMap map, Team team)
        {
            return NextPointToTake(ms, map, team, null);
        }

        public static Vector3? NextPointToTake(MatchState ms, GameMap map, Team team, AiPlan plan)
        {
            bool enemyHeld;
            return NextPointToTake(ms, map, team, plan, out enemyHeld);
        }

        /// <summary>The best point we do not hold, scored by distance from our ground, supply, defenders and worth.</summary>
        public static Vector3? NextPointToTake(MatchState ms, GameMap map, Team team, AiPlan plan, out bool enemyHeld)
        {
            // Resources come from the match state rather than from a purse.
            enemyHeld = false;
            CollectPoints(ms, map, _points);
            Vector3 home = map.Throne(team).position;
            int wood = ms.Wood(team);
            int stone = ms.Stone(team);
            int gold = ms.Gold(team);
            int food = ms.Food(team);
            // Supply comes from the sector view when it can be collected and has positions;
            // otherwise a flat distance of 420 stands in for it.
            bool sectors = SectorView.Collect() && SectorView.Positions.Count > 0;
            bool[] supplied = sectors ? SectorView.Supplied(team) : null;
            Vector3? best = null;
            float bestScore = float.MaxValue;
            foreach ((Vector3, Team, PointKind) p in _points)
            {
                Vector3 pos = p.Item1;
                Team owner = p.Item2;
                PointKind kind = p.Item3;
                if (owner == team) continue;
                // Distance is measured from our throne or from any point we already hold,
                // whichever is nearer. Example: a point 200 from the throne but 60 from a held
                // point uses 60.
                float dist = Flat(pos - home);
                foreach ((Vector3, Team, PointKind) held in _points)
                {
                    if (held.Item2 == team) dist = Mathf.Min(dist, Flat(pos - held.Item1));
                }
                bool isSupplied = sectors
                    ? SectorView.Map.BordersSupplied(SectorView.Map.SectorAt(pos.x, pos.z), supplied)
                    : dist <= 420f;
                // Defenders are counted only when the plan focuses on weak points.
                int defenders = plan != null && plan.FocusWeakPoints ? Defenders(pos, team) : 0;
                float score = AiStrategy.PointScore(dist, isSupplied, owner != Team.None, defenders,
                    AiStrategy.PointWeight(kind, map.BandOf(pos), wood, stone, gold, food), plan);
                // The lowest score wins; an exact tie keeps the point met first.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = pos;
                    // Bandit-held and unowned points are both reported as not enemy-held.
                    enemyHeld = owner != Team.None && owner != Team.Bandits;
                }
            }
            return best;
        }

        /// <summary>Armed hostiles, bandits aside, near a point.</summary>
        public static int Defenders(Vector3 at, Team team)
        {
            // Counts armed hostiles other than bandits within DefenderRadius, on the ground plane
            // and with the edge included.
            int n = 0;
            float radiusSq = DefenderRadius * DefenderRadius;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || !Factions.AreHostile(team, u.Team) || !IsArmed(u) || u.Team == Team.Bandits) continue;
                Vector3 d = u.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude <= radiusSq) n++;
            }
            return n;
        }

        public static int MilitiaPointsHeld(MatchState ms, Team team)
        {
            // One per district held, plus one each for lode, ranch and station; the farm and
            // territory points do not count.
            int n = ms.DistrictsHeld(team);
            if (ms.PointOwner(CapturePointId.Lode) == team) n++;
            if (ms.PointOwner(CapturePointId.Ranch) == team) n++;
            if (ms.PointOwner(CapturePointId.Station) == team) n++;
            return n;
        }

        /// <summary>
        /// Length on the ground plane, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>Marks a guard as sent to a point, so he is not recalled while on his way.</summary>
        public static void NoteDuty(Unit u, Vector3 goal)
        {
            // A new duty replaces any earlier one for the same unit and lapses DutySeconds from
            // now.
            if (u != null) _duty[u.ObjectId] = (goal, Time.time + DutySeconds);
        }

        /// <summary>True while a guard's duty has not expired and its point is not yet ours.</summary>
        public static bool OnDuty(Unit u)
        {
            (Vector3, float) duty;
            // A unit with no recorded duty is never on duty.
            if (u == null || !_duty.TryGetValue(u.ObjectId, out duty)) return false;
            bool done = Time.time > duty.Item2;
            // Rebuilds the point list on every call; without the match state or map, only expiry
            // can end a duty.
            if (!done && MatchState.Instance != null && GameMap.Instance != null)
            {
                CollectPoints(MatchState.Instance, GameMap.Instance, _points);
                foreach ((Vector3, Team, PointKind) p in _points)
                {
                    // The first point within 2 units of the goal decides: the duty ends when its
                    // owner is the guard's team. A goal near no point ends only by expiry.
                    if (Flat(p.Item1 - duty.Item1) < 2f)
                    {
                        done = p.Item2 == u.Team;
                        break;
                    }
                }
            }
            // A finished duty is removed, so the next call returns false at once.
            if (done) _duty.Remove(u.ObjectId);
            return !done;
        }

        /// <summary>Where the garrison should go to hold ground in town.</summary>
        public static Vector3 TownTarget(GameMap map, MatchState ms, Team team)
        {
            // Tries targets in a fixed order: the town hall during a showdown, the lode if not
            // ours, the town hall if not ours, the nearest unheld district while fewer than 4 are
            // held, then station, ranch and farm.
            TownDistrict center = TownDistrict.ById(DistrictId.TownHall);
            if (ms.ShowdownOn && center != null) return center.transform.position;
            // Reads the contested lode without a null check, so callers must ensure it is set.
            if (ms.PointOwner(CapturePointId.Lode) != team) return map.ContestedLode.position;
            if (center != null && ms.DistrictOwner(DistrictId.TownHall) != team) return center.transform.position;
            if (ms.DistrictsHeld(team) < 4)
            {
                Vector3 home = map.Throne(team).position;
                TownDistrict nearest = null;
                float bestSq = float.MaxValue;
                foreach (TownDistrict d in TownDistrict.All)
                {
                    if (ms.DistrictOwner(d.Id) == team) continue;
                    float sq = (d.transform.position - home).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; nearest = d; }
                }
                // If every district is already ours, no nearest one is found and the search moves
                // on to the station.
                if (nearest != null) return nearest.transform.position;
            }
            if (map.Station != null && ms.PointOwner(CapturePointId.Station) != team) return map.Station.position;
            if (map.Ranch != null && ms.PointOwner(CapturePointId.Ranch) != team) return map.Ranch.position;
            FarmPoint farm = FarmPoint.Instance;
            if (farm != null && farm.Owner != team) return farm.transform.position;
            // With everything held, the town hall, or the lode without one, stays the gathering
            // spot.
            return center != null ? center.transform.position : map.ContestedLode.position;
        }

        public static bool HasPrefab(BuildingType t)
        {
            GameServer server = GameServer.Instance;
            // The building type indexes the server's prefab array; a type past its end or with an
            // empty entry cannot be built.
            return server != null && server.BuildingPrefabs != null && (int)t < server.BuildingPrefabs.Length
                && server.BuildingPrefabs[(int)t] != null;
        }

        private static bool IsDefence(BuildingType t)
        {
            // Walls and towers count as defence: they are placed on the fort ring and left out of
            // the site mask.
            return t == BuildingType.Palisade || t == BuildingType.WoodTower || t == BuildingType.StoneWall || t == BuildingType.StoneTower;
        }

        public static Vector3 WaveGoal(GameMap map, Team team)
        {
            return map.Throne(Factions.Enemy(team)).position;
        }

        /// <summary>
        /// Walks ring slots at RecallDistance from the throne, oriented toward the enemy throne,
        /// and returns the first slot inside our influence area that is free and not too steep.
        /// </summary>
        private static KingAction PlaceDefence(GameMap map, Team team, BuildingType type)
        {
            Vector3 home = map.Throne(team).position;
            Vector3 enemy = map.Throne(Factions.Enemy(team)).position;
            List<InfluenceSource> area = GameServer.AreaOf(team);
            bool tower = type == BuildingType.WoodTower || type == BuildingType.StoneTower;
            float ring = RecallDistance;
            float width = KingCommand.Size(type).x;
            int slots = tower ? AiFortRules.TowerSlots : AiFortRules.WallSlots(width, ring);
            // Walls start after the first GateSlots(width) slots, so those slots never receive a
            // wall here.
            for (int i = tower ? 0 : AiFortRules.GateSlots(width); i < slots; i++)
            {
                FortSlot slot = tower
                    ? AiFortRules.TowerSlot(home.x, home.z, enemy.x, enemy.z, ring, i)
                    : AiFortRules.WallSlot(home.x, home.z, enemy.x, enemy.z, width, ring, i);
                Vector3 spot = GameMap.OnGround(new Vector3(slot.X, home.y, slot.Z));
                Quaternion rot = Quaternion.Euler(0f, slot.Yaw, 0f);
                if (Influence.IsInside(spot.x, spot.z, area) && KingCommand.IsPlacementFree(spot, rot, type) && !TerrainPads.TooSteep(type, spot, rot))
                {
                    return new KingAction { Type = KingAction.Kind.Build, Building = type, Point = spot, Yaw = slot.Yaw };
                }
            }
            // The default action is not Build, which Decide takes as "no spot".
            return default(KingAction);
        }

        /// <summary>A fence gate in the wall ring facing the enemy, or in place of the wall that faces him most.</summary>
        private static KingAction PlaceGate(GameMap map, Team team)
        {
            // First tries the ring's gate slot facing the enemy; a gate of ours within 3 units of
            // it counts as taken.
            Vector3 home = map.Throne(team).position;
            Vector3 enemy = map.Throne(Factions.Enemy(team)).position;
            FortSlot slot = AiFortRules.GateSlot(home.x, home.z, enemy.x, enemy.z, RecallDistance);
            Vector3 spot = GameMap.OnGround(new Vector3(slot.X, home.y, slot.Z));
            bool taken = false;
            foreach (WallGate g in WallGate.All)
            {
                if (g == null || g.Team != team) continue;
                Vector3 d = g.transform.position - spot; d.y = 0f;
                if (d.magnitude < 3f) { taken = true; break; }
            }
            Quaternion rot = Quaternion.Euler(0f, slot.Yaw, 0f);
            if (!taken && Influence.IsInside(spot.x, spot.z, GameServer.AreaOf(team)) && KingCommand.IsPlacementFree(spot, rot, BuildingType.WallGate))
            {
                return new KingAction { Type = KingAction.Kind.Build, Building = BuildingType.WallGate, Point = spot, Yaw = slot.Yaw };
            }

            // Otherwise picks a standing replaceable wall, away from other gates, whose direction
            // from the throne best matches the direction to the enemy; a dot of 1 is straight
            // ahead and -1 straight behind.
            Vector3 ahead = enemy - home;
            ahead.y = 0f;
            ahead.Normalize();
            Structure bestWall = null;
            // Starting below -1 lets any eligible wall win when it is the only one.
            float bestDot = -2f;
            foreach (Structure s in Structure.All)
            {
                if (s == null || s.Team != team || !WallGateRules.CanReplace(s.Type) || !s.Standing) continue;
                Vector3 at = s.transform.position;
                bool nearGate = false;
                foreach (WallGate g in WallGate.All)
                {
                    if (g == null || g.Team != team) continue;
                    Vector3 d = g.transform.position - at; d.y = 0f;
                    if (d.magnitude < WallGateRules.AiGateSpacing) { nearGate = true; break; }
                }
                if (nearGate) continue;
                Vector3 off = at - home; off.y = 0f;
                // A wall within 1 unit of the throne has no usable direction and is skipped.
                if (off.sqrMagnitude < 1f) continue;
                float dot = Vector3.Dot(off.normalized, ahead);
                if (dot > bestDot) { bestDot = dot; bestWall = s; }
            }
            if (bestWall == null) return default(KingAction);
            // The gate takes the wall's own position and yaw.
            return new KingAction
            {
                Type = KingAction.Kind.Build,
                Building = BuildingType.WallGate,
                Point = bestWall.transform.position,
                Yaw = bestWall.transform.eulerAngles.y
            };
        }

        private static KingAction PlaceNearHome(GameMap map, Team team, BuildingType type)
        {
            // Outward is the throne's ground direction from the world origin, falling back to
            // forward when the throne sits at the origin; buildings face back toward the origin.
            Vector3 home = map.Throne(team).position;
            Vector3 outward = home;
            outward.y = 0f;
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            float yaw = Quaternion.LookRotation(-outward).eulerAngles.y;
            List<InfluenceSource> area = GameServer.AreaOf(team);
            Vector3 toEnemy = map.Throne(Factions.Enemy(team)).position - home;
            Vector3 size = KingCommand.Size(type);
            // Half the footprint diagonal, used to keep the building off the wall line. Example: a
            // 6 by 8 footprint gives 5.
            float halfDiagonal = 0.5f * Mathf.Sqrt(size.x * size.x + size.z * size.z);
            // Sixteen random tries: the first 8 reach up to 30 from the throne, the rest up to 42,
            // from 10 behind the throne along outward to reach ahead, and up to reach to either
            // side.
            for (int tries = 0; tries < 16; tries++)
            {
                float reach = tries < 8 ? RecallDistance : 42f;
                Vector3 spot = GameMap.OnGround(home + outward * Random.Range(-10f, reach) + side * Random.Range(-reach, reach));
                // Spots closer than 14 units to the throne (196 squared) are rejected.
                if ((spot - home).sqrMagnitude < 196f) continue;
                // Rejects spots whose footprint would cross the wall ring toward the enemy.
                if (AiFortRules.OnWallLine(spot.x - home.x, spot.z - home.z, toEnemy.x, toEnemy.z, RecallDistance, halfDiagonal)) continue;
                if (!Influence.IsInside(spot.x, spot.z, area)) continue;
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                if (!KingCommand.IsPlacementFree(spot, rot, type) || TerrainPads.TooSteep(type, spot, rot)) continue;
                return new KingAction { Type = KingAction.Kind.Build, Building = type, Point = spot, Yaw = yaw };
            }
            return default(KingAction);
        }

        private static KingAction PlaceOutpost(GameMap map, Team team, Treasury spare)
        {
            // Tries 10 random spots 65 to 95 units toward the enemy throne and up to 20 to either
            // side, facing the enemy, and returns the first that passes the outpost rules and is
            // free.
            Vector3 home = map.Throne(team).position;
            Vector3 enemy = map.Throne(Factions.Enemy(team)).position;
            Vector3 toward = enemy - home;
            toward.y = 0f;
            Vector3 forward = toward.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            float yaw = Quaternion.LookRotation(forward).eulerAngles.y;
            for (int tries = 0; tries < 10; tries++)
            {
                Vector3 spot = GameMap.OnGround(home + forward * Random.Range(65f, 95f) + side * Random.Range(-20f, 20f));
                if (OutpostRules.Check(0, spare, spot.x, spot.z, home.x, home.z, enemy.x, enemy.z) == OutpostPlacement.Ok
                    && KingCommand.IsPlacementFree(spot, Quaternion.Euler(0f, yaw, 0f), BuildingType.Outpost))
                {
                    return new KingAction { Type = KingAction.Kind.Build, Building = BuildingType.Outpost, Point = spot, Yaw = yaw };
                }
            }
            // Ten misses give the default, non-Build action, which Decide passes over.
            return default(KingAction);
        }
    }
}
