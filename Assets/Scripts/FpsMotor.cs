using DRAVOLIN.Core;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace DRAVOLIN
{
    /// <summary>
    /// First-person gunslinger: mouse look, WASD, attack. The owner moves its own body and
    /// sends shots from what it saw; the server rewinds the hit history to the tick the shooter
    /// saw, decides the hits and spawns the impacts for everybody.
    /// </summary>
    [RequireComponent(typeof(CharacterController), typeof(Unit))]
    public class FpsMotor : NetworkBehaviour
    {
        public Transform Head;            // camera + weapon pivot (child)
        public Renderer[] Body = new Renderer[0];     // own player: hidden from the owner's camera, shadows only
        /// <summary>First-person models per WeaponKind (revolver, rifle, shotgun); only the owner sees them.</summary>
        [Tooltip("First-person models per WeaponKind (revolver, rifle, shotgun); only the owner sees them.")]
        public GameObject[] FirstPersonGuns = new GameObject[0];
        public Transform[] FirstPersonMuzzles = new Transform[0];
        /// <summary>Models in the character's hand per WeaponKind; what everybody else sees.</summary>
        [Tooltip("Models in the character's hand per WeaponKind; what everybody else sees.")]
        public GameObject[] HandGuns = new GameObject[0];
        public Transform[] HandMuzzles = new Transform[0];
        private DRAVOLIN.Core.Magazine _mag = new DRAVOLIN.Core.Magazine(6);   // owner-side view
        private float _reloadDoneAt = -1f;
        /// <summary>
        /// A WeaponKind as a byte. It also indexes FirstPersonGuns, HandGuns and both muzzle
        /// arrays.
        /// </summary>
        public readonly SyncVar<byte> _weapon = new SyncVar<byte>(0);
        public readonly SyncVar<byte> _pose = new SyncVar<byte>(0);                 // GunplayRules PackPose: crouch + lean
        public readonly SyncVar<sbyte> _aimPitch = new SyncVar<sbyte>(0);
        public readonly SyncVar<short> _reserve = new SyncVar<short>(36); // spare ammo (server truth)
        /// <summary>
        /// The start value 5 sets bit 0 (ready) and one charge in bits 2–3, matching the
        /// MedkitUse(1) below.
        /// </summary>
        public readonly SyncVar<byte> _medkitState = new SyncVar<byte>(5); // bit 0 ready, bit 1 healing, bits 2-3 charges
        private sbyte _sentAim;
        private float _nextAimSend;
        private const float AimSendSeconds = 0.12f;
        private const int AimSendStep = 2;            // plus any change of 2° or more
        private float _refillCarry;
        private int _reloadTake = -1;                 // rounds the in-flight reload will add
        /// <summary>Time the synced spare ammo last went up on this client.</summary>
        public float RestockedAt { get; private set; } = -99f;
        private float _noAmmoToastAt;           // nudge when R is pressed dry and the reserve is empty too
        /// <summary>
        /// 255 means nothing is waiting.
        /// </summary>
        private byte _pendingLoadKind = 255;    // the owner loads a synced weapon change into the right magazine
        private byte _pendingLoadRounds;
        private readonly int[] _stashMag = new int[] { -1, -1, -1 };   // server truth per gun kind: what's loaded away
        private readonly int[] _stashReserve = new int[3];             // and what's left in the pouch; -1 = not drawn this life
        public float WalkSpeed = 5f, SprintSpeed = 7.5f, JumpSpeed = 5.5f, Gravity = -18f;
        [Tooltip("Base look speed; the player's Settings multiply it (GameSettings.MouseSensitivity).")]
        public float MouseSensitivity = 0.12f;  // base; Settings multiplies it
        private CharacterController _cc;
        private Unit _unit;
        private float _yaw, _pitch, _vy;
        private float _nextAttack;            // client: fire-rate gate
        private float _serverNextAttack;      // server: fire-rate gate

        // ---- Control gate ----
        public static bool CursorFree;
        private bool _controlActive = true;          // owner's currently controlled unit
        // Bots: a local FpsMotor with no real input, driven by BotMove / BotSprint / BotLookAt
        // instead of the mouse and WASD.
        public bool BotControlled;
        private KingCommand _kingCmd;          // null unless this is the King unit; looked up once
        private bool _kingLooked;
        public Vector3 BotMove;               // world-space, |BotMove|<=1
        public bool BotSprint;

        /// <summary>Yaw in degrees (world rotation of the body).</summary>
        public float Yaw { get { return _yaw; } }

        private bool _bodyActive = true;             // a hidden body keeps its CC off and takes no input

        /// Mouse motion accumulated since the weapon feel last consumed it (gun sway).
        private Vector2 _lookDelta;
        private bool _aiming;
        private float _recoil;                // degrees of muzzle climb, eases back to 0
        private float _aimBlend;              // 0 hip .. 1 aimed; eases so ADS never pops
        /// <summary>The local player is aiming down sights.</summary>
        public static bool LocalAiming;
        public static float LocalSpread;      // shared with the HUD crosshair
        public Swing Weapon;
        /// <summary>Muzzle of the first-person gun (the owner's muzzle flash spawns here).</summary>
        [Tooltip("Muzzle of the first-person gun (the owner's muzzle flash spawns here).")]
        public Transform FirstPersonMuzzle;
        private const int InterpolationTicks = 2;
        private PlayerAvatar _avatarRef;

        /// <summary>True while crouched (synced pose).</summary>
        public bool Crouched { get { return GunplayRules.PoseCrouched(_pose.Value); } }
        /// <summary>-1 left, 0 square, +1 right.</summary>
        public int Lean { get { return GunplayRules.PoseLean(_pose.Value); } }

        /// <summary>Pitch the server and every remote copy should hold for this body.</summary>
        public float AimPitch { get { return IsOwner ? _pitch : _aimPitch.Value; } }

        /// <summary>Owner → server: the current pitch, throttled; only sent on a timer and a pitch step.</summary>
        [ServerRpc]
        private void CmdAim(sbyte pitch) { _aimPitch.Value = pitch; }
        /// <summary>
        /// At most one send per 0.12 s, and only for a change of 2° or more. With 10° sent, 11° is
        /// held and 12° goes out. A return to exactly 0 always goes out, so a level aim is never
        /// left at 1°.
        /// </summary>
        private void SendAim()
        {
            if (Time.time < _nextAimSend) return;
            // Clamped to ±90 so the cast to sbyte cannot wrap. The pitch itself is held to ±85.
            sbyte wanted = (sbyte)Mathf.Clamp(Mathf.RoundToInt(_pitch), -90, 90);
            if (Mathf.Abs(wanted - _sentAim) < AimSendStep && !(wanted == 0 && _sentAim != 0)) return;
            _nextAimSend = Time.time + AimSendSeconds;
            _sentAim = wanted;
            CmdAim(wanted);
        }

        /// <summary>Rounds loaded in the current magazine (owner-side view).</summary>
        public int Ammo { get { return _mag.Rounds; } }
        public int MagazineSize { get { return _mag.Size; } }
        public bool Reloading { get { return _reloadDoneAt > 0f; } }
        /// <summary>Spare rounds for the current gun, synced.</summary>
        public int Reserve { get { return _reserve.Value; } }
        /// <summary>What the current class carries in the pouch for the current gun.</summary>
        public int PouchSize { get { return AmmoRules.Pouch(Class, CurrentWeapon); } }
        /// <summary>
        /// Only kinds 0–2 that are not melee. These index the stash arrays.
        /// </summary>
        private static bool IsGun(WeaponKind k) { return (int)k < 3 && !WeaponStats.IsMelee(k); }
        /// <summary>Ammo is finite only for a body with a connection; bots shoot forever.</summary>
        public bool LimitedAmmo { get { return Owner != null && Owner.IsValid; } }
        /// <summary>Empty AND nothing to reload with.</summary>
        public bool OutOfAmmo { get { return LimitedAmmo && _mag.IsEmpty && Reserve <= 0 && !Reloading; } }
        public WeaponKind CurrentWeapon { get { return (WeaponKind)_weapon.Value; } }
        public WeaponStats Gun { get { return WeaponStats.Of(CurrentWeapon); } }

        private float Move01
        {
            get
            {
                Vector3 vel = _cc != null && _cc.enabled ? _cc.velocity : Vector3.zero;
                // Horizontal speed over walk speed: 1 at walking pace, and 7.5 / 5 = 1.5 when
                // sprinting. A disabled controller reads as standing still.
                return new Vector2(vel.x, vel.z).magnitude / Mathf.Max(0.1f, WalkSpeed);
            }
        }

        /// <summary>
        /// False while the controller is off, for example on the coach box.
        /// </summary>
        private bool Airborne { get { return _cc != null && _cc.enabled && !_cc.isGrounded; } }

        /// <summary>Whether the owner currently controls this body: camera attached, input read.</summary>
        public bool ControlActive
        {
            get { return _controlActive; }
            set
            {
                _controlActive = value;
                if (IsOwner && value) AttachCamera();
                // Hands back the scene's field of view when control leaves. _sceneFov stays -1
                // until a camera has been attached.
                if (IsOwner && !value && _sceneFov > 0f && Camera.main != null) Camera.main.fieldOfView = _sceneFov;
                ApplyOwnerView();
            }
        }

        private void ApplyOwnerView()
        {
            if (!IsOwner) return;
            // While controlled in first person, the own body only casts shadows. Otherwise it
            // renders normally, and a hidden body is switched off entirely.
            bool firstPerson = _controlActive && _bodyActive;
            foreach (Renderer r in Body)
            {
                if (r == null) continue;
                r.enabled = _bodyActive;
                r.shadowCastingMode = firstPerson ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            }
            // The first-person blade is hidden while crewing a cannon.
            if (Weapon != null && Weapon.Blade != null)
                foreach (Renderer r in Weapon.Blade.GetComponentsInChildren<Renderer>(true))
                    r.enabled = firstPerson && !_atGun;
        }

        public void BotLookAt(Vector3 worldPoint)
        {
            Vector3 flat = worldPoint - transform.position;
            flat.y = 0f;
            // Keeps the old yaw when the point is almost straight above or below, where a flat
            // direction would be near zero.
            if (flat.sqrMagnitude > 0.001f) _yaw = Quaternion.LookRotation(flat).eulerAngles.y;
            _pitch = 0f;
        }

        /// <summary>
        /// Unparents the camera so it isn't destroyed with this body, and hands the cursor back to
        /// the owner.
        /// </summary>
        public override void OnStopClient()
        {
            base.OnStopClient();
            RescueCamera();
            if (IsOwner)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            RescueCamera();
        }

        /// <summary>Unparent the camera before this body goes away.</summary>
        private void RescueCamera()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                Camera[] cams = GetComponentsInChildren<Camera>(true);
                if (cams.Length > 0) cam = cams[0];
            }
            // SetParent with true keeps the camera's world pose where the body left it.
            if (cam != null && cam.transform.IsChildOf(transform)) cam.transform.SetParent(null, true);
        }

        public override void Awake()
        {
            _cc = GetComponent<CharacterController>();
            _unit = GetComponent<Unit>();
            _weapon.OnChange += OnWeaponChanged;
            // Every copy resizes its capsule and model when the synced pose changes.
            _pose.OnChange += (prev, next, asServer) => ApplyPose();
            _reserve.OnChange += (prev, next, asServer) =>
            {
                // Only a rise seen on a client stamps RestockedAt; the server's own callback is
                // skipped.
                if (!asServer && next > prev) RestockedAt = Time.time;
            };
        }

        // ---- weapon + class sync (server is authoritative) ----

        private void OnWeaponChanged(byte prev, byte next, bool asServer)
        {
            ApplyWeaponVisuals();
            // Only the owner's local magazine follows a weapon change; the server and remote
            // copies just swap visuals.
            if (asServer || !IsOwner) return;
            _mag = new DRAVOLIN.Core.Magazine(Gun.MagazineSize);
            if (_pendingLoadKind == next)           // the server's stash for this gun arrived first
            {
                _mag.Rounds = Mathf.Min(_mag.Size, _pendingLoadRounds);
                _pendingLoadKind = 255;
            }
            _reloadDoneAt = -1f;                          // no stale half-reload after a weapon change
            _reloadTake = -1;
        }

        /// <summary>What the server stashed for a gun kind lands in the owner's magazine when
        /// that weapon comes out.</summary>
        [TargetRpc]
        private void TargetLoaded(NetworkConnection conn, byte kind, byte rounds)
        {
            // This RPC and the weapon SyncVar can arrive in either order. The size check confirms
            // that OnWeaponChanged has already built the magazine for this kind. Otherwise the
            // rounds wait in _pendingLoad* until it has.
            if (_weapon.Value == kind && _mag.Size == WeaponStats.Of((WeaponKind)kind).MagazineSize)
            {
                _mag.Rounds = Mathf.Min(_mag.Size, rounds);
                _pendingLoadKind = 255;
            }
            else { _pendingLoadKind = kind; _pendingLoadRounds = rounds; }
        }

        /// <summary>Re-apply the gun visuals now (e.g. after a class change in the scene).</summary>
        public void RefreshWeaponVisuals() { ApplyWeaponVisuals(); }

        private void ApplyWeaponVisuals()
        {
            int kind = _weapon.Value;
            CharacterModel model = GetComponent<CharacterModel>();
            // A holstered model shows no gun in hand.
            bool holstered = model != null && model.Holstered;
            for (int i = 0; i < FirstPersonGuns.Length; i++)
                if (FirstPersonGuns[i] != null) FirstPersonGuns[i].SetActive(i == kind);
            for (int i = 0; i < HandGuns.Length; i++)
                if (HandGuns[i] != null) HandGuns[i].SetActive(i == kind && !holstered);
            if (Weapon == null) return;
            // Falls back to the single FirstPersonMuzzle when there is no per-kind entry.
            Transform own = kind < FirstPersonMuzzles.Length ? FirstPersonMuzzles[kind] : FirstPersonMuzzle;
            Transform hand = kind < HandMuzzles.Length ? HandMuzzles[kind] : null;
            // The owner fires from the first-person muzzle, everybody else from the hand model
            if (IsOwner && own != null) Weapon.Muzzle = own;
            else if (hand != null) Weapon.Muzzle = hand;
        }

        public GunslingerClass Class
        {
            get
            {
                if (_avatarRef == null) _avatarRef = GetComponent<PlayerAvatar>();
                // With no avatar the class is the enum default.
                return _avatarRef != null ? _avatarRef.Class : default(GunslingerClass);
            }
        }

        /// <summary>The avatar is riding an animal.</summary>
        public bool Mounted
        {
            get { if (_avatarRef == null) _avatarRef = GetComponent<PlayerAvatar>(); return _avatarRef != null && _avatarRef.Mounted; }
        }

        /// <summary>Roped until this time (server-stamped); slows the body down.</summary>
        [System.NonSerialized]
        public float RopedUntil;
        public bool Roped { get { return Time.time < RopedUntil; } }

        /// <summary>The stagecoach this person is driving, null when not.</summary>
        public Stagecoach DrivenCoach
        {
            get { return _unit != null ? Stagecoach.DrivenBy(_unit.ObjectId) : null; }
        }

        /// <summary>While driving: ride the box and let the coach carry the body - the CC stays
        /// off so it never fights the coach for the transform.</summary>
        private bool _onTheBox;
        private Vector3 _boxRight = Vector3.right;
        private void KeepOnTheBox()
        {
            // A dead driver gets off the box.
            Stagecoach coach = _unit.Alive ? DrivenCoach : null;
            if (coach != null)
            {
                if (!_onTheBox)
                {
                    _onTheBox = true;
                    // The controller is switched off once on boarding. After that the seat
                    // position is written every frame.
                    _cc.enabled = false;
                }
                transform.position = coach.SeatPosition;
                _boxRight = coach.transform.right;
                _vy = 0f;
            }
            else if (_onTheBox)
            {
                // _boxRight still holds the coach's right from the last frame on the box, so the
                // side is known even if the coach is gone.
                _onTheBox = false;
                // Step off on the driver's side, snapped onto the nav mesh
                if (_unit.Alive) transform.position = GameMap.OnNav(transform.position + _boxRight * 2.3f, 6f);
                // A hidden body keeps its controller off after stepping down.
                _cc.enabled = _bodyActive;
            }
        }

        /// <summary>The cannon this person is crewing, null when not.</summary>
        public Cannon OperatedGun
        {
            get { return _unit != null ? Cannon.OperatedBy(_unit.ObjectId) : null; }
        }

        /// <summary>While crewing: hold the body on the seat and hide the first-person gun.</summary>
        private bool _atGun;
        private void KeepAtTheGun()
        {
            Cannon gun = _unit.Alive ? OperatedGun : null;
            bool manning = gun != null;
            // Held on the seat every frame. The view is refreshed only when manning starts or
            // stops.
            if (manning) Teleport(gun.SeatPosition);
            if (manning == _atGun) return;
            _atGun = manning;
            ApplyOwnerView();
        }

        /// <summary>Whether the current class may carry this weapon with the team's unlocks.</summary>
        public bool CanUse(WeaponKind kind)
        {
            MatchState match = MatchState.Instance;
            // With no MatchState nothing is usable.
            return match != null && ClassRules.Carries(Class, kind, match.IsUnlocked(_unit.Team, kind));
        }

        /// <summary>True while the melee weapon is drawn.</summary>
        public bool Melee { get { return WeaponStats.IsMelee(CurrentWeapon); } }

        /// <summary>Server/bot: set the body's pose directly (crouch, lean) - the same synced byte
        /// the client asks for, minus the ServerRpc.</summary>
        public void ServerSetPose(bool crouch, int lean) { _pose.Value = GunplayRules.PackPose(crouch, lean); }

        /// <summary>Owner → server: the packed pose this client wants. A dead body can never
        /// crouch or lean.</summary>
        [ServerRpc]
        private void CmdPose(byte pose)
        {
            if (!_unit.Alive) pose = 0;
            _pose.Value = pose;
        }

        /// <summary>Own person's inputs: crouch and lean keys; sent only on change.</summary>
        private byte _sentPose;
        private void UpdatePose(bool menu)
        {
            // No crouch or lean while in a menu, mounted, driving, crewing or dead.
            bool free = !menu && !Mounted && DrivenCoach == null && !_atGun && _unit.Alive;
            bool crouch = free && KeyBindings.Held(GameKey.Crouch);
            int lean = free ? GunplayRules.LeanOf(KeyBindings.Held(GameKey.LeanLeft), KeyBindings.Held(GameKey.LeanRight)) : 0;
            byte want = GunplayRules.PackPose(crouch, lean);
            // Sent only on change, so a held key costs one RPC.
            if (want == _sentPose) return;
            _sentPose = want;
            CmdPose(want);
        }

        public void ApplyPoseNow() { ApplyPose(); }
        /// <summary>Shrink the capsule while crouching and give the model the same low stance. The
        /// capsule stays on the feet; the model compresses and leans to the side.</summary>
        private Transform _modelRoot;
        private bool _modelLooked;
        // The capsule's height standing and crouched; the model and the head line shrink with it.
        private const float StandHeight = 1.85f, CrouchHeight = 1.25f;
        private Vector3 _modelRestPos;
        private Quaternion _modelRestRot;
        private void ApplyPose()
        {
            bool crouch = Crouched;
            if (_cc != null)
            {
                float h = crouch ? CrouchHeight : StandHeight;
                _cc.height = h;
                // Centred at half height plus 5 mm, so the capsule's bottom sits just above the
                // feet. Standing gives 1.85 m with its centre at 0.93 m.
                _cc.center = new Vector3(0f, h * 0.5f + 0.005f, 0f);
            }
            // The model root and its rest pose are looked up once. The offsets below are applied
            // to the rest pose, so repeated calls never stack.
            if (!_modelLooked)
            {
                _modelLooked = true;
                CharacterModel model = GetComponent<CharacterModel>();
                _modelRoot = model != null && model.Animator != null ? model.Animator.transform : null;
                if (_modelRoot != null) { _modelRestPos = _modelRoot.localPosition; _modelRestRot = _modelRoot.localRotation; }
            }
            if (_modelRoot == null) return;
            float squash = crouch ? CrouchHeight / StandHeight : 1f;        // matches the capsule's crouch height above
            float bodyScale = ClassRules.BodyScale(Class);
            _modelRoot.localScale = new Vector3(bodyScale, squash * bodyScale, bodyScale);
            // A full lean shifts the model 0.19 m sideways and rolls it 12°.
            _modelRoot.localPosition = _modelRestPos + Vector3.right * (Lean * 0.38f * 0.5f);
            _modelRoot.localRotation = _modelRestRot * Quaternion.Euler(0f, 0f, -Lean * 12f);  // cant toward the side
        }

        /// <summary>Owner: ask the server for another weapon.</summary>
        public void RequestWeapon(WeaponKind kind)
        {
            // A client-side filter only; CmdSelectWeapon checks the same rule again on the server.
            if (kind == CurrentWeapon || !CanUse(kind)) return;
            CmdSelectWeapon((byte)kind);
        }

        /// <summary>Owner → server: switch the synced weapon.</summary>
        [ServerRpc]
        private void CmdSelectWeapon(byte kind)
        {
            // Bytes past Knife are rejected before the cast, so a client cannot send an undefined
            // kind.
            if (kind > (byte)WeaponKind.Knife || !CanUse((WeaponKind)kind)) return;   // class/team rule is server truth
            ServerSetWeapon((WeaponKind)kind);
        }

        /// <summary>Server: set the weapon, and the ammo of the new magazine (owner mirrors it).</summary>
        private void ServerSetWeapon(WeaponKind kind)
        {
            int size = WeaponStats.Of(kind).MagazineSize;
            int rounds = size;
            if (LimitedAmmo)
            {
                WeaponKind old = CurrentWeapon;
                // The outgoing gun's magazine and reserve are stashed before the new values
                // overwrite them.
                if (IsGun(old)) { _stashMag[(int)old] = Mathf.Max(0, _serverMag.Rounds); _stashReserve[(int)old] = _reserve.Value; }
                if (!IsGun(kind)) { rounds = 0; _reserve.Value = 0; }     // the knife loads no rounds
                else
                {
                    int i = (int)kind;
                    if (_stashMag[i] < 0) { _stashMag[i] = size; _stashReserve[i] = AmmoRules.Pouch(Class, kind); }   // first draw of this gun this life
                    // A gun stashed at 4 rounds in a 6-round magazine comes back with 4.
                    rounds = Mathf.Min(size, _stashMag[i]);
                    _reserve.Value = (short)_stashReserve[i];
                }
            }
            _weapon.Value = (byte)kind;
            _serverMag = new DRAVOLIN.Core.Magazine(size);
            _serverMag.Rounds = rounds;
            _serverReloadDoneAt = -1f;
            if (Owner != null && Owner.IsValid) TargetLoaded(Owner, (byte)kind, (byte)rounds);
        }

        /// <summary>Server: feed the spare pouches - current gun first, then the other guns drawn
        /// this life that the class may carry. Returns how many rounds were accepted.</summary>
        public int ServerAddAmmo(int rounds)
        {
            if (!LimitedAmmo || rounds <= 0 || !_unit.Alive) return 0;
            int given = 0;
            // The current gun's pouch is filled first.
            int room = PouchSize - _reserve.Value;
            if (room > 0) { int n = Mathf.Min(room, rounds); _reserve.Value = (short)(_reserve.Value + n); given += n; }
            // Then the other drawn guns in kind order, until the offer is used up. An offer of 20
            // with 8 room in the current pouch leaves 12 for the rest.
            for (int r = 0; r < 3 && given < rounds; r++)
            {
                WeaponKind kind = (WeaponKind)r;
                if (kind == CurrentWeapon || !IsGun(kind) || _stashMag[r] < 0 || !CanUse(kind)) continue;   // not drawn this life / not yours to carry
                int cap = AmmoRules.Pouch(Class, kind);
                int spare = cap - _stashReserve[r];
                if (spare <= 0) continue;
                int n = Mathf.Min(spare, rounds - given);
                _stashReserve[r] += n;
                given += n;
            }
            return given;
        }

        /// <summary>Rounds the avatar could take right now: the space left in its pouch plus the
        /// other carried guns.</summary>
        private int MissingRounds()
        {
            int missing = Mathf.Max(0, PouchSize - _reserve.Value);
            for (int i = 0; i < 3; i++)
            {
                WeaponKind kind = (WeaponKind)i;
                if (kind == CurrentWeapon || !IsGun(kind) || _stashMag[i] < 0 || !CanUse(kind)) continue;
                missing += Mathf.Max(0, AmmoRules.Pouch(Class, kind) - _stashReserve[i]);
            }
            return missing;
        }

        /// <summary>Server: per-tick ammo refill. Returns rounds actually accepted; `available`
        /// caps what may be handed out.</summary>
        public int ServerRefillTick(float dt, int available = int.MaxValue)
        {
            if (!LimitedAmmo || !_unit.Alive) return 0;
            int missing = MissingRounds();
            // _refillCarry keeps the fraction between ticks.
            int take = AmmoRules.RefillFor(dt, 0, missing, ref _refillCarry);
            if (take > available) take = available;
            return ServerAddAmmo(take);
        }

        /// <summary>Whether a refill would be taken right now.</summary>
        public bool WantsAmmo { get { return LimitedAmmo && MissingRounds() > 0; } }

        /// <summary>Server: after a class change hand over the class's start weapon; otherwise
        /// switch only if the carried gun is no longer allowed.</summary>
        public void ServerFitClassWeapon(bool classChanged)
        {
            // After a class change the start weapon is offered. If it cannot be used, the current
            // gun stays when allowed, and otherwise the start weapon is forced.
            WeaponKind kind = classChanged ? ClassRules.StartWeapon(Class) : CurrentWeapon;
            if (!CanUse(kind)) kind = CanUse(CurrentWeapon) ? CurrentWeapon : ClassRules.StartWeapon(Class);
            // An unchanged weapon keeps its magazine; only a real switch resets it.
            if (kind != CurrentWeapon) ServerSetWeapon(kind);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Remote copies never show the first-person blade.
            if (!IsOwner && Weapon != null && Weapon.Blade != null)
                foreach (Renderer r in Weapon.Blade.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            ApplyWeaponVisuals();
            if (!IsOwner) return;
            // The single first-person muzzle is used only when there is no per-kind list.
            if (Weapon != null && FirstPersonMuzzle != null && FirstPersonMuzzles.Length == 0) Weapon.Muzzle = FirstPersonMuzzle;
            _yaw = transform.eulerAngles.y;
            ApplyOwnerView();
            if (_controlActive) AttachCamera();
        }

        private void AttachCamera()
        {
            Camera cam = Camera.main;
            if (cam == null || Head == null) return;
            // Remembered only once, so the restore gets the scene's own field of view, not an
            // aimed one.
            if (_sceneFov < 0f) _sceneFov = cam.fieldOfView;
            cam.transform.SetParent(Head, false);
            cam.transform.localPosition = Vector3.zero;
            cam.transform.localRotation = Quaternion.identity;
            // A 5 cm near plane keeps the gun model close to the eye from being clipped.
            cam.nearClipPlane = 0.05f;
            // Takes the body's current yaw so attaching the camera doesn't snap the view.
            _yaw = transform.eulerAngles.y;
            CursorFree = false;
        }

        /// <summary>Server: a fresh life - full magazine and pouch, stashes cleared, medkit refilled.</summary>
        public void ServerRefillMagazine()
        {
            _serverMag.Reload();
            _serverReloadDoneAt = -1f;
            _reserve.Value = (short)PouchSize;
            for (int i = 0; i < 3; i++) { _stashMag[i] = -1; _stashReserve[i] = 0; }   // next life draws fresh
            _refillCarry = 0f;                                    // no leftover refill fraction into the new life
            _medkit.Refill(ClassRules.MedkitCharges(Class));
            ServerSyncMedkit();
        }

        /// <summary>Owner: fill the local magazine at once.</summary>
        public void RefillMagazine()
        {
            _mag.Reload();
            _reloadDoneAt = -1f;
            _reloadTake = -1;
        }

        /// <summary>Server: top the medkit charges back up; false when nothing was restocked.</summary>
        public bool ServerRestockMedkit()
        {
            int cap = ClassRules.MedkitCharges(Class);
            // No restock while a heal is running or when the charges are already full.
            if (_medkit.Active || _medkit.Charges >= cap) return false;
            _medkit.Refill(cap);
            ServerSyncMedkit();
            return true;
        }

        /// <summary>A medkit charge is available.</summary>
        public bool MedkitReady { get { return (_medkitState.Value & 1) != 0; } }
        /// <summary>True while a medkit is running.</summary>
        public bool Healing { get { return (_medkitState.Value & 2) != 0; } }
        /// <summary>Remaining medkit charges.</summary>
        public int MedkitCharges { get { return (_medkitState.Value >> 2) & 3; } }

        private readonly MedkitUse _medkit = new MedkitUse(1);
        private readonly System.Collections.Generic.List<Unit> _allies = new System.Collections.Generic.List<Unit>();

        /// <summary>Hurt, alive own-team units within the class's heal radius (the healer excluded).</summary>
        private void AlliesInReach(System.Collections.Generic.List<Unit> into)
        {
            into.Clear();
            float r = ClassRules.HealAlliesRadius(Class);
            if (r <= 0f) return;
            foreach (PlayerAvatar avatar in PlayerAvatar.All)
            {
                if (avatar == null || avatar.Unit == null || avatar.Unit == _unit) continue;
                if (avatar.Team != _unit.Team || !avatar.Unit.Alive || avatar.Unit.Health >= avatar.Unit.MaxHealth) continue;
                if ((avatar.transform.position - transform.position).sqrMagnitude <= r * r) into.Add(avatar.Unit);
            }
        }

        /// <summary>Owner: ask for the medkit. The server decides whether it starts.</summary>
        public void RequestMedkit()
        {
            if (!BotControlled && MedkitReady && !Healing) Sfx.PlayUi(Sfx.Heal, 0.6f);
            CmdMedkit();
        }

        [ServerRpc]
        private void CmdMedkit()
        {
            MatchState match = MatchState.Instance;
            if (match == null || !_unit.Alive || !match.MedkitUnlocked(_unit.Team)) return;
            AlliesInReach(_allies);
            if (!_medkit.Start(_unit.Health, _unit.MaxHealth, _allies.Count > 0)) return;
            _medkitHitSeen = _unit.LastDamagedAt;
            ServerSyncMedkit();
            ObserversGear(1);
        }

        [ObserversRpc(ExcludeOwner = true)]
        private void ObserversGear(byte what)
        {
            // 1 = heal starts, 0 = weapon reload; both are audible nearby
            Vector3 head = Head != null ? Head.position : transform.position + Vector3.up * 1.4f;
            Sfx.PlayNear(what == 1 ? Sfx.Heal : Sfx.ReloadOf(CurrentWeapon), head, what == 1 ? 0.55f : 0.5f, 25f);
            if (what == 0)
            {
                CharacterModel model = GetComponent<CharacterModel>();
                if (model != null) model.PlayReload();
            }
        }

        private float _medkitHitSeen;

        private void ServerSyncMedkit()
        {
            byte mask = 0;
            if (_medkit.Charges > 0) mask |= 1;
            if (_medkit.Active) mask |= 2;
            // Charges are capped at 3 to fit bits 2–3. With 2 charges and a heal running: 1 | 2 |
            // 8 = 11.
            mask |= (byte)(Mathf.Min(_medkit.Charges, 3) << 2);
            _medkitState.Value = mask;
        }

        private void ServerTickMedkit()
        {
            if (!_medkit.Active) return;
            bool hit = _unit.LastDamagedAt > _medkitHitSeen;     // a new hit interrupts the heal
            _medkitHitSeen = _unit.LastDamagedAt;
            // Death interrupts the heal just as a hit does.
            int heal = _medkit.Tick(Time.deltaTime, hit || !_unit.Alive);
            if (heal > 0 && _unit.Alive)
            {
                // The self-heal never goes past the missing health.
                if (_unit.Health < _unit.MaxHealth) _unit.ServerHeal(Mathf.Min(heal, _unit.MaxHealth - _unit.Health));
                AlliesInReach(_allies);
                // Allies are gathered again on every healing tick, so stepping out of reach stops
                // their share. Only hurt allies are listed, so the amount is always positive.
                foreach (Unit ally in _allies) ally.ServerHeal(Mathf.Min(heal, ally.MaxHealth - ally.Health));
            }
            // Synced only when the heal ends; the start was synced in CmdMedkit.
            if (!_medkit.Active) ServerSyncMedkit();
        }
        private void Update()
        {
            // Server ticks run before the owner checks, so a host runs both in the same frame.
            if (IsServerInitialized)
            {
                ServerTickMedkit();
                ServerTickMagazine();
                if (!_unit.Alive && _pose.Value != 0) _pose.Value = 0;   // death clears the crouch and lean
            }
            // Matches the 0 the server sets at death, so the first pose input after a respawn is
            // sent again.
            if (IsOwner && !_unit.Alive) _sentPose = 0;
            // Bots are driven on the owning side too, even without active control.
            if (!IsOwner || (!_controlActive && !BotControlled)) return;
            Keyboard k = Keyboard.current; Mouse m = Mouse.current;
            // Bots need no keyboard or mouse; humans need both.
            if ((k == null || m == null) && !BotControlled) return;
            if (!BotControlled)
            {
                // Escape toggles the pause menu only while none of the other screens is open.
                if (k.escapeKey.wasPressedThisFrame && !HowToPlay.IsOpen && !SettingsScreen.IsOpen && !ReportWindow.IsOpen) PauseMenu.Toggle();
                bool freeCursor = CursorFree || PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen || ReportWindow.IsOpen;
                Cursor.lockState = freeCursor ? CursorLockMode.None : CursorLockMode.Locked;   // menus want the pointer, not mouse-look
                Cursor.visible = freeCursor;
            }
            if (!_bodyActive || !_unit.Alive) return;            // hidden or dead bodies take no input
            bool drafting = MatchState.Instance != null && MatchState.Instance.DraftSeconds > 0;
            bool menu = (PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen || ReportWindow.IsOpen) && !BotControlled;
            // A sheltered King holds position and fires nothing, like during the draft and in menus
            if (_kingCmd == null && !_kingLooked) { _kingLooked = true; _kingCmd = GetComponent<KingCommand>(); }
            bool sheltered = _kingCmd != null && _kingCmd.Sheltered;
            bool idle = menu || drafting || sheltered;
            // No aiming down sights while reloading.
            _aiming = !BotControlled && !idle && !CursorFree && m.rightButton.isPressed && !Reloading;
            if (!BotControlled) UpdatePose(idle || CursorFree);
            if (!CursorFree && !menu && !BotControlled && !PlayerAvatar.LocalWheelOpen)
            {
                Vector2 md = m.delta.ReadValue();
                _lookDelta += md;
                // Base sensitivity times the player's setting, times the aim setting only while
                // aiming.
                float sens = MouseSensitivity * GameSettings.MouseSensitivity * (_aiming ? GameSettings.AimSensitivity : 1f);
                _yaw += md.x * sens;
                // The pitch is held to ±85°. The head adds recoil and clamps to ±89°.
                _pitch = Mathf.Clamp(_pitch - md.y * sens * (GameSettings.InvertY ? -1f : 1f), -85f, 85f);
            }
            // Recoil eases back at no less than 6°/s, and faster when large: at 2° it returns at
            // 18°/s.
            _recoil = Mathf.MoveTowards(_recoil, 0f, Time.deltaTime * Mathf.Max(6f, _recoil * 9f));
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            _leanBlend = Mathf.MoveTowards(_leanBlend, Lean, Time.deltaTime * 6f);   // tilt eases in/out
            if (Head != null) Head.localRotation = Quaternion.Euler(Mathf.Clamp(_pitch - _recoil, -89f, 89f), 0f, -_leanBlend * 12f);   // cant the eyes too
            SendAim();
            if (!BotControlled)
            {
                LocalAiming = _aiming;
                LocalSpread = GunplayRules.Spread(CurrentWeapon, Gun.SpreadDegrees, _aiming, Move01, Airborne) * GunplayRules.PoseSpreadMul(Crouched) + (Mounted ? HorseRules.SaddleSpreadAt(Class, Move01 * WalkSpeed) : 0f) + ClassRules.ExtraSpread(Class, CurrentWeapon);
            }

            bool jump = false;
            Vector3 wish;
            // Mounted bots use fixed speeds of 12.5 and 8.5 instead of the walk and sprint speeds.
            if (BotControlled)
            {
                // Drafting holds the feet still
                wish = (drafting ? Vector3.zero : Vector3.ClampMagnitude(new Vector3(BotMove.x, 0f, BotMove.z), 1f))
                     * (Mounted ? (BotSprint ? 12.5f : 8.5f) : (BotSprint ? SprintSpeed : WalkSpeed));
                if (Roped) wish *= 0.25f;
            }
            else
            {
                Vector2 move = Vector2.zero;
                if (KeyBindings.Held(GameKey.Forward)) move.y += 1f;
                if (KeyBindings.Held(GameKey.Back)) move.y -= 1f;
                if (KeyBindings.Held(GameKey.Right)) move.x += 1f;
                if (KeyBindings.Held(GameKey.Left)) move.x -= 1f;
                // No walking while idle or at a cannon.
                move = idle || _atGun ? Vector2.zero : Vector2.ClampMagnitude(move, 1f);
                bool loweredPose = Crouched || Lean != 0;   // a crouched or leaning body can't sprint
                // Aiming walks at 60%, which is 3 m/s at the default walk speed.
                float speed = _aiming ? WalkSpeed * 0.6f : KeyBindings.Held(GameKey.Sprint) && !loweredPose ? SprintSpeed : WalkSpeed;
                if (Crouched) speed *= 0.5f;
                else if (Lean != 0) speed *= 0.6f;
                // Mounted: A/D turns the horse at 110°/s with no strafing, and backing up runs at
                // 2.55 m/s.
                if (Mounted)
                {
                    // Reins: aiming holds a slow pace, sprint + forward gallops, A/D turn the mount, back walks
                    speed = _aiming ? 4.25f : KeyBindings.Held(GameKey.Sprint) && move.y > 0f ? 12.5f : 8.5f;
                    _yaw += move.x * 110f * Time.deltaTime;
                    move.x = 0f;
                    if (move.y < 0f) speed = 8.5f * 0.3f;
                }
                if (Roped) speed *= 0.25f;   // the rope drags
                if (Shipment.IsCarrying(_unit) || Stagecoach.IsCarrying(_unit)) speed *= 0.7f;   // carrying slows you down
                if (MatchState.Instance != null) speed *= DoctrineRules.GunslingerSpeedMul(MatchState.Instance.DoctrineOf(_unit.Team));
                speed *= BarbedWire.SpeedMulAt(transform.position, _unit.Team);   // enemy wire brakes; friendly wire is ignored
                Vector3 feet = transform.position;                               // deep water holds you to a jog
                if (feet.y < -0.6f && ValleyLayout.InWater(feet.x, feet.z)) speed *= 0.55f;
                wish = (transform.forward * move.y + transform.right * move.x) * speed;
                jump = KeyBindings.Pressed(GameKey.Jump) && !idle && !_atGun;
            }

            // A grounded body is pinned at -1 so the controller stays pressed to slopes; a jump
            // replaces that.
            if (_cc.isGrounded) { _vy = -1f; if (jump) _vy = JumpSpeed; }
            _vy += Gravity * Time.deltaTime;
            wish.y = _vy;
            // A disabled controller (on the box, or a hidden body) is not moved.
            if (_cc.enabled) _cc.Move(wish * Time.deltaTime);

            // The owner's reload completes on the first frame its time has passed.
            if (_reloadDoneAt > 0f && Time.time >= _reloadDoneAt) FinishReload();

            // actions: weapon select and medkit - not while idle, at a gun or with the squad keys held
            if (!BotControlled && !idle && !_atGun && !PlayerAvatar.LocalSquadKeys)
            {
                if (k.digit1Key.wasPressedThisFrame) RequestWeapon(WeaponKind.Revolver);
                if (k.digit2Key.wasPressedThisFrame) RequestWeapon(WeaponKind.Rifle);
                if (k.digit3Key.wasPressedThisFrame) RequestWeapon(WeaponKind.Shotgun);
                if (KeyBindings.Pressed(GameKey.Medkit) && MedkitReady) RequestMedkit();
            }
            if (!BotControlled && !CursorFree && !idle)
            {
                if (KeyBindings.Pressed(GameKey.Spot) || m.middleButton.wasPressedThisFrame) TrySpot();
                if (KeyBindings.Pressed(GameKey.Reload) && !_atGun) StartReload();
                if (m.leftButton.wasPressedThisFrame && !PlayerAvatar.LocalWheelOpen && !_atGun)
                {
                    // LMB while the squad wheel is open is a squad order, not a shot
                    Vector3 origin = Head != null ? Head.position : transform.position + Vector3.up * 1.6f;
                    Vector3 dir = Head != null ? Head.forward : transform.forward;
                    TryShoot(origin, dir);
                }
            }
        }

        /// <summary>Reset the remembered scene field of view.</summary>
        internal static void ResetStatics() { _sceneFov = -1f; }

        /// <summary>Owner: build the first-person arms once the team has been set for a couple of frames.</summary>
        private void BuildArmsOnce()
        {
            // Team 0 counts as not yet assigned.
            if (_armsBuilt || !IsOwner || Weapon == null || Weapon.Blade == null || (byte)_unit.Team == 0) return;
            // Waits two frames after the team is first seen before building.
            if (_teamFrame < 0) { _teamFrame = Time.frameCount; return; }
            if (Time.frameCount < _teamFrame + 2) return;
            CharacterModel model = GetComponent<CharacterModel>();
            if (model == null) return;
            _armsBuilt = true;
            Quaternion held = Weapon.Blade.localRotation;
            Weapon.Blade.localRotation = Weapon.RestRotation;   // arms are built on the rest pose
            for (int i = 0; i < FirstPersonGuns.Length; i++) FirstPersonArms.Build(Weapon.Blade, FirstPersonGuns[i], model, i);
            Weapon.Blade.localRotation = held;
            ApplyOwnerView();
        }

        /// <summary>What the camera shakes with after the player was hurt. 0 when nothing hurt recently.</summary>
        public float HitRollNow { get { return _hitRoll; } }

        /// <summary>Length of the knife's overhand swing.</summary>
        public const float SlashSeconds = 0.32f;
        private void Slash(Transform pivot)
        {
            float u = (Time.time - _slashAt) / SlashSeconds;
            if (u < 0f || u >= 1f) return;
            // Over 0.32 s, the first 70% (0.224 s) sweeps the blade; the rest brings it home as w
            // falls from 1 to 0.
            float sweep = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.7f));   // draw..contact
            float w = u < 0.7f ? 1f : 1f - (u - 0.7f) / 0.3f;                  // then the blade goes home
            float jab = Mathf.Sin(Mathf.Clamp01(u / 0.7f) * Mathf.PI);         // thrust-and-back weight
            pivot.localPosition += new Vector3(Mathf.Lerp(0.06f, -0.16f, sweep) * w, -0.02f * jab, 0.12f * jab);
            pivot.localRotation *= Quaternion.Euler(14f * jab, Mathf.Lerp(30f, -55f, sweep) * w, -25f * jab);
        }

        /// <summary>Owner predicts the reload the server will start; the magazine fills at completion.</summary>
        private void StartReload()
        {
            // No reload for the knife, while one is running, or with a full magazine.
            if (Melee || _reloadDoneAt > 0f || _mag.IsFull) return;
            // Unlimited ammo simply fills the gap.
            int take = LimitedAmmo ? AmmoRules.ReloadTake(_mag.Rounds, _mag.Size, Reserve) : _mag.Size - _mag.Rounds;
            // nothing in the pouch to load: no reload, a toast instead
            if (take <= 0)
            {
                // The toast shows at most once every 6 s.
                if (!BotControlled && Time.time >= _noAmmoToastAt)
                { _noAmmoToastAt = Time.time + 6f; GameHud.Announce(Loc.T("Out of ammo – resupply in the settlement, at a camp or a crate (T: ask the marshal)"), DRAVOLIN.Core.MessageKind.Alarm); }
                return;
            }
            _reloadTake = take;
            // The length is stored for the progress bar and the round-by-round display.
            _reloadLength = Gun.ReloadSeconds * TeamReloadMul;
            _reloadDoneAt = Time.time + _reloadLength;
            if (!BotControlled) Sfx.PlayUi(Sfx.ReloadOf(CurrentWeapon), 0.5f);
            // The server starts its own timer; the owner's numbers are only a prediction.
            CmdReload();
        }

        /// <summary>Owner-side completion of the reload: the pouch pays the magazine back up.</summary>
        private void FinishReload()
        {
            // Falls back to a full top-up when no take was recorded.
            int take = _reloadTake >= 0 ? _reloadTake : _mag.Size - _mag.Rounds;
            _mag.Rounds = Mathf.Min(_mag.Size, _mag.Rounds + take);
            _reloadTake = -1;
            _reloadDoneAt = -1f;
        }

        /// <summary>A dry magazine clicks at most every 0.25 s.</summary>
        private float _dryAt = -1f;
        /// <summary>Normalized progress of the local reload action bar.</summary>
        public float ReloadProgress01
        { get { return _reloadDoneAt > 0f && _reloadLength > 0f ? Mathf.Clamp01(1f - (_reloadDoneAt - Time.time) / _reloadLength) : 0f; } }
        /// <summary>What the own magazine bar shows: rounds load in one by one across the bar
        /// instead of the magazine snapping full at the very end.</summary>
        public int ShownRounds { get { return _reloadDoneAt > 0f ? Mathf.Min(_mag.Size, _mag.Rounds + AmmoRules.ReloadRoundsIn(ReloadProgress01, Mathf.Max(0, _reloadTake))) : _mag.Rounds; } }
        private void DryClick()
        {
            if (BotControlled || Time.time < _dryAt) return;      // bots make no UI sounds
            _dryAt = Time.time + 0.25f;
            Sfx.PlayUi(Sfx.DryFireVariant, 0.55f);
        }

        /// <summary>Server: finish a running reload once its time is up.</summary>
        private void ServerTickMagazine()
        {
            if (_serverReloadDoneAt > 0f && Time.time >= _serverReloadDoneAt)
            {
                // The server works out the take from its own reserve at completion rather than
                // from the owner's number.
                int take = LimitedAmmo ? AmmoRules.ReloadTake(_serverMag.Rounds, _serverMag.Size, _reserve.Value) : _serverMag.Size - _serverMag.Rounds;
                _serverMag.Rounds += take;
                // With unlimited ammo the reserve never drains.
                if (LimitedAmmo && take > 0) _reserve.Value = (short)(_reserve.Value - take);
                _serverReloadDoneAt = -1f;
            }
        }
        private void ServerStartReload()
        {
            if (_serverReloadDoneAt > 0f || _serverMag.IsFull) return;
            if (LimitedAmmo && _reserve.Value <= 0) return;                 // no spare pouch: no server reload either
            _serverReloadDoneAt = Time.time + Gun.ReloadSeconds * TeamReloadMul * 0.85f;   // a bit shorter than the owner's bar
        }

        [ServerRpc]
        private void CmdReload()
        {
            // Ticking first completes a finished reload before deciding whether to start another.
            ServerTickMagazine();
            bool wasReloading = _serverReloadDoneAt > 0f;
            ServerStartReload();
            // The reload sound reaches others only when a new reload actually begins.
            if (!wasReloading && _serverReloadDoneAt > 0f) ObserversGear(0);
        }

        // ---- targeting: what you shoot through is what you hit ----

        private bool TryShoot(Vector3 origin, Vector3 dir)
        {
            if (Time.time < _nextAttack || Roped) return false;
            if (DrivenCoach != null) return false;
            if (OperatedGun != null) return false;
            if (Melee)
            {
                _nextAttack = Time.time + Gun.Cooldown;
                _slashAt = Time.time;
                if (!BotControlled) Sfx.PlayUi(Sfx.Pick(WeaponSoundRules.KnifeSwing), 0.6f);
                // A host stamps its own tick. A client stamps the last remote tick it received,
                // the one it was looking at.
                uint stabTick = IsServerInitialized ? TimeManager.Tick : TimeManager.LastPacketTick.LastRemoteTick;
                CmdShoot(origin, dir, true, Move01, Airborne, stabTick);
                return true;
            }
            // Firing during a reload only clicks.
            if (_reloadDoneAt > 0f) { DryClick(); return false; }
            // An empty magazine clicks and starts the reload.
            if (!_mag.TryFire())
            {
                DryClick();
                StartReload();
                return false;
            }
            _nextAttack = Time.time + Gun.Cooldown * ClassRules.CooldownMul(Class, CurrentWeapon);
            if (Weapon != null)
            {
                SetShotSound();
                Weapon.Play();
            }
            uint sawTick = IsServerInitialized ? TimeManager.Tick : TimeManager.LastPacketTick.LastRemoteTick;
            CmdShoot(origin, dir, _aiming || BotControlled, Move01, Airborne, sawTick);
            if (!BotControlled) _recoil += GunplayRules.Recoil(CurrentWeapon, _aiming);
            // Firing the last round starts the reload at once.
            if (_mag.IsEmpty) StartReload();
            return true;
        }

        /// <summary>Bot/owner: fire from the head toward a world point.</summary>
        public void RequestAttackAt(Vector3 worldPoint)
        {
            // A reload due this frame completes before the shot is tried.
            if (_reloadDoneAt > 0f && Time.time >= _reloadDoneAt) FinishReload();
            Vector3 origin = Head != null ? Head.position : transform.position + Vector3.up * 1.6f;
            TryShoot(origin, (worldPoint - origin).normalized);
        }

        /// <summary>Owner → server: a shot as seen at sawTick; the server rewinds the hit history
        /// to that tick while resolving it.</summary>
        [ServerRpc]
        private void CmdShoot(Vector3 origin, Vector3 dir, bool aiming, float move01, bool airborne, uint sawTick)
        {
            HitHistory.EnsureHooked();
            // The host's own shots are never rewound.
            bool host = Owner != null && Owner.IsLocalClient;
            uint now = TimeManager.Tick;
            uint rewindTo = host ? now : GunplayRules.RewindTick(now, sawTick, InterpolationTicks);
            // Rewinds only for a tick in the past.
            bool rewound = rewindTo < now;
            if (rewound) HitHistory.Rewind(rewindTo, _unit);
            // The finally block restores the hit history even if resolving the shot throws, so the
            // world is never left rewound.
            try
            {
                ServerShoot(origin, dir, aiming, move01, airborne);
            }
            finally
            {
                if (rewound) HitHistory.Restore();
            }
        }

        /// <summary>Server: turn toward a world point and fire at it.</summary>
        public void ServerFireAt(Vector3 worldPoint)
        {
            Vector3 origin = Head != null ? Head.position : transform.position + Vector3.up * 1.6f;
            Vector3 flat = worldPoint - transform.position;
            flat.y = 0f;
            // Turns only when the target isn't almost straight above or below.
            if (flat.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(flat);
            ServerShoot(origin, (worldPoint - origin).normalized, true, 0f, false);
        }

        /// <summary>Server: walk the body along a flat direction, turning toward it.</summary>
        public void ServerMove(Vector3 flatDir, float speed)
        {
            if (_cc == null || !_cc.enabled) return;
            flatDir.y = 0f;
            if (flatDir.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flatDir), 10f * Time.deltaTime);
            Vector3 velocity = flatDir.normalized * speed;
            // No accumulated fall here: -1 holds a grounded body down, otherwise it drops at a
            // flat Gravity m/s.
            velocity.y = _cc.isGrounded ? -1f : Gravity;
            _cc.Move(velocity * Time.deltaTime);
        }

        private void ServerShoot(Vector3 origin, Vector3 dir, bool aiming, float move01, bool airborne)
        {
            // The server applies its own gates whatever the client checked.
            if (!_unit.Alive || Time.time < _serverNextAttack || _unit.Stunned) return;
            if (DrivenCoach != null) return;
            if (OperatedGun != null) return;
            if (MatchState.Instance != null && MatchState.Instance.DraftSeconds > 0) return;
            if (Melee) { ServerStab(origin, dir); return; }
            // Completes a finished reload before checking the magazine.
            ServerTickMagazine();
            if (_serverReloadDoneAt > 0f || !_serverMag.TryFire())
            {
                ServerStartReload();
                return;
            }
            if (_serverMag.IsEmpty) ServerStartReload();
            WeaponStats gun = Gun;
            // The server's gate is 80% of the owner's, leaving room for shots that arrive closer
            // together than they were fired.
            _serverNextAttack = Time.time + gun.Cooldown * ClassRules.CooldownMul(Class, CurrentWeapon) * 0.8f;
            MatchState.Instance?.ServerShotReveal(_unit);
            NetProbe.NoteShot(_unit.Team);
            Vector3 eye = Head != null ? Head.position : transform.position;
            // An origin more than 3 m from the eye is replaced by the eye.
            if ((origin - eye).sqrMagnitude > 9f) origin = eye;   // the shot must start at the shooter
            dir = dir.normalized;
            bool hitAny = false;
            bool killed = false;
            bool headshot = false;
            WeaponKind kind = CurrentWeapon;
            // The client's movement value is clamped to 0..2.
            float move = Mathf.Clamp(move01, 0f, 2f);
            float spreadDeg = GunplayRules.Spread(kind, gun.SpreadDegrees, aiming, move, airborne) * GunplayRules.PoseSpreadMul(Crouched)
                + (Mounted ? HorseRules.SaddleSpreadAt(Class, move * WalkSpeed) : 0f) + ClassRules.ExtraSpread(Class, kind);
            // Tan turns the cone angle into an offset per metre of range: 3° gives 0.052.
            float spread = Mathf.Tan(spreadDeg * Mathf.Deg2Rad);
            Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;
            // Aiming straight up or down makes the cross product with up vanish, so a fixed right
            // is used instead.
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            Vector3 up = Vector3.Cross(dir, right);
            // Every gun fires at least one ray.
            int pellets = Mathf.Max(1, gun.Pellets);
            Vector3[] points = new Vector3[pellets];
            Vector3[] normals = new Vector3[pellets];
            byte[] surfaces = new byte[pellets];
            Vector3[] ends = new Vector3[pellets];
            int impacts = 0;
            for (int p = 0; p < pellets; p++)
            {
                Vector3 ray = dir;
                if (spread > 0f)
                {
                    // Each pellet lands uniformly inside a disc of that radius around the aim.
                    Vector2 offset = Random.insideUnitCircle * spread;
                    ray = (dir + right * offset.x + up * offset.y).normalized;
                }
                float range = gun.Range * ValleyWeather.RangeMul * TeamRangeMul * ClassRules.RangeMul(Class, kind);
                RaycastHit hit;
                bool struck;
                Unit target = ServerFindTarget(origin, ray, range, out hit, out struck);
                // A miss still gets a tracer end at full range.
                ends[p] = struck ? hit.point : origin + ray * range;
                if (struck)
                {
                    // Impacts are packed at the front of the arrays; `impacts` counts them.
                    points[impacts] = hit.point;
                    normals[impacts] = hit.normal;
                    surfaces[impacts] = (byte)ImpactFx.SurfaceOf(hit.collider);
                    impacts++;
                }
                if (target == null || !target.Alive) continue;
                // Only the first hit of the shot reveals a target that cannot be hit by anyone.
                if (!hitAny && MatchState.Instance != null && !target.AnyoneCanHit) MatchState.Instance.ServerSpot(_unit.Team, target, false);
                hitAny = true;
                // A hit counts as a headshot when it lands HeadHeight above the target's feet: 1.5
                // m standing, about 1.01 m crouched.
                bool head = ImpactFx.IsPerson(target) && hit.point.y - target.transform.position.y >= HeadHeight(target);
                if (head) headshot = true;
                int damage = Mathf.RoundToInt(GunplayRules.Damage(gun.Damage, head, kind) * ClassRules.DamageMul(Class, kind));
                damage = GunplayRules.AtDistance(damage, kind, Vector3.Distance(origin, hit.point));
                if (target.ServerDamage(damage, _unit)) killed = true;
            }
            // One hit marker per shot, however many pellets land.
            if (hitAny && Owner != null && Owner.IsValid) TargetHit(Owner, killed, headshot);
            // Excludes the owner, who already played the shot locally.
            ObserversSwing();
            if (impacts < pellets)
            {
                // Trims to the real impacts; `ends` keeps one entry per pellet for the tracers.
                System.Array.Resize(ref points, impacts);
                System.Array.Resize(ref normals, impacts);
                System.Array.Resize(ref surfaces, impacts);
            }
            ObserversImpacts(ends, points, normals, surfaces);
        }

        private void ServerStab(Vector3 origin, Vector3 dir)
        {
            WeaponStats knife = WeaponStats.Knife;
            // The knife's server gate is also 80% of its cooldown.
            _serverNextAttack = Time.time + knife.Cooldown * 0.8f;
            Vector3 eye = Head != null ? Head.position : transform.position;
            if ((origin - eye).sqrMagnitude > 9f) origin = eye;
            dir = dir.normalized;
            RaycastHit hit;
            bool struck;
            Unit target = ServerFindTarget(origin, dir, knife.Range, out hit, out struck);
            ObserversSwing();
            if (!struck) return;
            // A null `ends` means the knife draws no tracer.
            ObserversImpacts(null, new Vector3[] { hit.point }, new Vector3[] { hit.normal }, new byte[] { (byte)ImpactFx.SurfaceOf(hit.collider) });
            if (target == null || !target.Alive) return;
            bool head = ImpactFx.IsPerson(target) && hit.point.y - target.transform.position.y >= HeadHeight(target);
            // No class multiplier and no distance falloff for the knife.
            int damage = GunplayRules.Damage(knife.Damage, head, WeaponKind.Knife);
            if (ImpactFx.IsPerson(target)) ObserversStabHit(hit.point);
            bool killed = target.ServerDamage(damage, _unit);
            if (Owner != null && Owner.IsValid) TargetHit(Owner, killed, head);
        }

        [ObserversRpc]
        private void ObserversImpacts(Vector3[] ends, Vector3[] points, Vector3[] normals, byte[] surfaces)
        {
            if (Weapon != null) ImpactFx.UseMaterialFrom(Weapon.MuzzleFx);
            Vector3 from = Weapon != null && Weapon.Muzzle != null ? Weapon.Muzzle.position
                : Head != null ? Head.position : transform.position + Vector3.up * 1.5f;
            if (ends != null)
                foreach (Vector3 end in ends) ImpactFx.Tracer(from, end);
            if (points == null || normals == null || surfaces == null) return;
            Vector3 eye = Head != null ? Head.position : transform.position + Vector3.up * 1.5f;
            // Bounded by the shortest array, so mismatched lengths are read safely.
            for (int i = 0; i < points.Length && i < normals.Length && i < surfaces.Length; i++)
            {
                ImpactFx.Spawn(points[i], normals[i], (ImpactSurface)surfaces[i]);
                if (surfaces[i] == (byte)ImpactSurface.Blood) ImpactFx.NoteShot(points[i], points[i] - eye);
                Sfx.Whizz(Head != null ? Head.position : transform.position, points[i], false);
            }
        }

        /// <summary>Owner: spot the enemy under the crosshair, or ping the point looked at.</summary>
        private void TrySpot()
        {
            // Spotting or pinging is throttled to once every 0.5 s on the owner.
            if (Time.time < _nextSpot || Head == null) return;
            _nextSpot = Time.time + 0.5f;
            RaycastHit[] hits = Physics.RaycastAll(Head.position, Head.forward, 150f, -1, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order; sorted, the nearest comes first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                if (unit == _unit) continue;
                if (unit != null && unit.Alive && Factions.AreHostile(_unit.Team, unit.Team))
                {
                    CmdSpot(unit.ObjectId);
                    return;
                }
                // The first non-self hit that isn't a living hostile becomes a ping, so a wall or
                // an ally blocks spotting behind it.
                CmdPing(hit.point);
                return;
            }
        }

        [ServerRpc]
        private void CmdPing(Vector3 at)
        {
            // The server allows one ping per second and checks the reach itself.
            if (!_unit.Alive || Time.time < _serverNextPing || MatchState.Instance == null) return;
            Vector3 offset = at - transform.position;
            if (!PingRules.InReach(offset.x, offset.z)) return;
            _serverNextPing = Time.time + 1f;
            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            if (avatar != null)
            {
                avatar.ServerPing(at);
                return;
            }
            MatchState.Instance.ServerTeamPing(_unit.Team, at, "");
        }

        [ServerRpc]
        private void CmdSpot(int unitId)
        {
            NetworkObject obj;
            // The id comes from the client, so it must name a spawned object.
            if (!_unit.Alive || !ServerManager.Objects.Spawned.TryGetValue(unitId, out obj) || obj == null) return;
            Unit unit = obj.GetComponent<Unit>();
            // Life and hostility are checked again on the server.
            if (unit == null || !unit.Alive || !Factions.AreHostile(_unit.Team, unit.Team)) return;
            Vector3 offset = unit.transform.position - transform.position;
            if (!FogRules.CanSpot(offset.x, offset.z)) return;
            MatchState.Instance?.ServerSpot(_unit.Team, unit, true);
        }

        /// <summary>Server → shooter: show the hit marker.</summary>
        [TargetRpc]
        private void TargetHit(NetworkConnection conn, bool killed, bool head)
        {
            // The marker lasts 0.6 s for a kill, 0.4 s for a headshot and 0.25 s otherwise.
            HitMarkerUntil = Time.time + (killed ? 0.6f : head ? 0.4f : 0.25f);
            HitMarkerKill = killed;
            HitMarkerHead = head;
            Sfx.PlayUi(killed ? Sfx.Kill : Sfx.Hit, killed ? 0.7f : head ? 0.65f : 0.5f);
        }

        public Unit ServerFindTarget(Vector3 origin, Vector3 dir)
        {
            // Uses a 90 m default range.
            return ServerFindTarget(origin, dir, 90f);
        }

        private byte TeamTechs
        {
            get { return MatchState.Instance != null ? MatchState.Instance.TechMask(_unit.Team) : (byte)0; }
        }

        private float TeamRangeMul { get { return Research.RangeMul(TeamTechs); } }

        private float TeamReloadMul { get { return Research.ReloadMul(TeamTechs); } }

        public Unit ServerFindTarget(Vector3 origin, Vector3 dir, float range)
        {
            RaycastHit first;
            bool struck;
            return ServerFindTarget(origin, dir, range, out first, out struck);
        }

        /// <summary>First thing the ray meets (own body and dead units skipped); returns the unit
        /// when it may be hit, null for anything else.</summary>
        public Unit ServerFindTarget(Vector3 origin, Vector3 dir, float range, out RaycastHit first, out bool struck)
        {
            first = default(RaycastHit);
            struck = false;
            // Sorted nearest first. The own body and dead units are passed through, and anything
            // else stops the ray.
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, range, -1, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Unit unit = hit.collider.GetComponentInParent<Unit>();
                if (unit == _unit) continue;
                if (unit != null && !unit.Alive) continue;
                first = hit;
                struck = true;
                if (unit == null) return null;
                // A friendly unit blocks the shot unless it can be hit by anyone.
                if (!Factions.AreHostile(_unit.Team, unit.Team) && !unit.AnyoneCanHit) return null;
                return unit;
            }
            return null;
        }

        [ObserversRpc(ExcludeOwner = true)]
        private void ObserversSwing()
        {
            if (Weapon != null)
            {
                SetShotSound();
                Weapon.Play();
            }
        }

        [ObserversRpc]
        private void ObserversStabHit(Vector3 at)
        {
            Sfx.PlayNear(Sfx.Pick(WeaponSoundRules.KnifeHit), at, 0.85f, 20f);
        }

        /// <summary>Height above the feet where the head starts; lower while crouched.</summary>
        private static float HeadHeight(Unit target)
        {
            FpsMotor motor = target.GetComponent<FpsMotor>();
            // A crouched head starts at 1.5 × 1.25 / 1.85 ≈ 1.01 m.
            return motor != null && motor.Crouched ? 1.5f * CrouchHeight / StandHeight : 1.5f;
        }

        private void SetShotSound()
        {
            Weapon.SoundKind = CurrentWeapon;
            Weapon.HeavyRifle = Class == GunslingerClass.Sharpshooter;
        }

        /// <summary>Move the body without the CharacterController fighting back.</summary>
        public void Teleport(Vector3 pos)
        {
            // An enabled CharacterController overrides a written position, so it is turned off
            // around the move and then restored.
            bool was = _cc.enabled;
            _cc.enabled = false;
            transform.position = pos;
            _cc.enabled = was;
            _vy = 0f;
        }

        public void SetBodyActive(bool active)
        {
            _bodyActive = active;
            foreach (Renderer r in Body)
                if (r != null) r.enabled = active;
            ApplyOwnerView();
            // The controller follows the body: a hidden body has no collision.
            _cc.enabled = active;
        }

        private void LateUpdate()
        {
            BuildArmsOnce();
            // Seating on the box or the cannon runs after Update's movement, so it wins for this
            // frame.
            if (IsOwner && _cc != null) KeepOnTheBox();
            if (IsOwner && _cc != null) KeepAtTheGun();
            if (!IsOwner || !_controlActive || Head == null || Weapon == null || Weapon.Blade == null) return;
            Transform blade = Weapon.Blade;
            // Rest poses are captured on the first controlled frame; all offsets build on them.
            if (!_feelReady) { _pivotRest = blade.localPosition; _headRest = Head.localPosition; _feelReady = true; }
            // A paused frame skips the feel, so no smoothing runs on a zero time step.
            float dt = Time.deltaTime; if (dt <= 0f) return;
            Vector3 vel = _cc != null && _cc.enabled ? _cc.velocity : Vector3.zero;
            float spd = new Vector2(vel.x, vel.z).magnitude;
            bool groundedNow = _cc == null || _cc.isGrounded;
            float boblvl = groundedNow && _bodyActive && _unit.Alive ? Mathf.Clamp01(spd / Mathf.Max(0.1f, WalkSpeed)) : 0f;
            // 1 - e^(-k·dt) gives the same easing at any frame rate.
            _bobWeight = Mathf.Lerp(_bobWeight, boblvl, 1f - Mathf.Exp(-8f * dt));
            _bobPhase += dt * (5.5f + spd * 0.9f);
            // The landing dip scales with the fall speed: 5 m/s gives 0.06 m, capped at 0.07.
            if (groundedNow && !_wasGrounded) _landDip = Mathf.Clamp(-_lastFallSpeed * 0.012f, 0f, 0.07f);   // landing dip
            // Keeps this frame's vertical speed, so the next landing knows how fast it fell.
            _wasGrounded = groundedNow; _lastFallSpeed = vel.y;
            _landDip = Mathf.Lerp(_landDip, 0f, 1f - Mathf.Exp(-9f * dt));
            _sway = Vector2.Lerp(_sway, -_lookDelta * SwayAmount, 1f - Mathf.Exp(-10f * dt));
            // The look delta is used up here each frame.
            _sway = Vector2.ClampMagnitude(_sway, 0.035f); _lookDelta = Vector2.zero;
            _reloadBlend = Mathf.MoveTowards(_reloadBlend, Reloading ? 1f : 0f, dt * 5f);
            float rl = Mathf.SmoothStep(0f, 1f, _reloadBlend);
            float sinB = Mathf.Sin(_bobPhase), cosB = Mathf.Cos(_bobPhase * 0.5f);
            _aimBlend = Mathf.MoveTowards(_aimBlend, _aiming ? 1f : 0f, dt * 7f); float ads = Mathf.SmoothStep(0f, 1f, _aimBlend);
            Vector3 bob = new Vector3(cosB * BobAmount, -Mathf.Abs(sinB) * BobAmount, 0f) * _bobWeight * (1f - 0.75f * ads);
            Vector3 aimShift = new Vector3(-_pivotRest.x, 0.035f, 0.04f) * ads;   // the sights to the eye
            float breatheW = (1f - _bobWeight) * (1f - 0.7f * ads);                 // only while standing still, barely when aimed
            Vector3 breath = new Vector3(Mathf.Cos(Time.time * 0.8f) * BreathAmount * 0.6f, Mathf.Sin(Time.time * 1.6f) * BreathAmount, 0f) * breatheW;
            float sway = Mathf.Clamp(Vector3.Dot(vel, transform.right) / Mathf.Max(0.1f, WalkSpeed), -1f, 1f);
            _strafeRoll = Mathf.Lerp(_strafeRoll, groundedNow ? -sway * StrafeRoll * (1f - 0.6f * ads) : 0f, 1f - Mathf.Exp(-9f * dt));
            float kick = Weapon.Kick01 * KickBack * (1f - 0.4f * ads);
            float reloadBump = Reloading ? AmmoRules.ReloadBump(ReloadProgress01, Mathf.Max(0, _reloadTake)) : 0f;
            blade.localPosition = _pivotRest + HipRaise * (1f - ads) + bob + breath + new Vector3(_sway.x, _sway.y, 0f) * (1f - 0.6f * ads) + aimShift + new Vector3(0f, -0.09f * rl - _landDip - ReloadPushDown * reloadBump, -0.05f * rl - kick + ReloadPushDown * 0.8f * reloadBump);
            // A drop in health rolls the view, scaled by how big the hit was
            int healthNow = _unit.Health;
            // -1 on the first frame means a spawn causes no roll; healing never rolls the view.
            if (_punchHealth >= 0 && healthNow < _punchHealth && _unit.Alive)
                _hitRoll = (Random.value < 0.5f ? -1f : 1f) * HitRollDegrees * CombatReport.HurtFlash(_punchHealth - healthNow, _unit.MaxHealth);
            _punchHealth = healthNow;
            _hitRoll = Mathf.Lerp(_hitRoll, 0f, 1f - Mathf.Exp(-9f * dt));
            Camera cam = Camera.main;
            // Touches the camera only while it sits under this head.
            if (cam != null && cam.transform.IsChildOf(Head))
            {
                float fovFactor = ClassRules.AimFov(Class, CurrentWeapon);
                // The class's aim field of view, when above 0, overrides the weapon's.
                cam.fieldOfView = GameSettings.FieldOfView * Mathf.Lerp(1f, fovFactor > 0f ? fovFactor : GunplayRules.AimFovMul(CurrentWeapon), ads);
                cam.transform.localRotation = Mathf.Abs(_hitRoll) > 0.01f ? Quaternion.Euler(0f, 0f, _hitRoll) : Quaternion.identity;
            }
            // Left alone while the weapon is kicking, so the recoil animation owns the rotation.
            if (!Weapon.Kicking) blade.localRotation = Weapon.RestRotation * Quaternion.Euler(28f * rl + 5f * reloadBump, -18f * rl, 12f * rl + _strafeRoll - 4f * reloadBump);
            if (Melee) Slash(blade);
            _crouchBlend = Mathf.MoveTowards(_crouchBlend, Crouched ? 1f : 0f, dt * 6f);
            float crouchEye = 0.6f * Mathf.SmoothStep(0f, 1f, _crouchBlend);
            // A full lean moves the eyes 0.38 m sideways, a crouch drops them 0.6 m, and riding
            // raises them 0.65 m.
            Head.localPosition = _headRest + new Vector3(_leanBlend * 0.38f, -Mathf.Abs(sinB) * HeadBob * _bobWeight - _landDip * 0.5f - crouchEye + (Mounted ? 0.65f : 0f), 0f);
        }

        private float _slashAt = -10f;   // knife swing start; -10 = not swinging
        private int _punchHealth = -1;          // the player's health last frame; a drop rolls the view
        private int _teamFrame = -1;               // frame the body's team was first seen
        private float _reloadLength;
        private float _nextSpot;
        private float _serverNextPing;
        public static float HitMarkerUntil;
        public static bool HitMarkerKill;
        public static bool HitMarkerHead;
        [Tooltip("Metres the gun dips for each round pushed in during a reload (21. 11.).")]
        public float ReloadPushDown = 0.014f;
        [Tooltip("Degrees the view rolls when the player takes the strongest hit (21. 11.).")]
        public float HitRollDegrees = 2.4f;
        // ---- first-person weapon feel ----
        [Header("First-person weapon feel")]
        public float BobAmount = 0.018f;
        public float SwayAmount = 0.0016f;
        public float HeadBob = 0.022f;
        [Tooltip("Standing still: how far the gun drifts with the breath (m).")]
        public float BreathAmount = 0.0022f;
        [Tooltip("Strafing: how far the gun rolls into the step (degrees).")]
        public float StrafeRoll = 2.5f;
        [Tooltip("A shot pushes the gun this far back toward the shoulder (m).")]
        public float KickBack = 0.03f;
        private bool _wasGrounded = true, _armsBuilt;
        private float _leanBlend, _crouchBlend, _hitRoll;       // body lean tilt / crouch drop / hit roll, eased per frame
        private float _strafeRoll;
        private Vector3 _pivotRest;
        private Vector3 _headRest;
        private bool _feelReady;
        private float _bobPhase;
        private float _bobWeight;
        private float _landDip;
        private float _reloadBlend;
        private Vector2 _sway;
        private float _lastFallSpeed;

        /// <summary>
        /// The server's magazine, separate from the owner's predicted _mag.
        /// </summary>
        private DRAVOLIN.Core.Magazine _serverMag = new DRAVOLIN.Core.Magazine(6);   // server truth
        private float _serverReloadDoneAt = -1f;
        /// <summary>
        /// Static and shared by every motor. -1 means no scene field of view has been stored.
        /// </summary>
        private static float _sceneFov = -1f;
        private static readonly Vector3 HipRaise = new Vector3(-0.03f, 0.07f, 0.06f);
    }

}
