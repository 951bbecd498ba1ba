using System.Collections.Generic;
using FishNet;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN {

    /// <summary>
    /// Actual soldiers under a King's hand. KingStrategy decides what matters ("take the cloak
    /// shop, choke the river bridge"); this decides how much army each point deserves, who goes
    /// where, and whether everyone marches together or splits when a point can't hold them. Runs
    /// every couple of seconds, server-side, for a King only.
    /// </summary>
    public sealed class KingTactics {
        /// <summary>
        /// Tick returns early until this many seconds have passed since the last run, so every
        /// decision below runs at most once per period.
        /// </summary>
        public const float TickSeconds = 1.5f;

        /// <summary>
        /// A blob man within this distance of the rally point counts as arrived when deciding
        /// whether the blob marches.
        /// </summary>
        public const float RallyRadius = 25f;

        /// <summary>
        /// Cap on how far out the forward rally sits. Otherwise it is 35% of the way to the target:
        /// a target 100 m out rallies at 35 m, one 200 m out at 55 m.
        /// </summary>
        public const float RallyAhead = 55f;

        /// <summary>
        /// Distance behind home, away from the siege, for the Breakout gather rally and for
        /// FlankPoint's fallback.
        /// </summary>
        public const float RallyBehind = 28f;

        /// <summary>
        /// A War King who wants to break out (AiPosture.Breakout) doesn't march on the first customer
        /// point — it walks this many metres sideways of home, along a line at right angles to the
        /// way out, so when it comes out it comes out between two of the enemy's points and takes
        /// the one on its flank.
        /// </summary>
        public const float FlankSide = 95f;

        /// <summary>How long a flanked blob waits by that side-rally before it gives up and starts
        /// the actual push regardless of whether it's all there yet, so a wide spawn spread can
        /// never hold the whole army in one place forever.</summary>
        public const float FlankSeconds = 40f;

        /// <summary>Give up on a march that simply never gets there and re-evaluate.</summary>
        public const float StrikeSeconds = 150f;

        /// <summary>The raid group marches for a point in coordinated waves and doesn't pick its
        /// next target until the group has settled on the last one or this many seconds have
        /// passed, so raids read as waves instead of the AI carrying the idea out over minutes.</summary>
        public const float SquadSeconds = 120f;

        /// <summary>
        /// One instance per team, in the slot given by Ti. It is created lazily in Of and cleared
        /// by ResetStatics.
        /// </summary>
        private static readonly KingTactics[] _of = new KingTactics[2];

        /// <summary>
        /// Last tick's role per ObjectId. It is only read to keep raiders mounted, and ShareOut
        /// rebuilds it every tick.
        /// </summary>
        private readonly Dictionary<int, Role> _role = new Dictionary<int, Role>();

        /// <summary>Where we last told each man to go. Orders are re-issued every couple
        /// of seconds, and re-issuing the same destination makes a man who's drifted off it
        /// path all over again — which is the "pacing" that read as frozen next to the
        /// player.</summary>
        private readonly Dictionary<int, Vector3> _goal = new Dictionary<int, Vector3>();

        /// <summary>
        /// Per-man raid point under the Rush posture, kept until that point is ours.
        /// </summary>
        private readonly Dictionary<int, Vector3> _rushGoal = new Dictionary<int, Vector3>();

        /// <summary>Rebuilt each tick from the point table.</summary>
        private readonly List<(Vector3 at, Team owner, PointKind kind)> _points = new List<(Vector3, Team, PointKind)>();

        /// <summary>
        /// These three lists are refilled by ShareOut on every non-Rush/Defend/Siege tick.
        /// </summary>
        private readonly List<GuardAI> _guard = new List<GuardAI>();
        private readonly List<GuardAI> _raid = new List<GuardAI>();
        private readonly List<GuardAI> _blob = new List<GuardAI>();

        /// <summary>
        /// Starts far in the past so Active is false until the first real plan.
        /// </summary>
        private float _lastTick = -999f;

        private float _nextTick;
        private AiTacticsOrders _orders;
        /// <summary>
        /// False until the first decision. Until then WasHoldingBack is false and the posture is
        /// always logged once.
        /// </summary>
        private bool _logged;
        private AiPosture _posture;

        /// <summary>
        /// Null means the raid group has no target and must pick one.
        /// </summary>
        private Vector3? _squadGoal;
        private float _squadSince;

        private Phase _phase = Phase.Gather;
        private float _phaseSince;
        private Vector3 _blobTarget;
        private Vector3 _flankAt;
        /// <summary>
        /// When false the target is a spot (enemy throne or siege centre). That target is finished
        /// by getting within 12 m rather than by ownership.
        /// </summary>
        private bool _targetIsPoint;

        /// <summary>
        /// Anything that is not Blue, including Team.None, shares slot 0.
        /// </summary>
        private static int Ti(Team t) => t == Team.Blue ? 1 : 0;

        public static KingTactics Of(Team team) {
            int i = Ti(team);
            if (_of[i] == null) _of[i] = new KingTactics();
            return _of[i];
        }

        /// <summary>Runs, time axis and all, for every match this process plays. The time axis is
        /// Time.time, which carries across matches — so without this the second match in a server
        /// process asks the first match's clock, ticks stop (<c>Time.time &lt; _nextTick</c> all
        /// match long), and the Kings fan the money out like a human and just play lousy. It never
        /// showed in a single-match process, which is why every local fixture looked right.</summary>
        internal static void ResetStatics() {
            _of[0] = null;
            _of[1] = null;
        }

        /// <summary>Did this side's War King plan and act on its own recently? Lets the enemy King
        /// see that it wants to break out and plan for that too, without one doing the other's
        /// job. "Recently" is judged against this process's own clock, so a stale King never
        /// counts.</summary>
        public static bool Active(Team team) {
            var k = _of[Ti(team)];
            // The 6 s window is four TickSeconds periods, so a King that misses a few ticks still
            // counts.
            return k != null && Time.time - k._lastTick < 6f;
        }

        /// <summary>Did this side's War King plan a war economy? Same freshness rule as Active —
        /// a dead King's stale verdict doesn't count.</summary>
        public static bool WarEconomy(Team team) =>
            Active(team) && _of[Ti(team)]._orders.WarEconomy;

        /// <summary>This side's standing posture, or null if its King hasn't planned recently.</summary>
        public static AiPosture? PostureOf(Team team) =>
            Active(team) ? _of[Ti(team)]._orders.Posture : (AiPosture?)null;

        /// <summary>The point the blob is marching on, if it is now and it is one.</summary>
        public static Vector3? StrikePoint(Team team) {
            var k = _of[Ti(team)];
            // Active runs first and short-circuits, which keeps k from being read when it is null.
            return Active(team) && k._phase == Phase.Strike && k._targetIsPoint
                ? k._blobTarget
                : (Vector3?)null;
        }

        /// <summary>
        /// Horizontal distance only; height differences never count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) {
            a.y = 0f; b.y = 0f;
            return (a - b).magnitude;
        }

        private static Vector3 Centre(List<GuardAI> men) {
            Vector3 c = Vector3.zero;
            foreach (var g in men) c += g.transform.position;
            // An empty list yields the zero vector instead of dividing by zero.
            return men.Count > 0 ? c / men.Count : c;
        }

        public void Tick(Team team, AiPlan plan, List<GuardAI> exclude) {
            // _nextTick advances before the null checks, so a missing singleton is retried next
            // period, not every frame.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + TickSeconds;

            var ms = MatchState.Instance; var map = GameMap.Instance; var server = GameServer.Instance;
            if (ms == null || map == null || server == null || plan == null) return;
            // Stamped only once the singletons exist, so Active means a plan really ran.
            _lastTick = Time.time;

            Vector3 home = map.Throne(team).position;
            Team enemy = Factions.Enemy(team);
            Vector3 enemyHome = map.Throne(enemy).position;

            var men = KingAI.Gunmen(team, false);
            // Garrisoned and excluded men get no role and no orders from here.
            men.RemoveAll(g => g.Garrisoned || (exclude != null && exclude.Contains(g)));

            KingPlanner.CollectPoints(ms, map, _points);
            int own = 0, foe = 0;
            // Points owned by neither team count toward neither tally.
            foreach (var (_, owner, _) in _points) {
                if (owner == team) own++;
                else if (owner == enemy) foe++;
            }

            int enemyArmy = 0, nearHome = 0;
            Vector3 sumNear = Vector3.zero;
            foreach (var u in Unit.All) {
                if (u == null || !u.Alive || u.Team != enemy) continue;
                // Only fighters count: wagons and strongboxes aren't units any more, and the steam
                // engine isn't a fighter — counting either as army made a Blitz King read a mostly
                // steam enemy as a real army and they sat for nothing.
                if (u.Kind != UnitKind.Guard && u.Kind != UnitKind.Soldier) continue;
                enemyArmy++;
                // Only enemy fighters within SiegeRadius of our throne feed the siege centre.
                if (Flat(u.transform.position, home) <= AiTactics.SiegeRadius) { nearHome++; sumNear += u.transform.position; }
            }
            // With no enemy at our base, "siege" falls back to the enemy throne. Rallies and
            // flanks then orient on the enemy home.
            Vector3 siege = nearHome > 0 ? sumNear / nearHome : enemyHome;

            var pic = new AiPicture {
                MarshalsArrived = ms.MarshalsArrived,
                Gunmen = men.Count,
                EnemyArmy = enemyArmy,
                EnemyNearHome = nearHome,
                OwnPoints = own,
                EnemyPoints = foe,
                Humans = server.HumansAgainst(team),
                WasHoldingBack = _logged && _orders.HoldBack,
            };
            _orders = AiTactics.Decide(pic, plan);

            // A posture change restarts the blob at Gather and drops the squad target, so no
            // half-finished march carries over.
            if (!_logged || _orders.Posture != _posture) {
                _logged = true;
                _posture = _orders.Posture;
                _phase = Phase.Gather;
                _phaseSince = Time.time;
                _squadGoal = null;
                Debug.Log($"[KK-AI] {team} tactics: {_posture} (men {men.Count}, enemy army {enemyArmy}, at our base {nearHome}, " +
                          $"points {own}:{foe}{(_orders.WarEconomy ? ", units only" : "")})");
            }

            // These three postures return before ShareOut, so guard/raid/blob lists and roles are
            // not rebuilt on those ticks.
            switch (_orders.Posture) {
                case AiPosture.Rush:
                    Rush(team, men, home, ms);
                    return;
                case AiPosture.Defend:
                    // 8 m, like every other hold-still rally in here.
                    Send(team, men, siege, true, 8f);
                    return;
                case AiPosture.Siege:
                    Send(team, men, GameMap.OnNav(enemyHome, 6f), false, 6f);
                    return;
            }

            // Every other posture gets a waiting detachment at home, a raiding squad and the blob.
            ShareOut(men, home);
            var waiting = new List<GuardAI>();
            // Guards already within 22 m of home are left alone.
            foreach (var g in _guard) if (Flat(g.transform.position, home) > 22f) waiting.Add(g);
            Send(team, waiting, home, false, 6f);

            Squad(team, ms);
            Blob(team, plan, ms, map, home, enemyHome, siege, nearHome);
        }

        /// <summary>
        /// Every man picks his own raid point and goes for it, keeping it until it's ours.
        /// </summary>
        private void Rush(Team team, List<GuardAI> men, Vector3 home, MatchState ms) {
            // First pass keeps still-valid goals so that new picks avoid them. A goal that has
            // become ours is dropped and re-picked.
            var taken = new List<Vector3>();
            foreach (var g in men) {
                int id = g.ObjectId;
                if (_rushGoal.TryGetValue(id, out var o) && !Owned(o, team)) taken.Add(o);
                else _rushGoal.Remove(id);
            }
            foreach (var g in men) {
                int id = g.ObjectId;
                if (!_rushGoal.TryGetValue(id, out var goal)) {
                    var best = BestRaidPoint(team, g.transform.position, home, taken, ms, out _);
                    // With nothing left to take, this man gets no order this tick.
                    if (best == null) continue;
                    goal = (Vector3)best;
                    _rushGoal[id] = goal;
                    taken.Add(goal);
                    KingPlanner.NoteDuty(g.GetComponent<Unit>(), goal);
                }
                Team? owner = OwnerAt(goal);
                // Attack-move only onto a point the other team holds. Neutral or unlisted spots
                // get a plain move.
                bool enemy = owner is Team o && o != Team.None && o != team;
                Send(team, new List<GuardAI> { g }, goal, enemy, 3f);
            }
        }

        private void ShareOut(List<GuardAI> men, Vector3 home) {
            _guard.Clear(); _raid.Clear(); _blob.Clear();
            var left = new List<GuardAI>(men);
            // Sorted nearest-first, so guards are the men closest to home.
            left.Sort((a, b) => Flat(a.transform.position, home).CompareTo(Flat(b.transform.position, home)));
            for (int i = 0; i < _orders.Guard && left.Count > 0; i++) { _guard.Add(left[0]); left.RemoveAt(0); }
            // Keep last tick's riders in the saddle — fewest role changes, no needless remount —
            // then top the detachment up from whoever's free.
            for (int i = left.Count - 1; i >= 0 && _raid.Count < _orders.Raiders; i--)
                if (_role.TryGetValue(left[i].ObjectId, out var r) && r == Role.Raider) {
                    _raid.Add(left[i]); left.RemoveAt(i);
                }
            // The top-up takes the closest-to-home men still free, since left keeps its sort.
            while (_raid.Count < _orders.Raiders && left.Count > 0) { _raid.Add(left[0]); left.RemoveAt(0); }
            _blob.AddRange(left);

            // Rebuilt from scratch, so men who died or were excluded drop out.
            _role.Clear();
            foreach (var g in _guard) _role[g.ObjectId] = Role.Guard;
            foreach (var g in _raid) _role[g.ObjectId] = Role.Raider;
            foreach (var g in _blob) _role[g.ObjectId] = Role.Blob;
        }

        private void Squad(Team team, MatchState ms) {
            if (_raid.Count == 0) return;
            Vector3 c = Centre(_raid);

            // A target is abandoned once it is ours or after SquadSeconds, whichever comes first.
            if (_squadGoal != null && (Owned((Vector3)_squadGoal, team) || Time.time - _squadSince > SquadSeconds))
                _squadGoal = null;

            if (_squadGoal == null) {
                // The centre is passed as both from and home, so each candidate scores 1.3 × its
                // distance from the group.
                var best = BestRaidPoint(team, c, c, null, ms, out _);
                // With no target, the raiders join the blob for this tick.
                if (best == null) { _blob.AddRange(_raid); _raid.Clear(); return; }
                _squadGoal = best;
                _squadSince = Time.time;
                foreach (var g in _raid) KingPlanner.NoteDuty(g.GetComponent<Unit>(), (Vector3)best);
            }

            Send(team, _raid, (Vector3)_squadGoal, true, 6f);
        }

        /// <summary>Nearest thing worth taking, weighed by how close it is to home.
        /// `enemyHeld` says whether the pick belongs to the enemy.</summary>
        private Vector3? BestRaidPoint(Team team, Vector3 from, Vector3 home, List<Vector3> taken,
                                       MatchState ms, out bool enemyHeld) {
            enemyHeld = false;
            int w = ms.Wood(team), s = ms.Stone(team), g = ms.Gold(team), f = ms.Food(team);
            bool poor = g < AiStrategy.ShortDollars;
            Vector3? best = null;
            float bestScore = float.MaxValue;

            foreach (var (at, owner, kind) in _points) {
                if (owner == team) continue;
                // Skips points within 3 m of a goal another man already has, so Rush men spread
                // out.
                if (taken != null && taken.Exists(t => Flat(t, at) < 3f)) continue;
                // After the skip above, mine is true exactly when the enemy holds the point.
                bool mine = owner != Team.None;
                int defenders = mine ? KingPlanner.Defenders(at, team) : 0;
                // A point 40 m from the man and 100 m from home scores a distance of 40 + 0.3·100
                // = 70.
                float dist = Flat(at, from) + 0.3f * Flat(at, home);
                // Without a map every point is weighed as Middle band.
                var band = GameMap.Instance != null ? GameMap.Instance.BandOf(at) : PointBand.Middle;
                float pw = DRAVOLIN.Core.AiTactics.RaidWeight(AiStrategy.PointWeight(kind, band, w, s, g, f),
                    TerritoryRules.PerMinute(kind, band).Gold > 0, poor);
                float score = DRAVOLIN.Core.AiTactics.RaidScore(dist, mine, defenders, pw);
                if (score < bestScore) { bestScore = score; best = at; enemyHeld = mine; }
            }
            return best;
        }

        /// <summary>The blob's whole organisation: gather at a rally point, swing round the side
        /// when flanking, then march together on the target.</summary>
        private void Blob(Team team, AiPlan plan, MatchState ms, GameMap map, Vector3 home, Vector3 enemyHome, Vector3 siege, int enemyNear) {
            if (_blob.Count == 0) return;
            Vector3 c = Centre(_blob);
            bool flank = _orders.Posture == AiPosture.Breakout;

            switch (_phase) {
                case Phase.Gather:
                    Vector3 rally;
                    if (flank) {
                        Vector3 back = home - siege; back.y = 0f;
                        if (back.sqrMagnitude < 1f) back = home - enemyHome; // no real siege yet
                        rally = home + back.normalized * RallyBehind;
                    } else {
                        ChooseTarget(team, ms, map, c, enemyHome);
                        // Never fall back onto the far point itself: the crowd parks on it and only
                        // the first ring of men ever hears the alarm. Rally part of the way out instead.
                        Vector3 along = _blobTarget - home; along.y = 0f;
                        rally = home + along.normalized * Mathf.Min(RallyAhead, along.magnitude * 0.35f);
                    }
                    // The rally is snapped onto the NavMesh within 6 m so men can actually path
                    // there.
                    rally = GameMap.OnNav(rally, 6f);
                    Send(team, _blob, rally, true, 8f);

                    int at = 0;
                    foreach (var g in _blob) if (Flat(g.transform.position, rally) <= RallyRadius) at++;

                    if (_orders.HoldBack && !flank) {
                        // The point is out of reach for this army size, so there is no hurry and
                        // nothing here to accumulate toward — sit at the rally point rather than
                        // bleeding men off on a march that comes straight back. The moment the
                        // hold-back lifts, the ordinary gather-hold-march cycle just resumes. The
                        // side-rally a War King uses to mass for its Flank posture is exempt.
                        _phaseSince = Mathf.Max(_phaseSince, Time.time - plan.GatherSeconds * 0.5f);
                    } else {
                        bool go = AiTactics.BlobMarches(at, _orders.BlobGo, Time.time - _phaseSince, plan);
                        if (go) {
                            _phaseSince = Time.time;
                            if (flank) {
                                // _flankAt is fixed once here rather than re-rolled every tick,
                                // so the bow is one smooth march out.
                                _flankAt = FlankPoint(home, siege, enemyHome);
                                _phase = Phase.Flank;
                                Debug.Log($"[KK-AI] {team} blob of {_blob.Count} breaks out round the side ({MatchJournal.At(_flankAt)}).");
                            } else {
                                _phase = Phase.Strike;
                                Debug.Log($"[KK-AI] {team} blob of {_blob.Count} marches on {MatchJournal.At(_blobTarget)}{(_targetIsPoint ? "" : " (enemy desk)")}.");
                            }
                        }
                    }
                    break;

                case Phase.Flank:
                    Send(team, _blob, _flankAt, true, 8f);
                    // Arrival is judged by the blob's centre, not by every man.
                    bool arrived = Flat(c, _flankAt) <= 22f;
                    if (arrived || Time.time - _phaseSince >= FlankSeconds) {
                        // Strikes the besiegers only when the blob is at least 80% their number.
                        // With 10 enemies at our base, 8 men are enough.
                        if (enemyNear > 0 && _blob.Count >= enemyNear * 0.8f) {
                            // Big enough for the men at our base: strike them where they stand.
                            _blobTarget = siege;
                            _targetIsPoint = false;
                        } else {
                            // Otherwise take an enemy-held point out on the flank.
                            ChooseBreakoutPoint(team, siege);
                        }
                        _phase = Phase.Strike;
                        _phaseSince = Time.time;
                        Debug.Log($"[KK-AI] {team} blob strikes {MatchJournal.At(_blobTarget)} from the flank.");
                    }
                    break;

                case Phase.Strike:
                    bool broken = DRAVOLIN.Core.AiTactics.BlobBroken(_blob.Count, _orders.BlobGo);
                    // Hold-back pulls a striking blob back to Gather, except under Breakout.
                    if (broken || (_orders.HoldBack && !flank)) {
                        _phase = Phase.Gather;
                        _phaseSince = Time.time;
                        Debug.Log($"[KK-AI] {team} blob of {_blob.Count} falls back to gather{(_orders.HoldBack ? " (the enemy army is much bigger)" : "")}.");
                    } else {
                        bool done = _targetIsPoint
                            ? Owned(_blobTarget, team)
                            : Flat(c, _blobTarget) < 12f;
                        bool tired = Time.time - _phaseSince > StrikeSeconds;
                        if (done || tired) {
                            ChooseTarget(team, ms, map, c, enemyHome);
                            _phaseSince = Time.time;
                            Debug.Log($"[KK-AI] {team} blob of {_blob.Count} pushes on to {MatchJournal.At(_blobTarget)}.");
                        }
                        Send(team, _blob, _blobTarget, true, 8f);
                    }
                    break;
            }
        }

        /// <summary>
        /// The point most worth forcing: something enemy-held close to the men, so the blob is
        /// pressing rather than roaring across the map; anything not ours if the enemy holds
        /// nothing. Falls back to the enemy desk when nothing is left to take.
        /// </summary>
        private void ChooseTarget(Team team, MatchState ms, GameMap map, Vector3 from, Vector3 enemyHome) {
            // StrikeBase overrides scoring and always targets the enemy throne.
            if (_orders.StrikeBase) { _blobTarget = enemyHome; _targetIsPoint = false; return; }

            int w = ms.Wood(team), s = ms.Stone(team), g = ms.Gold(team), f = ms.Food(team);
            Team foe = Factions.Enemy(team);
            Vector3? best = null;
            float bestScore = float.MaxValue;
            // Pass 0 looks only at enemy-held points. Pass 1, run only if that found nothing, also
            // accepts neutral ones.
            for (int pass = 0; pass < 2 && best == null; pass++)
                foreach (var (at, owner, kind) in _points) {
                    if (owner == team) continue;
                    if (pass == 0 && owner != foe) continue;
                    float score = DRAVOLIN.Core.AiTactics.BlobScore(Flat(at, from),
                        AiStrategy.PointWeight(kind, map.BandOf(at), w, s, g, f));
                    if (score < bestScore) { bestScore = score; best = at; }
                }

            if (best != null) { _blobTarget = best.Value; _targetIsPoint = true; return; }
            _blobTarget = enemyHome; _targetIsPoint = false;
        }

        /// <summary>
        /// Where a Flank blob swings to after coming round the side: the enemy-held point nearest
        /// _flankAt that isn't right by the siege point. Falls back to the siege point itself when
        /// there is none.
        /// </summary>
        private void ChooseBreakoutPoint(Team team, Vector3 siege) {
            // Measured from _flankAt, not the blob's current spot, so the candidates have a fixed
            // reference on the near side of the map.
            Team enemy = Factions.Enemy(team);
            Vector3? bestToWalk = null;
            float bestWalk = float.MaxValue;
            foreach (var (at, owner, kind) in _points) {
                if (owner != enemy) continue;
                // Enemy points within 120 m of the siege centre are skipped, so the flank strike
                // lands away from it.
                if (Flat(at, siege) < 120f) continue;
                float walk = Flat(at, _flankAt);
                if (walk < bestWalk) { bestWalk = walk; bestToWalk = at; }
            }
            if (bestToWalk != null) { _blobTarget = bestToWalk.Value; _targetIsPoint = true; return; }
            _blobTarget = siege; _targetIsPoint = false;
        }

        /// <summary>
        /// A walkable spot FlankSide metres off home's own axis to the siege point, a little behind
        /// home, on one side or the other — whichever lands farther from the siege point and isn't
        /// pushed far off by the NavMesh. Both sides are tried rather than picking one up front.
        /// Falls back to a straight-back rally point when neither side passes.
        /// </summary>
        private static Vector3 FlankPoint(Vector3 home, Vector3 siege, Vector3 enemyHome) {
            Vector3 fwd = siege - home; fwd.y = 0f;
            if (fwd.sqrMagnitude < 1f) fwd = enemyHome - home; // degenerate: no real siege yet
            fwd.y = 0f; fwd.Normalize();
            // Horizontal perpendicular to fwd, giving the two sideways directions.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 fallback = home - fwd * RallyBehind;
            // Starts below any real distance, so the first candidate that passes always replaces
            // the straight-back fallback.
            float fallbackWalk = -1f;
            foreach (float sign in new[] { 1f, -1f }) {
                // 14 m behind home along the way out, then FlankSide metres to one side.
                Vector3 raw = home - fwd * 14f + side * (FlankSide * sign);
                Vector3 point = GameMap.OnNav(raw, 6f);
                // Rejected if snapping to the NavMesh moved it more than 15 m.
                if (Flat(point, raw) > 15f) continue;
                float walk = Flat(point, siege);
                if (walk > fallbackWalk) { fallbackWalk = walk; fallback = point; }
            }
            return fallback;
        }

        private Team? OwnerAt(Vector3 at) {
            foreach (var (pos, owner, _) in _points)
                if (Flat(pos, at) < 2f) return owner;
            return null;
        }

        private bool Owned(Vector3 at, Team team) => OwnerAt(at) is Team o && o == team;

        /// <summary>
        /// Assign goals without re-issuing moves that haven't changed: a man already sent to (about)
        /// this goal is left alone while he still has an order or is already there.
        /// </summary>
        private void Send(Team team, List<GuardAI> men, Vector3 goal, bool attack, float tolerance) {
            if (men == null || men.Count == 0) return;

            var moved = new List<GuardAI>();
            foreach (var g in men) {
                if (g == null) continue;
                int id = g.ObjectId;
                bool same = _goal.TryGetValue(id, out var prevGoal) && Flat(prevGoal, goal) < tolerance;
                // Within 10 m a man counts as already at the goal.
                bool here = Flat(g.transform.position, goal) < 10f;
                // Re-issued only when the goal moved past tolerance, or the man has lost his order
                // and isn't there.
                if (same && (g.HasOrder || here)) continue;
                _goal[id] = goal;
                moved.Add(g);
            }
            if (moved.Count == 0) return;

            // Attack-moves go through GuardAI; plain moves go through the regular order path for
            // the team.
            if (attack) GuardAI.ServerAttackMove(moved, goal);
            else GameServer.ServerApplyOrder(team, OrderKind.Move, goal, null, moved, out _);
        }

        private enum Phase : byte {
            Gather = 0,
            Flank = 1,
            Strike = 2,
        }

        private enum Role : byte {
            Blob = 0,
            Raider = 1,
            Guard = 2,
        }
    }
}
