using FishNet;
using FishNet.Object;
using UnityEngine;
using DRAVOLIN.Core;
using GameKit.Dependencies.Utilities;
using FishNet.Broadcast;
using FishNet.Connection;

namespace DRAVOLIN
{
    public partial class KingCommand : NetworkBehaviour
    {
        // --- Unit management ---

        /// <summary>
        /// Dismisses the picked men. Each commandable one leaves its tower
        /// and takes lethal environment damage, so the ordinary death path
        /// handles the rest. The request is validated here, never taken
        /// from the client.
        /// </summary>
        [ServerRpc]
        void CmdDismiss(int[] unitIds)
        {
            // A dead or descended avatar, or a null list, ends the command without any toast.
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null) return;
            var team = _avatar.Team;
            var spawned = ServerManager.Objects.Spawned;

            int dismissed = 0;
            // At most 48 ids are read. Any ids past that are ignored without notice.
            for (int i = 0; i < unitIds.Length && i < 48; i++)
            {
                // Ids that are no longer spawned are skipped. The rest of the list still runs.
                if (!spawned.TryGetValue(unitIds[i], out var no) || no == null) continue;
                var unit = no.GetComponent<Unit>();
                if (!IsCommandable(unit, team)) continue;

                var guard = no.GetComponent<GuardAI>();
                // The guard leaves its tower first, so it is out of it before the lethal damage
                // lands.
                if (guard != null) guard.ServerLeaveTower();
                // Damage is one more than the remaining health. With Health 30, 31 damage is
                // dealt, so the normal death path runs.
                unit.ServerEnvironmentDamage(unit.Health + 1);
                dismissed++;
            }
            // When nothing was dismissed, the player gets no toast at all.
            if (dismissed > 0)
                TargetToast(Owner, "Units dismissed: {0}", dismissed.ToString(), "");
        }

        /// <summary>
        /// Orders a caravan at the core. The rule lives in GameServer – the
        /// limit, the queue and the treasury must not be decided by a client
        /// – and every refusal is answered with its own sentence.
        /// </summary>
        [ServerRpc]
        void CmdOrderCaravan()
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;

            switch (GameServer.Instance.ServerOrderCaravan(_avatar.Team))
            {
                case OutpostPlacement.Ok:
                    TargetToast(Owner, "Caravan ordered at the camp core", "", "");
                    break;
                case OutpostPlacement.NoResources:
                    // On missing resources, the toast names what is short against the camp build
                    // cost.
                    ToastMissing(OutpostRules.BuildCost, "The queue is full");
                    break;
                case OutpostPlacement.LimitReached:
                    // The 3 is a literal here. It is not read from the rule in GameServer, so the
                    // two only agree if both are changed together.
                    TargetToast(Owner, "At most {0} forward camps", 3.ToString(), "");
                    break;
                // Every other verdict, a full queue included, gets the same sentence.
                default:
                    TargetToast(Owner, "The queue is full", "", "");
                    break;
            }
        }

        /// <summary>
        /// Orders a Gatling through the sheriff's queue. The rule lives in
        /// GameServer.ServerOrderGatling; not enough room is answered with
        /// the 4-place sentence.
        /// </summary>
        [ServerRpc]
        void CmdOrderGatling()
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;

            var team = _avatar.Team;
            var order = GameServer.Instance.ServerOrderGatling(team);
            // Population is read after the refused order. A sentence could read "population
            // 18/20", where 4 more places would not fit.
            if (order == CannonOrder.PopulationFull)
                TargetToast(Owner, "Not enough room: the Gatling takes 4 places (population {0}/{1})",
                    GameServer.Instance.PopulationUsed(team).ToString(),
                    GameServer.Instance.PopulationCap(team).ToString());
            else if (order == CannonOrder.NoResources)
                ToastMissing(GatlingRules.Cost, "The sheriff's queue is full");
            else
                TargetToast(Owner, GatlingRules.MessageOf(order), "", "");
        }

        /// <summary>
        /// Orders a field gun – the same queue, the five-place answer. The
        /// rule lives in GameServer.ServerOrderCannon.
        /// </summary>
        [ServerRpc]
        void CmdOrderCannon()
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;

            var team = _avatar.Team;
            var order = GameServer.Instance.ServerOrderCannon(team);
            if (order == CannonOrder.PopulationFull)
                TargetToast(Owner, "Not enough room: the gun takes 5 places (population {0}/{1})",
                    GameServer.Instance.PopulationUsed(team).ToString(),
                    GameServer.Instance.PopulationCap(team).ToString());
            else if (order == CannonOrder.NoResources)
                ToastMissing(CannonRules.Cost, "The sheriff's queue is full");
            else
                TargetToast(Owner, CannonRules.MessageOf(order), "", "");
        }

        /// <summary>
        /// A picked caravan of our own team opens a camp. The server
        /// re-checks the whole rule; ownership is re-proved, not assumed.
        /// </summary>
        [ServerRpc]
        void CmdDeployCaravan(Unit caravan)
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;
            // The unit reference comes from the client, so its team is checked here before
            // anything is done with it.
            if (caravan == null || caravan.Team != _avatar.Team) return;

            var wagon = caravan.GetComponent<Caravan>();
            if (wagon == null) return;

            var verdict = wagon.ServerDeploy();
            // MessageOf supplies the detail, which fills the sentence's first placeholder.
            TargetToast(Owner, Caravan.MessageOf(verdict, out string detail), detail, "");
        }

        /// <summary>
        /// Chooses the team's doctrine while the avatar is alive.
        /// </summary>
        [ServerRpc]
        void CmdChooseDoctrine(byte d)
        {
            // Unlike the other commands, a descended state does not block this one. Only a live
            // avatar is needed.
            if (!_avatar.Unit.Alive) return;
            MatchState.Instance.ServerChooseDoctrine(_avatar.Team, (Doctrine)d);
        }

        /// <summary>
        /// Sends the team's telegram. The cooldown is checked again on the
        /// server, so a replayed command cannot skip it.
        /// </summary>
        [ServerRpc]
        void CmdTelegram()
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;
            var match = MatchState.Instance;
            // A positive value is the cooldown still left. That case is answered first, so a busy
            // line shows its countdown instead of the generic refusal.
            int secs = match.TelegramLeft(_avatar.Team);
            if (secs > 0)
                TargetToast(Owner, "The telegraph line is busy – ready in {0} s", secs.ToString(), "");
            else if (!match.ServerSendTelegram(_avatar.Team))
                TargetToast(Owner, "The telegram could not be sent now", "", "");
        }

        /// <summary>
        /// Sends a stagecoach. The rule lives in
        /// GameServer.ServerSendStagecoach; a refusal for missing resources
        /// names what is missing.
        /// </summary>
        [ServerRpc]
        void CmdSendStagecoach()
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;

            var verdict = GameServer.Instance.ServerSendStagecoach(_avatar.Team);
            if (verdict == GameServer.CoachVerdict.Ok)
                TargetToast(Owner, "The stagecoach is off to the station", "", "");
            else if (verdict == GameServer.CoachVerdict.NoResources)
                ToastCost("Not enough resources – missing {0}",
                    Population.MissingFor(Stagecoach.SendCost, MatchState.Instance.TreasuryOf(_avatar.Team)));
            else
                TargetToast(Owner, GameServer.CoachMessageKey(verdict), "", "");
        }

        /// <summary>
        /// Sets the stance of the picked men. Ours only, validated value
        /// only – an out-of-range byte is dropped whole. The order is
        /// written to the match journal.
        /// </summary>
        [ServerRpc]
        void CmdSetStance(int[] unitIds, byte stance)
        {
            // An invalid stance drops the whole command before any unit is touched.
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null || !StanceRules.IsValid(stance))
                return;

            var spawned = ServerManager.Objects.Spawned;
            for (int i = 0; i < unitIds.Length && i < 48; i++)
            {
                if (!spawned.TryGetValue(unitIds[i], out var no) || no == null) continue;
                var guard = no.GetComponent<GuardAI>();
                var unit = no.GetComponent<Unit>();
                // Men without a GuardAI are skipped, so they keep their stance.
                if (guard != null && IsCommandable(unit, _avatar.Team))
                    guard.ServerSetStance((Stance)stance);
            }
            // The journal counts the ids as sent, including ones that were skipped or past 48.
            MatchJournal.Order(_avatar.Team, $"sets stance {(Stance)stance} for {unitIds.Length} men");
        }

        /// <summary>
        /// Posts the wanted notice on a named man. The rule lives in
        /// MatchState – the two-notice ceiling and the target's own cost
        /// are decided there, not by the client.
        /// </summary>
        [ServerRpc]
        void CmdPostWanted(Unit target)
        {
            if (_descended.Value || !_avatar.Unit.Alive || target == null) return;

            var verdict = MatchState.Instance.ServerPostWanted(_avatar.Team, target);
            // A posted notice needs no toast.
            if (verdict == WantedBlock.Ok) return;

            var key = WantedRules.MessageKey(verdict);
            switch (verdict)
            {
                case WantedBlock.TooMany:
                    // The 2 fills the ceiling into the sentence. It is a literal, not read from
                    // MatchState.
                    TargetToast(Owner, key, 2.ToString(), "");
                    break;
                case WantedBlock.NoResources:
                    // The cost depends on the target's kind, so the missing amount is worked out
                    // per target.
                    ToastCost(key, Population.MissingFor(
                        WantedRules.CostOf(MatchState.WantedKindOf(target)),
                        MatchState.Instance.TreasuryOf(_avatar.Team)));
                    break;
                default:
                    TargetToast(Owner, key, "", "");
                    break;
            }
        }

        /// <summary>
        /// Sends the picked men into a town building, named by its index.
        /// An enemy-held or full building is refused.
        /// </summary>
        [ServerRpc]
        void CmdHold(int[] unitIds, byte holdIndex)
        {
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null) return;
            var hold = TownHold.ByIndex(holdIndex);
            if (hold == null) return;

            var team = _avatar.Team;
            // A building that cannot be entered refuses the whole command before any unit moves.
            if (!hold.State.CanEnter(team))
            {
                // A holder that is neither None nor our team means an enemy holds it. Anything
                // else is treated as full.
                TargetToast(Owner, hold.State.Holder != Team.None && hold.State.Holder != team
                    ? "The enemy holds that building" : "The building is full", "", "");
                return;
            }

            var spawned = ServerManager.Objects.Spawned;
            int sent = 0;
            for (int i = 0; i < unitIds.Length && i < 48; i++)
            {
                if (!spawned.TryGetValue(unitIds[i], out var no) || no == null) continue;
                var guard = no.GetComponent<GuardAI>();
                if (guard == null) continue;
                var unit = guard.GetComponent<Unit>();
                if (!IsCommandable(unit, team)) continue;

                // The guard is taken under our orders before it is sent in.
                guard.ServerTakeOrders(this);
                if (guard.ServerEnterHold(hold)) sent++;
            }
            // Zero sent reads as "full", even when none of the ids were commandable.
            TargetToast(Owner, sent > 0
                ? "Gunmen are on their way into the building" : "The building is full", "", "");
        }

        /// <summary>
        /// Stops the picked men where they stand: gunmen take a move order
        /// to their current place, an idle cannon and a healer likewise.
        /// </summary>
        [ServerRpc]
        void CmdStop(int[] unitIds)
        {
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null) return;

            var spawned = ServerManager.Objects.Spawned;
            for (int i = 0; i < unitIds.Length && i < 48; i++)
            {
                if (!spawned.TryGetValue(unitIds[i], out var no) || no == null) continue;
                var unit = no.GetComponent<Unit>();
                if (!IsCommandable(unit, _avatar.Team)) continue;

                var guard = no.GetComponent<GuardAI>();
                if (guard != null)
                {
                    guard.ServerTakeOrders(this);
                    // A move order to the guard's own position and facing is what stops it.
                    guard.ServerOrderMove(guard.transform.position, guard.transform.forward);
                    continue;
                }

                var cannon = no.GetComponent<Cannon>();
                // Only a travelling cannon is halted. A cannon in any other state is left as it
                // is.
                if (cannon != null && cannon.State == CannonState.Travel)
                    cannon.ServerMoveTo(cannon.transform.position);

                // There is no continue after the cannon check, so an object with both components
                // gets both stops.
                var healer = no.GetComponent<HealerAI>();
                if (healer != null)
                    healer.ServerOrderMove(healer.transform.position);
            }
        }

        // --- Markers ---------------------------------------------------------

        /// <summary>
        /// The server records the mark under the team's cap, then
        /// broadcasts it and turns it into an order.
        /// </summary>
        [ServerRpc]
        void CmdPlaceMarker(byte kind, Vector3 point)
        {
            // Only kinds 0 to 2 are accepted.
            if (_descended.Value || !_avatar.Unit.Alive || kind > 2) return;
            var team = _avatar.Team;
            // If Place refuses, for example because the team's cap is reached, nothing is
            // broadcast and no order follows.
            if (!ServerMarks.Place(team, (MarkerKind)kind, point.x, point.z, Time.time)) return;
            // Without a GameServer, the mark is still recorded and broadcast.
            if (GameServer.Instance != null)
                GameServer.Instance.Orders.Placed(team, point.x, point.z, Time.time);

            // The broadcast is sent after the mark is recorded and before it becomes an order.
            RpcMarker((byte)team, kind, point);
            if (GameServer.Instance != null)
                GameServer.Instance.ServerOrderFromMark(team, (MarkerKind)kind, point);
        }
    }
}
