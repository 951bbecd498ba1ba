/*
 * Drives a booted game end to end through Program.Run commands (menu clicks by label, key presses,
 * clicks at world points, held buttons and waits) and checks the text from Program.Screen() along
 * with live objects such as MatchState, Structure, Gate and Stagecoach. EconomyTests and
 * TelegramAndResearchTests each boot a fresh Stage with its own temp data path and walk the menu
 * to a solo match as Red's Marshal. Resources come from MatchState.ServerAdd rather than from
 * waiting on income. Waits that step frames or seconds run up to a fixed cap and then assert, so a
 * stall ends as a failed test. EconomyRuleTests calls the rule types directly with hand-built
 * inputs.
 */
using System;
using System.IO;
using System.Linq;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using UnityEngine;
using Xunit;

namespace DRAVOLIN.Tests
{
    // The Marshal's economy through the start: the main menu as the Marshal, then typed keys, dock buttons and
    // clicks at world points, as a player plays it; the checks read the screen and the real objects.
    public class EconomyTests
    {
        // Boots, plays alone as Red's Marshal, takes the Sheriff charter during the draft and pans the camera
        // (WASD, pointer in the middle) over the home ground around (-228, 0).
        private static KingCommand Marshal()
        {
            // Keeps engine log lines off the console while the test runs.
            EngineLoop.LogToConsole = false;
            // Each boot gets a fresh data directory under the temp path, named by a new GUID, so
            // no test reads files another test left behind.
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-economy-" + Guid.NewGuid().ToString("N")));
            Stage.Frames(5);
            // Menu buttons are clicked by their labels: the team, the Marshal role, then a solo
            // match.
            Program.Run("click Red");
            Program.Run("click I want to be the Marshal");
            Program.Run("click Play alone");
            Program.Run("mouse 960 540");
            // Stage.Frames steps rendered frames; the 60 before the charter key and the 240 after
            // it give the draft and then the match time to come up.
            Stage.Frames(60);
            Program.Run("press 1");
            Stage.Frames(240);
            // The KingCommand on the local avatar is what the placement asserts read, such as
            // Placing.
            return PlayerAvatar.Local.GetComponent<KingCommand>();
        }

        private static Team Red => PlayerAvatar.Local.Team;

        /// <summary>
        /// Read afresh on each access, so Purse.Wood taken before and after an action compares two
        /// states of the same treasury.
        /// </summary>
        private static Treasury Purse => MatchState.Instance.TreasuryOf(Red);

        // The match's own server call stands in for the silver the points would pay over minutes.
        private static void Give(int wood, int silver, int dollars)
        {
            // "silver" and "dollars" name the Stone and Gold resources here, the same mapping the
            // checks below use when they read silver from Treasury.Stone.
            MatchState.Instance.ServerAdd(Red, ResourceType.Wood, wood);
            MatchState.Instance.ServerAdd(Red, ResourceType.Stone, silver);
            MatchState.Instance.ServerAdd(Red, ResourceType.Gold, dollars);
        }

        /// <summary>
        /// Returns the first Red structure of the type in Structure.All, skipping null entries, or
        /// null when there is none; with two of a type it returns the earlier one.
        /// </summary>
        private static Structure Built(BuildingType type) => Structure.All.FirstOrDefault(s => s != null && s.Team == Red && s.Type == type);

        // Places from the dock key at a world point, then drops the ghost (RMB).
        private static Structure Place(float x, float z, BuildingType type, params string[] keys)
        {
            foreach (string key in keys)
            {
                Program.Run(key);
            }
            // wclick takes a world x and z, unlike rclick and mouse, which take screen pixels.
            Program.Run("wclick " + x + " " + z);
            // The right click leaves placement mode, the same step the first test checks through
            // king.Placing.
            Program.Run("rclick 960 540");
            return Built(type);
        }

        private static void UntilFinished(Structure s)
        {
            // Steps one frame at a time, up to 3000 frames, until the Construction reports
            // Finished, and fails the test if it never does.
            Construction c = s.GetComponent<Construction>();
            for (int i = 0; i < 3000 && !c.Finished; i++)
            {
                Stage.Frames(1);
            }
            Assert.True(c.Finished);
        }

        [Fact]
        public void ADockBuildingIsPlacedTurnedPaidAndRisesOrTheGhostSaysWhyNot()
        {
            // y asks for the Cantina, which the Camp era does not offer.
            KingCommand king = Marshal();
            Program.Run("press y");
            Assert.Contains("gui: Cantina needs a later age", Program.Screen());

            Program.Run("press v");
            // A house clicked at x −190 lies outside the home circles around (−228, 0), so it is
            // refused and nothing is built.
            Program.Run("wclick -190 10");
            Stage.Frames(3);
            Assert.Contains("gui: Outside your land – build inside the blue circles", Program.Screen());
            Assert.Null(Built(BuildingType.House));

            int wood = Purse.Wood;
            // r turns the ghost before placing; the house placed after it stands at 45 degrees of
            // yaw.
            Program.Run("press r");
            Program.Run("wclick -240 10");
            Structure house = Built(BuildingType.House);
            Assert.NotNull(house);
            Assert.Equal(45f, house.transform.eulerAngles.y, 1);
            // Placing pays at once: the wood is gone before any construction has happened.
            Assert.True(Purse.Wood < wood);
            // Placement mode stays on after a house is placed, so the ghost now sits over that
            // house and reports the obstruction.
            Stage.Frames(3);
            Assert.Contains("gui: Something is in the way", Program.Screen());

            // Further houses are placed until the treasury runs short, and the refusal names what
            // is missing.
            Program.Run("wclick -235 -12");
            Program.Run("wclick -220 -12");
            Assert.Contains("gui: Not enough resources – missing", Program.Screen());
            Program.Run("rclick 960 540");
            Assert.False(king.Placing);

            // The house starts unfinished and rises over frames; once Finished, its health equals
            // MaxHealth.
            Construction c = house.GetComponent<Construction>();
            Assert.False(c.Finished);
            UntilFinished(house);
            Assert.Equal(house.Unit.MaxHealth, house.Unit.Health);
        }

        [Fact]
        public void DraggingAFenceLaysTheLinePieceByPieceAndSumsItUp()
        {
            Marshal();
            // Past the draft, 1 is the dock key whose drag lays palisades.
            Program.Run("press 1");
            // Holding the left button at screen (900, 700) and releasing at (1300, 700) drags a
            // line across the ground.
            Program.Run("mouse 900 700");
            Program.Run("hold leftButton");
            Program.Run("mouse 1300 700");
            Stage.Frames(3);
            Program.Run("release leftButton");
            Stage.Frames(60);
            // The drag yields several separate Palisade structures, and the on-screen message sums
            // them up as wall pieces.
            Assert.True(Structure.All.Count(s => s != null && s.Team == Red && s.Type == BuildingType.Palisade) > 1);
            Assert.Contains("wall pieces", Program.Screen());
        }

        [Fact]
        public void DeleteDemolishesAnOwnBuildingAndRefundsHalf()
        {
            Marshal();
            // With nothing selected, Delete only explains how to use it.
            Program.Run("press delete");
            Assert.Contains("gui: Select your building, then Del", Program.Screen());
            Structure house = Place(-240, 10, BuildingType.House, "press v");
            UntilFinished(house);
            int wood = Purse.Wood;
            // Clicking the finished house's own world point selects it before Delete.
            Program.Run("wclick -240 10");
            Program.Run("press delete");
            Stage.Frames(2);
            Assert.Contains("gui: Building demolished – refunded", Program.Screen());
            Assert.False(house.Unit.Alive);
            // The refund is checked against Demolish.Refund for a House with a one-unit margin
            // below it; any wood earned in the meantime only raises the left side.
            Assert.True(Purse.Wood >= wood + Demolish.Refund(BuildingType.House).Wood - 1);
        }

        [Fact]
        public void NextAgeIsRefusedWithoutSilverThenTheEraAndTheCastleChange()
        {
            Marshal();
            // u asks for the next age; with the starting silver it is refused and the era stays
            // Camp.
            Program.Run("press u");
            Assert.Contains("gui: Not enough silver", Program.Screen());
            Assert.Equal(Era.Camp, MatchState.Instance.EraOf(Red));

            // 120 silver, the Stone resource, is enough to go from Camp to Wood.
            Give(0, 120, 0);
            Program.Run("press u");
            Assert.Equal(Era.Wood, MatchState.Instance.EraOf(Red));
            // Red's CastleView switches models with the era: its Wood object becomes active and
            // its Camp object inactive.
            CastleView castle = UnityEngine.Object.FindObjectsByType<CastleView>(FindObjectsSortMode.None).First(v => v.Team == Red);
            Assert.True(castle.Wood.activeSelf);
            Assert.False(castle.Camp.activeSelf);
        }

        [Fact]
        public void TelegraphResearchComesByCartAndTheStagecoachPaysAfterTheStation()
        {
            Marshal();
            // Shift+U asks for research by telegraph, which is refused with a hint while there is
            // no Telegraph office.
            Program.Run("hold leftShift");
            Program.Run("press u");
            Program.Run("release leftShift");
            Assert.Contains("gui: ordered by telegraph – build the Telegraph office first", Program.Screen());

            // Ages up to Wood, then places a Telegraph office from dock key i at (−240, −5) and
            // waits for it to finish.
            Give(500, 300, 300);
            Program.Run("press u");
            UntilFinished(Place(-240, -5, BuildingType.Telegraph, "press i"));
            // With Shift held, u and then c order research; afterwards TownMilitia is in the
            // on-the-way mask and a stagecoach sets off.
            Program.Run("hold leftShift");
            Program.Run("press u");
            Program.Run("press c");
            Program.Run("release leftShift");
            Assert.Contains("gui: The stagecoach is off to the station", Program.Screen());
            Assert.True(ResearchRules.Has(MatchState.Instance.TechsOnTheWay(Red), Tech.TownMilitia));

            Stagecoach coach = Stagecoach.All.First(s => s.Owner == Red);
            bool atStation = false;
            // Runs until TownMilitia is owned and the coach has despawned, or until 9000 frames
            // have passed; atStation records whether the coach was ever seen spawned in its
            // Inbound state.
            for (int i = 0; i < 9000 && !(ResearchRules.Has(MatchState.Instance.TechMask(Red), Tech.TownMilitia) && !coach.IsSpawned); i++)
            {
                Stage.Frames(1);
                atStation |= coach.IsSpawned && coach.Now == Stagecoach.State.Inbound;
            }
            // Together the asserts require that the coach made its inbound run, is gone, and that
            // the tech moved from on the way to owned.
            Assert.True(atStation);
            Assert.False(coach.IsSpawned);
            Assert.True(ResearchRules.Has(MatchState.Instance.TechMask(Red), Tech.TownMilitia));
        }

        [Fact]
        public void TheSheriffsTelegramBringsFederalDeputiesByTrain()
        {
            Marshal();
            // Counts Red's Guard units before the telegram so they can be compared afterwards.
            int guards = Unit.All.Count(u => u.Team == Red && u.Kind == UnitKind.Guard);
            Program.Run("hold leftShift");
            Program.Run("press t");
            Program.Run("release leftShift");
            // Right after the Shift+T telegram, TelegramLeft for Red reads above zero.
            Assert.True(MatchState.Instance.TelegramLeft(Red) > 0);
            // After 60 seconds Red has more Guard units than before.
            Program.Run("wait 60");
            Assert.True(Unit.All.Count(u => u.Team == Red && u.Kind == UnitKind.Guard) > guards);
        }

        [Fact]
        public void TheMarketSellsALotForDollarsOrSaysWhatIsShort()
        {
            Marshal();
            // Gives 500 wood and 150 silver and ages up before the market is placed with Shift+O
            // at (−215, −5).
            Give(500, 150, 0);
            Program.Run("press u");
            Structure market = Place(-215, -5, BuildingType.Market, "hold leftShift", "press o", "release leftShift");
            UntilFinished(market);
            // Clicking the finished market selects it, and ten frames later its panel offers a lot
            // of 100 wood for $40.
            Program.Run("wclick -215 -5");
            Program.Run("frames 10");
            Assert.Contains("100 wood → $40", Program.Screen());
            int wood = Purse.Wood, dollars = Purse.Gold;
            // The sale takes exactly 100 wood, while gold only has to rise by at least 40.
            Program.Run("click 100 wood");
            Assert.Contains("gui: Sold 100 wood for $40", Program.Screen());
            Assert.Equal(wood - 100, Purse.Wood);
            Assert.True(Purse.Gold >= dollars + 40);
            // The purse cannot cover a lot of 50 silver here, and the refusal names the lot.
            Program.Run("click 50 silver");
            Assert.Contains("gui: Not enough to sell 50 silver", Program.Screen());
        }

        [Fact]
        public void TheArmoryUnlocksTheMedkitFromTheFrontierTown()
        {
            Marshal();
            // In Camp, k is refused with the frontier-town hint; after one age-up to Wood the same
            // key unlocks the medkit for Red.
            Program.Run("press k");
            Assert.Contains("gui: Needs the frontier town", Program.Screen());
            Give(500, 500, 500);
            Program.Run("press u");
            Program.Run("press k");
            Assert.True(MatchState.Instance.MedkitUnlocked(Red));
        }

        [Fact]
        public void GateIsRebuiltFromTheFrontierTownAndGOpensAndClosesIt()
        {
            Marshal();
            // In Camp, g leaves Red without a gate.
            Program.Run("press g");
            Assert.Null(Gate.ForTeam(Red));
            // Gives 200 wood and 120 silver and ages up to Wood; g then rebuilds the gate, which
            // comes back open, and each later g toggles Closed.
            Give(200, 120, 0);
            Program.Run("press u");
            Program.Run("press g");
            Assert.Contains("gui: The gate was rebuilt", Program.Screen());
            Gate gate = Gate.ForTeam(Red);
            Assert.NotNull(gate);
            Assert.False(gate.Closed);
            Program.Run("press g");
            Assert.True(gate.Closed);
            Program.Run("press g");
            Assert.False(gate.Closed);
        }

        [Fact]
        public void APointCutOffFromHomePaysNothingAndSaysSo()
        {
            Marshal();
            // Waits seven seconds so an income rate is on record before it is read.
            Program.Run("wait 7");
            short wood = MatchState.Instance.Stats(Red).RateWood;
            // Makes Red the sawmill's owner by writing its synced owner field directly, without
            // capturing it or linking it to home.
            TerritoryPoint sawmill = TerritoryPoint.All.First(p => p.Kind == PointKind.Sawmill);
            sawmill._owner.Value = (byte)Red;
            // Seven seconds later the point reports not supplied, Red's wood rate has not moved,
            // and the screen names the cut supply line.
            Program.Run("wait 7");
            Assert.False(sawmill.Supplied);
            Assert.Equal(wood, MatchState.Instance.Stats(Red).RateWood);
            Assert.Contains("Supply line cut – a point pays nothing", Program.Screen());
        }

        [Fact]
        public void AnAnsweredSquadCallLeavesTheArmyOverview()
        {
            Marshal();
            // A Red gunslinger from the ArmyOrderTests helper, placed at (−225, 0, 10), calls for
            // orders through the server.
            PlayerAvatar ann = ArmyOrderTests.Gunslinger(Red, new Vector3(-225f, 0f, 10f));
            GameServer.Instance.ServerSquadCall(ann, SquadCallKind.NeedOrders, out _);
            // Holding Tab opens the army overview, where the call's localized yes button shows up.
            Program.Run("hold tab");
            Program.Run("frames 10");
            string yes = Loc.T(SquadCallRules.ButtonYes(SquadCallKind.NeedOrders));
            Assert.Contains(yes, Program.Screen());
            // Clicking that button answers the call, and three frames later the button is gone
            // from the screen.
            Program.Run("click " + yes);
            Program.Run("frames 3");
            Assert.DoesNotContain(yes, Program.Screen());
        }
    }

    // The rules the Marshal's building, demolishing, market, gate and income rest on.
    public class EconomyRuleTests
    {
        /// <summary>
        /// Check takes two teams that must match, a camp-core flag, the health and a distance
        /// measured against SafeRadius.
        /// </summary>
        [Fact]
        public void DemolishRefusesWhatIsNotOursOrInDangerAndRefundsByHealth()
        {
            // The camp-core flag refuses first, even for the owner with full health and no one
            // near.
            Assert.Equal(DemolishResult.CampCore, Demolish.Check(Team.Red, Team.Red, true, 100, 99f));
            Assert.Equal(DemolishResult.NotOwner, Demolish.Check(Team.Blue, Team.Red, false, 100, 99f));
            // Zero health counts as already destroyed.
            Assert.Equal(DemolishResult.AlreadyDestroyed, Demolish.Check(Team.Red, Team.Red, false, 0, 99f));
            // One unit inside SafeRadius is refused, while exactly SafeRadius is allowed.
            Assert.Equal(DemolishResult.EnemyNearby, Demolish.Check(Team.Red, Team.Red, false, 100, Demolish.SafeRadius - 1f));
            Assert.Equal(DemolishResult.Ok, Demolish.Check(Team.Red, Team.Red, false, 100, Demolish.SafeRadius));
            // Refund returns half the cost at full health: 100 and 40 give 50 and 20.
            Assert.Equal(new Cost(50, 20, 0, 0), Demolish.Refund(new Cost(100, 40, 0, 0), 100, 100));
            // It scales with health over max health: at 40 of 100, 100 × 0.5 × 0.4 = 20 and 40 ×
            // 0.5 × 0.4 = 8.
            Assert.Equal(new Cost(20, 8, 0, 0), Demolish.Refund(new Cost(100, 40, 0, 0), 40, 100));
            // Negative health gives a zero refund rather than a negative one.
            Assert.Equal(new Cost(0, 0, 0, 0), Demolish.Refund(new Cost(100, 40, 0, 0), -5, 100));
        }

        [Fact]
        public void AWallLineIsCountedByLengthAndReportedByWhatStopped()
        {
            // Count divides the line length by the piece spacing: 40 / 4 gives 10 pieces.
            Assert.Equal(10, WallLineRules.Count(40f, 4f));
            // A line shorter than one spacing still gets one piece.
            Assert.Equal(1, WallLineRules.Count(0.5f, 4f));
            // 10000 / 4 would be 2500 pieces, so the result is capped at MaxSegments.
            Assert.Equal(WallLineRules.MaxSegments, WallLineRules.Count(10000f, 4f));
            // MessageKey takes the pieces built, the pieces planned, a poor flag, an age flag and
            // a last count; with all five of five built it returns no message.
            Assert.Null(WallLineRules.MessageKey(5, 5, false, false, 0));
            // With three of five built, the poor flag gives MsgBuiltPoor, and a last count of 2
            // gives MsgBuiltBlocked.
            Assert.Equal(WallLineRules.MsgBuiltPoor, WallLineRules.MessageKey(3, 5, true, false, 0));
            Assert.Equal(WallLineRules.MsgBuiltBlocked, WallLineRules.MessageKey(3, 5, false, false, 2));
            // With none built, the age flag and the poor flag each choose their key; otherwise a
            // last count equal to the five planned gives MsgNoneOutside and a count of 2 gives
            // MsgNoneBlocked.
            Assert.Equal(WallLineRules.MsgNoneAge, WallLineRules.MessageKey(0, 5, false, true, 0));
            Assert.Equal(WallLineRules.MsgNonePoor, WallLineRules.MessageKey(0, 5, true, false, 0));
            Assert.Equal(WallLineRules.MsgNoneOutside, WallLineRules.MessageKey(0, 5, false, false, 5));
            Assert.Equal(WallLineRules.MsgNoneBlocked, WallLineRules.MessageKey(0, 5, false, false, 2));
        }

        [Fact]
        public void TheMarketSellsOnlyWhatIsInStockAndEachSaleLowersThePrice()
        {
            // 150 wood and 40 stone, the resource the market sells as silver.
            var purse = new Treasury(wood: 150, gold: 0, stone: 40, food: 0);
            // The fourth flag set gives Over, though there is a market and wood in stock.
            Assert.Equal(SaleVerdict.Over, MarketRules.Check(true, purse, MarketGood.Wood, true));
            Assert.Equal(SaleVerdict.NoMarket, MarketRules.Check(false, purse, MarketGood.Wood, false));
            // 40 silver is not enough for a silver lot, while 150 wood covers a wood lot.
            Assert.Equal(SaleVerdict.NotEnough, MarketRules.Check(true, purse, MarketGood.Silver, false));
            Assert.Equal(SaleVerdict.Ok, MarketRules.Check(true, purse, MarketGood.Wood, false));
            // A sale never takes the price below MinPrice: starting from MinPrice + 0.05 it lands
            // on MinPrice.
            Assert.Equal(MarketRules.MinPrice, MarketRules.AfterSale(MarketRules.MinPrice + 0.05f), 3);
            // From a price of 1, one sale subtracts DropPerSale.
            Assert.Equal(1f - MarketRules.DropPerSale, MarketRules.AfterSale(1f), 3);
            // Recover with 600 brings a price of 0.5 back up to 1.
            Assert.Equal(1f, MarketRules.Recover(0.5f, 600f), 3);
        }

        [Fact]
        public void TheGateComesBackOnlyWhenDownAndPaidFor()
        {
            // An 80-wood purse pays for the gate rebuild in the Wood era.
            var purse = new Treasury(wood: 80, gold: 0, stone: 0, food: 0);
            Assert.True(EraRules.CanRebuildGate(Era.Wood, false, purse));
            // With the middle flag set the rebuild is refused, and it is refused in the Stone era
            // too, with the same purse.
            Assert.False(EraRules.CanRebuildGate(Era.Wood, true, purse));
            Assert.False(EraRules.CanRebuildGate(Era.Stone, false, purse));
        }
    }

    // More of the economy through the start: a point taken by the army, the Baron's and the Desperado's telegrams,
    // the ghost on the steep bank and research clicked in the telegraph menu.
    public class TelegramAndResearchTests
    {
        // Boots, plays alone as Red's Marshal, takes the charter (1 Sheriff, 2 Baron, 3 Desperado) during the
        // draft and pans the camera over the home ground.
        private static void Marshal(string charter)
        {
            // The same boot as EconomyTests.Marshal, under its own temp prefix, with the charter
            // key passed in.
            EngineLoop.LogToConsole = false;
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-economy2-" + Guid.NewGuid().ToString("N")));
            // The same dice each run: the AI marshal's men can take the farm before ours reach it.
            UnityEngine.Random.InitState(1);
            Stage.Frames(5);
            Program.Run("click Red");
            Program.Run("click I want to be the Marshal");
            Program.Run("click Play alone");
            Program.Run("mouse 960 540");
            Stage.Frames(60);
            Program.Run("press " + charter);
            Stage.Frames(240);
            // Holds A for five game seconds after the draft to pan the camera.
            Program.Run("hold a");
            Program.Run("wait 5");
            Program.Run("release a");
        }

        private static Team Red => PlayerAvatar.Local.Team;

        // Boots and plays alone with the menu's clicks, taking no charter, to just past the draft.
        private static void Alone(params string[] clicks)
        {
            // Any menu clicks run before Play alone, and nine seconds of waiting take the match
            // past the draft.
            EngineLoop.LogToConsole = false;
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-economy2-" + Guid.NewGuid().ToString("N")));
            Stage.Frames(5);
            foreach (string click in clicks)
            {
                Program.Run(click);
            }
            Program.Run("click Play alone");
            Program.Run("wait 9");
        }

        /// <summary>
        /// Holds Shift around one key press, as the telegram and research chords need.
        /// </summary>
        private static void Chord(string key)
        {
            Program.Run("hold leftShift");
            Program.Run("press " + key);
            Program.Run("release leftShift");
        }

        [Fact]
        public void TheFarmTakenByTheArmyIsSuppliedFromHomeAndPaysEveryTick()
        {
            Marshal("1");
            // Red's food rate before the farm is taken.
            short food = MatchState.Instance.Stats(Red).RateFood;
            // z, a four-second pan with d and a right click at world point (−30, −60) give the
            // order that takes the farm.
            Program.Run("press z");
            Program.Run("hold d");
            Program.Run("wait 4");
            Program.Run("release d");
            Program.Run("wclick -30 -60 right");
            // Steps frames until FarmPoint belongs to Red, for at most 4000 frames.
            for (int i = 0; i < 4000 && FarmPoint.Instance.Owner != Red; i++)
            {
                Stage.Frames(1);
            }
            Assert.Equal(Red, FarmPoint.Instance.Owner);
            // Seven seconds let the rate count the farm; the new rate must be higher and appear on
            // screen as "+rate".
            Program.Run("wait 7");
            short paid = MatchState.Instance.Stats(Red).RateFood;
            Assert.True(paid > food);
            Assert.Contains("+" + paid, Program.Screen());
            int stock = MatchState.Instance.TreasuryOf(Red).Food;
            Program.Run("wait 12");
            // Over twelve seconds, food must rise by at least two tenths of the rate, less two;
            // paid / 10 is integer division, so a rate of 30 needs stock + 2 × 3 − 2 = stock + 4.
            Assert.True(MatchState.Instance.TreasuryOf(Red).Food >= stock + 2 * (paid / 10) - 2);
        }

        [Fact]
        public void TheBaronsTelegramSendsTheOutlawsAgainstTheEnemyCamp()
        {
            Marshal("2");
            // Charter key 2 gave the Baron doctrine.
            Assert.Equal(Doctrine.Baron, MatchState.Instance.DoctrineOf(Red));
            // Takes every living Bandit and their mean distance to the enemy throne before the
            // telegram.
            Vector3 camp = GameMap.Instance.Throne(Factions.Enemy(Red)).position;
            Unit[] outlaws = Unit.All.Where(u => u != null && u.Alive && u.Kind == UnitKind.Bandit).ToArray();
            float far = outlaws.Average(u => Vector3.Distance(u.transform.position, camp));
            Chord("t");
            Assert.Contains("Telegram sent", Program.Screen());
            // Twenty seconds after the telegram, the same outlaws' mean distance must have shrunk
            // by more than 40.
            Program.Run("wait 20");
            Assert.True(outlaws.Average(u => Vector3.Distance(u.transform.position, camp)) < far - 40f);
        }

        [Fact]
        public void TheDesperadosTelegramBurnsTheEnemysSawmillAndItsPay()
        {
            Marshal("3");
            Team blue = Factions.Enemy(Red);
            // Blue holds a chain of points from its camp out to the sawmill.
            foreach (TerritoryPoint p in TerritoryPoint.All)
            {
                p._owner.Value = (byte)blue;
            }
            // Seven seconds let Blue's wood rate count the points before it is read; seven more
            // after the Desperado's telegram, it must be lower and ResourceNode.IsBurning must
            // hold for at least one of the map's forests.
            Program.Run("wait 7");
            short wood = MatchState.Instance.Stats(blue).RateWood;
            Chord("t");
            Assert.Contains("Telegram sent", Program.Screen());
            Program.Run("wait 7");
            Assert.True(MatchState.Instance.Stats(blue).RateWood < wood);
            Assert.Contains(GameMap.Instance.Forests, ResourceNode.IsBurning);
        }

        [Fact]
        public void TheGhostOnTheSteepBankIsRefused()
        {
            Marshal("1");
            // Red's wood before the attempt, to show that a refused ghost costs nothing.
            int wood = MatchState.Instance.TreasuryOf(Red).Wood;
            Program.Run("press v");
            // At world point (−270, 28) the house is refused as too steep, and none is built.
            Program.Run("wclick -270 28");
            Stage.Frames(3);
            Assert.Contains("gui: Too steep here", Program.Screen());
            Assert.DoesNotContain(Structure.All, s => s != null && s.Team == Red && s.Type == BuildingType.House);
            Assert.Equal(wood, MatchState.Instance.TreasuryOf(Red).Wood);
        }

        [Fact]
        public void ResearchIsClickedInTheTelegraphMenuAndRefusedTooEarly()
        {
            Marshal("1");
            // Resources and the age-up come first, then the Telegraph office is placed with i at
            // (−240, −5) and built for up to 3000 frames.
            MatchState.Instance.ServerAdd(Red, ResourceType.Wood, 500);
            MatchState.Instance.ServerAdd(Red, ResourceType.Stone, 300);
            MatchState.Instance.ServerAdd(Red, ResourceType.Gold, 300);
            Program.Run("press u");
            Program.Run("press i");
            Program.Run("wclick -240 -5");
            Program.Run("rclick 960 540");
            Construction telegraph = Structure.All.First(s => s != null && s.Team == Red && s.Type == BuildingType.Telegraph).GetComponent<Construction>();
            for (int i = 0; i < 3000 && !telegraph.Finished; i++)
            {
                Stage.Frames(1);
            }
            // With the office finished, i opens the telegraph menu, whose icons appear on the
            // screen by name.
            Program.Run("press i");
            Assert.Contains("icon_tech_militia", Program.Screen());

            // Quick loaders need the fort: clicking the icon is refused and nothing is put on the
            // way.
            Program.Run("click icon_tech_loaders");
            Assert.Contains("gui: Needs the fort", Program.Screen());
            Assert.False(ResearchRules.Has(MatchState.Instance.TechsOnTheWay(Red), Tech.QuickLoaders));

            // Silver before militia is ordered; the order spends some at once, puts TownMilitia on
            // the way and shows an ellipsis.
            int silver = MatchState.Instance.TreasuryOf(Red).Stone;
            Program.Run("click icon_tech_militia");
            Stage.Frames(2);
            Assert.True(ResearchRules.Has(MatchState.Instance.TechsOnTheWay(Red), Tech.TownMilitia));
            Assert.True(MatchState.Instance.TreasuryOf(Red).Stone < silver);
            Assert.Contains("…", Program.Screen());
        }

        [Fact]
        public void AnAiMarshalAnnouncesItsCharterAndWiresItsTelegram()
        {
            // With Easy clicked and no Marshal role taken, Red's marshal is an AI that announces
            // its Sheriff charter.
            Alone("click Red", "click Easy");
            Assert.Contains("Sheriff marshal: ", Program.Screen());
            // Polls one second at a time, for at most 40 seconds, until the federal reinforcements
            // telegram appears.
            for (int i = 0; i < 40 && !Program.Screen().Contains("Telegram sent: Federal reinforcements"); i++)
            {
                Program.Run("wait 1");
            }
            Assert.Contains("Telegram sent: Federal reinforcements", Program.Screen());
        }

        [Fact]
        public void AMarshalWhoPicksNoCharterGetsOneByLotAfterTheGraceTime()
        {
            // The player takes the Marshal role but never presses a charter key, so the doctrine
            // starts as None.
            Alone("click Red", "click I want to be the Marshal");
            Assert.Equal(Doctrine.None, MatchState.Instance.DoctrineOf(Red));
            // After ChooseGraceSeconds a valid doctrine has been assigned and announced on screen.
            Program.Run("wait " + DoctrineRules.ChooseGraceSeconds);
            Assert.True(DoctrineRules.IsValid(MatchState.Instance.DoctrineOf(Red)));
            Assert.Contains(" marshal: ", Program.Screen());
        }

        [Fact]
        public void ARestartedMatchStartsWithAnEmptyFeed()
        {
            Marshal("1");
            Chord("t");
            Assert.Contains("Telegram sent", Program.Screen());
            // After ServerRestartMatch and two frames the message feed must be empty, though a
            // telegram line was there before.
            GameServer.Instance.ServerRestartMatch();
            Stage.Frames(2);
            Assert.Empty(MessageFeed.Lines);
        }
    }
}
