using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>
    /// A gate set into a wall. The server checks every 0.2 s whether a friendly unit stands
    /// within 5 m of the gate (planar). If one does, the gate opens: the two wings swing
    /// apart, and the wing colliders and the nav obstacle switch off. Once friends have left,
    /// WallGateRules decides when it closes again. A gate that is still under construction
    /// stays shut.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class WallGate : NetworkBehaviour
    {
        [Tooltip("Hinge of the left wing (the wing runs along +X from it); closed = no rotation.")]
        public Transform LeftWing;
        [Tooltip("Hinge of the right wing (the wing runs along −X from it).")]
        public Transform RightWing;

        /// <summary>
        /// Only the server writes this; clients follow it through OnChange, which applies the
        /// blocking state there.
        /// </summary>
        public readonly SyncVar<bool> _open = new SyncVar<bool>(false);

        private Unit _unit;
        private Construction _site;
        private NavMeshObstacle _obstacle;
        private Collider[] _wingColliders = System.Array.Empty<Collider>();
        /// <summary>
        /// Swing angle kept on each peer, so every client animates the wings itself from the synced
        /// open flag.
        /// </summary>
        private float _angle;
        private float _checkAt;
        /// <summary>
        /// Starts far in the past, so the first check sees roughly 99 s or more since a friend was
        /// near.
        /// </summary>
        private float _lastFriendAt = -99f;

        public bool Open => _open.Value;
        public Team Team => _unit != null ? _unit.Team : Team.None;

        /// <summary>Every gate currently on the network.</summary>
        public static readonly List<WallGate> All = new List<WallGate>();
        /// <summary>
        /// Empties the registry so gates from an earlier session do not linger in All.
        /// </summary>
        internal static void ResetStatics() { All.Clear(); }

        /// <summary>The nearest of the team's alive, replaceable wall sections within 3 m
        /// (planar distance) of `at`, or null if there is none.</summary>
        public static Structure Replaceable(Team team, Vector3 at)
        {
            Structure best = null;
            // 9 is 3 m squared; the search radius shrinks to each closer hit, so the nearest
            // section wins.
            float bestSq = 9f;
            foreach (Structure s in Structure.All)
            {
                if (s == null || !WallGateRules.CanReplace(s.Type)) continue;
                Unit u = s.Unit;
                if (u == null || !u.Alive || u.Team != team) continue;
                Vector3 gap = s.transform.position - at;
                gap.y = 0f;
                // Strict less-than: at equal distance the section met first in Structure.All is
                // kept.
                if (gap.sqrMagnitude >= bestSq) continue;
                bestSq = gap.sqrMagnitude;
                best = s;
            }
            return best;
        }

        /// <summary>The team's alive, replaceable wall sections inside a gate footprint at
        /// `point`, turned by `rot`.</summary>
        public static void Covered(Team team, Vector3 point, Quaternion rot, List<Structure> into)
        {
            into.Clear();
            // Half the gate's width plus 0.2 m of slack, so sections sitting right at the gate's
            // ends still count.
            float half = KingCommand.Size(BuildingType.WallGate).x * 0.5f + 0.2f;
            Quaternion inv = Quaternion.Inverse(rot);
            foreach (Structure s in Structure.All)
            {
                if (s == null || !WallGateRules.CanReplace(s.Type) || s.Team != team) continue;
                if (s.Unit == null || !s.Unit.Alive) continue;
                // Undoing the gate's rotation puts the offset in gate-local axes: x along the
                // gate, z across it.
                Vector3 l = inv * (s.transform.position - point);
                // Inside when within the half-width along the gate and within 1 m across it.
                if (Mathf.Abs(l.x) > half || Mathf.Abs(l.z) > 1f) continue;
                into.Add(s);
            }
        }

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _site = GetComponent<Construction>();
            _obstacle = GetComponent<NavMeshObstacle>();
            var wings = new List<Collider>();
            if (LeftWing != null) wings.AddRange(LeftWing.GetComponentsInChildren<Collider>());
            if (RightWing != null) wings.AddRange(RightWing.GetComponentsInChildren<Collider>());
            _wingColliders = wings.ToArray();
            // Clients get collider and obstacle changes only through this callback.
            _open.OnChange += (prev, next, server) => ApplyBlocking(next);
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Guarded so a repeated network start cannot list the gate twice.
            if (!All.Contains(this)) All.Add(this);
            // Applies the already-synced state at start, so a gate that is open when a client
            // joins does not block there.
            ApplyBlocking(_open.Value);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        private void Update()
        {
            if (IsServerInitialized && _unit.Alive && Time.time >= _checkAt)
            {
                // Checks run at most every 0.2 s; the wing animation below still runs every frame.
                _checkAt = Time.time + 0.2f;
                bool open = _site == null || _site.Finished;           // a half-built gate stays shut
                // Friends near an unfinished gate are ignored, so finishing it does not open it
                // off an old sighting.
                if (open && FriendNear()) _lastFriendAt = Time.time;
                // WallGateRules gets the seconds since a friend was last seen, which lets the gate
                // linger before closing.
                bool want = open && WallGateRules.ShouldOpen(Time.time - _lastFriendAt);
                // The server applies the change at once rather than waiting for the callback.
                if (_open.Value != want) { _open.Value = want; ApplyBlocking(want); }
            }
            // Everyone animates: the hinges swing in/out smoothly.
            float next = WallGateRules.Swing(_angle, _open.Value, Time.deltaTime);
            // Rotations are written only while the angle is still moving.
            if (!Mathf.Approximately(next, _angle))
            {
                _angle = next;
                // The wings turn by opposite angles, so they swing apart like double doors.
                if (LeftWing != null) LeftWing.localRotation = Quaternion.Euler(0f, -_angle, 0f);
                if (RightWing != null) RightWing.localRotation = Quaternion.Euler(0f, _angle, 0f);
            }
        }

        private bool FriendNear()
        {
            Team team = _unit.Team;
            Vector3 at = transform.position;
            // Compared with a squared distance: 25 = 5², so the reach is 5 m.
            float range = 25f;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team != team) continue;
                // Only these kinds open the gate; any other kind is ignored.
                switch (u.Kind)
                {
                    case UnitKind.Soldier:
                    case UnitKind.King:
                    case UnitKind.Peasant:
                    case UnitKind.Guard:
                    case UnitKind.Healer:
                    case UnitKind.Wagon:
                        Vector3 gap = u.transform.position - at;
                        gap.y = 0f;
                        if (gap.sqrMagnitude <= range) return true;
                        break;
                }
            }
            return false;
        }

        private void ApplyBlocking(bool open)
        {
            // Null checks cover wing colliders destroyed after Awake gathered them.
            foreach (Collider c in _wingColliders) if (c != null) c.enabled = !open;
            if (_obstacle != null) _obstacle.enabled = !open;
        }
    }

    /// <summary>
    /// Picks one body/cloth mesh pair per wall piece from its position, so neighbouring
    /// pieces look different while each piece always gets the same look.
    /// </summary>
    public class WallLook : MonoBehaviour
    {
        public MeshFilter Body;
        public MeshFilter Cloth;

        public Mesh[] Variants = System.Array.Empty<Mesh>();
        public Mesh[] ClothVariants = System.Array.Empty<Mesh>();

        private void Start()
        {
            // Returns early and keeps the prefab's own mesh when no variants are set.
            if (Body == null || Variants == null || Variants.Length == 0) return;
            Vector3 p = transform.position;
            // Position is rounded to 0.5 m cells and hashed; the int products may overflow and
            // wrap, which only scrambles the hash. The mask clears the sign bit so the modulo
            // below is never negative.
            int h = ((Mathf.RoundToInt(p.x * 2f) * 73856093) ^ (Mathf.RoundToInt(p.z * 2f) * 19349663)) & 0x7fffffff;
            int i = h % Variants.Length;
            if (Variants[i] != null) Body.sharedMesh = Variants[i];
            // The cloth uses the same index as the body, so the pair matches; it is left alone
            // when ClothVariants is shorter.
            if (Cloth != null && ClothVariants != null && i < ClothVariants.Length && ClothVariants[i] != null)
                Cloth.sharedMesh = ClothVariants[i];
        }
    }

    /// <summary>
    /// A water tower that anyone can hit. When it dies on the server it topples forward:
    /// units in its fall zone (see WaterTowerRules) take 150 damage, and every client hears
    /// the crash and sees dust where it lands. Its body then swings down over 1.4 s.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class WaterTower : NetworkBehaviour
    {
        public Transform Body;
        public GameObject DustPrefab;

        public readonly SyncVar<bool> _fallen = new SyncVar<bool>(false);
        private Unit _unit;
        private float _fallT = -1f;            // client: 0..1 rotation progress once fallen

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            // Lets any team damage the tower.
            _unit.AnyoneCanHit = true;
            // Starts the fall only once; a tower already set to 1 by OnStartClient is not
            // replayed.
            _fallen.OnChange += (prev, next, server) => { if (next && _fallT < 0f) _fallT = 0f; };
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Subscribed only on the server, so the crush damage happens once.
            _unit.ServerDied += _ => ServerFall();
        }

        private void ServerFall()
        {
            _fallen.Value = true;
            Vector3 pos = transform.position;
            Vector3 dir = transform.forward; dir.y = 0f; dir.Normalize();   // falls along +Z
            // Horizontal right of the fall direction: for dir (0,0,1), right is (1,0,0).
            Vector3 right = new Vector3(dir.z, 0f, -dir.x);
            // Offsets are divided by the x scale so WaterTowerRules works in unscaled units. With
            // scale 2, a unit 4 m ahead has along = 2.
            float s = transform.localScale.x;   // crush zone in local units
            // Iterates a copy so that units dying from the damage cannot disturb the enumeration
            // of Unit.All.
            foreach (Unit u in new List<Unit>(Unit.All))
            {
                // The tower itself, the dead, buildings and gates are never crushed.
                if (u == null || u == _unit || !u.Alive || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate) continue;
                Vector3 gap = u.transform.position - pos; gap.y = 0f;
                float along = Vector3.Dot(gap, dir) / s, across = Vector3.Dot(gap, right) / s;
                if (WaterTowerRules.Crushed(along, across)) u.ServerEnvironmentDamage(WaterTowerRules.CrushDamage);
            }
            Debug.Log($"[KK] Water tower fell at {pos}.");
            // The tower lands 2.2 × 3 × scale ahead: 6.6 m at scale 1.
            RpcFell(pos + dir * (2.2f * 3f * s));
        }

        [ObserversRpc]
        private void RpcFell(Vector3 at)
        {
            Sfx.PlayAt(Sfx.Boom, at, 0.8f);
            // A batch-mode (headless) process still gets the call but spawns no dust.
            if (DustPrefab != null && !Application.isBatchMode)
            {
                GameObject d = Instantiate(DustPrefab, at, Quaternion.identity);
                d.SetActive(true);
                Destroy(d, 6f);
            }
        }

        private void Update()
        {
            if (_fallT < 0f || Body == null || _fallT >= 1f) return;
            // The fall takes 1.4 s; the value is clamped so the last frame lands exactly on 1.
            _fallT = Mathf.Min(1f, _fallT + Time.deltaTime / 1.4f);
            // Ease-in like gravity.
            Body.localRotation = Quaternion.Euler(_fallT * _fallT * 86f, 0f, 0f);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A client that joins after the fall snaps to the end pose; _fallT = 1 stops Update
            // and the OnChange start.
            if (_fallen.Value && Body != null) { _fallT = 1f; Body.localRotation = Quaternion.Euler(86f, 0f, 0f); }
        }
    }
}
