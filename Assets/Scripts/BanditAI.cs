using System;
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// Armed camp raider. Holds around its camp, shoots hostiles it can see and
    /// reach, turns on whoever recently hurt it, and follows raid orders from the
    /// server. The server drives movement through NpcAgent; observers play the shots.
    [RequireComponent(typeof(Unit), typeof(NpcAgent))]
    public class BanditAI : NetworkBehaviour
    {
        public float Speed        = 4.3f;
        public float AggroRange   = 16f;   // how far it will come for a target
        public float LeashRange   = 38f;   // how far from camp it'll chase
        public float AttackRange  = 14f;
        public float AttackCooldown = 1.2f;

        /// The weapon whose muzzle and effects play each shot.
        public Swing Weapon;

        Unit _unit;
        NpcAgent _nav;
        Vector3 _wander;
        float _wanderTimer;
        float _nextAttack;
        /// The bandit's burst pacing at whoever it CURRENTLY keeps shooting.
        /// Switching to a different target starts a fresh one — a shot's miss
        /// odds shouldn't bleed across targets.
        Unit _aimedAt;
        int _shotsOnTarget;
        /// Server: the target's measured crossing, so aim tracks what the
        /// target is doing NOW.
        readonly TargetMotion _aimMotion = new TargetMotion();

        // Raid order from the server: a destination, a team to leave alone,
        // and the time the order runs out.
        Vector3 _raidTo;
        float _raidUntil;
        Team _spare;

        public void ServerRaid(Vector3 target, Team spare, float seconds)
        {
            _raidTo    = GameMap.OnNav(target, 6f);
            _spare     = spare;
            // A duration of zero or less leaves the bandit out of raid mode at once.
            _raidUntil = Time.time + seconds;
        }

        /// Nearest live unit that is neither a bandit, nor on the spared team,
        /// nor without a team.
        Unit NearestNotSpared(float range)
        {
            Unit best = null;
            // Starts at range squared, so only units strictly inside the range qualify. Returns
            // null when none do.
            float bestSq = range * range;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team == Team.Bandits || u.Team == _spare || u.Team == Team.None) continue;
                float d = (u.transform.position - transform.position).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = u; }
            }
            return best;
        }

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _nav  = GetComponent<NpcAgent>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _unit.ServerDied += _ => {
                if (GameServer.Instance != null) GameServer.Instance.OnBanditDied();
                _unit.ServerDespawnSoon(0.35f);
            };
            _wander = transform.position;
            // A random first delay of up to one cooldown keeps bandits spawned together from
            // firing in the same frame.
            _nextAttack = Time.time + UnityEngine.Random.Range(0f, AttackCooldown);
        }

        void Update()
        {
            // Only the server picks targets, moves and rolls shots; observers see each shot
            // through ObserversShot.
            if (!IsServerInitialized || !_unit.Alive) return;

            if (_unit.Stunned) { _nav.Stop(); return; }

            Vector3 camp = GameMap.Instance != null ? GameMap.Instance.BanditCamp.position : transform.position;

            // An active raid order replaces the camp and the target choice.
            DRAVOLIN.Core.AiProfile ai = GameServer.Ai;
            bool raiding = Time.time < _raidUntil;
            if (raiding) camp = _raidTo;
            Unit target = raiding
                ? NearestNotSpared(Mathf.Max(ai.GunRange, AggroRange * ai.SightScale))
                : Unit.FindBestHostile(transform.position, Team.Bandits,
                      Mathf.Max(ai.GunRange, AggroRange * ai.SightScale), in ai);
            // Whoever hurt it in the last 4 s becomes the target only when no other target was
            // found. The leash check below still applies.
            if (target == null) target = _unit.RecentAttacker(4f);   // someone is hurting one of us

            // The leash is measured from the camp, or from the raid point while raiding, and not
            // from the bandit itself.
            bool haveTarget = target != null && Vector3.Distance(target.transform.position, camp) <= LeashRange * ai.SightScale;
            if (haveTarget)
            {
                float dist = _nav.FlatDistance(target.transform.position);
                if (dist <= ai.GunRange && _unit.HasClearShot(target))
                {
                    UnityEngine.AI.NavMeshAgent ag = _nav.Agent;
                    // Read before Stop so the miss odds still see that the bandit was moving this
                    // frame. The test means faster than 1 m/s.
                    bool wasMoving = ag != null && ag.enabled && ag.velocity.sqrMagnitude > 1f;
                    _nav.Stop();
                    NpcMove.Face(transform, target.transform.position);
                    if (target != _aimedAt)
                    {
                        _aimedAt = target;
                        _shotsOnTarget = 0;
                        _aimMotion.Reset();
                        // A new target costs a reaction delay before the first shot. Max keeps a
                        // cooldown that already runs later than that.
                        _nextAttack = Mathf.Max(_nextAttack, Time.time + ai.ReactionSeconds);
                    }
                    Vector3 aimAt = target.transform.position;
                    // Sampled every frame while in range, before the fire check, so the speed
                    // passed to MissChance includes this frame.
                    _aimMotion.Note(aimAt.x, aimAt.z, Time.time);
                    if (Time.time >= _nextAttack)
                    {
                        _nextAttack = Time.time + AttackCooldown * ai.CooldownScale;
                        MatchState.Instance?.ServerShotReveal(_unit);
                        float missChance = NpcShot.MissChance(transform.position, target,
                            WeaponKind.Revolver, _aimMotion.Speed, wasMoving, _shotsOnTarget, 0, GameServer.Difficulty);
                        // Counted after MissChance, so the first shot at a target is rolled with a
                        // count of 0.
                        _shotsOnTarget++;
                        bool hit = !NpcAimRules.Misses(UnityEngine.Random.value, missChance);
                        if (hit)
                            target.ServerDamage(AiDifficultyRules.Damage(10, ref ai), _unit);
                        Vector3 flash = aimAt + Vector3.up * 1.6f;
                        // On a hit, ObserversShot returns before it reads the end, normal and
                        // surface arguments.
                        if (hit) ObserversShot(flash, false, Vector3.zero, Vector3.zero, 255);
                        else
                        {
                            Vector3 e = NpcShot.MissEnd(transform.position + Vector3.up * 1.5f, _unit, target, out Vector3 n, out byte s);
                            ObserversShot(flash, true, e, n, s);
                        }
                    }
                    // With a clear shot the bandit stands still: nothing below runs this frame.
                    return;
                }
                // Out of gun range it stops at 80% of that range, e.g. GunRange 20 gives 16. In
                // range but without a clear shot, it closes to 1.5 to find a line.
                _nav.MoveTo(target.transform.position, Speed, dist > ai.GunRange ? ai.GunRange * 0.8f : 1.5f);
            }
            else
            {
                // Cleared so that a target picked up again later pays the reaction delay again.
                _aimedAt = null;
                if (raiding)
                {
                    _nav.MoveTo(_raidTo, Speed, 4f);
                    return;
                }
                // Nothing hostile: amble around the camp.
                _wanderTimer -= Time.deltaTime;
                if (_wanderTimer <= 0f)
                {
                    // A new wander point every 3–7 s, within 10 m of the camp, walked at 40% of
                    // full speed.
                    _wanderTimer = UnityEngine.Random.Range(3f, 7f);
                    Vector2 c = UnityEngine.Random.insideUnitCircle * 10f;
                    _wander = GameMap.OnNav(camp + new Vector3(c.x, 0, c.y), 6f);
                }
                _nav.MoveTo(_wander, Speed * 0.4f, 0.5f);
            }
        }

        [ObserversRpc]
        void ObserversShot(Vector3 aim, bool miss, Vector3 end, Vector3 normal, byte surface)
        {
            if (Weapon != null) Weapon.Play();
            CharacterModel model = GetComponent<CharacterModel>();
            if (model != null) model.NoteAimAt(aim);
            // Without a weapon or muzzle, the tracer starts 1.5 above the bandit's position.
            Vector3 from = Weapon != null && Weapon.Muzzle != null ? Weapon.Muzzle.position : transform.position + Vector3.up * 1.5f;
            if (Weapon != null) ImpactFx.UseMaterialFrom(Weapon.MuzzleFx);
            if (!miss)
            {
                ImpactFx.Tracer(from, ImpactFx.TracerEnd(from, aim, false));
                ImpactFx.NoteShot(aim, aim - from);
                return;
            }
            NpcShot.PlayMiss(this, from, aim, end, normal, surface);
        }
    }
}
