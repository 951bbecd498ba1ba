/*
 * Calls the core rule types directly, with no engine booted: spending from a Treasury, the hire,
 * age-up and research verdicts, the supply train's ticks, lobby seating and squad joins. Each test
 * builds its inputs by hand, as treasuries, tech bitmasks or squad size arrays, and checks the
 * verdict or value that comes back. Where several refusals could apply, each call passes every
 * check ahead of the one it trips, so the sequence of asserts pins the order in which a rule
 * refuses.
 */
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;
using Xunit;

namespace DRAVOLIN.Tests
{
    // The rules the Marshal's economy, hiring, research and the supply train rest on.
    public class EconomyRulesTests
    {
        /// <summary>
        /// A spend is all or nothing: Cost(40, 0, 31) fails only because its third amount, which is
        /// charged to gold, is over the 30 held, yet the 40 wood it could afford is not taken
        /// either, so Wood stays 50.
        /// </summary>
        [Fact]
        public void TreasurySpendsOnlyWhatItHolds()
        {
            var purse = new Treasury(wood: 50, gold: 30, stone: 0, food: 0);
            Assert.False(purse.TrySpend(new Cost(40, 0, 31)));
            Assert.Equal(50, purse.Wood);
            // Paying exactly what is held succeeds: wood 50 − 40 = 10 and gold 30 − 30 = 0.
            Assert.True(purse.TrySpend(new Cost(40, 0, 30)));
            Assert.Equal(10, purse.Wood);
            Assert.Equal(0, purse.Gold);
            // MissingFor compares the cost with the purse per resource: asking 40 wood and 5 of
            // the third amount against 10 wood and 0 gold leaves 40 − 10 = 30 wood and 5 missing,
            // and 0 where nothing is asked.
            Assert.Equal(new Cost(30, 0, 5), Population.MissingFor(new Cost(40, 0, 5), purse));
        }

        /// <summary>
        /// Each call below passes every check before the one it trips, so together they fix the
        /// order: era, building, queue, population, resources.
        /// </summary>
        [Fact]
        public void HireCheckRefusesInItsOrder()
        {
            var rich = new Treasury(500, 500, 500, 500);
            // RifleDeputy is refused in Camp for its era even though the building flag is true and
            // the purse is rich.
            Assert.Equal(HireBlock.NeedsEra, Population.HireCheck(RecruitKind.RifleDeputy, Era.Camp, 0, 0, true, 0, rich).Reason);
            Assert.Equal(HireBlock.NeedsBuilding, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, false, 0, rich).Reason);
            // A queue length equal to ProductionRules.MaxQueue already counts as full.
            Assert.Equal(HireBlock.QueueFull, Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, ProductionRules.MaxQueue, rich).Reason);
            // A population of exactly Population.CampCap in the Camp era is refused, and
            // MessageKey turns that verdict into the hint to reach the next age.
            var full = Population.HireCheck(RecruitKind.Pistolero, Era.Camp, Population.CampCap, 0, true, 0, rich);
            Assert.Equal(HireBlock.PopulationFull, full.Reason);
            Assert.Equal(Population.MsgFullNextAge, Population.MessageKey(full));
            // With an empty treasury the verdict also carries a non-zero Missing cost.
            var poor = Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, 0, new Treasury(0, 0, 0, 0));
            Assert.Equal(HireBlock.NoResources, poor.Reason);
            Assert.False(poor.Missing.IsZero);
            Assert.True(Population.HireCheck(RecruitKind.Pistolero, Era.Camp, 0, 0, true, 0, rich).IsOk);
        }

        [Fact]
        public void AgeUpNeedsTheCostAndStopsAtTheLastEra()
        {
            // The upgrade cost is looked up by the era being left, here Camp.
            Cost cost = EraRules.UpgradeCost(Era.Camp);
            Assert.False(EraRules.CanUpgrade(Era.Camp, new Treasury(0, 0, 0, 0)));
            // A treasury holding exactly the cost is enough; CanUpgrade needs no surplus.
            Assert.True(EraRules.CanUpgrade(Era.Camp, new Treasury(cost.Wood, cost.Gold, cost.Stone, cost.Food)));
            Assert.Equal(Era.Wood, EraRules.Next(Era.Camp));
            Assert.True(EraRules.IsFinal(Era.Stone));
        }

        /// <summary>
        /// As with hiring, each call passes the checks ahead of the one it trips: telegraph, era,
        /// owned, busy, resources.
        /// </summary>
        [Fact]
        public void ResearchOrderIsRefusedForEachReason()
        {
            var rich = new Treasury(500, 500, 500, 500);
            // An empty tech bitmask, used for both the owned mask and the on-the-way mask.
            byte none = 0;
            // Without a telegraph, Cartridges is refused even in Wood with a rich purse, so this
            // check comes first.
            Assert.Equal(ResearchBlock.NoTelegraph, ResearchRules.Check(Tech.Cartridges, Era.Wood, false, none, none, rich).Reason);
            Assert.Equal(ResearchBlock.NeedsEra, ResearchRules.Check(Tech.QuickLoaders, Era.Wood, true, none, none, rich).Reason);
            Assert.Equal(ResearchBlock.Owned, ResearchRules.Check(Tech.Cartridges, Era.Wood, true, ResearchRules.Bit(Tech.Cartridges), none, rich).Reason);
            // With sets LeatherVests' bit in a mask that already holds SteelTools, giving two
            // orders on the way.
            byte twoOnTheWay = ResearchRules.With(ResearchRules.Bit(Tech.SteelTools), Tech.LeatherVests);
            // With two techs already on the way another order is refused as Busy, though nothing
            // is owned.
            Assert.Equal(ResearchBlock.Busy, ResearchRules.Check(Tech.Cartridges, Era.Wood, true, none, twoOnTheWay, rich).Reason);
            Assert.Equal(ResearchBlock.NoResources, ResearchRules.Check(Tech.Cartridges, Era.Wood, true, none, none, new Treasury(0, 0, 0, 0)).Reason);
            Assert.Equal(ResearchBlock.Ok, ResearchRules.Check(Tech.Cartridges, Era.Wood, true, none, none, rich).Reason);
        }

        /// <summary>
        /// Tick takes the seconds passed, the holder and a contested flag, and reports the outcome
        /// of that step.
        /// </summary>
        [Fact]
        public void SupplyTrainUnloadsOnlyForAnUncontestedHolder()
        {
            var train = new SupplyTrain();
            // One second short of FirstArrivalSeconds, nothing has arrived yet.
            Assert.Equal(TrainOutcome.None, train.Tick(SupplyTrain.FirstArrivalSeconds - 1f, Team.Red, false).Outcome);
            // Two more seconds carry the total to FirstArrivalSeconds + 1, so the train unloads
            // its full Cargo to the uncontested holder, Red.
            var delivered = train.Tick(2f, Team.Red, false);
            Assert.Equal(TrainOutcome.Delivered, delivered.Outcome);
            Assert.Equal(Team.Red, delivered.Team);
            Assert.Equal(SupplyTrain.Cargo, delivered.Cargo);
            // After Set(0.5f), a one-second tick with no holder (Team.None) reports LeftEmpty
            // instead of a delivery.
            train.Set(0.5f);
            Assert.Equal(TrainOutcome.LeftEmpty, train.Tick(1f, Team.None, false).Outcome);
        }
    }

    // Lobby seating and squads.
    public class LobbyRulesTests
    {
        [Fact]
        public void JoinersAreBalancedAndTeamsHaveACap()
        {
            // Up to eight players, at most two per team.
            var roster = new LobbyRoster(maxPlayers: 8, maxPerTeam: 2);
            Assert.Equal(RejectReason.None, roster.TryJoin(1, "Host", "a", Team.Red, true, true, out var host));
            // A second joiner asking for the name "Host" is seated but ends up with a name other
            // than the first one's.
            Assert.Equal(RejectReason.None, roster.TryJoin(2, "Host", "b", Team.Red, false, false, out var second));
            Assert.NotEqual(host.Name, second.Name);
            // Red already holds players 1 and 2, the cap of two, so the third joiner is put on
            // Blue although it asked for Red; TrySetTeam then confirms that Red is full.
            Assert.Equal(RejectReason.None, roster.TryJoin(3, "Third", "c", Team.Red, false, false, out var third));
            Assert.Equal(Team.Blue, third.Team);
            Assert.Equal(RejectReason.TeamFull, roster.TrySetTeam(3, Team.Red));
            // Only player 1, which joined with both flags set, is offered as a Marshal candidate
            // for Red.
            Assert.Equal(new[] { 1 }, roster.MarshalCandidates(Team.Red));
        }

        [Fact]
        public void OnlyTheLeaderKicksAndStarts()
        {
            var roster = new LobbyRoster();
            roster.TryJoin(1, "Host", "a", Team.Red, false, true, out _);
            roster.TryJoin(2, "Guest", "b", Team.Blue, false, false, out _);
            // Player 2 joined without the last flag: its Kick call is refused and so is its start,
            // while player 1's start goes through.
            Assert.False(roster.Kick(2, 1));
            Assert.False(roster.TryStart(2));
            Assert.True(roster.TryStart(1));
            // Once the match is running, a new joiner is turned away.
            Assert.Equal(RejectReason.MatchRunning, roster.TryJoin(3, "Late", "c", Team.Red, false, false, out _));
            roster.Disconnect(2);
            // A joiner matching the departed player's name and third argument is taken back during
            // the running match under a new id, 7, and put on its old team, Blue, though it asks
            // for Red.
            Assert.Equal(RejectReason.None, roster.TryJoin(7, "Guest", "b", Team.Red, false, false, out var back));
            Assert.Equal(Team.Blue, back.Team);
        }

        [Fact]
        public void SquadsTakeFiveAndRefuseTheRest()
        {
            // Member counts by squad index: squad 0 is full at SquadRules.MaxSize, squad 1 has
            // two, squad 2 is empty and squad 3 has one.
            int[] sizes = { SquadRules.MaxSize, 2, 0, 1 };
            // CanJoin takes the target squad, then the caller's current squad: joining the full
            // squad 0 from squad 1 is refused.
            Assert.Equal(SquadRules.JoinBlock.Full, SquadRules.CanJoin(0, 1, sizes));
            Assert.Equal(SquadRules.JoinBlock.Already, SquadRules.CanJoin(1, 1, sizes));
            // Index 9 lies past the array, so there is no such squad.
            Assert.Equal(SquadRules.JoinBlock.NoSquad, SquadRules.CanJoin(9, 1, sizes));
            Assert.Equal(SquadRules.JoinBlock.Ok, SquadRules.CanJoin(2, 1, sizes));
            // For these sizes Assign picks squad 2, the empty one.
            Assert.Equal(2, SquadRules.Assign(sizes, 0));
            // Starting from the full squad 0, NextWithRoom returns squad 1, the next index with
            // space.
            Assert.Equal(1, SquadRules.NextWithRoom(0, sizes));
        }
    }
}
