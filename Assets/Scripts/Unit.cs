using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// A networked combatant or structure. Health lives here on the server, the team is the
    /// source of truth for who is hostile to whom, and everything else — movement, targeting,
    /// animation — reacts to it.
    /// </summary>
    public class Unit : NetworkBehaviour
    {
        /// <summary>
        /// Units register on network start and are removed on stop.
        /// </summary>
        public static readonly List<Unit> All = new List<Unit>();

        public readonly SyncVar<int> _hp = new SyncVar<int>();
        public readonly SyncVar<int> _max = new SyncVar<int>();
        public readonly SyncVar<byte> _team = new SyncVar<byte>();

        [SerializeField] UnitKind _kind;
        [SerializeField] int _maxHealth = 100;
        [Tooltip("Renderers tinted with the team colour.")]
        [SerializeField] Renderer[] _tinted = new Renderer[0];

        [NonSerialized] public bool Shielded;
        [NonSerialized] public bool Militia;
        [NonSerialized] public float BulletShare = 1f;
        /// <summary>Server hook that may reduce non-explosive damage; zero or less cancels the hit.</summary>
        [NonSerialized] public Func<int, int> ServerAbsorb;
        /// <summary>Lets any team damage this unit, bypassing the hostility check.</summary>
        [NonSerialized] public bool AnyoneCanHit;
        [NonSerialized] public float StunnedUntil;
        [NonSerialized] public float ShotRevealAt = -99f;

        /// <summary>Buildings flagged as vehicles take bullet damage at the vehicle rate instead of the building rate.</summary>
        [NonSerialized] public bool Vehicle;

        public const float BulletShareOnBuildings = 0.1f;

        /// <summary>When it last took damage, so towers can prefer the thing hitting them.</summary>
        public float LastDamagedAt { get; private set; } = -999f;
        int _seenHp = -1;
        float _gruntAt = -1f;

        public UnitKind Kind => _kind;
        public Team Team => (Team)_team.Value;
        public int Health => _hp.Value;
        /// <summary>
        /// Until the server's value syncs, _max is 0 and the serialized value is shown.
        /// </summary>
        public int MaxHealth => _max.Value > 0 ? _max.Value : _maxHealth;
        /// <summary>
        /// Takes effect only when OnStartServer builds the vitality; after that, ServerRestoreTo
        /// changes a live unit.
        /// </summary>
        public void ServerOverrideMaxHealth(int maxHealth) => _maxHealth = maxHealth;
        public bool Alive => _hp.Value > 0;
        public bool Stunned => Time.time < StunnedUntil;

        /// <summary>What this unit is riding, if anything. Its colliders never block this unit's shots.</summary>
        [NonSerialized] public Unit RidingOn;

        public event Action<Unit> ServerDied;

        Vitality _vitality;
        MaterialPropertyBlock _mpb;

        public override void Awake()
        {
            base.Awake();
            var structure = GetComponent<Structure>();
            // Structures take their kind and health from Balance, overriding the serialized ones.
            if (structure != null)
            {
                _kind = UnitKind.Building;
                _maxHealth = Balance.HealthOf(structure.Type);
            }

            // Tints on every team change, on the server and on clients.
            _team.OnChange += (prev, next, asServer) => ApplyTint();
        }

        void WatchHealth()
        {
            // Client-side effects only.
            if (!IsClientInitialized) return;
            int now = _hp.Value;
            int was = _seenHp;
            _seenHp = now;
            // On the first look (seen is −1), when already dead, or when healed or unchanged,
            // nothing happens.
            if (was <= 0 || now >= was) return;

            var structure = GetComponent<Structure>();
            // A building's death shows a collapse and no grunt.
            if (now <= 0 && structure != null)
            {
                BuildingCollapse.SpawnFrom(this);
                return;
            }

            CharacterModel model = GetComponent<CharacterModel>();
            if (model == null) return;

            if (now > 0) model.Flinch();
            else Corpse.SpawnFrom(model, ObjectId);
            Grunt(model);
        }

        void Grunt(CharacterModel model)
        {
            if (!WeaponSoundRules.HurtDue(Time.time, _gruntAt)) return;
            _gruntAt = Time.time;
            Sfx.PlayNear(Sfx.Pick(WeaponSoundRules.HurtGroup(model.IsFemale)),
                transform.position + Vector3.up * 1.5f, 0.8f, WeaponSoundRules.HurtHearMetres);
        }

        /// <summary>Removes a visual pawn once its corpse, wreck or collapse has had time to read.</summary>
        public void ServerDespawnSoon(float delay = 0.35f)
            => Invoke(nameof(ServerDespawnNow), delay);

        void ServerDespawnNow()
        {
            // Skips units already despawned by then.
            if (IsServerInitialized && IsSpawned)
                Despawn();
        }

        /// <summary>
        /// Must run before OnStartServer for maxHealth to take effect.
        /// </summary>
        public void Configure(UnitKind kind, int maxHealth, Renderer[] tinted)
        {
            _kind = kind;
            _maxHealth = maxHealth;
            _tinted = tinted;
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            // Remove the same registered instance on host/client without waiting for pool resets.
            All.Remove(this);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The vitality exists only on the server, so methods that check it do nothing on
            // clients.
            _vitality = new Vitality(_maxHealth);
            _max.Value = _maxHealth;
            _hp.Value = _maxHealth;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            ApplyTint();
        }

        public void ServerSetTeam(Team team)
        {
            _team.Value = (byte)team;
            ApplyTint();
        }

        public void ServerDamage(int amount, Team attackerTeam) => ServerDamage(amount, attackerTeam, null, false);

        /// <summary>Faction-aware damage overload. Aura/splash callers use this to avoid allies and neutrals.</summary>
        public bool ServerDamage(int amount, Unit attacker) => attacker != null && ServerDamage(amount, attacker.Team, attacker, false);

        /// <summary>Explosive damage owned by the author, so last-hit payouts do not depend on the projectile still being alive.</summary>
        public bool ServerExplosiveDamage(int amount, Unit attacker, Team attackerTeam)
            => ServerDamage(amount, attacker != null ? attacker.Team : attackerTeam, attacker, true);

        /// <summary>
        /// The order matters. Hostility and shield are checked before LastDamagedAt is set, so
        /// blocked hits never count as recent. Absorbed hits still count, and still set
        /// LastAttacker.
        /// </summary>
        bool ServerDamage(int amount, Team attackerTeam, Unit attacker, bool explosive = false)
        {
            if (!IsServerInitialized || _vitality == null || !Alive) return false;
            if (!AnyoneCanHit && !Factions.AreHostile(attackerTeam, Team)) return false;
            if (Shielded) return false;
            LastDamagedAt = Time.time;
            if (attacker != null) LastAttacker = attacker;

            var guardAi = GetComponent<GuardAI>();
            // Reductions apply in this order: guard, research, bullet rate, king half, then
            // absorb.
            if (guardAi != null) amount = guardAi.AdjustDamage(amount);

            // Researched protection for guards, peasants and healers.
            var match = MatchState.Instance;
            if (match != null && (_kind == UnitKind.Guard || _kind == UnitKind.Peasant || _kind == UnitKind.Healer))
                amount = ResearchRules.DamageTaken(amount, match.TechMask(Team));

            // Explosions skip both bullet rules. A BulletShare of 0.25 on 3 damage gives 0.75,
            // which rounds to 1; the floor keeps any hit at 1 or more.
            if (!explosive && (_kind == UnitKind.Building || _kind == UnitKind.Gate))
                amount = Vehicle ? Balance.BulletDamageToVehicle(amount) : Balance.BulletDamageToBuilding(amount);
            else if (!explosive && BulletShare < 1f)
                amount = Mathf.Max(1, Mathf.RoundToInt(amount * BulletShare));

            // Kings take half of any non-explosive damage.
            if (!explosive && _kind == UnitKind.King)
                amount = Mathf.Max(1, Mathf.RoundToInt(amount * 0.5f));

            if (!explosive && ServerAbsorb != null)
            {
                amount = ServerAbsorb(amount);
                // An absorbed hit leaves health and the hit events untouched.
                if (amount <= 0) return false;
            }

            bool killed = _vitality.Damage(amount);
            _hp.Value = _vitality.Current;
            // The hit event fires before the kill events, and ServerKilled fires before
            // ServerDied.
            RaiseServerHit(attacker, attackerTeam, amount, killed, explosive);
            if (!killed) return false;

            ServerKilled?.Invoke(this, attacker, attackerTeam);
            ServerDied?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Damage from a cause nobody fired. Skips the team and shield checks and credits no attacker.
        /// </summary>
        public void ServerEnvironmentDamage(int amount)
        {
            // No hostility, shield, absorb or attacker rules apply here; zero or negative amounts
            // are ignored.
            if (!IsServerInitialized || _vitality == null || !Alive || amount <= 0) return;
            LastDamagedAt = Time.time;
            bool killed = _vitality.Damage(amount);
            _hp.Value = _vitality.Current;
            RaiseServerHit(null, default(Team), amount, killed, false);

            if (!killed) return;
            ServerKilled?.Invoke(this, null, default(Team));
            ServerDied?.Invoke(this);
        }

        /// <summary>Raised on the server when a unit is killed: victim, attacker (may be null) and attacker team.</summary>
        public static event Action<Unit, Unit, Team> ServerKilled;
        /// <summary>
        /// Drops all subscribers to both static events.
        /// </summary>
        internal static void ResetStatics() { ServerKilled = null; ServerHit = null; }

        /// <summary>Raised on the server for every damage hit, fatal or not.</summary>
        public static event Action<HitInfo> ServerHit;

        void RaiseServerHit(Unit attacker, Team attackerTeam, int amount, bool killed, bool explosive)
        {
            // A local copy keeps a handler that unsubscribes mid-call harmless. A throwing handler
            // is logged and skips the handlers after it, but the damage still stands.
            var hit = ServerHit;
            if (hit == null) return;
            try
            {
                hit(new HitInfo
                {
                    Victim = this,
                    Attacker = attacker,
                    AttackerTeam = attackerTeam,
                    Amount = amount,
                    Killed = killed,
                    Explosive = explosive,
                });
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        public struct HitInfo
        {
            public Unit Victim;
            public Unit Attacker;
            public Team AttackerTeam;
            public int Amount;
            public bool Killed;
            public bool Explosive;
        }

        /// <summary>Last Unit whose server hit counted, or null.</summary>
        public Unit LastAttacker { get; private set; }
        /// <summary>The last attacker if it is still alive and hit within the given seconds, otherwise null.</summary>
        public Unit RecentAttacker(float seconds) =>
            LastAttacker != null && LastAttacker.Alive && Time.time - LastDamagedAt <= seconds ? LastAttacker : null;

        /// <summary>Server heal (Healer/support, existing code calls this).</summary>
        public void ServerHeal(int amount)
        {
            // Ignored without a vitality or with a non-positive amount.
            if (_vitality == null || amount <= 0) return;
            _vitality.Heal(amount);
            _hp.Value = _vitality.Current;
        }

        public void ServerSetHealthFraction(float fraction)
        {
            if (_vitality == null) return;
            _vitality.Restore();
            // The fraction clamps to 0..1 and health never goes below 1: Max 100 at 0.333 gives
            // 33, and at 0 gives 1.
            int target = Mathf.Max(1, Mathf.RoundToInt(_vitality.Max * Mathf.Clamp01(fraction)));
            if (target < _vitality.Current) _vitality.Damage(_vitality.Current - target);
            _hp.Value = _vitality.Current;
        }

        public void ServerRestore()
        {
            if (_vitality == null) return;
            _vitality.Restore();
            _hp.Value = _vitality.Current;
        }

        public void ServerRestoreTo(int maxHealth)
        {
            // A non-positive maximum just restores to the current one.
            if (maxHealth <= 0) { ServerRestore(); return; }
            _maxHealth = maxHealth;
            // Replaces the vitality, so the unit comes back at full health of the new maximum.
            _vitality = new Vitality(maxHealth);
            _max.Value = maxHealth;
            _hp.Value = maxHealth;
        }

        public static Color TeamColor(Team team)
        {
            switch (team)
            {
                case Team.Red: return new Color(0.75f, 0.15f, 0.12f);
                case Team.Blue: return new Color(0.15f, 0.3f, 0.8f);
                case Team.Bandits: return new Color(0.25f, 0.22f, 0.18f);
                default: return Color.gray;
            }
        }

        /// <summary>
        /// 255 marks the unit as not tinted, forcing a tint on the first LateUpdate.
        /// </summary>
        Team _tintedFor = (Team)255;

        void LateUpdate()
        {
            // A team applied before the unit has spawned is retried until the unit is spawned.
            if (_tintedFor != Team) ApplyTint();
            WatchHealth();
        }

        void ApplyTint()
        {
            _tintedFor = Team;
            if (_tinted == null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _mpb.SetColor("_BaseColor", TeamColor(Team));
            foreach (var r in _tinted)
                if (r != null) r.SetPropertyBlock(_mpb);

            // Characters also take the team through their variety or, failing that, their model.
            var model = GetComponent<CharacterModel>();
            // ObjectId is used as the seed only once the unit is spawned.
            int seed = IsSpawned ? ObjectId : 0;
            var variety = GetComponent<CharacterVariety>();
            if (variety == null || !IsSpawned || !variety.Apply(Team, seed))
                if (model != null) model.SetTeam(Team, seed);
            // Unspawned units keep the mark, so the tint is retried once the real seed exists.
            if (!IsSpawned) _tintedFor = (Team)255;

            // Cameo banners follow the same team without changing any server-side faction rule.
            var look = GetComponent<TeamLook>();
            if (look != null) look.Apply(Team);
        }

        public bool HasClearShot(Unit target)
        {
            // Runs from 1.5 m up on the shooter to 1.1 m up on the target.
            Vector3 from = transform.position + Vector3.up * 1.5f;
            Vector3 to = target.transform.position + Vector3.up * 1.1f;
            // The shooter and the target themselves never block the shot.
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Too short to have a direction.
            if (length < 0.01f) return true;

            // Casts against all layers with triggers ignored. Hits come unsorted, so any hit other
            // than the shooter, the target or the mount blocks the shot.
            foreach (var hit in Physics.RaycastAll(from, delta / length, length, ~0, QueryTriggerInteraction.Ignore))
            {
                var other = hit.collider.GetComponentInParent<Unit>();
                if (other == this || other == target) continue;
                // What it is riding does not stand between it and what it is firing at.
                if (other != null && other == RidingOn) continue;
                return false; // terrain or another unit is in the way
            }
            return true;
        }

        /// <summary>
        /// Best-scored living hostile within horizontal range, ignoring structures; the AI profile
        /// decides the score from distance and whether the target is a king.
        /// </summary>
        public static Unit FindBestHostile(Vector3 from, Team team, float range, in AiProfile profile)
        {
            Unit best = null;
            // A lower score is better.
            float bestScore = float.MaxValue;
            float rangeSq = range * range;

            foreach (var unit in All)
            {
                // Shielded units are never chosen.
                if (unit == null || !unit.Alive || unit.Shielded) continue;
                if (!Factions.AreHostile(team, unit.Team)) continue;
                if (unit.Kind == UnitKind.Building || unit.Kind == UnitKind.Gate) continue;
                Vector3 delta = unit.transform.position - from;
                delta.y = 0f;
                float sq = delta.sqrMagnitude;
                // Uses horizontal distance; a unit exactly at range still counts.
                if (sq > rangeSq) continue;

                float score = AiDifficultyRules.TargetScore(Mathf.Sqrt(sq), unit.Kind == UnitKind.King, in profile);
                if (score < bestScore) { bestScore = score; best = unit; }
            }
            return best;
        }

        /// <summary>
        /// Defence structures use this: the nearest living hostile in range, with structures
        /// considered only when includeBuildings is set.
        /// </summary>
        public static Unit FindNearestHostile(Vector3 from, Team team, float range, bool includeBuildings)
        {
            Unit best = null;
            float bestSq = range * range;

            foreach (var unit in All)
            {
                if (unit == null || !unit.Alive || unit.Shielded) continue;
                if (!Factions.AreHostile(team, unit.Team)) continue;
                if (!includeBuildings && (unit.Kind == UnitKind.Building || unit.Kind == UnitKind.Gate)) continue;

                // Uses full 3D distance, unlike FindBestHostile, and a strict test, so a unit
                // exactly at range is left out.
                float sq = (unit.transform.position - from).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = unit; }
            }
            return best;
        }
    }
}
