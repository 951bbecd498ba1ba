/*
 * On the server, the barrel's death arms a 0.6-second fuse, credits its last attacker and has
 * every observer play a hiss. When the fuse runs out, Update damages each other living unit by its
 * distance, passes the blast to TownRuins, broadcasts the bang and despawns. Observers note the
 * blast in ImpactFx, play the sound and show the prefab.
 */
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>An oil drum that explodes a moment after it is destroyed, damaging
    /// the units and buildings around it.</summary>
    [RequireComponent(typeof(Unit))]
    public class KeroseneBarrel : NetworkBehaviour
    {
        public GameObject BlastPrefab;
        Unit _unit;
        Unit _lastHitBy;
        /// <summary>
        /// Zero means no fuse is armed; Update resets it to zero before acting, so the blast runs
        /// once.
        /// </summary>
        float _boomAt;

        public override void Awake()
        {
            _unit = GetComponent<Unit>();
            _unit.AnyoneCanHit = true;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _unit.ServerDied += _ =>
            {
                _lastHitBy = _unit.LastAttacker;
                _boomAt = Time.time + 0.6f;     // the crackle first — a fuse, not a delete
                RpcHiss();
            };
        }

        void Update()
        {
            if (!IsServerInitialized || _boomAt <= 0f || Time.time < _boomAt) return;
            _boomAt = 0f;

            Vector3 c = transform.position;
            foreach (var u in new System.Collections.Generic.List<Unit>(Unit.All))
            {
                if (u == null || u == _unit || !u.Alive) continue;
                bool building = u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate;
                float d = Vector3.Distance(u.transform.position, c);
                // Buildings not open to anyone are measured 3 units closer, so one 5 away takes
                // damage as if 2 away.
                if (building && !u.AnyoneCanHit) d = Mathf.Max(0f, d - 3f);
                int dmg = KeroseneRules.Damage(d, building);
                if (dmg <= 0) continue;
                // The last attacker is credited only on targets anyone may hit; others take
                // environment damage.
                if (u.AnyoneCanHit) u.ServerExplosiveDamage(dmg, _lastHitBy, Team.None);
                else u.ServerEnvironmentDamage(dmg);
            }
            // The ruins take the damage a building at the very centre would.
            TownRuins.ServerBlast(c, 5f, KeroseneRules.Damage(0f, true));
            Debug.Log($"[DRAVOLIN] Kerosene barrel blew up at {c}.");
            RpcBang(c);
            Despawn();
        }

        [ObserversRpc] void RpcHiss() { Sfx.PlayAt(Sfx.Fuse, transform.position, 0.8f, 0.1f); }

        [ObserversRpc]
        void RpcBang(Vector3 pos)
        {
            ImpactFx.NoteBlast(pos);
            Sfx.PlayAt(Sfx.Boom, pos, 1f, 0.05f);
            if (BlastPrefab != null && !Application.isBatchMode)
            {
                var fx = Object.Instantiate(BlastPrefab, pos, Quaternion.identity);
                fx.SetActive(true);
                Object.Destroy(fx, 5f);
            }
        }
    }
}
