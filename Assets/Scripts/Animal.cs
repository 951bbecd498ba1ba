using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Wildlife: grazes, wanders about its home, and bolts from people walking
    /// near and from loud noises. A networked animal (one with a Unit) runs its
    /// brain on the server; clients follow the synced position and show the
    /// gait. Scene instances without a Unit run the brain themselves.
    /// </summary>
    public class Animal : MonoBehaviour
    {
        /// <summary>What it is (loot, name, health); set by PrototypeBuilder on the
        /// networked animals.</summary>
        [Tooltip("What it is (loot, name, health); set by PrototypeBuilder on the networked animals.")]
        public Core.AnimalKind Kind = Core.AnimalKind.Goat;
        /// <summary>How far from home it wanders (m).</summary>
        [Tooltip("How far from home it wanders (m).")]
        public float WanderRadius = 12f;
        /// <summary>
        /// WalkSpeed is used for wandering, RunSpeed while fleeing. RunSpeed also sets how fast
        /// speed changes and caps the client-side speed estimate.
        /// </summary>
        public float WalkSpeed = 1.2f;
        public float RunSpeed = 4.5f;
        /// <summary>It moves away from people closer than this (m); 0 = tame.</summary>
        [Tooltip("It moves away from people closer than this (m); 0 = tame.")]
        public float Shy = 8f;
        /// <summary>Gunshots and blasts closer than this make it bolt (m).</summary>
        [Tooltip("Gunshots and blasts closer than this make it bolt (m).")]
        public float Startle = 35f;
        /// <summary>Chance to graze (rather than just stand) at each stop.</summary>
        [Tooltip("Chance to graze (rather than just stand) at each stop.")]
        public float GrazeChance = 0.7f;
        /// <summary>Penned animals never leave their wander radius, not even when they bolt.</summary>
        [Tooltip("Penned animals never leave their wander radius, not even when they bolt.")]
        public bool Penned;
        /// <summary>
        /// Degrees per second, 1.6 times faster while fleeing.
        /// </summary>
        public float TurnRate = 140f;

        // every started Animal
        static readonly List<Animal> All = new List<Animal>();
        public static IReadOnlyList<Animal> Everyone => All;

        /// <summary>The nearest live networked wild horse that can be caught from
        /// <paramref name="at"/>.</summary>
        public static Animal WildHorseNear(Vector3 at, bool server)
        {
            // Distance is measured flat, ignoring height. Dead, scene-only or non-horse animals
            // are skipped, and the result is null when no horse passes CanCatchWild.
            Animal best = null; float bestD = float.MaxValue;
            foreach (var a in All)
            {
                if (a == null || a.Kind != Core.AnimalKind.Horse || !a.Networked || a.Dead || !a._unit.Alive) continue;
                var to = a.transform.position - at; to.y = 0f;
                float d = to.magnitude;
                if (d < bestD && Core.HorseRules.CanCatchWild(d, server)) { best = a; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// Wildlife's statics are reset together with the animal list.
        /// </summary>
        internal static void ResetStatics()
        {
            All.Clear();
            Wildlife.ResetStatics();
        }

        [NonSerialized] public bool LootSent;

        // --- networked mode (a Unit on the prefab) ---
        Unit _unit;
        public bool Networked => _unit != null;
        public Unit Unit => _unit;
        /// <summary>The synced NetworkObject id - the same on server and every
        /// client; -1 before it is spawned.</summary>
        public int NetId => _unit != null && _unit.IsSpawned ? _unit.ObjectId : -1;
        bool NetReady => _unit != null && (_unit.IsServerInitialized || _unit.IsClientInitialized);
        /// <summary>True once a synced animal is down (seen standing first, or half
        /// a second after it came up).</summary>
        public bool Dead => NetReady && !_unit.Alive
            && (_seenAlive || (_readyAt >= 0f && Time.time - _readyAt > 0.5f));
        /// <summary>
        /// Starts far in the past, so the first recorded damage always counts as a new hit.
        /// </summary>
        float _lastHitSeen = -999f;
        /// <summary>
        /// -1 until the unit is first seen server- or client-initialized. Update stamps it once.
        /// </summary>
        float _readyAt = -1f;
        public float DeadFor => _deadAt < 0f ? 0f : Time.time - _deadAt;
        float _deadAt = -1f;
        float _side = 1f;
        // how long the collapse takes
        public const float FallSeconds = 0.65f;
        // how far onto its side it goes
        const float LieAngle = 86f;
        bool _seenAlive;     // a client animal actually observed standing

        // the brain is the server's: every scene instance, and the server half of
        // a networked animal
        bool Brain => _unit == null || _unit.IsServerInitialized;

        void Awake()
        {
            _unit = GetComponent<Unit>();
            // anyone may shoot an animal, whatever their team
            if (_unit != null) _unit.AnyoneCanHit = true;
            // Includes inactive colliders, so BeginDeath switches off every one of them.
            _colliders = GetComponentsInChildren<Collider>(true);
        }

        void Start()
        {
            _rig = GetComponent<AnimalRig>();
            // dedicated server: no rendering
            bool dedicated = Application.isBatchMode;
            if (dedicated && _unit == null)
            {
                // a scene-placed animal on a dedicated server stays off
                if (_rig != null) _rig.enabled = false;
                enabled = false;
                return;
            }
            // The last Terrain carrying a GroundMarker wins. With none, _ground stays null,
            // heights are left as they are and pitch stays 0.
            var ground = UnityEngine.Object.FindObjectsByType<Terrain>();
            foreach (var t in ground)
            {
                if (t.GetComponent<GroundMarker>() == null) continue;
                _ground = t;
            }
            _home = transform.position;
            // The search is within 8 m across all areas. A miss leaves _nav off, so walks go in
            // straight lines with no wall checks.
            if (UnityEngine.AI.NavMesh.SamplePosition(_home, out var hit, 8f, ~0))
            {
                _home = hit.position;
                _nav = true;
            }
            // the brain puts its body on the ground; the clients take the
            // synced position as-is
            if (Brain) transform.position = Grounded(_home);
            _lastPos = transform.position;
            _state = State.Stand;
            // The first stop lasts a random 0.5 to 6 s, so animals placed together don't all set
            // off at once.
            _timer = UnityEngine.Random.Range(0.5f, 6f);
            _think = UnityEngine.Random.value * 0.4f;   // desync the senses' schedule
            // body animation: an Animator with a controller wins over the
            // procedural rig
            _anim = GetComponentInChildren<Animator>();
            // An Animator without a controller counts as absent, so the procedural rig keeps the
            // body.
            if (_anim != null && _anim.runtimeAnimatorController == null) _anim = null;
            if (_anim != null && _rig != null) { _rig.enabled = false; _rig = null; }
            if (dedicated)   // a dedicated server animates nothing
            {
                if (_rig != null) { _rig.enabled = false; _rig = null; }
                if (_anim != null) { _anim.enabled = false; _anim = null; }
            }
            _grazing = UnityEngine.Random.value < GrazeChance;
            if (_rig != null) { _rig.RunSpeed = RunSpeed; _rig.Grazing = _grazing; }
            var sm = GetComponentInChildren<SkinnedMeshRenderer>();
            // Contact radius is half the larger horizontal extent, scaled by x. Extents of 0.4 and
            // 1.0 at scale 1 give 0.5 m. Without a skinned mesh the default is 0.5.
            if (sm != null && sm.sharedMesh != null)
                _radius = Mathf.Max(sm.sharedMesh.bounds.extents.x,
                    sm.sharedMesh.bounds.extents.z) * transform.lossyScale.x * 0.5f;
            FindBody();
            All.Add(this);
            // Unsubscribed in OnDestroy. _started stops that from running for an animal whose
            // Start returned early.
            Sfx.Loud += OnLoud;
            _started = true;
        }

        bool _started;
        void OnDestroy()
        {
            if (!_started) return;
            Sfx.Loud -= OnLoud;
            All.Remove(this);
        }

        void OnLoud(Vector3 at, float loudness)
        {
            if (!enabled || Startle <= 0f || !Brain || Dead) return;   // bodies don't startle
            // The reach is Startle times loudness. Startle 35 and loudness 0.5 give 17.5 m.
            var to = transform.position - at; to.y = 0f;
            // louder noises startle from further away
            if (to.magnitude > Startle * loudness) return;
            Bolt(at, UnityEngine.Random.Range(3.5f, 6f));
        }

        void Bolt(Vector3 from, float seconds)
        {
            _fleeFrom = from;
            _state = State.Flee;
            _timer = seconds;
            // PickFleeTarget reads _fleeFrom, so the source must be set first.
            PickFleeTarget();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (_unit != null)
            {
                if (!NetReady) return;
                if (_readyAt < 0f) _readyAt = Time.time;   // animal is up (fired once)
                if (Dead) { DeathUpdate(); return; }
                if (!_unit.Alive) return;
                _seenAlive = true;
                // a client's body only mirrors the synced position and gait
                if (!Brain) { FollowUpdate(dt); return; }
                // a hunting shot startles the animal, server-side
                if (_unit.LastDamagedAt > _lastHitSeen)
                {
                    _lastHitSeen = _unit.LastDamagedAt;
                    // With no known attacker, it flees from a point 5 m behind itself, so it runs
                    // forward.
                    var hitter = _unit.LastAttacker;
                    Bolt(hitter != null ? hitter.transform.position
                        : transform.position - transform.forward * 5f,
                        UnityEngine.Random.Range(5f, 8f));
                }
            }
            _think -= dt;
            if (_think <= 0f)
            {
                // Senses run every 0.3 to 0.5 s, not every frame.
                _think = 0.3f + UnityEngine.Random.value * 0.2f;
                Sense();
            }
            // want is the target speed. It rises at 1.5×RunSpeed per second and falls at 2×. With
            // RunSpeed 4.5 that is 6.75 up and 9 down, so a full run takes about 0.67 s from rest.
            float want = 0f;
            switch (_state)
            {
                case State.Stand:
                    _timer -= dt;
                    if (_timer <= 0f) PickWanderTarget();
                    break;
                case State.Walk:
                    want = WalkSpeed;
                    // It counts as arrived within 0.6 m. A fleeing animal instead retargets at 1 m
                    // and keeps running until its timer ends.
                    if (Flat(_target - transform.position).magnitude < 0.6f) Stop();
                    break;
                case State.Flee:
                    want = RunSpeed;
                    _timer -= dt;
                    if (Flat(_target - transform.position).magnitude < 1f)
                        PickFleeTarget();
                    // When the bolt ends it walks on to a fresh wander point rather than stopping
                    // on the spot.
                    if (_timer <= 0f) { _state = State.Walk; _target = WanderPoint(); }
                    break;
            }
            // accelerate/decelerate smoothly rather than jumping
            _speed = Mathf.MoveTowards(_speed, want,
                dt * (want > _speed ? RunSpeed * 1.5f : RunSpeed * 2f));
            Steer(dt);
            ShowGait(_speed, _grazing && _state == State.Stand && _alertTimer <= 0f,
                _state == State.Flee || (_state == State.Stand && _alertTimer > 0f));
            _alertTimer -= dt;
        }

        void ShowGait(float speed, bool graze, bool alert)
        {
            if (_rig != null) { _rig.Speed = speed; _rig.Grazing = graze; _rig.Alert = alert; }
            if (_anim != null) { _anim.SetFloat(SpeedId, speed); _anim.SetBool(GrazeId, graze); }
        }

        // where a client's body was last frame
        Vector3 _lastPos;
        // how long it has stood still, for the client-side graze decision
        float _stillFor;

        void FollowUpdate(float dt)
        {
            var now = transform.position;   // the synced position, set by FishNet
            // Speed is taken from the per-frame position change. The dt guard avoids dividing by
            // zero on a paused frame.
            float inst = dt > 0.0001f ? Flat(now - _lastPos).magnitude / dt : 0f;
            _lastPos = now;
            // The estimate is capped at 1.3×RunSpeed so a position snap doesn't read as a sprint.
            // The smoothing factor 1-exp(-8·dt) is about 0.125 at 60 fps, which makes it
            // frame-rate independent.
            _speed = Mathf.Lerp(_speed, Mathf.Min(inst, RunSpeed * 1.3f),
                1f - Mathf.Exp(-dt * 8f));
            // It counts as standing below 0.15 m/s. After 1.5 s still, Perlin noise keyed on NetId
            // decides per animal whether it grazes. The gait goes alert above 1.6×WalkSpeed.
            _stillFor = _speed < 0.15f ? _stillFor + dt : 0f;
            // the body stopped => it has stopped to graze (the server's own
            // grazing timer isn't synced; this is the client's proxy for it)
            bool graze = _stillFor > 1.5f
                && Mathf.PerlinNoise(NetId * 0.137f, Time.time * 0.07f) < GrazeChance;
            ShowGait(_speed, graze, _speed > WalkSpeed * 1.6f);
        }

        // --- brain ---
        void Sense()
        {
            var me = transform.position;
            // Rebuilt on every Sense and applied each frame in between by Steer.
            _push = Vector3.zero;
            // don't overlap each other
            foreach (var other in All)
            {
                if (other == this || other.Dead) continue;
                var to = Flat(me - other.transform.position);
                float d = _radius + other._radius;
                float dist = to.magnitude;
                // The push equals the overlap depth. Radii 0.5 + 0.5 at 0.7 m apart push 0.3. At a
                // near-exact overlap the direction is undefined, so it pushes sideways.
                if (dist < d)
                    _push += (dist > 0.01f ? to / dist : transform.right)
                        * (d - dist);
            }
            // A tame animal still keeps its spacing but ignores people.
            if (Shy <= 0f) return;
            // bolt from anyone walking near; remember who for the flee heading
            float nearest = float.MaxValue; Vector3 threat = me;
            foreach (var u in Unit.All)
            {
                // Every live unit that isn't a structure counts as a person.
                if (u == null || !u.Alive || !IsPerson(u.Kind)) continue;
                float d = Flat(u.transform.position - me).magnitude;
                if (d < nearest) { nearest = d; threat = u.transform.position; }
            }
            // With Shy 8 the head comes up inside 12.8 m and it bolts inside 8 m.
            if (nearest < Shy * 1.6f) _alertTimer = 2f;   // heads up before the bolt
            // A bolt already under way is not lengthened. Only its source moves to the nearest
            // threat.
            if (nearest < Shy && _state != State.Flee)
                Bolt(threat, UnityEngine.Random.Range(1.5f, 3f));
            else if (_state == State.Flee && nearest < Shy)
                _fleeFrom = threat;   // still being pursued: switch to the new direction
        }

        static bool IsPerson(UnitKind k) => k != UnitKind.Building && k != UnitKind.Gate
                                         && k != UnitKind.Prop && k != UnitKind.Campfire;

        void Stop()
        {
            _state = State.Stand;
            // Each stop lasts 4 to 14 s and rolls a new chance to graze.
            _timer = UnityEngine.Random.Range(4f, 14f);
            _grazing = UnityEngine.Random.value < GrazeChance;
            if (_rig != null) _rig.Grazing = _grazing;
        }

        void PickWanderTarget()
        {
            _target = WanderPoint();
            _state = State.Walk;
        }

        Vector3 WanderPoint()
        {
            var me = transform.position;
            // There are six tries. Points within 2 m of where it stands are rejected, and if all
            // fail it heads home.
            for (int i = 0; i < 6; i++)
            {
                var c = UnityEngine.Random.insideUnitCircle * WanderRadius;
                var p = _home + new Vector3(c.x, 0f, c.y);
                if (Flat(p - me).magnitude < 2f) continue;
                if (!_nav) return p;                      // no navmesh: straight walks
                // Candidates must lie within 2 m of the navmesh.
                if (!UnityEngine.AI.NavMesh.SamplePosition(p, out var nh, 2f, ~0)) continue;
                // don't aim through a wall: stop short at it, or try another
                // spot when it's right ahead
                if (NavPoint(me, out var from)
                    && UnityEngine.AI.NavMesh.Raycast(from, nh.position,
                        out var wh, ~0))
                {
                    // NavMesh.Raycast returns true when something blocks the line. The walk then
                    // ends at the obstacle unless that is within 2 m.
                    if (Flat(wh.position - me).magnitude < 2f) continue;
                    return wh.position;
                }
                return nh.position;
            }
            return _home;
        }

        void PickFleeTarget()
        {
            var me = transform.position;
            Vector3 away = Flat(me - _fleeFrom);
            // If the threat stands on top of it, there is no direction to flee from, so it runs
            // straight ahead.
            away = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
            // penned animals bolt only within the enclosure
            float len = Penned ? WanderRadius : 14f;
            // Tries 0 to 3 turn a random ±55° from straight away. Try 4 adds 90° and try 5 adds
            // 180°, which doubles back.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // bolt with some variation, sometimes doubling back
                var dir = Quaternion.Euler(0f,
                    UnityEngine.Random.Range(-55f, 55f)
                    + (attempt > 3 ? 90f * (attempt - 3) : 0f), 0f) * away;
                var landing = me + dir * len;
                // A landing outside the pen is pulled back to 90% of the radius from home.
                if (Penned && Flat(landing - _home).magnitude > WanderRadius)
                    landing = _home + Flat(landing - _home).normalized * WanderRadius * 0.9f;
                // Without a navmesh under it, the landing is taken unchecked.
                if (!_nav || !NavPoint(me, out var from)) { _target = landing; return; }
                // not through a wall or over a fence: try another bolt direction
                if (UnityEngine.AI.NavMesh.Raycast(from, landing, out var next, ~0)
                    && Flat(next.position - me).magnitude < 2.5f)
                    continue;
                // A blocked line further than 2.5 m out ends the bolt at the obstacle.
                if (next.hit) landing = next.position;
                _target = landing;
                return;
            }
            // If all six directions are walled in, it takes a wander point instead.
            _target = WanderPoint();
        }

        // --- locomotion ---
        void Steer(float dt)
        {
            var me = transform.position;
            var toward = Flat(_target - me);
            float yaw = transform.eulerAngles.y;
            // A standing animal keeps its heading.
            bool moving = _state != State.Stand && toward.sqrMagnitude > 0.01f;
            if (moving)
            {
                float want = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                float rate = TurnRate * (_state == State.Flee ? 1.6f : 1f);
                // Beyond 60° off course, speed drops by 3·dt per frame, about 5% a frame at 60
                // fps.
                yaw = Mathf.MoveTowardsAngle(yaw, want, rate * dt);
                // a sharp turn costs speed
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, want)) > 60f)
                    _speed *= 1f - Mathf.Clamp01(dt * 3f);
            }
            // The separation push adds at most 1 m/s on top of the heading.
            var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // A push pointing more than slightly against the heading means something is in the
            // way, and a walk stops.
            var step = me + dir * _speed * dt + Vector3.ClampMagnitude(_push, 1f) * dt;
            // shoved back into itself means the way ahead is blocked: stop
            if (_state == State.Walk && Vector3.Dot(_push, dir) < -0.3f)
                Stop();
            // don't step into obstacles on the navmesh: stop at them
            if (_nav && _speed > 0.01f && NavPoint(me, out var from)
                && UnityEngine.AI.NavMesh.Raycast(from, step + dir * 0.4f,
                    out var hit, ~0))
            {
                // The navmesh probe looks 0.4 m past the step. When it is blocked the animal stays
                // put and picks a new flee target or stops.
                step = me;
                _speed = 0f;
                if (_state == State.Flee) PickFleeTarget(); else Stop();
            }
            step = Grounded(step);
            // The slope is sampled this far ahead and behind: the leg length times the y scale, at
            // least 0.2 m, or 0.5 m without a rig.
            float ySpeed = _rig != null
                ? Mathf.Max(0.2f, _rig.LegLength * transform.lossyScale.y) : 0.5f;
            float pitch = 0f;
            if (_ground != null)
            {
                float ahead = GroundY(step + dir * ySpeed);
                float behind = GroundY(step - dir * ySpeed);
                // Ground 0.2 m higher behind than ahead over a 1 m baseline gives about 11°, nose
                // down. The result is clamped to ±25°.
                pitch = Mathf.Atan2(behind - ahead, ySpeed * 2f) * Mathf.Rad2Deg;
            }
            transform.SetPositionAndRotation(step,
                Quaternion.Euler(Mathf.Clamp(pitch, -25f, 25f), yaw, 0f));
        }

        // --- body ---
        // where the torso is, so the whole skinned mesh (legs and head among
        // it) can be tipped about anywhere by one rotation
        Transform _body;
        Vector3 _bodyPos, _pivot;
        Quaternion _bodyRot;

        void FindBody()
        {
            var r = GetComponentInChildren<Renderer>();
            if (r == null || r.transform == transform) return;
            var t = r.transform;
            while (t.parent != null && t.parent != transform) t = t.parent;
            _body = t;
            _bodyPos = t.localPosition;
            _bodyRot = t.localRotation;
        }

        /// <summary>
        /// Falls over onto its side and stays there. A client that only learns
        /// of the death late starts with the fall already done.
        /// </summary>
        void DeathUpdate()
        {
            if (_deadAt < 0f) BeginDeath();
            float elapsed = Time.time - _deadAt;
            if (_body == null) return;
            // The body tips with an ease-in over FallSeconds. After that it rocks back up to 4°
            // over 0.2 s and settles at LieAngle.
            float t = Mathf.Clamp01(elapsed / FallSeconds);
            float tilt = LieAngle * t * t;       // ease in
            if (elapsed > FallSeconds)
                tilt = LieAngle - Mathf.Sin(Mathf.Clamp01((elapsed - FallSeconds) / 0.2f) * Mathf.PI) * 4f;
            // The body rolls about the local forward axis, and _side sets which flank it lands on.
            var rot = Quaternion.AngleAxis(-_side * tilt, Vector3.forward);
            var pos = _pivot + rot * (_bodyPos - _pivot);
            // and sinks a little as it goes
            pos.y -= Core.AnimalRules.Sink01(elapsed) * (_pivot.x * _side + 0.6f);
            _body.localPosition = pos;
            _body.localRotation = rot * _bodyRot;
        }

        void BeginDeath()
        {
            // A death first seen on the ground is back-dated past the fall and the rock, so the
            // body appears already lying.
            _deadAt = _seenAlive ? Time.time : Time.time - FallSeconds - 0.3f;
            _speed = 0f;
            ShowGait(0f, false, false);   // stop the run/turn rotation
            if (_rig != null) _rig.enabled = false;
            if (_anim != null) _anim.enabled = false;   // the collapse is ours
            foreach (var c in _colliders) if (c != null) c.enabled = false;
            // NetId parity gives the same side on every client. A scene animal's -1 is odd, so it
            // always falls to the -1 side.
            _side = (NetId & 1) == 0 ? 1f : -1f;   // which side it goes down on
            // pivot at the belly, out past one flank, so the legs swing up
            // rather than the body spinning on its centre
            float halfW = 0.3f, centerX = 0f;
            var col = GetComponent<BoxCollider>();
            // The half-width never drops below 0.1 m. Without a BoxCollider it is 0.3 m about the
            // centre.
            if (col != null) { halfW = Mathf.Max(0.1f, col.size.x * 0.5f); centerX = col.center.x; }
            _pivot = new Vector3(centerX + _side * halfW, 0f, 0f);
            if (Brain)
                Debug.Log($"[DRAVOLIN] {Kind} fell at {transform.position}.");
        }

        static bool NavPoint(Vector3 p, out Vector3 onNav)
        {
            bool ok = UnityEngine.AI.NavMesh.SamplePosition(p, out var h, 2f, ~0);
            onNav = ok ? h.position : p;
            return ok;
        }

        Vector3 Grounded(Vector3 p)
        {
            p.y = _ground != null ? GroundY(p) : p.y;
            return p;
        }

        // the terrain's sampled height is relative to the terrain's own
        // position: shift by it
        float GroundY(Vector3 p) => _ground.SampleHeight(p) + _ground.transform.position.y;

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        float _radius = 0.5f;
        Collider[] _colliders = new Collider[0];
        Vector3 _push;
        AnimalRig _rig;
        Animator _anim;
        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int GrazeId = Animator.StringToHash("Graze");
        bool _grazing;
        Terrain _ground;
        Vector3 _home, _target, _fleeFrom;
        enum State { Stand, Walk, Flee }
        State _state;
        float _timer, _think, _speed;
        float _alertTimer;
        bool _nav = false;
    }
}
