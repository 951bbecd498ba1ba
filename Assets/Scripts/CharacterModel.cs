using UnityEngine;
using Core = DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// Drives the body: plays the shared Humanoid controller when it is there, otherwise poses
    /// the bones by hand. The guns and tools stay where the Mounts place them.
    /// </summary>
    public class CharacterModel : MonoBehaviour
    {
        public Animator Animator;
        public Swing Swing;

        Transform _lUpLeg, _rUpLeg, _lLeg, _rLeg, _lArm, _rArm, _rFore, _lFore, _spine, _hips;
        Vector3 _hipsRest;
        float _breathOffset;
        Transform[] _posed;
        Quaternion[] _rest;
        Vector3 _lastPos;
        float _phase, _speed;
        bool _mountsPlaced;
        Unit _stepUnit;
        FpsMotor _stepMotor;

        // Parameters from the game: Speed, Sit (SitTarget 0..1, smoothed) and Armed.
        [System.NonSerialized] public float SitTarget;
        [System.NonSerialized] public bool Riding;
        float _sit;
        /// <summary>Seated: this much of the body's height is folded away.</summary>
        public const float SitDrop = 0.46f;

        // Who drives the body: with the shared Humanoid controller the clips play as-is and the
        // hand posing bows out. Without it the bones are posed by this script.
        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int SitId = Animator.StringToHash("Sit");
        static readonly int ArmedId = Animator.StringToHash("Armed");
        static readonly int ShootId = Animator.StringToHash("Shoot");
        static readonly int ReloadId = Animator.StringToHash("Reload");
        static readonly int HitId = Animator.StringToHash("Hit");

        static RuntimeAnimatorController _shared;
        static bool _sharedLoaded;
        bool _animated, _armed;
        float _age;
        const float MountSettleSeconds = 0.6f;

        void Awake()
        {
            if (Animator != null && Animator.isHuman)
            {
                _lUpLeg = Animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                _rUpLeg = Animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                _lLeg = Animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                _rLeg = Animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                _lArm = Animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _rArm = Animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _lFore = Animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                _rFore = Animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _spine = Animator.GetBoneTransform(HumanBodyBones.Spine);
                _hips = Animator.GetBoneTransform(HumanBodyBones.Hips);
                SetUpAim();
                if (_hips != null) _hipsRest = _hips.localPosition;
                // Random phase so neighbouring idle units do not breathe in step.
                _breathOffset = Random.value * 10f;
                // Off while the base pose is set and recorded. It stays off if no shared
                // controller loads, and the hand posing takes over.
                Animator.enabled = false;
                ApplyBasePose();
                var controller = SharedController;
                if (controller != null)
                {
                    Animator.runtimeAnimatorController = controller;
                    Animator.applyRootMotion = false;
                    // Bones must update off-screen until the mounts are placed from their
                    // positions. LateUpdate then drops this to CullUpdateTransforms.
                    Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    Animator.enabled = true;
                    _animated = true;
                }
            }
            if (Swing != null)
                Swing.Played += () =>
                {
                    _attackT = 0f;
                    if (_animated) Animator.SetTrigger(ShootId);
                };
            _lastPos = transform.position;
            _stepUnit = GetComponent<Unit>();
            _stepMotor = GetComponent<FpsMotor>();
            var kind = _stepUnit != null ? _stepUnit.Kind : UnitKind.Peasant;
            // Only these kinds, and only with a Swing, count as armed. That gates the Armed
            // parameter, the mount tilt and the aim.
            _armed = Swing != null && (kind == UnitKind.Soldier || kind == UnitKind.King || kind == UnitKind.Guard || kind == UnitKind.Bandit);
        }

        static RuntimeAnimatorController SharedController
        {
            get
            {
                // The flag caches a null result too, so a missing controller is looked up once,
                // not on every Awake. ResetStatics clears both.
                if (!_sharedLoaded) { _sharedLoaded = true;
                    _shared = Resources.Load<RuntimeAnimatorController>("Animation/Humanoid"); }
                return _shared;
            }
        }
        internal static void ResetStatics() { _shared = null; _sharedLoaded = false; }

        public bool Animated => _animated;
        public void PlayReload() { if (_animated) Animator.SetTrigger(ReloadId); }

        // Desk policy: while the king sits at his desk he holds NO weapon -> the gun leaves
        // his hands and the weapon visuals are refreshed.
        KingCommand _deskKing;
        FpsMotor _deskMotor;
        bool _deskLooked, _holstered;
        void UpdateDeskHolster()
        {
            if (!_deskLooked)
            {
                _deskLooked = true;
                _deskKing = GetComponent<KingCommand>();
                _deskMotor = GetComponent<FpsMotor>();
            }
            bool parked = _deskKing != null && !_deskKing.Descended;
            // Weapon visuals are refreshed only when the holster state changes, not every frame.
            if (parked == _holstered) return;
            _holstered = parked;
            if (_deskMotor != null) _deskMotor.RefreshWeaponVisuals();
        }
        public bool Holstered => _holstered;              // the weapon sits away (desk policy)

        void DriveAnimator(float dt)
        {
            var pos = transform.position;
            // Callers only pass dt > 0, so the division is safe.
            var vel = Riding ? Vector3.zero : (pos - _lastPos) / dt;       // riding: no gait
            vel.y = 0;
            _lastPos = pos;
            // Frame-rate independent smoothing toward the speed, capped at 9. At dt = 1/60 each
            // frame closes about 15% of the gap.
            _speed = Mathf.Lerp(_speed, Mathf.Min(vel.magnitude, 9f), 1f - Mathf.Exp(-10f * dt));
            Animator.SetFloat(SpeedId, _speed);
            Animator.SetBool(SitId, SitTarget > 0.5f);
            UpdateDeskHolster();                         // parked king holds no gun at the desk
            Animator.SetBool(ArmedId, _armed && !_holstered && SitTarget < 0.5f);
            float before = _phase;
            // Gait phase runs at 3.5 rad/s at rest. At speed 4 it runs at 8.7 rad/s.
            _phase += dt * (3.5f + _speed * 1.3f);
            if (_speed > 0.8f && SitTarget < 0.5f && Core.SoundRules.FootPlanted(before, _phase))
                Footsteps.Plant(pos, _speed, _stepUnit, _stepMotor);
        }

        void ApplyBasePose()
        {
            var fwd = transform.forward;
            Rotate(_lArm, fwd, ArmsDown);
            Rotate(_rArm, fwd, -ArmsDown);
            Rotate(_lFore, transform.right, -12f);
            Rotate(_rFore, transform.right, -12f);
            // _rest is parallel to _posed. It is taken after the arms were lowered, so that base
            // pose is what each frame resets to. Null bones keep a default entry that is never
            // read.
            _posed = new[] { _lUpLeg, _rUpLeg, _lLeg, _rLeg, _lArm, _rArm, _lFore, _rFore, _spine };
            _rest = new Quaternion[_posed.Length];
            for (int i = 0; i < _posed.Length; i++)
                if (_posed[i] != null) _rest[i] = _posed[i].localRotation;
        }

        /// <summary>The Humanoid model (the animator's own object).</summary>
        public GameObject ModelRoot => Animator != null ? Animator.gameObject : null;

        public bool IsFemale
        {
            get
            {
                var v = GetComponent<CharacterVariety>();
                // A chosen look decides first. The skinned mesh name is only the fallback.
                if (v != null && v.HasLook) return Core.LookRules.IsFemale(v.Current.Model);
                var body = GetComponentInChildren<SkinnedMeshRenderer>();
                return body != null && body.sharedMesh != null && Core.LookRules.IsFemaleMesh(body.sharedMesh.name);
            }
        }

        public void Flinch()
        {
            if (_animated) { Animator.SetTrigger(HitId); return; }
            _flinchT = 0f;
            _flinchSide = Random.value < 0.5f ? -1f : 1f;
        }

        /// <summary>The body renderers this script recolours with the team's look.</summary>
        [Header("Team look (atlas variants: one per skin tone)")]
        public Renderer[] Body = new Renderer[0];
        public Material[] RedLook = new Material[0], BlueLook = new Material[0], NeutralLook = new Material[0];

        /// <summary>Paints the body in the team's look. Different people get different looks: the
        /// variant picks one of the team's outfits.</summary>
        public void SetTeam(Core.Team team, int variant)
        {
            var looks = team == Core.Team.Red ? RedLook : team == Core.Team.Blue ? BlueLook : NeutralLook;
            if (looks == null || looks.Length == 0) return;
            var mine = looks[Mathf.Abs(variant) % looks.Length];
            foreach (var r in Body)
                if (r != null && mine != null) r.sharedMaterial = mine;
        }

        [Header("Held items (weapons, tools, loads)")]
        /// <summary>Items parented to bones. Their pose is set once in the character's frame after the base pose is applied.</summary>
        [Tooltip("Items parented to bones. Their pose is set once in the character's frame after the base pose is applied.")]
        public Transform[] Mounts = new Transform[0];
        public Vector3[] MountOffsets = new Vector3[0];
        public Vector3[] MountEulers = new Vector3[0];

        void PlaceMounts()
        {
            _mountsPlaced = true;
            // Armed, animated bodies get every mount pose turned -90° about the character's right,
            // both rotation and offset.
            var ground = _animated && _armed ? Quaternion.AngleAxis(-90f, transform.right) : Quaternion.identity;
            for (int i = 0; i < Mounts.Length; i++)
            {
                var m = Mounts[i];
                var bone = m == null ? null : m.parent;
                if (bone == null) continue;
                var lo = i < MountOffsets.Length ? MountOffsets[i] : Vector3.zero;
                var le = i < MountEulers.Length ? MountEulers[i] : Vector3.zero;
                // The pose is set in the character's frame, not the bone's. After this the item
                // simply follows its parent bone.
                m.rotation = ground * transform.rotation * Quaternion.Euler(le);
                m.position = bone.position + ground * transform.TransformVector(lo);
            }
        }

        public float StrideDegrees = 40f, ArmSwingDegrees = 22f, AttackSeconds = 0.45f;
        /// <summary>Degrees the upper arms are lowered from the T-pose.</summary>
        [Tooltip("Degrees the upper arms are lowered from the T-pose.")]
        public float ArmsDown = 72f;
        /// <summary>Hip rise on each step (metres) and forward lean at full speed (degrees).</summary>
        [Tooltip("Hip rise on each step (metres) and forward lean at full speed (degrees).")]
        public float StepBob = 0.035f, RunLean = 7f;

        float _attackT = -1f, _flinchT = -1f, _flinchSide;

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            _age += dt;
            // Placed only once, on the first unpaused frame. Armed, animated bodies wait 0.6 s so
            // the clip has moved the hand into its hold.
            if (!_mountsPlaced && dt > 0f)                                 // once, after the clips have run
                if (!_animated || !_armed || _age > MountSettleSeconds)   // armed: the hand has to move into its hold first
                {
                    PlaceMounts();
                    // From here bones may stop updating off-screen, because the mounts no longer
                    // need to be measured from them.
                    if (_animated) Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                }
            // Non-humanoid models stop here after the mounts are placed.
            if (dt <= 0f || _lUpLeg == null) return;                       // simulation paused: keep the pose

            if (_animated) { DriveAnimator(dt); AimAndGrip(dt); return; }

            // Rotate adds in world space, so without this reset the rotations would pile up from
            // frame to frame.
            for (int i = 0; i < _posed.Length; i++)                        // back to the base pose first
                if (_posed[i] != null) _posed[i].localRotation = _rest[i];
            if (_hips != null) _hips.localPosition = _hipsRest;

            var pos = transform.position;
            var vel = Riding ? Vector3.zero : (pos - _lastPos) / dt;       // riding: no gait
            vel.y = 0;
            _lastPos = pos;
            _speed = Mathf.Lerp(_speed, Mathf.Min(vel.magnitude, 9f), 1f - Mathf.Exp(-10f * dt));

            // Sitting: the legs fold, the spine tilts and the arms come forward.
            _sit = Mathf.MoveTowards(_sit, Mathf.Clamp01(SitTarget), dt * 2.5f);
            float sit = Mathf.SmoothStep(0f, 1f, _sit);
            // Gait weight reaches full at speed 4. At speed 2 it is 0.5.
            float ride = Mathf.Clamp01(_speed / 4f) * (1f - sit);          // sitting cancels the gait swing
            if (sit > 0.001f)
            {
                var pr = transform.right;
                Rotate(_lUpLeg, pr, -86f * sit); Rotate(_rUpLeg, pr, -86f * sit);
                Rotate(_lLeg, pr, 84f * sit); Rotate(_rLeg, pr, 84f * sit);
                Rotate(_spine, pr, 9f * sit);
                Rotate(_lArm, pr, -38f * sit); Rotate(_rArm, pr, -38f * sit);
                Rotate(_lFore, pr, -48f * sit); Rotate(_rFore, pr, -48f * sit);
            }

            float before = _phase;
            _phase += dt * (3.5f + _speed * 1.3f);
            // A ride of 0.2 means a standing speed of 0.8, the same threshold as the animated
            // path.
            if (ride > 0.2f && Core.SoundRules.FootPlanted(before, _phase))
                Footsteps.Plant(pos, _speed, _stepUnit, _stepMotor);

            float s = Mathf.Sin(_phase);
            var right = transform.right;
            Rotate(_lUpLeg, right, -s * StrideDegrees * ride);
            Rotate(_rUpLeg, right, s * StrideDegrees * ride);
            // Knees bend only on each leg's forward half of the swing, 1.3 times the stride.
            Rotate(_lLeg, right, Mathf.Max(0, s) * StrideDegrees * 1.3f * ride);
            Rotate(_rLeg, right, Mathf.Max(0, -s) * StrideDegrees * 1.3f * ride);
            // The right arm swings at the end, unless an attack owns it.
            Rotate(_lArm, right, s * ArmSwingDegrees * ride);

            if (_spine != null)
            {
                Rotate(_spine, transform.up, s * 4f * ride);               // counter-rotation with the gait
                float breath = Mathf.Sin((Time.time + _breathOffset) * 1.7f) * 1.4f * (1f - ride);
                // Lean grows with the square of the gait weight. Breathing fades out as the gait
                // takes over.
                Rotate(_spine, right, RunLean * ride * ride + breath);
            }

            if (_flinchT >= 0f && _spine != null)                          // the hit bow
            {
                // The flinch lasts 0.32 s. It rises over the first quarter (0.08 s) and falls over
                // the rest.
                _flinchT += dt / 0.32f;
                float hit = _flinchT < 0.25f ? _flinchT / 0.25f : Mathf.Clamp01(1f - (_flinchT - 0.25f) / 0.75f);
                hit = Mathf.SmoothStep(0f, 1f, hit);
                Rotate(_spine, right, -16f * hit);
                Rotate(_spine, transform.up, 9f * _flinchSide * hit);
                Rotate(_lArm, transform.forward, 10f * hit);
                Rotate(_rArm, transform.forward, -10f * hit);              // arms come away from the torso
                if (_flinchT >= 1f) _flinchT = -1f;
            }

            // |sin| repeats every π, giving two bounces per gait cycle, ±StepBob/2 around rest.
            if (_hips != null && _hips.parent != null)                     // step bounce, half period per step
                _hips.position = _hips.parent.TransformPoint(_hipsRest)
                               + Vector3.up * ((Mathf.Abs(s) - 0.5f) * StepBob * ride)
                               + Vector3.down * (SitDrop * sit);           // settling onto the chair

            if (_attackT >= 0f)                                            // downswing: cock -> strike -> recover
            {
                _attackT += dt / AttackSeconds;
                // With the default 0.45 s: cock for 0.09 s, hold at -80° until 0.315 s, recover by
                // 0.45 s. A 12° poke falls in 0.2–0.35 of the swing.
                float p = Mathf.Clamp01(_attackT);
                float arm = p < 0.2f ? Mathf.Lerp(0f, -80f, p / 0.2f)
                          : p < 0.7f ? -80f : Mathf.Lerp(-80f, 0f, (p - 0.7f) / 0.3f);
                float poke = (p > 0.2f && p < 0.35f) ? Mathf.Sin((p - 0.2f) / 0.15f * Mathf.PI) * 12f : 0f;
                Rotate(_rArm, right, arm - poke);
                if (_attackT >= 1f) _attackT = -1f;
            }
            else Rotate(_rArm, right, -s * ArmSwingDegrees * ride);        // at rest: the underarm sway
        }

        /// <summary>The upper body follows the aim: the pitch goes onto Spine, Chest and UpperChest
        /// at fixed shares (.30, .35, .35). A unit without a motor holds a noted aim this long.</summary>
        public const float NpcAimHoldSeconds = 3f;
        public const float MaxAimPitch = 60f;
        public const string LeftGripName = "LeftGrip";
        /// <summary>Test hook: pin the body's aim without a camera. Null when not set.</summary>
        [System.NonSerialized] public float? TestAimPitch;
        float _npcAim = 0f, _npcAimUntil = -1f, _pitchNow = 0f;
        Transform[] _pitchBones;
        float[] _pitchShare;
        Quaternion[] _pitchBase, _pitchApplied;
        bool _pitchSet;

        /// <summary>Lets a unit without a motor lean its aim toward a point for a while.</summary>
        public void NoteAimAt(Vector3 point)
        {
            // The aim is measured from a fixed 1.45 m above the unit's origin.
            var d = point - (transform.position + Vector3.up * 1.45f);
            float flat = new Vector2(d.x, d.z).magnitude;
            // Negative pitch means aiming upward. The 0.01 floor keeps the pitch finite for a
            // point straight above or below.
            _npcAim = -Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg;
            _npcAimUntil = Time.time + NpcAimHoldSeconds;
        }

        public float CurrentAimPitch => _pitchNow;

        float AimSource()
        {
            if (TestAimPitch.HasValue) return TestAimPitch.Value;
            if (_stepMotor != null) return _stepMotor.AimPitch;
            // Precedence: test pin, then motor, then a noted aim within its hold time, else level.
            return Time.time < _npcAimUntil ? _npcAim : 0f;
        }

        void SetUpAim()
        {
            var bones = new System.Collections.Generic.List<Transform>();
            var shares = new System.Collections.Generic.List<float>();
            void Add(HumanBodyBones hb, float share)
            {
                var t = Animator.GetBoneTransform(hb);
                if (t != null) { bones.Add(t); shares.Add(share); }
            }
            Add(HumanBodyBones.Spine, 0.3f);
            Add(HumanBodyBones.Chest, 0.35f);
            Add(HumanBodyBones.UpperChest, 0.35f);
            float sum = 0f; foreach (var s in shares) sum += s;
            // Shares are renormalised so the full pitch is still applied when a chest bone is
            // missing. With Spine and Chest only, the shares are 0.46 and 0.54.
            for (int i = 0; i < shares.Count; i++) shares[i] /= Mathf.Max(0.01f, sum);
            _pitchBones = bones.ToArray();
            _pitchShare = shares.ToArray();
            _pitchBase = new Quaternion[_pitchBones.Length];
            _pitchApplied = new Quaternion[_pitchBones.Length];
            _lHand = Animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rHand = Animator.GetBoneTransform(HumanBodyBones.RightHand);
            _lFingers = Animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal)
                        ?? Animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
            _lThumb = Animator.GetBoneTransform(HumanBodyBones.LeftThumbProximal);
            // Grips are captured once in Awake, parallel to Mounts as assigned then.
            _grips = new Transform[Mounts.Length];
            for (int i = 0; i < Mounts.Length; i++)
                _grips[i] = Mounts[i] != null ? Mounts[i].Find(LeftGripName) : null;
        }

        /// <summary>The grip of the weapon mount that is CURRENTLY OUT (one weapon kind can have
        /// several mount templates per team; only the live one sets the hand). Null when no
        /// weapon is out or the mounted model has no grip.</summary>
        Transform ActiveGrip()
        {
            if (_grips == null) return null;
            // The first active mount with a grip wins.
            for (int i = 0; i < _grips.Length; i++)
                if (_grips[i] != null && Mounts[i] != null && Mounts[i].gameObject.activeInHierarchy)
                    return _grips[i];
            return null;
        }

        void AimAndGrip(float dt)
        {
            if (_pitchBones == null || _pitchBones.Length == 0) return;
            // Unity's quaternion == is approximate. A bone the clip rewrote this frame no longer
            // matches, so the clip's value is kept.
            if (_pitchSet)                                   // take back what last round put on — but only
                for (int i = 0; i < _pitchBones.Length; i++)   // where nothing else (the clip) moved the bone
                    if (_pitchBones[i].localRotation == _pitchApplied[i])
                        _pitchBones[i].localRotation = _pitchBase[i];
            bool armed = _mountsPlaced && _armed && !_holstered && SitTarget < 0.5f && (_stepUnit == null || _stepUnit.Alive);
            float target = armed ? Mathf.Clamp(AimSource(), -MaxAimPitch, MaxAimPitch) : 0f;
            // Aim smoothing closes about 18% of the gap per frame at 60 fps.
            _pitchNow = Mathf.Lerp(_pitchNow, target, 1f - Mathf.Exp(-12f * dt));
            var right = transform.right;
            for (int i = 0; i < _pitchBones.Length; i++)
            {
                // The pre-pitch rotation is recorded each frame so the next frame can undo exactly
                // this pitch.
                _pitchBase[i] = _pitchBones[i].localRotation;
                Rotate(_pitchBones[i], right, _pitchNow * _pitchShare[i]);
                _pitchApplied[i] = _pitchBones[i].localRotation;
            }
            _pitchSet = true;
            // Unarmed bodies still pass through here to ease the pitch back to zero.
            if (!armed) return;
            var grip = ActiveGrip();
            if (grip == null || _lArm == null || _lFore == null || _lHand == null) return;
            var gunBone = grip.parent;
            var pitched = Quaternion.AngleAxis(_pitchNow, right);
            var fwd = pitched * transform.forward;
            var up = pitched * transform.up;
            // right hand on the weapon FIRST (the weapon follows it): a hold in front of the
            // upper arm along the pitched aim.
            if (_rArm != null && _rFore != null && _rHand != null && gunBone.parent == _rHand)
            {
                var rTarget = _rArm.position + fwd * RifleReach + up * RifleDrop - right * RifleInward;
                FirstPersonArms.TwoBoneIK(_rArm, _rFore, _rHand, rTarget, -up + right * 0.5f);
                // Cancels the weapon's own local rotation so the weapon itself ends up along the
                // pitched aim.
                _rHand.rotation = Quaternion.LookRotation(fwd, up) * Quaternion.Inverse(gunBone.localRotation);
            }
            FirstPersonArms.TwoBoneIK(_lArm, _lFore, _lHand, grip.position, -up - right * 0.6f);
            OrientLeftHand(gunBone);
        }

        /// <summary>Turns the left hand onto the weapon: the fingers along the grip direction and
        /// the thumb toward the weapon's front.</summary>
        void OrientLeftHand(Transform gun)
        {
            if (_lFingers == null || gun == null) return;
            // The grip direction is fixed in the weapon's local space.
            var gripDir = gun.TransformDirection(new Vector3(0.7f, 0.7f, 0.15f));
            _lHand.rotation = Quaternion.FromToRotation(_lFingers.position - _lHand.position, gripDir) * _lHand.rotation;
            if (_lThumb == null) return;
            // Twist about the grip direction until the thumb agrees with the wanted side
            // (signed angle, so the palm does not flip over).
            var axis = gripDir.normalized;
            var have = Vector3.ProjectOnPlane(_lThumb.position - _lHand.position, axis);
            var want = Vector3.ProjectOnPlane(gun.TransformDirection(new Vector3(0, 0.25f, 1.0f)), axis);
            if (have.sqrMagnitude > 1e-6f && want.sqrMagnitude > 1e-6f)
                _lHand.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(have, want, axis), axis) * _lHand.rotation;
        }

        static void Rotate(Transform bone, Vector3 axis, float degrees)
        {
            // Turns under 0.01° are skipped. The turn is applied in world space, on top of the
            // bone's current rotation.
            if (bone != null && Mathf.Abs(degrees) > 0.01f)
                bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
        }

        /// <summary>Right-hand hold relative to the upper arm, along the pitched aim (metres).</summary>
        const float RifleReach = 0.24f, RifleDrop = -0.04f, RifleInward = 0.10f;

        Transform _lHand, _rHand, _lFingers, _lThumb;
        Transform[] _grips; // parallel to Mounts: a name-matched "LeftGrip" node per mount (null = none)

        internal Transform[] PosedBones => _posed;
        internal Quaternion[] RestPose => _rest;
        internal Transform HipsBone => _hips;
    }
}
