/*
 * Each frame the owning marshal's body is steered through the motor's bot inputs while he commands
 * from the desk. Update chooses among staying put in shelter, running to shelter, fighting,
 * waiting, and returning to the seat. A threat is a visible hostile within ThreatRadius, or damage
 * taken in the last three seconds; it resets the calm timer, and GoSit runs only after CalmSeconds
 * of calm. Near the chair he is moved by short teleports in StandUp and GoSit, and Unstick plus
 * the sit give-up timer recover from stalls. Release hands control back when he descends, dies or
 * the king is disabled, when autopilot is on, when there is no match or a winner exists, or while
 * OnTheWay is set.
 */
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// Drives the marshal's body while he commands: he sits at the desk when things are quiet,
    /// and hides in shelter or fights back when threatened.
    /// </summary>
    [RequireComponent(typeof(PlayerAvatar))]
    public class MarshalSeat : MonoBehaviour
    {
        /// <summary>How close a fight has to be</summary>
        public const float ThreatRadius = 24f;

        /// <summary>How long after a threat before the seat is the plan again</summary>
        public const float CalmSeconds = 4f;

        /// <summary>Reaching the seat</summary>
        public const float SeatTolerance = 0.35f;

        /// <summary>
        /// Distance of the points beside the chair he stands up to; closer than this to
        /// the seat he is slid onto it directly.
        /// </summary>
        public const float ChairExitDistance = 1.6f;

        /// <summary>Up out of the chair</summary>
        public const float StandUpSpeed = 3f;

        /// <summary>
        /// How long without progress toward the seat before he is put back at it
        /// </summary>
        public const float SitGiveUpSeconds = 8f;

        PlayerAvatar _avatar;
        KingCommand _king;
        CharacterModel _model;

        /// <summary>
        /// True while this component has set BotControlled. Release only acts then, so it does not
        /// keep resetting the motor every frame.
        /// </summary>
        bool _driving;
        /// <summary>
        /// -1 means no reading yet, so the first frame never counts as damage.
        /// </summary>
        float _lastHealth = -1f;
        /// <summary>
        /// The -999 starting values put every timer far in the past, so none is active at spawn.
        /// </summary>
        float _hurtAt = -999f;
        /// <summary>
        /// The last seen foe. It is kept while out of sight until it dies or moves beyond 1.6 ×
        /// ThreatRadius, which is 38.4.
        /// </summary>
        Unit _foe;
        float _calmSince;
        Vector3 _lastPos;
        float _stuckFor;
        Unit _goal;
        float _sitProgressAt;
        readonly NavSteer _steer = new NavSteer();
        /// <summary>
        /// Time of the last threat; MarshalShelterRules.CanLeave judges from the time since then.
        /// </summary>
        float _threatAt = -999f;
        /// <summary>
        /// Throttles RequestShelter calls: once a second inside shelter, twice a second at the
        /// door.
        /// </summary>
        float _askedAt = -999f;
        /// <summary>
        /// The nearest distance to the seat reached during the current unbroken run of GoSit
        /// frames, with the frame of the last call.
        /// </summary>
        float _sitBest = float.MaxValue;
        int _sitFrame = -10;
        /// <summary>
        /// While set, he is being slid from the chair to _exit before any other movement.
        /// </summary>
        bool _standing;
        Vector3 _exit;
        /// <summary>
        /// A sidestep chosen by Unstick, forced until _unstickUntil.
        /// </summary>
        float _unstickUntil;
        Vector3 _unstickDir;
        /// <summary>
        /// Tracks the aimed foe's movement and the shots fired at it, which feed the miss chance.
        /// </summary>
        readonly TargetMotion _aimMotion = new TargetMotion();
        Unit _aimedAt;
        int _shotsOnTarget;
        float _nextShot;

        void Awake()
        {
            _avatar = GetComponent<PlayerAvatar>();
            _king = GetComponent<KingCommand>();
            _model = GetComponentInChildren<CharacterModel>();
        }

        Transform Seat => GameMap.Instance != null && _avatar != null
            ? GameMap.Instance.Seat(_avatar.Team)
            : null;

        /// <summary>
        /// Sitting in his chair
        /// </summary>
        public bool Seated
        {
            get
            {
                var seat = Seat;
                if (_king == null || seat == null || _king.Descended ||
                    !_avatar.Unit.Alive)
                    return false;
                var d = transform.position - seat.position;
                d.y = 0f;
                return d.sqrMagnitude <= SeatTolerance * SeatTolerance;
            }
        }

        void Update()
        {
            // This runs before the owner check, so every copy's model follows Seated.
            if (_model != null)
                _model.SitTarget = Seated ? 1f : 0f;

            if (_king == null || !_king.IsOwner)
                return;

            var motor = _avatar.Motor;
            // He is driven only while commanding: king enabled, not descended, alive, and
            // autopilot off.
            bool drill = _king.enabled && !_king.Descended && _avatar.Unit.Alive &&
                         !Autopilot.Enabled;
            var match = MatchState.Instance;

            if (!drill || match == null || match.Winner != DRAVOLIN.Core.Team.None ||
                _king.OnTheWay)
            {
                Release(motor);
                return;
            }

            float health = _avatar.Unit.Health;
            // Any drop in health since the last frame counts as being hurt now.
            if (_lastHealth >= 0f && health < _lastHealth)
                _hurtAt = Time.time;
            _lastHealth = health;

            var seenFoe = Unit.FindNearestHostile(transform.position, _avatar.Team,
                                                  ThreatRadius, false);
            // Hostiles hidden by fog do not count as seen.
            if (seenFoe != null && !FogView.IsVisible(seenFoe))
                seenFoe = null;

            if (seenFoe != null || Time.time - _hurtAt < 3f)
            {
                _calmSince = Time.time;
                if (seenFoe != null)
                    _foe = seenFoe;
            }
            // The foe is dropped once dead or past 38.4 units, even after it was last seen.
            if (_foe != null &&
                (!_foe.Alive ||
                 Vector3.Distance(_foe.transform.position, transform.position) >
                     ThreatRadius * 1.6f))
                _foe = null;

            _driving = true;
            motor.BotControlled = true;
            motor.BotSprint = false;

            // In shelter he stands still. Hostiles within 30 of the shelter unit refresh
            // _threatAt, and once CanLeave allows it, RequestShelter is called with null, at most
            // once a second.
            if (_king.Sheltered)
            {
                motor.BotMove = Vector3.zero;
                var holder = _king.ShelterUnit;
                if (holder != null &&
                    Unit.FindNearestHostile(holder.transform.position, _avatar.Team,
                                            30f, false) !=
                        null)
                    _threatAt = Time.time;
                if (MarshalShelterRules.CanLeave(Time.time - _threatAt) &&
                    Time.time - _askedAt > 1f)
                {
                    _askedAt = Time.time;
                    _king.RequestShelter(null);
                }
                _calmSince = Time.time;
                _steer.Clear();
                // Calm and sit progress restart, so he waits CalmSeconds after shelter before
                // heading for the seat.
                _sitBest = float.MaxValue;
                return;
            }

            bool threatened = _foe != null ||
                              Time.time - _hurtAt < 3f;
            // Whether he fights back is decided from the foe's health fraction and its flat
            // distance.
            bool fightsBack = _foe != null &&
                              MarshalShelterRules.FightsBack(HealthOf(_foe),
                                  Flat(_foe.transform.position - transform.position));
            // He flees to the nearest shelter within SeekRadius. If none is found, he falls
            // through to fighting or waiting.
            if (threatened && !fightsBack)
            {
                _threatAt = Time.time;
                if (_goal == null || !_goal.Alive)
                    _goal = KingCommand.FindShelter(transform.position, _avatar.Team,
                                                    MarshalShelterRules.SeekRadius);
                if (_goal != null)
                {
                    // Leaving the chair comes first. While StandUp slides him, it owns this
                    // frame's movement.
                    if (StandUp(motor, _goal.transform.position))
                        return;
                    GoHide(motor);
                    return;
                }
            }
            else if (!threatened)
                _goal = null;

            if (_foe != null)
            {
                if (StandUp(motor, _foe.transform.position))
                    return;
                Fight(motor);
                return;
            }

            // After a threat he stands still until CalmSeconds have passed without one.
            if (Time.time - _calmSince < CalmSeconds)
            {
                motor.BotMove = Vector3.zero;
                return;
            }

            GoSit(motor);
        }

        void Fight(FpsMotor motor)
        {
            var to = _foe.transform.position - transform.position;
            to.y = 0f;
            float distance = to.magnitude;
            // He fights at 85% of gun range; with range 40 that is 34, he sprints beyond 47.6, and
            // he backs off at 0.6 speed inside 6.
            float standoff = motor.Gun.Range * 0.85f;

            motor.BotLookAt(_foe.transform.position);
            if (distance > standoff)
            {
                var path = _steer.Direction(transform.position,
                                            _foe.transform.position);
                motor.BotMove = path.sqrMagnitude > 0.001f
                    ? path.normalized
                    : to.normalized;
                Unstick(motor, path);
            }
            else
            {
                motor.BotMove = distance < 6f ? -to.normalized * 0.6f : Vector3.zero;
            }
            motor.BotSprint = distance > standoff * 1.4f;

            // Moving is reported while closing in or backing off, which feeds the miss chance.
            ReturnFire(motor, _foe,
                       distance > standoff || distance < 6f);
        }

        void GoSit(FpsMotor motor)
        {
            var seat = Seat;
            if (seat == null)
            {
                motor.BotMove = Vector3.zero;
                return;
            }
            // A gap of more than one frame since the last GoSit resets the best distance, so
            // progress is measured only over an unbroken run.
            if (Time.frameCount - _sitFrame > 1)
                _sitBest = float.MaxValue;
            _sitFrame = Time.frameCount;

            var to = seat.position - transform.position;
            to.y = 0f;
            float distance = to.magnitude;

            // Within 0.35 of the seat he is snapped exactly onto it and faces three units along
            // seat.forward.
            if (distance <= SeatTolerance)
            {
                motor.BotMove = Vector3.zero;
                if (distance > 0.05f)
                    motor.Teleport(new Vector3(seat.position.x,
                                               transform.position.y, seat.position.z));
                motor.BotLookAt(seat.position + seat.forward * 3f);
                _stuckFor = 0f;
                _sitBest = float.MaxValue;
                return;
            }

            // close to the chair walking gets blocked, so he is slid onto the seat directly
            if (distance < ChairExitDistance)
            {
                motor.BotMove = Vector3.zero;
                // At 2.5 units per second, the last 1.25 units from 1.6 down to 0.35 take about
                // 0.5 s.
                motor.Teleport(Vector3.MoveTowards(transform.position, new Vector3(seat.position.x,
                                                       transform.position.y,
                                                       seat.position.z), 2.5f * Time.deltaTime));
                return;
            }

            var path = _steer.Direction(transform.position, seat.position);
            // If the steer gives no direction, he heads straight at the seat.
            if (path.sqrMagnitude < 0.001f)
                path = to;

            motor.BotLookAt(transform.position + path);
            motor.BotMove = path.normalized;
            motor.BotSprint = distance > 12f;

            Unstick(motor, path);

            // if he makes no headway toward the chair for a while, he is put back at it
            if (distance < _sitBest - 0.5f)
            {
                // Progress counts only in 0.5-unit steps: from a best of 10, reaching 9.4 restarts
                // the timer, but 9.6 does not.
                _sitBest = distance;
                _sitProgressAt = Time.time;
                return;
            }
            // After 8 s with no such step, he is teleported onto the seat.
            if (Time.time - _sitProgressAt > SitGiveUpSeconds)
            {
                Debug.LogWarning($"[DRAVOLIN] Marshal's body found no way back to the desk " +
                                 $"({distance:0} m) – put back at it.");
                motor.Teleport(seat.position);
                _sitBest = float.MaxValue;
            }
        }

        void GoHide(FpsMotor motor)
        {
            // Close enough to the building, he stops and asks for shelter at most twice a second.
            if (KingCommand.DistanceToBuilding(_goal, transform.position) <= MarshalShelterRules.EnterReach)
            {
                motor.BotMove = Vector3.zero;
                if (Time.time - _askedAt > 0.5f)
                {
                    _askedAt = Time.time;
                    _king.RequestShelter(_goal);
                }
                return;
            }
            var path = _steer.Direction(transform.position,
                                        _goal.transform.position);
            if (path.sqrMagnitude < 0.001f)
            {
                path = _goal.transform.position - transform.position;
                path.y = 0f;
            }
            motor.BotMove = path.sqrMagnitude > 0.001f ? path.normalized : Vector3.zero;
            motor.BotSprint = true;

            // ReturnFire returns false when no shot is possible; he then looks along his path
            // instead.
            if (!ReturnFire(motor, _foe, true))
                motor.BotLookAt(transform.position + path);

            Unstick(motor, path);
            // Any interruption restarts the progress measure for the next return to the seat.
            _sitBest = float.MaxValue;
        }

        /// <summary>
        /// Returns true while it is sliding him to the exit point, which tells the caller to skip
        /// its own movement this frame.
        /// </summary>
        bool StandUp(FpsMotor motor, Vector3 toward)
        {
            var seat = Seat;
            if (seat == null)
            {
                _standing = false;
                return false;
            }
            // The stand-up starts only within 1.2 of the seat. Farther away he counts as already
            // up.
            if (!_standing)
            {
                if (Flat(transform.position - seat.position) >
                    1.2f)
                    return false;
                _exit = ChairExit(seat, toward);
                _standing = true;
                // The steer is cleared because the slide moves him off any path it had.
                _steer.Clear();
            }

            var to = new Vector3(_exit.x, transform.position.y, _exit.z);
            if (Flat(to - transform.position) < 0.05f)
            {
                _standing = false;
                return false;
            }

            motor.BotMove = Vector3.zero;
            // At 3 units per second, a 1.6-unit exit takes about 0.53 s.
            motor.Teleport(Vector3.MoveTowards(transform.position, to, StandUpSpeed * Time.deltaTime));
            if (_foe != null)
                ReturnFire(motor, _foe, true);
            return true;
        }

        Vector3 ChairExit(Transform seat, Vector3 toward)
        {
            // Candidates lie 1.6 from the seat: behind seat.forward, and to either side. If all
            // are blocked, the point behind seat.forward is returned at the seat's own height.
            var front = seat.position - seat.forward * ChairExitDistance;
            var best = front;
            float bestScore = float.MaxValue;
            var options = new[]
            {
                front,
                seat.position + seat.right * ChairExitDistance,
                seat.position - seat.right * ChairExitDistance,
            };
            foreach (var o in options)
            {
                var p = new Vector3(o.x, transform.position.y, o.z);
                // A capsule of radius 0.35 from 0.45 to 1.5 above the point, on all layers but
                // ignoring triggers, rules out occupied spots.
                if (Physics.CheckCapsule(p + Vector3.up * 0.45f,
                                         p + Vector3.up * 1.5f, SeatTolerance,
                                         ~0, QueryTriggerInteraction.Ignore))
                    continue;
                // Among free points, the one nearest the target in the flat plane wins.
                float score = Flat(toward - p);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            return best;
        }

        void Unstick(FpsMotor motor, Vector3 dir)
        {
            // _lastPos updates only when Unstick runs, so the first call after a pause can see a
            // large move.
            float moved = (transform.position - _lastPos).magnitude;
            _lastPos = transform.position;

            if (Time.time < _unstickUntil)
            {
                motor.BotMove = _unstickDir;
                return;
            }
            // He counts as stuck when moving under 0.5 units per second; after more than 1 s of
            // that, he sidesteps.
            _stuckFor = moved < 0.5f * Time.deltaTime ? _stuckFor + Time.deltaTime : 0f;
            if (_stuckFor <= 1f)
                return;

            _stuckFor = 0f;
            _steer.Clear();
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
            // Crossing up with the heading gives a flat perpendicular. A random side is held for
            // 0.6 s.
            var side = Vector3.Cross(Vector3.up, dir);
            _unstickDir = Random.value < 0.5f ? side : -side;
            _unstickUntil = Time.time + 0.6f;
            motor.BotMove = _unstickDir;
        }

        bool ReturnFire(FpsMotor motor, Unit foe, bool moving)
        {
            // False means no shot is possible, so the caller may aim elsewhere.
            if (foe == null || !foe.Alive || foe.Shielded)
                return false;
            var aim = foe.transform.position;
            if (Flat(aim - transform.position) > motor.Gun.Range ||
                !_avatar.Unit.HasClearShot(foe))
                return false;

            motor.BotLookAt(aim);
            // A new target resets the shot count and motion history used for the miss chance.
            if (foe != _aimedAt)
            {
                _aimedAt = foe;
                _shotsOnTarget = 0;
                _aimMotion.Reset();
            }
            _aimMotion.Note(aim.x, aim.z, Time.time);
            // During cooldown he keeps aiming and still reports true.
            if (Time.time < _nextShot)
                return true;
            _nextShot = Time.time + motor.Gun.Cooldown;

            float miss = NpcShot.MissChance(transform.position, foe,
                                            motor.CurrentWeapon, _aimMotion.Speed,
                                            moving, _shotsOnTarget, 0,
                                            AiDifficulty.Normal);
            _shotsOnTarget++;
            // A miss aims at a point from MissAim. A hit aims 1.1 above the foe's position.
            var shot = NpcAimRules.Misses(Random.value, miss)
                ? NpcShot.MissAim(transform.position + Vector3.up * 1.5f, foe)
                : aim + Vector3.up * 1.1f;
            motor.RequestAttackAt(shot);
            return true;
        }

        /// <summary>
        /// Health as a fraction; a MaxHealth of zero or less counts as full health.
        /// </summary>
        static float HealthOf(Unit u) =>
            u.MaxHealth <= 0 ? 1f : (float)u.Health / u.MaxHealth;

        static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        void Release(FpsMotor motor)
        {
            if (!_driving || motor == null)
                return;
            _driving = false;
            _foe = null;
            _standing = false;
            motor.BotMove = Vector3.zero;
            motor.BotSprint = false;
            // BotControlled stays on under autopilot, which uses the same motor inputs.
            if (!Autopilot.Enabled)
                motor.BotControlled = false;
        }
    }
}
