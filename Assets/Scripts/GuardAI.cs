using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    [RequireComponent(typeof(Unit), typeof(NpcAgent))]
    public class GuardAI : NetworkBehaviour
    {
        public float Speed = 4.5f, DefendRadius = 14f, LeashRadius = 18f;
        public float AttackRange = 14f, AttackCooldown = 1f;
        public Swing Weapon;
        public readonly SyncVar<byte> _stance = new SyncVar<byte>();
        /// <summary>What this gun is: pistolero (saloon), shotgunner (cantina) or rifle
        /// deputy (the Sheriff's office).</summary>
        [Tooltip("Pistolero (Saloon), shotgunner (Cantina) or rifle deputy (Sheriff's office) – "
               + "beta 1 weapon tiers.")]
        public GunmanKind Kind;
        RecruitStats Stats => Roster.StatsOf(Kind);
        /// <summary>How far this deputy sees and shoots: his kind's range against the pistolero
        /// baseline, scaled by research and weather; a tower or a fort changes it.</summary>
        public float GunRange
        {
            get
            {
                // The kind's range is scaled against the pistolero's. A gunman with the
                // pistolero's own range gets exactly the base AI range, before research and
                // weather.
                float range = GameServer.Ai.GunRange * Stats.Range
                              / Roster.Pistolero.Range
                              * ResearchRules.RangeMul(TeamTechs)
                              * ValleyWeather.RangeMul;
                // A tower's rule overrides a fort's, and both start from the same base range.
                if (Garrisoned) return Garrison.Range(range);
                if (_hold != null) return TownHoldRules.Range(range);
                return range;
            }
        }

        /// <summary>How far this guard will go on their own. Set only through ServerSetStance.</summary>
        public Stance Stance => (Stance)_stance.Value;
        public void ServerSetStance(Stance s)
        {
            // Invalid values are ignored, and the stance stays as it was.
            if (StanceRules.IsValid((byte)s)) _stance.Value = (byte)s;
        }
        /// <summary>The research the guard's own team has finished (0 without a match).</summary>
        byte TeamTechs => MatchState.Instance != null && _unit != null
            ? MatchState.Instance.TechMask(_unit.Team) : (byte)0;
        Unit _tower, _towerGoing;     // garrisoned tower + the one being walked into

        public bool Garrisoned => _tower != null;
        /// <summary>Walking to a tower or fort door.</summary>
        public bool Entering => _towerGoing != null || _holdGoing != null;
        public int SitIn => _sitIn.Value;
        public bool SittingInside => _sitting.Value;

        /// <summary>Riding pose, and the body hidden while seated inside a fort (every client).</summary>
        void LateUpdate()
        {
            if (_model == null) _model = GetComponent<CharacterModel>();
            if (_model != null) _model.Riding = _riding.Value;
            // The body stays visible once dead, so the corpse shows even inside a fort.
            bool hide = _sitting.Value && Garrison.IsHold(_sitIn.Value) && _unit != null && _unit.Alive;
            // Renderers are touched only when the hidden state changes.
            if (hide == _bodyHidden) return;
            _bodyHidden = hide;
            // Inactive children are included, so renderers enabled later are also hidden.
            if (_bodyRenderers == null) _bodyRenderers = GetComponentsInChildren<Renderer>(true);
            foreach (var r in _bodyRenderers)
                if (r != null) r.enabled = !hide;
        }

        /// <summary>
        /// The door is 2.5 in front of the tower, snapped to the navmesh within 6.
        /// </summary>
        Vector3 TowerDoor(Unit tower) =>
            GameMap.OnNav(tower.transform.position + tower.transform.forward * 2.5f, 6f);

        /// <summary>Walk to the door of the tower or fort being entered, then take the seat.
        /// Returns true while entering owns the deputy this frame.</summary>
        bool EnterStep()
        {
            if (_towerGoing != null)
            {
                if (_leader != null) BreakPosse();
                if (!_towerGoing.Alive) { ServerLeaveTower(); return false; }
                var door = TowerDoor(_towerGoing);
                // The door counts as reached within 1.6. The walk there is 15% faster than normal
                // speed.
                if (_nav.FlatDistance(door) > 1.6f) { _nav.MoveTo(door, Speed * 1.15f, 0.3f); return true; }
                _tower = _towerGoing;
                _towerGoing = null;
                _nav.Stop();
                // Navigation stays off while seated. ServerLeaveTower and ServerLeaveHold turn it
                // back on.
                _nav.enabled = false;
                transform.position = TowerSeat(_tower);
                _sitting.Value = true;
                return true;
            }
            if (_holdGoing != null)
            {
                if (_leader != null) BreakPosse();
                var door = _holdGoing.Door;
                if (_nav.FlatDistance(door) > 1.6f) { _nav.MoveTo(door, Speed * 1.15f, 0.3f); return true; }
                _hold = _holdGoing;
                _holdGoing = null;
                _nav.Stop();
                _nav.enabled = false;
                transform.position = _hold.Seat(_holdSeat);
                NpcMove.Face(transform, transform.position + _hold.FrontDirection);
                _sitting.Value = true;
                return true;
            }
            return false;
        }

        /// <summary>Is this deputy riding shotgun on a stagecoach? Set server-side only.</summary>
        public bool RidingCoach => _riding.Value;
        public void ServerBoardCoach(Stagecoach coach, int seat)
        {
            _coach = coach; _coachSeat = seat; _coachGuard = true;
            _nav.Stop();
            _nav.enabled = false;
            // The agent itself is disabled too. LeaveCoachSeat re-enables it and warps it, so it
            // does not snap back to where it boarded.
            if (_nav.Agent != null) _nav.Agent.enabled = false;
            Self.RidingOn = coach != null ? coach.GetComponent<Unit>() : null;
            if (coach != null) transform.position = coach.GuardSeatPosition(seat);
            _riding.Value = true;
        }
        /// <summary>Unboard beside the seat, back to pathed duty.</summary>
        void LeaveCoachSeat()
        {
            if (!_riding.Value) return;
            _riding.Value = false;
            Self.RidingOn = null;
            // Seat 0 gets off 2 to the coach's right, every other seat 2 to its left. With the
            // coach gone he gets off in place.
            var roadside = _coach != null ? _coach.transform.right * (_coachSeat == 0 ? 2f : -2f)
                                          : Vector3.zero;
            transform.position = GameMap.OnNav(transform.position + roadside, 6f);
            _nav.enabled = true;
            var agent = _nav.Agent;
            if (agent != null) { agent.enabled = true; agent.Warp(transform.position); }
            // The drop-off point becomes the post, so he does not walk back to an older one.
            _post = transform.position;
        }
        /// <summary>The stagecoach escort: ride the box and shoot what is in range, follow the coach
        /// while it is stopped, and when the ride is over walk to the team's Stockpile and despawn.
        /// Returns true while the coach owns the deputy's body this frame.</summary>
        bool CoachStep()
        {
            bool alive = _coach != null && _coach.IsSpawned;
            switch (CoachGuardRules.DutyOf(alive, alive && _coach.Rolling))
            {
                case CoachGuardRules.Duty.Ride:
                    transform.position = _coach.GuardSeatPosition(_coachSeat);
                    if (!TryShootWhatIsInRange())
                    {
                        _aimedAt = null;
                        transform.rotation = Quaternion.LookRotation(_coach.GuardFacing(_coachSeat));
                    }
                    return true;
                case CoachGuardRules.Duty.GuardBox:
                    LeaveCoachSeat();
                    if (Time.time >= _nextBoxFollow)
                    {   // re-anchor to the coach's position
                        _nextBoxFollow = Time.time + AttackMoveSight;
                        _post = GameMap.OnNav(_coach.transform.position, 6f);
                    }
                    // Returning false lets the normal step run, which walks toward the post
                    // re-anchored at the coach.
                    return false;                                    // the normal step walks with the coach
                default:
                    LeaveCoachSeat();
                    var map = GameMap.Instance;
                    var box = map != null ? map.Stockpile(_unit.Team) : null;
                    // With no stockpile on the map, the escort despawns at once.
                    if (box == null || _nav.FlatDistance(box.position) <= 7f)
                    {
                        _coachGuard = false;                         // at the stockpile: off duty
                        Despawn();
                        return true;
                    }
                    if (TryShootWhatIsInRange()) return true;        // ambush gunfire en route
                    _nav.MoveTo(box.position, Speed, 0.5f);
                    return true;
            }
        }

        /// <summary>Posse Militia: a townsman bodyguard.</summary>
        public bool IsMilitia => _militia.Value;
        /// <summary>Turn this guard into militia (server only).</summary>
        public void ServerMakeMilitia()
        {
            _militia.Value = true;
            if (_unit != null) _unit.Militia = true;
        }
        public override void OnStartClient()
        {
            base.OnStartClient();
            // The current value is applied for clients joining after it was set. OnChange covers
            // later changes.
            _unit.Militia = _militia.Value;                          // for the late joiner
            _militia.OnChange += (_, v, _) => _unit.Militia = v;
        }
        Unit _aimedAt;                // reaction-delay target; tracking resets when it changes
        int _shotsOnTarget;
        Vector3 _post, _faceDir;
        float _nextAttack;
        public const float AttackMoveSight = 1.5f;
        Stagecoach _coach;            // the stagecoach this deputy escorts (null = on garrison duty)
        int _coachSeat;
        bool _coachGuard;             // server-side flag: on stagecoach escort duty
        float _nextBoxFollow;         // coach re-anchoring (AttackMoveSight cadence)
        CharacterModel _model;        // told when the deputy is riding
        TownHold _holdGoing, _hold;   // a fort being walked into / the one we sit in
        Renderer[] _bodyRenderers;    // looked up once
        bool _bodyHidden;
        public Unit Self => _unit;
        Unit _unit; NpcAgent _nav;
        void Awake()
        {
            _unit = GetComponent<Unit>();
            _nav = GetComponent<NpcAgent>();
        }

        /// <summary>Where this guard stands if ordered to mind <paramref name="post"/>.</summary>
        public void ServerSetPost(Vector3 post, Vector3 faceDir)
        {
            _post = GameMap.OnNav(post, 6f);
            _faceDir = faceDir;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // A zero post means none was set, so the spawn position is used. A post set exactly at
            // the world origin would be replaced the same way.
            if (_post == Vector3.zero) _post = transform.position;
            _unit.ServerDied += _ =>
            {
                // Seats in forts and towers are freed before the delayed despawn.
                if (!IsMilitia) MatchState.Instance.ServerChangeGuards(_unit.Team, -1);   // militia don't count
                if (Notches > 0)                  // named veterans tell the valley when they fall
                    MatchState.Instance.ServerVeteranNews(_unit.Team, Nickname, Notches, true);
                ServerLeaveHold();
                ServerLeaveTower();
                _unit.ServerDespawnSoon(0.35f);
            };
        }

        /// <summary>The fort this gunman shoots from right now (null = not holed up in a fort).</summary>
        public TownHold Hold => _hold;

        /// <summary>Hole this gunman up in a fort (server only).</summary>
        public bool ServerEnterHold(TownHold hold)
        {
            if (hold == null || !_unit.Alive) return false;
            // Asking for the fort he already sits in, or is walking to, succeeds without taking a
            // second seat.
            if (hold == _hold || hold == _holdGoing) return true;
            // The entry rules are checked before the deputy leaves his current posts, so a refused
            // fort leaves his present duty untouched.
            if (!hold.State.CanEnter(_unit.Team)) return false;
            BreakPosse();
            ServerLeaveTower();           // one post at a time
            ServerLeaveHold();
            int seat = hold.State.Enter(_unit.Team);
            if (seat < 0) return false;
            DropQueue();
            RememberHome();
            _orderTarget = null; _attackMove = false; _marching = false;
            _holdGoing = hold; _holdSeat = seat;
            _sitIn.Value = Garrison.PackHold(hold.Index);
            // Seated only when EnterStep reaches the door. Until then the body stays visible.
            _sitting.Value = false;       // EnterStep walks the deputy to the door
            return true;
        }

        /// <summary>Step down from a held fort (server; also on new orders and death).</summary>
        public void ServerLeaveHold()
        {
            if (_holdGoing != null)       // still walking to the door
            {
                // Leaving on the way to the door still frees the seat reserved in ServerEnterHold.
                _holdGoing.State.Leave(_holdSeat);
                _holdGoing = null; _holdSeat = -1;
                _sitIn.Value = 0; _sitting.Value = false;
                return;
            }
            if (_hold == null) return;
            _sitIn.Value = 0; _sitting.Value = false;
            _hold.State.Leave(_holdSeat);
            // The exit point is 1.5 in front of the seat, snapped onto the navmesh below.
            var door = _hold.Seat(_holdSeat) + _hold.FrontDirection * AttackMoveSight;
            _hold = null; _holdSeat = -1;
            // A dead deputy's seat is freed, but the body is not moved to the door and navigation
            // stays off.
            if (!_unit.Alive) return;     // the corpse stays where they fell
            transform.position = GameMap.OnNav(door, 6f);
            _nav.enabled = true;
            _post = transform.position;
        }

        public int Kills => _kills.Value;
        public int Notches => VeteranRules.NotchesFor(Kills);
        /// <summary>The veteran's handle.</summary>
        public string Nickname => VeteranRules.NicknameOf(ObjectId);

        public void ServerAddKill()
        {
            // The kill count stops at the ushort maximum instead of wrapping back to 0.
            if (_kills.Value == ushort.MaxValue) return;
            _kills.Value++;
            if (VeteranRules.NewNotch(_kills.Value))
                MatchState.Instance.ServerVeteranNews(_unit.Team, Nickname, Notches, false);
        }

        /// <summary>Change of orders: march to <paramref name="post"/>, where the normal
        /// defend-your-post idle resumes.</summary>
        public void ServerOrderMove(Vector3 post, Vector3 faceDir)
        {
            DropQueue();
            BreakPosse();                 // orders pop you off a leader's back
            ServerLeaveTower();           // and out of any garrisoned tower
            ServerLeaveHold();            // and out of any fort
            RememberHome();
            _orderTarget = null; _attackMove = false;
            _post = GameMap.OnNav(post, 6f);
            // A near-zero facing keeps the previous one.
            if (faceDir.sqrMagnitude > 0.01f) _faceDir = faceDir;
            _marching = true;
            // This is the deadline for the order's silent walk: 1.6 times the straight travel
            // time, plus 6 s. For example, 20 m at speed 4.5 gives 20 / 4.5 * 1.6 + 6 ≈ 13.1 s.
            // Mathf.Max keeps a speed below 1 from inflating the time or dividing by zero.
            _marchUntil = Time.time + _nav.FlatDistance(_post) / Mathf.Max(1f, Speed) * 1.6f + 6f;
        }

        public bool AttackMoving => _attackMove;

        /// <summary>Attack-move: march to <paramref name="point"/>, but engage anyone hostile who
        /// comes close on the way – then resume the march when the guns fall quiet.</summary>
        public void ServerOrderAttackMove(Vector3 point, Vector3 faceDir)
        {
            DropQueue();
            BreakPosse();
            ServerLeaveTower();
            ServerLeaveHold();
            RememberHome();
            _orderTarget = null; _marching = false;
            _attackMove = true;
            _post = GameMap.OnNav(point, 6f);
            if (faceDir.sqrMagnitude > 0.01f) _faceDir = faceDir;
        }

        public static void ServerAttackMove(List<GuardAI> guards, Vector3 point)
        {
            // Null entries are removed from the caller's own list.
            guards.RemoveAll(g => g == null);
            if (guards.Count == 0) return;
            // Direction of travel = posse centroid -> point, flattened.
            Vector3 c = Vector3.zero;
            foreach (var g in guards) c += g.transform.position;
            c /= guards.Count;
            Vector3 fwd = point - c; fwd.y = 0;
            // If the posse's centroid is already on the point, there is no direction of travel, so
            // world forward is used.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;   // already there
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Spacing is 2.2 between formation slots, one offset per guard. The pair holds a
            // sideways and a forward offset.
            var offs = CommandRules.FormationOffsets(guards.Count, 2.2f);
            // The list is sorted farthest from the point first, so the farthest guard gets
            // offs[0]. The sort order decides who fills which formation slot.
            guards.Sort((a, b) =>
                ((b.transform.position - point).sqrMagnitude)
                    .CompareTo((a.transform.position - point).sqrMagnitude));     // farthest from the point first
            for (int i = 0; i < guards.Count; i++)
                guards[i].ServerOrderAttackMove(point + right * offs[i].Item1
                                                      + fwd * offs[i].Item2, fwd);
        }

        bool AttackMoveStep()
        {
            if (TryShootWhatIsInRange()) return true;
            var ai = GameServer.Ai;
            var threat = Unit.FindBestHostile(transform.position, _unit.Team,
                                              GunRange * AttackMoveSight, ai);
            if (threat != null)
            {
                // Beyond gun range he closes to 80% of it. Inside range but without a clear shot
                // he keeps closing to 1.5.
                if (_nav.FlatDistance(threat.transform.position) > GunRange)
                    _nav.MoveTo(threat.transform.position, Speed, GunRange * 0.8f);
                else
                    _nav.MoveTo(threat.transform.position, Speed, AttackMoveSight);
                return true;
            }
            // Nobody to fight: an enemy building or gate in range with a clear shot gets shot at.
            var struck = Unit.FindNearestHostile(transform.position, _unit.Team, GunRange, true);
            // Buildings and gates are shot only when nobody is left to fight, and never those of
            // the Bandits team.
            if (struck != null && struck.Kind is UnitKind.Building or UnitKind.Gate
                && struck.Team != Team.Bandits && _unit.HasClearShot(struck))
            {
                Fire(struck);
                return true;
            }
            _aimedAt = null;
            if (_nav.FlatDistance(_post) > 1.2f) { _nav.MoveTo(_post, Speed, 0.2f); return true; }
            // Attack-move ends only on arrival at the point with nothing to shoot.
            _attackMove = false;                          // arrived and quiet: end on watch
            return false;
        }

        /// <summary>Attack a hostile target until it falls or new orders arrive.</summary>
        public void ServerOrderAttack(Unit target)
        {
            // Orders against a dead or non-hostile unit are ignored outright and change nothing.
            if (target == null || !target.Alive
                || !Factions.AreHostile(_unit.Team, target.Team)) return;
            DropQueue();
            BreakPosse();
            ServerLeaveTower();           // and down off any tower
            ServerLeaveHold();
            RememberHome();               // an ordered fight is still a fight: walk back after
            _marching = false; _attackMove = false;
            _orderTarget = target;        // EngageOrder closes and fires until it falls or we're told else
        }

        /// <summary>The fight ends and he marches to his home post – the post he stood on before the
        /// first order. No remembered post: the order just ends.</summary>
        public void ServerOrderReturn()
        {
            DropQueue();
            BreakPosse();
            ServerLeaveTower();
            ServerLeaveHold();
            // Without a home, the order still drops the queue, the posse and any post, then ends.
            if (!_homeSet) return;        // no remembered post: end of the order
            _orderTarget = null; _attackMove = false;
            _post = _homePost;
            _faceDir = _homeFace;
            _marching = true;
            // A zero deadline skips the silent-march branch in Update. The walk home then runs
            // through the later marching branch, which shoots on the way.
            _marchUntil = 0;
        }

        /// <summary>Home: the post this deputy stood on before an order called them off, and the face
        /// there. Remembered at the first order and never overwritten.</summary>
        Vector3 _homePost, _homeFace;
        bool _homeSet;
        bool _marching;
        Unit _orderTarget;
        float _marchUntil;
        bool _attackMove;
        /// <summary>
        /// Only the first order records home. Later orders keep the original post.
        /// </summary>
        void RememberHome() { if (!_homeSet) { _homeSet = true; _homePost = _post; _homeFace = _faceDir; } }
        /// <summary>Is the deputy carrying out an order (marching, attack-moving or engaging)?</summary>
        public bool HasOrder => _marching || _orderTarget != null || _attackMove;

        /// <summary>How many orders are waiting behind the current one (0 = no queue).</summary>
        public int QueuedOrders => _queue.Count;

        /// <summary>Whether an order is still running (queue rules).</summary>
        bool QueueBusy => _marching || _attackMove
                          || (_orderTarget != null && _orderTarget.Alive);

        /// <summary>Queue one order behind the current one (Shift+order). <paramref name="from"/>:
        /// whom to report plan changes to.</summary>
        public QueueVerdict ServerQueue(OrderStep step, KingCommand from)
        {
            if (from != null) _planFor = from;
            var verdict = _queue.Give(step, true, QueueBusy);
            if (verdict == QueueVerdict.Now) ServerStartStep(step);
            else if (verdict == QueueVerdict.Queued) PlanChanged();
            return verdict;
        }

        /// <summary>A plain order: drop the queue and report the changed plan.</summary>
        public void ServerTakeOrders(KingCommand from)
        {
            if (from != null) _planFor = from;
            ServerClearQueue();
            PlanChanged();
        }

        public void ServerClearQueue()
        {
            if (_queue.Count == 0) return;
            _queue.Clear();
            PlanChanged();
        }

        void DropQueue()     // a plain order replaces the old plan; also ends any cover
        {
            _inCover = false;
            // Only a plain order wipes the queue. Steps started from the queue keep the steps
            // behind them.
            if (!_fromQueue) ServerClearQueue();
        }

        /// <summary>Report plan changes to the commander that gave the orders.</summary>
        void PlanChanged()
        {
            if (_planFor != null) _planFor.ServerPlanChanged(_unit);
        }

        /// <summary>The commander that gave the current orders: queued steps report their plan changes
        /// to it.</summary>
        KingCommand _planFor;

        /// <summary>Start a queued step via the same verbs as fresh orders, without clearing the queue.</summary>
        void ServerStartStep(OrderStep s)
        {
            var pos = new Vector3(s.X, s.Y, s.Z);
            var face = new Vector3(s.FaceX, 0, s.FaceZ);
            // While this flag is set, DropQueue inside the order verbs leaves the queue alone.
            // That is why a queued step can reuse the plain-order methods.
            _fromQueue = true;
            try
            {
                switch (s.Kind)
                {
                    case StepKind.Move:
                        ServerOrderMove(pos, face); break;
                    case StepKind.AttackMove:
                        ServerOrderAttackMove(pos, face); break;
                    case StepKind.Attack:
                        ServerOrderAttack(KingCommand.ServerFindUnit(s.Target)); break;
                    case StepKind.Return:
                        ServerOrderReturn(); break;
                    case StepKind.Tower:
                        ServerEnterTower(KingCommand.ServerFindUnit(s.Target)); break;
                    case StepKind.Hold:            // hole up by fort index
                        ServerEnterHold(TownHold.ByIndex(s.Target)); break;
                }
            }
            finally { _fromQueue = false; }
            // Some step kinds end the plan. Their remaining steps are dropped after they start.
            if (OrderQueueRules.EndsQueue(s.Kind)) _queue.Clear();
            PlanChanged();
        }

        /// <summary>A queued step whose target is gone: the attack step counts only while the hostile
        /// lives, target steps only while their target is alive.</summary>
        bool IsStaleStep(OrderStep s)
        {
            if (!OrderQueueRules.NeedsTarget(s.Kind)) return false;
            var t = KingCommand.ServerFindUnit(s.Target);
            // An attack step also goes stale once the target is no longer hostile to this team.
            bool alive = t != null && t.Alive
                && (s.Kind != StepKind.Attack || Factions.AreHostile(_unit.Team, t.Team));
            return OrderQueueRules.IsStale(s.Kind, alive);
        }

        /// <summary>Start the next queued step once the current order is done, and report the plan
        /// whenever the busy state changes.</summary>
        void QueueStep()
        {
            if (!QueueBusy && _queue.Count > 0)
            {
                if (_queue.TryNext(IsStaleStep, out var next)) ServerStartStep(next);
                else PlanChanged();
            }
            bool busy = QueueBusy;
            // The commander is also told when the deputy goes idle or busy, not only when the
            // queue changes.
            if (busy != _wasBusy) { _wasBusy = busy; PlanChanged(); }
        }

        bool _wasBusy, _fromQueue;

        // The current order and the queued steps, for the commander's plan markers.
        public void ServerPlan(List<Vector3> points, List<byte> kinds)
        {
            // The running order is listed first, followed by the queued steps in order.
            if (_orderTarget != null && _orderTarget.Alive)
            {   points.Add(_orderTarget.transform.position); kinds.Add((byte)StepKind.Attack); }
            else if (_attackMove)
            {   points.Add(_post); kinds.Add((byte)StepKind.AttackMove); }
            else if (_marching)
            {   points.Add(_post); kinds.Add((byte)StepKind.Move); }
            for (int i = 0; i < _queue.Count; i++)
            {
                var s = _queue[i];
                var p = new Vector3(s.X, s.Y, s.Z);
                // A living attack target is marked where it stands now.
                if (s.Kind == StepKind.Attack)
                { var t = KingCommand.ServerFindUnit(s.Target); if (t != null && t.Alive) p = t.transform.position; }
                points.Add(p); kinds.Add((byte)s.Kind);
            }
        }

        /// <summary>Where this deputy's plan ends: the last queued step, else the current order,
        /// else where he stands.</summary>
        public Vector3 ServerPlanEnd()
        {
            if (_queue.Count > 0)
            {
                var s = _queue[_queue.Count - 1];
                return new Vector3(s.X, s.Y, s.Z);
            }
            if (_orderTarget != null && _orderTarget.Alive)
                return _orderTarget.transform.position;
            if (_attackMove || _marching) return _post;
            return transform.position;                        // on defend: where he stands
        }

        // Every enabled guard.
        public static readonly List<GuardAI> All = new List<GuardAI>();
        /// <summary>
        /// The Contains check keeps a repeated OnEnable from registering the guard twice.
        /// </summary>
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        // Posse orders ---------------------------------

        /// <summary>Can this deputy ride with a posse right now? Alive, of the team, not garrisoned,
        /// not already following someone, and not in or entering a fort or tower.</summary>
        public bool CanJoinPosse(Team team) => _unit != null && _unit.Alive && _unit.Team == team
                                               && !Garrisoned && !InPosse && _hold == null
                                               && !Entering && _sitIn.Value == 0 && !IsMilitia;  // militia stay with their townsman

        /// <summary>
        /// A dead leader reads as no leader, so InPosse turns false at once.
        /// </summary>
        public Unit Leader => _leader != null && _leader.Alive ? _leader : null;
        public Unit FollowLeader => Leader;
        public bool InPosse => Leader != null;
        public int PosseSlot => _posseSlot;

        Unit _leader;
        int _posseSlot;
        Vector3 _posseTarget;
        float _posseTargetUntil;

        /// <summary>Follow <paramref name="leader"/> in formation slot <paramref name="slot"/>,
        /// off every other order.</summary>
        public bool ServerFollow(Unit leader, int slot)
        {
            if (leader == null || !leader.Alive || leader == _unit || leader.Team != _unit.Team
                || !_unit.Alive || !PosseRules.IsValidSlot(slot)) return false;
            ServerClearQueue();
            ServerLeaveTower();           // a posse or a garrison post, never both
            ServerLeaveHold();
            RememberHome();
            _orderTarget = null; _attackMove = false; _marching = false;
            _leader = leader; _posseSlot = slot;
            _posseTargetUntil = 0;
            _aimedAt = null;
            return true;
        }

        /// <summary>The leader's called target: shoot around <paramref name="point"/> for a while.</summary>
        public void ServerSetPosseTarget(Vector3 point)
        {
            if (!InPosse) return;
            _posseTarget = point;
            // The called target stays valid for 8 s.
            _posseTargetUntil = Time.time + 8f;
            _aimedAt = null;              // fresh reaction window on the new call
        }

        /// <summary>Released by the leader: back to the home post if one was remembered, else stand
        /// where he is.</summary>
        public void ServerReleaseFollow()
        {
            if (_leader == null) return;
            BreakPosse();
            if (_homeSet)
            {
                _post = _homePost; _faceDir = _homeFace;
                _marching = true; _marchUntil = 0;
            }
            else _post = GameMap.OnNav(transform.position, 6f);
        }

        /// <summary>Drop the posse status silently (new orders took over).</summary>
        void BreakPosse()
        {
            _leader = null;
            _posseTargetUntil = 0;
        }

        /// <summary>Server posse step: hold the formation slot beside the leader, shoot the leader's
        /// called target or whatever is in range, hurry when far behind.</summary>
        void PosseStep()
        {
            Unit leader = _leader;
            Vector3 fwd = leader.transform.forward; fwd.y = 0;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            PosseRules.Offset(_posseSlot, out float lateral, out float back);
            Vector3 slotSpot = leader.transform.position + right * lateral + fwd * back;
            var mode = PosseRules.Mode(_nav.FlatDistance(leader.transform.position));
            // While catching up he does not shoot; he only runs for his slot.
            if (mode != PosseMode.CatchUp)
            {
                if (Time.time < _posseTargetUntil && FirePosseTarget()) return;
                if (mode == PosseMode.Follow && TryShootWhatIsInRange()) return;
            }
            _aimedAt = null;
            float d = _nav.FlatDistance(slotSpot);
            if (d > 0.8f)
            {
                // He hurries at 1.35 times speed when catching up or more than 6 from the slot.
                bool hurry = mode == PosseMode.CatchUp || d > 6f;
                _nav.MoveTo(slotSpot, Speed * (hurry ? 1.35f : 1f), 0.3f);
            }
            else
            {
                _nav.Stop();
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(fwd),
                                                      5f * Time.deltaTime);
            }
        }

        /// <summary>Shoot the nearest hostile at the leader's called point, closing the gap if it is
        /// out of range but not too far from the leader.</summary>
        bool FirePosseTarget()
        {
            // The search with the last flag set runs only when the first finds nothing within 7 of
            // the point.
            Unit target = Unit.FindNearestHostile(_posseTarget, _unit.Team, 7f, false)
                          ?? Unit.FindNearestHostile(_posseTarget, _unit.Team, 7f, true);
            if (target == null) return false;
            float dist = _nav.FlatDistance(target.transform.position);
            if (dist <= GunRange && _unit.HasClearShot(target)) { Fire(target); return true; }
            Vector3 lp = _leader.transform.position;
            // No chasing beyond 25 plus gun range from the leader. With a range of 14, that limit
            // is 39.
            if ((target.transform.position - lp).magnitude > 25f + GunRange)
                return false;                 // too far from the leader: no chasing
            _nav.MoveTo(target.transform.position, Speed,
                        dist > GunRange ? GunRange * 0.8f : AttackMoveSight);
            return true;
        }

        public Vector3 Post => _post;
        /// <summary>Where this deputy stood before an order called them off (the post, if none
        /// remembered yet).</summary>
        public Vector3 HomePost => _homeSet ? _homePost : _post;

        /// <summary>The attack order: close, fire, repeat until the target dies.</summary>
        void EngageOrder()
        {
            var t = _orderTarget;
            if (t == null || !t.Alive)
            {
                _orderTarget = null;
                // Once the target falls, the deputy defends from where he stands instead of an
                // older post.
                _post = GameMap.OnNav(transform.position, 6f);   // plain defend from here on
                return;
            }
            float range = GunRange;
            float d = _nav.FlatDistance(t.transform.position);
            if (d <= range && _unit.HasClearShot(t)) { Fire(t); return; }
            if (TryShootWhatIsInRange()) return;
            _nav.MoveTo(t.transform.position, Speed, d > range ? range * 0.8f : AttackMoveSight);
        }

        bool TryShootWhatIsInRange()
        {
            var ai = GameServer.Ai;
            Unit target = Unit.FindBestHostile(transform.position, _unit.Team, GunRange, ai);
            if (target == null || !_unit.HasClearShot(target)) return false;
            Fire(target);
            return true;
        }

        /// <summary>One shot's worth of the fire step: stop, turn, take the reaction time on a new
        /// target, then shoot on the gun's cadence – hit or miss rolled here, the miss shown along
        /// its own line.</summary>
        void Fire(Unit target)
        {
            var ai = GameServer.Ai;
            var agent = _nav.Agent;
            // The shooter counts as moving when the agent's speed is above 1 (the squared
            // magnitude is compared with 1), or when the coach he rides moves faster than 1.
            bool moving = (agent != null && agent.enabled && agent.velocity.sqrMagnitude > 1f)
                          || (_riding.Value && _coach != null && _coach.ServerSpeed > 1f);
            _nav.Stop();
            NpcMove.Face(transform, target.transform.position);
            if (target != _aimedAt)
            {
                _aimedAt = target;
                _shotsOnTarget = 0;
                _aimMotion.Reset();                       // a new mark: tracking starts over
                // Max keeps the reaction delay from shortening a cooldown already running from the
                // last shot.
                _nextAttack = Mathf.Max(_nextAttack, Time.time + ai.ReactionSeconds);
            }
            var aimPt = target.transform.position;
            // Target motion is sampled every frame, even during the reaction delay, so the speed
            // estimate is ready by the first shot.
            _aimMotion.Note(aimPt.x, aimPt.z, Time.time);
            if (Time.time < _nextAttack) return;
            _nextAttack = Time.time + Stats.Cooldown * ai.CooldownScale
                                    * ResearchRules.NpcCooldownMul(TeamTechs);
            // The shooter is revealed only when a shot is actually fired, not during the reaction
            // delay.
            MatchState.Instance?.ServerShotReveal(_unit);   // firing gives the shooter away
            float missP = NpcShot.MissChance(transform.position, target, Stats.Weapon,
                          _aimMotion.Speed, moving, _shotsOnTarget, Notches,
                          GameServer.Difficulty);
            // The count rises after the miss chance is taken, so the first shot on a new target is
            // rolled with 0 shots.
            _shotsOnTarget++;
            bool hit = !NpcAimRules.Misses(Random.value, missP);
            if (hit) target.ServerDamage(AiDifficultyRules.Damage(Stats.Damage, ai), _unit);
            Vector3 aim = aimPt + Vector3.up * 1.6f;
            // A hit carries no miss end, no normal, and 255 for the surface.
            if (hit) ObserversShot(aim, false, default, default, 255);
            else
            {
                Vector3 end = NpcShot.MissEnd(transform.position + Vector3.up * AttackMoveSight,
                                              _unit, target, out var n, out var s);
                ObserversShot(aim, true, end, n, s);
            }
        }

        /// <summary>The server's per-frame duty: coach escort, queued orders, entering and sitting in
        /// towers and forts, the posse, marching, cover, answering fire, orders and defending the post.</summary>
        void Update()
        {
            // Server only; a dead deputy does nothing.
            if (!IsServerInitialized || !_unit.Alive) return;
            if (_unit.Stunned) { _nav.Stop(); return; }
            // Coach duty comes first. In the GuardBox case it returns false and the rest of the
            // step walks toward the re-anchored post.
            if (_coachGuard && CoachStep()) return;
            // Runs before entering and seating, so a queued tower or fort step can start and walk
            // this same frame.
            QueueStep();
            if (EnterStep()) return;
            if (_hold != null)
            {
                if (_leader != null) BreakPosse();
                transform.position = _hold.Seat(_holdSeat);
                if (!TryShootWhatIsInRange()) _aimedAt = null;
                return;
            }
            if (Garrisoned)
            {
                if (_leader != null) BreakPosse();
                if (!_tower.Alive) { ServerLeaveTower(); return; }
                transform.position = TowerSeat(_tower);
                if (!TryShootWhatIsInRange()) _aimedAt = null;
                return;
            }
            if (_leader != null)
            {
                // A leader who died or changed team releases the deputy, who then continues this
                // frame on his normal duty.
                if (_leader.Alive && _leader.Team == _unit.Team) { PosseStep(); return; }
                ServerReleaseFollow();
            }
            // Until the deadline the deputy ignores attackers, threats and cover and only walks.
            // Once it expires he falls through to the normal steps and keeps marching from the
            // later branch.
            if (_marching && Time.time < _marchUntil)
            {
                if (_nav.FlatDistance(_post) > 1.2f)
                {
                    _aimedAt = null;
                    _inCover = false;
                    _nav.MoveTo(_post, Speed * 1.15f, 0.2f);
                    return;
                }
                _marching = false;
            }
            // The most recent unit to hit this deputy within the last 4 (as passed to
            // RecentAttacker). It drives both cover and answering fire.
            var attacker = _unit.RecentAttacker(4f);
            if (CoverStep(attacker)) return;
            float answerRadius = StanceRules.AnswerFireRadius(Stance);
            if (attacker != null)
            {
                if (_nav.FlatDistance(attacker.transform.position) <= GunRange && _unit.HasClearShot(attacker))
                { Fire(attacker); return; }
                // An attacker out of reach is chased only while the deputy stands within the
                // stance's answer radius of his post. A radius of 0 never chases.
                if (answerRadius > 0f && _nav.FlatDistance(_post) <= answerRadius)
                {
                    if (!TryShootWhatIsInRange())
                        _nav.MoveTo(attacker.transform.position, Speed * 1.1f, GunRange * 0.8f);
                    return;
                }
            }
            if (_orderTarget != null) { EngageOrder(); return; }
            if (_attackMove && AttackMoveStep()) return;
            if (_marching)
            {
                if (TryShootWhatIsInRange()) return;
                if (_nav.FlatDistance(_post) > 1.2f) { _nav.MoveTo(_post, Speed * 1.15f, 0.2f); return; }
                _marching = false;
            }
            var ai = GameServer.Ai;
            float leashMul = StanceRules.LeashMul(Stance);
            // Mathf.Max keeps the leash at least LeashRadius times SightScale, even for a stance
            // multiplier below 1. For example, 18 × 1 × max(1, 0.5) = 18.
            float leash = LeashRadius * ai.SightScale * Mathf.Max(1f, leashMul);
            var target = Unit.FindBestHostile(transform.position, _unit.Team, GunRange, ai);
            if (target != null && _nav.FlatDistance(_post) <= leash && _unit.HasClearShot(target))
            { Fire(target); return; }
            // A stance multiplier of 0 turns off intruder hunting around the post. Only targets
            // already in gun range are shot.
            var intruder = leashMul > 0f
                ? Unit.FindBestHostile(_post, _unit.Team, DefendRadius * ai.SightScale * leashMul, ai)
                : null;
            if (intruder != null && _nav.FlatDistance(_post) <= leash)
            {
                float d = _nav.FlatDistance(intruder.transform.position);
                if (d <= GunRange && _unit.HasClearShot(intruder)) { Fire(intruder); return; }
                _nav.MoveTo(intruder.transform.position, Speed, d > GunRange ? GunRange * 0.8f : AttackMoveSight);
                return;
            }
            _aimedAt = null;
            if (_nav.FlatDistance(_post) > 0.6f) { _nav.MoveTo(_post, Speed, 0.2f); return; }
            _nav.Stop();
            if (_faceDir.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(_faceDir),
                                                      5f * Time.deltaTime);
        }

        [ObserversRpc]
        void ObserversShot(Vector3 aim, bool miss, Vector3 end, Vector3 normal, byte surface)
        {
            if (Weapon != null) Weapon.Play();             // report on every client
            var model = GetComponent<CharacterModel>();
            if (model != null) model.NoteAimAt(aim);
            if (_bodyHidden) WindowFlash();                // hidden in a fort: flash at the window
            var from = Weapon != null && Weapon.Muzzle != null
                ? Weapon.Muzzle.position : transform.position + Vector3.up * AttackMoveSight;
            if (Weapon != null) ImpactFx.UseMaterialFrom(Weapon.MuzzleFx);
            if (!miss)
            {
                ImpactFx.Tracer(from, ImpactFx.TracerEnd(from, aim, miss));
                ImpactFx.NoteShot(aim, aim - from);
                return;
            }
            NpcShot.PlayMiss(this, from, aim, end, normal, surface);
        }

        /// <summary>The muzzle flash shown when the body is hidden inside a fort: the weapon's own
        /// muzzle effect scaled up, the window flash effect and a short point light.</summary>
        void WindowFlash()
        {
            var from = Weapon != null && Weapon.Muzzle != null
                ? Weapon.Muzzle.position : transform.position + Vector3.up * 1.4f;
            if (Weapon != null && Weapon.MuzzleFx != null)
            {
                var fx = Object.Instantiate(Weapon.MuzzleFx, from, transform.rotation);
                fx.transform.localScale = Vector3.one * 1.8f;
                Destroy(fx, 2.5f);
            }
            // The window flash effect (Resources/FX/WindowFlash), loaded once.
            if (!_flashLoaded)
            {
                // The flag is set before loading, so a missing resource is not looked up again.
                _flashLoaded = true;
                _flashFx = Resources.Load<GameObject>("FX/WindowFlash");
            }
            if (_flashFx != null)
            {
                var p = from + transform.forward * 0.35f + Vector3.up * 0.25f;
                var fx = Object.Instantiate(_flashFx, p, Quaternion.LookRotation(transform.forward));
                fx.transform.localScale *= 1.8f;
                Destroy(fx, 0.1f);
            }
            var go = new GameObject("WindowFlash");
            go.transform.position = from + transform.forward * 0.3f;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.78f, 0.45f);
            light.range = 9f;
            light.intensity = 12f;
            Destroy(go, 0.09f);
        }
        static GameObject _flashFx;
        static bool _flashLoaded;

        bool _inCover;
        Vector3 _coverSpot, _peekSpot;
        Unit _coverFrom;
        float _coverUntil, _nextCoverSearch, _nextPeek, _peekUntil;

        bool InCoverSpot => _inCover && _nav != null && _nav.FlatDistance(_coverSpot) <= 1f;

        /// <summary>Take cover from a shooter: walk into the cover spot, stay in it and peek out,
        /// firing from cover. Returns true while cover owns the deputy this frame.</summary>
        bool CoverStep(Unit shooter)
        {
            // Orders, the posse and stance 2 take the body back from cover.
            if (_inCover && (HasOrder || InPosse || Stance == Stance.Pursue)) _inCover = false;
            // The cover timer is renewed only while an attacker is reported. Cover lapses 6 s
            // after the last hit.
            if (shooter != null)        // refresh the cover clock only while under fire
            {
                float dist = _nav.FlatDistance(shooter.transform.position);
                if (NpcCoverRules.ShouldSeek(true, HasOrder, InPosse, Stance, dist, GunRange))
                {
                    _coverUntil = Time.time + 6f;
                    if (Time.time >= _nextCoverSearch)
                    {
                        // Keep the current cover while it still covers from this shooter.
                        if (!_inCover || _coverFrom != shooter || !Covered(shooter, _coverSpot))
                        {
                            // Searches are throttled to once per 1.5 s, and only when a search is
                            // actually needed.
                            _nextCoverSearch = Time.time + AttackMoveSight;
                            _inCover = FindCover(shooter);
                            if (_inCover) { _coverFrom = shooter; _peekUntil = 0;
                                            _nextPeek = Time.time + 2.5f; }
                        }
                    }
                }
            }
            if (!_inCover) return false;
            // Cover ends when the timer runs out, or when the shooter is gone or dead.
            if (Time.time > _coverUntil || _coverFrom == null || !_coverFrom.Alive)
            { _inCover = false; return false; }
            bool peeking = Time.time < _peekUntil;
            var spot = peeking ? _peekSpot : _coverSpot;
            if (_nav.FlatDistance(spot) > 0.7f)
            {
                // On the way out to peek, a clear shot is taken at once rather than after
                // arriving.
                if (peeking && FireFromCover()) return true;   // shoot on the way out, too
                _nav.MoveTo(spot, Speed * 1.2f, 0.2f);
            }
            else
            {
                if (FireFromCover()) return true;
                _nav.Stop();
                NpcMove.Face(transform, _coverFrom.transform.position);
                // The peek cycle is 2 s out at the peek spot, then 2.5 s back in cover before the
                // next peek.
                if (!peeking && Time.time >= _nextPeek) { _peekUntil = Time.time + 2f;
                                                          _nextPeek = _peekUntil + 2.5f; }
            }
            return true;
        }

        /// <summary>Shoot from cover: the attacker if he is in range with a clear shot, else whatever
        /// is in range.</summary>
        bool FireFromCover()
        {
            var attacker = _coverFrom;
            if (attacker != null && attacker.Alive
                && _nav.FlatDistance(attacker.transform.position) <= GunRange
                && _unit.HasClearShot(attacker))
            { Fire(attacker); return true; }
            return TryShootWhatIsInRange();
        }

        /// <summary>True if scenery, a building or a gate blocks the line shooter→spot.</summary>
        static bool Covered(Unit shooter, Vector3 spot)
        {
            // The line runs from the shooter's height of 1.5 to about chest height 1.1 at the
            // spot. Triggers are ignored.
            if (!Physics.Linecast(shooter.transform.position + Vector3.up * AttackMoveSight,
                                  spot + Vector3.up * 1.1f, out var hit, ~0, QueryTriggerInteraction.Ignore))
                return false;
            var u = hit.collider.GetComponentInParent<Unit>();
            // Anything that is not a unit counts as cover, such as scenery, and so do buildings
            // and gates. Other units in the way do not count.
            return u == null || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate;
        }
        /// <summary>The best-scoring cover spot behind a nearby obstacle that puts the shooter out of
        /// line of sight, within reach and the leash; also picks the peek spot beside it.</summary>
        bool FindCover(Unit shooter)
        {
            var me = transform.position;
            var threat = shooter.transform.position;
            float leash = LeashRadius * GameServer.Ai.SightScale * Mathf.Max(1f, StanceRules.LeashMul(Stance));
            // At most 48 colliders are considered. Any beyond the buffer are silently dropped.
            int n = Physics.OverlapSphereNonAlloc(me, NpcCoverRules.SearchRadius, _coverHits, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; bool found = false;
            for (int i = 0; i < n; i++)
            {
                var col = _coverHits[i];
                if (col == null || col is TerrainCollider) continue;
                var b = col.bounds;
                if (!NpcCoverRules.IsObstacle(b.size.x, b.size.z, b.size.y))
                    continue;                 // too low or flat: nothing to stand behind
                var blocker = col.GetComponentInParent<Unit>();
                if (blocker != null && blocker.Kind != UnitKind.Building && blocker.Kind != UnitKind.Gate) continue;
                NpcCoverRules.CoverSpot(b.center.x, b.center.z, b.extents.x, b.extents.z,
                                        threat.x, threat.z,
                                        out float spotX, out float spotZ);
                if (!NavMesh.SamplePosition(new Vector3(spotX, me.y, spotZ), out var hit, AttackMoveSight, ~0)) continue;
                var spot = hit.position;
                float travel = Flat(spot - me);
                // A spot is rejected if it is more than 15.6 away, or outside the leash measured
                // from the post rather than from the deputy.
                if (travel > 15.6f || Flat(spot - _post) > leash) continue;
                float score = NpcCoverRules.Score(travel, Flat(spot - threat), GunRange);
                // The linecast runs only for a spot that would beat the best score so far.
                if (score >= best || !Covered(shooter, spot)) continue;
                best = score; found = true; _coverSpot = spot;
                // Peek spot: on the side of the obstacle the deputy is on.
                var away = new Vector3(b.center.x - threat.x, 0, b.center.z - threat.z);
                // This vector is perpendicular to the obstacle-to-shooter line. Its sign picks
                // which flank to peek from.
                var latSide = new Vector3(-away.z, 0, away.x);   // ±: left / right of the enemy line
                int sign = Vector3.Dot(me - b.center, latSide) >= 0 ? 1 : -1;
                NpcCoverRules.PeekSpot(b.center.x, b.center.z, b.extents.x, b.extents.z,
                                       threat.x, threat.z, sign,
                                       out float peekX, out float peekZ);
                // If no navmesh point is found near the peek position, the deputy peeks from the
                // cover spot itself.
                _peekSpot = NavMesh.SamplePosition(new Vector3(peekX, spot.y, peekZ),
                                                   out var peekHit, AttackMoveSight, ~0) ? peekHit.position : spot;
            }
            return found;
        }

        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
        /// <summary>Clears the static registries (statics survive a scene reload).</summary>
        internal static void ResetStatics()
        {
            // Both registries are static and outlive a scene reload, so they are cleared here.
            _towerLoad.Clear();
            All.Clear();
        }

        // Garrison: seats on a tower's platform, counted per tower.
        int _towerSlot;
        /// <summary>
        /// The seat count per tower is shared by all guards and keyed by the tower's Unit. Every
        /// increment in ServerEnterTower is undone by ServerLeaveTower.
        /// </summary>
        static readonly Dictionary<Unit, int> _towerLoad = new Dictionary<Unit, int>();

        Vector3 TowerSeat(Unit tower)
        {
            var type = tower.GetComponent<Structure>().Type;
            // Slots above 1 are clamped, so a third or later occupant stands on the same platform
            // point as slot 1.
            return TowerGeometry.PlatformPoint(tower.transform, type, Mathf.Clamp(_towerSlot, 0, 1));
        }

        /// <summary>Garrison an own-team tower with a free seat (server only).</summary>
        public bool ServerEnterTower(Unit tower)
        {
            var structure = tower != null ? tower.GetComponent<Structure>() : null;
            if (structure == null || !tower.Alive || tower.Team != _unit.Team) return false;
            if (tower == _tower || tower == _towerGoing) return true;
            int capacity = Garrison.Capacity(structure.Type);
            _towerLoad.TryGetValue(tower, out int load);
            // Capacity is checked before leaving any current post. A full or unseatable tower
            // therefore leaves the deputy where he was.
            if (capacity <= 0 || load >= capacity) return false;
            DropQueue();
            BreakPosse();
            ServerLeaveTower();
            ServerLeaveHold();
            // The count is read again after leaving the old posts. The new seat index is the load
            // before this deputy joins. With an empty tower he gets slot 0 and the load becomes 1;
            // the next deputy gets slot 1 and the load becomes 2.
            _towerLoad.TryGetValue(tower, out load);
            _towerLoad[tower] = load + 1;
            _towerSlot = load;
            _towerGoing = tower;
            _orderTarget = null; _attackMove = false; _marching = false;
            _sitIn.Value = Garrison.PackTower(tower.ObjectId);
            _sitting.Value = false;       // EnterStep walks the deputy to the door
            return true;
        }

        /// <summary>Step down from a garrisoned tower, or stop walking to one (server).</summary>
        public void ServerLeaveTower()
        {
            if (_towerGoing != null)      // still walking to the door
            {
                if (_towerLoad.TryGetValue(_towerGoing, out int going))
                    _towerLoad[_towerGoing] = Mathf.Max(0, going - 1);
                _towerGoing = null;
                _sitIn.Value = 0; _sitting.Value = false;
                return;
            }
            if (_tower == null) return;
            _sitIn.Value = 0; _sitting.Value = false;
            if (_towerLoad.TryGetValue(_tower, out int load))
                _towerLoad[_tower] = Mathf.Max(0, load - 1);
            var door = _tower.transform.position + _tower.transform.forward * 2.5f;
            _tower = null;
            transform.position = GameMap.OnNav(door, 6f);
            _nav.enabled = true;
            _post = transform.position;
        }

        /// <summary>Damage taken after the tower, fort or stance reduction, then the veteran's.</summary>
        public int AdjustDamage(int damage)
        {
            // Tower first, then fort, then stance. Only one of these applies before the veteran
            // reduction.
            int taken = Garrisoned ? Garrison.DamageTaken(damage)
                      : _hold != null ? TownHoldRules.DamageTaken(damage)
                      : StanceRules.DamageTaken(Stance,
                            !HasOrder && !InPosse && _nav != null
                            && (_nav.FlatDistance(_post) <= 1f || InCoverSpot), damage);
            return VeteranRules.DamageTaken(taken, Notches);
        }

        public readonly SyncVar<int> _sitIn = new SyncVar<int>();     // Garrison pack: tower or fort
        public readonly SyncVar<bool> _sitting = new SyncVar<bool>();
        public readonly SyncVar<bool> _riding = new SyncVar<bool>();  // rides a stagecoach
        public readonly SyncVar<bool> _militia = new SyncVar<bool>(); // Posse Militia: a townsman bodyguard
        /// <summary>
        /// -1 means no fort seat is held.
        /// </summary>
        int _holdSeat = -1;            // the seat this gunman holds in the fort
        public readonly SyncVar<ushort> _kills = new SyncVar<ushort>();
        readonly OrderQueue _queue = new OrderQueue();
        readonly TargetMotion _aimMotion = new TargetMotion();
        readonly Collider[] _coverHits = new Collider[48];
    }
}
