using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// An AI marshal. It rides on the King prefab and does nothing until the server seats it on
    /// an empty throne (GameServer.SpawnAiKing). Then, on the server, KingTactics moves the army
    /// and KingPlanner's decisions are carried out through the same server paths a human
    /// marshal's commands end in, with no owner to toast.
    /// </summary>
    public class KingAI : MonoBehaviour
    {
        // Per team: men the planner sent on a job of their own (a point, a claim, a raid, a
        // wave); the tactics leave them be until the duty runs out.
        private static readonly List<GuardAI>[] _onJob = { new List<GuardAI>(), new List<GuardAI>() };

        private PlayerAvatar _avatar;
        private KingCommand _king;
        private AiPlan _plan;
        private bool _active;
        private float _thinkAt;

        /// <summary>
        /// The job lists are static and outlive a match; they must be cleared between matches.
        /// </summary>
        internal static void ResetStatics()
        {
            _onJob[0].Clear();
            _onJob[1].Clear();
        }

        private static int Ti(Team t) => t == Team.Blue ? 1 : 0;

        private void Awake()
        {
            _avatar = GetComponent<PlayerAvatar>();
            _king = GetComponent<KingCommand>();
        }

        /// <summary>Server: this king is the AI's from now on.</summary>
        public void ServerActivate()
        {
            _active = true;
            _plan = AiStrategy.Plan(GameServer.Difficulty);
            // The first decision comes one full ThinkSeconds after the seat is taken.
            _thinkAt = Time.time + _plan.ThinkSeconds;
            // The charter comes with the seat; a side that already has one keeps it.
            MatchState.Instance.ServerChooseDoctrine(_avatar.Team, DoctrineRules.ChooseForAi(GameServer.Difficulty, Random.Range(0, int.MaxValue)));
        }

        private void Update()
        {
            if (!_active || _avatar == null || _avatar.Unit == null || !_avatar.Unit.Alive) return;
            MatchState ms = MatchState.Instance;
            GameServer server = GameServer.Instance;
            // Nothing runs after a winner is set or while the draft counts down.
            if (ms == null || server == null || ms.Winner != Team.None || ms.DraftSeconds > 0) return;

            Team team = _avatar.Team;
            if (_plan.Tactics)
            {
                // Tactics run every frame ahead of the think timer, so movement goes on between
                // decisions.
                KingTactics.Of(team).Tick(team, _plan, OnJob(team)); // paces itself
            }
            if (Time.time < _thinkAt) return;
            // Floored at 0.25 s: with ThinkSeconds 0 there are still at most four decisions a
            // second.
            _thinkAt = Time.time + Mathf.Max(0.25f, _plan.ThinkSeconds);
            Carry(team, KingPlanner.Decide(team, ms, ms.TreasurySnapshot(team), ms.MatchSeconds, _plan), ms, server);
        }

        private void Carry(Team team, KingAction action, MatchState ms, GameServer server)
        {
            switch (action.Type)
            {
                case KingAction.Kind.ToggleGate:
                case KingAction.Kind.RebuildGate:
                {
                    Gate gate = Gate.ForTeam(team);
                    if (gate != null) gate.ServerSetClosed(!gate.Closed);
                    else if (server.ServerRebuildGate(team) == GameServer.GateRebuildResult.Ok)
                    {
                        MatchJournal.Note(team, "rebuilds the gate");
                    }
                    break;
                }
                case KingAction.Kind.Unlock:
                    // Only the medkit is unlocked here, and only once the era allows it and the
                    // treasury pays.
                    if (action.Weapon == WeaponKind.Medkit && !ms.MedkitUnlocked(team)
                        && ms.EraOf(team) >= MedkitRules.RequiredEra && ms.ServerTryUnlockMedkit(team))
                    {
                        ms.ServerAnnounceUnlock(team, WeaponKind.Medkit);
                    }
                    break;
                case KingAction.Kind.SendGuards:
                case KingAction.Kind.RecallGuards:
                case KingAction.Kind.HoldLode:
                case KingAction.Kind.AttackWave:
                case KingAction.Kind.Raid:
                case KingAction.Kind.StakeClaim:
                case KingAction.Kind.TakePoint:
                {
                    // PickGunmen has already put the chosen men on duty and on the job list before
                    // any order reaches them.
                    List<GuardAI> men = PickGunmen(team, in action, out OrderKind order);
                    if (men.Count == 0) break;
                    // Orders are taken before ServerApplyOrder, so the new order is not mixed with
                    // the old plan.
                    foreach (GuardAI g in men) g.ServerTakeOrders(_king); // a fresh order drops the old plan
                    // Only SendGuards chases a unit; every other action goes to action.Point.
                    Unit target = action.Type == KingAction.Kind.SendGuards ? action.Target : null;
                    GameServer.ServerApplyOrder(team, order, target != null ? target.transform.position : action.Point,
                        target, men, out _);
                    break;
                }
                case KingAction.Kind.Stagecoach:
                    server.ServerSendStagecoach(team);
                    break;
                case KingAction.Kind.Research:
                    if (server.ServerOrderTech(team, action.Tech) == Research.OrderVerdict.Ok)
                    {
                        MatchJournal.Note(team, $"orders research {action.Tech}");
                    }
                    break;
                case KingAction.Kind.Upgrade:
                    server.ServerTryUpgradeEra(team);
                    break;
                case KingAction.Kind.HireGuard:
                    server.ServerHire(team, action.Recruit);
                    break;
                case KingAction.Kind.HireHealer:
                    server.ServerHireHealer(team);
                    break;
                case KingAction.Kind.Build:
                    if (server.ServerTryBuild(team, action.Building, action.Point, action.Yaw) != GameServer.BuildResult.Ok)
                    {
                        // Only failures are reported; a successful build needs no note.
                        KingPlanner.NoteBuildFailed(team, action.Building); // the spot is not asked for again at once
                    }
                    break;
                case KingAction.Kind.Sell:
                    ms.ServerSell(team, action.Good, out _);
                    break;
            }
        }

        // The job list without the men whose duty has run out or who have fallen.
        private static List<GuardAI> OnJob(Team team)
        {
            List<GuardAI> list = _onJob[Ti(team)];
            // Drops destroyed men, the fallen and those whose duty has expired. The stored list is
            // changed in place and returned.
            list.RemoveAll(g => g == null || UnitOf(g) == null || !UnitOf(g).Alive || !KingPlanner.OnDuty(UnitOf(g)));
            return list;
        }

        /// <summary>A side's hired gunmen, militia and escorts aside (an escort is its gunslinger's);
        /// free only: none in a tower and none already on an attack-move.</summary>
        public static List<GuardAI> Gunmen(Team team, bool freeOnly)
        {
            var men = new List<GuardAI>();
            foreach (Unit u in Unit.All)
            {
                // Militia never count as gunmen; only living guards of this team do.
                if (u == null || !u.Alive || u.Team != team || u.Kind != UnitKind.Guard || u.Militia) continue;
                GuardAI g = u.GetComponent<GuardAI>();
                // Men in a posse belong to their gunslinger and are never picked.
                if (g == null || g.InPosse) continue;
                // With freeOnly, garrisoned men and men already on an attack-move are left out.
                if (freeOnly && (g.Garrisoned || g.AttackMoving)) continue;
                men.Add(g);
            }
            return men;
        }

        /// <summary>Who carries out one of the planner's army actions, and with which order. The men
        /// sent to a place are put on duty there, so a recall does not fetch them back.</summary>
        public static List<GuardAI> PickGunmen(Team team, in KingAction action, out OrderKind order)
        {
            // AttackMove is the order for every kind that does not set its own below.
            order = OrderKind.AttackMove;
            List<GuardAI> men = Gunmen(team, true);
            GameMap map = GameMap.Instance;
            // Without a map or a throne there is no home to measure from, so nobody is sent.
            if (map == null || map.Throne(team) == null)
            {
                men.Clear();
                return men;
            }
            Vector3 home = map.Throne(team).position;
            // The plan is read fresh from the difficulty, not from the calling KingAI's own _plan.
            AiPlan plan = AiStrategy.Plan(GameServer.Difficulty);
            Vector3 goal = action.Point;
            int squad;
            switch (action.Type)
            {
                case KingAction.Kind.SendGuards:
                    // Defence: everyone not away on a job goes for the raider.
                    order = OrderKind.Attack;
                    // A defence call without a target sends nobody.
                    if (action.Target == null) { men.Clear(); return men; }
                    // Men already on a job keep it; the defence does not draw them off.
                    men.RemoveAll(g => KingPlanner.OnDuty(UnitOf(g)));
                    return men;
                case KingAction.Kind.RecallGuards:
                    // The strays, as the planner counts them.
                    order = OrderKind.Return;
                    // Strays are free men off duty who stand farther than RecallDistance from the
                    // throne, measured flat.
                    men.RemoveAll(g => KingPlanner.OnDuty(UnitOf(g)) || Flat(g.transform.position - home) <= KingPlanner.RecallDistance);
                    return men;
                case KingAction.Kind.AttackWave:
                    // The men at home march together.
                    men.RemoveAll(g => Flat(g.transform.position - home) > KingPlanner.HomeRadius);
                    // WaveSize 0 means every man at home marches.
                    squad = plan.WaveSize > 0 ? plan.WaveSize : men.Count;
                    // The wave time is noted even when no man is at home to march.
                    KingPlanner.NoteWave(team, Time.time);
                    break;
                case KingAction.Kind.HoldLode:
                    men.RemoveAll(g => KingPlanner.OnDuty(UnitOf(g)));
                    // Holding the lode takes every free man who is not on duty.
                    squad = men.Count;
                    break;
                case KingAction.Kind.Raid:
                    men.RemoveAll(g => KingPlanner.OnDuty(UnitOf(g)));
                    squad = AiPlan.RaidSize;
                    break;
                case KingAction.Kind.StakeClaim:
                    men.RemoveAll(g => KingPlanner.OnDuty(UnitOf(g)));
                    squad = KingPlanner.ClaimArmy;
                    break;
                case KingAction.Kind.TakePoint:
                    men.RemoveAll(g => KingPlanner.OnDuty(UnitOf(g)));
                    squad = plan.TakeSquad;
                    break;
                default:
                    men.Clear();
                    return men;
            }

            // The nearest ones go.
            men.Sort((a, b) => Flat(a.transform.position - goal).CompareTo(Flat(b.transform.position - goal)));
            // With squad 3 and 7 candidates, the 3 nearest stay. A squad of 0 sends nobody.
            if (men.Count > squad) men.RemoveRange(squad, men.Count - squad);
            List<GuardAI> onJob = _onJob[Ti(team)];
            foreach (GuardAI g in men)
            {
                // Each chosen man is put on duty at the goal, which keeps a later recall from
                // fetching him back.
                KingPlanner.NoteDuty(UnitOf(g), goal);
                // Contains keeps a man from being listed twice when he is sent again.
                if (!onJob.Contains(g)) onJob.Add(g);
            }
            return men;
        }

        private static Unit UnitOf(GuardAI g) => g.GetComponent<Unit>();

        /// <summary>
        /// Horizontal distance only; the y component is dropped.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }
    }
}
