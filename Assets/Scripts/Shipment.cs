using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>A supply cart driving from the enemy's gate to their stockpile. Destroy the cart and its crate
    /// drops to the ground. A swordsman or the King of either side who walks over the crate carries it to his
    /// own stockpile or throne. If the crate is left lying long enough, the cart is restored and drives on.
    /// The state is authoritative on the server and reaches clients through the synced vars.</summary>
    [RequireComponent(typeof(Unit))]
    public class Shipment : NetworkBehaviour
    {
        /// <summary>
        /// Transitions: Cart goes to Ground when the cart dies. Ground goes to Carried on pickup,
        /// or back to Cart after RespawnSeconds. Carried goes to Ground when the carrier is gone or
        /// dead. Delivery from Cart or Carried despawns the object.
        /// </summary>
        public enum State : byte { Cart, Ground, Carried }

        /// <summary>
        /// Filled in OnStartNetwork and emptied in OnStopNetwork, on server and clients alike.
        /// Entries may be null, so readers check.
        /// </summary>
        public static readonly List<Shipment> All = new();
        internal static void ResetStatics() => All.Clear();

        public const float CartSpeed = 3.2f;       // slower than a marching line — killable if you react
        public const float PickupRadius = 2.2f;
        public const float DeliverRadius = 9f;     // the stockpile's drop zone
        public const float RespawnSeconds = 40f;
        public const float CarrySpeedMul = 0.7f;

        public readonly SyncVar<byte> _owner = new(), _tech = new(), _state = new();
        /// <summary>
        /// Holds the carrier's ObjectId; -1 means nobody. Every path that leaves Carried resets it,
        /// so a stale id never outlives the carry.
        /// </summary>
        public readonly SyncVar<int> _carrier = new(-1);

        /// <summary>The cart model (hidden once the cart is shot to pieces).</summary>
        [Tooltip("The cart model (hidden once the cart is shot to pieces).")] public GameObject CartVisual;
        /// <summary>The crate model (on the cart, on the ground or on a carrier's shoulder).</summary>
        [Tooltip("The crate model (on the cart, on the ground or on a carrier's shoulder).")] public GameObject CrateVisual;

        private Unit _unit;
        private NavMeshAgent _agent;

        public Team Owner => (Team)_owner.Value;
        public Tech Tech => (Tech)_tech.Value;
        public State Now => (State)_state.Value;

        // ----- lifecycle -----
        public static bool IsCarrying(Unit u)
        {
            if (u == null) return false; // a despawned avatar leaves a null Unit
            // Works on clients too, because it reads only the synced state and carrier id, never
            // the server-only _carrierUnit.
            foreach (var s in All)
                if (s != null && s.Now == State.Carried && s._carrier.Value == u.ObjectId) return true;
            return false;
        }

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            if (_unit != null) _unit.Vehicle = true;
            _agent = GetComponent<NavMeshAgent>();
            // Subscribed in Awake so every peer redraws on each state change. OnStartNetwork
            // covers the initial value, which may arrive without a change event.
            _state.OnChange += (_, _, _) => ApplyLook();
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Guards against a second registration of the same shipment.
            if (!All.Contains(this)) All.Add(this);
            ApplyLook();
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        /// <summary>Server: sets owner and tech, hooks the cart's death and starts the drive to the owner's stockpile.</summary>
        public void ServerInit(Team owner, Tech tech)
        {
            _owner.Value = (byte)owner;
            _tech.Value = (byte)tech;
            _unit.ServerSetTeam(owner);
            // Each call adds another handler, so ServerInit must run once per shipment.
            _unit.ServerDied += OnCartDestroyed;
            StartCart();
        }

        /// <summary>Server: (re)start the drive to the owner's stockpile.</summary>
        private void StartCart()
        {
            // StartCart also runs on the respawn from Ground, so the carrier fields are cleared
            // here and not only at spawn.
            _state.Value = (byte)State.Cart;
            _carrier.Value = -1;
            _carrierUnit = null;
            if (_agent != null)
            {
                _agent.enabled = true;
                _agent.speed = CartSpeed;
                // After a drop the object stands wherever the crate lay. It is warped to the point
                // GameMap.OnNav returns before a path is set.
                _agent.Warp(GameMap.OnNav(transform.position, 6f));
                var pos = GameMap.Instance.Stockpile(Owner);
                // With no stockpile the agent stays enabled but gets no destination.
                if (pos != null) _agent.SetDestination(GameMap.OnNav(pos.position, 6f));
            }
        }

        private void OnCartDestroyed(Unit u)
        {
            // The agent is switched off so the wreck stops moving and Update can set the position
            // freely while the crate is carried.
            if (_agent != null) { _agent.ResetPath(); _agent.enabled = false; }
            _state.Value = (byte)State.Ground;
            _droppedAt = Time.time;
            // News kind 1 is the cart ambushed, with team set to the owner. The last argument is
            // unused for this kind.
            RpcNews(1, (byte)Owner, _tech.Value, 0);
        }

        private float _droppedAt;
        private Unit _carrierUnit;

        private void Update()
        {
            // Only the server runs the state machine; clients follow the synced vars.
            if (!IsServerInitialized) return;
            var map = GameMap.Instance; if (map == null) return;
            switch (Now)
            {
                case State.Cart:
                    var home = map.Stockpile(Owner);
                    // An intact cart that reaches its own stockpile delivers to its owner.
                    if (home != null && Flat(transform.position, home.position) < DeliverRadius) Deliver(Owner);
                    break;
                case State.Ground:
                    var grabber = NearestCarrier();
                    // Either side may pick up, including the owner, and the first unit
                    // NearestCarrier returns wins.
                    if (grabber != null) { _carrierUnit = grabber; _carrier.Value = grabber.ObjectId; _state.Value = (byte)State.Carried;
                        RpcNews(2, (byte)grabber.Team, _tech.Value, (byte)Owner); break; }
                    // _droppedAt is also reset on every carrier drop, so the 40 s wait restarts
                    // each time. The cart is restored where the crate lies.
                    if (Time.time - _droppedAt > RespawnSeconds) { _unit.ServerRestore(); StartCart(); }
                    break;
                case State.Carried:
                    // A dead or despawned carrier drops the crate where he stood, placed at the
                    // point GameMap.OnGround returns.
                    if (_carrierUnit == null || !_carrierUnit.Alive) { _state.Value = (byte)State.Ground; _carrier.Value = -1;
                        _droppedAt = Time.time; transform.position = GameMap.OnGround(transform.position); break; }
                    // The whole object follows the carrier each frame, and the crate visual rides
                    // at the shoulder offset.
                    transform.position = _carrierUnit.transform.position;
                    // the carrier's crate delivers at his stockpile or his throne — whichever he reaches first
                    var team = _carrierUnit.Team;
                    var pos = map.Stockpile(team); var seat = map.Throne(team);
                    // The same 9 m radius applies around the carrier's stockpile and around his
                    // throne.
                    if ((pos != null && Flat(transform.position, pos.position) < DeliverRadius) ||
                        (seat != null && Flat(transform.position, seat.position) < DeliverRadius)) Deliver(team);
                    break;
            }
        }

        /// <summary>Server: the first living swordsman or dismounted King of either side within reach.</summary>
        private Unit NearestCarrier()
        {
            foreach (var u in Unit.All)
            {
                // The first match in Unit.All order within PickupRadius is returned, not the
                // closest one.
                if (u == null || !u.Alive || (u.Kind != UnitKind.Soldier && u.Kind != UnitKind.King)) continue;
                // Units of any team other than Red or Blue never pick up.
                if (u.Team != Team.Red && u.Team != Team.Blue) continue;
                var king = u.GetComponent<KingCommand>(); if (king != null && !king.Descended) continue; // up on his horse
                if (Flat(u.transform.position, transform.position) < PickupRadius) return u;
            }
            return null;
        }

        /// <summary>Server: the shipment is home: report the delivery and despawn.</summary>
        private void Deliver(Team team)
        {
            // Reported before despawning, while the object still exists for the callee.
            GameServer.Instance.ServerShipmentDelivered(this, team);
            Despawn();
        }

        /// <summary>
        /// Horizontal distance only; (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // On pure clients the agent is off so only the server moves the cart. A host keeps its
            // agent.
            if (!IsServerInitialized && _agent != null) _agent.enabled = false;
        }

        private void ApplyLook()
        {
            var s = Now;
            // Only the cart can be hit; a lying or carried crate has no enabled colliders.
            foreach (var c in GetComponents<Collider>()) c.enabled = s == State.Cart;  // you can only shoot the cart
            if (CartVisual != null) CartVisual.SetActive(s == State.Cart);
            if (CrateVisual != null)
            {
                CrateVisual.SetActive(true);   // the crate is always there: on the cart, on the ground, or on a shoulder
                CrateVisual.transform.localPosition = s switch
                {
                    State.Carried => new Vector3(0, 1.55f, -0.35f),
                    State.Cart => new Vector3(0, 0.95f, -0.3f),
                    _ => Vector3.zero,
                };
                // The crate shrinks to 0.55 on a shoulder and is 0.8 otherwise.
                CrateVisual.transform.localScale = Vector3.one * (s == State.Carried ? 0.55f : 0.8f);
            }
        }

        /// <summary>
        /// Kind 1 means the cart is down, with team set to the owner. Kind 2 means a pickup, with
        /// team set to the carrier's side and owner to the shipment owner. Other kinds show
        /// nothing.
        /// </summary>
        [ObserversRpc]
        private void RpcNews(byte kind, byte team, byte tech, byte owner)
        {
            // Observers without a local avatar show nothing.
            var local = PlayerAvatar.Local; if (local == null) return;
            var techName = Loc.T(Research.NameOf((Tech)tech));
            // The wording and message kind depend on whether the viewer is on the reported team.
            if (kind == 1) GameHud.Announce((byte)local.Team == team
                ? Loc.F("Our shipment ({0}) was ambushed – the crate is on the ground!", techName)
                : Loc.F("Enemy shipment ({0}) is down – grab the crate!", techName),
                (byte)local.Team == team ? MessageKind.Alarm : MessageKind.Good, transform.position);
            else if (kind == 2) GameHud.Announce((byte)local.Team == team
                ? (team == owner ? Loc.F("Our crate ({0}) is on its way home", techName)
                                 : Loc.F("We stole the enemy crate ({0})! Carry it home", techName))
                : Loc.F("The enemy carries a crate ({0}) – stop them!", techName),
                (byte)local.Team == team ? MessageKind.Good : MessageKind.Alarm, transform.position);
        }
    }
}
