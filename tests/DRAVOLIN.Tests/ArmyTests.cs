using System;
using System.IO;
using System.Linq;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using UnityEngine;
using Xunit;

namespace DRAVOLIN.Tests
{
    // The Marshal's army, orders and abilities, and the AI marshal: played from the main menu as the Marshal of Red.
    public class ArmyTests
    {
        private static KingCommand _king;

        // The menu: the Marshal's box, Play alone, charter 1, then the draft runs out.
        private static MatchState StartAsMarshal()
        {
            EngineLoop.LogToConsole = false;
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-army-" + Guid.NewGuid().ToString("N")));
            Stage.Frames(5);
            Program.Run("click I want to be the Marshal");
            Program.Run("click Play alone");
            Stage.Frames(30);
            Program.Run("press 1");
            Program.Run("wait 31");
            // The camera starts over the town: the army as group 0, twice 0 looks at it at home.
            Program.Run("press z");
            Program.Run("hold ctrl");
            Program.Run("press 0");
            Program.Run("release ctrl");
            Program.Run("press 0");
            Program.Run("press 0");
            Program.Run("press esc");
            _king = PlayerAvatar.Local.GetComponent<KingCommand>();
            Assert.Equal(Role.Marshal, PlayerAvatar.Local.Role);
            return MatchState.Instance;
        }

        private static void Say(string command) => Program.Run(command);

        private static void Chord(string modifier, string key)
        {
            Say("hold " + modifier);
            Say("press " + key);
            Say("release " + modifier);
        }

        // What the command view says now (its toast and cards).
        private static string Said() => string.Join(" | ", GUI.Labels);

        private static Unit[] Army(Team team) =>
            Unit.All.Where(u => u != null && u.Alive && u.Team == team && u.Kind == UnitKind.Guard && !u.Militia).ToArray();

        private static void Build(string key, float x, float z, int waitSeconds)
        {
            Say("press " + key);
            Say("wclick " + x + " " + z);
            Say("rclick 960 540");
            Say("wait " + waitSeconds);
        }

        [Fact]
        public void RecruitIsRefusedWithoutTheSaloonThenTrainsAndWalksToTheRallyPoint()
        {
            MatchState ms = StartAsMarshal();
            Say("press 4");
            Assert.Contains("Build a Saloon", Said());
            Say("press j");
            Assert.Contains("Cantina", Said());

            Build("f", -245f, 40f, 40);
            Assert.Equal(1, Structure.Count(Team.Red, BuildingType.Saloon));
            Say("wclick -245 40");
            Say("wclick -200 -30 right");
            Assert.Contains("Rally point", Said());

            int gold = ms.TreasuryOf(Team.Red).Gold;
            Say("press 4");
            Assert.True(ms.TreasuryOf(Team.Red).Gold < gold);
            Say("press backspace");
            Assert.True(ms.TreasuryOf(Team.Red).Gold >= gold);

            int before = Army(Team.Red).Length;
            Say("press 4");
            Say("wait 35");
            Assert.Equal(before + 1, Army(Team.Red).Length);
            Assert.Contains(Army(Team.Red), u => Vector3.Distance(u.transform.position, new Vector3(-200f, 0f, -30f)) < 8f);
        }

        [Fact]
        public void FieldGunIsOrderedAtTheSheriffThenDrivesAndUnlimbersWhereItStops()
        {
            MatchState ms = StartAsMarshal();
            Chord("shift", "l");
            Assert.Contains("needs the fort", Said());
            // The economy's part (another job) is skipped: the fort and a full purse.
            ms.ServerSetEra(Team.Red, Era.Stone);
            foreach (ResourceType t in Enum.GetValues(typeof(ResourceType)))
            {
                ms.ServerAdd(Team.Red, t, 3000);
            }
            Chord("shift", "l");
            Assert.Contains("sheriff's office first", Said());

            Build("o", -245f, 40f, 60);
            Chord("shift", "l");
            Assert.Contains("Field gun ordered", Said());
            Say("wait 45");
            Cannon gun = Cannon.All.Single(c => c.Team == Team.Red);
            Assert.False(gun.Gatling);

            Say("wclick " + gun.transform.position.x + " " + gun.transform.position.z);
            Assert.Contains(gun.GetComponent<Unit>(), _king.Selected);
            Say("wclick -215 -10 right");
            Say("wait 2");
            Assert.True(gun.State == CannonState.Packing || gun.State == CannonState.Travel);
            Say("wait 20");
            Assert.Equal(CannonState.Deployed, gun.State);
            Assert.True(Vector3.Distance(gun.transform.position, new Vector3(-215f, 0f, -10f)) < 3f);
        }

        [Fact]
        public void CaravanIsRefusedNearHomeAndSetsUpAForwardCampThatBecomesASpawnPoint()
        {
            MatchState ms = StartAsMarshal();
            Say("press c");
            Assert.Contains("Caravan ordered", Said());
            Say("wait 20");
            Caravan caravan = Caravan.Of(Team.Red);
            Assert.NotNull(caravan);

            Say("press c");
            Assert.Contains(caravan.GetComponent<Unit>(), _king.Selected);
            Say("press c");
            Assert.Null(Outpost.UsableFor(Team.Red));

            Say("wclick -170 0 right");
            Say("wait 40");
            Say("press c");
            Say("wait 2");
            Assert.NotNull(Outpost.UsableFor(Team.Red));
        }

        [Fact]
        public void TheArmyIsSelectedGroupedSetToAStanceOrderedAndDismissed()
        {
            StartAsMarshal();
            Unit[] army = Army(Team.Red);
            Assert.Equal(2, army.Length);

            Say("press z");
            Assert.Equal(2, _king.Selected.Count);
            Chord("ctrl", "3");
            Say("press esc");
            Assert.Empty(_king.Selected);
            Say("press 3");
            Assert.Equal(2, _king.Selected.Count);

            Stance stance = army[0].GetComponent<GuardAI>().Stance;
            Say("press f");
            Assert.NotEqual(stance, army[0].GetComponent<GuardAI>().Stance);

            Say("wclick -215 -30 right");
            Say("wait 10");
            Assert.All(army, u => Assert.True(Vector3.Distance(u.transform.position, new Vector3(-215f, 0f, -30f)) < 6f));

            // Tab held opens the army overview; a tap is refused while the marshals are on their way.
            Say("hold tab");
            Say("frames 20");
            Assert.True(KingCommand.LocalOverviewHeld);
            Say("release tab");
            Assert.False(KingCommand.LocalOverviewHeld);

            Say("press r");
            Say("press r");
            Say("press z");
            Say("press delete");
            Say("frames 5");
            Assert.All(army, u => Assert.False(u.Alive));
        }

        [Fact]
        public void MarksCratesWantedAndAbilitiesAnswerTheMarshal()
        {
            MatchState ms = StartAsMarshal();
            Say("wclick -215 -30");
            Chord("shift", "m");
            Say("wclick " + Army(Team.Red)[0].transform.position.x + " " + Army(Team.Red)[0].transform.position.z);
            Assert.Contains("Only enemies", Said());

            Chord("shift", "b");
            Say("wclick -230 0");
            Assert.Contains("Supply crate on the way", Said());
            Chord("shift", "b");
            Say("wclick -230 5");
            Assert.Contains("ready in", Said());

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
            StartAsMarshal();
            int buildings = Structure.All.Count(s => s != null && s.Team == Team.Blue);
            int army = Army(Team.Blue).Length;
            Say("wait 100");
            Assert.True(Structure.All.Count(s => s != null && s.Team == Team.Blue) > buildings);
            Assert.True(Army(Team.Blue).Length > army);
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void HiringIsRefusedInOrderEraBuildingQueueRoomAndPurse()
        {
            var rich = new Treasury(999, 999, 999, 999);
            Assert.Equal(HireBlock.NeedsEra, Population.HireCheck(RecruitKind.RifleDeputy, Era.Camp, 0, 0, true, 0, rich).Reason);
            Assert.Equal(HireBlock.NeedsBuilding, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, false, 0, rich).Reason);
            Assert.Equal(HireBlock.QueueFull, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, ProductionRules.MaxQueue, rich).Reason);
            int cap = Population.Cap(Era.Camp);
            Assert.Equal(HireBlock.PopulationFull, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, cap, 0, true, 0, rich).Reason);
            Assert.Equal(HireBlock.Ok, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, cap - 1, 0, true, 0, rich).Reason);
            HireVerdict broke = Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, 0, new Treasury(0, 0, 0, 0));
            Assert.Equal(HireBlock.NoResources, broke.Reason);
            Assert.False(broke.Missing.IsZero);
        }

        [Fact]
        public void GunsCampsPostersCratesAndAbilitiesKeepTheirLimits()
        {
            var rich = new Treasury(9999, 9999, 9999, 9999);
            Assert.Equal(CannonOrder.NeedsSheriff, CannonRules.CanOrder(Era.Stone, false, 0, 0, 0, 5, 0, 100, rich));
            Assert.Equal(CannonOrder.LimitReached, CannonRules.CanOrder(Era.Stone, true, CannonRules.MaxPerTeam, 0, 0, 5, 0, 100, rich));
            Assert.Equal(CannonOrder.PopulationFull, CannonRules.CanOrder(Era.Stone, true, 0, 0, 0, 5, 96, 100, rich));
            Assert.Equal(CannonOrder.Ok, GatlingRules.CanOrder(Era.Stone, true, 0, 0, 0, 5, 96, 100, rich));

            Assert.Equal(OutpostPlacement.TooCloseToHome, OutpostRules.CanDeploy(0, -250f, 0f, -260f, 0f, 260f, 0f));
            Assert.Equal(OutpostPlacement.TooCloseToEnemy, OutpostRules.CanDeploy(0, 250f, 0f, -260f, 0f, 260f, 0f));
            Assert.Equal(OutpostPlacement.Ok, OutpostRules.CanDeploy(0, -150f, 0f, -260f, 0f, 260f, 0f));
            Assert.Equal(OutpostPlacement.LimitReached, OutpostRules.CanOrderCaravan(1, 1, 1, rich));

            Assert.Equal(WantedBlock.NotHostile, WantedRules.Check(WantedTarget.Npc, false, false, 0, false, rich));
            Assert.Equal(WantedBlock.TooMany, WantedRules.Check(WantedTarget.Npc, true, false, 2, false, rich));
            Assert.Equal(WantedBlock.Ok, WantedRules.Check(WantedTarget.Npc, true, false, 1, false, rich));

            Assert.Equal(CrateRules.Block.Cooldown, CrateRules.CanDrop(Team.Red, 0, 5f, rich));
            Assert.Equal(CrateRules.Block.TooMany, CrateRules.CanDrop(Team.Red, CrateRules.MaxActive, 99f, rich));
            Assert.Equal(AbilityRules.Block.Cooldown, AbilityRules.CanUse(MarshalAbility.Scout, Team.Red, Era.Stone, 3f, rich));
            Assert.Equal(AbilityRules.Block.NeedsEra, AbilityRules.CanUse(MarshalAbility.ArmoredTrain, Team.Red, Era.Camp, 0f, rich));
            Assert.Equal(AbilityRules.Block.OutOfReach, AbilityRules.CanTarget(MarshalAbility.Scout, AbilityRules.ScoutReach + 1f, false));
        }
    }
}
