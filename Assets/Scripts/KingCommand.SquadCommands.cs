/*
 * Turns the king's player input into server actions and sends feedback back to the clients. Each
 * public Request method sends a ServerRpc, but only from the owner. The server checks that the
 * king is alive and, for most orders, not descended. It then acts itself or through GameServer,
 * and answers with TargetRpcs (toasts, pings, markers) or an ObserversRpc that each peer filters
 * for itself. Shelter rests on _shelter: -1 means outside, any other value is a building's
 * ObjectId. Sheltered, ShelterUnit and UpdateShelter all read that value, and the server's enter
 * and leave methods are what write it.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    // The king's server commands: shelter, squad orders, escorts, squad calls, wall lines,
    // abilities, supply crates and request approvals.
    public partial class KingCommand : NetworkBehaviour
    {
        // ---------------- Shelter ----------------

        [ServerRpc]
        void CmdShelter(int buildingId)
        {
            // a negative id leaves whatever shelter he is in
            if (buildingId < 0)
            {
                ServerLeaveShelter();
                return;
            }
            // Scans Unit.All for a matching ObjectId; an id that matches no unit does nothing, so
            // the king stays where he is.
            foreach (Unit u in Unit.All)
            {
                if (u != null && u.ObjectId == buildingId)
                {
                    ServerEnterShelter(u);
                    return;
                }
            }
        }

        /// <summary>True while he hides in one of his buildings.</summary>
        public bool Sheltered => _shelter.Value >= 0;

        /// <summary>The building he hides in, or null.</summary>
        public Unit ShelterUnit => Sheltered ? ServerFindUnit(_shelter.Value) : null;

        /// <summary>Into that building, or out again with null.</summary>
        public void RequestShelter(Unit building)
        {
            // A null building is sent as -1, which CmdShelter treats as leaving; on a non-owner
            // the call does nothing.
            if (IsOwner) CmdShelter(building != null ? building.ObjectId : -1);
        }

        /// <summary>The nearest of the team's finished buildings a man can hide in, within reach.</summary>
        public static Unit FindShelter(Vector3 at, Team team, float reach)
        {
            Unit best = null;
            // Starting from reach means only buildings within reach count; a tie keeps the one
            // found first. With reach 5 and buildings at 3 and 4, the one at 3 wins.
            float bestDistance = reach;
            foreach (Structure s in Structure.All)
            {
                if (s == null || !MarshalShelterRules.IsShelter(s.Type) || s.Unit == null || !s.Unit.Alive || s.Team != team) continue;
                var site = s.GetComponent<Construction>();
                // A structure without a Construction component counts as finished; an unfinished
                // site is skipped.
                if (site != null && !site.Finished) continue;
                float d = DistanceToBuilding(s.Unit, at);
                if (d > bestDistance) continue;
                bestDistance = d;
                best = s.Unit;
            }
            return best;
        }

        /// <summary>How far a point stands from a building's walls across the ground; 0 inside.</summary>
        public static float DistanceToBuilding(Unit building, Vector3 from)
        {
            // MaxValue makes any reach test fail for a missing building.
            if (building == null) return float.MaxValue;
            var s = building.GetComponent<Structure>();
            // Without a Structure the half size is zero, so the distance is measured to the
            // building's pivot.
            Vector3 half = s != null ? Size(s.Type) * 0.5f : Vector3.zero;
            // Rotating the offset into the building's own frame turns its footprint into an
            // axis-aligned box; height is ignored.
            Vector3 local = Quaternion.Inverse(building.transform.rotation) * (from - building.transform.position);
            float dx = Mathf.Max(0f, Mathf.Abs(local.x) - half.x);
            float dz = Mathf.Max(0f, Mathf.Abs(local.z) - half.z);
            // Distance to the box edge: with half size (2, 3) and local point (5, 1), dx = 3 and
            // dz = 0, giving 3; a point inside on both axes gives 0.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        void ServerEnterShelter(Unit building)
        {
            // Only a living king can enter, and only a living building of his own team.
            if (!_avatar.Unit.Alive || building == null || !building.Alive || building.Team != _avatar.Team) return;
            var s = building.GetComponent<Structure>();
            if (s == null || !MarshalShelterRules.IsShelter(s.Type)) return;
            // a step of slack for the way the request travels
            if (DistanceToBuilding(building, transform.position) > MarshalShelterRules.EnterReach + 1f) return;
            // Writing the id here is what makes Sheltered true and makes UpdateShelter hide the
            // body.
            _shelter.Value = building.ObjectId;
            // The toast needs a valid owner connection; the shelter is entered either way.
            if (Owner != null && Owner.IsValid) TargetToast(Owner, MarshalShelterRules.MsgHidden);
        }

        void ServerLeaveShelter()
        {
            _shelter.Value = -1;
        }

        /// <summary>Every peer hides the sheltered body; the server lets him out when his building falls.</summary>
        void UpdateShelter()
        {
            bool inside = Sheltered;
            // Renderers are gathered only once per stay. Ones already disabled are not recorded,
            // so leaving will not switch on renderers that were off before.
            if (inside && _hiddenRenderers.Count == 0)
            {
                foreach (var r in GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) continue;
                    r.enabled = false;
                    _hiddenRenderers.Add(r);
                }
            }
            else if (!inside && _hiddenRenderers.Count > 0)
            {
                // Skips renderers destroyed while he was inside.
                foreach (var r in _hiddenRenderers)
                    if (r != null) r.enabled = true;
                _hiddenRenderers.Clear();
            }
            // Only the server evicts the king; other peers follow once _shelter changes.
            if (inside && IsServerInitialized)
            {
                var home = ShelterUnit;
                // A null home also covers an id that ServerFindUnit no longer finds.
                if (home == null || !home.Alive || !_avatar.Unit.Alive) ServerLeaveShelter();
            }
        }

        // ---------------- Squads ----------------

        /// <summary>The army overview's order for a squad: a mark on the map.</summary>
        public void RequestSquadOrder(int squad, MarkerKind kind, Vector3 point)
        {
            // The int squad is cast to a byte; the server still checks it with SquadRules.IsSquad
            // and rejects any kind above 2.
            if (IsOwner) CmdSquadOrder((byte)squad, (byte)kind, point);
        }

        public void RequestEscort(int squad, bool on)
        {
            if (IsOwner) CmdEscort((byte)squad, on);
        }

        public void RequestAnswerSquadCall(int squad, bool yes)
        {
            if (IsOwner) CmdAnswerSquadCall((byte)squad, yes);
        }

        /// <summary>A squad leader calls the marshal. With nobody at his screen the call is
        /// granted, as GameServer grants it when there is no marshal.</summary>
        public void ServerTellSquadCall(int squad, SquadCallKind kind, string leader, Vector3 at)
        {
            // With an owner at his screen the choice goes to him; otherwise the call is granted on
            // the spot for his team.
            if (Owner != null && Owner.IsValid) TargetSquadCall(Owner, (byte)squad, (byte)kind, leader, at);
            else if (GameServer.Instance != null) GameServer.Instance.ServerAnswerSquadCall(_avatar.Team, squad, true);
        }

        /// <summary>Clears what a scene would otherwise carry over.</summary>
        internal static void ResetSquadStatics()
        {
            // Static state would otherwise outlive a scene load.
            LocalOverviewHeld = false;
        }

        [ServerRpc]
        void CmdSquadOrder(byte squad, byte kind, Vector3 point)
        {
            // Squads listen only to a living king in the sky.
            if (_descended.Value || !_avatar.Unit.Alive ||
                !SquadRules.IsSquad(squad) || kind > 2) return;
            // Orders closer together than half a second are dropped.
            if (Time.time - _lastSquadOrderAt < 0.5f) return;
            // The timestamp is set only after the checks pass, so rejected orders do not reset the
            // wait. An order refused for an empty squad still counts. Example: an order at 10.0 s,
            // one at 10.3 s is dropped, one at 10.6 s goes through.
            _lastSquadOrderAt = Time.time;
            var team = _avatar.Team;
            if (PlayerAvatar.SquadSize(team, squad) == 0)
            {
                // kind fills no slot here, because the key uses only {0}.
                TargetSquadToast(Owner, "Squad {0} has nobody in it", squad, kind);
                return;
            }
            // Order of steps: record the placement, tell the squad's clients, confirm to the king,
            // then let GameServer turn the mark into an order.
            if (GameServer.Instance != null) GameServer.Instance.Orders.Placed(team, point.x, point.z, Time.time);
            RpcSquadOrder((byte)team, squad, kind, point);
            TargetSquadToast(Owner, "Order for squad {0}: {1}", squad, kind);
            if (GameServer.Instance != null) GameServer.Instance.ServerOrderFromMark(team, (MarkerKind)kind, point);
        }

        /// <summary>
        /// With BufferLast off, players who join later do not receive the last order.
        /// </summary>
        [ObserversRpc(BufferLast = false)]
        void RpcSquadOrder(byte team, byte squad, byte kind, Vector3 point)
        {
            var me = PlayerAvatar.Local;
            // The RPC reaches every observer; only the local player in the named team and squad
            // reacts.
            if (me == null || (byte)me.Team != team || me.Squad != squad) return;
            var marker = (MarkerKind)kind;
            MarkerView.Receive((Team)team, marker, point);
            GameHud.Announce(Loc.F("Marshal to squad {0}: {1}", Loc.T(SquadRules.NameOf(squad)), Loc.T(MarkerView.KindText(marker))), point: point);
            Sfx.PlayUi(Sfx.Bell, 0.3f);
        }

        [TargetRpc]
        void TargetSquadToast(NetworkConnection conn, string key, byte squad, byte kind)
        {
            ShowToast(Loc.F(key, Loc.T(SquadRules.NameOf(squad)), Loc.T(MarkerView.KindText((MarkerKind)kind))));
        }

        // ---------------- Escorts for the king ----------------

        [ServerRpc]
        void CmdEscort(byte squad, bool on)
        {
            var g = GameServer.Instance;
            // Unlike squad orders, escorts can be set while descended.
            if (g == null || !SquadRules.IsSquad(squad) || !_avatar.Unit.Alive) return;
            g.ServerSetEscort(_avatar.Team, squad, on, true);
            TargetEscortToast(Owner, squad, on);
        }

        [TargetRpc]
        void TargetEscortToast(NetworkConnection conn, byte squad, bool on)
        {
            ShowToast(Loc.F(on ? "Squad {0} may take an escort" : "Escort withdrawn from squad {0}", Loc.T(SquadRules.NameOf(squad))));
        }

        // ---------------- Squad wish: he was asked ----------------

        [TargetRpc]
        void TargetSquadCall(NetworkConnection conn, byte squad, byte kind, string leader, Vector3 at)
        {
            var k = (SquadCallKind)kind;
            ArmyOverview.ReceiveCall(squad, k, at);
            GameHud.Announce(Loc.F(SquadCallRules.MsgToMarshal(k), Loc.T(SquadRules.NameOf(squad)), leader), point: at);
            Sfx.PlayUi(Sfx.Bell, 0.35f);
            // charge = red, the rest = marshal's gold
            Color goal = k == SquadCallKind.UnderFire ? new Color(1f, 0.32f, 0.2f) : new Color(0.95f, 0.75f, 0.25f);
            Minimap.Ping(at, goal);
            // The map marker appears only while he is in the sky; the minimap ping shows either
            // way.
            if (!_descended.Value) ShowOrderMarker(at, goal);
        }

        [ServerRpc]
        void CmdAnswerSquadCall(byte squad, bool yes)
        {
            var g = GameServer.Instance;
            // Answers need neither a living nor an airborne king.
            if (g == null || !SquadRules.IsSquad(squad)) return;
            g.ServerAnswerSquadCall(_avatar.Team, squad, yes);
        }
        
        // ---------------- Build-as-you-walk: the king's wall outlines ----------------

        [ServerRpc]
        void CmdBuildWallLine(BuildingType type, Vector3 from, float yaw, byte count)
        {
            // Wall lines are planned only from the sky.
            if (_descended.Value || !_avatar.Unit.Alive || !Influence.IsDragWall(type)) return;
            // A line holds 1 to 60 segments.
            if (count < 1 || count > 60) return;
            if (!KingPlanner.HasPrefab(type))
            {
                TargetToast(Owner, "{0} is not available yet", NameOf(type), "");
                return;
            }
            // BuildLineRoutine runs as a coroutine, so the RPC returns before the line is laid
            // out.
            StartCoroutine(BuildLineRoutine(type, from, yaw, count));
        }

        [ServerRpc]
        void CmdAbility(byte ability, Vector3 at)
        {
            var g = GameServer.Instance;
            // Values 0 to 2 are the only ones cast to MarshalAbility.
            if (g == null || _descended.Value || !_avatar.Unit.Alive || ability >= 3) return;
            var which = (MarshalAbility)ability;
            var blocked = g.ServerUseAbility(_avatar, which, at);
            // A used ability is noted in the journal; a blocked one only sends the king a toast.
            if (blocked == AbilityRules.Block.Ok)
                MatchJournal.Note(_avatar.Team, $"uses {which} at {MatchJournal.At(at)}");
            else
            {
                var state = MatchState.Instance;
                // The message says what is in the way, not just that something is.
                var key = AbilityRules.MessageKey(blocked);
                // Cooldown fills in AbilityLeft, or 0 without a MatchState; NoResources fills in
                // the cost text; other blocks fill in nothing.
                var arg = blocked == AbilityRules.Block.Cooldown ? (state != null ? state.AbilityLeft(_avatar.Team, which) : 0).ToString()
                        : blocked == AbilityRules.Block.NoResources ? GameHud.CostText(AbilityRules.CostOf(which))
                        : "";
                // The crate toast carries ability messages too, since it takes a key and one
                // argument.
                TargetCrateToast(Owner, key, arg);
            }
        }

        // ---------------- Supply crates ----------------

        [ServerRpc]
        void CmdDropCrate(Vector3 at)
        {
            var g = GameServer.Instance;
            if (g == null || _descended.Value || !_avatar.Unit.Alive) return;
            // The note is written before the drop result is known, so refused drops are logged
            // too.
            MatchJournal.Note(_avatar.Team, "drops a supply crate at " + MatchJournal.At(at));
            ServerAnswerCrate(g.ServerDropCrate(_avatar.Team, at));
        }
        
        // ---------------- Approving requests ----------------

        [ServerRpc]
        void CmdApproveRequest()
        {
            var g = GameServer.Instance;
            if (g == null || _descended.Value || !_avatar.Unit.Alive) return;
            var msg = g.ServerApproveNext(_avatar.Team, out var who, out var what);
            // An empty message means nothing was approved, and no toast is sent.
            if (msg.Length > 0) TargetToast(Owner, msg, who, what);
        }
        
        [TargetRpc]
        void TargetCrateToast(NetworkConnection conn, string key, string arg)
        {
            // Sets the toast text directly, shown for 2.5 seconds.
            _toast = Loc.F(key, arg);
            _toastUntil = Time.time + 2.5f;
        }

        [TargetRpc]
        void TargetRequest(NetworkConnection conn, string who, Vector3 at, byte kind)
        {
            // The message's second fill is the literal "Enter".
            GameHud.Announce(Loc.F(RequestWheelRules.MsgToMarshal((RequestKind)kind), who, "Enter"), point: at);
            Sfx.PlayUi(Sfx.Bell, 0.3f);
            var goal = RequestColor((RequestKind)kind);
            Minimap.Ping(at, goal);
            if  (!_descended.Value) ShowOrderMarker(at, goal);
        }
    }
}
