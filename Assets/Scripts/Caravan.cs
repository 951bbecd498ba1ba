using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;
using System.Collections.Generic;

namespace DRAVOLIN
{
    /// <summary>
    /// An outpost on wheels, spent setting up camp: down goes an <see cref="Outpost"/>
    /// and the caravan is gone. It is a real unit (pick it, order it around, queue
    /// its moves).
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class Caravan : NetworkBehaviour
    {
        private Unit _unit;
        private NavMeshAgent _agent;
        /// <summary>Where to set the outpost down when the wagon arrives.</summary>
        private Vector3? _autoDeployAt;
        /// <summary>The current leg came out of the order queue.</summary>
        private bool _fromQueue;
        /// <summary>
        /// This holds the last busy reading, so the plan is reported only on a change.
        /// </summary>
        private bool _wasBusy;
        private KingCommand _planFor;
        /// <summary>True while the wagon is driving — synchronised so remote clients
        /// can animate the wheels and the horse.</summary>
        public readonly SyncVar<bool> _moving = new SyncVar<bool>();
        private Transform[] _wheels;

        /// <summary>Every caravan in the match.</summary>
        public static readonly List<Caravan> All = new List<Caravan>();

        /// <summary>Clears the static registry.</summary>
        internal static void ResetStatics()
        {
            All.Clear();
        }

        public DRAVOLIN.Core.Team Team { get { return _unit != null ? _unit.Team : DRAVOLIN.Core.Team.None; } }
        public bool Alive { get { return _unit != null && _unit.Alive; } }
        public bool Moving { get { return _moving.Value; } }

        /// <summary>How many living caravans this team has in the field.</summary>
        public static int CountFor(DRAVOLIN.Core.Team team)
        {
            int n = 0;
            foreach (var c in All)
                if (c != null && c.Alive && c.Team == team) n++;
            return n;
        }

        /// <summary>The caravan currently driving for a team, if any.</summary>
        public static Caravan Of(DRAVOLIN.Core.Team team)
        {
            // This returns the first living caravan of the team in registration order.
            foreach (var c in All)
                if (c != null && c.Alive && c.Team == team) return c;
            return null;
        }

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _agent = GetComponent<NavMeshAgent>();
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // The check keeps a repeated start from registering the caravan twice.
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // On death the path is dropped and the object is despawned 0.35 s later.
            _unit.ServerDied += _ =>
            {
                if (_agent != null && _agent.enabled) _agent.ResetPath();
                _unit.ServerDespawnSoon(0.35f);
            };
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Clients follow the synchronised transform; the agent is the server's.
            if (!IsServerInitialized && _agent != null) _agent.enabled = false;
        }

        /// <summary>Server only: drive the caravan to a spot on the ground.</summary>
        public void ServerMoveTo(Vector3 point)
        {
            // A direct order discards the queued plan. When the queue itself starts a step,
            // _fromQueue is set so the rest of the queue survives.
            if (!_fromQueue) ServerClearQueue();
            // Any plain move cancels a pending automatic deploy.
            _autoDeployAt = null;
            Drive(point);
        }

        /// <summary>
        /// Server only: drive there, then set the outpost down automatically on arrival.
        /// </summary>
        public void ServerAutoDeployAt(Vector3 point)
        {
            ServerClearQueue();
            _autoDeployAt = GameMap.OnNav(point, 6f);
            Drive(point);
        }

        /// <summary>
        /// The standing plan: the queued move steps, reported to whoever last gave
        /// this caravan an order.
        /// </summary>
        private readonly OrderQueue _queue = new OrderQueue();

        public int QueuedOrders { get { return _queue.Count; } }

        /// <summary>True while the wagon is still driving to its destination.</summary>
        private bool QueueBusy
        {
            get
            {
                // A pending path counts as busy, so an order given this frame is not treated as
                // already done. The 0.2 m margin over the stopping distance stops a wagon that has
                // pulled up from reading as still driving.
                return _agent != null && _agent.enabled
                    && _agent.isOnNavMesh && !_agent.isStopped
                    && (_agent.pathPending
                        || (_agent.hasPath && _agent.remainingDistance > _agent.stoppingDistance + 0.2f));
            }
        }

        /// <summary>
        /// Server only: queue a step (shift rule). It starts at once when the queue
        /// says so; otherwise a queued step updates the plan.
        /// </summary>
        public DRAVOLIN.Core.QueueVerdict ServerQueue(OrderStep step, KingCommand from)
        {
            if (from != null) _planFor = from;
            var verdict = _queue.Give(step, shift: true, busy: QueueBusy);
            if (verdict == DRAVOLIN.Core.QueueVerdict.Now) ServerStartStep(step);
            else if (verdict == DRAVOLIN.Core.QueueVerdict.Queued) PlanChanged();
            return verdict;
        }

        /// <summary>Server only: a new commander takes over and the plan is cleared.</summary>
        public void ServerTakeOrders(KingCommand from)
        {
            if (from != null) _planFor = from;
            ServerClearQueue();
            PlanChanged();
        }

        /// <summary>Server only: the plan empties - a fresh ORDER clears it.</summary>
        public void ServerClearQueue()
        {
            if (_queue.Count == 0) return;
            _queue.Clear();
            PlanChanged();
        }

        private void PlanChanged()
        {
            if (_planFor != null) _planFor.ServerPlanChanged(_unit);
        }

        private void ServerStartStep(OrderStep s)
        {
            _fromQueue = true;
            // The finally resets the flag even if the move throws. If it stayed set, every later
            // direct order would keep the old queue.
            try { ServerMoveTo(new Vector3(s.X, s.Y, s.Z)); }
            finally { _fromQueue = false; }
            PlanChanged();
        }

        /// <summary>
        /// The queue's turn: when the current leg ends the next queued step begins,
        /// and the plan is reported whenever the wagon starts or stops driving.
        /// </summary>
        private void QueueStep()
        {
            OrderStep s;
            if (!QueueBusy && _queue.Count > 0 && _queue.TryNext(null, out s))
                ServerStartStep(s);
            var busy = QueueBusy;
            // The plan is reported only when the busy state changes, not every frame.
            if (busy == _wasBusy) return;
            _wasBusy = busy;
            PlanChanged();
        }

        /// <summary>
        /// The plan as the overlay draws it: the current destination while driving,
        /// then every queued step.
        /// </summary>
        public void ServerPlan(List<Vector3> points, List<byte> kinds)
        {
            // While the wagon is driving, its current destination comes first, ahead of the queued
            // steps.
            if (QueueBusy) { points.Add(_agent.destination); kinds.Add((byte)OrderKind.Move); }
            for (int i = 0; i < _queue.Count; i++)
            {
                var s = _queue[i];
                points.Add(new Vector3(s.X, s.Y, s.Z));
                kinds.Add((byte)OrderKind.Move);
            }
        }

        /// <summary>Where the last leg of the queued plan ends.</summary>
        public Vector3 ServerPlanEnd()
        {
            if (_queue.Count > 0)
            {
                var s = _queue[_queue.Count - 1];
                return new Vector3(s.X, s.Y, s.Z);
            }
            // With nothing queued, the end is the current destination while driving, otherwise the
            // caravan's own position.
            return QueueBusy ? _agent.destination : transform.position;
        }

        private void Drive(Vector3 point)
        {
            // A dead caravan takes no orders.
            if (_agent == null || !_unit.Alive) return;
            if (!_agent.enabled) _agent.enabled = true;
            // An agent that is off the mesh is moved onto it, searching within 6 m of where it
            // stands.
            if (!_agent.isOnNavMesh) _agent.Warp(GameMap.OnNav(transform.position, 6f));
            // The speed comes from the wire at the starting spot and stays until the next order.
            _agent.speed = 3.6f * BarbedWire.SpeedMulAt(transform.position, _unit.Team);
            // Tight on purpose: the deploy arrival check runs at stoppingDistance + 1.5m.
            _agent.stoppingDistance = 0.8f;
            _agent.isStopped = false;
            _agent.SetDestination(GameMap.OnNav(point, 6f));
        }

        private void Update()
        {
            if (!IsServerInitialized || !_unit.Alive || _agent == null || !_agent.enabled) return;
            QueueStep();
            // Synchronised so the other clients can spin this wagon's wheels.
            bool driving = _agent.hasPath && !_agent.isStopped && _agent.remainingDistance > _agent.stoppingDistance + 0.2f;
            if (_moving.Value != driving) _moving.Value = driving;
            // Arrival means within stoppingDistance + 1.5 m, which is 2.3 m with the 0.8 m set in
            // Drive. Until the path is computed the remaining distance is not a real reading, so
            // pathPending is checked first.
            if (_autoDeployAt.HasValue && !_agent.pathPending
                && _agent.remainingDistance <= _agent.stoppingDistance + 1.5f)
            {
                var v = ServerDeploy();   // set the outpost down where the arrow pointed
                // This is cleared whatever the result, so a refused deploy is not retried every
                // frame.
                _autoDeployAt = null;
                if (v != DRAVOLIN.Core.OutpostPlacement.Ok)
                    Debug.Log($"[DRAVOLIN] AI caravan of {_unit.Team} could not deploy: {v}");
            }
        }

        /// <summary>
        /// Server only: the outpost goes down here and the caravan is despawned. Placement
        /// follows <see cref="OutpostRules"/>; if the spot itself is taken, rings of 4 m and
        /// 8 m around it are searched for a free one before giving up. The outpost goes up
        /// as a <see cref="Construction"/> site.
        /// Returns why the order was refused, or <see cref="DRAVOLIN.Core.OutpostPlacement.Ok"/>.
        /// </summary>
        public DRAVOLIN.Core.OutpostPlacement ServerDeploy()
        {
            // A dead caravan reports the limit as its refusal.
            if (!_unit.Alive) return DRAVOLIN.Core.OutpostPlacement.LimitReached;
            var map = GameMap.Instance;
            var team = _unit.Team;
            var throne = map.Throne(team);
            var enemy = map.Throne(DRAVOLIN.Core.Factions.Enemy(team));
            Vector3 here = GameMap.OnGround(transform.position);
            // The rules are checked at the caravan's own spot first. A refusal here returns before
            // any search or collider change.
            var verdict = OutpostRules.CanDeploy(Outpost.CountFor(team),
                here.x, here.z, throne.position.x, throne.position.z, enemy.position.x, enemy.position.z);
            if (verdict != DRAVOLIN.Core.OutpostPlacement.Ok) return verdict;

            var rot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // Its own collider is where it stands, and it is occupied.
            var mine = GetComponent<Collider>();
            bool hadCollider = mine != null && mine.enabled;
            if (hadCollider) mine.enabled = false;
            Vector3? at = null;
            // Candidates are tried in order: the spot itself, then 8 points every 45 degrees at 4
            // m, then 8 more at 8 m, starting from the way the caravan faces. That is at most 17
            // checks, and the first one that passes wins.
            foreach (float ring in new float[] { 0f, 4f, 8f })
            {
                int tries = ring == 0f ? 1 : 8;
                for (int i = 0; i < tries && at == null; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, transform.eulerAngles.y + i * 45f, 0f) * Vector3.forward * ring;
                    Vector3 c = GameMap.OnGround(here + d);
                    // Each candidate is checked against the rules again, because moving up to 8 m
                    // can bring it inside a distance limit.
                    if (OutpostRules.CanDeploy(Outpost.CountFor(team), c.x, c.z,
                            throne.position.x, throne.position.z, enemy.position.x, enemy.position.z) != DRAVOLIN.Core.OutpostPlacement.Ok) continue;
                    if (!KingCommand.IsPlacementFree(c, rot, BuildingType.Outpost)) continue;
                    at = c;
                }
                if (at != null) break;
            }
            // The collider is restored whether a spot was found or not.
            if (hadCollider) mine.enabled = true;
            if (at == null) return DRAVOLIN.Core.OutpostPlacement.Blocked;

            var pos = at.Value;
            if (_agent != null && _agent.enabled)
            {
                // The agent is stopped and switched off before the outpost spawns and the caravan
                // is despawned.
                _agent.ResetPath();
                _agent.enabled = false;
            }
            var building = GameServer.Instance.ServerSpawnBuilding(BuildingType.Outpost, team, pos, rot);
            var site = building.GetComponent<Construction>();
            if (site != null) site.ServerBegin(8f);
            Despawn();
            return DRAVOLIN.Core.OutpostPlacement.Ok;
        }

        /// <summary>The player's words for the outpost's refusals - one place, not two drifting copies.</summary>
        public static string MessageOf(DRAVOLIN.Core.OutpostPlacement v, out string arg)
        {
            arg = "";
            switch (v)
            {
                case DRAVOLIN.Core.OutpostPlacement.Ok: return "Setting up the forward camp";
                // The 45 is passed back through arg to fill the {0} in the message.
                case DRAVOLIN.Core.OutpostPlacement.TooCloseToHome: arg = 45.ToString(); return "Too close to the settlement – drive at least {0} m out";
                case DRAVOLIN.Core.OutpostPlacement.TooCloseToEnemy: return "Too close to the enemy settlement";
                case DRAVOLIN.Core.OutpostPlacement.LimitReached: return "Only one forward camp or caravan at a time";
                default: return "No room to set up camp here";
            }
        }

        private void LateUpdate()
        {
            // The horse pulls the cart, so it walks while the caravan drives and stands when it stops.
            if (Horse != null)
            {
                Horse.RunSpeed = 9f;
                // The horse walks at 3.6 while the wagon drives, the same base speed Drive gives
                // the agent.
                Horse.Speed = _moving.Value ? 3.6f : 0f;
            }

            // The wheels turn while the caravan drives, on every machine, from the
            // synchronised moving flag.
            if (!_moving.Value || WagonVisual == null) return;
            // The wheels are looked up once, on the first frame the wagon drives. Any child whose
            // name contains "Wheel", in any case, counts.
            if (_wheels == null)
            {
                var found = new List<Transform>();
                foreach (var t in WagonVisual.GetComponentsInChildren<Transform>())
                    if (t.name.IndexOf("Wheel", System.StringComparison.OrdinalIgnoreCase) >= 0) found.Add(t);
                _wheels = found.ToArray();
            }
            float spin = 343.77466f * Time.deltaTime;  // degrees per second at the drive speed
            foreach (var wh in _wheels) wh.Rotate(spin, 0f, 0f);
        }

        /// <summary>The cart's visual; its wheels are found in it by name.</summary>
        public GameObject WagonVisual;

        /// <summary>The horse pulling the cart (walks while the caravan drives).</summary>
        [Tooltip("The horse pulling the cart (walks while the caravan drives).")]
        public AnimalRig Horse;
    }
}
