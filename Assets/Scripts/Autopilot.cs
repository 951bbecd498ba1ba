using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    /// <summary>
    /// Dev bot: F8 toggles it for the local player. As a soldier it fights, resupplies,
    /// follows marshal orders, takes the lode and town districts and pushes on the enemy
    /// king; as a king that has not descended it carries out the planner's decisions.
    /// </summary>
    public class Autopilot : MonoBehaviour
    {
        public static bool Enabled;
        NavMeshPath _path;
        /// <summary>
        /// GetCornersNonAlloc writes at most 64 corners into this buffer, so longer paths are cut
        /// short.
        /// </summary>
        readonly Vector3[] _corners = new Vector3[64];
        int _cornerCount, _cornerIndex;
        float _repathAt, _kingThinkAt, _logAt;
        Vector3 _lastGoal;
        const float BotGunRange = 22f; // how far a bot looks for a target
        bool _classPicked;
        float _fireTryAt;
        Unit _chased, _ignored;
        float _chaseCheckAt, _ignoredUntil;   // a chase that goes nowhere drops the target for a while
        Vector3 _chaseFrom;
        Vector3 _stuckFrom;
        float _stuckCheckAt, _sidestepUntil, _sidestepSign = 1f;
        float _unstickSeenAt;                   // last time Unstick ran, see Unstick
        bool _resupply, _asked, _probeComplete = true;
        NavMeshPath _probe;
        float _probeAt;
        Vector3 _probeTo;

        /// <summary>
        /// The one NavMeshPath is reused by every repath in NextCorner.
        /// </summary>
        void Awake() { _path = new NavMeshPath(); }

        void Update()
        {
            var kb = Keyboard.current;
            PlayerAvatar me = PlayerAvatar.Local;
            MatchState m = MatchState.Instance;
            // Once the match is decided or the soldier's side is voting to give up, F8 no longer toggles.
            bool declared = m != null && me != null && me.Role == Role.Gunslinger
                && ((byte)m.Winner != 0
                    || m.SurrenderVoteOf(me.Team) || m.NoConfidenceVoteOf(me.Team));
            // The toggle is read before the null avatar check, so F8 still flips Enabled while
            // there is no local avatar.
            if (kb != null && kb.f8Key.wasPressedThisFrame && !declared) Enabled = !Enabled;
            if (me == null) return;
            // Off, it lets go of the body only on the toggle: the marshal's seat drives it otherwise.
            if (Enabled || (kb != null && kb.f8Key.wasPressedThisFrame)) me.Motor.BotControlled = Enabled;
            if (!Enabled) return;
            if (Time.time >= _logAt)
            {
                _logAt = Time.time + 10f;
                // _logAt starts at 0, so the first enabled frame logs at once, then every 10 s.
                LogStatus(me);
            }
            var king = me.GetComponent<KingCommand>();
            if (king != null && !king.Descended) KingThink(me, king);
            else SoldierThink(me);
        }

        static void LogStatus(PlayerAvatar me)
        {
            MatchState m = MatchState.Instance;
            string dev = m != null
                ? $"era {m.EraOf(me.Team)} wood {m.Wood(me.Team)} stone {m.Stone(me.Team)} gold {m.Gold(me.Team)} "
                  + $"guards {m.Guards(me.Team)} healers {m.Healers(me.Team)} "
                  + $"aiKing R{m.KingIsAI(Team.Red)} B{m.KingIsAI(Team.Blue)} draft {m.DraftSeconds} winner {m.Winner}"
                : "no match";
            Debug.Log($"[DRAVOLIN-BOT] {me.Role} {me.Team} hp {me.Unit.Health} pos {me.transform.position} {dev} units {Unit.All.Count}");
        }

        void SoldierThink(PlayerAvatar me)
        {
            FpsMotor motor = me.Motor;
            if (me.Dead || (MatchState.Instance != null && MatchState.Instance.Winner != Team.None))
            {
                motor.BotMove = Vector3.zero;
                // A dead soldier picks a random class once, so it comes back.
                if (me.Dead && me.Role == Role.Gunslinger && !_classPicked)
                {
                    _classPicked = true;
                    // The integer Range excludes its upper bound, so one of classes 0 to 3 is
                    // picked.
                    me.RequestClass((GunslingerClass)UnityEngine.Random.Range(0, 4));
                }
                return;
            }
            // Clearing this on every living frame lets the next death pick a class again.
            _classPicked = false;
            Vector3 pos = me.transform.position;

            // Squad leaders keep the squad's campfire going: when it is out and the leader
            // is well away from the throne, light one.
            if (Time.time >= _fireTryAt && me.SquadLeader
                && Campfire.Of(me.Team, me.Squad) == null
                && GameMap.Instance != null
                && Flat(GameMap.Instance.Throne(me.Team).position - pos) >= 80f)
            {
                _fireTryAt = Time.time + 8f;
                me.RequestCampfire();
            }

            // Prefer the shotgun; a clockwork marksman who cannot use it takes the sniper.
            MatchState m = MatchState.Instance;
            // Requested every frame; shotgun first, rifle only for a Sharpshooter who cannot use
            // the shotgun.
            if (motor.CanUse(WeaponKind.Shotgun)) motor.RequestWeapon(WeaponKind.Shotgun);
            else if (motor.Class == GunslingerClass.Sharpshooter && motor.CanUse(WeaponKind.Rifle))
                motor.RequestWeapon(WeaponKind.Rifle);

            // Use the field medkit once health is down to 50.
            if (m != null && m.MedkitUnlocked(me.Team) && motor.MedkitReady && !motor.Healing
                && me.Unit.Health <= 50)
                motor.RequestMedkit();

            // Resupply once the reserve is empty and the pouch nearly so; stop when the
            // reserve is close to a full pouch again.
            if (motor.LimitedAmmo && motor.Reserve == 0 && motor.Ammo <= 1) _resupply = true;
            // Hysteresis: with a pouch of 12, resupply ends once the reserve reaches 10. Otherwise
            // it would start again at once.
            if (_resupply && motor.Reserve >= motor.PouchSize - 2) _resupply = false;

            if (_resupply)
            {
                if (!_asked) { _asked = true; me.RequestSupplies(); }
                Vector3 crate = NearestAmmo(me.Team, pos);
                if (Flat(crate - pos) <= 2.5f)
                {
                    motor.BotMove = Vector3.zero; // wait at the crate while it refills
                    return;
                }
                Vector3 crateCorner = NextCorner(pos, crate);
                Vector3 toCrate = crateCorner - pos;
                toCrate.y = 0f;
                motor.BotLookAt(crateCorner);
                // A corner within about 0.1 m gives no direction, and Unstick then resets its
                // watch.
                motor.BotMove = Unstick(pos, toCrate.sqrMagnitude > 0.01f ? toCrate.normalized : Vector3.zero);
                motor.BotSprint = true;
                return;
            }
            // Re-armed so the next resupply run asks for supplies again.
            _asked = false;

            // Fight the nearest enemy in range first; otherwise follow an order, take the
            // lode or a district, and only then head for the enemy king or throne.
            Unit target = Unit.FindNearestHostile(pos, me.Team, BotGunRange, false);
            // A target out of contact range is only worth chasing with a complete path to it.
            if (target != null && Flat(target.transform.position - pos) > 2.5f && !PathComplete(pos, target.transform.position))
                target = null;
            // Skip a target the bot gave up on for a while.
            if (target == _ignored && Time.time < _ignoredUntil) target = null;

            // Pursuit check: a foe chased for 4s while the bot moved less than a metre, and
            // with no clear shot at it, is ignored for 12s.
            if (target != null && target.Kind != UnitKind.Gate)
            {
                // A new target restarts the 4 s watch from the current position.
                if (_chased != target) { _chased = target; _chaseCheckAt = Time.time + 4f; _chaseFrom = pos; }
                else if (Time.time >= _chaseCheckAt)
                {
                    if (Flat(pos - _chaseFrom) < 1f && !me.Unit.HasClearShot(target))
                    {
                        _ignored = target;
                        _ignoredUntil = Time.time + 12f;
                        target = null;
                    }
                    // The window restarts whether or not the target was dropped.
                    _chaseCheckAt = Time.time + 4f;
                    _chaseFrom = pos;
                }
            }
            // How close the bot gets before it stops; closer at a gate.
            float stopAt = 2f;
            Vector3 goal;
            Vector3 aimPoint;
            if (target != null)
            {
                goal = target.transform.position;
                // Aims 1.1 m above the target's position.
                aimPoint = goal + Vector3.up * 1.1f;
            }
            else if (OrderGoal(out Vector3 ordered) || ShouldTakeLode(me.Team, pos, out ordered))
            {
                // A marshal's standing order beats the map sweep: the bot holds the
                // objective until the order is withdrawn.
                motor.BotLookAt(ordered + (ordered - pos));
                if (Flat(ordered - pos) <= 3f) { motor.BotMove = Vector3.zero; return; } // the order holds the point
                Vector3 orderCorner = NextCorner(pos, ordered);
                Vector3 toOrder = orderCorner - pos;
                toOrder.y = 0f;
                motor.BotLookAt(orderCorner);
                motor.BotMove = Unstick(pos, toOrder.sqrMagnitude > 0.01f ? toOrder.normalized : Vector3.zero);
                motor.BotSprint = true;
                return;
            }
            else
            {
                Unit enemyKing = FindEnemyKing(me.Team);
                goal = enemyKing != null ? enemyKing.transform.position : GameMap.Instance.Throne(me.Team.Enemy()).position;
                target = enemyKing;
                aimPoint = goal + Vector3.up * 1.1f;
                // A closed gate in the way: go to the gate and attack it.
                Gate g = Gate.ForTeam(me.Team.Enemy());
                if (g != null && g.Closed && !PathComplete(pos, goal))
                {
                    target = g.Unit;
                    // The spot 1.6 m out along the gate's forward axis.
                    goal = g.transform.position + g.transform.forward * 1.6f;
                    aimPoint = g.transform.position + Vector3.up * 1.8f;
                    // Gates are left out of canShoot, so a gate is only attacked once the bot
                    // stands within 0.8 m of the spot in front of it.
                    stopAt = 0.8f;
                }
            }

            // Gates are excluded so the bot walks up to a gate instead of firing from range.
            bool canShoot = target != null && target.Kind != UnitKind.Gate
                && Flat(goal - pos) <= BotGunRange && me.Unit.HasClearShot(target);
            // Stop and attack once the target is reached or there is a clear shot at it.
            if (target != null && (Flat(goal - pos) <= stopAt || canShoot))
            {
                motor.BotMove = Vector3.zero;
                motor.BotLookAt(aimPoint);
                motor.RequestAttackAt(aimPoint);
                return;
            }

            Vector3 corner = NextCorner(pos, goal);
            Vector3 dirToCorner = corner - pos;
            dirToCorner.y = 0f;
            motor.BotLookAt(corner);
            motor.BotMove = Unstick(pos, dirToCorner.sqrMagnitude > 0.01f ? dirToCorner.normalized : Vector3.zero);
            // Walk rather than sprint only when closing on a target within 6 m.
            motor.BotSprint = target == null || Flat(goal - pos) > 6f;
        }

        /// <summary>
        /// Sidesteps when the bot has barely moved for a while. A gap of more than half a
        /// second since the last call starts the watch afresh.
        /// </summary>
        Vector3 Unstick(Vector3 pos, Vector3 dir)
        {
            // Only the moving branches call this, so time spent holding or attacking counts as a
            // gap. Standing still there is never taken as being stuck.
            bool fresh = Time.time - _unstickSeenAt > 0.5f;
            _unstickSeenAt = Time.time;
            if (fresh || dir.sqrMagnitude < 0.01f)
            {
                _stuckCheckAt = Time.time + 1.5f;
                _stuckFrom = pos;
                return dir;
            }
            if (Time.time < _sidestepUntil)
                return (new Vector3(dir.z, 0f, -dir.x) * _sidestepSign + dir * 0.25f).normalized;
            if (Time.time >= _stuckCheckAt)
            {
                // Less than 0.6 m of progress in 1.5 s counts as stuck.
                if (Flat(pos - _stuckFrom) < 0.6f)
                {
                    _sidestepUntil = Time.time + 1.2f;
                    // The side flips on every stuck check, so a second sidestep tries the other
                    // way round the obstacle.
                    _sidestepSign = -_sidestepSign;
                }
                _stuckCheckAt = Time.time + 1.5f;
                _stuckFrom = pos;
            }
            return dir;
        }

        /// <summary>Standing order from the king's marshal channel - hold a named point, attack, or raid.</summary>
        static bool OrderGoal(out Vector3 point)
        {
            return MarshalOrderView.Current(out point, out _);
        }

        /// <summary>Where the bot should be heading when nothing is in fight range.</summary>
        static bool ShouldTakeLode(Team team, Vector3 pos, out Vector3 lode)
        {
            lode = default;
            MatchState m = MatchState.Instance;
            GameMap map = GameMap.Instance;
            if (m == null || map == null || map.ContestedLode == null) return false;
            lode = map.ContestedLode.position;

            // Go for the lode until this team fully holds it; then for the district the
            // king's plan targets, unless that one is fully held too.
            float lp = team == Team.Red ? m.LodeProgress : -m.LodeProgress;
            if (m.LodeOwner != team || lp < 0.99f) return true;
            TownDistrict district = TownDistrict.At(KingPlanner.TownTarget(map, m, team));
            if (district == null) return false;
            float dp = team == Team.Red ? m.DistrictProgress(district.Id) : -m.DistrictProgress(district.Id);
            if (m.DistrictOwner(district.Id) == team && dp >= 0.99f) return false;
            lode = district.transform.position;
            return true;
        }

        /// <summary>The enemy's living King.</summary>
        static Unit FindEnemyKing(Team myTeam)
        {
            Team enemyTeam = myTeam.Enemy();
            // Returns the first living enemy king found in Unit.All.
            foreach (Unit u in Unit.All)
                if (u != null && u.Kind == UnitKind.King && u.Alive && u.Team == enemyTeam)
                    return u;
            return null;
        }

        /// <summary>Where the man should run for ammo: his spawn, or a nearer stocked crate or usable outpost.</summary>
        static Vector3 NearestAmmo(Team team, Vector3 pos)
        {
            Vector3 best = GameMap.Instance.Spawn(team).position;
            float bestDist = Flat(best - pos);
            foreach (AmmoCrate crate in AmmoCrate.All)
            {
                if (crate == null || crate.Team != team || crate.Rounds <= 0) continue;
                // Only this team's crates that still hold rounds count. A crate must be strictly
                // nearer than the spawn to replace it.
                if (Flat(crate.transform.position - pos) < bestDist)
                {
                    best = crate.transform.position;
                    bestDist = Flat(best - pos);
                }
            }
            Outpost post = Outpost.UsableFor(team);
            // The outpost wins only if strictly nearer than the best so far.
            if (post != null && Flat(post.transform.position - pos) < bestDist) best = post.transform.position;
            return best;
        }

        /// <summary>
        /// Next corner of the path to the goal. The path is recalculated every half second
        /// or when the goal moves more than 2 m; corners within a metre are skipped.
        /// </summary>
        Vector3 NextCorner(Vector3 pos, Vector3 goal)
        {
            // A goal moving more than 2 m (squared distance 4) forces a fresh path before the
            // half-second timer runs out.
            if (Time.time >= _repathAt || (goal - _lastGoal).sqrMagnitude > 4f)
            {
                _repathAt = Time.time + 0.5f;
                _lastGoal = goal;
                _cornerCount = 0;
                _cornerIndex = 0;
                // A failed calculation leaves _cornerCount at 0.
                if (NavMesh.CalculatePath(GameMap.OnNav(pos, 6f), GameMap.OnNav(goal, 6f), NavMesh.AllAreas, _path))
                {
                    _cornerCount = _path.GetCornersNonAlloc(_corners);
                    // Corner 0 is the start position, so steering begins at corner 1.
                    _cornerIndex = _cornerCount > 1 ? 1 : 0;
                }
            }
            // Skips corners already within a metre but never goes past the last one, which is the
            // goal itself.
            while (_cornerIndex < _cornerCount - 1 && Flat(_corners[_cornerIndex] - pos) < 1f)
                _cornerIndex++;
            // With a failed path (0 corners) or a single corner, head straight for the goal.
            return _cornerCount <= 1 ? goal : _corners[_cornerIndex];
        }

        /// <summary>Horizontal length of a vector.</summary>
        static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>Whether a complete path leads from one point to the other, cached for a second per target.</summary>
        bool PathComplete(Vector3 from, Vector3 to)
        {
            // The cache key is only the destination and the time, not the start point. A goal
            // within 2 m of the last probe, checked within a second, reuses the old answer. The
            // target check and the gate check share this one cache.
            if (Time.time < _probeAt && (to - _probeTo).sqrMagnitude < 4f) return _probeComplete;
            _probeAt = Time.time + 1f;
            _probeTo = to;
            if (_probe == null) _probe = new NavMeshPath();
            _probeComplete = NavMesh.CalculatePath(GameMap.OnNav(from, 6f), GameMap.OnNav(to, 6f), NavMesh.AllAreas, _probe)
                && _probe.status == NavMeshPathStatus.PathComplete;
            return _probeComplete;
        }

        /// <summary>Every three seconds, carry out the king planner's next decision.</summary>
        void KingThink(PlayerAvatar me, KingCommand king)
        {
            // The king's body never moves; it only issues commands.
            me.Motor.BotMove = Vector3.zero;
            // The planner is consulted at most once every 3 s.
            if (Time.time < _kingThinkAt) return;
            _kingThinkAt = Time.time + 3f;
            MatchState m = MatchState.Instance;
            if (m == null) return;

            KingAction action = KingPlanner.Decide(me.Team, m, m.TreasurySnapshot(me.Team));
            switch (action.Type)
            {
                case KingAction.Kind.ToggleGate:
                case KingAction.Kind.RebuildGate:
                    // Both gate actions map to the same request.
                    king.RequestToggleGate();
                    break;
                case KingAction.Kind.Unlock:
                    king.RequestUnlock(action.Weapon);
                    break;
                case KingAction.Kind.SendGuards:
                case KingAction.Kind.RecallGuards:
                case KingAction.Kind.HoldLode:
                case KingAction.Kind.AttackWave:
                case KingAction.Kind.Raid:
                case KingAction.Kind.StakeClaim:
                case KingAction.Kind.TakePoint:
                {
                    // Orders go out only once the king object is server-initialised; otherwise
                    // this decision is dropped.
                    if (!king.IsServerInitialized) break;
                    List<GuardAI> gunmen = KingAI.PickGunmen(me.Team, in action, out OrderKind order);
                    // With no gunmen picked, no order is sent.
                    if (gunmen.Count == 0) break;
                    int[] ids = new int[gunmen.Count];
                    for (int i = 0; i < ids.Length; i++)
                        ids[i] = gunmen[i].GetComponent<Unit>().ObjectId;
                    // Only SendGuards passes a unit. Other orders use action.Point with id -1.
                    Unit target = action.Type == KingAction.Kind.SendGuards ? action.Target : null;
                    king.RequestOrder(ids, order,
                        target != null ? target.transform.position : action.Point,
                        target != null ? target.ObjectId : -1);
                    Debug.Log($"[DRAVOLIN-BOT] Marshal order {action.Type} ({ids.Length} gunmen)");
                    break;
                }
                case KingAction.Kind.Stagecoach:
                    king.RequestStagecoach();
                    break;
                case KingAction.Kind.Research:
                    king.RequestOrderTech(action.Tech);
                    break;
                case KingAction.Kind.Upgrade:
                    king.RequestUpgradeEra();
                    break;
                case KingAction.Kind.HireGuard:
                    king.RequestHireGuard();
                    break;
                case KingAction.Kind.HireHealer:
                    king.RequestHireHealer();
                    break;
                case KingAction.Kind.Build:
                    king.RequestBuild(action.Building, action.Point, action.Yaw);
                    break;
            }
        }
    }
}
