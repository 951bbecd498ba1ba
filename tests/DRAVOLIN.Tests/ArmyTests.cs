/*
 * These integration tests boot the game, play a match from the main menu as Red's Marshal, and
 * check the results on shared static state such as MatchState.Instance, Unit.All, Structure.All
 * and GUI.Labels. Every step is a text command passed to Program.Run. ArmyTests.Start gives each
 * run a new temp data path and a fixed random seed, walks the menu, and stores the local
 * KingCommand in the static _king, which later assertions on selection and shelter read.
 * ArmyOrderTests reuses these helpers through the using static directive. Some tests call server
 * methods directly (ServerSetEra, ServerAdd, ServerSpawnBuilding) to skip steps of another role,
 * and two tests check pure rule functions without starting a match.
 */
using System;
using System.IO;
using System.Linq;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using UnityEngine;
using Xunit;
using static DRAVOLIN.Tests.ArmyTests;

namespace DRAVOLIN.Tests
{
    // The Marshal's army, orders and abilities, and the AI marshal: played from the main menu as the Marshal of Red.
    public class ArmyTests
    {
        /// <summary>
        /// Set only by Start when marshal is true; being static, it otherwise keeps whatever an
        /// earlier test stored.
        /// </summary>
        internal static KingCommand _king;

        // The menu (a mode first where given), the Marshal's box, Play alone, charter 1, the draft;
        // then the army is group 0 and the camera looks at it at home.
        internal static MatchState Start(string mode = null, bool marshal = true)
        {
            EngineLoop.LogToConsole = false;
            // Each call boots with a directory under the temp path named by a new GUID, so no two
            // starts share saved data.
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-army-" + Guid.NewGuid().ToString("N")));
            // The same dice each run: the AI marshal's charter by lot decides whether it bribes the outlaws against our camp.
            UnityEngine.Random.InitState(1);
            // A few frames let the booted menu settle before the first click.
            Stage.Frames(5);
            if (mode != null)
            {
                // mode is a menu button label, such as "Commander duel" or "Hard" as later tests
                // pass it.
                Say("click " + mode);
            }
            if (marshal)
            {
                Say("click I want to be the Marshal");
            }
            Say("click Play alone");
            Stage.Frames(30);
            // Without the Marshal's box the charter, draft and group steps are skipped and _king
            // is left untouched.
            if (!marshal)
            {
                Say("wait 31");
                return MatchState.Instance;
            }
            Say("press 1");
            Say("wait 31");
            Say("press z");
            Chord("ctrl", "0");
            Say("press 0");
            Say("press 0");
            // Escape ends the setup with nothing selected, which the box-select test checks after
            // its own escape.
            Say("press esc");
            // Read only after the draft steps; tests use it for Selected, Sheltered and
            // ShelterUnit.
            _king = PlayerAvatar.Local.GetComponent<KingCommand>();
            return MatchState.Instance;
        }

        /// <summary>
        /// Commands used in these tests: "click label", "press key", "wclick x z" with an optional
        /// "right", "rclick x y", "mouse x y", "hold" and "release" of a key or button, "wait" with
        /// seconds, and "frames" with a count.
        /// </summary>
        internal static void Say(string command) => Program.Run(command);

        /// <summary>
        /// Example: Chord("ctrl", "0") sends hold ctrl, press 0, release ctrl, so only the one key
        /// press carries the modifier.
        /// </summary>
        internal static void Chord(string modifier, string key)
        {
            Say("hold " + modifier);
            Say("press " + key);
            Say("release " + modifier);
        }

        // What the command view says now (its toast and cards).
        internal static string Said() => string.Join(" | ", GUI.Labels);

        /// <summary>
        /// Counts only living, non-militia guards and skips null entries, so caravans and guns are
        /// never counted; after Start, Red has two.
        /// </summary>
        internal static Unit[] Army(Team team) =>
            Unit.All.Where(u => u != null && u.Alive && u.Team == team && u.Kind == UnitKind.Guard && !u.Militia).ToArray();

        /// <summary>
        /// The key picks a building and the wclick places it at world (x, z), followed by a right
        /// click at screen point (960, 540). The wait then gives it time to go up; Build("f",
        /// -245f, 40f, 40) places at (-245, 40) and waits 40 seconds.
        /// </summary>
        internal static void Build(string key, float x, float z, int waitSeconds)
        {
            Say("press " + key);
            Say("wclick " + x + " " + z);
            Say("rclick 960 540");
            Say("wait " + waitSeconds);
        }

        [Fact]
        public void RecruitIsRefusedWithoutTheSaloonThenTrainsAndWalksToTheRallyPoint()
        {
            MatchState ms = Start();
            // With no saloon, hiring (key 4) is refused with a hint to build one.
            Say("press 4");
            Assert.Contains("Build a Saloon", Said());
            Say("press j");
            Assert.Contains("Cantina", Said());

            Build("f", -245f, 40f, 40);
            Assert.Equal(1, Structure.Count(Team.Red, BuildingType.Saloon));
            // A left click selects the new saloon and a right click on the ground sets its rally
            // point at (-200, -30), which the new recruit must reach within 8 units.
            Say("wclick -245 40");
            Say("wclick -200 -30 right");
            Assert.Contains("Rally point", Said());

            // Key 4 queues a recruit and takes its cost. Backspace cancels it, and the >= check
            // allows gold gained meanwhile.
            int gold = ms.TreasuryOf(Team.Red).Gold;
            Say("press 4");
            Assert.True(ms.TreasuryOf(Team.Red).Gold < gold);
            Say("press backspace");
            Assert.True(ms.TreasuryOf(Team.Red).Gold >= gold);

            int before = Army(Team.Red).Length;
            Say("press 4");
            // Thirty-five seconds cover both training and the walk to the rally point.
            Say("wait 35");
            Assert.Equal(before + 1, Army(Team.Red).Length);
            Assert.Contains(Army(Team.Red), u => Vector3.Distance(u.transform.position, new Vector3(-200f, 0f, -30f)) < 8f);

            // The camp full: hiring is refused.
            ms.ServerChangeGuards(Team.Red, GameServer.Instance.PopulationCap(Team.Red) - GameServer.Instance.PopulationUsed(Team.Red));
            Say("press 4");
            Assert.Contains("Population 25/25", Said());
        }

        [Fact]
        public void CaravanIsRefusedNearHomeAndSetsUpAForwardCampThatBecomesASpawnPoint()
        {
            Start();
            // The first c orders the caravan and twenty seconds let it arrive. A second c selects
            // it, and a third c near home sets up no camp.
            Say("press c");
            Assert.Contains("Caravan ordered", Said());
            Say("wait 20");
            Caravan caravan = Caravan.Of(Team.Red);
            Assert.NotNull(caravan);

            Say("press c");
            Assert.Contains(caravan.GetComponent<Unit>(), _king.Selected);
            Say("press c");
            Assert.Null(Outpost.UsableFor(Team.Red));

            // Driven to (-170, 0), far enough from home, the caravan's c deploys an outpost after
            // a short wait.
            Say("wclick -170 0 right");
            Say("wait 40");
            Say("press c");
            Say("wait 2");
            Assert.NotNull(Outpost.UsableFor(Team.Red));
        }

        [Fact]
        public void TheArmyIsSelectedGroupedSetToAStanceOrderedAndDismissed()
        {
            Start();
            Unit[] army = Army(Team.Red);
            Assert.Equal(2, army.Length);

            // z selects both guards, ctrl+3 stores them as group 3, and escape clears the
            // selection so that pressing 3 alone must recall them.
            Say("press z");
            Assert.Equal(2, _king.Selected.Count);
            Chord("ctrl", "3");
            Say("press esc");
            Assert.Empty(_king.Selected);
            Say("press 3");
            Assert.Equal(2, _king.Selected.Count);

            // The stance is saved first so that the effect of f can be compared.
            Stance stance = army[0].GetComponent<GuardAI>().Stance;
            Say("press f");
            Assert.NotEqual(stance, army[0].GetComponent<GuardAI>().Stance);

            Say("press r");
            Say("press r");
            // The army is reselected after the two r presses so that delete dismisses both men;
            // five frames let the removal take effect.
            Say("press z");
            Say("press delete");
            Say("frames 5");
            Assert.All(army, u => Assert.False(u.Alive));
        }

        [Fact]
        public void TheUnitPanelsStopButtonStopsTheSelectedMen()
        {
            Start();
            Unit[] army = Army(Team.Red);
            Say("press z");
            Say("wclick -120 -30 right");
            // Two seconds put the men on the move before the stop button is clicked; afterwards
            // they must stay within 2 units over 5 seconds.
            Say("wait 2");
            Say("click cmd_stop");
            Vector3 at = army[0].transform.position;
            Say("wait 5");
            Assert.True(Vector3.Distance(army[0].transform.position, at) < 2f);
        }

        [Fact]
        public void MarksCratesWantedAndAbilitiesAnswerTheMarshal()
        {
            Start();
            Say("wclick -215 -30");
            // A wanted mark (shift+m) on our own guard is refused with "Only enemies".
            Chord("shift", "m");
            Say("wclick " + Army(Team.Red)[0].transform.position.x + " " + Army(Team.Red)[0].transform.position.z);
            Assert.Contains("Only enemies", Said());

            Chord("shift", "b");
            Say("wclick -230 0");
            Assert.Contains("Supply crate on the way", Said());
            // A second crate five units away is refused while the first is pending, with a "ready
            // in" countdown.
            Chord("shift", "b");
            Say("wclick -230 5");
            Assert.Contains("ready in", Said());

            // Shift+v at the map centre is refused as too far; shift+y answers with High Noon;
            // enter with nothing open reports no requests.
            Chord("shift", "v");
            Say("wclick 0 0");
            Assert.Contains("Too far", Said());
            Chord("shift", "y");
            Assert.Contains("High Noon", Said());
            Say("press enter");
            Assert.Contains("No requests", Said());
        }

        [Fact]
        public void TheAiMarshalBuildsAndHiresOnItsOwn()
        {
            Start();
            // Blue's buildings and army are counted before 100 seconds of AI play, and both counts
            // must grow.
            int buildings = Structure.All.Count(s => s != null && s.Team == Team.Blue);
            int army = Army(Team.Blue).Length;
            Say("wait 100");
            Assert.True(Structure.All.Count(s => s != null && s.Team == Team.Blue) > buildings);
            Assert.True(Army(Team.Blue).Length > army);
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void HiringIsRefusedInOrderEraQueueRoomAndPurse()
        {
            // A purse of 999 of each resource, so only the other rules can refuse.
            var rich = new Treasury(999, 999, 999, 999);
            // A RifleDeputy in Era.Camp fails on era even with an empty queue and a rich purse,
            // the first rule in the checked order.
            Assert.Equal(HireBlock.NeedsEra, Population.HireCheck(RecruitKind.RifleDeputy, Era.Camp, 0, 0, true, 0, rich).Reason);
            // A full queue (ProductionRules.MaxQueue) refuses even a Pistolero, which Era.Camp
            // does allow.
            Assert.Equal(HireBlock.QueueFull, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, ProductionRules.MaxQueue, rich).Reason);
            int cap = Population.Cap(Era.Camp);
            // One free slot below the cap is still enough: cap - 1 in use passes.
            Assert.Equal(HireBlock.Ok, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, cap - 1, 0, true, 0, rich).Reason);
            // An empty treasury refuses with NoResources and reports a non-zero Missing amount.
            HireVerdict broke = Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, 0, new Treasury(0, 0, 0, 0));
            Assert.Equal(HireBlock.NoResources, broke.Reason);
            Assert.False(broke.Missing.IsZero);
        }

        [Fact]
        public void GunsCampsPostersCratesAndAbilitiesKeepTheirLimits()
        {
            var rich = new Treasury(9999, 9999, 9999, 9999);
            // At MaxPerTeam field guns a new one is refused with LimitReached.
            Assert.Equal(CannonOrder.LimitReached, CannonRules.CanOrder(Era.Stone, true, CannonRules.MaxPerTeam, 0, 0, 5, 0, 100, rich));
            // The same arguments, with 96 of 100 population in use, give PopulationFull for the
            // field gun but Ok for the Gatling.
            Assert.Equal(CannonOrder.PopulationFull, CannonRules.CanOrder(Era.Stone, true, 0, 0, 0, 5, 96, 100, rich));
            Assert.Equal(CannonOrder.Ok, GatlingRules.CanOrder(Era.Stone, true, 0, 0, 0, 5, 96, 100, rich));

            Assert.Equal(OutpostPlacement.TooCloseToEnemy, OutpostRules.CanDeploy(0, 250f, 0f, -260f, 0f, 260f, 0f));
            Assert.Equal(OutpostPlacement.LimitReached, OutpostRules.CanOrderCaravan(1, 1, 1, rich));

            Assert.Equal(WantedBlock.NotHostile, WantedRules.Check(WantedTarget.Npc, false, false, 0, false, rich));
            // With one poster already up another may be posted; with two, the check gives TooMany.
            Assert.Equal(WantedBlock.TooMany, WantedRules.Check(WantedTarget.Npc, true, false, 2, false, rich));
            Assert.Equal(WantedBlock.Ok, WantedRules.Check(WantedTarget.Npc, true, false, 1, false, rich));

            Assert.Equal(CrateRules.Block.TooMany, CrateRules.CanDrop(Team.Red, CrateRules.MaxActive, 99f, rich));
            // With 3 seconds of cooldown left Scout is refused; ArmoredTrain is refused in
            // Era.Camp for its era.
            Assert.Equal(AbilityRules.Block.Cooldown, AbilityRules.CanUse(MarshalAbility.Scout, Team.Red, Era.Stone, 3f, rich));
            Assert.Equal(AbilityRules.Block.NeedsEra, AbilityRules.CanUse(MarshalAbility.ArmoredTrain, Team.Red, Era.Camp, 0f, rich));
        }
    }
}

namespace DRAVOLIN.Tests
{
    // The rest of the Marshal's jobs: guns firing, holds and towers, shelter, requests, marks,
    // the army overview, selection and queued orders, and the AI marshal over time.
    public class ArmyOrderTests
    {
        /// <summary>
        /// Reads the whole screen text from Program.Screen, unlike Said, which joins only
        /// GUI.Labels.
        /// </summary>
        private static bool Shown(string text) => Program.Screen().Contains(text);

        /// <summary>
        /// Gives the team 5000 of every ResourceType through the server, skipping the economy.
        /// </summary>
        private static void Rich(MatchState ms, Team team)
        {
            foreach (ResourceType t in Enum.GetValues(typeof(ResourceType)))
            {
                ms.ServerAdd(team, t, 5000);
            }
        }

        // A gunslinger of a side: no second client can run here, so he is spawned as the server
        // spawns the AI marshal's body, without an owner.
        internal static PlayerAvatar Gunslinger(Team team, Vector3 at)
        {
            FishNet.Object.NetworkObject nob = UnityEngine.Object.Instantiate(GameServer.Instance.SoldierPrefab, at, Quaternion.identity);
            // Spawned with a null owner, so no client controls him; ServerInit then sets his side
            // and role.
            FishNet.InstanceFinder.NetworkManager.ServerManager.Spawn(nob.gameObject, null);
            PlayerAvatar p = nob.GetComponent<PlayerAvatar>();
            p.ServerInit(team, Role.Gunslinger);
            // Two frames let the spawn and ServerInit settle before the avatar is used.
            Stage.Frames(2);
            return p;
        }

        /// <summary>
        /// An empty button sends a plain left click; "right" is appended as a suffix.
        /// </summary>
        private static void Click(Vector3 at, string button = "")
        {
            Say("wclick " + at.x + " " + at.z + (button.Length > 0 ? " " + button : ""));
        }

        [Fact]
        public void TheFieldGunAndTheGatlingAreOrderedAndFireOnAnEnemyBuildingInRange()
        {
            MatchState ms = Start();
            // Shift+l before the fort is refused, then refused again until the sheriff's office
            // (key o) stands.
            Chord("shift", "l");
            Assert.Contains("needs the fort", Said());
            // The economy's part (another job) is skipped: the fort and a full purse.
            ms.ServerSetEra(Team.Red, Era.Stone);
            Rich(ms, Team.Red);
            Chord("shift", "l");
            Assert.Contains("sheriff's office first", Said());
            Build("o", -245f, 40f, 60);
            Chord("shift", "l");
            Assert.Contains("Field gun ordered", Said());
            Chord("shift", "j");
            Assert.Contains("Gatling", Said());
            // Ninety seconds let both guns be made; Single fails unless Red has exactly one of
            // each.
            Say("wait 90");
            Cannon gun = Cannon.All.Single(c => c.Team == Team.Red && !c.Gatling);
            Cannon gatling = Cannon.All.Single(c => c.Team == Team.Red && c.Gatling);

            // An enemy house in reach of the camp (the other side's building, skipped to).
            Unit house = GameServer.Instance.ServerSpawnBuilding(BuildingType.House, Team.Blue, new Vector3(-200f, 0f, -10f), Quaternion.identity).GetComponent<Unit>();
            Stage.Frames(2);
            int health = house.Health;
            // The two stand together: the field gun (picked first) is moved aside, then the Gatling alone chips the house.
            Click(gatling.transform.position);
            Assert.Equal(new[] { gun.GetComponent<Unit>() }, _king.Selected);
            Vector3 aside = gun.transform.position + new Vector3(-8f, 0f, 12f);
            Click(aside, "right");
            Say("wait 12");
            Assert.Equal(CannonState.Deployed, gun.State);
            Assert.True(Vector3.Distance(gun.transform.position, aside) < 3f);
            Click(gatling.transform.position);
            Assert.Equal(new[] { gatling.GetComponent<Unit>() }, _king.Selected);
            Click(house.transform.position, "right");
            Say("wait 12");
            Assert.Equal(CannonState.Deployed, gatling.State);
            // InRange from 1 to health - 1 asks for damage that leaves the house standing.
            Assert.InRange(house.Health, 1, health - 1);
            // Then the field gun joins: a shell takes a big bite.
            health = house.Health;
            // Shift-click adds the field gun to the selected Gatling, making two; its shell must
            // then take at least 100 health within 16 seconds.
            Say("hold shift");
            Click(gun.transform.position);
            Say("release shift");
            Assert.Equal(2, _king.Selected.Count);
            Click(house.transform.position, "right");
            Say("wait 16");
            Assert.Equal(CannonState.Deployed, gun.State);
            Assert.True(house.Health <= health - 100);
        }

        [Fact]
        public void TheArmyGarrisonsATowerThenHoldsAnOldTownBuilding()
        {
            MatchState ms = Start();
            ms.ServerSetEra(Team.Red, Era.Stone);
            Rich(ms, Team.Red);
            Build("2", -235f, 25f, 45);
            // The tower is the one Red structure with Garrison.Capacity above zero.
            Structure tower = Structure.All.Single(s => s != null && s.Team == Team.Red && Garrison.Capacity(s.Type) > 0);
            GuardAI[] men = Army(Team.Red).Select(u => u.GetComponent<GuardAI>()).ToArray();

            Say("press z");
            Click(tower.transform.position, "right");
            Say("wait 8");
            Assert.All(men, g => Assert.True(g.SittingInside));

            // The old-town saloon by the lode: its seats are taken at once, then the men walk in.
            TownHold hold = TownHold.All.Single();
            Say("press z");
            Click(hold.transform.position, "right");
            // Holder and Count are checked right after the right click, before the men arrive.
            Assert.Equal(Team.Red, hold.State.Holder);
            Assert.Equal(men.Length, hold.State.Count);
            // Polls in 10-second waits, up to 120 seconds, until every man's Hold is the town
            // building.
            for (int i = 0; i < 12 && !men.All(g => g.Hold == hold); i++)
            {
                Say("wait 10");
            }
            Assert.All(men, g => Assert.Same(hold, g.Hold));
        }

        [Fact]
        public void TheMarshalHidesInAHouseWhenShotAndComesOutWhenAllIsQuiet()
        {
            // Commander duel: the marshals are on the ground from the start.
            MatchState ms = Start("Commander duel");
            Assert.True(ms.MarshalsArrived);
            // The house (key v) is built near home for the Marshal to hide in.
            Build("v", -262f, 16f, 30);
            Unit house = Structure.All.Single(s => s != null && s.Team == Team.Red && s.Type == BuildingType.House).Unit;
            PlayerAvatar me = PlayerAvatar.Local;
            Assert.True(me.GetComponent<MarshalSeat>().Seated);

            // Ten damage from Blue sends the Marshal into that house within 4 seconds, where a
            // second hit leaves his health unchanged.
            me.Unit.ServerDamage(10, Team.Blue);
            Say("wait 4");
            Assert.True(_king.Sheltered);
            Assert.Same(house, _king.ShelterUnit);
            int health = me.Unit.Health;
            me.Unit.ServerDamage(10, Team.Blue);
            Assert.Equal(health, me.Unit.Health);
            // Eight quiet seconds bring him out, and six more see him seated again.
            Say("wait 8");
            Assert.False(_king.Sheltered);
            Say("wait 6");
            Assert.True(me.GetComponent<MarshalSeat>().Seated);
        }

        [Fact]
        public void EnterAnswersTheGunslingersRequestsWithACrateBackupOrTheReason()
        {
            MatchState ms = Start();
            // Three Red gunslingers, placed apart from each other, make the three requests.
            PlayerAvatar ann = Gunslinger(Team.Red, new Vector3(-225f, 0f, 10f));
            PlayerAvatar bob = Gunslinger(Team.Red, new Vector3(-225f, 0f, -10f));
            PlayerAvatar cid = Gunslinger(Team.Red, new Vector3(-230f, 0f, 0f));
            GameServer server = GameServer.Instance;

            // The server's side of the request wheel, as PlayerAvatar calls it.
            Assert.Equal(SupplyRequests.Result.Ok, server.ServerAskSupplies(ann, RequestKind.Ammo));
            // Two frames let the request show on screen before the open count is checked.
            Stage.Frames(2);
            Assert.True(Shown("needs ammo"));
            Assert.Equal(1, ms.RequestsOpen(Team.Red));
            Say("press enter");
            Assert.Contains("Supply crate on the way", Said());
            // Asking again for ammo straight after is refused as TooSoon.
            Assert.Equal(SupplyRequests.Result.TooSoon, server.ServerAskSupplies(ann, RequestKind.Ammo));

            Assert.Equal(SupplyRequests.Result.Ok, server.ServerAskSupplies(bob, RequestKind.Backup));
            Say("press enter");
            Assert.Contains("ride with", Said());
            // MaxRiders minus FreeSlots is the number riding with bob; two guards were sent.
            Assert.Equal(2, Posse.MaxRiders - bob.GetComponent<Posse>().FreeSlots);

            Assert.Equal(SupplyRequests.Result.Ok, server.ServerAskSupplies(cid, RequestKind.Medic));
            Say("press enter");
            // A medic request is answered with the reason; after 4 seconds no Red request is left
            // open.
            Assert.Contains("No doctor to send", Said());
            Say("wait 4");
            Assert.Equal(0, ms.RequestsOpen(Team.Red));
        }

        [Fact]
        public void TheAiMarshalsOrderIsFulfilledByItsGunslingerAndPays()
        {
            // A gunslinger of Red under the AI marshal; F8 lets the bot play him.
            Start(marshal: false);
            // Polls in 10-second waits, up to 120 seconds, for the first fulfilled order; exactly
            // one is expected.
            Say("press f8");
            for (int i = 0; i < 12 && MarshalOrderView.DoneRed == 0; i++)
            {
                Say("wait 10");
            }
            Assert.Equal(1, MarshalOrderView.DoneRed);
            Assert.True(Shown("fulfilled"));
        }

        [Fact]
        public void TheArmyOverviewAllowsAnEscortAnswersASquadCallAndOrdersASquad()
        {
            MatchState ms = Start();
            PlayerAvatar ann = Gunslinger(Team.Red, new Vector3(-225f, 0f, 10f));
            int squad = ann.Squad;
            // The overview shows only while tab is held; tab stays held until the squad order
            // button has been clicked.
            Say("hold tab");
            Say("frames 10");
            Assert.True(Shown("ARMY OVERVIEW"));
            Assert.True(Shown(ann.DisplayName));
            Say("click Allow escort");
            Say("frames 3");
            Assert.True(ms.EscortAllowed(Team.Red, squad));

            // The squad call is made through the server, then answered with the Yes button; a
            // further server answer returns false.
            Assert.Equal(SquadCallBoard.Result.Ok, GameServer.Instance.ServerSquadCall(ann, SquadCallKind.UnderFire, out _));
            Say("frames 3");
            Say("click " + Loc.T(SquadCallRules.ButtonYes(SquadCallKind.UnderFire)));
            Assert.False(GameServer.Instance.ServerAnswerSquadCall(Team.Red, squad, true));

            Say("click " + Loc.T(SquadOrderRules.ButtonName(MarkerKind.Attack)));
            // After tab is released the world click places the chosen attack order for the squad.
            Say("release tab");
            Assert.False(KingCommand.LocalOverviewHeld);
            Say("wclick 0 40");
            Assert.Contains("Order for squad", Said());
        }

        [Fact]
        public void BoxDoubleAndCtrlClicksSelectAndQueuedOrdersAreFollowedThrough()
        {
            Start();
            Unit[] army = Army(Team.Red);
            // Out from behind the camp core first, where the camera sees them plainly.
            Say("press z");
            // The men are moved to (-225, -25), then 0 twice and 30 frames bring the camera to
            // them before the selection is cleared.
            Click(new Vector3(-225f, 0f, -25f), "right");
            Say("wait 8");
            Say("press 0");
            Say("press 0");
            Say("frames 30");
            Say("press esc");
            Assert.Empty(_king.Selected);
            // A box around the army.
            Vector3 a = Camera.main.WorldToScreenPoint(army[0].transform.position);
            Vector3 b = Camera.main.WorldToScreenPoint(army[1].transform.position);
            Say("mouse " + (Mathf.Min(a.x, b.x) - 40f) + " " + (Mathf.Min(a.y, b.y) - 40f));
            Say("hold leftButton");
            Say("mouse " + (Mathf.Max(a.x, b.x) + 40f) + " " + (Mathf.Max(a.y, b.y) + 40f));
            Say("release leftButton");
            Assert.Equal(2, _king.Selected.Count);
            // Ctrl-click takes one out, a double-click brings its kind back.
            Say("hold ctrl");
            Click(army[0].transform.position);
            Say("release ctrl");
            Assert.Equal(new[] { army[1] }, _king.Selected);
            Say("wait 1");
            Click(army[0].transform.position);
            Click(army[0].transform.position);
            Assert.Equal(2, _king.Selected.Count);

            // Shift queues: two stops, then on.
            Say("hold shift");
            Click(new Vector3(-225f, 0f, 20f), "right");
            Click(new Vector3(-210f, 0f, -20f), "right");
            Say("release shift");
            Assert.All(army, u => Assert.True(u.GetComponent<GuardAI>().QueuedOrders >= 1));
            Say("wait 20");
            Assert.All(army, u => Assert.True(Vector3.Distance(u.transform.position, new Vector3(-210f, 0f, -20f)) < 6f));
        }

        [Fact]
        public void TheAiMarshalAdvancesAnAgeResearchesAndSendsTheArmoredTrainByItself()
        {
            // Hard: the AI's charter is the Baron's or the Desperado's, whose telegrams leave the station to the train.
            MatchState ms = Start("Hard");
            // A full purse for Blue, so only the AI's choices set the timing.
            Rich(ms, Team.Blue);
            // The research waits on the telegraph office going up: its time varies with what the AI does first.
            for (int i = 0; i < 12 && (ms.TechMask(Team.Blue) | ms.TechsOnTheWay(Team.Blue)) == 0; i++)
            {
                Say("wait 5");
            }
            Assert.True(ms.EraOf(Team.Blue) > Era.Camp);
            Assert.NotEqual(0, ms.TechMask(Team.Blue) | ms.TechsOnTheWay(Team.Blue));
            Assert.True(ms.AbilityLeft(Team.Blue, MarshalAbility.ArmoredTrain) > 0);
        }

        [Fact]
        public void MenByAnAbandonedEnemyGunManItForTheirSide()
        {
            Start();
            // A Blue Gatling by our army (the enemy's gun, skipped to), its crew shot down.
            Vector3 at = Army(Team.Red)[0].transform.position + new Vector3(2f, 0f, 0f);
            // The Gatling is spawned 2 units from Red's first man, then set to Blue.
            FishNet.Object.NetworkObject nob = UnityEngine.Object.Instantiate(GameServer.Instance.GatlingPrefab, at, Quaternion.identity);
            FishNet.InstanceFinder.NetworkManager.ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(Team.Blue);
            // A thousand damage from Red kills the crew, checked by CrewAlive 0; within 5 seconds
            // the gun has changed to Red.
            nob.GetComponent<Unit>().ServerDamage(1000, Team.Red);
            Cannon gun = nob.GetComponent<Cannon>();
            Assert.Equal(0, gun.CrewAlive);
            Say("wait 5");
            Assert.Equal(Team.Red, gun.Team);
        }

        [Fact]
        public void TheAiMarshalRebuildsAMissingGateOnceTheAgeAndPurseAllow()
        {
            MatchState ms = Start();
            // Blue starts with no gate; Era.Wood and a full purse let the AI build one, polled in
            // 5-second waits up to 40 seconds.
            Assert.Null(Gate.ForTeam(Team.Blue));
            ms.ServerSetEra(Team.Blue, Era.Wood);
            Rich(ms, Team.Blue);
            for (int i = 0; i < 8 && Gate.ForTeam(Team.Blue) == null; i++)
            {
                Say("wait 5");
            }
            Assert.NotNull(Gate.ForTeam(Team.Blue));
        }

        [Fact]
        public void TheWantedLabelOfAnEnemyOutOfSightIsDrawnOnlyOnceHeIsSeen()
        {
            MatchState ms = Start();
            // The full purse pays for the poster, which the server accepts for the Blue gunslinger
            // at (-140, -30).
            Rich(ms, Team.Red);
            PlayerAvatar bob = Gunslinger(Team.Blue, new Vector3(-140f, 0f, -30f));
            Assert.Equal(WantedBlock.Ok, ms.ServerPostWanted(Team.Red, bob.Unit));
            Say("frames 10");
            Assert.DoesNotContain("WANTED", Said());
            // Moved 3 units beside Red's army, he comes into sight, and ten frames later the label
            // is drawn.
            bob.transform.position = Army(Team.Red)[0].transform.position + new Vector3(3f, 0f, 0f);
            Say("frames 10");
            Assert.Contains("WANTED", Said());
        }
    }
}
