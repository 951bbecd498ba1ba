using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// Hostile things walk slower through wire and take damage while inside it.
    /// Cheap area check against every barbed-wire piece: slow trap, not a wall.
    [RequireComponent(typeof(Unit))]
    public sealed class BarbedWire : NetworkBehaviour
    {
        // Every enabled barbed wire, so movement checks don't walk the whole
        // Unit.All roster.
        static readonly List<BarbedWire> _all = new List<BarbedWire>();

        internal static void ResetStatics()
        {
            // The list is static and outlives the scene, so wires from an earlier session stay
            // registered until it is cleared here.
            _all.Clear();
        }
        Unit _unit;
        Construction _site;
        float _nextTick;

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _site = GetComponent<Construction>();
        }

        /// <summary>
        /// The guard keeps each wire listed once, however often it is enabled.
        /// </summary>
        void OnEnable()  { if (!_all.Contains(this)) _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        /// A half-built row cuts nothing.
        bool Active => _unit != null && _unit.Alive && (_site == null || _site.Finished);

        /// Does this row of wire cut a unit at `world`? Tested against the
        /// footprint in the wire's own scaled space; y is ignored.
        bool Contains(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            Vector3 s = transform.lossyScale;
            // Local coordinates are multiplied back by the scale, so the footprint test works in
            // metres along the wire's own axes. For example, local x of 2 at scale 1.5 becomes 3
            // m.
            return BarbedWireRules.Inside(local.x * s.x, local.z * s.z, 0.3f);
        }

        /// The drag any hostile-to-`team` unit suffers standing in a barbed-wire
        /// strip right now.
        public static float SpeedMulAt(Vector3 position, Team team)
        {
            for (int i = 0; i < _all.Count; i++)
            {
                BarbedWire bw = _all[i];
                if (bw == null || !bw.Active) continue;
                if (!Factions.AreHostile(bw._unit.Team, team))
                    continue;
                // Cheap 5 m range check before the footprint test.
                if ((bw.transform.position - position).sqrMagnitude > 25f)
                    continue;
                if (!bw.Contains(position))
                    continue;
                // The first matching strip wins, so overlapping wires never stack below half
                // speed.
                return 0.5f;
            }
            return 1f;
        }

        /// Fractional damage per unit, carried between ticks until it makes
        /// whole points.
        readonly Dictionary<Unit, float> _carry = new Dictionary<Unit, float>();

        void Update()
        {
            // Damage is dealt only on the server; clients see its result through the unit's
            // health.
            if (!IsServerInitialized || !Active)
                return;
            if (Time.time < _nextTick)
                return;
            _nextTick = Time.time + 0.5f;

            Team ours = _unit.Team;   // that of our row (may be no team at all)
            // Fixtures never bleed: a building or a gate in the footprint is
            // skipped outright (never hurt, never accumulated).
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive) continue;
                if (u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate) continue;
                if (!Factions.AreHostile(ours, u.Team)) continue;
                if ((u.transform.position - transform.position).sqrMagnitude > 25f)
                    continue;
                if (!Contains(u.transform.position))
                    continue;
                // Fraction carried; only whole points land.
                _carry.TryGetValue(u, out float carry);
                int whole = BarbedWireRules.DamageFor(0.5f, ref carry);
                // The remainder is stored even when no whole point lands, or fractions below one
                // would never add up.
                _carry[u] = carry;
                if (whole > 0)
                    u.ServerDamage(whole, ours);
            }
            // Keep the table bounded; dead or despawned units go with it.
            if (_carry.Count > 32)
                _carry.Clear();
        }
    }

    /// A breakable barricade: when its unit dies it swaps the intact model for
    /// debris and drops its colliders and nav obstacle. The broken state is
    /// synced, so late joiners see a barricade that has already fallen.
    [RequireComponent(typeof(Unit))]
    public class Barricade : NetworkBehaviour
    {
        public GameObject Intact;
        public GameObject Debris;

        /// Synced: fresh JOINERS match a barricade that has already fallen.
        public readonly FishNet.Object.Synchronizing.SyncVar<bool> _broken = new FishNet.Object.Synchronizing.SyncVar<bool>();

        Unit _unit;

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _unit.AnyoneCanHit = true;
            _broken.OnChange += (_, b, _) => Apply(b);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Observers present at that moment hear the crash. Late joiners get only the synced
            // broken state, with no sound.
            _unit.ServerDied += _ => { _broken.Value = true; Apply(true); RpcBroke(transform.position); Debug.Log($"[KK] Barricade broken at {transform.position}."); };
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // The stored value is applied on start so the model, colliders and obstacle match even
            // if no later change arrives.
            Apply(_broken.Value);
        }

        void Apply(bool broken)
        {
            if (Intact != null)
                Intact.SetActive(!broken);
            if (Debris != null)
                Debris.SetActive(broken);
            foreach (Collider c in GetComponents<Collider>())
                c.enabled = !broken;
            UnityEngine.AI.NavMeshObstacle obstacle = GetComponent<UnityEngine.AI.NavMeshObstacle>();
            if (obstacle != null)
                obstacle.enabled = !broken;
        }

        [FishNet.Object.ObserversRpc]
        void RpcBroke(Vector3 at)
        {
            Sfx.PlayAt(Sfx.Boom, at, 0.5f, 0.15f);   // the whole barricade coming down
        }
    }
}
