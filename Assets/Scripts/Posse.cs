/*
 * Runs a player's escort of deputies on both sides of the network. On the owning client, Update
 * turns key input into server calls to recruit, disband or fire, and publishes the static Local
 * values for the HUD. On the server, _riders holds the deputies, each placed in a slot bit, and
 * ServerPrune trims that list every frame. Every change of the list is reported to the owner
 * through TargetCount, which sets _countSeen and rebuilds LocalRiders from object ids.
 * ServerTakeBackup lets other server code hand over deputies and sets _granted, which keeps them
 * even when the lead rule later fails.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    /// <summary>The marshal's escort: the posse key recruits up to four idle deputies within 14 m, holding it sends them back to their posts, and the fire key orders them to shoot at the aimed point.</summary>
    [RequireComponent(typeof(PlayerAvatar))]
    public class Posse : NetworkBehaviour
    {
        /// <summary>
        /// Rebuilt by TargetCount from the server's id list; Update also drops entries that are
        /// destroyed or no longer alive.
        /// </summary>
        public static readonly List<Unit> LocalRiders = new List<Unit>();
        public const int MaxRiders = 4;
        public const float RecruitRadius = 14f;
        static int _localCount;
        public static int LocalCount { get { return _localCount; } private set { _localCount = value; } }
        static bool _localCanRecruit;
        public static bool LocalCanRecruit { get { return _localCanRecruit; } private set { _localCanRecruit = value; } }
        static float _localHoldProgress;
        public static float LocalHoldProgress { get { return _localHoldProgress; } private set { _localHoldProgress = value; } }
        static bool _localAllowed;
        /// <summary>Whether the local player may lead an escort right now.</summary>
        public static bool LocalAllowed { get { return _localAllowed; } private set { _localAllowed = value; } }
        /// <summary>
        /// Sent in TargetCount to choose which HUD message the owner sees; NoteNone shows nothing.
        /// </summary>
        const byte NoteNone = 0, NoteRecruit = 1, NoteDismissed = 2, NoteWithdrawn = 3, NoteBackup = 4;

        PlayerAvatar _avatar;
        readonly List<GuardAI> _riders = new List<GuardAI>();
        readonly PosseInput _key = new PosseInput();
        /// <summary>
        /// The count the server last reported, and the only count the client has, because _riders
        /// is filled only on the server.
        /// </summary>
        int _countSeen;
        /// <summary>
        /// Exempts the escort from the lead-rule check in ServerPrune; cleared when the escort
        /// empties or is disbanded.
        /// </summary>
        bool _granted;

        public override void Awake()
        {
            _avatar = GetComponent<PlayerAvatar>();
        }

        /// <summary>
        /// True when there is no KingCommand or it reports Descended.
        /// </summary>
        bool OnFoot { get { var k = GetComponent<KingCommand>(); return k == null || k.Descended; } }

        /// <summary>Which part of the lead rule fails: role, squad leader or the match allowing an escort for the squad.</summary>
        EscortRules.Block Verdict()
        {
            var match = MatchState.Instance;
            // The leader flag only counts inside a squad, so a gunslinger with no squad never
            // leads.
            bool inSquad = _avatar.Role == Role.Gunslinger && _avatar.Squad != SquadRules.None;
            return EscortRules.CanLead(inSquad, inSquad && _avatar.SquadLeader,
                match != null && match.EscortAllowed(_avatar.Team, _avatar.Squad));
        }

        void Update()
        {
            // Pruning runs before the owner check, so the server trims every player's escort, not
            // only its own player's.
            if (IsServerInitialized) ServerPrune();
            if (!IsOwner || _avatar != PlayerAvatar.Local) return;
            LocalCount = _countSeen;
            LocalAllowed = Verdict() == EscortRules.Block.Ok;
            // On the host any free deputy in range enables recruiting; on a client more free
            // deputies than _countSeen must be counted, so with 2 riders and 2 free deputies
            // nearby the flag is false.
            LocalCanRecruit = LocalAllowed && _countSeen < MaxRiders &&
                              OnFoot && !_avatar.Dead &&
                              FreeDeputiesNear() > (IsServerInitialized ? 0 : _countSeen);
            LocalRiders.RemoveAll(u => u == null || !u.Alive);
            // While a menu is open the posse keys must not act.
            var kb = Keyboard.current;
            // Cancelling here also clears the hold bar, so a hold that was in progress when a menu
            // opened does not carry on.
            if (kb == null || PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen ||
                _avatar.Dead || !OnFoot) { _key.Cancel(); LocalHoldProgress = 0f; return; }
            // A tap recruits the nearby idle deputies; holding the key sends them back to their posts.
            var key = _key.Tick(KeyBindings.Held(GameKey.Posse), Time.unscaledDeltaTime, _countSeen > 0);
            if (key == PosseKeyAction.Recruit)
            {
                // When leading is not allowed, the localized reason from Verdict is shown instead
                // of sending the request.
                if (LocalAllowed) CmdRecruit();
                else GameHud.Announce(Loc.T(EscortRules.MessageKey(Verdict())));
            }
            else if (key == PosseKeyAction.Disband) CmdDisband();
            LocalHoldProgress = _countSeen > 0 ? _key.Progress : 0f;
            // The escort fires at the point the marshal aims at.
            if (KeyBindings.Pressed(GameKey.PosseFire) && _countSeen > 0)
            {
                var cam = _avatar.Motor.Head;
                // The ray reaches 120 m on all layers and ignores triggers; with no hit, no fire
                // order is sent.
                if (cam != null && Physics.Raycast(cam.position, cam.forward, out var hit,
                        120f, ~0, QueryTriggerInteraction.Ignore)) CmdFireAt(hit.point);
            }
        }

        /// <summary>
        /// Uses the same filter as the server's candidate loop. Squared distances avoid a square
        /// root: within range means below 14 × 14 = 196.
        /// </summary>
        int FreeDeputiesNear()
        {
            int n = 0;
            foreach (var g in GuardAI.All)
                if (g != null && g.CanJoinPosse(_avatar.Team) &&
                    (g.transform.position - transform.position).sqrMagnitude <
                        RecruitRadius * RecruitRadius) n++;
            return n;
        }

        [ServerRpc]
        void CmdRecruit()
        {
            // The server checks alive state and the lead rule again, because the client's values
            // can be stale.
            if (!_avatar.Unit.Alive || Verdict() != EscortRules.Block.Ok) return;
            ServerPrune();
            int slots = 0;
            // Builds a mask with one bit per occupied slot; for example, riders in slots 0 and 2
            // give 0b101 = 5.
            foreach (var r in _riders) slots |= 1 << r.PosseSlot;
            int added = 0;
            if (_riders.Count < MaxRiders)
            {
                // Nearest free deputies join first; range is checked again on the server.
                var candidates = new List<GuardAI>();
                foreach (var g in GuardAI.All)
                    if (g != null && g.CanJoinPosse(_avatar.Team) &&
                        (g.transform.position - transform.position).sqrMagnitude <
                            RecruitRadius * RecruitRadius) candidates.Add(g);
                // Sorting by ascending squared distance makes the nearest deputies take the free
                // slots first.
                candidates.Sort((a, b) =>
                    (a.transform.position - transform.position).sqrMagnitude.CompareTo(
                        (b.transform.position - transform.position).sqrMagnitude));
                foreach (var g in candidates)
                {
                    int slot = PosseRules.FreeSlot(slots);
                    if (slot < 0) break;
                    if (_riders.Count >= MaxRiders) break;
                    // ServerFollow can refuse; only an accepted deputy takes a slot and counts as
                    // added.
                    if (g.ServerFollow(_avatar.Unit, slot))
                    {
                        _riders.Add(g);
                        slots |= 1 << slot;
                        added++;
                    }
                }
            }
            // The owner is told even when nothing joined, so TargetCount can explain why.
            TargetCount(Owner, _riders.Count, added, NoteRecruit, RiderIds());
        }

        /// <summary>Server: adds the given deputies to this escort while slots are free and tells the owner; returns how many joined.</summary>
        public int ServerTakeBackup(List<GuardAI> sent)
        {
            if (!_avatar.Unit.Alive || sent == null) return 0;
            ServerPrune();
            int slots = 0;
            foreach (var r in _riders) slots |= 1 << r.PosseSlot;
            int added = 0;
            foreach (var g in sent)
            {
                // A null entry ends the loop, so later entries in the list are not considered.
                if (g == null) break;
                if (_riders.Count >= MaxRiders) break;
                int slot = PosseRules.FreeSlot(slots);
                if (slot >= 0 && g.ServerFollow(_avatar.Unit, slot))
                {
                    _riders.Add(g);
                    slots |= 1 << slot;
                    added++;
                }
            }
            // A backup that joins marks the whole escort as granted, including riders who were
            // recruited earlier.
            if (added > 0) _granted = true;
            if (Owner != null && Owner.IsValid)
                TargetCount(Owner, _riders.Count, added, NoteBackup, RiderIds());
            return added;
        }

        /// <summary>Zero once the escort is full.</summary>
        public int FreeSlots { get { return MaxRiders - _riders.Count; } }

        int[] RiderIds()
        {
            var ids = new int[_riders.Count];
            // A destroyed rider is sent as -1, which TargetCount skips.
            for (int i = 0; i < _riders.Count; i++) ids[i] = _riders[i] != null ? _riders[i].ObjectId : -1;
            return ids;
        }

        [ServerRpc]
        void CmdDisband()
        {
            // An empty escort sends nothing, so no dismissal message appears.
            if (_riders.Count == 0) return;
            ServerDisband(NoteDismissed);
        }

        [ServerRpc]
        void CmdFireAt(Vector3 point)
        {
            // Every living rider gets the same point, unchanged from the client.
            foreach (var g in _riders)
                if (g != null) g.ServerSetPosseTarget(point);
        }

        /// <summary>Releases every deputy still following this marshal, clears the escort and tells the owner.</summary>
        void ServerDisband(byte note = NoteNone)
        {
            foreach (var g in _riders)
                if (g != null && g.FollowLeader == _avatar.Unit) g.ServerReleaseFollow();
            _riders.Clear();
            _granted = false;
            if (Owner != null && Owner.IsValid)
                TargetCount(Owner, 0, 0, note, new int[0]);
        }

        void ServerPrune()
        {
            if (_riders.Count == 0) return;
            // The escort is dropped when the marshal dies or may no longer lead (a granted backup stays).
            if (!_avatar.Unit.Alive) { ServerDisband(NoteNone); return; }
            // A granted backup skips this check, so it survives the marshal losing the right to
            // lead.
            if (!_granted && Verdict() != EscortRules.Block.Ok) { ServerDisband(NoteWithdrawn); return; }
            int before = _riders.Count;
            // Drops riders that are destroyed, dead, or now following another leader.
            _riders.RemoveAll(g => g == null || !g.GetComponent<Unit>().Alive ||
                                   g.FollowLeader != _avatar.Unit);
            if (_riders.Count == 0) _granted = false;
            // The owner is updated only when the count changed, with NoteNone, so no HUD message
            // appears.
            if (_riders.Count != before && Owner != null && Owner.IsValid)
                TargetCount(Owner, _riders.Count, 0, NoteNone, RiderIds());
        }

        [TargetRpc]
        void TargetCount(NetworkConnection conn, int count, int added, byte note, int[] ids)
        {
            // The count comes straight from the server, while LocalRiders keeps only ids that
            // resolve to spawned objects on this client, so it can be shorter than the count.
            _countSeen = count;
            LocalRiders.Clear();
            if (ids != null)
                foreach (int id in ids)
                    if (id >= 0 && ClientManager.Objects.Spawned.TryGetValue(id, out var nob) &&
                        nob != null && nob.TryGetComponent<Unit>(out var u)) LocalRiders.Add(u);
            if (note == NoteBackup && added > 0)
                GameHud.Announce(Loc.F("The marshal sent you {0} gunmen – they are yours ({1} – fire there, hold {2} 3 s – send back)", added, KeyBindings.Label(GameKey.PosseFire), KeyBindings.Label(GameKey.Posse)), MessageKind.Good);
            if (note == NoteDismissed) GameHud.Announce(Loc.T("Escort dismissed – the deputies ride back to their posts"));
            if (note == NoteWithdrawn) GameHud.Announce(Loc.T("The marshal withdrew the escort – the deputies ride back"), MessageKind.Info);
            // The remaining messages apply only to a recruit request, and are checked in order:
            // some joined, none at all, full, or no more free.
            if (note != NoteRecruit) return;
            if (added > 0)
                GameHud.Announce(Loc.F("Escort: {0} deputies ride with you ({1} – fire there, hold {2} 3 s – dismiss)", count, KeyBindings.Label(GameKey.PosseFire), KeyBindings.Label(GameKey.Posse)));
            else if (count == 0) GameHud.Announce(Loc.T("No free deputies nearby"));
            else if (count >= MaxRiders) GameHud.Announce(Loc.F("Escort is full ({0}/{1})", count, MaxRiders));
            else GameHud.Announce(Loc.T("No more free deputies nearby"));
        }

        /// <summary>
        /// Clears every static value shared by all instances, including the rider list.
        /// </summary>
        internal static void ResetStatics() { LocalCount = 0; LocalCanRecruit = false; LocalHoldProgress = 0f; LocalAllowed = false; LocalRiders.Clear(); }
    }
}
