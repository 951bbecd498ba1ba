/*
 * Runs a networked stagecoach through a gold round trip. On the server, a NavMesh agent drives it
 * to the station, where it loads a reward and turns back for its team's stockpile. If it is
 * wrecked on the way back, it drops a strongbox that a guard or a descended King can carry to a
 * depot or throne. Owner, state, gold, carrier and driver are SyncVars, and every peer rebuilds
 * colliders and visuals from the state whenever it changes. A player can take the reins, which
 * stops the agent's steering until they let go, die or despawn. Until ServerInit runs, the coach
 * has no destination and its owner stays 0.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>
    /// Unit supplies the team, the alive flag and the ServerDied event that wrecks the coach; Awake
    /// also flags it as a vehicle.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class Stagecoach : NetworkBehaviour
    {
        public static readonly Cost SendCost = new Cost(40, 0, 20, 0);
        /// <summary>
        /// Update pays BaseReward × StationBonus when the station is held: 140 × 1.5 = 210,
        /// otherwise 140. DoctrineRules.CoachReward then adjusts that figure for the owner's
        /// doctrine.
        /// </summary>
        public const int BaseReward = 140;
        public const float StationBonus = 1.5f;
        public const float Speed = 4.5f;
        /// <summary>
        /// Like ArriveRadius, this is measured on the horizontal plane by FlatDist, so height
        /// differences are ignored.
        /// </summary>
        public const float PickupRadius = 2.2f;
        /// <summary>
        /// One radius serves the station, the stockpile and the throne checks.
        /// </summary>
        public const float ArriveRadius = 9f;
        /// <summary>
        /// A strongbox left on the ground this many seconds without a lifter despawns, and its gold
        /// is lost.
        /// </summary>
        public const float AbandonSeconds = 45f;
        public const int Health = 400;

        /// <summary>
        /// Stored as a byte in _state. Outbound turns Inbound at the station. A wreck turns Inbound
        /// into Ground. Ground turns Carried when lifted, and Carried falls back to Ground if the
        /// carrier dies. Delivery or abandonment despawns the object.
        /// </summary>
        public enum State : byte { Outbound, Inbound, Ground, Carried }

        public readonly SyncVar<byte> _owner = new SyncVar<byte>();
        public readonly SyncVar<byte> _state = new SyncVar<byte>((byte)State.Outbound);
        /// <summary>
        /// ObjectId of the unit holding the box, or -1 when nobody does.
        /// </summary>
        public readonly SyncVar<int> _carrier = new SyncVar<int>(-1);
        public readonly SyncVar<int> _gold = new SyncVar<int>();
        /// <summary>
        /// ObjectId of the avatar at the reins, or -1; Driven treats any value of 0 or more as
        /// driven.
        /// </summary>
        public readonly SyncVar<int> _driver = new SyncVar<int>(-1);

        public GameObject CoachVisual;
        public GameObject BoxVisual;
        /// <summary>The visible draft team; animated from how fast the coach moves.</summary>
        public AnimalRig[] Horses = new AnimalRig[0];
        /// <summary>
        /// Filled in OnStartNetwork and emptied in OnStopNetwork. A coach stays listed while it
        /// lies or is carried as a strongbox, until it despawns.
        /// </summary>
        public static readonly List<Stagecoach> All = new List<Stagecoach>();

        // Driver's seat.
        public static readonly Vector3 Seat = new Vector3(0f, 1.35f, 1.2f);
        // Guard seats on the coach.
        public static readonly Vector3[] GuardSeats = { new Vector3(0.6f, 1.35f, 1.15f), new Vector3(0f, 2.5f, -0.9f) };

        /// <summary>
        /// _lastPos and _shownSpeed exist only to animate the horses, on every peer.
        /// </summary>
        private Vector3 _lastPos;
        private float _shownSpeed;
        private Unit _unit;
        private NavMeshAgent _agent;
        /// <summary>
        /// Server-side handle on the driver; TickDriven checks it every frame to drop the reins
        /// when the avatar dies or despawns.
        /// </summary>
        private PlayerAvatar _driverAvatar;
        /// <summary>
        /// Remembered even while driven, so ServerLetGo can hand the agent the current destination.
        /// </summary>
        private Vector3 _goal;
        private float _driveSpeed;
        private float _yaw;
        private float _throttle;
        private float _steer;
        private float _inputAt;
        /// <summary>
        /// The throttle, steer and whip fields hold the latest driver input; _inputAt timestamps it
        /// for the one-second freshness check.
        /// </summary>
        private bool _whip;

        public Team Owner => (Team)_owner.Value;
        public State Now => (State)_state.Value;
        public int Gold => _gold.Value;
        /// <summary>On the road as a coach: heading to the station or back home.</summary>
        public bool Rolling =>
            Now == State.Outbound || Now == State.Inbound;
        public int DriverId => _driver.Value;
        public bool Driven => _driver.Value >= 0;
        /// <summary>World position of the driver's seat.</summary>
        public Vector3 SeatPosition => transform.TransformPoint(Seat);
        /// <summary>
        /// Out-of-range indices are clamped: seat 5 uses seat 1, seat -1 uses seat 0.
        /// </summary>
        public Vector3 GuardSeatPosition(int seat) => transform.TransformPoint(GuardSeats[Mathf.Clamp(seat, 0, GuardSeats.Length - 1)]);
        /// <summary>Seat 0 faces forward, the other seats face backwards.</summary>
        public Vector3 GuardFacing(int seat) => seat == 0 ? transform.forward : -transform.forward;
        /// <summary>
        /// Called from StaticReset.ResetAll.
        /// </summary>
        internal static void ResetStatics() { All.Clear(); }

        /// <summary>Current speed on the server: the driver's speed while driven, else the agent's.</summary>
        public float ServerSpeed
        {
            get
            {
                // The absolute value is used because reversing makes _driveSpeed negative.
                if (Driven) return Mathf.Abs(_driveSpeed);
                return _agent != null && _agent.enabled ? _agent.velocity.magnitude : 0f;
            }
        }

        /// <summary>
        /// Returns the first listed coach whose driver matches.
        /// </summary>
        public static Stagecoach DrivenBy(int unitId)
        {
            // The -1 guard matters: -1 is the undriven value, so without it any idle coach would
            // match.
            if (unitId < 0) return null;
            foreach (Stagecoach c in All)
                if (c != null && c._driver.Value == unitId) return c;
            return null;
        }

        /// <summary>
        /// True for any coach of the team still listed, including a grounded or carried strongbox,
        /// not just a rolling coach.
        /// </summary>
        public static bool OnTheRoad(Team team)
        {
            foreach (Stagecoach c in All)
                if (c != null && c.Owner == team) return true;
            return false;
        }

        public static bool IsCarrying(Unit u)
        {
            if (u == null) return false;
            foreach (Stagecoach c in All)
                if (c != null && c.Now == State.Carried && c._carrier.Value == u.ObjectId) return true;
            return false;
        }

        /// <summary>
        /// Speed is taken from frame-to-frame displacement rather than from the agent, so it also
        /// works on clients, where the agent is disabled.
        /// </summary>
        private void LateUpdate()
        {
            if (Horses == null || Horses.Length == 0) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Vector3 moved = transform.position - _lastPos;
            moved.y = 0f;
            _lastPos = transform.position;
            // Capped at 12 so a teleport or snap does not spike the horse animation.
            float speed = Mathf.Min(moved.magnitude / dt, 12f);
            // Frame-rate-independent smoothing. At 60 fps the blend factor is 1 − e^(−0.1) ≈
            // 0.095, so the shown speed covers about 63% of a change in one sixth of a second.
            _shownSpeed = Mathf.Lerp(_shownSpeed, speed, 1f - Mathf.Exp(-6f * dt));
            // Horses follow the coach model's visibility; with no model assigned they stay shown.
            bool show = CoachVisual == null || CoachVisual.activeSelf;
            foreach (AnimalRig h in Horses)
            {
                if (h == null) continue;
                if (h.gameObject.activeSelf != show) h.gameObject.SetActive(show);
                h.RunSpeed = 9f;
                h.Speed = _shownSpeed;
            }
        }

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            if (_unit != null) _unit.Vehicle = true;
            _agent = GetComponent<NavMeshAgent>();
            // Each peer reapplies the look whenever the replicated state changes. OnStartNetwork
            // covers the initial value.
            _state.OnChange += (_, __, ___) => ApplyLook();
        }
        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // The Contains check keeps a restarted network object from being listed twice.
            if (!All.Contains(this)) All.Add(this);
            ApplyLook();
        }
        public override void OnStopNetwork() { base.OnStopNetwork(); All.Remove(this); }
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Movement is simulated only on the server, so a pure client turns its agent off and
            // relies on the replicated transform.
            if (!IsServerInitialized && _agent != null) _agent.enabled = false;
        }

        /// <summary>
        /// Must run on the server after spawning. It also subscribes OnWrecked to the unit's death
        /// event.
        /// </summary>
        public void ServerInit(Team owner)
        {
            _owner.Value = (byte)owner;
            _unit.ServerSetTeam(owner);
            _unit.ServerDied += OnWrecked;
            _state.Value = (byte)State.Outbound;
            DriveTo(GameMap.Instance.Station.position);
        }

        /// <summary>A player takes the reins; the agent stops steering until they let go.</summary>
        public bool ServerTakeReins(PlayerAvatar p, out string why)
        {
            why = null;
            Vector3 offset = p.transform.position - transform.position;
            offset.y = 0f;
            if (!CoachDriveRules.CanTake(!p.Dead && p.Role == Role.Gunslinger, p.Mounted, p.Team == Owner, Rolling, Driven, offset.magnitude))
            {
                if (Driven) why = "Someone else already holds the reins";
                return false;
            }
            _driverAvatar = p;
            _driver.Value = p.ObjectId;
            // Starting from the agent's current speed avoids a jolt to zero when a player takes
            // over.
            _driveSpeed = _agent != null && _agent.enabled ? _agent.velocity.magnitude : 0f;
            _yaw = transform.eulerAngles.y;
            _throttle = _steer = 0f;
            _whip = false;
            // Stamping the input time now gives the new driver a full second before stale input
            // cuts the throttle.
            _inputAt = Time.time;
            if (_agent != null && _agent.enabled)
            {
                // The agent stays enabled but stopped and unrotated, so TickDriven can still move
                // it with Move while the player sets the heading.
                _agent.ResetPath();
                _agent.isStopped = true;
                _agent.updateRotation = false;
            }
            Debug.Log($"[DRAVOLIN] {p.DisplayName} took the reins of the {Owner} stagecoach.");
            return true;
        }

        public void ServerLetGo()
        {
            if (!Driven) return;
            // The driver is cleared before DriveTo, whose Driven check would otherwise skip the
            // agent. For example, if the station was reached while driven, _goal already holds the
            // stockpile, and the agent now heads there.
            _driver.Value = -1;
            _driverAvatar = null;
            _driveSpeed = 0f;
            if (_agent != null && _agent.enabled)
            {
                _agent.isStopped = false;
                _agent.updateRotation = true;
            }
            if (Rolling) DriveTo(_goal);
        }

        public void ServerSteer(int unitId, float throttle, float steer, bool whip)
        {
            // Input from anyone but the current driver is ignored; values are clamped to the range
            // −1..1.
            if (unitId != _driver.Value) return;
            _throttle = Mathf.Clamp(throttle, -1f, 1f);
            _steer = Mathf.Clamp(steer, -1f, 1f);
            _whip = whip;
            _inputAt = Time.time;
        }

        private void TickDriven()
        {
            // Drops the reins automatically if the driver is gone, dead or no longer spawned.
            if (_driverAvatar == null || _driverAvatar.Dead || !_driverAvatar.IsSpawned) { ServerLetGo(); return; }
            float dt = Time.deltaTime;
            // Input older than a second counts as letting the throttle and the wheel go.
            bool fresh = Time.time - _inputAt <= 1f;
            float target = fresh ? CoachDriveRules.TargetSpeed(_throttle, _whip) : 0f;
            _driveSpeed = CoachDriveRules.Approach(_driveSpeed, target, dt);
            // Turning is handed the current speed, and stale input steers straight.
            _yaw += CoachDriveRules.Turn(fresh ? _steer : 0f, _driveSpeed, dt);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            // Moving through the agent keeps the coach on the NavMesh; nothing moves while off the
            // mesh or at zero speed.
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh && _driveSpeed != 0f)
                _agent.Move(transform.forward * (_driveSpeed * dt));
        }

        /// <summary>
        /// While driven, only _goal is updated; ServerLetGo applies it later.
        /// </summary>
        private void DriveTo(Vector3 target)
        {
            _goal = target;
            if (_agent == null || Driven) return;
            _agent.enabled = true;
            _agent.speed = Speed;
            // The agent is warped onto the mesh before the destination is set, and both points go
            // through GameMap.OnNav first.
            _agent.Warp(GameMap.OnNav(transform.position));
            _agent.SetDestination(GameMap.OnNav(target));
        }

        private void OnWrecked(Unit u)
        {
            // A driver at the reins loses them when the coach is wrecked.
            if (Driven) { _driver.Value = -1; _driverAvatar = null; }
            // The agent is disabled so the wreck or the dropped box stays where it fell.
            if (_agent != null) { _agent.ResetPath(); _agent.enabled = false; }

            if (Now == State.Outbound)  // a coach that never reached the station carries no gold
            {
                // The outbound news sends gold 0, since nothing was loaded; the object despawns at
                // once.
                RpcNews(0, (byte)Owner, 0);
                Despawn();
            }
            else
            { _state.Value = (byte)State.Ground; _droppedAt = Time.time; RpcNews(1, (byte)Owner, _gold.Value); }
        }

        /// <summary>Who lifted the box.</summary>
        private Unit _carrierUnit;
        private float _droppedAt;

        /// <summary>
        /// Server only. Both GameMap and MatchState must exist before anything advances.
        /// </summary>
        private void Update()
        {
            if (!IsServerInitialized) return;
            GameMap map = GameMap.Instance;
            MatchState match = MatchState.Instance;
            if (map == null || match == null) return;
            // Driving runs before the state checks, so arrival is tested at this frame's new
            // position.
            if (Driven && Rolling) TickDriven();

            switch (Now)
            {
                case State.Outbound:
                    // Loads the gold once on reaching the station, then heads for the owner's
                    // stockpile.
                    if (FlatDist(transform.position, map.Station.position) < ArriveRadius)
                    {
                        // Holding the train station pays the station bonus.
                        bool held = match.PointOwner(CapturePointId.Station) == Owner;
                        _gold.Value = DoctrineRules.CoachReward(
                            Mathf.RoundToInt(BaseReward * (held ? StationBonus : 1f)),
                            match.DoctrineOf(Owner));
                        _state.Value = (byte)State.Inbound;
                        DriveTo(map.Stockpile(Owner).position);
                    }
                    break;
                case State.Inbound:
                    // Reaching the owner's stockpile pays the owner.
                    if (FlatDist(transform.position, map.Stockpile(Owner).position) < ArriveRadius)
                        Deliver(Owner);
                    break;
                case State.Ground:
                    // Lifting takes priority; only when nobody is within reach does the abandon
                    // timer apply.
                    Unit lifter = NearestCarrier();
                    if (lifter != null)
                    {
                        _carrierUnit = lifter; _carrier.Value = lifter.ObjectId;
                        _state.Value = (byte)State.Carried;
                        RpcNews(2, (byte)lifter.Team, _gold.Value);
                    }
                    else if (Time.time - _droppedAt > AbandonSeconds) Despawn();
                    break;
                case State.Carried:
                    // If the carrier is destroyed or dead, the box drops where it was and is
                    // snapped to the ground, since it was riding at the carrier's position.
                    if (_carrierUnit == null || !_carrierUnit.Alive)
                    { _state.Value = (byte)State.Ground; _carrier.Value = -1; _droppedAt = Time.time; transform.position = GameMap.OnGround(transform.position); }
                    else
                    {
                        // The whole object follows the carrier, and ApplyLook places the box
                        // visual on its back.
                        transform.position = _carrierUnit.transform.position;
                        // The carrier's team is paid. A robber takes the gold to his own depot or
                        // throne, while a carrier from the owning team returns it to the owner.
                        Team to = _carrierUnit.Team;
                        // Carried the strongbox to a depot or a throne → a delivery: pay & gone.
                        if (FlatDist(transform.position, map.Stockpile(to).position) < ArriveRadius ||
                            FlatDist(transform.position, map.Throne(to).position) < ArriveRadius)
                            Deliver(to);
                    }
                    break;
            }
        }

        /// <summary>First living guard or King of a playing team within reach of the box; a King
        /// only once he has descended.</summary>
        private Unit NearestCarrier()
        {
            // Returns the first qualifying unit in Unit.All order, not the closest one.
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || (u.Kind != UnitKind.Guard && u.Kind != UnitKind.King)) continue;
                if (u.Team != Team.Red && u.Team != Team.Blue) continue;
                // Units without KingCommand pass this check; only a King that has not descended is
                // skipped.
                KingCommand kc = u.GetComponent<KingCommand>();
                if (kc != null && !kc.Descended) continue;
                if (FlatDist(u.transform.position, transform.position) < PickupRadius) return u;
            }
            return null;
        }

        private void Deliver(Team team)
        {
            MatchState.Instance.ServerAdd(team, ResourceType.Gold, _gold.Value);
            // The log marks a delivery as robbed when the receiving team differs from the owner.
            Debug.Log($"[DRAVOLIN] Stagecoach of {Owner} brought {_gold.Value} $ to {team}{(team != Owner ? " (robbed)" : "")}.");
            RpcNews(3, (byte)team, _gold.Value);
            Despawn();
        }

        /// <summary>
        /// Ignores height: (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float FlatDist(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>One visual for every peer from the replicated state.</summary>
        private void ApplyLook()
        {
            // Runs on every peer, so all clients show the same stage from the replicated state
            // alone.
            State s = Now;
            bool boarded = s == State.Outbound || s == State.Inbound;
            // Colliders and the coach itself only while it is still rolling.
            foreach (Collider c in GetComponents<Collider>()) c.enabled = boarded;
            // Colliders and the coach model are on only while Outbound or Inbound; a dropped or
            // carried box has neither.
            if (CoachVisual != null) CoachVisual.SetActive(boarded);
            if (BoxVisual != null)
            {
                // The box is hidden on the outbound leg, when no gold is loaded, and shown in
                // every other state.
                BoxVisual.SetActive(s != State.Outbound);
                // Carried = on the carrier's back; inbound = on the roof; on the ground otherwise.
                BoxVisual.transform.localPosition = s == State.Carried ? new Vector3(0f, 1.5f, -0.35f)
                    : s == State.Inbound ? new Vector3(0f, 2.6f, 0f) : Vector3.zero;
            }
        }

        /// <summary>
        /// kind selects the message: 0 outbound wreck, 1 loaded wreck, 2 lifted, 3 delivered. team
        /// is the owner for kinds 0 and 1, the lifter's team for 2 and the receiving team for 3.
        /// </summary>
        [ObserversRpc]
        private void RpcNews(byte kind, byte team, int gold)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null) return;
            // Kinds 0 and 1 are phrased by ownership; kinds 2 and 3 by the team field, because
            // there it names the lifter or receiver.
            bool forUs = (byte)me.Team == team;       // the news is aimed at the Team field
            bool mine = me.Team == Owner;             // this is the coach of our team
            switch (kind)
            {
                case 0:  // a coach on the outbound leg got shot up
                    GameHud.Announce(mine ? Loc.T("Our stagecoach was shot up on the way to the station")
                                          : Loc.T("Enemy stagecoach stopped"),
                        mine ? MessageKind.Alarm : MessageKind.Good, transform.position);
                    break;
                case 1:  // loaded coach down on the road
                    GameHud.Announce(mine
                                ? Loc.F("Our stagecoach was robbed – the strongbox ({0} $) lies on the road!", gold)
                                : Loc.F("Enemy strongbox ({0} $) on the road – grab it!", gold),
                        mine ? MessageKind.Alarm : MessageKind.Good, transform.position);
                    break;
                case 2:  // someone walked off with the box
                    GameHud.Announce(forUs ? Loc.F("We carry a strongbox ({0} $) – get it home!", gold)
                                           : Loc.F("The enemy carries a strongbox ({0} $) – stop them!", gold),
                        forUs ? MessageKind.Good : MessageKind.Alarm, transform.position);
                    break;
                case 3:  // the money arrived – tell the receiving team
                    // Only the receiving team hears of a delivery.
                    if (forUs) GameHud.Announce(Loc.F("Stagecoach money: +{0} $", gold), MessageKind.Good);
                    break;
            }
        }
    }
}
