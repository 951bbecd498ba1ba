using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// A lit stick of dynamite. On the server it goes off after <see cref="FuseSeconds"/>, damaging hostile
    /// units (and any that anyone can hit) within <see cref="Radius"/>, less with distance; buildings and
    /// gates take <see cref="BuildingDamage"/> and are measured from roughly their edge. It can also be
    /// defused before then.
    /// </summary>
    public class Dynamite : NetworkBehaviour
    {
        public const float FuseSeconds = 6f;
        public const float Radius = 7f;
        public const int BuildingDamage = 420;
        public const int PersonDamage = 90;
        public const float DefuseRadius = 2.2f;

        /// <summary>Burning-fuse sparks (shown until the bang).</summary>
        [Tooltip("Burning-fuse sparks (shown until the bang).")]
        public GameObject Sparks;
        /// <summary>Client-only blast look spawned at the bang (fire + smoke), destroyed after a few seconds.</summary>
        [Tooltip("Client-only blast look spawned at the bang (fire + smoke), destroyed after a few seconds.")]
        public GameObject BlastPrefab;

        /// <summary>Every live stick of dynamite.</summary>
        public static readonly List<Dynamite> All = new List<Dynamite>();
        internal static void ResetStatics() => All.Clear();

        /// <summary>The side that lit it, synced to clients.</summary>
        public readonly SyncVar<byte> _team = new SyncVar<byte>();
        public Team Team => (Team)_team.Value;

        Unit _layer;
        float _boomAt;
        AudioSource _hiss;
        float _damageMul = 1f;
        float _radiusMul = 1f;

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // The guard keeps each stick in All only once.
            if (!All.Contains(this)) All.Add(this);
        }
        public override void OnStopNetwork() { base.OnStopNetwork(); All.Remove(this); }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Headless servers skip the fuse sound.
            if (Application.isBatchMode) return;
            _hiss = gameObject.AddComponent<AudioSource>();
            _hiss.clip = Sfx.Fuse; _hiss.loop = true; _hiss.spatialBlend = 1f;
            _hiss.minDistance = 2f; _hiss.maxDistance = 40f;
            _hiss.volume = 0.7f * Mathf.Clamp01(GameSettings.EffectsVolume);
            _hiss.Play();
        }

        public void ServerArm(Unit layer)
        {
            _layer = layer;
            _team.Value = (byte)layer.Team;
            // An armed stick goes off six seconds from now, via Update.
            _boomAt = Time.time + FuseSeconds;
        }

        void Update()
        {
            // A zero _boomAt means unarmed or already gone off, so a stick explodes once; only the
            // server counts down.
            if (!IsServerInitialized || _boomAt <= 0f || Time.time < _boomAt) return;
            _boomAt = 0f;
            Explode();
        }

        public void ServerDetonateNow(float damageMul, float radiusMul)
        {
            // Floored at 0.1 so the radius never reaches zero, which would divide by zero in the
            // falloff below.
            _damageMul = Mathf.Max(0.1f, damageMul);
            _radiusMul = Mathf.Max(0.1f, radiusMul);
            // Zeroing _boomAt first keeps Update from exploding the stick a second time.
            _boomAt = 0f;
            Explode();
        }

        void Explode()
        {
            var at = transform.position;
            var r = Radius * _radiusMul;
            // Walks a copy so the loop holds even if Unit.All changes while damage is dealt.
            foreach (var u in new List<Unit>(Unit.All))
            {
                if (u == null || !u.Alive) continue;
                if (!Factions.AreHostile(Team, u.Team) && !u.AnyoneCanHit) continue;   // friendly units are spared unless anyone can hit them
                var d = Vector3.Distance(u.transform.position, at);
                bool building = u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate;  // measured from roughly their edge
                // Buildings count as 3 closer: one 9 away is treated as 6, inside the radius of 7.
                if (building) d = Mathf.Max(0f, d - 3f);
                if (d > r) continue;
                // Full damage at the centre, 40% at the edge; a person halfway out (3.5 of 7)
                // takes 90 × 0.7 = 63.
                var falloff = 1f - 0.6f * (d / r);
                var amount = Mathf.RoundToInt((building ? BuildingDamage : PersonDamage) * falloff * _damageMul);
                u.ServerExplosiveDamage(amount, _layer, Team);   // credited to whoever lit it
            }
            // The town ruins' ground takes the blast too.
            TownRuins.ServerBlast(at, r, Mathf.RoundToInt(BuildingDamage * _damageMul));
            Debug.Log($"[KK] Dynamite of {Team} went off at {at}.");
            RpcBang(at);
            Despawn();
        }

        /// <summary>Server: someone reached a live stick and defused it.</summary>
        public void ServerDefuse(Unit by)
        {
            Debug.Log($"[KK] Dynamite of {Team} defused by {by.Team}.");
            RpcDefused((byte)by.Team);
            Despawn();
        }

        [ObserversRpc]
        void RpcBang(Vector3 pos)
        {
            ImpactFx.NoteBlast(pos);
            Sfx.PlayAt(Sfx.Boom, pos, 1f, 0.05f);
            if (BlastPrefab != null && !Application.isBatchMode)
            {
                var b = Instantiate(BlastPrefab, pos, Quaternion.identity);
                b.SetActive(true);
                Destroy(b, 5f);
            }
        }

        [ObserversRpc]
        void RpcDefused(byte team)
        {
            var me = PlayerAvatar.Local;
            if (me == null) return;        // no local player
            // The defuser's team sees the success line; every other team sees the loss line.
            GameHud.Announce((byte)me.Team == team ? Loc.T("Fuse stamped out!") : Loc.T("Our dynamite was defused"));
        }
    }
}
