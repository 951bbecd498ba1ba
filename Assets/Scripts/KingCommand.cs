/*
 * Handles the King's orders on the server and reports the outcome to the owning client as a short
 * toast. Each Cmd method is a ServerRpc that checks the King's state (alive, and usually in the
 * command view rather than descended), then asks GameServer or MatchState to act. Failure verdicts
 * become TargetToast or TargetToastCost calls, which store the text in _toast and set _toastUntil
 * 2.5 s ahead. Awake caches the avatar and motor, and subscribes to _descended before any command
 * runs. BuildLineRoutine places a row of pieces over several frames and sends one summary at the
 * end.
 */
using System.Collections;
using FishNet.Connection;
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The King's orders, requested by the owning client and decided by the server.
    /// </summary>
    public partial class KingCommand : NetworkBehaviour
    {
        // Toasts for the owner: the first argument is translated on the client; costs come in as
        // the four numbers.
        [TargetRpc]
        void TargetToast(NetworkConnection conn, string englishFormat, string arg0 = "", string arg1 = "")
        {
            // Only arg0 goes through Loc.T; arg1 is passed as is, so numbers and names already
            // formatted on the server belong there.
            _toast = Loc.F(englishFormat, Loc.T(arg0), arg1);
            // A later toast overwrites both fields. Example: a toast at Time.time 10 expires at
            // 12.5.
            _toastUntil = Time.time + 2.5f;
        }

        [TargetRpc]
        void TargetToastCost(NetworkConnection conn, string englishFormat, int wood, int silver, int gold, int food)
        {
            // The four ints are rebuilt into a Cost here so GameHud.CostText formats them on the
            // client.
            _toast = Loc.F(englishFormat, GameHud.CostText(new Cost(wood, silver, gold, food)));
            _toastUntil = Time.time + 2.5f;
        }

        void Awake()
        {
            // Cached once, because every command reads _avatar.Team and _avatar.Unit.Alive on each
            // call.
            _avatar = GetComponent<PlayerAvatar>();
            _motor = GetComponent<FpsMotor>();
            _motor.ControlActive = false;   // up in the command view; OnDescendedChanged hands the body over on Tab
            _focus = transform.position;    // the command camera opens over his own seat
            // Subscribed in Awake so the handler runs on every later change of the synced value.
            _descended.OnChange += OnDescendedChanged;
        }

        // ----- Commands ------------------------------------------------------------------

        [ServerRpc]
        void CmdUnlock(byte a)
        {
            // Orders are refused from a King who is on foot or dead; the client gets no toast.
            if (_descended.Value || !_avatar.Unit.Alive) return;
            // 200 is the only accepted value; the same number is cast to WeaponKind for the
            // announcement.
            if (a != 200) return;
            var gm = MatchState.Instance; var era = gm.EraOf(_avatar.Team);
            if (a == 200)
            {
                // An unlock that is already done returns silently, so a repeat never charges
                // twice.
                if (gm.MedkitUnlocked(_avatar.Team)) return;
                // Eras are compared by their underlying int values, so a later era must have a
                // larger value.
                if ((int)era < (int)MedkitRules.RequiredEra) { TargetToast(Owner, "Needs the {0}", GameHud.EraName(MedkitRules.RequiredEra)); return; }
                if (!gm.ServerTryUnlockMedkit(_avatar.Team)) { ToastMissing(MedkitRules.UnlockCost); return; }
                gm.ServerAnnounceUnlock(_avatar.Team, (WeaponKind)200);
                return;
            }
        }

        [ServerRpc]
        void CmdUpgradeEra()
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;
            // Success needs no toast here. Only a blocking reason is reported.
            var block = GameServer.Instance.ServerTryUpgradeEra(_avatar.Team);
            if (block == AgeBlock.Ok) return;
            var gm = MatchState.Instance;
            // Only NeedsTelegraph and NeedsRailway fill the message's placeholder; other blocks
            // pass an empty string. CeilToInt rounds part of a minute up to a whole minute.
            string left = block == AgeBlock.NeedsTelegraph ? 0.ToString()
                        : block == AgeBlock.NeedsRailway ? Mathf.CeilToInt((0f - gm.MatchSeconds) / 60f).ToString()
                        : "";
            TargetCrateToast(Owner, AgeRules.MessageKey(block), left);
        }

        [ServerRpc]
        void CmdHire(byte kind)
        {
            // The range check runs before the cast, so an out-of-range byte never becomes a
            // RecruitKind; Settler is refused outright.
            if (_descended.Value || !_avatar.Unit.Alive || kind > (byte)RecruitKind.Doctor || kind == (byte)RecruitKind.Settler) return;
            var r = (RecruitKind)kind;
            var verdict = GameServer.Instance.ServerHire(_avatar.Team, r);
            if (verdict.Reason == HireBlock.Ok) return;
            // verdict is passed by ref, so the Reason tested below is whatever it holds after this
            // call.
            string fmt = Population.MessageKey(ref verdict);
            // Each reason fills the placeholders its own way: used and cap, a fixed 5 and 5, the
            // missing cost, or nothing.
            if (verdict.Reason == HireBlock.PopulationFull)
                TargetToast(Owner, fmt, verdict.Used.ToString(), verdict.Cap.ToString());
            else if (verdict.Reason == HireBlock.QueueFull)
                TargetToast(Owner, fmt, 5.ToString(), 5.ToString());
            else if (verdict.Reason == HireBlock.NoResources)
                ToastCost(fmt, verdict.Missing);
            else
                TargetToast(Owner, fmt, "", "");
        }

        [ServerRpc]
        void CmdToggleGate()
        {
            // This is the one command allowed while descended, but only within 12 m of the gate.
            if (!_avatar.Unit.Alive) return;
            var gate = Gate.ForTeam(_avatar.Team);
            if (gate == null)
            {
                // No gate standing: the King pays to rebuild it; on foot he must be near the gateway.
                if (_descended.Value && Vector3.Distance(transform.position, GameMap.Instance.Gate(_avatar.Team).position) > 12f) return;
                // Results not listed here produce no toast.
                switch (GameServer.Instance.ServerRebuildGate(_avatar.Team))
                {
                    case GameServer.GateRebuildResult.Ok: TargetToast(Owner, "The gate was rebuilt"); break;
                    case GameServer.GateRebuildResult.EnemiesNear: TargetToast(Owner, "Enemies are too close to rebuild the gate"); break;
                    case GameServer.GateRebuildResult.NoResources: TargetToast(Owner, "Not enough resources"); break;
                }
                return;
            }
            // Example: a King on foot 15 m from the gate is ignored silently.
            if (_descended.Value && Vector3.Distance(transform.position, gate.transform.position) > 12f) return;
            gate.ServerSetClosed(!gate.Closed);
        }

        [ServerRpc]
        void CmdSetDescended(bool descend)
        {
            // The journal note is written before the change is applied, and no Alive check is made
            // here.
            MatchJournal.Note(_avatar.Team, descend ? "goes down to fight on foot (Tab)" : "back to the command view");
            ServerSetDescended(descend);
        }

        [ServerRpc]
        void CmdBuild(BuildingType type, Vector3 point, float yaw)
        {
            if (_descended.Value || !_avatar.Unit.Alive) return;
            // This is checked before ServerTryBuild, so a missing prefab gets its own message
            // instead of a build verdict.
            if (!KingPlanner.HasPrefab(type))
            {
                TargetToast(Owner, "{0} is not available yet", NameOf(type));
                return;
            }
            var verdict = GameServer.Instance.ServerTryBuild(_avatar.Team, type, point, yaw);
            // Ok, and verdicts not listed below, send nothing.
            if (verdict == GameServer.BuildResult.NoResources)
            {
                var gm = MatchState.Instance;
                // Outposts are priced by OutpostRules; other buildings by BuildCostFor for this
                // team.
                ToastMissing(type == BuildingType.Outpost ? OutpostRules.BuildCost : gm.BuildCostFor(_avatar.Team, type), "Not enough resources");
            }
            else if (type == BuildingType.Outpost && verdict == GameServer.BuildResult.LimitReached)
            {
                TargetToast(Owner, "Only one forward camp – the old one must fall first");
            }
            else if (type == BuildingType.House && verdict == GameServer.BuildResult.LimitReached)
            {
                TargetToast(Owner, "At most {0} houses – the town has no more room", 12.ToString());
            }
            else if (type == BuildingType.Outpost && verdict == GameServer.BuildResult.TooClose)
            {
                TargetToast(Owner, "A forward camp must be at least {0} m from the settlement", 45.ToString());
            }
            else if (verdict == GameServer.BuildResult.TooCloseToEnemy)
            {
                TargetToast(Owner, "Too close to the enemy settlement");
            }
            else if (verdict == GameServer.BuildResult.LimitReached)
            {
                // This is reached only for types other than Outpost and House, whose LimitReached
                // cases are caught above.
                TargetToast(Owner, "At most {0} forward camps", 3.ToString());
            }
            else if (verdict == GameServer.BuildResult.OutsideArea)
            {
                TargetToast(Owner, "Outside your area – build within the blue circles");
            }
            else if (verdict == GameServer.BuildResult.NotInThisAge)
            {
                TargetToast(Owner, "{0} needs a later age", NameOf(type));
            }
            else if (verdict == GameServer.BuildResult.Blocked)
            {
                TargetToast(Owner, "Something is in the way");
            }
            else if (verdict == GameServer.BuildResult.TooSteep)
            {
                // 0.8 × 3 = 2.4, which formats as "2.4".
                TargetToast(Owner, "Too steep here – the ground under it differs by more than {0} m", (0.8f * 3f).ToString("0.#"));
            }
        }

        class Plan { public Vector3[] Points; public byte[] Kinds; }

        // Builds a line of pieces one after the other, then tells the King how it went.
        IEnumerator BuildLineRoutine(BuildingType type, Vector3 from, float yaw, int count)
        {
            // Pieces are spaced by the footprint's x size.
            float width = Size(type).x;
            var team = _avatar.Team;
            int built = 0, outside = 0;
            bool broke = false, tooEarly = false;
            // One WaitForSeconds is reused for every pause.
            var wait = new WaitForSeconds(0.15f);
            float x = 0f, z = 0f;
            for (int i = 0; i < count; i++)
            {
                // These are re-read each step because the routine spans frames. If the match ends
                // or the King dies, it stops without a report.
                var server = GameServer.Instance;
                var gm = MatchState.Instance;
                if (server == null || gm == null || gm.Winner != default || _avatar == null || !_avatar.Unit.Alive) yield break;
                WallLineRules.Center(from.x, from.z, yaw, width, i, out x, out z);
                // y is passed as 0; only x and z come from the line layout.
                var verdict = server.ServerTryBuild(team, type, new Vector3(x, 0f, z), yaw);
                // Other verdicts, such as Blocked or TooSteep, skip that piece and carry on.
                if (verdict == GameServer.BuildResult.Ok) built++;
                else if (verdict == GameServer.BuildResult.OutsideArea) outside++;
                else if (verdict == GameServer.BuildResult.NoResources) { broke = true; break; }
                else if (verdict == GameServer.BuildResult.NotInThisAge) { tooEarly = true; break; }
                // The routine pauses only after a placed piece, and not after the last one.
                // Example: four pieces placed give three pauses, 0.45 s in all.
                if (verdict == GameServer.BuildResult.Ok && i < count - 1) yield return wait;
            }
            // A null key means there is nothing to report.
            string key = WallLineRules.MessageKey(built, count, broke, tooEarly, outside);
            // The owner may have disconnected while the routine ran.
            if (key == null || Owner == null || !Owner.IsValid) yield break;
            // If anything was built, the message gets built and count, e.g. "3" and "5". Other
            // keys are matched by exact string.
            if (built > 0) TargetToast(Owner, key, built.ToString(), count.ToString());
            else if (key == "{0} needs a later age") TargetToast(Owner, key, NameOf(type), "");
            else if (key == "Not enough resources – missing {0}") ToastCost(key, MissingFor(team, type));
            else TargetToast(Owner, key, "", "");
        }

        /// <summary>What the team lacks for one piece of that building.</summary>
        static Cost MissingFor(Team team, BuildingType type)
        {
            var gm = MatchState.Instance;
            // If MatchState is gone, a zero cost is returned.
            return gm != null ? Population.MissingFor(gm.BuildCostFor(team, type), gm.TreasuryOf(team)) : new Cost(0, 0, 0, 0);
        }

        [ServerRpc]
        void CmdSell(byte good)
        {
            // The range check comes before the cast; values above Silver are dropped silently.
            if (_descended.Value || !_avatar.Unit.Alive || good > (byte)MarketGood.Silver) return;
            var g = (MarketGood)good;
            var verdict = MatchState.Instance.ServerSell(_avatar.Team, g, out int gold);
            // gold is used only when the sale succeeds.
            if (verdict == SaleVerdict.Ok) TargetToast(Owner, "Sold {0} for ${1}", MarketRules.LotName(g), gold.ToString());
            else if (verdict == SaleVerdict.NoMarket) TargetToast(Owner, "Build a market first");
            else if (verdict == SaleVerdict.NotEnough) TargetToast(Owner, "Not enough to sell {0}", MarketRules.LotName(g));
        }
    }
}
