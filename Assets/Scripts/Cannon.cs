using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.AI;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// A field gun – or, with the <c>Gatling</c> flag, the horse-drawn Gatling
    /// wagon. The field gun lobs shells that smash buildings; the Gatling wagon
    /// fires bursts that grind down *people* and is no use against buildings
    /// (DRAVOLIN.Core.GatlingRules). Limber and horse to drive; it unlimbers to fire
    /// and packs up to move on. It takes the King's orders to hold a place or
    /// to attack a foe, and a crewman can take it and run it himself.
    [RequireComponent(typeof(Unit))]
    public class Cannon : NetworkBehaviour
    {
        public static readonly List<Cannon> All = new List<Cannon>();

        /// Where a crewman stands to operate it, same on every cannon: at the
        /// breech, behind the gun. He lets go four metres out from here.
        public static readonly Vector3 SeatLocal = new Vector3(0f, 0f, -2.75f);

        [Tooltip("The gun itself (carriage, wheels, barrel) – swings round when it unlimbers.")]
        public Transform Gun;
        [Tooltip("The limber with the ammunition box, the horse in front of it.")]
        public Transform Limber;
        [Tooltip("Where the shell leaves the barrel (child of Gun).")]
        public Transform Muzzle;
        public AnimalRig Horse;

        [Tooltip("Wheel transforms that spin while it drives.")]
        public Transform[] Wheels = new Transform[0];

        [Tooltip("Client-only blast look at the impact (the dynamite's).")]
        public GameObject BlastPrefab;

        [Tooltip("The two gunners standing at the gun (looks only; their health is pooled, Core/CrewRules).")]
        public CharacterModel[] CrewMen = new CharacterModel[0];

        [Tooltip("The Gatling wagon – bursts at enemy men instead of shells at buildings (Core/GatlingRules).")]
        public bool Gatling;

        /// How many crewmen stand at it, 0-2, pooled between them: shot down,
        /// the gun only reloads at the surviving crew's pace, and 0 = abandoned
        /// (CrewRules). Server writes, everyone reads.
        public readonly SyncVar<byte> _crewAlive = new SyncVar<byte>((byte)CrewRules.Size);
        int _crewHp = CrewRules.FullHealth;

        /// The avatar ObjectId of the crewman running it, -1 if nobody does.
        public readonly SyncVar<int> _gunner = new SyncVar<int>(-1);
        /// Set when it rides the armored train.
        public readonly SyncVar<bool> _onTrain = new SyncVar<bool>();
        public readonly SyncVar<bool> _crewed = new SyncVar<bool>();

        public readonly SyncVar<byte> _state = new SyncVar<byte>();
        public readonly SyncVar<bool> _moving = new SyncVar<bool>();

        /// <summary>
        /// The server keeps each shell until its landing time and deals damage then. Clients only
        /// draw the flight.
        /// </summary>
        readonly List<(float impactAt, Vector3 land, Unit target)> _shells = new List<(float impactAt, Vector3 land, Unit target)>();

        /// <summary>
        /// 255 matches no real team, so the first UpdateCrewLook always paints the crew.
        /// </summary>
        Team _crewLook = (Team)255;

        Team _claimant;          // server: whose nearby crew is tallying
        Team _lastOwner;         // server: who last gave it up (for the news)
        float _claimSince;
        float _recrewCheckAt;

        PlayerAvatar _gunnerAvatar;   // the crewman running it, null without one
        Vector3 _gunnerAim;
        float _gunnerInputAt;
        float _triggerUntil;          // when the held trigger lets go
        float _tooCloseNoteAt;        // throttle: "too close – aim farther"
        float _gunnerCheckAt;
        Collider _body;               // its box – distances are against this
        int _burstLeft;               // bullets left in the current burst
        float _nextBurstShot;
        int _gunnerPush;              // the crewman's push: -1, 0 or 1

        Unit _unit;
        NavMeshAgent _agent;
        Unit _order;          // a foe the marshal picked out (SiegeWar auto-targets)
        Vector3? _goal;       // a point the marshal sent it to
        float _stateUntil;    // deploying/packing end
        float _nextShot;
        float _repathAt;

        /// SiegeWar: hunt the nearest foe (a building, or men for the Gatling)
        /// when idle.
        [NonSerialized] public bool AutoSiege;

        /// Server: when it leaves with the armored train (0 = never).
        [NonSerialized] public float ServerLeaveAt;

        const float AutoHuntRange = 120f;

        /// Firing range; a crewed gun reaches 25 % farther.
        float Range => (Gatling ? 32f : 45f) * (Crewed ? 1.25f : 1f);
        /// The 8 m dead zone keeps a deployed gun from targeting a house its own
        /// crew is standing beside. The Gatling's is 0 – it only sees *men*.
        float MinRange => Gatling ? 0f : 8f;
        /// Driving speed; the Gatling wagon is a little quicker.
        float Speed => Gatling ? 3.8f : 3.5f;
        /// Time to unlimber or to pack up.
        float DeploySeconds => Gatling ? 2f : 3f;
        bool InRange(float d) => d >= MinRange && d <= Range;

        public Team Team => _unit != null ? _unit.Team : Team.None;
        public bool Alive => _unit != null && _unit.Alive;
        public CannonState State => (CannonState)_state.Value;

        public int CrewAlive => _crewAlive.Value;
        public Vector3 SeatPosition => transform.TransformPoint(SeatLocal);
        public bool Operated => _gunner.Value >= 0;
        public bool OnTrain => _onTrain.Value;
        public bool Crewed => _crewed.Value;

        public static int CountFor(Team team) => CountFor(team, false);

        /// Living guns of a team: field guns, or Gatling wagons.
        public static int CountFor(Team team, bool gatling)
        {
            int n = 0;
            foreach (Cannon c in All)
                if (c != null && c.Alive && c.Team == team && c.Gatling == gatling) n++;
            return n;
        }

        /// The gun a crewman runs, or null.
        public static Cannon OperatedBy(int avatarId)
        {
            if (avatarId < 0) return null;
            foreach (Cannon c in All)
                if (c != null && c._gunner.Value == avatarId) return c;
            return null;
        }

        internal static void ResetStatics() => All.Clear();

        public override void Awake()
        {
            _unit = GetComponent<Unit>();
            _agent = GetComponent<NavMeshAgent>();
            _body = GetComponent<Collider>();
            _unit.BulletShare = 0.5f;   // shooting it is the long way round
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
            // The ring is its own object, not a child of the gun, so it has to be destroyed here.
            if (_ring != null) Destroy(_ring.gameObject);
            // The handler is on a static event and must be removed, or it would keep firing for a
            // despawned gun.
            Unit.ServerHit -= OnServerHit;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // A dead gun lets its crewman go and drops the shells still in flight, so they never
            // land. It despawns after 0.35 s.
            _unit.ServerDied += _ => { ServerReleaseGunner(null); if (_agent != null && _agent.enabled) _agent.ResetPath(); _shells.Clear(); _unit.ServerDespawnSoon(0.35f); };

            // Two people to shoot down, and either one alive keeps it
            // working – pooling lives in Core/CrewRules.
            _crewHp = CrewRules.FullHealth;
            _crewAlive.Value = (byte)CrewRules.Size;
            _unit.ServerAbsorb = amount =>
            {
                // Armored guns (the train's turret) have no crew to gun down.
                if (_crewHp <= 0 || _onTrain.Value) return amount;
                // While the crew lives, every absorbed hit goes to the crew at double the amount
                // and the gun's own body takes none. A hit of 10 costs 20 crew health.
                ServerHurtCrew(Mathf.RoundToInt(amount / Mathf.Max(0.1f, 0.5f)));
                return 0;
            };

            // Explosions that hit the gun hurt the crew as well.
            Unit.ServerHit += OnServerHit;
        }

        void OnServerHit(Unit.HitInfo h)
        {
            // Only explosive hits on this gun reach the crew here. A gun on the train is exempt.
            if (h.Victim != _unit || !h.Explosive || _onTrain.Value) return;
            ServerHurtCrew(h.Amount);
        }

        void ServerHurtCrew(int amount)
        {
            if (_crewHp <= 0 || amount <= 0) return;
            _crewHp = Mathf.Max(0, _crewHp - amount);
            int alive = CrewRules.Alive(_crewHp);
            // The synced value is written only when it changes.
            if (_crewAlive.Value != alive) _crewAlive.Value = (byte)alive;
            if (alive > 0) return;

            // Abandoned: the gun stops firing and driving; it stands where the
            // crew fell, and whoever walks up to it for CrewRules's scan gets
            // it back.
            ServerReleaseGunner("The crew fell – the gun stands abandoned");
            Team owner = Team;
            _lastOwner = owner;
            var ms = MatchState.Instance;
            if (ms != null && (owner == Team.Blue || owner == Team.Red))
                ms.ServerToast(owner, "A gun lost its crew – it stands abandoned; men who reach it man it");
            _order = null; _goal = null; _burstLeft = 0; StopDriving();
            // An abandoned gun belongs to no team until someone reclaims it.
            _unit.ServerSetTeam(Team.None);
            _claimant = Team.None;
        }

        void ServerRecrewTick()
        {
            int blue = 0, red = 0;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u == _unit) continue;
                if (u.Kind != UnitKind.Peasant && u.Kind != UnitKind.King && u.Kind != UnitKind.Guard) continue;
                // Only peasants, kings and guards within 4 m of the gun's body count toward a
                // claim.
                if (BodyDistance(u.transform.position) > 4f) continue;
                if (u.Team == Team.Blue) blue++; else if (u.Team == Team.Red) red++;
            }
            Team claim = CrewRules.Claimant(red, blue);
            if (claim != _claimant) { _claimant = claim; _claimSince = Time.time; }
            // The same claimant must hold for 3 s. Any change in who claims restarts the clock.
            if (claim == Team.None || Time.time - _claimSince < 3f) return;

            var ms = MatchState.Instance;
            _unit.ServerSetTeam(claim);
            _crewHp = CrewRules.FullHealth;
            _crewAlive.Value = (byte)CrewRules.Size;
            _claimant = Team.None;
            // A reclaimed gun waits at least 1 s before its first shot.
            _nextShot = Time.time + 1f;
            if (ms != null)
            {
                ms.ServerToast(claim, "Our men manned an abandoned gun");
                if ((_lastOwner == Team.Blue || _lastOwner == Team.Red) && _lastOwner != claim)
                    ms.ServerToast(_lastOwner, "The enemy manned one of our abandoned guns");
            }
            _lastOwner = claim;
            Debug.Log($"[DRAVOLIN] {claim} manned an abandoned {(Gatling ? "Gatling" : "field gun")}.");
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the server drives the gun, so a client keeps its agent off.
            if (!IsServerInitialized && _agent != null) _agent.enabled = false;
        }

        // ---------------------------------------------------- King's orders -

        /// The marshal's HOLD: come here and stay. Server only. A crewman at
        /// the gun lets go.
        public void ServerMoveTo(Vector3 point)
        {
            ServerReleaseGunner("The marshal moves the gun – you let go");
            _order = null;
            _goal = GameMap.OnNav(point, 6f);
            // A deployed or deploying gun packs up first. When packing ends, the tick drives it to
            // the goal.
            if (State == CannonState.Deployed || State == CannonState.Deploying) BeginPacking();
            else if (State == CannonState.Travel) Drive(_goal.Value);
        }

        /// The marshal's ATTACK: keep within range of a foe and shoot it down.
        public void ServerAttack(Unit target)
        {
            if (target == null || !target.Alive || !Factions.AreHostile(Team, target.Team)) return;
            ServerReleaseGunner("The marshal moves the gun – you let go");
            _order = target;
            _goal = null;
            float d = Flat(target.transform.position);
            if (State == CannonState.Deployed || State == CannonState.Deploying)
            {
                // A target still in range needs no move, so the gun stays deployed.
                if (!InRange(d)) BeginPacking();
            }
            else if (State == CannonState.Travel)
            {
                if (InRange(d)) { StopDriving(); BeginDeploying(); }
                else Drive(ApproachPoint(target));
            }
        }

        void BeginDeploying()
        {
            StopDriving();
            _state.Value = (byte)CannonState.Deploying;
            _stateUntil = Time.time + DeploySeconds;
        }

        void BeginPacking()
        {
            _burstLeft = 0;   // no shooting off a gun that is packing up
            _state.Value = (byte)CannonState.Packing;
            _stateUntil = Time.time + DeploySeconds;
        }

        /// A standing point just inside the firing range, on the navmesh.
        Vector3 ApproachPoint(Unit target)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            float d = to.magnitude;
            float standoff = Range * 0.8f;
            // The gun stops at 80 % of its range. If it is already that close, or on top of the
            // target, it stays where it is. With a 45 m range and a target 60 m away, it drives 24
            // m and stands 36 m off.
            if (d <= standoff || d < 0.01f) return GameMap.OnNav(transform.position, 6f);
            return GameMap.OnNav(transform.position + to / d * (d - standoff), 6f);
        }

        void Drive(Vector3 point)
        {
            if (_agent == null || !_unit.Alive) return;
            if (!_agent.enabled) _agent.enabled = true;
            // An agent off the navmesh cannot take a destination, so it is warped onto the nearest
            // navmesh point first.
            if (!_agent.isOnNavMesh) _agent.Warp(GameMap.OnNav(transform.position, 6f));
            // Barbed wire is sampled only when a drive starts or restarts, not every frame.
            _agent.speed = Speed * BarbedWire.SpeedMulAt(transform.position, _unit.Team);   // slowed in barbed wire
            _agent.stoppingDistance = 0.8f;
            _agent.isStopped = false;
            _agent.SetDestination(point);
        }

        void StopDriving()
        {
            if (_agent != null && _agent.enabled)
            {
                if (_agent.isOnNavMesh) _agent.ResetPath();
                // The agent stays off whenever the gun isn't driving. Drive turns it back on.
                _agent.enabled = false;
            }
            if (_moving.Value) _moving.Value = false;
        }

        /// <summary>
        /// No agent, or a disabled one, counts as arrived.
        /// </summary>
        bool Arrived => _agent == null || !_agent.enabled ||
                        (!_agent.pathPending && (!_agent.hasPath ||
                         _agent.remainingDistance <= _agent.stoppingDistance + 0.3f));

        // ----------------------------------------------------------- server -

        void Update()
        {
            // Server logic runs only while the gun is alive. Looks update on every peer.
            if (IsServerInitialized && _unit.Alive) ServerTick();
            UpdateLook();
        }

        void ServerTick()
        {
            // Leaving with the train despawns the gun outright. The leave time is cleared first so
            // this runs once.
            if (ServerLeaveAt > 0f && Time.time >= ServerLeaveAt)
            {
                ServerLeaveAt = 0f;
                var ms = MatchState.Instance;
                if (ms != null) ms.ServerToast(Team, "The armored train steams off");
                Despawn();
                return;
            }

            // Shells already in flight still land after the crew falls.
            LandShells();

            // Out of crew (a gun on the train never is): it stands still and
            // does nothing; men coming near settle who mans it (ServerRecrewTick).
            if (_crewAlive.Value == 0 && !_onTrain.Value)
            {
                if (_crewed.Value) _crewed.Value = false;
                if (Time.time >= _recrewCheckAt)
                {
                    // An abandoned gun scans for claimants twice a second.
                    _recrewCheckAt = Time.time + 0.5f;
                    ServerRecrewTick();
                }
                return;
            }

            if (Time.time >= _gunnerCheckAt)
            {
                _gunnerCheckAt = Time.time + 0.25f;
                ServerCheckGunner();
            }

            // A dead or shielded order is dropped, so the gun falls back to its own targeting.
            if (_order != null && (!_order.Alive || _order.Shielded)) _order = null;

        switch (State)
        {
                case CannonState.Travel:
                    bool driving = _agent != null && _agent.enabled && _agent.hasPath && !_agent.isStopped &&
                                   _agent.remainingDistance > _agent.stoppingDistance + 0.2f;
                    if (_moving.Value != driving) _moving.Value = driving;

                    if (_order != null)
                    {
                        if (InRange(Flat(_order.transform.position))) BeginDeploying();
                        else if (Time.time >= _repathAt) { _repathAt = Time.time + 1f; Drive(ApproachPoint(_order)); }
                    }
                    else if (_goal != null && Arrived)
                    {
                        _goal = null;
                        BeginDeploying();
                    }
                    else if (_goal == null && Arrived && AutoSiege && Time.time >= _repathAt)
                    {
                        // SiegeWar: go after the nearest foe.
                        _repathAt = Time.time + 3f;
                        Unit prey = Gatling ? NearestEnemyPerson(AutoHuntRange) : NearestEnemyBuilding(float.MaxValue);
                        if (prey != null) ServerAttack(prey);
                    }
                    break;

                case CannonState.Deploying:
                    // A freshly deployed gun waits at least 0.5 s before its first shot.
                    if (Time.time >= _stateUntil) { _state.Value = (byte)CannonState.Deployed; _nextShot = Mathf.Max(_nextShot, Time.time + 0.5f); }
                    break;

                case CannonState.Packing:
                    if (Time.time >= _stateUntil)
                    {
                        _state.Value = (byte)CannonState.Travel;
                        // After packing, the gun drives toward its order, else toward its goal.
                        // With neither it stays packed.
                        if (_order != null) Drive(ApproachPoint(_order));
                        else if (_goal.HasValue) Drive(_goal.Value);
                    }
                    break;

                case CannonState.Deployed:
                    DeployedTick();
                    break;
            }
        }

        void DeployedTick()
        {
            // A crewman at the gun lays and fires it himself.
            if (_gunnerAvatar != null) { GunnerTick(); return; }

            // An ordered target out of range makes the gun pack up and chase it.
            if (_order != null && !InRange(Flat(_order.transform.position))) { BeginPacking(); return; }

            Unit target = _order != null ? _order : (Gatling ? NearestEnemyPerson(Range) : NearestEnemyBuilding(Range));
            if (target == null)
            {
                _burstLeft = 0;
                // SiegeWar: nothing in range – pack up and go after the
                // nearest foe.
                if (AutoSiege && Time.time >= _repathAt)
                {
                    _repathAt = Time.time + 3f;
                    Unit prey = Gatling ? NearestEnemyPerson(AutoHuntRange) : NearestEnemyBuilding(float.MaxValue);
                    if (prey != null) { _order = prey; BeginPacking(); }
                }
                return;
            }

            // Lay the gun; the Gatling wagon traverses quicker.
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f) return;
            Quaternion want = Quaternion.LookRotation(to.normalized, Vector3.up);
            // The whole gun turns, 60°/s for the field gun and 140°/s for the Gatling.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, (Gatling ? 140f : 60f) * Time.deltaTime);
            // The field gun fires within 6 degrees of the target, the Gatling
            // wagon starts a burst within 10 – and a begun burst runs on.
            if (Gatling) GatlingTick(target, Quaternion.Angle(transform.rotation, want) <= 10f);
            else if (Time.time >= _nextShot && Quaternion.Angle(transform.rotation, want) <= 6f) Fire(target);
        }

        // The Gatling's standing fire: a burst of ten bullets a tenth of a
        // second apart, each hitting by the range's odds, then 2.5 s to pull
        // the trigger again.
        void GatlingTick(Unit target, bool onTarget)
        {
            if (_burstLeft <= 0)
            {
                if (!onTarget || Time.time < _nextShot) return;
                _burstLeft = 10;
                _nextBurstShot = Time.time;
                Vector3 muzzle = Muzzle != null ? Muzzle.position : transform.position + Vector3.up * 1.3f;
                MatchState.Instance?.ServerShotReveal(_unit);   // old hands hear the racket
                RpcBurst(muzzle, target.transform.position + Vector3.up * 1.1f, (byte)Team);
            }

            // The loop catches up on several bullets in a slow frame. Adding 0.1 to the schedule
            // keeps the cadence exact.
            while (_burstLeft > 0 && Time.time >= _nextBurstShot)
            {
                _burstLeft--;
                _nextBurstShot += 0.1f;
                // A target that dies or gets shielded mid-burst still uses up the remaining
                // bullets, but takes no hits.
                if (target != null && target.Alive && !target.Shielded && UnityEngine.Random.value < GatlingRules.HitChance(Flat(target.transform.position)))
                    target.ServerDamage(9, _unit);
            }

            // The wait is 2.5 s, or 1.5 s crewed, times the crew reload multiplier.
            if (_burstLeft <= 0) _nextShot = Time.time + 2.5f * (Crewed ? 0.6f : 1f) * ReloadMul;
        }

        // ------------------------------------------------- the crew at the gun -

        /// Ground distance from a point to the gun's body (to its centre when
        /// it has no collider).
        public float BodyDistance(Vector3 p)
        {
            if (_body == null || !_body.enabled)
            {
                Vector3 d = p - transform.position;
                d.y = 0f;
                return d.magnitude;
            }
            // The closest point is taken at the body's centre height and then moved to p's height,
            // so only ground distance counts.
            Vector3 closest = _body.ClosestPoint(new Vector3(p.x, _body.bounds.center.y, p.z));
            closest.y = p.y;
            return Vector3.Distance(p, closest);
        }

        /// Whether a player may take the gun (CrewRules decides); slack lets
        /// him stand a little farther off.
        public GunTake TakeCheck(PlayerAvatar p, float slack = 0f)
        {
            Unit u = p != null ? p.Unit : null;
            bool able = p != null && u != null && u.Alive && p.Role == Role.Gunslinger;
            bool busy = p != null && (p.Mounted || p.DrivenCoach != null);
            bool takenByOther = Operated && (p == null || _gunner.Value != p.ObjectId);
            Team team = p != null ? p.Team : Team.None;
            // Slack is subtracted, so a positive slack lets the player stand farther off.
            float distance = p != null ? BodyDistance(p.transform.position) - slack : float.MaxValue;
            return CrewRules.CanTake(able, busy, Alive, OnTrain, Team, team, takenByOther, distance);
        }

        /// A crewman takes the gun: it drops its orders, unlimbers if packed
        /// and answers to him alone.
        public bool ServerTakeGun(PlayerAvatar p, out string why)
        {
            // Taking the gun allows 0.6 m of slack over the plain check.
            GunTake take = TakeCheck(p, 0.6f);
            why = CrewRules.MessageOf(take);
            if (take != GunTake.Ok) return false;
            why = null;
            _gunnerAvatar = p;
            _gunner.Value = p.ObjectId;
            _crewed.Value = true;
            _order = null;
            _goal = null;
            _burstLeft = 0;
            _gunnerAim = transform.position + transform.forward * 20f;
            _gunnerInputAt = Time.time;
            _triggerUntil = 0f;
            // Taking a packed or packing gun unlimbers it.
            if (State == CannonState.Travel || State == CannonState.Packing) BeginDeploying();
            Debug.Log($"[DRAVOLIN] {p.DisplayName} took the {(Gatling ? "Gatling" : "field gun")}.");
            return true;
        }

        /// The crewman lets go; the note, if any, tells him why.
        public void ServerReleaseGunner(string note)
        {
            // With no crewman there is nothing to release, and no note is sent.
            if (_gunner.Value < 0 && _gunnerAvatar == null) return;
            PlayerAvatar was = _gunnerAvatar;
            _gunner.Value = -1;
            _gunnerAvatar = null;
            _triggerUntil = 0f;
            _burstLeft = 0;
            if (_crewed.Value) _crewed.Value = false;
            if (was != null && note != null) was.ServerGunNote(note);
        }

        public void ServerGunnerInput(int avatarId, Vector3 aim, bool held) => ServerGunnerInput(avatarId, aim, held, 0);

        /// The crewman's aim, trigger and push; ignored from anyone else and
        /// for an aim more than 400 m off.
        public void ServerGunnerInput(int avatarId, Vector3 aim, bool held, int push)
        {
            if (avatarId != _gunner.Value || _gunnerAvatar == null) return;
            // An aim more than 400 m from the gun is ignored.
            if ((aim - transform.position).sqrMagnitude > 400f * 400f) return;
            _gunnerAim = aim;
            _gunnerInputAt = Time.time;
            _gunnerPush = Mathf.Clamp(push, -1, 1);
            if (held)
            {
                // For the Gatling, a held trigger lasts 0.3 s and must be renewed by input. For
                // the field gun it lasts 2 s, so one press fires once the gun is laid.
                _triggerUntil = Time.time + (Gatling ? 0.3f : 2f);
                return;
            }
            // Letting go stops the Gatling at once. The field gun's latch runs on.
            if (Gatling) _triggerUntil = 0f;
        }

        public void ServerSetOnTrain() => _onTrain.Value = true;

        // Keeps the crewman honest: alive, a peasant of the gun's team, on foot
        // and within 4 m of the seat – or he lets go.
        void ServerCheckGunner()
        {
            if (_gunner.Value < 0 && _gunnerAvatar == null)
            {
                if (_crewed.Value) _crewed.Value = false;
                return;
            }
            PlayerAvatar g = _gunnerAvatar;
            // A crewman who is gone, dead, in the wrong role or on the other team is released
            // silently.
            if (g == null || !g.IsSpawned || g.Dead || g.Role != Role.Gunslinger || g.Team != Team)
            {
                ServerReleaseGunner(null);
                return;
            }
            // On a horse or driving a coach, he lets go.
            if (g.Mounted || g.DrivenCoach != null)
            {
                ServerReleaseGunner(null);
                return;
            }
            Vector3 d = g.transform.position - SeatPosition;
            d.y = 0f;
            if (d.magnitude > 4f)
            {
                ServerReleaseGunner("You left the gun");
                return;
            }
            if (!_crewed.Value) _crewed.Value = true;
        }

        // The crewman pushes the laid gun along its facing: clipped to the
        // navmesh and kept inside the play zone. True while he pushes.
        bool PushTick(bool fresh)
        {
            int push = fresh ? _gunnerPush : 0;
            float move = CrewRules.PushStep(Gatling, push, Time.deltaTime) * BarbedWire.SpeedMulAt(transform.position, _unit.Team);
            if (Mathf.Abs(move) < 0.00001f)
            {
                if (_moving.Value) _moving.Value = false;
                return false;
            }
            Vector3 from = transform.position;
            Vector3 ahead = transform.forward; ahead.y = 0f;
            NavMeshHit hit;
            // The push moves the gun only if a navmesh point lies within 1.2 m, a straight navmesh
            // line reaches it, and it is inside the play zone.
            bool ok = NavMesh.SamplePosition(from + ahead.normalized * move, out hit, 1.2f, NavMesh.AllAreas) &&
                      !NavMesh.Raycast(from, hit.position, out _, NavMesh.AllAreas) &&
                      PlayZone.DistanceToEdge(hit.position.x, hit.position.z) >= 0f;
            if (ok)
                transform.position = new Vector3(hit.position.x, GameMap.GroundY(hit.position.x, hit.position.z), hit.position.z);
            if (_moving.Value != ok) _moving.Value = ok;
            // This returns true even when the move was blocked, so a pushing crewman can never
            // fire.
            return true;
        }

        void GunnerTick()
        {
            // Lay the gun toward the crewman's aim.
            Vector3 to = _gunnerAim - transform.position;
            to.y = 0f;
            // An aim within 0.5 m of the gun leaves it as it is.
            if (to.sqrMagnitude < 0.25f) return;   // resting on the gun
            Quaternion want = Quaternion.LookRotation(to.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, CrewRules.TraverseDegrees(Gatling) * Time.deltaTime);
            bool onTarget = Quaternion.Angle(transform.rotation, want) <= CrewRules.AimTolerance(Gatling);

            bool crewmanHere = Time.time - _gunnerInputAt <= 0.6f;   // between quarter-second samples
            // Pushing the gun stops any burst, and no shot goes off.
            if (PushTick(crewmanHere)) { _burstLeft = 0; return; }

            // The field gun's latch can fire even after input stops. The Gatling needs fresh
            // input.
            bool wanted = Time.time < _triggerUntil && (crewmanHere || !Gatling);
            if (Gatling)
            {
                GunnerBurstTick(wanted && onTarget);
                return;
            }

            if (!wanted || !onTarget || Time.time < _nextShot) return;

            float toCursor = to.magnitude;
            float shell = CrewRules.ShellDistance(toCursor, MinRange, Range);
            if (shell < 0f)   // the dead zone: a round that short would drop on the feet
            {
                _triggerUntil = 0f;
                if (Time.time >= _tooCloseNoteAt)
                {
                    _tooCloseNoteAt = Time.time + 2f;
                    _gunnerAvatar.ServerGunNote("Too close for the field gun – aim farther");
                }
                return;
            }

            // Clearing the latch means one press fires one shell.
            _triggerUntil = 0f;
            // The shell lands on the aim line at the distance the rules give
            // it (DRAVOLIN.Core.CrewRules.ShellDistance).
            Vector3 point = transform.position + to / toCursor * shell;
            // The landing point keeps the aim's height. Fire snaps it to the ground after scatter.
            point.y = _gunnerAim.y;
            Fire(point, TargetAt(point));
        }

        /// What a shell landing at the point strikes: a foe building, gate or
        /// wagon first, else the first foe found there.
        Unit TargetAt(Vector3 point)
        {
            Unit structure = null, person = null;
            // Within 1.8 m of the landing, a building, gate or wagon wins over the first foe
            // found.
            foreach (Collider col in Physics.OverlapSphere(point, 1.8000001f, ~0, QueryTriggerInteraction.Ignore))
            {
                Unit hit = col.GetComponentInParent<Unit>();
                if (hit == null || hit == _unit || !hit.Alive || hit.Shielded) continue;
                if (!Factions.AreHostile(Team, hit.Team) && !hit.AnyoneCanHit) continue;
                if (hit.Kind == UnitKind.Building || hit.Kind == UnitKind.Gate || hit.Kind == UnitKind.Wagon) { structure = hit; break; }
                if (person == null) person = hit;
            }
            return structure != null ? structure : person;
        }

        /// The Gatling under a crewman: bursts of ten along his aim line, a
        /// tenth of a second apart, then 1.5 s to fire again.
        void GunnerBurstTick(bool fire)
        {
            Vector3 from = Muzzle != null ? Muzzle.position : transform.position + Vector3.up * 1.3f;

            if (_burstLeft <= 0)
            {
                if (!fire || Time.time < _nextShot) return;
                _burstLeft = 10;
                _nextBurstShot = Time.time;
                MatchState.Instance?.ServerShotReveal(_unit);   // old hands hear the racket
                RpcBurst(from, _gunnerAim, (byte)Team);   // the gunner's aim point
            }

            while (_burstLeft > 0 && Time.time >= _nextBurstShot)
            {
                _burstLeft--;
                _nextBurstShot += 0.1f;
                GunnerBullet(from);
            }

            // A gunner's Gatling waits 1.5 s times the crew reload multiplier.
            if (_burstLeft <= 0) _nextShot = Time.time + 1.5f * ReloadMul;
        }

        /// One bullet along the aim line with a little spread: the first thing
        /// it meets stops it, the gun and the crewman himself aside; only foe
        /// men take harm.
        void GunnerBullet(Vector3 from)
        {
            Vector3 dir = _gunnerAim - from;
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();

            // The spread is a cone of about 1.5°, close to 0.026 sideways per metre.
            float spread = Mathf.Tan(1.5f * Mathf.Deg2Rad);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // An aim straight up or down gives no sideways axis, so world right is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side = side.normalized;
            Vector3 up = Vector3.Cross(dir, side);
            Vector2 c = UnityEngine.Random.insideUnitCircle * spread;
            dir = (dir + side * c.x + up * c.y).normalized;

            Unit self = _gunnerAvatar != null ? _gunnerAvatar.Unit : null;
            RaycastHit[] hits = Physics.RaycastAll(from, dir, Range, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                Unit u = h.collider.GetComponentInParent<Unit>();
                if (u == _unit || u != null && u == self) continue;   // the ignore list
                if (u != null && !u.Alive) continue;
                // A hit on anything that is not a unit stops the bullet.
                if (u == null) return;   // prop or terrain: blocks
                if ((u.Kind == UnitKind.Peasant || u.Kind == UnitKind.King || u.Kind == UnitKind.Guard || u.Kind == UnitKind.Bandit)
                    && !u.Shielded && Factions.AreHostile(Team, u.Team))
                    u.ServerDamage(9, _unit);
                // The first living unit stops the bullet even when it is not hostile.
                return;   // stopped, hostile or not
            }
        }

        Unit NearestEnemyPerson(float range)
        {
            Unit best = null;
            // The best distance starts at the range, so nothing beyond it is picked.
            float bestD = range;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Shielded || !Factions.AreHostile(Team, u.Team)) continue;
                if (u.Kind != UnitKind.Peasant && u.Kind != UnitKind.King && u.Kind != UnitKind.Guard && u.Kind != UnitKind.Bandit) continue;
                // Measured on the ground from the gun.
                float d = Flat(u.transform.position);
                if (d > bestD) continue;
                bestD = d; best = u;
            }
            return best;
        }

        /// Clients: the burst's tracers and sound, and a ping on the minimap.
        [ObserversRpc]
        void RpcBurst(Vector3 from, Vector3 at, byte team)
        {
            if (Application.isBatchMode) return;
            PlayerAvatar local = PlayerAvatar.Local;
            if (local != null)
                Minimap.Ping(from, (byte)local.Team == team ? Minimap.NewsBrass : Minimap.AlarmRed, false, 1.5f);
            StartCoroutine(BurstLook(from, at));
        }

        IEnumerator BurstLook(Vector3 from, Vector3 at)
        {
            bool recorded = Sfx.PlayGatlingBurst(this, from, 1f);
            for (int i = 0; i < 10; i++)
            {
                Vector3 scatter = UnityEngine.Random.insideUnitSphere * 0.8f;
                ImpactFx.Tracer(from, at + scatter);
                if (!recorded) Sfx.PlayAt(Sfx.Gunshot, from, 0.55f, 0.12f);
                if (Gun != null) _recoilUntil = Time.time + 0.08f;
                yield return new WaitForSeconds(0.1f);
            }
        }

        Unit NearestEnemyBuilding(float range)
        {
            Unit best = null;
            float bestD = range;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Shielded || !Factions.AreHostile(Team, u.Team)) continue;
                if (u.Kind != UnitKind.Building && u.Kind != UnitKind.Gate && u.Kind != UnitKind.Wagon) continue;
                // Only Blue and Red buildings count.
                if (u.Team != Team.Blue && u.Team != Team.Red) continue;   // only the two sides' buildings
                float d = Flat(u.transform.position);
                // Buildings inside the dead zone are skipped.
                if (d < MinRange || d > bestD) continue;
                bestD = d; best = u;
            }
            return best;
        }

        /// <summary>
        /// A gun on the train always reloads at full pace, whatever its crew count.
        /// </summary>
        float ReloadMul => _onTrain.Value ? 1f : CrewRules.ReloadMul(_crewAlive.Value);

        void Fire(Unit target) => Fire(target.transform.position, target);

        void Fire(Vector3 aim, Unit target)
        {
            // The field gun waits 8 s, or 4.8 s crewed, times the crew reload multiplier.
            _nextShot = Time.time + 8f * (Crewed ? 0.6f : 1f) * ReloadMul;   // a crewed gun reloads quicker
            Vector3 muzzle = Muzzle != null ? Muzzle.position : transform.position + Vector3.up * 1.4f;
            // The landing scatters up to 1.2 m from the aim before it is snapped to the ground.
            Vector2 c = UnityEngine.Random.insideUnitCircle * 1.2f;
            Vector3 land = GameMap.OnGround(aim + new Vector3(c.x, 0f, c.y));
            // Flight time follows the ground distance to the scattered landing.
            float flight = CannonRules.FlightSeconds(Flat(land));
            _shells.Add((Time.time + flight, land, target));

            MatchState.Instance?.ServerShotReveal(_unit);   // old hands hear the report
            RpcFire(muzzle, land, flight, (byte)Team);
        }

        void LandShells()
        {
            // Walking backward keeps indices valid across RemoveAt.
            for (int i = _shells.Count - 1; i >= 0; i--)
            {
                var s = _shells[i];
                if (Time.time < s.impactAt) continue;
                _shells.RemoveAt(i);
                Impact(s.land, s.target);
            }
        }

        // On landing: the struck target takes the full blow (120 for a
        // building, gate or wagon, 30 for anything else); foes around take
        // splash, buildings only where anyone may hit them.
        void Impact(Vector3 point, Unit target)
        {
            Team team = Team;

            if (target != null && target.Alive && !target.Shielded)
            {
                bool big = target.Kind == UnitKind.Building || target.Kind == UnitKind.Gate || target.Kind == UnitKind.Wagon;
                target.ServerExplosiveDamage(big ? 120 : 30, _unit, team);
            }

            // Damage can kill units and change Unit.All, so a copy is walked.
            foreach (Unit u in new System.Collections.Generic.List<Unit>(Unit.All))
            {
                if (u == null || u == target || !u.Alive) continue;
                if (!Factions.AreHostile(team, u.Team) && !u.AnyoneCanHit) continue;
                // Buildings, gates and wagons take splash only when anyone may hit them.
                if ((u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate || u.Kind == UnitKind.Wagon) && !u.AnyoneCanHit) continue;
                Vector3 to = u.transform.position - point;
                to.y = 0f;
                int dmg = CannonRules.SplashDamage(to.magnitude);
                if (dmg > 0) u.ServerExplosiveDamage(dmg, _unit, team);
            }

            // The field gun's shell also blasts the town around the point.
            if (!Gatling)
                TownRuins.ServerBlast(point, 4f, 120);
        }

        float Flat(Vector3 p) { Vector3 d = p - transform.position; d.y = 0f; return d.magnitude; }

        /// Clients: the report, a ping on the minimap, the recoil and the
        /// shell's flight.
        [ObserversRpc]
        void RpcFire(Vector3 from, Vector3 land, float flight, byte team)
        {
            if (Application.isBatchMode) return;
            Sfx.PlayCannonShot(from);
            PlayerAvatar local = PlayerAvatar.Local;
            if (local != null)
                Minimap.Ping(from, (byte)local.Team == team ? Minimap.NewsBrass : Minimap.AlarmRed, false, 2f);
            if (Gun != null) _recoilUntil = Time.time + 0.35f;
            StartCoroutine(FlyShell(from, land, flight));
        }

        IEnumerator FlyShell(Vector3 from, Vector3 land, float flight)
        {
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(ball.GetComponent<Collider>());
            ball.transform.localScale = Vector3.one * 0.28f;
            var r = ball.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = ShellMaterial;

            if (BlastPrefab != null)
            {
                GameObject flash = Instantiate(BlastPrefab, from, Quaternion.identity);
                flash.transform.localScale = Vector3.one * 0.35f;
                flash.SetActive(true);
                Destroy(flash, 3f);
            }

            // The flight plays over the server's interval and ends on the
            // landing point it sent, so every client agrees.
            float t = 0f;
            // The arc height is based on ground distance only.
            float dist = new Vector2(land.x - from.x, land.z - from.z).magnitude;
            while (t < flight)
            {
                t += Time.deltaTime;
                float a = Mathf.Clamp01(t / flight);
                ball.transform.position = Vector3.Lerp(from, land, a) + Vector3.up * CannonRules.ArcHeight(dist, a);
                yield return null;
            }
            Destroy(ball);
            Sfx.PlayCannonImpact(land);

            if (BlastPrefab != null)
            {
                GameObject boom = Instantiate(BlastPrefab, land, Quaternion.identity);
                boom.SetActive(true);
                Destroy(boom, 5f);
            }
        }

        static Material _shellMat;
        static Material ShellMaterial
        {
            get
            {
                // All shells share one material, made on first use.
                if (_shellMat != null) return _shellMat;
                _shellMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                _shellMat.SetColor("_BaseColor", new Color(0.12f, 0.12f, 0.13f));
                return _shellMat;
            }
        }

        void UpdateCrewLook()
        {
            // What's left standing: two by default, per _crewAlive (server-fed);
            // the train's guns show no crew.
            int standing = _onTrain.Value ? 0 : _crewAlive.Value;
            for (int i = 0; i < CrewMen.Length; i++)
            {
                CharacterModel m = CrewMen[i];
                if (m == null) continue;
                // The first crew models are shown, as many as are alive. None show on a dead gun.
                bool show = i < standing && _unit.Alive;
                if (m.gameObject.activeSelf != show) m.gameObject.SetActive(show);
            }
            // Models are repainted only when the team changes.
            if (_crewLook == Team) return;
            _crewLook = Team;
            for (int i = 0; i < CrewMen.Length; i++)
                if (CrewMen[i] != null) CrewMen[i].SetTeam(Team, i);
        }

        // ------------------------------------------------------------- looks -

        // The gun's and the limber's resting places, read on the first look.
        Vector3 _gunRest, _limberRest;
        bool _restKnown;
        float _deploy01;       // 0 limbered, 1 unlimbered
        float _recoilUntil;
        LineRenderer _ring;

        void UpdateLook()
        {
            UpdateCrewLook();
            if (Gun == null || Limber == null) return;
            if (!_restKnown)
            {
                // The rest poses are read once, so they must be the authored limbered layout.
                _restKnown = true;
                _gunRest = Gun.localPosition;
                _limberRest = Limber.localPosition;
            }

            // Unlimbering swings the gun round and draws the limber off behind it.
            float want = State == CannonState.Deployed || State == CannonState.Deploying ? 1f : 0f;
            // The swing takes DeploySeconds in either direction.
            _deploy01 = Mathf.MoveTowards(_deploy01, want, Time.deltaTime / DeploySeconds);
            float k = Mathf.SmoothStep(0f, 1f, _deploy01);
            Gun.localRotation = Quaternion.Euler(0f, Mathf.Lerp(180f, 0f, k), 0f);
            // The kick follows a sine over a 0.35 s window. A shell peaks at 0.35 m back. A
            // Gatling tracer's 0.08 s recoil peaks near 0.23 m.
            float kick = Time.time < _recoilUntil ? Mathf.Sin((_recoilUntil - Time.time) / 0.35f * Mathf.PI) * 0.35f : 0f;
            Gun.localPosition = _gunRest + Vector3.back * kick;
            // Unlimbered, the limber stands 1.6 m to the side with its z mirrored and 2.5 m
            // farther back.
            Limber.localPosition = Vector3.Lerp(_limberRest, new Vector3(_limberRest.x + 1.6f, _limberRest.y, -_limberRest.z - 2.5f), k);
            Limber.localRotation = Quaternion.Euler(0f, Mathf.Lerp(0f, 180f, k), 0f);

            bool moving = _moving.Value;
            if (Horse != null)
            {
                Horse.RunSpeed = 9f;
                // The horse moves while the gun drives and during a swing.
                Horse.Speed = moving || (_deploy01 > 0.02f && _deploy01 < 0.98f) ? Speed : 0f;
            }
            if (moving)
            {
                // The spin assumes wheels of 0.55 m radius. At 3.5 m/s that is about 365°/s.
                float spin = Speed / 0.55f * Mathf.Rad2Deg * Time.deltaTime;
                foreach (Transform w in Wheels)
                    if (w != null) w.Rotate(spin, 0f, 0f, Space.Self);
            }

            UpdateRing();
        }

        void UpdateRing()
        {
            PlayerAvatar local = PlayerAvatar.Local;
            KingCommand king = local != null ? local.GetComponent<KingCommand>() : null;
            // The ring shows only to the local, non-descended king of this gun's team while he has
            // it selected.
            if (king == null || king.Descended || !_unit.Alive || local.Team != Team || !IsSelected(king))
            {
                if (_ring != null) _ring.enabled = false;
                return;
            }
            if (_ring == null)
            {
                var go = new GameObject("CannonRange");
                _ring = go.AddComponent<LineRenderer>();
                _ring.useWorldSpace = true;
                _ring.loop = true;
                _ring.widthMultiplier = 0.35f;
                _ring.positionCount = 72;
                _ring.material = new Material(Shader.Find("Sprites/Default"));
                _ring.startColor = _ring.endColor = new Color(0.9f, 0.25f, 0.18f, 0.75f);
            }
            _ring.enabled = true;
            Vector3 c = transform.position;
            for (int i = 0; i < 72; i++)
            {
                float a = i / 72f * Mathf.PI * 2f;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Range;
                // Each ring point sits 0.25 m above the ground. The radius is the current range,
                // crewed bonus included.
                _ring.SetPosition(i, GameMap.OnGround(p) + Vector3.up * 0.25f);
            }
        }

        bool IsSelected(KingCommand king)
        {
            foreach (Unit u in king.Selected) if (u == _unit) return true;
            return false;
        }
    }
}
