/*
 * Runs one player's networked body in a FishNet match. Each frame, Update first runs the server
 * ticks (hazard zone, revive or repair hold) while the round has no winner. It then runs the
 * owner-side readers for field skills, horses, coaches, field guns, squads, votes and the request
 * wheel, and finally flips the client's dead-or-alive visual. Owner input becomes ServerRpc calls,
 * whose readers drop any sender that does not own this object; the server answers through
 * TargetRpc notes, ObserversRpc broadcasts and synced values that clients read back. Static state
 * (All, Local, the Local* hints, the carry table, the squad join counter) is shared by every
 * instance and is cleared only by ResetStatics. A server-side death schedules ServerRespawn
 * through Invoke, which polls until the deploy rule lets the body back and then chooses a spawn
 * point.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;

namespace DRAVOLIN
{
    /// <summary>
    /// The networked body of a player in the match.
    /// </summary>
    [RequireComponent(typeof(Unit), typeof(FpsMotor))]
    public partial class PlayerAvatar : NetworkBehaviour
    {
        /// <summary>AI "keyboard": a host key layer's wish for this frame.
        /// The owner reads it instead of WASD – same steering, same throttling.</summary>
        public static Vector3? ScriptedSteer;
        /// <summary>
        /// Last steer wish sent to the server and the time it went out; OwnerSteer compares against
        /// these so an unchanged wish is repeated only every 0.4 s.
        /// </summary>
        float _steerSentAt;
        Vector3 _steerSent;

        /// <summary>
        /// Every avatar that has started on the network. OnStartNetwork adds to it, OnStopNetwork
        /// removes from it and ResetStatics empties it, and every scan below skips null entries
        /// because destroyed Unity objects compare equal to null.
        /// </summary>
        public static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

        /// <summary>
        /// Looked up by our ObjectId each time it is read, so it is non-null exactly while the
        /// coach records this player as its driver.
        /// </summary>
        public Stagecoach DrivenCoach => Stagecoach.DrivenBy(ObjectId);

        /// <summary>
        /// Returns the first coach in Stagecoach.All that belongs to our team, is rolling, has no
        /// driver and lies within 5 m horizontally. It stops at the first match, not at the nearest
        /// one.
        /// </summary>
        Stagecoach CoachNear()
        {
            foreach (var c in Stagecoach.All)
            {
                if (c == null || c.Owner != Team || !c.Rolling || c.Driven) continue;
                // Height is dropped before measuring, so a coach 4 m away across and 3 m up a
                // slope still counts as 4 m and passes the 5 m test.
                var flat = c.transform.position - transform.position; flat.y = 0f;
                if (flat.magnitude <= 5f) return c;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the coach claimed this frame's input, which stops OwnerHorseInput
        /// before it reaches horse handling. While driving, Climb lets go and any other frame
        /// steers; on foot and unmounted, a free coach nearby offers the reins.
        /// </summary>
        bool OwnerCoachInput()
        {
            if (DrivenCoach != null)
            {
                LocalHorseHint = "Let go of the reins";
                // A revive or repair prompt set earlier this frame by OwnerFieldSkills keeps the
                // Climb key for itself, so holding it over a fallen ally never also drops the
                // reins.
                if (LocalSkillHint == null && KeyBindings.Pressed(GameKey.Climb)) CmdLetGo();
                else OwnerSteer();
                return true;
            }
            // A mounted rider cannot take reins. Returning false hands the frame back to the horse
            // code, which then offers to dismount.
            if (Mounted) return false;
            var coach = CoachNear();
            if (coach == null) return false;
            LocalHorseHint = "Take the reins";
            if (LocalSkillHint == null && KeyBindings.Pressed(GameKey.Climb)) CmdTakeReins(coach.ObjectId);
            return true;
        }

        /// <summary>
        /// Packs the wish as z = throttle (+1 forward, -1 back), x = steer (+1 right, -1 left) and
        /// y = whip flag, then sends it as two signed bytes and a bool.
        /// </summary>
        void OwnerSteer()
        {
            Vector3 wish;
            // A scripted wish replaces the keys completely; the field is static, so it applies to
            // whichever avatar's owner code calls OwnerSteer.
            if (ScriptedSteer.HasValue) wish = ScriptedSteer.Value;
            else
            {
                wish = Vector3.zero;
                if (KeyBindings.Held(GameKey.Forward)) wish.z += 1f;
                if (KeyBindings.Held(GameKey.Back)) wish.z -= 1f;
                if (KeyBindings.Held(GameKey.Right)) wish.x += 1f;
                if (KeyBindings.Held(GameKey.Left)) wish.x -= 1f;
                if (KeyBindings.Held(GameKey.Sprint)) wish.y = 1f;
            }
            // The wish is resent when it changes, or every 0.4 s while it stays the same. Holding
            // W from t = 0 therefore sends at 0, 0.4, 0.8 and so on, and releasing it at 0.55
            // sends the zero wish at once.
            if (wish == _steerSent && Time.time - _steerSentAt < 0.4f) return;
            _steerSent = wish; _steerSentAt = Time.time;
            // Rounding turns analogue scripted values into whole steps: a z of 0.6 is sent as 1
            // and a z of 0.4 as 0. Any positive y cracks the whip.
            CmdSteer((sbyte)Mathf.RoundToInt(wish.z), (sbyte)Mathf.RoundToInt(wish.x), wish.y > 0f);
        }

        /// <summary>
        /// Entry point for scripts: the same coach search as the key path, but with no prompt and
        /// no Climb key needed.
        /// </summary>
        public void RequestTakeReins()
        {
            var coach = CoachNear();
            if (coach != null) CmdTakeReins(coach.ObjectId);
        }

        public void RequestLetGo() => CmdLetGo();

        /// <summary>
        /// ServerRpc stubs: each body hands the arguments to its RpcWriter method, which serialises
        /// them and sends them to the server only from an initialised owning client.
        /// </summary>
        [ServerRpc]
        void CmdTakeReins(int coachId) => RpcWriter___Server_CmdTakeReins___3316948804(coachId);

        [ServerRpc]
        void CmdLetGo() => RpcWriter___Server_CmdLetGo___2166136261();

        [ServerRpc]
        void CmdSteer(sbyte throttle, sbyte steer, bool whip) => RpcWriter___Server_CmdSteer___1171318172(throttle, steer, whip);

        /// <summary>Is a doc near, so death won't wait?</summary>
        public readonly SyncVar<bool> _docNear = new SyncVar<bool>();
        /// <summary>
        /// Set on the server at death by ServerDocNear and cleared on revive and respawn; RespawnIn
        /// passes it to ReviveRules.RespawnWait so that clients show the matching countdown.
        /// </summary>
        public bool DocNear => _docNear.Value;

        /// <summary>Server: field skill keys hold-to-finish.</summary>
        readonly ReviveHold _hold = new ReviveHold();
        /// <summary>
        /// Object id the owner says it is holding the skill key on; -1 means none. CmdHold writes
        /// it, and it is dropped back to -1 when a revive finishes or a repair cannot be paid for.
        /// </summary>
        int _holdTarget = -1;
        /// <summary>
        /// Last Unit.LastDamagedAt value the tick has seen; a newer value means this player was hit
        /// since the previous tick.
        /// </summary>
        float _holdHitSeen;
        /// <summary>
        /// Fractional repair health carried between frames; only whole points are taken out of it
        /// and applied.
        /// </summary>
        float _repairHpCarry;
        /// <summary>
        /// Fractional wood cost carried across repair ticks and passed by ref into
        /// RepairRules.Charge.
        /// </summary>
        float _woodCarry;
        float _stoneCarry;
        /// <summary>0..100: the downed ally's fill bar / the building's repair progress for this player.</summary>
        public readonly SyncVar<byte> _skillProgress = new SyncVar<byte>();
        /// <summary>
        /// Maps the synced 0..100 byte to 0..1 for bars, so 37 reads as 0.37.
        /// </summary>
        public float SkillProgress01 => _skillProgress.Value / 100f;
        /// <summary>
        /// Last hold id the owner sent with CmdHold, with -1 for none; CmdHold goes out only when
        /// the new value differs from it.
        /// </summary>
        int _sentHold = -1;
        /// <summary>
        /// NoScript (-2) lets the key decide; any other value set through RequestHold, including
        /// -1, overrides the key result on every frame.
        /// </summary>
        int _scriptHold = NoScript;

        /// <summary>The skill target is resolved here, on the spot, every frame the key is down:
        /// doc within reach of a downed ally / carpenter leaning on a damaged building of ours.</summary>
        public bool SkillBusy => _sentHold >= 0;
        /// <summary>
        /// Static prompt state written only by the local owner's OwnerFieldSkills each frame and
        /// null when no skill applies. The coach, gun and horse readers test it so the skill wins
        /// the shared Climb key.
        /// </summary>
        public static string LocalSkillHint { get; private set; }
        public static string LocalSkillTarget { get; private set; }
        public static bool LocalSkillIsRevive { get; private set; }

        /// <summary>
        /// Nearest dead gunslinger of our own team within ReviveRules.Radius, measured flat. bestD
        /// starts at the radius and shrinks with each closer find, so the closest one wins.
        /// </summary>
        static PlayerAvatar FallenAllyNear(PlayerAvatar me)
        {
            PlayerAvatar best = null;
            float bestD = ReviveRules.Radius;
            foreach (var p in All)
            {
                if (p == null || p == me || p.Team != me.Team || p.Role != Role.Gunslinger || !p.Dead) continue;
                var flat = p.transform.position - me.transform.position; flat.y = 0f;
                if (flat.magnitude <= bestD) { bestD = flat.magnitude; best = p; }
            }
            return best;
        }

        /// <summary>
        /// First standing structure of our team that RepairRules says needs repair and whose edge
        /// is within EngineerRules.Reach of us; first found, not nearest.
        /// </summary>
        static Unit DamagedBuildingNear(PlayerAvatar me)
        {
            foreach (var s in Structure.All)
            {
                if (s == null || s.Team != me.Team || !s.Standing) continue;
                var u = s.Unit;
                if (!RepairRules.NeedsRepair(u.Health, u.MaxHealth)) continue;
                if (EdgeDistance(s, me.transform.position) <= EngineerRules.Reach) return u;
            }
            return null;
        }

        /// <summary>
        /// Measures to the footprint's edge by subtracting half the larger side of the building's
        /// size from the flat centre distance, never going below 0.
        /// </summary>
        static float EdgeDistance(Structure s, Vector3 p)
        {
            var size = KingCommand.Size(s.Type);
            var flat = p - s.transform.position; flat.y = 0f;
            // Example: a 6 by 4 building with the player 5 m from its centre gives 5 - 3 = 2 m;
            // anywhere inside that half-width gives 0.
            return Mathf.Max(0f, flat.magnitude - Mathf.Max(size.x, size.z) * 0.5f);
        }

        /// <summary>
        /// Runs only for the local owner. It rebuilds the prompt and the held target every frame
        /// and sends the target to the server only when it changes.
        /// </summary>
        void OwnerFieldSkills()
        {
            if (!IsOwner || this != Local) return;
            int hold = -1;
            // Cleared first so the prompt disappears on the very frame no target qualifies, which
            // frees the Climb key for the other readers.
            LocalSkillHint = null; LocalSkillTarget = null;
            // With a menu open, or when dead or not a gunslinger, hold stays -1, and the change is
            // sent below, which releases any hold in progress.
            bool menuOpen = PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen;
            if (!Dead && Role == Role.Gunslinger && !menuOpen)
            {
                string key = KeyBindings.Label(GameKey.Climb);
                if (Class == GunslingerClass.Doc)
                {
                    var fallen = FallenAllyNear(this);
                    if (fallen != null)
                    {
                        LocalSkillHint = Loc.F("Hold {0}: bring {1} back", key, fallen.DisplayName);
                        LocalSkillTarget = fallen.DisplayName; LocalSkillIsRevive = true;
                        // Uses Held, not Pressed: the server needs the key kept down, and letting
                        // go makes hold -1 on the next frame, which is then sent.
                        if (KeyBindings.Held(GameKey.Climb)) hold = fallen.ObjectId;
                    }
                }
                else if (Class == GunslingerClass.Carpenter)
                {
                    var broken = DamagedBuildingNear(this);
                    if (broken != null)
                    {
                        string name = Loc.T(KingCommand.NameOf(broken.GetComponent<Structure>().Type));
                        LocalSkillHint = Loc.F("Hold {0}: repair {1}", key, name);
                        LocalSkillTarget = name; LocalSkillIsRevive = false;
                        if (KeyBindings.Held(GameKey.Climb)) hold = broken.ObjectId;
                    }
                }
            }
            // Applied after every check, so a scripted hold is used even when the key path found
            // no target.
            if (_scriptHold != NoScript) hold = _scriptHold;
            // One message per change: holding on one ally for three seconds sends CmdHold with
            // that id once and CmdHold(-1) once on release.
            if (hold != _sentHold) { _sentHold = hold; CmdHold(hold); }
        }

        /// <summary>
        /// Scripts hold a target by id or pass -1 to release. Passing a value equal to NoScript
        /// returns control to the key.
        /// </summary>
        public void RequestHold(int objectId) => _scriptHold = objectId;

        [ServerRpc]
        void CmdHold(int objectId) => RpcWriter___Server_CmdHold___3316948804(objectId);

        /// <summary>
        /// Server half of the field skills, run from Update while the round is undecided. It looks
        /// the held id up among spawned objects and ticks either the Doc revive or the Carpenter
        /// repair; if there is no target or we are dead, the hold resets and progress is 0.
        /// </summary>
        void ServerTickFieldSkills()
        {
            byte progress = 0;
            if (_holdTarget >= 0 && !Dead && ServerManager.Objects.Spawned.TryGetValue(_holdTarget, out var nob) && nob != null)
            {
                // A hit since the last tick breaks the revive below. The stamp is updated right
                // after, so one hit counts for one tick only.
                bool hit = _unit.LastDamagedAt > _holdHitSeen;
                _holdHitSeen = _unit.LastDamagedAt;
                if (Class == GunslingerClass.Doc)
                {
                    var ally = nob.GetComponent<PlayerAvatar>();
                    // With no avatar on the target, a zero vector stands in so the range test
                    // still has a value; fine is false in that case anyway.
                    var flat = ally != null ? ally.transform.position - transform.position : Vector3.zero;
                    flat.y = 0f;
                    // A revive step counts only if the ally is still dead and on our team, within
                    // 3 m flat, and we were not hit this tick. ReviveHold.Tick decides what a
                    // false value does to its progress.
                    bool fine = ally != null && ally.Dead && ally.Team == Team && flat.magnitude <= 3f && !hit;
                    // On completion the ally is revived and the target dropped. The owner's
                    // _sentHold still holds the old id, so no new CmdHold arrives until the key is
                    // released.
                    if (_hold.Tick(_holdTarget, fine, Time.deltaTime))
                    {
                        ally.ServerRevive(this);
                        _holdTarget = -1;
                    }
                    // Revive progress as a whole percent, for example 0.456 becomes 46.
                    progress = (byte)Mathf.RoundToInt(_hold.Progress01 * 100f);
                }
                else if (Class == GunslingerClass.Carpenter)
                    progress = ServerRepairTick(nob.GetComponent<Structure>());
            }
            else
                _hold.Reset();
            // Written only on change so the synced byte is not marked dirty every frame.
            if (_skillProgress.Value != progress) _skillProgress.Value = progress;
        }

        /// <summary>Leaning on the building restores 25 health a second.
        /// Wood and stone are charged as the health is restored; when the side can't pay, repairs stop.</summary>
        byte ServerRepairTick(Structure s)
        {
            // No progress for a missing or enemy building, a fallen one, or one more than 3 m from
            // its edge.
            if (s == null || s.Team != Team || !s.Standing || EdgeDistance(s, transform.position) > 3f) return 0;
            var u = s.Unit;
            // Progress is the building's health percentage; Max(1, …) keeps a zero maximum from
            // dividing by zero. Example: 300 of 400 health gives 75.
            byte progress = (byte)Mathf.RoundToInt(100f * u.Health / Mathf.Max(1, u.MaxHealth));
            // Nothing is healed or charged when the building is already full or when
            // EngineerRules.CanWork rejects the seconds since it was last damaged.
            if (!RepairRules.NeedsRepair(u.Health, u.MaxHealth) || !EngineerRules.CanWork(Time.time - u.LastDamagedAt))
                return progress;
            // If HpPerSecond is 25, at 60 fps each frame adds about 0.417. After three frames the
            // carry is 1.25, one point is applied and 0.25 stays behind.
            _repairHpCarry += EngineerRules.HpPerSecond * Time.deltaTime;
            int add = (int)_repairHpCarry;
            if (add <= 0) return progress;
            _repairHpCarry -= add;
            // Clamped to the missing health so the final tick neither overheals nor overcharges:
            // with 3 missing and 5 due, only 3 are applied and billed.
            add = Mathf.Min(add, u.MaxHealth - u.Health);
            int wood = 0, stone = 0;
            // RepairRules turns the health amount into wood and stone for this building type;
            // fractional costs stay in the carry fields for later ticks.
            RepairRules.Charge(s.Type, u.MaxHealth, add, ref _woodCarry, ref _stoneCarry, out wood, out stone);
            var king = MatchState.Instance;
            // Spending happens only when something costs. A missing MatchState counts as unable to
            // pay, and a failed payment drops the hold target so the repair stops until the owner
            // sends a fresh hold.
            if ((wood > 0 || stone > 0) &&
                (king == null || !king.ServerTrySpend(Team, new Cost(wood, stone, 0, 0))))
            {
                // Because the owner's _sentHold is unchanged, the player must let go of the key
                // and hold it again before the server gets a new target.
                _holdTarget = -1;
                if (Owner != null && Owner.IsValid)
                    TargetSkillNote(Owner, "Repairs stopped – not enough wood", "");
                return progress;
            }
            // Healing happens only after the resources were taken, so an unpaid tick never
            // restores health.
            u.ServerHeal(add);
            // Recomputed after the heal so the bar includes this tick's points.
            return (byte)Mathf.RoundToInt(100f * u.Health / Mathf.Max(1, u.MaxHealth));
        }

        /// <summary>Server: the body stops waiting and gets back up on its feet.</summary>
        public void ServerRevive(PlayerAvatar doc)
        {
            // Ignored for a living body or before the server side is up, which makes a second
            // revive in the same frame a no-op.
            if (!Dead || !IsServerInitialized) return;
            // Cancels the respawn OnServerDied scheduled; without this the revived body would
            // later be moved to a spawn point anyway.
            CancelInvoke(nameof(ServerRespawn));
            // Comes back at half of its maximum health.
            _unit.ServerSetHealthFraction(0.5f);
            // Clears the arrest and doc flags so RespawnIn and the next death start from a clean
            // state.
            _arrested.Value = false;
            _docNear.Value = false;
            string who = doc != null ? doc.DisplayName : "";
            Debug.Log($"[DRAVOLIN] {DisplayName} revived by {who}.");
            // The revived player's note gets the doc's name as {0}; when no doc is passed, the
            // name is empty.
            if (Owner != null && Owner.IsValid) TargetSkillNote(Owner, "{0} brought you back", who);
            if (doc != null && doc.Owner != null && doc.Owner.IsValid)
                doc.TargetSkillNote(doc.Owner, "{0} is back on his feet", DisplayName);
        }

        [TargetRpc]
        void TargetSkillNote(NetworkConnection conn, string key, string arg) => RpcWriter___Target_TargetSkillNote___3895153758(conn, key, arg);

        /// <summary>
        /// True when any living Doc of our team other than this player stands within
        /// ReviveRules.DocNearRadius, measured flat.
        /// </summary>
        bool ServerDocNear()
        {
            foreach (var p in All)
            {
                // Self and dead players are skipped, so a dead Doc never shortens their own wait.
                if (p == null || p == this || p.Dead || p.Team != Team) continue;
                if (p.Role != Role.Gunslinger || p.Class != GunslingerClass.Doc) continue;
                var d = p.transform.position - transform.position; d.y = 0f;
                if (d.magnitude <= ReviveRules.DocNearRadius) return true;
            }
            return false;
        }

        // ---- horseback -------------------------------------------------------------

        const int NoScript = -2;

        /// <summary>
        /// Horse state is synced so every client can show the mount. Health is a short that
        /// ServerMount fills and the absorb hook drains.
        /// </summary>
        public readonly SyncVar<bool> _mounted = new SyncVar<bool>();
        public readonly SyncVar<short> _horseHp = new SyncVar<short>();
        public bool Mounted => _mounted.Value;
        public int HorseHealth => _horseHp.Value;

        /// <summary>
        /// First standing Stables of our team within HorseRules.TakeRadius, measured flat; first
        /// found, not nearest.
        /// </summary>
        Structure StablesNear()
        {
            foreach (var s in Structure.All)
            {
                if (s == null || s.Type != BuildingType.Stables || s.Team != Team || !s.Standing) continue;
                var d = s.transform.position - transform.position; d.y = 0f;
                if (d.magnitude <= HorseRules.TakeRadius) return s;
            }
            return null;
        }

        /// <summary>Client prompt text; null when no mount action applies right now.</summary>
        public static string LocalHorseHint { get; private set; }

        // the horse left beside us stays just where it was left – until the next deploy
        Vector3 _leftHorseAt;
        /// <summary>
        /// Server memory of the horse left on dismount: its health, where it stands and until when
        /// it waits. CmdMount reuses it, and a new deploy forgets it by zeroing the deadline.
        /// </summary>
        int _leftHorseHp;
        float _leftHorseUntil;

        /// <summary>
        /// Central owner reader for the Climb key. The order is gun, then coach, then horse, and an
        /// earlier reader returning true takes the frame.
        /// </summary>
        void OwnerHorseInput()
        {
            if (!IsOwner || this != Local) return;
            // Runs before the dead and menu checks so the deploy announcement still tracks the
            // mount edge while input is blocked.
            OwnerDeployNote();
            LocalHorseHint = null;
            // Gun hints are wiped each frame and set again only by OwnerGunInput, so they vanish
            // as soon as no gun applies.
            ClearGunHints();
            if (Dead || Role != Role.Gunslinger || PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen) return;
            if (OwnerGunInput()) return;
            if (OwnerCoachInput()) return;
            // A loose horse left by this player is preferred; a wild horse is looked for only when
            // no loose one is near.
            bool looseNear = !Mounted && LooseHorseNear();
            bool wildNear = !Mounted && !looseNear && Animal.WildHorseNear(transform.position, false) != null;
            // Prompt priority while on foot is the loose horse, then a wild one, then the stables.
            if (Mounted) LocalHorseHint = "Get off the horse";
            else if (looseNear || wildNear || StablesNear() != null)
                LocalHorseHint = looseNear ? "Get on your horse" : wildNear ? "Saddle the wild horse" : "Take a horse";
            // The skill prompt again keeps Climb when present. Otherwise the key dismounts or asks
            // to mount; the server repeats every check.
            if (LocalSkillHint == null && KeyBindings.Pressed(GameKey.Climb))
            {
                // An asked-for mount opens a 3 s quiet window so OwnerDeployNote does not announce
                // the controls for it.
                if (Mounted) CmdDismount();
                else if (looseNear || wildNear || StablesNear() != null) { _quietMountUntil = Time.time + 3f; CmdMount(); }
            }
            // The lasso key is read independently of Climb but is reached only when neither the
            // gun nor the coach took the frame.
            if (Class == GunslingerClass.Rider && KeyBindings.Pressed(GameKey.Lasso)) RequestLasso();
        }

        /// <summary>
        /// Script entry: the same quiet window, with no proximity test here because CmdMount's
        /// server logic makes all the checks.
        /// </summary>
        public void RequestMount() { _quietMountUntil = Time.time + 3f; CmdMount(); }

        /// <summary>Deploy already puts someone in the saddle – only the first two mounts
        /// announce the controls, a mount the player asked for stays quiet.</summary>
        bool _ownerWasMounted;
        /// <summary>
        /// Counts controls announcements; OwnerDeployNote stops after two.
        /// </summary>
        int _deployNotes;
        float _quietMountUntil;
        /// <summary>
        /// Server time the Rider's lasso is ready again; it is set only by a successful throw.
        /// </summary>
        float _lassoReadyAt;

        [ServerRpc]
        void CmdMount() => RpcWriter___Server_CmdMount___2166136261();

        [ServerRpc]
        void CmdDismount() => RpcWriter___Server_CmdDismount___2166136261();

        /// <summary>
        /// Every mount fills the horse to HorseRules.HorseHealth; CmdMount puts a saved value back
        /// afterwards when the player retakes their own horse.
        /// </summary>
        public void ServerMount(bool note = true)
        {
            _mounted.Value = true;
            // Full horse health on each mount, including the silent mount at deploy.
            _horseHp.Value = HorseRules.HorseHealth;
            if (note && Owner != null && Owner.IsValid)
                TargetSkillNote(Owner, "In the saddle – W forward, A/D turn, Shift gallop, the use key gets you off", "");
        }
        /// <summary>
        /// Leaves _horseHp as it is; CmdDismount reads it before calling this so it can save the
        /// left horse.
        /// </summary>
        public void ServerDismount()
        {
            if (!_mounted.Value) return;
            _mounted.Value = false;
        }

        /// <summary>
        /// Installs the Unit's absorb delegate once, from ServerInit. The delegate takes a damage
        /// amount and returns the part the body should still take.
        /// </summary>
        void ServerHookHorse()
        {
            // body hits a rider spends the horse's health first
            _unit.ServerAbsorb = (amount) =>
            {
                // On foot the whole amount reaches the body.
                if (!_mounted.Value) return amount;
                // HorseRules.Split divides the hit between body and horse, given the horse's
                // remaining health.
                var (body, horse) = HorseRules.Split(amount, _horseHp.Value);
                if (horse > 0)
                {
                    // Clamped so the synced short never goes below zero.
                    _horseHp.Value = (short)Mathf.Max(0, _horseHp.Value - horse);
                    // At zero health the rider is unmounted on the spot. Clients see the flag fall
                    // with horse health at 0, so UpdateHorseLook leaves no loose horse behind.
                    if (_horseHp.Value <= 0)
                    {
                        _mounted.Value = false;   // the horse falls out from under you
                        if (Owner != null && Owner.IsValid) TargetSkillNote(Owner, "Your horse fell – you are on foot", "");
                    }
                }
                return body;
            };
        }

        /// <summary>
        /// Called at first spawn and on every respawn. It always clears the mount and forgets the
        /// left horse, then mounts silently when HorseRules allows it for this spawn point.
        /// </summary>
        void ServerHorseOnDeploy(SpawnChoice where)
        {
            // Cleared for every role, so a marshal never keeps a mount.
            _mounted.Value = false;
            _leftHorseUntil = 0f;
            if (Role != Role.Gunslinger) return;
            var king = MatchState.Instance;
            // Horses are in stock when the team owns at least one Stables or the match grants the
            // full kit.
            bool stock = Structure.Count(Team, BuildingType.Stables) > 0 ||
                         (king != null && king.FullKit);
            // Mounts without a note; the client's OwnerDeployNote announces the controls instead.
            if (HorseRules.DeploysMounted(where, stock)) ServerMount(false);
        }

        /// <summary>
        /// Announces the controls on the rising edge of being mounted and alive. It stays quiet
        /// inside the window after an asked-for mount, and after two announcements.
        /// </summary>
        void OwnerDeployNote()
        {
            bool mounted = Mounted && !Dead;
            // Example: a deploy mounts the player while the quiet window has passed and
            // _deployNotes is 0, so it announces and the count becomes 1; the same mount on later
            // frames is no longer an edge.
            if (mounted && !_ownerWasMounted && Time.time >= _quietMountUntil && _deployNotes < 2)
            {
                _deployNotes++;
                GameHud.Announce(Loc.T("In the saddle – W forward, A/D turn, Shift gallop, the use key gets you off"), MessageKind.Info);
            }
            // Remembered every frame so only the transition counts.
            _ownerWasMounted = mounted;
        }

        /// <summary>Client: throw the lasso where the player is looking.</summary>
        public void RequestLasso()
        {
            // Throws along the camera head when the motor has one, otherwise along the body's
            // facing; the server flattens the direction.
            var dir = _motor != null && _motor.Head != null ? _motor.Head.forward : transform.forward;
            CmdLasso(dir);
        }

        /// <summary>
        /// The lasso, roping and rope-drawing RPCs: the server decides the target, the roped player
        /// gets a TargetRpc and every observer draws the rope.
        /// </summary>
        [ServerRpc]
        void CmdLasso(Vector3 dir) => RpcWriter___Server_CmdLasso___4276783012(dir);

        /// <summary>
        /// Sent only to the roped player's connection.
        /// </summary>
        [TargetRpc]
        void TargetRoped(NetworkConnection conn) => RpcWriter___Target_TargetRoped___328543758(conn);

        /// <summary>
        /// Broadcast to observers with the target's object id; each client looks it up in its own
        /// spawned table.
        /// </summary>
        [ObserversRpc]
        void RpcLasso(int targetId) => RpcWriter___Observers_RpcLasso___3316948804(targetId);

        // the rider's mount – the model attaches in Update once the synced flag is true on that client
        HorseLook _horseLook;
        /// <summary>
        /// Mount state seen by UpdateHorseLook on the previous frame, used to detect the dismount
        /// edge on every instance.
        /// </summary>
        bool _wasMountedLook;

        // walking horse – CalmLooseHorse checks what it does on an owner's client and keeps the answer
        GameObject _looseHorse;
        /// <summary>
        /// The loose horse is a local object on each client, not networked; its Animal brain and
        /// renderer are cached for the calm and reach checks.
        /// </summary>
        Animal _looseBrain;
        Renderer _looseBody;
        float _looseUntil;
        /// <summary>
        /// Smoothed horizontal speed of this player in m/s; CalmLooseHorse feeds it to
        /// HorseRules.StaysCalm.
        /// </summary>
        float _walkSpeed;
        Vector3 _walkLast;

        /// <summary>
        /// Runs every frame on each instance. It shows or hides the mount model, leaves a loose
        /// horse on a live dismount and keeps the loose horse's mood in step with the player's
        /// speed.
        /// </summary>
        void UpdateHorseLook()
        {
            // The mount model is shown only while mounted and alive.
            bool onHorse = _mounted.Value && !Dead;
            // The model is attached the first time it is needed and then only shown or hidden.
            if (onHorse && _horseLook == null) _horseLook = HorseLook.Attach(this);
            if (_horseLook != null) _horseLook.Show(onHorse);
            bool mounted = _mounted.Value;
            // Only a dismount while alive with horse health left leaves a horse behind; a killed
            // horse or a death does not.
            if (_wasMountedLook && !mounted && !Dead && _horseHp.Value > 0) LeaveHorse();
            // Remounting or dying removes any loose horse.
            if (mounted || Dead) DropLooseHorse();
            // The loose horse disappears once its wait time runs out.
            if (_looseHorse != null && Time.time > _looseUntil) DropLooseHorse();
            // Called every frame even without a horse so the speed estimate is already warm when
            // one appears.
            CalmLooseHorse();
            _wasMountedLook = mounted;
        }

        /// <summary>Client: a loose horse stays standing beside the player for a while after getting off.</summary>
        void LeaveHorse()
        {
            // Any earlier loose horse is removed first, so at most one stands per player.
            DropLooseHorse();
            var srv = GameServer.Instance;
            // Nothing is spawned without a prefab or in batch mode, where there is nothing to
            // draw.
            if (srv == null || srv.RideHorsePrefab == null || Application.isBatchMode) return;
            // Placed LooseStepAside to the right of the rider and snapped onto the navigation area
            // within 6 m.
            var at = GameMap.OnNav(transform.position + transform.right * HorseRules.LooseStepAside, 6f);
            _looseHorse = Instantiate(srv.RideHorsePrefab, at, transform.rotation);
            _looseHorse.name = "LooseHorse_" + DisplayName;
            _looseBrain = _looseHorse.GetComponent<Animal>();
            // An Animal brain is added when the prefab lacks one, since wandering and shying
            // depend on it.
            if (_looseBrain == null) _looseBrain = _looseHorse.AddComponent<Animal>();
            _looseBrain.WanderRadius = HorseRules.LooseWander;
            // Starts penned within LooseWander and not shy; CalmLooseHorse changes Shy every frame
            // afterwards.
            _looseBrain.Penned = true; _looseBrain.Shy = 0f;
            // The skinned mesh is preferred for the reach test, with any renderer as the fallback.
            _looseBody = _looseHorse.GetComponentInChildren<SkinnedMeshRenderer>();
            if (_looseBody == null) _looseBody = _looseHorse.GetComponentInChildren<Renderer>();
            // After LooseWaitSeconds, UpdateHorseLook removes it.
            _looseUntil = Time.time + HorseRules.LooseWaitSeconds;
        }
        /// <summary>The loose horse stays calm while the player moves slowly; otherwise it shies away.</summary>
        void CalmLooseHorse()
        {
            // Estimates speed from position change, smoothed exponentially: the blend factor is 1
            // - e^(-6·dt), about 0.095 at 60 fps, so a sudden change settles within roughly half a
            // second.
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            if (dt > 0f)
            {
                // Instant speed is flat distance over the frame time; frames with zero dt are
                // skipped to avoid dividing by zero.
                float inst = Flat(pos, _walkLast) / dt;
                // Clamped to 20 m/s so a teleport or respawn jump does not push the estimate far
                // up.
                _walkSpeed = Mathf.Lerp(_walkSpeed, Mathf.Min(inst, 20f), 1f - Mathf.Exp(-6f * dt));
            }
            _walkLast = pos;
            // Without a loose horse only the speed estimate is kept current.
            if (_looseBrain == null) return;
            // Shy is 0 while HorseRules.StaysCalm accepts the speed and 5 otherwise, every frame.
            _looseBrain.Shy = HorseRules.StaysCalm(_walkSpeed) ? 0f : 5f;
        }

        void DropLooseHorse()
        {
            // Destroys the local object and clears all three cached references so later null tests
            // see no horse.
            if (_looseHorse != null) Destroy(_looseHorse);
            _looseHorse = null; _looseBrain = null; _looseBody = null;
        }

        /// <summary>
        /// With a renderer the test is against the closest point of its bounds, measured flat,
        /// within HorseRules.MountReach; without one it falls back to 3.5 m from the horse's pivot.
        /// </summary>
        bool LooseHorseNear()
        {
            if (_looseHorse == null) return false;
            var pos = transform.position;
            if (_looseBody == null) return Flat(pos, _looseHorse.transform.position) <= 3.5f;
            var b = _looseBody.bounds;
            // The query point takes the bounds' centre height, so the closest point reflects
            // horizontal distance to the body's side.
            var near = b.ClosestPoint(new Vector3(pos.x, b.center.y, pos.z));
            return Flat(pos, near) <= HorseRules.MountReach;
        }

        /// <summary>Request wheel: holding the key opens it after a short delay, a quick tap asks for ammo.</summary>
        float _requestDownAt = -1f;
        /// <summary>
        /// Mouse movement gathered while the wheel is open, clamped to 120 units;
        /// RequestWheelRules.Pick reads a slice from its direction and length.
        /// </summary>
        Vector2 _wheelTravel;
        public static bool LocalWheelOpen { get; private set; }
        public static RequestKind? LocalWheelPick { get; private set; }

        /// <summary>
        /// Tap-or-hold on the request key, timed with unscaled time. A press starts the timer, 0.25
        /// s of holding opens the wheel, and release either sends the chosen kind or, for a tap, an
        /// ammo request.
        /// </summary>
        void OwnerRequestWheel()
        {
            // In any blocked state the wheel closes and the pending press is forgotten, so
            // releasing the key later sends nothing.
            if (!IsOwner || _deadVisual || Role != Role.Gunslinger || PauseMenu.IsOpen || SettingsScreen.IsOpen || HowToPlay.IsOpen)
            {
                if (IsOwner) CloseWheel();
                _requestDownAt = -1f;
                return;
            }
            if (KeyBindings.Pressed(GameKey.Request))
            {
                // A new press restarts both the timer and the mouse travel.
                _requestDownAt = Time.unscaledTime;
                _wheelTravel = Vector2.zero;
            }
            // -1 means no press is pending, so a key held over from a blocked state does nothing.
            if (_requestDownAt < 0f) return;
            bool held = KeyBindings.Held(GameKey.Request);
            // Example: pressed at 10.00, the wheel opens on the first frame at or after 10.25;
            // released at 10.20 it counts as a tap.
            if (held && !LocalWheelOpen && Time.unscaledTime - _requestDownAt >= 0.25f)
            {
                LocalWheelOpen = true;
                LocalWheelPick = null;
                _wheelTravel = Vector2.zero;
            }
            if (LocalWheelOpen)
            {
                var mouse = Mouse.current;
                // Mouse motion adds up only while the wheel is open, so movement during the first
                // 0.25 s does not count.
                if (mouse != null) _wheelTravel += mouse.delta.ReadValue();
                // clamp to a plain travel radius for the wheel model
                if (_wheelTravel.magnitude > 120f)
                    _wheelTravel = _wheelTravel.normalized * 120f;
                // The pick can be null, for example with the mouse near the centre; releasing then
                // sends nothing.
                LocalWheelPick = RequestWheelRules.Pick(_wheelTravel.x, _wheelTravel.y);
                LocalWheelTravel = _wheelTravel;
            }
            // On release, an open wheel sends its pick if there is one, a closed wheel sends the
            // tap's ammo request, and the state is reset either way.
            if (!held)
            {
                if (LocalWheelOpen)
                {
                    // open wheel: ask for what is selected
                    if (LocalWheelPick.HasValue) RequestSupplies(LocalWheelPick.Value);
                }
                else RequestSupplies();   // tap
                // Closing always runs, so a release without a pick still closes the wheel.
                CloseWheel();
                _requestDownAt = -1f;
            }
        }

        /// <summary>
        /// Static copy of the wheel travel for the HUD; zeroed by CloseWheel.
        /// </summary>
        public static Vector2 LocalWheelTravel { get; private set; }

        /// <summary>
        /// Static because the wheel belongs to the local player; OnStopClient also calls it so no
        /// wheel is left open after this avatar goes.
        /// </summary>
        internal static void CloseWheel()
        {
            LocalWheelOpen = false;
            LocalWheelPick = null;
            LocalWheelTravel = Vector2.zero;
        }

        /// <summary>
        /// Client pre-check only; the server checks role, death and the kind's range again.
        /// </summary>
        public void RequestSupplies(RequestKind kind)
        {
            if (Role != Role.Gunslinger || Dead) return;
            // The kind travels as a byte, and the server ignores values of 4 or more.
            CmdAskFor((byte)kind);
        }

        /// <summary>
        /// Supply request and reply: the reply carries a phrase key, the remaining wait in whole
        /// seconds and whether it succeeded.
        /// </summary>
        [ServerRpc]
        void CmdAskFor(byte kind) => RpcWriter___Server_CmdAskFor___1246646286(kind);

        /// <summary>
        /// The client formats the key with the wait and colours it by the ok flag.
        /// </summary>
        [TargetRpc]
        void TargetAskAnswer(NetworkConnection conn, string key, int wait, bool ok) => RpcWriter___Target_TargetAskAnswer___1857913254(conn, key, wait, ok);

        // ---- squads ----------------------------------------------------------------

        const byte ArgRaw = 0;
        /// <summary>
        /// How TargetSquadNote treats its argument: ArgRaw shows it as is, ArgSquadName translates
        /// it, ArgEscortKey replaces it with the Posse key's label.
        /// </summary>
        const byte ArgSquadName = 1;
        const byte ArgEscortKey = 2;

        /// <summary>Server: the squad the round put us in, publicly visible (0..3, 255 = none).</summary>
        public readonly SyncVar<byte> _squad = new SyncVar<byte>(SquadRules.None);
        /// <summary>
        /// Join stamp drawn from _joinCounter; the lowest stamp in a squad marks its leader.
        /// </summary>
        public readonly SyncVar<int> _squadSince = new SyncVar<int>();
        /// <summary>
        /// Server-wide counter shared by all avatars and restarted by ResetStatics; every join or
        /// move takes the next value.
        /// </summary>
        static int _joinCounter;
        public int Squad => _squad.Value;

        /// <summary>The first gunslinger of a squad – whoever joined it earliest.</summary>
        public static PlayerAvatar LeaderOf(Team team, int squad)
        {
            // SquadRules.None means no squad and therefore no leader.
            if (squad == SquadRules.None) return null;
            PlayerAvatar best = null;
            foreach (var p in All)
            {
                if (p == null || p.Team != team || p.Role != Role.Gunslinger || p.Squad != squad) continue;
                // Strictly lower stamps win, so on a tie the avatar found earlier in All stays
                // leader.
                if (best == null || p._squadSince.Value < best._squadSince.Value) best = p;
            }
            return best;
        }

        /// <summary>
        /// Recomputed on each read by scanning All.
        /// </summary>
        public bool SquadLeader => Squad != SquadRules.None && LeaderOf(Team, Squad) == this;

        /// <summary>
        /// Counts this team's gunslingers whose Squad equals the argument; passing SquadRules.None
        /// counts those without a squad.
        /// </summary>
        public static int SquadSize(Team team, int squad)
        {
            int n = 0;
            foreach (var p in All)
                if (p != null && p.Team == team && p.Role == Role.Gunslinger && p.Squad == squad) n++;
            return n;
        }

        /// <summary>
        /// Fills the size of every squad, leaving out `without` so a player's own seat is not
        /// counted while choosing; values of Count or more, such as None, are skipped.
        /// </summary>
        public static int[] Sizes(Team team, PlayerAvatar without)
        {
            // Indexed by squad number, so the loop's bound check on p.Squad keeps every index
            // inside the array.
            var sizes = new int[SquadRules.Count];
            foreach (var p in All)
                if (p != null && p != without && p.Team == team && p.Role == Role.Gunslinger && p.Squad < SquadRules.Count)
                    sizes[p.Squad]++;
            return sizes;
        }

        /// <summary>
        /// Gives a gunslinger a squad chosen from current sizes and the lobby wish, then stamps the
        /// join order; any other role is cleared to None.
        /// </summary>
        void ServerJoinSquad()
        {
            if (Role != Role.Gunslinger) { _squad.Value = SquadRules.None; return; }
            // Sizes exclude this player, so the rules see the seats as they were before this join.
            _squad.Value = (byte)SquadRules.Assign(Sizes(Team, this), ServerLobbySquadWish());
            // Incremented before use, so the first join of a session gets stamp 1.
            _squadSince.Value = ++_joinCounter;
        }

        /// <summary>The lobby's pick for this connection – only honoured for the same side.</summary>
        int ServerLobbySquadWish()
        {
            // No lobby, no roster or no valid owner connection means no wish.
            var lobby = LobbyServer.Instance;
            if (lobby == null || lobby.Roster == null || Owner == null || !Owner.IsValid) return SquadRules.None;
            var member = lobby.Roster.Find(Owner.ClientId);
            // A lobby pick is used only when the roster lists the player on the same side as this
            // avatar.
            if (member == null || member.Team != Team) return SquadRules.None;
            return member.Squad;
        }

        /// <summary>
        /// Tab-screen squad keys run first, then the campfire key for a living local gunslinger
        /// with no menu open.
        /// </summary>
        void OwnerSquadInput()
        {
            // Called before the guard below because OwnerSquadTabKeys makes its own owner and
            // Local checks.
            OwnerSquadTabKeys();
            if (!IsOwner || this != Local || Role != Role.Gunslinger || _deadVisual) return;
            if (PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen) return;
            // The server checks placement, leadership and cooldown; the client only sends the
            // request.
            if (KeyBindings.Pressed(GameKey.Campfire)) RequestCampfire();
        }

        /// <summary>
        /// Script-facing requests; each forwards straight to its ServerRpc.
        /// </summary>
        public void RequestCampfire() => CmdLightCampfire();

        public void RequestNextSquad() => CmdNextSquad();

        /// <summary>
        /// Squads outside SquadRules.IsSquad are refused here, and CanJoin checks again on the
        /// server.
        /// </summary>
        public void RequestJoinSquad(int squad)
        {
            if (Role == Role.Gunslinger && SquadRules.IsSquad(squad)) CmdJoinSquad((byte)squad);
        }

        [ServerRpc]
        void CmdNextSquad() => RpcWriter___Server_CmdNextSquad___2166136261();

        [ServerRpc]
        void CmdJoinSquad(byte squad) => RpcWriter___Server_CmdJoinSquad___1246646286(squad);

        /// <summary>
        /// Moves without checks; CmdNextSquad and CmdJoinSquad validate before calling it.
        /// </summary>
        void ServerMoveToSquad(int squad)
        {
            _squad.Value = (byte)squad;
            _squadSince.Value = ++_joinCounter;   // the newest in takes the leader's place if the old one leaves
            // The squad's name goes as ArgSquadName, so each client shows it translated.
            if (Owner != null && Owner.IsValid)
                TargetSquadNote(Owner, "You joined squad {0}", SquadRules.NameOf(squad), ArgSquadName, true);
            Debug.Log($"[DRAVOLIN] {DisplayName} joined {Team} squad {SquadRules.NameOf(squad)}.");
        }

        [ServerRpc]
        void CmdLightCampfire() => RpcWriter___Server_CmdLightCampfire___2166136261();

        /// <summary>
        /// The health gained travels as a string argument of the note.
        /// </summary>
        public void ServerWellNote(int heal)
        {
            TargetSkillNote(Owner, "A drink from the well: +{0} health", heal.ToString());
        }

        /// <summary>
        /// Horizontal distance. The parameters are struct copies, so zeroing y here leaves the
        /// caller's vectors unchanged.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>The squad keys are live while the Tab scoreboard shows;
        /// other scripts (a host bot) need the same test.</summary>
        public static bool LocalSquadKeys
        {
            get
            {
                // True only for a local gunslinger while the scoreboard is up and no menu is open;
                // Update uses it to keep the spawn-screen digits from firing too.
                var me = Local;
                return me != null && me.Role == Role.Gunslinger &&
                       Scoreboard.Showing && !PauseMenu.IsOpen && !SettingsScreen.IsOpen && !HowToPlay.IsOpen;
            }
        }

        // ---- squad keys and calls ---------------------------------------------------

        void OwnerSquadTabKeys()
        {
            // Digits 1 to 4 ask to join squads 0 to 3, one per frame. A squad leader can also use
            // 6, 7 and 8 for the three calls to the marshal.
            if (!IsOwner || this != Local || !LocalSquadKeys) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            // else-if chain: pressing two digits in one frame sends only the lower one.
            if (kb.digit1Key.wasPressedThisFrame)      RequestJoinSquad(0);
            else if (kb.digit2Key.wasPressedThisFrame) RequestJoinSquad(1);
            else if (kb.digit3Key.wasPressedThisFrame) RequestJoinSquad(2);
            else if (kb.digit4Key.wasPressedThisFrame) RequestJoinSquad(3);
            // the leader reports to the marshal
            if (!SquadLeader) return;
            // Keys 6, 7 and 8 map to AskEscort, NeedOrders and UnderFire.
            if (kb.digit6Key.wasPressedThisFrame)      RequestSquadCall(SquadCallKind.AskEscort);
            else if (kb.digit7Key.wasPressedThisFrame) RequestSquadCall(SquadCallKind.NeedOrders);
            else if (kb.digit8Key.wasPressedThisFrame) RequestSquadCall(SquadCallKind.UnderFire);
        }

        /// <summary>
        /// Only the first three call kinds are sent; the server also drops non-gunslingers and
        /// non-leaders.
        /// </summary>
        public void RequestSquadCall(SquadCallKind kind)
        {
            // Casting to byte relies on that bound; the server repeats the kind < 3 check.
            if (Role == Role.Gunslinger && (int)kind < 3) CmdSquadCall((byte)kind);
        }

        [ServerRpc]
        void CmdSquadCall(byte kind) => RpcWriter___Server_CmdSquadCall___1246646286(kind);

        /// <summary>Server: tell a squad things from outside (calls, the marshal's answer, claims,
        /// campfire rules). The arg is translated on arrival, or replaced by the escort key's label.</summary>
        public static void ServerTellSquad(Team team, int squad, string key, string arg, bool good, bool escortKeyArg = false)
        {
            // Reaches every online gunslinger of that team and squad; members without a valid
            // connection are skipped.
            foreach (var p in All)
            {
                if (p == null || p.Team != team || p.Role != Role.Gunslinger || p.Squad != squad ||
                    p.Owner == null || !p.Owner.IsValid) continue;
                // A null arg is sent as an empty string. With escortKeyArg the client discards the
                // arg and shows the Posse key's label.
                p.TargetSquadNote(p.Owner, key, arg ?? "", escortKeyArg ? ArgEscortKey : ArgSquadName, good);
            }
        }

        /// <summary>
        /// Note with an argument kind and a good flag; good notes also ring a bell on arrival.
        /// </summary>
        [TargetRpc]
        void TargetSquadNote(NetworkConnection conn, string key, string arg, byte argKind, bool good) =>
            RpcWriter___Target_TargetSquadNote___943870346(conn, key, arg, argKind, good);

        /// <summary>Squad rule arguments: the leader means this very player.</summary>
        public SquadRules.LeaderSpawnBlock LeaderSpawn(out PlayerAvatar leader)
        {
            // Resolves the leader and whether spawning at them is allowed; `leader` is null for
            // non-gunslingers or an empty squad.
            leader = Role == Role.Gunslinger ? LeaderOf(Team, Squad) : null;
            // the nearest hostile to where the leader stands
            float threat = float.MaxValue;
            // Threat is measured only for a living leader who is someone else; otherwise it stays
            // float.MaxValue.
            if (leader != null && leader != this && !leader.Dead)
            {
                // Looks for the nearest hostile within 21 m of the leader; the flat distance to it
                // is what CanSpawnAtLeader weighs.
                var hostile = Unit.FindNearestHostile(leader.transform.position, Team, 21f, false);
                if (hostile != null) threat = Flat(hostile.transform.position, leader.transform.position);
            }
            // The rules get four facts: a leader exists, we are the leader, the leader is alive,
            // and the threat distance.
            return SquadRules.CanSpawnAtLeader(leader != null, leader == this,
                                               leader != null && !leader.Dead, threat);
        }

        /// <summary>
        /// Convenience check used by the spawn screen and RespawnWhere.
        /// </summary>
        public bool LeaderSpawnOk => LeaderSpawn(out _) == SquadRules.LeaderSpawnBlock.Ok;

        /// <summary>
        /// Places the body 3 m behind the leader with up to 1.5 m of random sideways offset,
        /// snapped to the navigation area within 6 m.
        /// </summary>
        Vector3 ServerLeaderSpawnPoint(PlayerAvatar leader)
        {
            var lt = leader.transform;
            var back = -lt.forward; back.y = 0f;
            // A leader facing straight up or down leaves almost no flat backward vector, so world
            // back is used instead.
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            // Example: a leader at (10,0,10) facing +z gives (10,0,7) shifted by -1.5..1.5 along
            // the leader's right before snapping.
            return GameMap.OnNav(lt.position + back.normalized * 3f + lt.right * UnityEngine.Random.Range(-1.5f, 1.5f), 6f);
        }

        // ---- map pings ------------------------------------------------------------

        /// <summary>Server: a squad leader's ping reaches the squad, anyone else's their settlement.</summary>
        public void ServerPing(Vector3 at)
        {
            // A squad leader's ping goes to every observer and is filtered on arrival; anyone
            // else's goes through the match as a team ping.
            var match = MatchState.Instance;
            if (match == null) return;
            // Team and squad travel as bytes, and each client keeps the ping only if its local
            // player matches both.
            if (Role == Role.Gunslinger && SquadLeader) RpcSquadPing((byte)Team, (byte)Squad, at, DisplayName);
            else match.ServerTeamPing(Team, at, DisplayName);
        }

        /// <summary>
        /// Observers RPC: every client receives it, and RpcLogic decides who shows it.
        /// </summary>
        [ObserversRpc]
        void RpcSquadPing(byte team, byte squad, Vector3 at, string who) =>
            RpcWriter___Observers_RpcSquadPing___2631402714(team, squad, at, who);

        // ---- spawn point choice ---------------------------------------------------

        public static PlayerAvatar Local { get; private set; }

        /// <summary>
        /// Clears all static state in this class: the local reference, the avatar list, the carry
        /// table, prompts, scripted steer, the join counter and the rating flag.
        /// </summary>
        internal static void ResetStatics()
        {
            Local = null;
            All.Clear();
            _carry.Clear();
            LocalSkillHint = LocalSkillTarget = null;
            LocalHorseHint = null;
            ClearGunHints();
            ScriptedSteer = null;
            _joinCounter = 0;
            LocalRated = false;
        }

        /// <summary>
        /// Client time at which the dead visual began; RespawnIn and DeadFor count from it.
        /// </summary>
        float _diedAt;
        /// <summary>
        /// Cached in CacheComponents during Awake; health, team and death all come from this Unit.
        /// </summary>
        Unit _unit;
        FpsMotor _motor;
        /// <summary>
        /// Client-side dead state worked out in Update from synced health, separate from Dead, so
        /// the screen waits until health has been seen positive once.
        /// </summary>
        bool _deadVisual;
        /// <summary>
        /// Server flag set by CmdDeploy and cleared at death and respawn; SpawnScreenRules.PutBack
        /// reads it.
        /// </summary>
        bool _deployReady;
        /// <summary>
        /// Set on the client when Space sends deploy and cleared whenever the dead visual changes.
        /// </summary>
        public static bool LocalDeployReady;
        /// <summary>
        /// Keeps a body that joins with zero synced health from showing as dead before it has ever
        /// lived.
        /// </summary>
        bool _seenAlive;
        /// <summary>
        /// Server time the respawn first fell due, or -1; ServerRespawn measures the deploy wait
        /// from it.
        /// </summary>
        float _respawnDueAt = -1f;

        /// <summary>
        /// Role, spawn choice and arrest flag, all synced; the spawn choice byte starts at 2 and
        /// CmdSpawnPick accepts 0 to 3.
        /// </summary>
        public readonly SyncVar<byte> _role = new SyncVar<byte>();
        public readonly SyncVar<byte> _spawnPick = new SyncVar<byte>(2);
        public readonly SyncVar<bool> _arrested = new SyncVar<bool>();

        public Role Role => (Role)_role.Value;
        /// <summary>
        /// Team and death are read from the Unit, so they follow server health and team changes.
        /// </summary>
        public Team Team => _unit.Team;
        public Unit Unit => _unit;
        public FpsMotor Motor => _motor;
        /// <summary>
        /// Server truth from Unit.Alive; compare _deadVisual for what the client shows.
        /// </summary>
        public bool Dead => !_unit.Alive;

        /// <summary>
        /// Client countdown: the same wait OnServerDied used, minus the time since the dead visual
        /// began, never below zero. Example: a 15 s wait with death 4 s ago shows 11.
        /// </summary>
        public float RespawnIn
        {
            get
            {
                if (!_deadVisual) return 0f;
                // Recomputed on each read, so a synced doc or arrest flag changes the shown wait
                // at once.
                return Mathf.Max(0f, ReviveRules.RespawnWait(RespawnDelay(Team, _arrested.Value), _docNear.Value) -
                                     (Time.time - _diedAt));
            }
        }

        /// <summary>
        /// 0 while the dead visual is off.
        /// </summary>
        public float DeadFor => _deadVisual ? Time.time - _diedAt : 0f;

        /// <summary>
        /// True when the resolved spawn point is the forward camp.
        /// </summary>
        public bool RespawnAtCamp => RespawnWhere == SpawnChoice.Camp;

        /// <summary>Where this player comes back – the squad's pick, quietly degrading to a place that still stands.</summary>
        public SpawnChoice RespawnWhere => SquadRules.Resolve(SpawnPick,
            Outpost.UsableFor(Team) != null, Campfire.UsableFor(Team, Squad) != null, LeaderSpawnOk);

        /// <summary>
        /// The raw stored choice; RespawnWhere is what it resolves to given what still stands.
        /// </summary>
        public SpawnChoice SpawnPick => (SpawnChoice)_spawnPick.Value;
        public bool PrefersHome => SpawnPick == SpawnChoice.Settlement;

        /// <summary>
        /// Sends only when the choice changes, so the spawn screen can call it freely.
        /// </summary>
        public void RequestSpawnAt(SpawnChoice c) { if (c != SpawnPick) CmdSpawnPick((byte)c); }
        /// <summary>
        /// Maps the home/camp toggle onto the two spawn choices.
        /// </summary>
        public void RequestRespawnAtHome(bool home) => RequestSpawnAt(home ? SpawnChoice.Settlement : SpawnChoice.Camp);

        /// <summary>
        /// The server ignores choices above 3.
        /// </summary>
        [ServerRpc]
        void CmdSpawnPick(byte c) => RpcWriter___Server_CmdSpawnPick___1246646286(c);

        // ---- classes --------------------------------------------------------------

        public readonly SyncVar<byte> _class = new SyncVar<byte>();
        /// <summary>
        /// Class to wear on next deploy; CmdChooseClass sets it and ServerWearClass reads it.
        /// </summary>
        public readonly SyncVar<byte> _nextClass = new SyncVar<byte>();
        public GunslingerClass Class => (GunslingerClass)_class.Value;
        /// <summary>The class chosen for next time – applied when this player next takes the field.</summary>
        public GunslingerClass NextClass => (GunslingerClass)_nextClass.Value;

        /// <summary>
        /// Client pre-check: no message for the current pick, a non-gunslinger or a locked class;
        /// the server checks the range and unlock again.
        /// </summary>
        public void RequestClass(GunslingerClass c)
        {
            var match = MatchState.Instance;
            // ClassUnlocked is asked of the MatchState the client sees, so a class locked there is
            // never requested.
            if (c == NextClass || Role != Role.Gunslinger || match == null || !match.ClassUnlocked(Team, c)) return;
            CmdChooseClass((byte)c);
        }

        [ServerRpc]
        void CmdChooseClass(byte c) => RpcWriter___Server_CmdChooseClass___1246646286(c);

        /// <summary>Server: put on the chosen class (as far as it is unlocked); true when the class changed.</summary>
        bool ServerWearClass()
        {
            // Picks the class to wear at respawn: ClassRules.Resolve gets the wish and the team's
            // unlocks, and a non-gunslinger or a missing match falls to the default class.
            var match = MatchState.Instance;
            GunslingerClass wear;
            if (Role != Role.Gunslinger || match == null) wear = default(GunslingerClass);
            else
            {
                var unlocks = match.ClassUnlocks(Team);
                // Unlocks go by ref into Resolve.
                wear = ClassRules.Resolve(NextClass, ref unlocks);
            }
            // Returns whether the class changed, which ServerRespawn uses to force a weapon refit.
            if ((byte)wear == _class.Value) return false;
            _class.Value = (byte)wear;
            return true;
        }

        /// <summary>Server: switch this player to their next playable class, in place.
        /// Only from your own settlement or a forward camp, only gunslinger.</summary>
        [ServerRpc]
        void CmdSwitchClass() => RpcWriter___Server_CmdSwitchClass___2166136261();

        /// <summary>Server: near our fort or forward outpost.</summary>
        public bool ServerAtHomeOrCamp()
        {
            // True within 25 m of the team's map spawn or of any standing outpost of the team, in
            // full 3D distance.
            var map = GameMap.Instance;
            // Compared as squares to skip the square root: 25² = 625.
            float r2 = 25f * 25f;
            // Spawn is called twice; both calls must return the same transform for the test to
            // hold.
            if (map != null && map.Spawn(Team) != null &&
                (map.Spawn(Team).position - transform.position).sqrMagnitude <= r2) return true;
            // Any one standing outpost of our team is enough.
            foreach (var o in Outpost.All)
                if (o != null && o.Standing && o.Team == Team &&
                    (o.transform.position - transform.position).sqrMagnitude <= r2) return true;
            return false;
        }

        /// <summary>
        /// Class note: a non-empty class name is translated into the key's {0}, and an empty one
        /// shows the key alone.
        /// </summary>
        [TargetRpc]
        void TargetClassNote(NetworkConnection conn, string key, string className) =>
            RpcWriter___Target_TargetClassNote___3895153758(conn, key, className);

        /// <summary>
        /// Switches now and for later, so the next respawn keeps this class; health is reset to the
        /// class's health and the class weapon is refitted and loaded.
        /// </summary>
        public void ServerSetClass(GunslingerClass c)
        {
            _nextClass.Value = (byte)c;
            _class.Value = (byte)c;
            // health of this class from now on
            if (Role == Role.Gunslinger) _unit.ServerRestoreTo(ClassRules.Health(c));
            // true forces the refit even when the weapon kind looks unchanged.
            _motor.ServerFitClassWeapon(true);
            _motor.ServerRefillMagazine();
        }

        /// <summary>
        /// 15 s base, passed to TownDistrictRules with whether the team owns the Saloon district
        /// and whether the player was arrested.
        /// </summary>
        public static float RespawnDelay(Team team, bool arrested = false)
        {
            var match = MatchState.Instance;
            // No match means no Saloon bonus.
            bool easier = match != null && match.DistrictOwner(DistrictId.Saloon) == team;
            // ReviveRules.RespawnWait later shortens this when a doc was near.
            return TownDistrictRules.RespawnSeconds(15f, easier, arrested);
        }

        /// <summary>
        /// Synced so the client countdown includes the arrest penalty.
        /// </summary>
        public bool Arrested => _arrested.Value;

        /// <summary>
        /// Asks TownDistrictRules with our team, the Sheriff district's owner and our flat distance
        /// to it; false when the match or the district is missing.
        /// </summary>
        bool ServerCheckArrest()
        {
            var match = MatchState.Instance;
            var jail = TownDistrict.ById(DistrictId.Sheriff);
            if (match == null || jail == null) return false;
            // Height is ignored, so floor level inside the office makes no difference.
            var flat = transform.position - jail.transform.position; flat.y = 0f;
            return TownDistrictRules.Arrested(Team, match.DistrictOwner(DistrictId.Sheriff), flat.magnitude);
        }

        /// <summary>Server: walking into the general store restocks the medkit and the dynamite.</summary>
        public bool ServerRestock()
        {
            // Restocks the medkit when the team has it unlocked, and the dynamite when the belt
            // exists. True if either changed.
            var match = MatchState.Instance;
            bool restocked = false;
            // |= keeps a true from either source.
            if (match != null && match.MedkitUnlocked(Team) && _motor != null) restocked |= _motor.ServerRestockMedkit();
            var dyn = GetComponent<DynamiteBelt>();
            if (dyn != null) restocked |= dyn.ServerRestock();
            // The owner is told only when something was actually restocked.
            if (restocked) TargetRestocked(Owner);
            return restocked;
        }

        /// <summary>
        /// Arrest and restock notes; neither carries data, the client supplies the text.
        /// </summary>
        [TargetRpc]
        void TargetArrested(NetworkConnection conn) => RpcWriter___Target_TargetArrested___328543758(conn);

        /// <summary>
        /// Restock note sent only to the owner.
        /// </summary>
        [TargetRpc]
        void TargetRestocked(NetworkConnection conn) => RpcWriter___Target_TargetRestocked___328543758(conn);

        // ---- hazard zones -----------------------------------------------------------

        readonly ZoneExposure _zone = new ZoneExposure();

        /// <summary>Server: time spent in a hazard zone is counted on the server. The timer resets with every death.</summary>
        void ServerTickZone()
        {
            // Dead bodies reset their exposure, so time in a zone starts again from zero after
            // each death; alive, the zone tick returns whole damage to apply.
            if (!_unit.Alive) { _zone.Reset(); return; }
            var p = transform.position;
            // Only x and z are passed, so zones do not depend on height.
            int dmg = _zone.Tick(p.x, p.z, Time.deltaTime);
            if (dmg > 0) _unit.ServerEnvironmentDamage(dmg);
        }

        // ---- lifecycle ----

        public override void Awake()
        {
            // Early network setup must come before CacheComponents hooks _class.OnChange, and the
            // late step comes after.
            NetworkInitialize___Early();
            CacheComponents();
            NetworkInitialize___Late();
        }

        /// <summary>
        /// Server setup of a newly spawned player. Role and team come first because the horse,
        /// carry and squad steps all read them.
        /// </summary>
        public void ServerInit(Team team, Role role)
        {
            // Role before ServerHorseOnDeploy and ServerJoinSquad, which both test it.
            _role.Value = (byte)role;
            _unit.ServerSetTeam(team);
            // Subscribes the death handler that schedules respawn.
            _unit.ServerDied += OnServerDied;
            ServerHookHorse();
            // First deploy counts as a settlement spawn for the mount decision.
            ServerHorseOnDeploy(SpawnChoice.Settlement);
            // a reconnect while the round runs restores the live record
            ServerRestoreCarry();
            // Squad last, so Sizes sees this player's team.
            ServerJoinSquad();
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Contains check avoids a duplicate if the start callback runs twice, for example on a
            // host that is both server and client.
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Only the owning client becomes Local, sends its chosen name and adds a DeathCam.
            if (IsOwner)
            {
                // Set before CmdSetName so other code can find the local player at once.
                Local = this;
                // the chosen name goes to the server, which sanitises it
                CmdSetName(PlayerIdentity.Name);
                // Added only once, even if the client starts again on the same object.
                if (GetComponent<DeathCam>() == null)
                    gameObject.AddComponent<DeathCam>();
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Any local loose horse goes with the avatar.
            DropLooseHorse();
            // Clears Local only if it still points at this avatar, so a newer local avatar is left
            // alone.
            if (Local == this)
            {
                Local = null;
                CloseWheel();
            }
        }

        // ---- server: disconnect and restore of a living record ---------------------

        public override void OnStopServer()
        {
            // Stashes the living record for a reconnect; ServerRestoreCarry drops it when it is
            // from another match or older than a second.
            base.OnStopServer();
            // also reached on a planned round reset
            ServerStashCarry();
        }

        // ---- death and respawn ----

        void OnServerDied(Unit u)
        {
            // A marshal's death goes to the match and no respawn is scheduled.
            if (Role == Role.Marshal)
            {
                MatchState.Instance.ServerKingKilled(Team);
                return;
            }
            // Dead riders lose their horse.
            ServerDismount();
            // The arrest check runs before the delay is worked out, since an arrest lengthens it.
            bool arrested = ServerCheckArrest();
            _arrested.Value = arrested;
            if (arrested)
            {
                Debug.Log($"[DRAVOLIN] {name} arrested at the sheriff's office (+5 s)");
                if (Owner != null && Owner.IsValid) TargetArrested(Owner);
            }
            // Stored in the synced flag so clients show the same shortened wait.
            bool docNear = ServerDocNear();
            _docNear.Value = docNear;
            // A deploy pressed before this death does not count for the coming respawn.
            _deployReady = false;
            // -1 marks the due time as not started; ServerRespawn stamps it on its first run.
            _respawnDueAt = -1f;
            // Example: a 15 s base with a doc near goes through ReviveRules.RespawnWait; the same
            // expression feeds RespawnIn on clients.
            Invoke(nameof(ServerRespawn), ReviveRules.RespawnWait(RespawnDelay(Team, arrested), docNear));
        }

        /// <summary>
        /// Only gunslingers deploy; others respawn without waiting.
        /// </summary>
        public void RequestDeploy()
        {
            if (Role == Role.Gunslinger) CmdDeploy();
        }

        /// <summary>
        /// Deploy only raises the server's ready flag; ServerRespawn decides when it counts.
        /// </summary>
        [ServerRpc]
        void CmdDeploy() => RpcWriter___Server_CmdDeploy___2166136261();

        void ServerRespawn()
        {
            // Invoked by name, so it may run after the server side has stopped; it then does
            // nothing.
            if (!IsServerInitialized) return;
            // Online gunslingers wait on the deploy rule; marshals and players without a valid
            // connection go straight back.
            if (Role == Role.Gunslinger && Owner != null && Owner.IsValid)
            {
                // The first attempt stamps the due time, and later polls measure from it.
                if (_respawnDueAt < 0f) _respawnDueAt = Time.time;
                // PutBack weighs the ready flag and the seconds since due; while it says no, the
                // method polls again every 0.25 s.
                if (!SpawnScreenRules.PutBack(_deployReady, Time.time - _respawnDueAt))
                {
                    // Re-arms itself instead of looping, so the server keeps running between
                    // polls.
                    Invoke(nameof(ServerRespawn), 0.25f);
                    return;
                }
            }
            // Clears the deploy state for the next death.
            _deployReady = false;
            _respawnDueAt = -1f;
            _docNear.Value = false;
            // The class is put on before health, so health matches the class being worn.
            bool newClass = ServerWearClass();
            // Gunslingers get their class's health and others a full restore.
            if (Role == Role.Gunslinger) _unit.ServerRestoreTo(ClassRules.Health(Class));
            else _unit.ServerRestore();
            // newClass forces the refit only when the class really changed.
            _motor.ServerFitClassWeapon(newClass);
            _motor.ServerRefillMagazine();
            if (Role == Role.Gunslinger)
                Debug.Log($"[DRAVOLIN] {DisplayName} ({Team}) respawns as {Class}{(newClass ? " (new class)" : "")}.");
            // Resolves the spawn the same way RespawnWhere does on clients, but also keeps the
            // objects needed to place the body.
            var outpost = Outpost.UsableFor(Team);
            var camp = Campfire.UsableFor(Team, Squad);
            // The leader from this call is reused by ServerLeaderSpawnPoint.
            bool leaderOk = LeaderSpawn(out var leader) == SquadRules.LeaderSpawnBlock.Ok;
            var where = SquadRules.Resolve(SpawnPick, outpost != null, camp != null, leaderOk);
            // Mount decision after the spawn point is known, since HorseRules.DeploysMounted
            // depends on it.
            ServerHorseOnDeploy(where);
            // Leader, campfire and camp each use their own spawn point; the settlement default
            // scatters within 3 m of the team's map spawn.
            Vector3 pos = where == SpawnChoice.Leader ? ServerLeaderSpawnPoint(leader) :
                          where == SpawnChoice.Campfire ? camp.RespawnPoint() :
                          where == SpawnChoice.Camp ? outpost.RespawnPoint() :
                          GameMap.Spread(GameMap.Instance.Spawn(Team), 3f);
            // The owner's client refills its magazine and teleports its own body.
            TargetRespawn(Owner, pos);
        }

        /// <summary>
        /// Move the owner's body without respawn side effects; ServerTeleportOwner is the public
        /// way in.
        /// </summary>
        [TargetRpc]
        void TargetTeleport(NetworkConnection conn, Vector3 pos) => RpcWriter___Target_TargetTeleport___4285073289(conn, pos);

        /// <summary>
        /// Respawn move: refill, then teleport.
        /// </summary>
        [TargetRpc]
        void TargetRespawn(NetworkConnection conn, Vector3 pos) => RpcWriter___Target_TargetRespawn___4285073289(conn, pos);

        /// <summary>
        /// No owner validity check is made here.
        /// </summary>
        public void ServerTeleportOwner(Vector3 pos) => TargetTeleport(Owner, pos);

        // ---- surrender, confidence and rating votes ----

        bool _ratedOnServer;

        public void RequestSurrender()
        {
            // Only a marshal can offer surrender; the match decides whether it is allowed.
            if (Role == Role.Marshal) CmdOfferSurrender();
        }

        [ServerRpc]
        void CmdOfferSurrender() => RpcWriter___Server_CmdOfferSurrender___2166136261();

        /// <summary>
        /// Refusal note carrying a phrase key and a number.
        /// </summary>
        [TargetRpc]
        void TargetSurrenderRefused(NetworkConnection conn, string key, int arg) =>
            RpcWriter___Target_TargetSurrenderRefused___3905681115(conn, key, arg);

        [ServerRpc]
        void CmdSurrenderVote(bool yes) => RpcWriter___Server_CmdSurrenderVote___1140765316(yes);

        /// <summary>
        /// Client flag so the rating keys work once per round end; OwnerVoteKeys clears it while a
        /// round runs.
        /// </summary>
        public static bool LocalRated { get; private set; }

        [ServerRpc]
        void CmdNoConfidence() => RpcWriter___Server_CmdNoConfidence___2166136261();

        [ServerRpc]
        void CmdRateMarshal(bool up) => RpcWriter___Server_CmdRateMarshal___1140765316(up);

        /// <summary>The name of the side's human marshal; null when the marshal is an AI.</summary>
        public static string PlayerMarshalName(Team team)
        {
            // Null when there is no match or the side's marshal is an AI; otherwise the first
            // marshal of that team in All.
            var match = MatchState.Instance;
            if (match == null || match.KingIsAI(team)) return null;
            foreach (var p in All)
                if (p != null && p.Team == team && p.Role == Role.Marshal) return p.DisplayName;
            return null;
        }

        /// <summary>
        /// Gunslinger vote keys. After the round, F7 rates up and F8 down, once. During it, F6
        /// calls no-confidence and F7/F8 vote yes/no while a vote is open.
        /// </summary>
        void OwnerVoteKeys()
        {
            // Marshals and remote avatars never read these keys.
            if (!IsOwner || this != Local || Role != Role.Gunslinger) return;
            var match = MatchState.Instance;
            var kb = Keyboard.current;
            if (match == null || kb == null || PauseMenu.IsOpen || SettingsScreen.IsOpen) return;
            // A set winner means the round is over and only rating is possible.
            if (match.Winner != Team.None)
            {
                // after the round: rate the marshal once
                if (!LocalRated && PlayerMarshalName(Team) != null &&
                    (kb.f7Key.wasPressedThisFrame || kb.f8Key.wasPressedThisFrame))
                {
                    LocalRated = true;
                    // F7 means up; if both keys are pressed in one frame, F7 wins.
                    CmdRateMarshal(kb.f7Key.wasPressedThisFrame);
                    GameHud.Announce(Loc.T("Thanks – your rating was counted"), MessageKind.Good);
                }
                return;
            }
            // Reset every frame during a round, so the next round's end allows a new rating.
            LocalRated = false;
            // F6 is sent as is; the match refuses it with a wait or a reason.
            if (kb.f6Key.wasPressedThisFrame) CmdNoConfidence();
            // The same F7/F8 keys serve both kinds of vote; the server routes them to whichever
            // one is open.
            if (match.SurrenderVoteOf(Team) || match.NoConfidenceVoteOf(Team))
            {
                if (kb.f7Key.wasPressedThisFrame) CmdSurrenderVote(true);
                else if (kb.f8Key.wasPressedThisFrame) CmdSurrenderVote(false);
            }
        }

        /// <summary>
        /// Per-frame order: server ticks, then owner readers, then the dead visual.
        /// OwnerFieldSkills must run before OwnerHorseInput so its prompt is fresh when the Climb
        /// key is shared out.
        /// </summary>
        void Update()
        {
            // Server ticks pause once the round has a winner, freezing zone damage and skill
            // progress.
            if (IsServerInitialized && MatchState.Instance != null && MatchState.Instance.Winner == Team.None)
            {
                ServerTickZone();
                ServerTickFieldSkills();
            }
            // Each reader has its own owner and Local checks, so on other avatars they return at
            // once.
            OwnerFieldSkills();
            OwnerHorseInput();
            UpdateHorseLook();
            OwnerSquadInput();
            OwnerVoteKeys();
            OwnerRequestWheel();
            // Class switch while alive; the server accepts it only at home or a forward camp.
            if (IsOwner && !_deadVisual && Role == Role.Gunslinger && !PauseMenu.IsOpen && !SettingsScreen.IsOpen &&
                !HowToPlay.IsOpen && KeyBindings.Pressed(GameKey.ClassSwitch))
                CmdSwitchClass();
            // spawn screen keys: class, spawn point, deploy, squad
            if (IsOwner && _deadVisual && Role == Role.Gunslinger && !PauseMenu.IsOpen && !SettingsScreen.IsOpen &&
                !HowToPlay.IsOpen && !LocalSquadKeys)
            {
                // Spawn screen keys, read only while dead and not on the Tab squad screen, since
                // that screen uses the same digits.
                var kb = Keyboard.current;
                if (kb != null)
                {
                    bool outpost = Outpost.UsableFor(Team) != null;
                    bool camp = Campfire.UsableFor(Team, Squad) != null;
                    // Digits 1 to 5 pick ClassRules.Playable by index; the loop stops at the
                    // shorter of the two arrays, so a missing class leaves its digit unused.
                    var classKeys = new KeyControl[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key };
                    // RequestClass filters locked or unchanged classes before sending.
                    for (int i = 0; i < classKeys.Length && i < ClassRules.Playable.Length; i++)
                        if (classKeys[i].wasPressedThisFrame) RequestClass(ClassRules.Playable[i]);
                    // Arrows step from the resolved spawn point, not the raw choice, so a fallen
                    // camp is skipped over.
                    if (kb.upArrowKey.wasPressedThisFrame)
                        RequestSpawnAt(SpawnScreenRules.Step(RespawnWhere, -1, outpost, camp, LeaderSpawnOk));
                    else if (kb.downArrowKey.wasPressedThisFrame)
                        RequestSpawnAt(SpawnScreenRules.Step(RespawnWhere, 1, outpost, camp, LeaderSpawnOk));
                    else if (kb.spaceKey.wasPressedThisFrame)
                    {
                        // Space sends deploy and lights the local ready flag at once for the
                        // screen.
                        RequestDeploy();
                        LocalDeployReady = true;
                    }
                    else if (kb.digit0Key.wasPressedThisFrame)
                        RequestNextSquad();
                }
            }
            // Dead only once the client is up, health is 0 with a synced maximum above 0, the unit
            // is spawned, and health has been seen positive at least once.
            bool dead = IsClientInitialized && _unit.Health <= 0 && _unit.MaxHealth > 0 && _unit.IsSpawned && _seenAlive;
            // Latches on the first positive health and stays set.
            if (_unit.Health > 0) _seenAlive = true;
            // Nothing below runs unless the state flips.
            if (dead == _deadVisual) return;
            _deadVisual = dead;
            // Death time is taken on the flip; coming back clears the last death report.
            if (dead) _diedAt = Time.time;
            else LastDeath = default(DeathReport);
            // Every flip resets the local deploy flag, so Space must be pressed again after each
            // death.
            if (IsOwner) LocalDeployReady = false;
            // Hides or shows the body to match.
            _motor.SetBodyActive(!dead);
        }

        // ---- field guns ----

        float _gunSentAt;
        /// <summary>
        /// Last gun input sent and its time; OwnerGunAim resends on change or every 0.1 s.
        /// </summary>
        bool _gunHeldSent;
        sbyte _gunPushSent;

        /// <summary>
        /// Gun prompts for the HUD; ClearGunHints resets them each frame before OwnerGunInput may
        /// set them.
        /// </summary>
        public static string LocalGunHint { get; private set; }
        public static string LocalGunFireHint { get; private set; }
        public static bool LocalGunKeyless { get; private set; }

        /// <summary>
        /// Static, because the prompts belong to the local player, not to an avatar.
        /// </summary>
        static void ClearGunHints()
        {
            LocalGunHint = null;
            LocalGunFireHint = null;
            LocalGunKeyless = false;
        }

        /// <summary>
        /// Looked up by our ObjectId, so it is non-null while a gun records us as its gunner.
        /// </summary>
        public Cannon OperatedGun => Cannon.OperatedBy(ObjectId);

        /// <summary>
        /// Returns true when the gun claimed the frame. Manning a gun, Climb leaves it or the aim
        /// is sent; near a gun we may man, Climb takes it. An abandoned gun only shows a keyless
        /// hint and returns false.
        /// </summary>
        bool OwnerGunInput()
        {
            var gun = OperatedGun;
            if (gun != null)
            {
                LocalGunHint = "Leave the gun";
                LocalGunFireHint = gun.Gatling ? "Fire bursts (hold)" : "Fire a shell where you aim";
                // A skill prompt keeps Climb, so the gun is not left in the same frame.
                if (LocalSkillHint == null && KeyBindings.Pressed(GameKey.Climb))
                {
                    CmdLeaveGun();
                    return true;
                }
                OwnerGunAim(gun);
                return true;
            }
            // A rider or coach driver cannot man a gun; returning false lets the horse or coach
            // code run.
            if (Mounted || DrivenCoach != null) return false;
            var near = GunNear(out var take);
            if (near == null) return false;
            // Abandoned guns are claimed by standing by them, so Climb stays free for the other
            // readers.
            if (take == GunTake.Abandoned)
            {
                LocalGunHint = "Abandoned gun – stay by it 3 s to man it";
                LocalGunKeyless = true;
                return false;
            }
            // The prompt names the gun type from its Gatling flag.
            LocalGunHint = near.Gatling ? "Man the Gatling" : "Man the field gun";
            if (LocalSkillHint == null && KeyBindings.Pressed(GameKey.Climb)) CmdTakeGun(near.ObjectId);
            return true;
        }

        /// <summary>
        /// Sends the aim point, the fire flag and the push direction. While the cursor is free, a
        /// menu is open or the wheel is up, fire and push are forced off.
        /// </summary>
        void OwnerGunAim(Cannon gun)
        {
            var mouse = Mouse.current;
            // The request wheel shares the mouse, so an open wheel blocks firing.
            bool blocked = FpsMotor.CursorFree || PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen || LocalWheelOpen;
            // Also counts a click pressed this frame, so a press shorter than one frame still
            // reaches the gun.
            bool held = !blocked && mouse != null && (mouse.leftButton.isPressed || mouse.leftButton.wasPressedThisFrame);
            // Forward and back give +1 and -1, and both at once cancel to 0.
            sbyte push = blocked ? (sbyte)0 :
                (sbyte)((KeyBindings.Held(GameKey.Forward) ? 1 : 0) - (KeyBindings.Held(GameKey.Back) ? 1 : 0));
            // Resent on any change of fire or push, or every 0.1 s to keep the aim current while
            // they stay the same.
            if (held == _gunHeldSent && push == _gunPushSent && Time.time - _gunSentAt < 0.1f) return;
            // Aims from the camera head when present, otherwise from the body.
            var head = _motor != null && _motor.Head != null ? _motor.Head : transform;
            _gunHeldSent = held;
            _gunPushSent = push;
            _gunSentAt = Time.time;
            // The aim point is worked out here on the owner's client and sent as a world position.
            CmdGunInput(GunAimPoint(gun, head.position, head.forward), held, push);
        }

        /// <summary>
        /// Finds the nearest ray hit within 150 m, skipping our own body and the gun itself; with
        /// no hit the point is 150 m along the ray.
        /// </summary>
        Vector3 GunAimPoint(Cannon gun, Vector3 origin, Vector3 dir)
        {
            float best = 150f;
            Vector3 point = origin + dir * 150f;
            // RaycastAll returns hits in no set order, so the loop keeps the closest; trigger
            // colliders are ignored.
            foreach (var hit in Physics.RaycastAll(origin, dir, 150f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Hits beyond the best so far are skipped before the hierarchy test.
                if (hit.distance >= best) continue;
                var t = hit.collider.transform;
                // Colliders under our own transform or the gun's would otherwise catch the ray at
                // the muzzle.
                if (t.IsChildOf(transform) || t.IsChildOf(gun.transform)) continue;
                best = hit.distance;
                point = hit.point;
            }
            return point;
        }

        /// <summary>The nearest gun this gunslinger could man, or an abandoned one he could claim; null when none is in reach.</summary>
        Cannon GunNear(out GunTake take)
        {
            // Nearest gun by BodyDistance whose TakeCheck says Ok or Abandoned. `take` reports
            // that check for the gun returned, and TooFar when there is none.
            Cannon best = null;
            take = GunTake.TooFar;
            float bestDist = float.MaxValue;
            foreach (Cannon gun in Cannon.All)
            {
                if (gun == null) continue;
                GunTake t = gun.TakeCheck(this);
                // Other TakeCheck answers drop the gun from the search.
                if (t != GunTake.Ok && t != GunTake.Abandoned) continue;
                // Strictly closer wins, so on equal distance the gun found first stays.
                float d = gun.BodyDistance(transform.position);
                if (d < bestDist) { bestDist = d; best = gun; take = t; }
            }
            return best;
        }

        /// <summary>
        /// Scripts can only take a gun in the Ok state; abandoned ones must be claimed by standing
        /// near them.
        /// </summary>
        public void RequestTakeGun()
        {
            var gun = GunNear(out var take);
            // Abandoned or missing guns send nothing.
            if (gun != null && take == GunTake.Ok) CmdTakeGun(gun.ObjectId);
        }

        public void RequestLeaveGun() => CmdLeaveGun();

        /// <summary>
        /// Input without a push sends 0.
        /// </summary>
        public void RequestGunInput(Vector3 aim, bool held) => CmdGunInput(aim, held, 0);

        /// <summary>
        /// Push is clamped to one step: 5 becomes 1 and -3 becomes -1.
        /// </summary>
        public void RequestGunInput(Vector3 aim, bool held, int push) =>
            CmdGunInput(aim, held, (sbyte)Mathf.Clamp(push, -1, 1));

        /// <summary>
        /// Gun RPCs: take by object id, leave, and per-frame input.
        /// </summary>
        [ServerRpc]
        void CmdTakeGun(int gunId) => RpcWriter___Server_CmdTakeGun___3316948804(gunId);

        [ServerRpc]
        void CmdLeaveGun() => RpcWriter___Server_CmdLeaveGun___2166136261();

        [ServerRpc]
        void CmdGunInput(Vector3 aim, bool held, sbyte push) => RpcWriter___Server_CmdGunInput___1577576101(aim, held, push);

        /// <summary>
        /// Sends a key-only note when the owner connection is valid.
        /// </summary>
        public void ServerGunNote(string key)
        {
            if (Owner != null && Owner.IsValid) TargetSkillNote(Owner, key, "");
        }

        /// <summary>A stashed record is only taken back within a second; nothing here outlives a round.</summary>
        const float CarryHoldSeconds = 1f;

        /// <summary>
        /// Snapshot of a player's name and score, stored by client id while they are briefly away.
        /// </summary>
        struct Carry
        {
            public MatchState Match;
            public float At;
            public string Name;
            /// <summary>
            /// Score counters as synced shorts, copied back on restore.
            /// </summary>
            public short Kills, Deaths, Assists, Captures, Orders;
        }
        /// <summary>
        /// Static and keyed by ClientId, so it outlives the avatar that wrote it.
        /// </summary>
        static readonly Dictionary<int, Carry> _carry = new Dictionary<int, Carry>();

        /// <summary>
        /// Overwrites any earlier entry for the same client, so only the latest stash counts.
        /// </summary>
        void ServerStashCarry()
        {
            if (Owner == null || !Owner.IsValid) return;
            // The MatchState reference ties the record to the current round.
            _carry[Owner.ClientId] = new Carry
            {
                Match = MatchState.Instance,
                At = Time.time,
                Name = _name.Value,
                Kills = _kills.Value, Deaths = _deaths.Value, Assists = _assists.Value,
                Captures = _captures.Value, Orders = _orders.Value,
            };
        }

        /// <summary>
        /// Takes the stash and removes it in one step, so it is applied at most once. It is kept
        /// only if it is from the same match and at most one second old.
        /// </summary>
        void ServerRestoreCarry()
        {
            if (Owner == null || !Owner.IsValid || !_carry.TryGetValue(Owner.ClientId, out var c)) return;
            // Removed before the checks, so a stale record is thrown away too.
            _carry.Remove(Owner.ClientId);
            // Example: stashed at t = 100.0 and restored at 100.6, it is used; at 101.2, or after
            // the match object changed, it is dropped.
            if (c.Match == null || c.Match != MatchState.Instance || Time.time - c.At > CarryHoldSeconds) return;
            // An empty stored name keeps the name already set.
            if (!string.IsNullOrEmpty(c.Name)) _name.Value = c.Name;
            _kills.Value = c.Kills; _deaths.Value = c.Deaths; _assists.Value = c.Assists;
            _captures.Value = c.Captures; _orders.Value = c.Orders;
        }

        /// <summary>
        /// Synced name and score counters; only the server writes them.
        /// </summary>
        public readonly SyncVar<string> _name = new SyncVar<string>(string.Empty);
        public readonly SyncVar<short> _kills = new SyncVar<short>();
        public readonly SyncVar<short> _deaths = new SyncVar<short>();
        public readonly SyncVar<short> _assists = new SyncVar<short>();
        public readonly SyncVar<short> _captures = new SyncVar<short>();
        public readonly SyncVar<short> _orders = new SyncVar<short>();

        /// <summary>What the death screen says about the killer.</summary>
        public struct DeathReport
        {
            /// <summary>
            /// False for a default report, which stands for no known death this life.
            /// </summary>
            public bool Valid;
            public string KillerName;       // a player name, or a phrase key when NameIsKey
            public bool NameIsKey;
            /// <summary>
            /// False when the server sent 255 as the killer kind, meaning no attacking unit.
            /// </summary>
            public bool KillerKnown;
            public UnitKind KillerKind;
            public Team KillerTeam;
            /// <summary>
            /// The death cause as classified by CombatReport on the server.
            /// </summary>
            public DeathCause Cause;
            /// <summary>
            /// Distance in metres between killer and victim at the fatal blow.
            /// </summary>
            public float Distance;
            public string KillerText
            {
                // Uses the name when there is one, translating it when it is a phrase key. With no
                // name it falls back to the killer kind's label, or empty for an unknown killer.
                get
                {
                    // Only a known kind gives a label; an unknown killer gives an empty string.
                    if (string.IsNullOrEmpty(KillerName)) return KillerKnown ? Loc.T(KillFeed.KindName(KillerKind)) : "";
                    return NameIsKey ? Loc.T(KillerName) : KillerName;
                }
            }
        }

        /// <summary>The player's name, sanitised on the server; the default name gets the client id appended.</summary>
        public string PlayerName => _name.Value ?? string.Empty;
        /// <summary>
        /// Scores widened to int for callers.
        /// </summary>
        public int Kills => _kills.Value;
        public int Deaths => _deaths.Value;
        public int Assists => _assists.Value;
        public int Captures => _captures.Value;
        /// <summary>
        /// True for any avatar without a valid owner connection, including one whose player has
        /// just gone.
        /// </summary>
        public bool IsAI => Owner == null || !Owner.IsValid;

        /// <summary>How the screens name this player.</summary>
        public string DisplayName
        {
            // Falls back to a translated role name when no name is set, and separates an AI
            // marshal from a human one.
            get
            {
                // A non-empty name always wins over the role label.
                if (PlayerName.Length > 0) return PlayerName;
                if (Role == Role.Marshal) return Loc.T(IsAI ? "AI marshal" : "Marshal");
                return Loc.T("Gunslinger");
            }
        }

        /// <summary>
        /// Owner sends the raw name; the server sanitises it before storing.
        /// </summary>
        [ServerRpc]
        void CmdSetName(string name) => RpcWriter___Server_CmdSetName___3615296227(name);

        /// <summary>
        /// Adds one and saturates at short.MaxValue (32767), so counters never wrap to negative.
        /// </summary>
        static short Bump(short v) => v >= short.MaxValue ? v : (short)(v + 1);

        /// <summary>
        /// One-step score counters, each saturating through Bump.
        /// </summary>
        public void ServerAddKill()     { _kills.Value = Bump(_kills.Value); }
        public void ServerAddDeath()    { _deaths.Value = Bump(_deaths.Value); }
        public void ServerAddAssist()   { _assists.Value = Bump(_assists.Value); }
        public void ServerAddCapture()  { _captures.Value = Bump(_captures.Value); }
        /// <summary>
        /// Widened read of the orders counter.
        /// </summary>
        public int Orders => _orders.Value;

        /// <summary>
        /// Adds n orders one at a time so each step saturates, then notifies the owner even when n
        /// is 0 or less.
        /// </summary>
        public void ServerAddOrders(int n)
        {
            // A loop rather than one addition, so saturation holds for any n.
            for (int i = 0; i < n; i++) _orders.Value = Bump(_orders.Value);
            // One note per call, whatever n is.
            if (Owner != null && Owner.IsValid) TargetOrder(Owner);
        }

        /// <summary>
        /// Order note with no data.
        /// </summary>
        [TargetRpc] void TargetOrder(NetworkConnection conn) => RpcWriter___Target_TargetOrder___328543758(conn);

        /// <summary>Server: obeying an order is rewarded with your own side's supplies.</summary>
        public void ServerOrderReward()
        {
            // Only living gunslingers are rewarded.
            if (Role != Role.Gunslinger || Dead) return;
            // Each reward counts as three orders.
            for (int i = 0; i < 3; i++) _orders.Value = Bump(_orders.Value);
            // the patch-up the marshal owes the gunslinger who followed him
            _unit.ServerRestore();
            if (_motor != null)
            {
                // 999 ammo is offered, and ServerAddAmmo decides how much is kept.
                _motor.ServerAddAmmo(999);
                _motor.ServerRestockMedkit();
            }
            var dyn = GetComponent<DynamiteBelt>();
            if (dyn != null) dyn.ServerRestock();
            // One reward note after restoring health, ammo, medkit and dynamite.
            if (Owner != null && Owner.IsValid) TargetOrderReward(Owner);
        }

        [TargetRpc] void TargetOrderReward(NetworkConnection conn) => RpcWriter___Target_TargetOrderReward___328543758(conn);

        /// <summary>A quick tap of the request key asks the marshal for ammo.</summary>
        public void RequestSupplies()
        {
            // Tap path: always an ammo request, with the same client checks as the wheel.
            if (Role != Role.Gunslinger || Dead) return;
            CmdAskSupplies();
        }

        /// <summary>
        /// Ammo request and its reply, shaped like the wheel's request.
        /// </summary>
        [ServerRpc]
        void CmdAskSupplies() => RpcWriter___Server_CmdAskSupplies___2166136261();

        /// <summary>
        /// The reply's key is formatted with the wait on arrival.
        /// </summary>
        [TargetRpc]
        void TargetSupplyAnswer(NetworkConnection conn, string key, int wait, bool ok) =>
            RpcWriter___Target_TargetSupplyAnswer___1857913254(conn, key, wait, ok);

        // ---- death sources ----

        Unit _hitRpcFrom;

        /// <summary>
        /// Client-side report of the last death, set by TargetKilledBy and reset when the dead
        /// visual turns off.
        /// </summary>
        public DeathReport LastDeath { get; private set; }

        /// <summary>Server: every damage event of the owner is reported as a marker direction; the killing blow
        /// additionally carries who did it – a player, an AI unit or a castle. Direction only: aim stays the lesson.</summary>
        public void ServerReportHit(Unit.HitInfo h)
        {
            // Nothing is reported for avatars without a valid owner connection.
            if (Owner == null || !Owner.IsValid) return;
            var att = h.Attacker;
            // Limits markers: a new attacker sends at once, the same attacker at most once every
            // 0.1 s.
            if (att != null && (att != _hitRpcFrom || Time.time - _hitRpcAt > 0.1f))
            {
                _hitRpcFrom = att;
                _hitRpcAt = Time.time;
                TargetHitFrom(Owner, att.transform.position);
            }
            // only the fatal blow carries its author
            if (!h.Killed) return;
            string killerName = "";
            bool nameIsKey = false;
            // 255 marks no attacker; the client's KillerKnown checks for it.
            byte kind = 255;
            float distance = 0f;
            WeaponKind cause = default(WeaponKind);   // meaningless unless whoever held a gun did it
            // Without an attacker, name, kind and distance keep their defaults.
            if (att != null)
            {
                kind = (byte)att.Kind;
                // Full 3D distance at the fatal blow.
                distance = Vector3.Distance(att.transform.position, transform.position);
                // The attacker is looked at as a player, an AI guard, or anything with a motor.
                var pa = att.GetComponent<PlayerAvatar>();
                var guard = att.GetComponent<GuardAI>();
                var mot = att.GetComponent<FpsMotor>();
                if (pa != null)
                {
                    killerName = pa.PlayerName;
                    // An unnamed AI avatar is named with the "AI marshal" phrase key.
                    if (killerName.Length == 0 && pa.IsAI) { killerName = "AI marshal"; nameIsKey = true; }
                }
                else if (guard != null)
                {
                    // A guard with notches uses its own nickname, otherwise its recruit name; both
                    // are flagged as keys.
                    killerName = guard.Notches > 0 ? guard.Nickname : Roster.NameOf(Roster.ToRecruit(guard.Kind));
                    nameIsKey = true;
                    // A guard's cause is its roster weapon unless a motor says otherwise below.
                    cause = Roster.StatsOf(guard.Kind).Weapon;
                }
                // A motor's current weapon overrides any cause found so far.
                if (mot != null) cause = mot.CurrentWeapon;
            }
            // CombatReport turns attacker present, explosive, attacker team not 0, and weapon into
            // a death cause.
            var dcause = CombatReport.Classify(att != null, h.Explosive, h.AttackerTeam != 0, cause);
            // A null name is sent as empty.
            TargetKilledBy(Owner, killerName ?? "", nameIsKey, kind, (byte)h.AttackerTeam, (byte)dcause, distance);
        }

        /// <summary>
        /// Fatal blow report, sent only to the victim.
        /// </summary>
        [TargetRpc]
        void TargetKilledBy(NetworkConnection conn, string name, bool nameIsKey, byte kind, byte team, byte cause, float distance) =>
            RpcWriter___Target_TargetKilledBy___74484801(conn, name, nameIsKey, kind, team, cause, distance);

        /// <summary>Client end of a "that hit you" marker: server-decided, seen only by the sufferer;
        /// nothing of the attacker beyond a point in space.</summary>
        [TargetRpc]
        void TargetHitFrom(NetworkConnection conn, Vector3 from) => RpcWriter___Target_TargetHitFrom___4285073289(conn, from);

        /// <summary>
        /// Time of the last marker sent, paired with _hitRpcFrom for throttling.
        /// </summary>
        float _hitRpcAt = -1f;

        /// <summary>
        /// Caches Unit and FpsMotor from the same object (RequireComponent guarantees them) and
        /// re-applies the pose on every class change on each instance.
        /// </summary>
        void CacheComponents()
        {
            _unit = GetComponent<Unit>();
            _motor = GetComponent<FpsMotor>();
            // The handler runs wherever _class changes, so remote bodies also update their pose.
            _class.OnChange += (prev, next, s) => { if (_motor != null) _motor.ApplyPoseNow(); };
        }

        /// <summary>
        /// Registers the synced fields and every RPC id exactly once per object. The ids given here
        /// must match the ids each RpcWriter sends with, for example 0 for CmdTakeReins.
        /// </summary>
        public override void NetworkInitialize___Early()
        {
            // The flag makes a second call, such as from NetworkInitializeIfDisabled after Awake,
            // a no-op.
            if (_networkInitializedEarly) return;
            _networkInitializedEarly = true;
            base.NetworkInitialize___Early();
            // Each synced field has its own index from 0 to 16; changing one index breaks matching
            // with peers on the same build.
            this._orders.InitializeEarly(this, 16U, false);
            this._captures.InitializeEarly(this, 15U, false);
            this._assists.InitializeEarly(this, 14U, false);
            this._deaths.InitializeEarly(this, 13U, false);
            this._kills.InitializeEarly(this, 12U, false);
            this._name.InitializeEarly(this, 11U, false);
            this._arrested.InitializeEarly(this, 10U, false);
            this._nextClass.InitializeEarly(this, 9U, false);
            this._class.InitializeEarly(this, 8U, false);
            this._spawnPick.InitializeEarly(this, 7U, false);
            this._role.InitializeEarly(this, 6U, false);
            this._squadSince.InitializeEarly(this, 5U, false);
            this._squad.InitializeEarly(this, 4U, false);
            this._horseHp.InitializeEarly(this, 3U, false);
            this._mounted.InitializeEarly(this, 2U, false);
            this._skillProgress.InitializeEarly(this, 1U, false);
            this._docNear.InitializeEarly(this, 0U, false);
            // RPC ids 0 to 41, one per remote method, of three kinds: server, target and
            // observers.
            base.RegisterServerRpc(0U, new ServerRpcDelegate(this.RpcReader___Server_CmdTakeReins___3316948804));
            base.RegisterServerRpc(1U, new ServerRpcDelegate(this.RpcReader___Server_CmdLetGo___2166136261));
            base.RegisterServerRpc(2U, new ServerRpcDelegate(this.RpcReader___Server_CmdSteer___1171318172));
            base.RegisterServerRpc(3U, new ServerRpcDelegate(this.RpcReader___Server_CmdHold___3316948804));
            base.RegisterTargetRpc(4U, new ClientRpcDelegate(this.RpcReader___Target_TargetSkillNote___3895153758));
            base.RegisterServerRpc(5U, new ServerRpcDelegate(this.RpcReader___Server_CmdMount___2166136261));
            base.RegisterServerRpc(6U, new ServerRpcDelegate(this.RpcReader___Server_CmdDismount___2166136261));
            base.RegisterServerRpc(7U, new ServerRpcDelegate(this.RpcReader___Server_CmdLasso___4276783012));
            base.RegisterTargetRpc(8U, new ClientRpcDelegate(this.RpcReader___Target_TargetRoped___328543758));
            base.RegisterObserversRpc(9U, new ClientRpcDelegate(this.RpcReader___Observers_RpcLasso___3316948804));
            base.RegisterServerRpc(10U, new ServerRpcDelegate(this.RpcReader___Server_CmdAskFor___1246646286));
            base.RegisterTargetRpc(11U, new ClientRpcDelegate(this.RpcReader___Target_TargetAskAnswer___1857913254));
            base.RegisterServerRpc(12U, new ServerRpcDelegate(this.RpcReader___Server_CmdNextSquad___2166136261));
            base.RegisterServerRpc(13U, new ServerRpcDelegate(this.RpcReader___Server_CmdJoinSquad___1246646286));
            base.RegisterServerRpc(14U, new ServerRpcDelegate(this.RpcReader___Server_CmdLightCampfire___2166136261));
            base.RegisterServerRpc(15U, new ServerRpcDelegate(this.RpcReader___Server_CmdSquadCall___1246646286));
            base.RegisterTargetRpc(16U, new ClientRpcDelegate(this.RpcReader___Target_TargetSquadNote___943870346));
            base.RegisterObserversRpc(17U, new ClientRpcDelegate(this.RpcReader___Observers_RpcSquadPing___2631402714));
            base.RegisterServerRpc(18U, new ServerRpcDelegate(this.RpcReader___Server_CmdSpawnPick___1246646286));
            base.RegisterServerRpc(19U, new ServerRpcDelegate(this.RpcReader___Server_CmdChooseClass___1246646286));
            base.RegisterServerRpc(20U, new ServerRpcDelegate(this.RpcReader___Server_CmdSwitchClass___2166136261));
            base.RegisterTargetRpc(21U, new ClientRpcDelegate(this.RpcReader___Target_TargetClassNote___3895153758));
            base.RegisterTargetRpc(22U, new ClientRpcDelegate(this.RpcReader___Target_TargetArrested___328543758));
            base.RegisterTargetRpc(23U, new ClientRpcDelegate(this.RpcReader___Target_TargetRestocked___328543758));
            base.RegisterServerRpc(24U, new ServerRpcDelegate(this.RpcReader___Server_CmdDeploy___2166136261));
            base.RegisterTargetRpc(25U, new ClientRpcDelegate(this.RpcReader___Target_TargetTeleport___4285073289));
            base.RegisterTargetRpc(26U, new ClientRpcDelegate(this.RpcReader___Target_TargetRespawn___4285073289));
            base.RegisterServerRpc(27U, new ServerRpcDelegate(this.RpcReader___Server_CmdOfferSurrender___2166136261));
            base.RegisterTargetRpc(28U, new ClientRpcDelegate(this.RpcReader___Target_TargetSurrenderRefused___3905681115));
            base.RegisterServerRpc(29U, new ServerRpcDelegate(this.RpcReader___Server_CmdSurrenderVote___1140765316));
            base.RegisterServerRpc(30U, new ServerRpcDelegate(this.RpcReader___Server_CmdNoConfidence___2166136261));
            base.RegisterServerRpc(31U, new ServerRpcDelegate(this.RpcReader___Server_CmdRateMarshal___1140765316));
            base.RegisterServerRpc(32U, new ServerRpcDelegate(this.RpcReader___Server_CmdTakeGun___3316948804));
            base.RegisterServerRpc(33U, new ServerRpcDelegate(this.RpcReader___Server_CmdLeaveGun___2166136261));
            base.RegisterServerRpc(34U, new ServerRpcDelegate(this.RpcReader___Server_CmdGunInput___1577576101));
            base.RegisterServerRpc(35U, new ServerRpcDelegate(this.RpcReader___Server_CmdSetName___3615296227));
            base.RegisterTargetRpc(36U, new ClientRpcDelegate(this.RpcReader___Target_TargetOrder___328543758));
            base.RegisterTargetRpc(37U, new ClientRpcDelegate(this.RpcReader___Target_TargetOrderReward___328543758));
            base.RegisterServerRpc(38U, new ServerRpcDelegate(this.RpcReader___Server_CmdAskSupplies___2166136261));
            base.RegisterTargetRpc(39U, new ClientRpcDelegate(this.RpcReader___Target_TargetSupplyAnswer___1857913254));
            base.RegisterTargetRpc(40U, new ClientRpcDelegate(this.RpcReader___Target_TargetHitFrom___4285073289));
            base.RegisterTargetRpc(41U, new ClientRpcDelegate(this.RpcReader___Target_TargetKilledBy___74484801));
        }

        public override void NetworkInitialize___Late()
        {
            // Same run-once guard as the early step.
            if (_networkInitializedLate) return;
            _networkInitializedLate = true;
            base.NetworkInitialize___Late();
            // Completes the synced fields' setup after the base late step.
            this._orders.InitializeLate();
            this._captures.InitializeLate();
            this._assists.InitializeLate();
            this._deaths.InitializeLate();
            this._kills.InitializeLate();
            this._name.InitializeLate();
            this._arrested.InitializeLate();
            this._nextClass.InitializeLate();
            this._class.InitializeLate();
            this._spawnPick.InitializeLate();
            this._role.InitializeLate();
            this._squadSince.InitializeLate();
            this._squad.InitializeLate();
            this._horseHp.InitializeLate();
            this._mounted.InitializeLate();
            this._skillProgress.InitializeLate();
            this._docNear.InitializeLate();
        }

        /// <summary>
        /// For objects that start disabled, both steps run here; their guards keep them from
        /// running twice.
        /// </summary>
        public override void NetworkInitializeIfDisabled()
        {
            NetworkInitialize___Early();
            NetworkInitialize___Late();
        }

        // ---- RPCs ----

        private void RpcWriter___Server_CmdTakeReins___3316948804(int coachId)
        {
            // Sender side: refused with a warning unless this client is initialised and owns the
            // object; otherwise the coach id is written and sent reliably under RPC id 0.
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                // Every call in this class uses the reliable channel with default ordering.
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                // Written as a 32-bit int; the reader must read the same type in the same order.
                writer.WriteInt32(coachId);
                base.SendServerRpc(0U, writer, channelId, DataOrderType.Default);
                // Hands the pooled writer back once the message is sent.
                writer.Store();
            }
        }

        /// <summary>
        /// Server logic: the coach id must name a spawned Stagecoach, and the player must not
        /// already drive one. A refusal key from ServerTakeReins is shown to the owner; success
        /// shows the driving controls.
        /// </summary>
        private void RpcLogic___CmdTakeReins___3316948804(int coachId)
        {
            NetworkObject nob;
            // Unknown or despawned ids are dropped without a reply.
            if (!this.ServerManager.Objects.Spawned.TryGetValue(coachId, out nob) || nob == null) return;
            Stagecoach coach = nob.GetComponent<Stagecoach>();
            // One coach at a time per driver.
            if (coach == null || Stagecoach.DrivenBy(this.ObjectId) != null) return;
            string refused;
            // A refusal can come back as null, and then no note is sent.
            if (!coach.ServerTakeReins(this, out refused))
            {
                if (refused != null && this.Owner != null && this.Owner.IsValid)
                    TargetSkillNote(this.Owner, refused, "");
            }
            else if (this.Owner != null && this.Owner.IsValid)
                TargetSkillNote(this.Owner, "On the box – W/S speed, A/D steer, Shift cracks the whip; no shooting while you drive", "");
        }

        /// <summary>
        /// Receiver: the argument is read before the checks so the stream is consumed even when the
        /// call is dropped. Only the server acts, and only for the owner's connection.
        /// </summary>
        private void RpcReader___Server_CmdTakeReins___3316948804(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            // Read before validation, in the order the writer wrote.
            int coachId = reader.ReadInt32();
            if (!this.IsServerInitialized) return;
            // Calls from a connection that does not own this avatar are ignored.
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdTakeReins___3316948804(coachId);
        }

        /// <summary>
        /// No-argument sender for letting go; same owner and client checks, RPC id 1.
        /// </summary>
        private void RpcWriter___Server_CmdLetGo___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(1U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Only a current driver can let go; the note says the coachman drives on.
        /// </summary>
        private void RpcLogic___CmdLetGo___2166136261()
        {
            var coach = Stagecoach.DrivenBy(this.ObjectId);
            if (coach == null) return;
            coach.ServerLetGo();
            if (this.Owner != null && this.Owner.IsValid) TargetSkillNote(this.Owner, "The coachman drives on", "");
        }

        /// <summary>
        /// Receiver for letting go, gated on server state and ownership.
        /// </summary>
        private void RpcReader___Server_CmdLetGo___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdLetGo___2166136261();
        }

        /// <summary>
        /// Steer sender: two signed bytes and a bool, RPC id 2.
        /// </summary>
        private void RpcWriter___Server_CmdSteer___1171318172(sbyte throttle, sbyte steer, bool whip)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                // Signed bytes keep -1 and +1 in one byte each.
                writer.WriteInt8Unpacked(throttle);
                writer.WriteInt8Unpacked(steer);
                writer.WriteBoolean(whip);
                base.SendServerRpc(2U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Steering is passed on only while this player drives, together with our id for the coach
        /// to check.
        /// </summary>
        private void RpcLogic___CmdSteer___1171318172(sbyte throttle, sbyte steer, bool whip)
        {
            var coach = Stagecoach.DrivenBy(this.ObjectId);
            if (coach != null) coach.ServerSteer(this.ObjectId, throttle, steer, whip);
        }

        /// <summary>
        /// Steer receiver: all three values are read before the gates, in writer order.
        /// </summary>
        private void RpcReader___Server_CmdSteer___1171318172(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            sbyte throttle = reader.ReadInt8Unpacked();
            sbyte steer = reader.ReadInt8Unpacked();
            bool whip = reader.ReadBoolean();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdSteer___1171318172(throttle, steer, whip);
        }

        /// <summary>
        /// Hold sender; the id goes as a 32-bit int, RPC id 3.
        /// </summary>
        private void RpcWriter___Server_CmdHold___3316948804(int objectId)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteInt32(objectId);
                base.SendServerRpc(3U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Stores the raw id. ServerTickFieldSkills checks it every tick against spawned objects,
        /// class, team and range.
        /// </summary>
        private void RpcLogic___CmdHold___3316948804(int objectId)
        {
            _holdTarget = objectId;
        }

        /// <summary>
        /// Hold receiver with the usual server and owner gates.
        /// </summary>
        private void RpcReader___Server_CmdHold___3316948804(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            int objectId = reader.ReadInt32();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdHold___3316948804(objectId);
        }

        /// <summary>
        /// Target note sender: server only, two strings to one connection, RPC id 4.
        /// </summary>
        private void RpcWriter___Target_TargetSkillNote___3895153758(NetworkConnection conn, string key, string arg)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(key);
                writer.WriteString(arg);
                // Aimed at `conn` alone.
                base.SendTargetRpc(4U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Formats the key with its argument and plays the heal chime for every skill note,
        /// refusals included.
        /// </summary>
        private void RpcLogic___TargetSkillNote___3895153758(NetworkConnection conn, string key, string arg)
        {
            GameHud.Announce(Loc.F(key, arg), MessageKind.Good);
            Sfx.PlayUi(Sfx.Heal, 0.5f);
        }

        /// <summary>
        /// Reads both strings, then acts only on an initialised client.
        /// </summary>
        private void RpcReader___Target_TargetSkillNote___3895153758(PooledReader reader, Channel channel)
        {
            string key = reader.ReadStringAllocated();
            string arg = reader.ReadStringAllocated();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetSkillNote___3895153758(base.LocalConnection, key, arg);
        }

        /// <summary>
        /// Mount request sender, RPC id 5, no payload.
        /// </summary>
        private void RpcWriter___Server_CmdMount___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(5U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server mount logic, tried in order: the horse this player just left, a wild horse within
        /// reach, then the team's stables.
        /// </summary>
        private void RpcLogic___CmdMount___2166136261()
        {
            // Dead players, non-gunslingers, riders already mounted and gunners are ignored
            // without a note.
            if (Dead || Role != Role.Gunslinger || Mounted || Cannon.OperatedBy(ObjectId) != null) return;
            // the horse we left beside us is still there – mounted straight away without travel
            if (_leftHorseUntil > Time.time && Flat(transform.position, _leftHorseAt) <= HorseRules.LooseMountRadius)
            {
                // Saved before ServerMount refills the horse.
                int saved = _leftHorseHp;
                ServerMount();   // fills the horse up; the saved health is put back right after
                // At least 1, so a retaken horse never starts at zero.
                _horseHp.Value = (short)Mathf.Max(1, saved);
                _leftHorseUntil = 0f;
                return;
            }
            // a horse running free within reach is caught first – no stables needed for that
            var wild = Animal.WildHorseNear(transform.position, true);
            if (wild != null)
            {
                // A wild horse is mounted only if GameServer agrees to hand it over; if not, the
                // stables check follows.
                if (GameServer.Instance != null && GameServer.Instance.ServerTakeWildHorse(wild)) { ServerMount(); return; }
            }
            // a team horse is taken at our stables
            if (StablesNear() == null)
            {
                // No stables near: the owner is told where horses are.
                if (Owner != null && Owner.IsValid) TargetSkillNote(Owner, "Horses wait at our stables", "");
                return;
            }
            // Stables mount gets full horse health and the controls note.
            ServerMount();
        }

        /// <summary>
        /// Mount receiver gated on server state and ownership.
        /// </summary>
        private void RpcReader___Server_CmdMount___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdMount___2166136261();
        }

        /// <summary>
        /// Dismount sender, RPC id 6.
        /// </summary>
        private void RpcWriter___Server_CmdDismount___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(6U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Records where and with what health the horse was left, then unmounts.
        /// </summary>
        private void RpcLogic___CmdDismount___2166136261()
        {
            // Already on foot: no record and no change.
            if (!_mounted.Value) return;
            // left where you got off; mounting again there within the window takes that very horse
            _leftHorseAt = transform.position; _leftHorseHp = _horseHp.Value;
            // The server's window matches the client's loose-horse lifetime, both
            // LooseWaitSeconds.
            _leftHorseUntil = Time.time + HorseRules.LooseWaitSeconds;
            ServerDismount();
        }

        /// <summary>
        /// Dismount receiver.
        /// </summary>
        private void RpcReader___Server_CmdDismount___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdDismount___2166136261();
        }

        /// <summary>
        /// Lasso sender; the direction is a Vector3, RPC id 7.
        /// </summary>
        private void RpcWriter___Server_CmdLasso___4276783012(Vector3 dir)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteVector3(dir);
                base.SendServerRpc(7U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server lasso: only a living Rider off cooldown. It picks the best hostile living target
        /// in reach by distance and angle on the flat, roots it, starts the cooldown and shows the
        /// rope to everyone.
        /// </summary>
        private void RpcLogic___CmdLasso___4276783012(Vector3 dir)
        {
            // Wrong role or class is ignored without a note.
            if (Dead || Role != Role.Gunslinger) return;
            if (Class != GunslingerClass.Rider) return;
            if (Time.time < _lassoReadyAt)
            {
                // Remaining cooldown rounded up: 2.3 s shows as 3.
                TargetSkillNote(Owner, "The lasso is coiled again in {0} s",
                                Mathf.CeilToInt(_lassoReadyAt - Time.time).ToString());
                return;
            }
            // Flattened so aiming up or down does not shrink the reach test.
            dir.y = 0f;
            // A near-vertical throw falls back to the body's facing.
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            dir.Normalize();
            // bestAim and bestDist matter only once best is set.
            Unit best = null; float bestAim = 0f, bestDist = 0f;
            foreach (var u in Unit.All)
            {
                // Dead and shielded units cannot be roped.
                if (u == null || !u.Alive || u.Shielded) continue;
                // Only hostile factions are considered.
                if (!Factions.AreHostile(Team, u.Team)) continue;
                // lasso only for the living – not turrets or straw men
                if (u.Kind != UnitKind.Soldier && u.Kind != UnitKind.Guard &&
                    u.Kind != UnitKind.Bandit && u.Kind != UnitKind.Peasant && u.Kind != UnitKind.King) continue;
                // Flat distance, like the aim angle below.
                var to = u.transform.position - transform.position; to.y = 0f;
                float d = to.magnitude;
                // Angle in degrees between the throw and the target, from 0 to 180.
                float aim = Vector3.Angle(dir, to);
                // LassoRules.InReach combines distance and angle.
                if (!LassoRules.InReach(d, aim)) continue;
                // LassoRules.Better decides between candidates.
                if (best == null || LassoRules.Better(aim, d, bestAim, bestDist))
                { best = u; bestAim = aim; bestDist = d; }
            }
            // A miss costs no cooldown.
            if (best == null)
            {
                TargetSkillNote(Owner, "Nobody in reach of the lasso", "");
                return;
            }
            // Cooldown starts only after a catch.
            _lassoReadyAt = Time.time + LassoRules.CooldownSeconds;
            // The target Unit is stunned for HoldSeconds on the server.
            best.StunnedUntil = Time.time + LassoRules.HoldSeconds;
            // the roped player feels it; everyone else watches the rope
            var roped = best.GetComponent<PlayerAvatar>();
            // A roped player is told through their own connection.
            if (roped != null && roped.Owner != null && roped.Owner.IsValid) roped.TargetRoped(roped.Owner);
            // Every observer draws the rope to the target's object id.
            RpcLasso(best.ObjectId);
            UnityEngine.Debug.Log($"[DRAVOLIN] {DisplayName} lassoed {best.name}.");
        }

        /// <summary>
        /// Lasso receiver; reads the direction before the gates.
        /// </summary>
        private void RpcReader___Server_CmdLasso___4276783012(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            var dir = reader.ReadVector3();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdLasso___4276783012(dir);
        }

        /// <summary>
        /// Roped note sender, RPC id 8.
        /// </summary>
        private void RpcWriter___Target_TargetRoped___328543758(NetworkConnection conn)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                // Sent to the roped player's connection only.
                base.SendTargetRpc(8U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Roots the local motor for 3 s and shows an alarm.
        /// </summary>
        private void RpcLogic___TargetRoped___328543758(NetworkConnection conn)
        {
            // a rooted pose for the roped player, and a note on the HUD
            if (_motor != null) _motor.RopedUntil = Time.time + 3f;
            GameHud.Announce(Loc.T("Lassoed! You cannot move for a moment"), MessageKind.Alarm);
        }

        /// <summary>
        /// Roped receiver on the client.
        /// </summary>
        private void RpcReader___Target_TargetRoped___328543758(PooledReader reader, Channel channel)
        {
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetRoped___328543758(base.LocalConnection);
        }

        /// <summary>
        /// Rope broadcast sender, RPC id 9.
        /// </summary>
        private void RpcWriter___Observers_RpcLasso___3316948804(int targetId)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteInt32(targetId);
                // Sent to all observers of this object.
                base.SendObserversRpc(9U, writer, channelId, DataOrderType.Default, false, false, false);
                writer.Store();
            }
        }

        /// <summary>
        /// Draws the rope for 3 s from this rider to the target.
        /// </summary>
        private void RpcLogic___RpcLasso___3316948804(int targetId)
        {
            // Nothing to draw in batch mode.
            if (Application.isBatchMode) return;
            NetworkObject nob;
            // Looked up in the client's spawned table; an id not spawned here draws nothing.
            if (!this.ClientManager.Objects.Spawned.TryGetValue(targetId, out nob) || nob == null) return;
            HorseLook.Rope(this, nob.transform, 3f);
        }

        /// <summary>
        /// Rope receiver.
        /// </summary>
        private void RpcReader___Observers_RpcLasso___3316948804(PooledReader reader, Channel channel)
        {
            int targetId = reader.ReadInt32();
            if (!this.IsClientInitialized) return;
            RpcLogic___RpcLasso___3316948804(targetId);
        }

        /// <summary>
        /// Wheel request sender; the kind goes as one byte, RPC id 10.
        /// </summary>
        private void RpcWriter___Server_CmdAskFor___1246646286(byte kind)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteUInt8Unpacked(kind);
                base.SendServerRpc(10U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server side of a wheel request: passes the kind to GameServer and answers with the
        /// request key, a cooldown message or a full-list message.
        /// </summary>
        private void RpcLogic___CmdAskFor___1246646286(byte kind)
        {
            var srv = GameServer.Instance;
            // Kinds of 4 or more are ignored.
            if (srv == null || Role != Role.Gunslinger || Dead || kind >= 4) return;   // a modified client, nothing to mark
            RequestKind k = (RequestKind)kind;
            // GameServer decides and records the request.
            var got = srv.ServerAskSupplies(this, k);
            // the remaining cooldown as the gunslinger feels it on his own screen
            int wait = Mathf.CeilToInt(srv.Requests.WaitFor(ObjectId, Time.time));
            // Results other than Ok, TooSoon and Full give null and no reply.
            string answer =
                got == SupplyRequests.Result.Ok ? RequestWheelRules.MsgAsked(k) :
                got == SupplyRequests.Result.TooSoon ? "You can ask again in {0} s" :
                got == SupplyRequests.Result.Full ? "The marshal already has too many requests" :
                                                       null;
            // The ok flag colours the reply on the client.
            if (answer != null) TargetAskAnswer(Owner, answer, wait, got == SupplyRequests.Result.Ok);
        }

        /// <summary>
        /// Wheel receiver.
        /// </summary>
        private void RpcReader___Server_CmdAskFor___1246646286(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            byte kind = reader.ReadUInt8Unpacked();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdAskFor___1246646286(kind);
        }

        /// <summary>
        /// Wheel reply sender: key, whole-second wait and ok, RPC id 11.
        /// </summary>
        private void RpcWriter___Target_TargetAskAnswer___1857913254(NetworkConnection conn, string key, int wait, bool ok)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(key);
                writer.WriteInt32(wait);
                writer.WriteBoolean(ok);
                base.SendTargetRpc(11U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// {0} in the key takes the wait.
        /// </summary>
        private void RpcLogic___TargetAskAnswer___1857913254(NetworkConnection conn, string key, int wait, bool ok)
        {
            GameHud.Announce(Loc.F(key, wait), ok ? MessageKind.Good : MessageKind.Info);
        }

        /// <summary>
        /// Wheel reply receiver.
        /// </summary>
        private void RpcReader___Target_TargetAskAnswer___1857913254(PooledReader reader, Channel channel)
        {
            string key = reader.ReadStringAllocated();
            int wait = reader.ReadInt32();
            bool ok = reader.ReadBoolean();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetAskAnswer___1857913254(base.LocalConnection, key, wait, ok);
        }

        /// <summary>
        /// Next-squad sender, RPC id 12.
        /// </summary>
        private void RpcWriter___Server_CmdNextSquad___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(12U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Moves a gunslinger to the next squad with room; no move when they have no squad or every
        /// other squad is full.
        /// </summary>
        private void RpcLogic___CmdNextSquad___2166136261()
        {
            // Players without a squad stay put.
            if (Role != Role.Gunslinger || Squad == SquadRules.None) return;
            // Sizes leave this player out, so their own seat does not count against their squad.
            int target = SquadRules.NextWithRoom(Squad, Sizes(Team, this));
            if (target == Squad) return;   // everyone's full, nowhere to go
            ServerMoveToSquad(target);
        }

        /// <summary>
        /// Next-squad receiver.
        /// </summary>
        private void RpcReader___Server_CmdNextSquad___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdNextSquad___2166136261();
        }

        /// <summary>
        /// Join sender; the squad goes as one byte, RPC id 13.
        /// </summary>
        private void RpcWriter___Server_CmdJoinSquad___1246646286(byte squad)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteUInt8Unpacked(squad);
                base.SendServerRpc(13U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server join: SquadRules.CanJoin judges the request; a refusal with a message key is told
        /// to the owner with the squad's name.
        /// </summary>
        private void RpcLogic___CmdJoinSquad___1246646286(byte squad)
        {
            if (Role != Role.Gunslinger) return;
            // The target, the current squad and the sizes without us go to the rules.
            var block = SquadRules.CanJoin(squad, Squad, Sizes(Team, this));
            if (block == SquadRules.JoinBlock.Ok) ServerMoveToSquad(squad);
            else
            {
                // An empty key means refuse without a message.
                string key = SquadRules.JoinMessageKey(block);
                if (key.Length > 0 && Owner != null && Owner.IsValid)
                    TargetSquadNote(Owner, key, SquadRules.NameOf(squad), ArgSquadName, false);
            }
        }

        /// <summary>
        /// Join receiver.
        /// </summary>
        private void RpcReader___Server_CmdJoinSquad___1246646286(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            byte squad = reader.ReadUInt8Unpacked();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdJoinSquad___1246646286(squad);
        }

        /// <summary>
        /// Campfire sender, RPC id 14.
        /// </summary>
        private void RpcWriter___Server_CmdLightCampfire___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(14U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server campfire: checks for a living gunslinger in an undecided round with a prefab,
        /// finds a spot 2 m ahead, lets SquadRules judge the spot, then replaces the squad's old
        /// fire with a new networked one.
        /// </summary>
        private void RpcLogic___CmdLightCampfire___2166136261()
        {
            var srv = GameServer.Instance;
            var map = GameMap.Instance;
            var match = MatchState.Instance;
            // A dead player, a non-gunslinger, missing managers or a decided round end it without
            // a note.
            if (Dead || Role != Role.Gunslinger || srv == null || map == null || match == null ||
                match.Winner != Team.None) return;
            if (srv.CampfirePrefab == null) return;
            // 2 m ahead, on walkable ground
            var pos = GameMap.OnNav(transform.position + transform.forward * 2f, 6f);
            // Flat distances to our throne, the enemy throne and the nearest hostile within 26 m
            // feed the placement rules.
            float home = Flat(pos, map.Throne(Team).position);
            float foe = Flat(pos, map.Throne(Factions.Enemy(Team)).position);
            // No hostile in range counts as infinitely far.
            var hostile = Unit.FindNearestHostile(pos, Team, 26f, false);
            float hostileDist = hostile != null ? Flat(pos, hostile.transform.position) : float.MaxValue;
            // Squad cooldown left, sent as the message argument on refusal.
            float cd = Campfire.CooldownLeft(Team, Squad);
            // Leadership, cooldown and the three distances decide whether the fire may be lit.
            var block = SquadRules.CanPlace(SquadLeader, cd, home, foe, hostileDist);
            if (block != SquadRules.PlaceBlock.Ok)
            {
                // Every refusal sends the cooldown rounded up as {0}, whether or not its message
                // uses it.
                if (Owner != null && Owner.IsValid)
                    TargetSkillNote(Owner, SquadRules.MessageKey(block), Mathf.CeilToInt(cd).ToString());
                return;
            }
            // a squad keeps one living camp: the old one goes out as the new one is lit
            var old = Campfire.Of(Team, Squad);
            // The old fire goes out before the new one exists.
            if (old != null) old.ServerPutOut();
            // Faces the fire the way the player looks, yaw only.
            var go = Instantiate(srv.CampfirePrefab, pos, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            // Spawned on the network before ServerInit, so team and squad are set on a networked
            // object.
            ServerManager.Spawn(go);
            // Assumes the prefab carries a Campfire component.
            go.GetComponent<Campfire>().ServerInit(Team, Squad);
            if (Owner != null && Owner.IsValid) TargetSkillNote(Owner, "Campfire lit – your squad comes back here", "");
            Debug.Log($"[DRAVOLIN] {DisplayName} lit the campfire of {Team} squad {SquadRules.NameOf(Squad)} at {pos}.");
        }

        /// <summary>
        /// Campfire receiver.
        /// </summary>
        private void RpcReader___Server_CmdLightCampfire___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdLightCampfire___2166136261();
        }

        /// <summary>
        /// Squad call sender; the kind goes as a byte, RPC id 15.
        /// </summary>
        private void RpcWriter___Server_CmdSquadCall___1246646286(byte kind)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteUInt8Unpacked(kind);
                base.SendServerRpc(15U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server squad call: only the squad leader of a gunslinger squad reaches the marshal; the
        /// board answers Ok or TooSoon with a wait.
        /// </summary>
        private void RpcLogic___CmdSquadCall___1246646286(byte kind)
        {
            var srv = GameServer.Instance;
            // Missing GameServer, a wrong role, a bad kind or a lost connection are dropped
            // without a note.
            if (srv == null || Role != Role.Gunslinger || kind >= 3 || Owner == null || !Owner.IsValid) return;
            // A non-leader gets a raw note.
            if (!SquadLeader) { TargetSquadNote(Owner, "Only the squad leader talks to the marshal", "", ArgRaw, false); return; }
            var call = (SquadCallKind)kind;
            // GameServer returns the result and the remaining wait.
            var res = srv.ServerSquadCall(this, call, out float wait);
            // Ok names the call, translated through ArgSquadName; TooSoon sends the wait rounded
            // up as a raw number; other results say nothing.
            if (res == SquadCallBoard.Result.Ok) TargetSquadNote(Owner, "Sent to the marshal: {0}", SquadCallRules.Name(call), ArgSquadName, true);
            else if (res == SquadCallBoard.Result.TooSoon) TargetSquadNote(Owner, "The marshal heard you – again in {0} s", Mathf.CeilToInt(wait).ToString(), ArgRaw, false);
        }

        /// <summary>
        /// Squad call receiver.
        /// </summary>
        private void RpcReader___Server_CmdSquadCall___1246646286(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            byte kind = reader.ReadUInt8Unpacked();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdSquadCall___1246646286(kind);
        }

        /// <summary>
        /// Squad note sender: key, arg, arg kind and good flag, RPC id 16.
        /// </summary>
        private void RpcWriter___Target_TargetSquadNote___943870346(NetworkConnection conn, string key, string arg, byte argKind, bool good)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(key);
                writer.WriteString(arg);
                // The arg kind tells the client how to turn arg into text.
                writer.WriteUInt8Unpacked(argKind);
                writer.WriteBoolean(good);
                base.SendTargetRpc(16U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Client squad note: builds the {0} text from the arg kind, announces it and rings a bell
        /// for good news.
        /// </summary>
        private void RpcLogic___TargetSquadNote___943870346(NetworkConnection conn, string key, string arg, byte argKind, bool good)
        {
            // Escort notes ignore arg and show the Posse key's current label, so a rebound key
            // reads correctly.
            string text = argKind == ArgEscortKey ? KeyBindings.Label(GameKey.Posse) : argKind == ArgSquadName ? Loc.T(arg) : arg;
            GameHud.Announce(Loc.F(key, text), good ? MessageKind.Good : MessageKind.Info);
            // Only good notes ring.
            if (good) Sfx.PlayUi(Sfx.Bell, 0.25f);
        }

        /// <summary>
        /// Squad note receiver; four fields read in writer order.
        /// </summary>
        private void RpcReader___Target_TargetSquadNote___943870346(PooledReader reader, Channel channel)
        {
            string key = reader.ReadStringAllocated();
            string arg = reader.ReadStringAllocated();
            byte argKind = reader.ReadUInt8Unpacked();
            bool good = reader.ReadBoolean();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetSquadNote___943870346(base.LocalConnection, key, arg, argKind, good);
        }

        /// <summary>
        /// Squad ping broadcast sender, RPC id 17.
        /// </summary>
        private void RpcWriter___Observers_RpcSquadPing___2631402714(byte team, byte squad, Vector3 at, string who)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteUInt8Unpacked(team);
                writer.WriteUInt8Unpacked(squad);
                writer.WriteVector3(at);
                writer.WriteString(who);
                // Reaches every observer; filtering happens on arrival.
                base.SendObserversRpc(17U, writer, channelId, DataOrderType.Default, false, false, false);
                writer.Store();
            }
        }

        /// <summary>
        /// Shows the ping only if the local player is on that team and squad.
        /// </summary>
        private void RpcLogic___RpcSquadPing___2631402714(byte team, byte squad, Vector3 at, string who)
        {
            var me = Local;
            // No local player means nowhere to show it.
            if (me == null || (byte)me.Team != team || me.Squad != squad) return;
            // A star before the name marks a leader's ping.
            TeamPings.Add(at, "★ " + who);
        }

        /// <summary>
        /// Squad ping receiver.
        /// </summary>
        private void RpcReader___Observers_RpcSquadPing___2631402714(PooledReader reader, Channel channel)
        {
            byte team = reader.ReadUInt8Unpacked();
            byte squad = reader.ReadUInt8Unpacked();
            Vector3 at = reader.ReadVector3();
            string who = reader.ReadStringAllocated();
            if (!this.IsClientInitialized) return;
            RpcLogic___RpcSquadPing___2631402714(team, squad, at, who);
        }

        /// <summary>
        /// Spawn choice sender; one byte, RPC id 18.
        /// </summary>
        private void RpcWriter___Server_CmdSpawnPick___1246646286(byte c)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteUInt8Unpacked(c);
                base.SendServerRpc(18U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Stores the choice as is when it is 0 to 3; RespawnWhere resolves it against what still
        /// stands.
        /// </summary>
        private void RpcLogic___CmdSpawnPick___1246646286(byte c)
        {
            if (c <= 3) _spawnPick.Value = c;
        }

        /// <summary>
        /// Spawn choice receiver.
        /// </summary>
        private void RpcReader___Server_CmdSpawnPick___1246646286(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            byte c = reader.ReadUInt8Unpacked();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdSpawnPick___1246646286(c);
        }

        /// <summary>
        /// Class choice sender; one byte, RPC id 19.
        /// </summary>
        private void RpcWriter___Server_CmdChooseClass___1246646286(byte c)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteUInt8Unpacked(c);
                base.SendServerRpc(19U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Stores the next class if it is in range, the player is a gunslinger and the class is
        /// unlocked for the team; otherwise ignored.
        /// </summary>
        private void RpcLogic___CmdChooseClass___1246646286(byte c)
        {
            var match = MatchState.Instance;
            // The range check comes first, so an out-of-range byte is never cast to a class.
            if (c >= ClassRules.Count || Role != Role.Gunslinger || match == null || !match.ClassUnlocked(Team, (GunslingerClass)c)) return;
            _nextClass.Value = c;
        }

        /// <summary>
        /// Class choice receiver.
        /// </summary>
        private void RpcReader___Server_CmdChooseClass___1246646286(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            byte c = reader.ReadUInt8Unpacked();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdChooseClass___1246646286(c);
        }

        /// <summary>
        /// Class switch sender, RPC id 20.
        /// </summary>
        private void RpcWriter___Server_CmdSwitchClass___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(20U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// In-place switch to the next unlocked class, allowed only for a living gunslinger at home
        /// or a forward camp.
        /// </summary>
        private void RpcLogic___CmdSwitchClass___2166136261()
        {
            var match = MatchState.Instance;
            // Missing match, wrong role or dead: ignored silently.
            if (match == null || Role != Role.Gunslinger || Dead) return;
            // Out of range: told where switching works.
            if (!ServerAtHomeOrCamp())
            {
                TargetClassNote(Owner, "Change the class in your settlement or at a forward camp", "");
                return;
            }
            var now = Class;
            var unlocks = match.ClassUnlocks(Team);
            // Unlocks go by ref; NextUnlocked returns the current class when there is nothing else
            // to pick.
            var next = ClassRules.NextUnlocked(now, ref unlocks);
            // No change, no note.
            if (next == now) return;
            // ServerSetClass also sets the next class and refits health and weapon.
            ServerSetClass(next);
            TargetClassNote(Owner, "Class: {0}", ClassRules.Name(next));
        }

        /// <summary>
        /// Class switch receiver.
        /// </summary>
        private void RpcReader___Server_CmdSwitchClass___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdSwitchClass___2166136261();
        }

        /// <summary>
        /// Class note sender: key and class name, RPC id 21.
        /// </summary>
        private void RpcWriter___Target_TargetClassNote___3895153758(NetworkConnection conn, string key, string className)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(key);
                writer.WriteString(className);
                base.SendTargetRpc(21U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// With a class name the note is good news; without one it is plain information.
        /// </summary>
        private void RpcLogic___TargetClassNote___3895153758(NetworkConnection conn, string key, string className)
        {
            GameHud.Announce(className.Length > 0 ? Loc.F(key, Loc.T(className)) : Loc.T(key), className.Length > 0 ? MessageKind.Good : MessageKind.Info);
        }

        /// <summary>
        /// Class note receiver.
        /// </summary>
        private void RpcReader___Target_TargetClassNote___3895153758(PooledReader reader, Channel channel)
        {
            string key = reader.ReadStringAllocated();
            string className = reader.ReadStringAllocated();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetClassNote___3895153758(base.LocalConnection, key, className);
        }

        /// <summary>
        /// Arrest note sender, RPC id 22.
        /// </summary>
        private void RpcWriter___Target_TargetArrested___328543758(NetworkConnection conn)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendTargetRpc(22U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// The shown penalty is fixed at 5 s in the text, not read from the rules.
        /// </summary>
        private void RpcLogic___TargetArrested___328543758(NetworkConnection conn) =>
            GameHud.Announce(Loc.F("Arrested at the sheriff's office: +{0} s to respawn", 5), MessageKind.Alarm);

        /// <summary>
        /// Arrest note receiver.
        /// </summary>
        private void RpcReader___Target_TargetArrested___328543758(PooledReader reader, Channel channel)
        {
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetArrested___328543758(base.LocalConnection);
        }

        /// <summary>
        /// Restock note sender, RPC id 23.
        /// </summary>
        private void RpcWriter___Target_TargetRestocked___328543758(NetworkConnection conn)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendTargetRpc(23U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Restock note and bell on the owner's screen.
        /// </summary>
        private void RpcLogic___TargetRestocked___328543758(NetworkConnection conn)
        {
            GameHud.Announce(Loc.T("General store: medkit and dynamite restocked"), MessageKind.Good);
            Sfx.PlayUi(Sfx.Bell, 0.25f);
        }

        /// <summary>
        /// Restock note receiver.
        /// </summary>
        private void RpcReader___Target_TargetRestocked___328543758(PooledReader reader, Channel channel)
        {
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetRestocked___328543758(base.LocalConnection);
        }

        /// <summary>
        /// Deploy sender, RPC id 24.
        /// </summary>
        private void RpcWriter___Server_CmdDeploy___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(24U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Only raises the flag; ServerRespawn reads it on its next poll.
        /// </summary>
        private void RpcLogic___CmdDeploy___2166136261()
        {
            _deployReady = true;
        }

        /// <summary>
        /// Deploy receiver.
        /// </summary>
        private void RpcReader___Server_CmdDeploy___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdDeploy___2166136261();
        }

        /// <summary>
        /// Teleport sender, RPC id 25.
        /// </summary>
        private void RpcWriter___Target_TargetTeleport___4285073289(NetworkConnection conn, Vector3 pos)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteVector3(pos);
                base.SendTargetRpc(25U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Moves the owner's body through the motor.
        /// </summary>
        private void RpcLogic___TargetTeleport___4285073289(NetworkConnection conn, Vector3 pos)
        {
            _motor.Teleport(pos);
        }

        /// <summary>
        /// Teleport receiver.
        /// </summary>
        private void RpcReader___Target_TargetTeleport___4285073289(PooledReader reader, Channel channel)
        {
            Vector3 pos = reader.ReadVector3();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetTeleport___4285073289(base.LocalConnection, pos);
        }

        /// <summary>
        /// Respawn sender, RPC id 26.
        /// </summary>
        private void RpcWriter___Target_TargetRespawn___4285073289(NetworkConnection conn, Vector3 pos)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteVector3(pos);
                base.SendTargetRpc(26U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Refills the magazine, then teleports the body to the spawn point.
        /// </summary>
        private void RpcLogic___TargetRespawn___4285073289(NetworkConnection conn, Vector3 pos)
        {
            // The client refill pairs with ServerRefillMagazine in ServerRespawn.
            _motor.RefillMagazine();
            _motor.Teleport(pos);
        }

        /// <summary>
        /// Respawn receiver.
        /// </summary>
        private void RpcReader___Target_TargetRespawn___4285073289(PooledReader reader, Channel channel)
        {
            Vector3 pos = reader.ReadVector3();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetRespawn___4285073289(base.LocalConnection, pos);
        }

        /// <summary>
        /// Surrender offer sender, RPC id 27.
        /// </summary>
        private void RpcWriter___Server_CmdOfferSurrender___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(27U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Only a marshal may offer surrender; a refusal key comes back with the match's number
        /// argument.
        /// </summary>
        private void RpcLogic___CmdOfferSurrender___2166136261()
        {
            var match = MatchState.Instance;
            if (match == null || Role != Role.Marshal) return;
            // Null means the offer was accepted.
            string refused = match.ServerOfferSurrender(Team);
            // The argument comes from SurrenderRefusalArg for this team.
            if (refused != null) TargetSurrenderRefused(Owner, refused, match.SurrenderRefusalArg(Team));
        }

        /// <summary>
        /// Surrender offer receiver.
        /// </summary>
        private void RpcReader___Server_CmdOfferSurrender___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdOfferSurrender___2166136261();
        }

        /// <summary>
        /// Refusal sender: key and int, RPC id 28.
        /// </summary>
        private void RpcWriter___Target_TargetSurrenderRefused___3905681115(NetworkConnection conn, string key, int arg)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(key);
                writer.WriteInt32(arg);
                base.SendTargetRpc(28U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Formats the key with the number as plain information.
        /// </summary>
        private void RpcLogic___TargetSurrenderRefused___3905681115(NetworkConnection conn, string key, int arg) =>
            GameHud.Announce(Loc.F(key, arg), MessageKind.Info);

        /// <summary>
        /// Refusal receiver.
        /// </summary>
        private void RpcReader___Target_TargetSurrenderRefused___3905681115(PooledReader reader, Channel channel)
        {
            string key = reader.ReadStringAllocated();
            int arg = reader.ReadInt32();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetSurrenderRefused___3905681115(base.LocalConnection, key, arg);
        }

        /// <summary>
        /// Vote sender; one bool, RPC id 29.
        /// </summary>
        private void RpcWriter___Server_CmdSurrenderVote___1140765316(bool yes)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteBoolean(yes);
                base.SendServerRpc(29U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Gunslinger vote: goes to the surrender vote when one is open, otherwise to the
        /// no-confidence vote.
        /// </summary>
        private void RpcLogic___CmdSurrenderVote___1140765316(bool yes)
        {
            var match = MatchState.Instance;
            if (match == null || Role != Role.Gunslinger) return;
            // Votes are keyed by our ObjectId, so one avatar holds one vote.
            if (match.SurrenderVoteOf(Team)) match.ServerSurrenderVote(Team, ObjectId, yes);
            else match.ServerNoConfidenceVote(Team, ObjectId, yes);
        }

        /// <summary>
        /// Vote receiver.
        /// </summary>
        private void RpcReader___Server_CmdSurrenderVote___1140765316(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            bool yes = reader.ReadBoolean();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdSurrenderVote___1140765316(yes);
        }

        /// <summary>
        /// No-confidence sender, RPC id 30.
        /// </summary>
        private void RpcWriter___Server_CmdNoConfidence___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(30U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// The match decides whether the call is allowed and returns a refusal key plus a wait.
        /// </summary>
        private void RpcLogic___CmdNoConfidence___2166136261()
        {
            var match = MatchState.Instance;
            if (match == null) return;
            int wait;
            // Role is not checked here; ServerCallNoConfidence gets the whole avatar.
            string refused = match.ServerCallNoConfidence(this, out wait);
            // The refusal reuses the surrender refusal note to show the wait.
            if (refused != null && Owner != null && Owner.IsValid) TargetSurrenderRefused(Owner, refused, wait);
        }

        /// <summary>
        /// No-confidence receiver.
        /// </summary>
        private void RpcReader___Server_CmdNoConfidence___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdNoConfidence___2166136261();
        }

        /// <summary>
        /// Rating sender; one bool, RPC id 31.
        /// </summary>
        private void RpcWriter___Server_CmdRateMarshal___1140765316(bool up)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteBoolean(up);
                base.SendServerRpc(31U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server rating: after the round, from a gunslinger, once per avatar, and only when the
        /// side has a player marshal.
        /// </summary>
        private void RpcLogic___CmdRateMarshal___1140765316(bool up)
        {
            var match = MatchState.Instance;
            var srv = GameServer.Instance;
            // _ratedOnServer keeps a second rating from this avatar out even if the client flag is
            // reset.
            if (match == null || srv == null || match.Winner == Team.None || Role != Role.Gunslinger || _ratedOnServer) return;
            // An AI marshal or none gives nothing to rate.
            var marshal = srv.PlayerMarshalOf(Team);
            if (marshal == null) return;
            // Set before the call so a rating counts once.
            _ratedOnServer = true;
            // The rating is filed under the marshal's display name.
            GameServer.ServerRate(marshal.DisplayName, up);
        }

        /// <summary>
        /// Rating receiver.
        /// </summary>
        private void RpcReader___Server_CmdRateMarshal___1140765316(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            bool up = reader.ReadBoolean();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdRateMarshal___1140765316(up);
        }

        /// <summary>
        /// Take-gun sender; the gun id goes as an int, RPC id 32.
        /// </summary>
        private void RpcWriter___Server_CmdTakeGun___3316948804(int gunId)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteInt32(gunId);
                base.SendServerRpc(32U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server take: no second gun while manning one; the id must name a spawned Cannon, and the
        /// gun's own checks decide with an optional refusal key.
        /// </summary>
        private void RpcLogic___CmdTakeGun___3316948804(int gunId)
        {
            // One gun at a time.
            if (Cannon.OperatedBy(ObjectId) != null) return;
            NetworkObject nob;
            // Unknown ids are dropped silently.
            if (!this.ServerManager.Objects.Spawned.TryGetValue(gunId, out nob) || nob == null) return;
            var gun = nob.GetComponent<Cannon>();
            if (gun == null) return;
            string refuse;
            // Success shows the gunner controls, a refusal its key.
            if (!gun.ServerTakeGun(this, out refuse))
            {
                if (refuse != null) ServerGunNote(refuse);
            }
            else ServerGunNote("At the gun – it turns where you look, LMB fires, the use key lets go");
        }

        /// <summary>
        /// Take-gun receiver.
        /// </summary>
        private void RpcReader___Server_CmdTakeGun___3316948804(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            int gunId = reader.ReadInt32();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdTakeGun___3316948804(gunId);
        }

        /// <summary>
        /// Leave-gun sender, RPC id 33.
        /// </summary>
        private void RpcWriter___Server_CmdLeaveGun___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(33U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// The gun releases its gunner and shows the given phrase to them.
        /// </summary>
        private void RpcLogic___CmdLeaveGun___2166136261()
        {
            var gun = Cannon.OperatedBy(ObjectId);
            // Not manning anything: nothing happens.
            if (gun != null) gun.ServerReleaseGunner("You left the gun");
        }

        /// <summary>
        /// Leave-gun receiver.
        /// </summary>
        private void RpcReader___Server_CmdLeaveGun___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdLeaveGun___2166136261();
        }

        /// <summary>
        /// Gun input sender: aim point, fire flag and push, RPC id 34.
        /// </summary>
        private void RpcWriter___Server_CmdGunInput___1577576101(Vector3 aim, bool held, sbyte push)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteVector3(aim);
                writer.WriteBoolean(held);
                // Push goes as a signed byte, so -1 fits.
                writer.WriteInt8Unpacked(push);
                base.SendServerRpc(34U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Passed on only to the gun this player mans, with our id for it to check.
        /// </summary>
        private void RpcLogic___CmdGunInput___1577576101(Vector3 aim, bool held, sbyte push)
        {
            var gun = Cannon.OperatedBy(ObjectId);
            // The gun decides what the aim and push do.
            if (gun != null) gun.ServerGunnerInput(ObjectId, aim, held, push);
        }

        /// <summary>
        /// Gun input receiver; three values read in writer order.
        /// </summary>
        private void RpcReader___Server_CmdGunInput___1577576101(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            Vector3 aim = reader.ReadVector3();
            bool held = reader.ReadBoolean();
            sbyte push = reader.ReadInt8Unpacked();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdGunInput___1577576101(aim, held, push);
        }

        /// <summary>
        /// Name sender; one string, RPC id 35.
        /// </summary>
        private void RpcWriter___Server_CmdSetName___3615296227(string name)
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(name);
                base.SendServerRpc(35U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Sanitises the name; the default result "Player" gets a space and the client id, so
        /// client 7 becomes "Player 7".
        /// </summary>
        private void RpcLogic___CmdSetName___3615296227(string name)
        {
            // PlayerNames.Sanitize decides what is kept.
            string n = PlayerNames.Sanitize(name);
            // Only a valid owner connection supplies the id.
            if (n == "Player" && Owner != null && Owner.IsValid) n = n + " " + Owner.ClientId;
            // Written only when it differs, which saves a sync.
            if (_name.Value != n) _name.Value = n;
        }

        /// <summary>
        /// Name receiver.
        /// </summary>
        private void RpcReader___Server_CmdSetName___3615296227(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            string name = reader.ReadStringAllocated();
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdSetName___3615296227(name);
        }

        /// <summary>
        /// Order note sender, RPC id 36.
        /// </summary>
        private void RpcWriter___Target_TargetOrder___328543758(NetworkConnection conn)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendTargetRpc(36U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Fixed "+1" text with a bell, even when ServerAddOrders added more.
        /// </summary>
        private void RpcLogic___TargetOrder___328543758(NetworkConnection conn)
        {
            GameHud.Announce(Loc.T("Order followed: +1"), MessageKind.Good);
            Sfx.PlayUi(Sfx.Bell, 0.2f);
        }

        /// <summary>
        /// Order note receiver.
        /// </summary>
        private void RpcReader___Target_TargetOrder___328543758(PooledReader reader, Channel channel)
        {
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetOrder___328543758(base.LocalConnection);
        }

        /// <summary>
        /// Order reward note sender, RPC id 37.
        /// </summary>
        private void RpcWriter___Target_TargetOrderReward___328543758(NetworkConnection conn)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendTargetRpc(37U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Reward note and heal chime.
        /// </summary>
        private void RpcLogic___TargetOrderReward___328543758(NetworkConnection conn)
        {
            GameHud.Announce(Loc.T("The marshal's thanks: you are patched up and resupplied"), MessageKind.Good);
            Sfx.PlayUi(Sfx.Heal, 0.5f);
        }

        /// <summary>
        /// Order reward receiver.
        /// </summary>
        private void RpcReader___Target_TargetOrderReward___328543758(PooledReader reader, Channel channel)
        {
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetOrderReward___328543758(base.LocalConnection);
        }

        /// <summary>
        /// Ammo request sender, RPC id 38.
        /// </summary>
        private void RpcWriter___Server_CmdAskSupplies___2166136261()
        {
            if (!this.IsClientInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else if (!this.IsOwner)
            {
                this.NetworkManager.LogWarning("Cannot complete action because you are not the owner of this object. .");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                base.SendServerRpc(38U, writer, channelId, DataOrderType.Default);
                writer.Store();
            }
        }

        /// <summary>
        /// Server tap request: always ammo, with the same result handling as the wheel but a fixed
        /// success text.
        /// </summary>
        private void RpcLogic___CmdAskSupplies___2166136261()
        {
            var srv = GameServer.Instance;
            if (srv == null || Role != Role.Gunslinger || Dead) return;
            // Goes through the same GameServer path as the wheel, so both share one cooldown per
            // player.
            var got = srv.ServerAskSupplies(this, RequestKind.Ammo);
            // Wait is read after the request, rounded up.
            int wait = Mathf.CeilToInt(srv.Requests.WaitFor(ObjectId, Time.time));
            // Other results give null and no reply.
            string answer =
                got == SupplyRequests.Result.Ok ? "Request sent: the marshal sees where you need ammo" :
                got == SupplyRequests.Result.TooSoon ? "You can ask again in {0} s" :
                got == SupplyRequests.Result.Full ? "The marshal already has too many requests" :
                                                       null;
            // The ok flag sets the message colour.
            if (answer != null) TargetSupplyAnswer(Owner, answer, wait, got == SupplyRequests.Result.Ok);
        }

        /// <summary>
        /// Ammo request receiver.
        /// </summary>
        private void RpcReader___Server_CmdAskSupplies___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
        {
            if (!this.IsServerInitialized) return;
            if (!base.OwnerMatches(conn)) return;
            RpcLogic___CmdAskSupplies___2166136261();
        }

        /// <summary>
        /// Ammo reply sender: key, wait and ok, RPC id 39.
        /// </summary>
        private void RpcWriter___Target_TargetSupplyAnswer___1857913254(NetworkConnection conn, string key, int wait, bool ok)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(key);
                writer.WriteInt32(wait);
                writer.WriteBoolean(ok);
                base.SendTargetRpc(39U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// {0} takes the wait.
        /// </summary>
        private void RpcLogic___TargetSupplyAnswer___1857913254(NetworkConnection conn, string key, int wait, bool ok)
        {
            // Green for success, plain otherwise.
            GameHud.Announce(Loc.F(key, wait), ok ? MessageKind.Good : MessageKind.Info);
        }

        /// <summary>
        /// Ammo reply receiver.
        /// </summary>
        private void RpcReader___Target_TargetSupplyAnswer___1857913254(PooledReader reader, Channel channel)
        {
            string key = reader.ReadStringAllocated();
            int wait = reader.ReadInt32();
            bool ok = reader.ReadBoolean();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetSupplyAnswer___1857913254(base.LocalConnection, key, wait, ok);
        }

        /// <summary>
        /// Hit marker sender; the attacker's position only, RPC id 40.
        /// </summary>
        private void RpcWriter___Target_TargetHitFrom___4285073289(NetworkConnection conn, Vector3 from)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteVector3(from);
                base.SendTargetRpc(40U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Hands the point to the HUD, which draws the direction marker.
        /// </summary>
        private void RpcLogic___TargetHitFrom___4285073289(NetworkConnection conn, Vector3 from)
        {
            GunslingerHud.AddHitFrom(from);
        }

        /// <summary>
        /// Hit marker receiver.
        /// </summary>
        private void RpcReader___Target_TargetHitFrom___4285073289(PooledReader reader, Channel channel)
        {
            Vector3 from = reader.ReadVector3();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetHitFrom___4285073289(base.LocalConnection, from);
        }

        /// <summary>
        /// Death report sender: name, key flag, kind, team, cause and distance, RPC id 41.
        /// </summary>
        private void RpcWriter___Target_TargetKilledBy___74484801(NetworkConnection conn, string name, bool nameIsKey, byte kind, byte team, byte cause, float distance)
        {
            if (!this.IsServerInitialized)
            {
                this.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
            }
            else
            {
                Channel channelId = Channel.Reliable;
                PooledWriter writer = WriterPool.Retrieve();
                writer.WriteString(name);
                writer.WriteBoolean(nameIsKey);
                writer.WriteUInt8Unpacked(kind);
                writer.WriteUInt8Unpacked(team);
                writer.WriteUInt8Unpacked(cause);
                // Distance travels as a float.
                writer.WriteSingle(distance);
                base.SendTargetRpc(41U, writer, channelId, DataOrderType.Default, conn, false, true);
                writer.Store();
            }
        }

        /// <summary>
        /// Stores the report for the death screen. For kind 255, KillerKind falls back to Soldier
        /// but KillerKnown is false, so KillerText shows no kind label.
        /// </summary>
        private void RpcLogic___TargetKilledBy___74484801(NetworkConnection conn, string name, bool nameIsKey, byte kind, byte team, byte cause, float distance)
        {
            // Valid marks the report as set; Update's return to life clears it back to default.
            LastDeath = new DeathReport
            {
                Valid = true,
                KillerName = name,
                NameIsKey = nameIsKey,
                KillerKnown = kind != 255,
                KillerKind = kind == 255 ? UnitKind.Soldier : (UnitKind)kind,
                KillerTeam = (Team)team,
                Cause = (DeathCause)cause,
                Distance = distance,
            };
        }

        /// <summary>
        /// Death report receiver; six fields read in writer order before the client check.
        /// </summary>
        private void RpcReader___Target_TargetKilledBy___74484801(PooledReader reader, Channel channel)
        {
            string name = reader.ReadStringAllocated();
            bool nameIsKey = reader.ReadBoolean();
            byte kind = reader.ReadUInt8Unpacked();
            byte team = reader.ReadUInt8Unpacked();
            byte cause = reader.ReadUInt8Unpacked();
            float distance = reader.ReadSingle();
            if (!this.IsClientInitialized) return;
            RpcLogic___TargetKilledBy___74484801(base.LocalConnection, name, nameIsKey, kind, team, cause, distance);
        }

        /// <summary>
        /// Guard flag for the early network step.
        /// </summary>
        bool _networkInitializedEarly;

        /// <summary>
        /// Guard flag for the late network step.
        /// </summary>
        bool _networkInitializedLate;
    }
}
