/*
 * Server-side handlers for a king player's orders, queued steps, garrisoning, demolition,
 * production, research and rally points, plus an observer RPC that shows map markers. Each command
 * returns early once the king has descended or the king's avatar is dead, and checks each unit id
 * against the spawned objects and IsCommandable before acting on it. CmdOrder and CmdQueueOrder
 * dispatch by the first component found on each unit (cannon, caravan or healer) and collect
 * guards so they can be handled as a group. CmdQueueOrder uses the shared _qGuards list as scratch
 * space and empties it both before and after use. Messages reach the ordering player through
 * TargetToast or ToastCost.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Serializing;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    public partial class KingCommand : NetworkBehaviour
    {
        // -- Marker -------------------------------------------------------------------------------

        [ObserversRpc(ExcludeOwner = false)]
        void RpcMarker(byte team, byte kind, Vector3 point)
        {
            // The bytes are cast back to enums here, and the call runs on every observer, the
            // owner included, because ExcludeOwner is false.
            MarkerView.Receive((Team)team, (MarkerKind)kind, point);
        }

        // -- Commands (client -> server) ------------------------------------------------------------

        /// <summary>Give an order to a claimed selection. <paramref name="targetId"/> is -1 for ground.</summary>
        [ServerRpc]
        void CmdOrder(int[] unitIds, byte kind, Vector3 point, int targetId)
        {
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null) return;

            Team king = _avatar.Team;
            var orderKind = (OrderKind)kind;
            var objects = ServerManager.Objects.Spawned;
            var guards = new List<GuardAI>();

            Unit target = null;
            // A targetId of -1, an unknown id or a destroyed object leaves target null, so every
            // branch below falls back to the ground point.
            if (targetId >= 0 && objects.TryGetValue(targetId, out var targetObj) && targetObj != null)
                target = targetObj.GetComponent<Unit>();

            // At most 48 ids are read: with 60 ids, only indices 0 to 47 are processed and the
            // rest are ignored.
            int count = Mathf.Min(unitIds.Length, 48);
            for (int i = 0; i < count; i++)
            {
                if (!objects.TryGetValue(unitIds[i], out var obj) || obj == null) continue;
                if (!IsCommandable(obj.GetComponent<Unit>(), king)) continue;
                ServerTakeOrders(obj);

                // Checks run in the order cannon, caravan, healer, guard, and each branch ends
                // with continue, so a unit is handled only by the first component it has.
                var cannon = obj.GetComponent<Cannon>();
                if (cannon != null)
                {
                    // Cannons ignore Return. They attack only a hostile target; a friendly or
                    // missing target sends them to the ground point, not to the target's position.
                    if (orderKind != OrderKind.Return)
                    {
                        if (target != null && Factions.AreHostile(king, target.Team))
                            cannon.ServerAttack(target);
                        else
                            cannon.ServerMoveTo(point);
                    }
                    continue;
                }

                var caravan = obj.GetComponent<Caravan>();
                if (caravan != null)
                {
                    if (orderKind != OrderKind.Return)
                        caravan.ServerMoveTo(target != null ? target.transform.position : point);
                    continue;
                }

                var healer = obj.GetComponent<HealerAI>();
                if (healer != null)
                {
                    if (orderKind == OrderKind.Return) healer.ServerReturnHome();
                    else healer.ServerOrderMove(target != null ? target.transform.position : point);
                    continue;
                }

                var guard = obj.GetComponent<GuardAI>();
                if (guard != null) guards.Add(guard);
            }

            // Guards are passed as one list so GameServer applies the order to them together; a
            // non-null log is the message sent back to the player.
            GameServer.ServerApplyOrder(king, orderKind, point, target, guards, out var log);
            if (log != null) TargetToast(Owner, log);
        }

        /// <summary>Add a step to the end of each selected unit's standing orders.</summary>
        [ServerRpc]
        void CmdQueueOrder(int[] unitIds, byte kind, Vector3 point, int target)
        {
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null) return;
            // The kind is validated before it is cast to StepKind.
            if (!OrderQueueRules.IsValid(kind)) return;

            Team king = _avatar.Team;
            var step = (StepKind)kind;

            // For Hold, target is a town index rather than an object id, so no unit lookup is
            // done.
            Unit unit = step == StepKind.Hold ? null : ServerFindUnit(target);
            var tower = unit != null ? unit.GetComponent<Structure>() : null;
            switch (step)
            {
                case StepKind.Attack:
                    // An attack step needs a living hostile unit, and the client's point is
                    // replaced with that unit's position.
                    if (unit == null || !unit.Alive || !Factions.AreHostile(king, unit.Team)) return;
                    point = unit.transform.position;
                    break;
                case StepKind.Tower:
                    // A tower step needs a living structure of the king's own team whose type has
                    // a garrison capacity above zero.
                    if (tower == null || !unit.Alive || unit.Team != king
                        || Garrison.Capacity(tower.Type) <= 0) return;
                    point = unit.transform.position;
                    break;
                case StepKind.Hold:
                    var town = TownHold.ByIndex(target);
                    if (town == null) return;
                    // Hold steps aim at seat 0 of the chosen town.
                    point = town.Seat(0);
                    break;
                case StepKind.Work:
                case StepKind.Repair:
                    // Work and Repair cannot be queued through this command and return before any
                    // unit is touched.
                    return;
            }

            var objects = ServerManager.Objects.Spawned;
            // _qGuards is a field, so it is cleared before filling and again after the steps are
            // queued. This keeps guards from one call out of the next.
            _qGuards.Clear();
            int full = 0;
            int afterJob = 0;

            int count = Mathf.Min(unitIds.Length, 48);
            for (int i = 0; i < count; i++)
            {
                if (!objects.TryGetValue(unitIds[i], out var obj) || obj == null) continue;
                if (!IsCommandable(obj.GetComponent<Unit>(), king)) continue;

                // Cannons get no queued step: an Attack or Move-type step is carried out at once,
                // and any other step is skipped.
                var cannon = obj.GetComponent<Cannon>();
                if (cannon != null)
                {
                    if (step == StepKind.Attack && unit != null) cannon.ServerAttack(unit);
                    else if (step == StepKind.Move || step == StepKind.AttackMove) cannon.ServerMoveTo(point);
                    continue;
                }

                var healer = obj.GetComponent<HealerAI>();
                if (healer != null)
                {
                    if (step != StepKind.Move && step != StepKind.AttackMove && step != StepKind.Attack)
                        continue;
                    // Healers take only a plain Move to the point, with target -1, even when the
                    // step is Attack or AttackMove. Tally updates the full and afterJob counters
                    // from the queue result.
                    Tally(healer.ServerQueue(
                        new OrderStep(StepKind.Move, point.x, point.y, point.z, -1), this), ref full, ref afterJob);
                    continue;
                }

                var caravan = obj.GetComponent<Caravan>();
                if (caravan != null)
                {
                    if (step != StepKind.Move && step != StepKind.AttackMove && step != StepKind.Attack)
                        continue;
                    Tally(caravan.ServerQueue(
                        new OrderStep(StepKind.Move, point.x, point.y, point.z, -1), this), ref full, ref afterJob);
                    continue;
                }

                var guard = obj.GetComponent<GuardAI>();
                // The Contains check keeps a guard listed twice in unitIds from being queued
                // twice.
                if (guard != null && !_qGuards.Contains(guard)) _qGuards.Add(guard);
            }

            switch (step)
            {
                case StepKind.Move:
                case StepKind.AttackMove:
                    // Move and AttackMove go through the formation helper, which gets the same
                    // counters by reference.
                    QueueGuardFormation(step, point, ref full, ref afterJob);
                    break;
                case StepKind.Attack:
                    // Attack steps keep the target id, so each guard's queue still refers to the
                    // attacked unit.
                    foreach (var guard in _qGuards)
                        Tally(guard.ServerQueue(
                            new OrderStep(StepKind.Attack, point.x, point.y, point.z, target), this), ref full, ref afterJob);
                    break;
                case StepKind.Return:
                    foreach (var guard in _qGuards)
                    {
                        // Return ignores the point and sends each guard to its own HomePost.
                        Vector3 home = guard.HomePost;
                        Tally(guard.ServerQueue(
                            new OrderStep(StepKind.Return, home.x, home.y, home.z, -1), this), ref full, ref afterJob);
                    }
                    break;
                case StepKind.Tower:
                case StepKind.Hold:
                    // Tower and Hold pass target through unchanged; for Hold this is the town
                    // index, not a unit id.
                    foreach (var guard in _qGuards)
                        Tally(guard.ServerQueue(
                            new OrderStep(step, point.x, point.y, point.z, target), this), ref full, ref afterJob);
                    break;
            }
            _qGuards.Clear();

            // The full-queue message takes precedence, and the after-job message is shown only
            // when no queue was full.
            if (full > 0)
            {
                TargetToast(Owner, "The order queue is full ({0} orders)", OrderQueue.MaxLength.ToString());
                return;
            }
            if (afterJob > 0)
                TargetToast(Owner, "Work, repairs and posts end the queue – nothing can follow them");
        }

        /// <summary>Put the selected guards inside a watchtower, however far away you stand.</summary>
        [ServerRpc]
        void CmdGarrison(int[] unitIds, Unit tower)
        {
            // Garrisoning has no distance check between the king and the tower; the tower must be
            // a living structure of the king's team with capacity above zero.
            if (_descended.Value || !_avatar.Unit.Alive || unitIds == null || tower == null) return;
            var structure = tower.GetComponent<Structure>();
            if (structure == null || !tower.Alive || tower.Team != _avatar.Team
                || Garrison.Capacity(structure.Type) <= 0) return;
            var objects = ServerManager.Objects.Spawned;
            int taken = 0;
            foreach (int id in unitIds)
            {
                if (!objects.TryGetValue(id, out var obj) || obj == null) continue;
                var guard = obj.GetComponent<GuardAI>();
                if (guard == null || !IsCommandable(guard.GetComponent<Unit>(), _avatar.Team)) continue;
                guard.ServerTakeOrders(this);
                // Only guards that actually entered are counted.
                if (guard.ServerEnterTower(tower)) taken++;
            }
            // The toast appears whenever no guard entered, including when none of the ids was a
            // commandable guard.
            if (taken == 0) TargetToast(Owner, "The tower is full");
        }

        /// <summary>Tear down your own building and get part of its cost back.</summary>
        [ServerRpc]
        void CmdDemolish(Unit building)
        {
            if (_descended.Value || !_avatar.Unit.Alive || building == null) return;

            var structure = building.GetComponent<Structure>();
            if (structure == null) return;

            // danger is the distance to the nearest hostile within 15 units, or float.MaxValue
            // when there is none. For example, a hostile 9 units away gives danger 9.
            var hostile = Unit.FindNearestHostile(building.transform.position, _avatar.Team, 15f, false);
            float danger = hostile != null
                ? Vector3.Distance(hostile.transform.position, building.transform.position)
                : float.MaxValue;

            var verdict = Demolish.Check(building.Team, _avatar.Team, false, building.Health, danger);
            if (verdict != DemolishResult.Ok)
            {
                TargetToast(Owner, Demolish.MessageKey(verdict));
                return;
            }

            // The refund is read before the building is damaged, because it depends on the current
            // health relative to MaxHealth.
            var refund = Demolish.Refund(structure.Type, building.Health, building.MaxHealth);
            var match = MatchState.Instance;
            match.ServerAdd(_avatar.Team, ResourceType.Wood,  refund.Wood);
            match.ServerAdd(_avatar.Team, ResourceType.Stone, refund.Stone);
            match.ServerAdd(_avatar.Team, ResourceType.Gold,  refund.Gold);

            // Dealing Health + 1 damage (121 for a building at 120) destroys the building after
            // the resources are credited.
            building.ServerEnvironmentDamage(building.Health + 1);

            ToastCost("Building demolished – refunded {0}", refund);
        }

        // -- Production and research --------------------------------------------------------------

        /// <summary>Cancel the last item queued in one production slot.</summary>
        [ServerRpc]
        void CmdCancelProduction(byte slot)
        {
            // Slot values 0 to 4 are accepted; anything from 5 up is dropped before the cast to
            // TrainerSlot.
            if (_descended.Value || !_avatar.Unit.Alive || slot >= 5) return;
            GameServer.Instance.ServerCancelLast(_avatar.Team, (TrainerSlot)slot);
        }

        [ServerRpc]
        void CmdOrderTech(byte tech)
        {
            // The tech byte is validated before the cast is used.
            if (_descended.Value || !_avatar.Unit.Alive || !ResearchRules.IsValid((Tech)tech)) return;
            var t = (Tech)tech;

            var verdict = GameServer.Instance.ServerOrderTech(_avatar.Team, t);
            if (verdict == Research.OrderVerdict.Ok)
            {
                MatchJournal.Note(_avatar.Team, $"orders research {t}");
                return;
            }

            string key = Research.MessageKey(verdict);
            switch (verdict)
            {
                case Research.OrderVerdict.NoResources:
                    // The message shows only the shortfall between the tech's cost and the team's
                    // treasury, not the full cost.
                    var missing = Population.MissingFor(Research.CostOf(t), MatchState.Instance.TreasuryOf(_avatar.Team));
                    ToastCost(key, missing);
                    break;
                case Research.OrderVerdict.NeedsEra:
                    TargetToast(Owner, key, GameHud.EraName(Research.RequiredEra(t)));
                    break;
                case Research.OrderVerdict.TrainFull:
                    // The TrainFull message is filled with the literal 2.
                    TargetToast(Owner, key, 2.ToString());
                    break;
                default:
                    TargetToast(Owner, key);
                    break;
            }
        }

        /// <summary>Set the rally point of one production slot.</summary>
        [ServerRpc]
        void CmdSetBuildingRally(byte slot, Vector3 point)
        {
            if (_descended.Value || !_avatar.Unit.Alive || slot >= 5) return;
            // The rally point is stored per team and per slot in MatchState.
            MatchState.Instance.ServerSetRally(_avatar.Team, (TrainerSlot)slot, point);
        }
    }
}
