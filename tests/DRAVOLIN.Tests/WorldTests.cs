using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace DRAVOLIN.Tests
{
    // The world, the AI units and the HUDs, in a match started from the main menu with "Play alone". Timed things
    // are brought near their moment through the rules' own timers (SupplyTrain.Set, VictoryTracker.ShowdownAt,
    // CapturePoint.Set, Bounty.Tick); the rest runs by frames and typed commands.
    public class WorldTests
    {
        private static readonly List<string> Log = new List<string>();
        private static bool _hooked;

        private static PlayerAvatar PlayAlone(out string dataPath)
        {
            EngineLoop.LogToConsole = false;
            if (!_hooked)
            {
                _hooked = true;
                // The log hook is static and lives for the whole test run. Hooking it on every
                // boot would add each line once per earlier test.
                Application.logMessageReceived += (t, s, k) => Log.Add(Program.LogLine(t, s, k));
            }
            // A fresh data folder per match keeps journals from earlier tests out; the
            // single-journal check depends on it.
            dataPath = Path.Combine(Path.GetTempPath(), "dravolin-world-" + Guid.NewGuid().ToString("N"));
            Stage.Boot(server: false, dataPath: dataPath);
            // The log is cleared after the boot, so each test sees only its own match's lines, not
            // the previous test's.
            Log.Clear();
            Stage.Frames(2);
            Program.Run("click Play alone");
            Stage.Frames(300);
            return PlayerAvatar.Local;
        }

        private static PlayerAvatar PlayAlone() => PlayAlone(out _);

        /// <summary>
        /// The private field is looked up by name at run time. A rename makes GetField return null
        /// and the test fail with a null reference rather than a compile error.
        /// </summary>
        private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        private static bool Logged(string text) => Log.Any(l => l.Contains(text));

        [Fact]
        public void HeldPointsAndDistrictsChangeOwnerAndPay()
        {
            PlayerAvatar me = PlayAlone();
            MatchState ms = MatchState.Instance;
            GameServer gs = GameServer.Instance;
            // Starting the bar at 0.9 unowned means a few seconds of standing on the lode finish
            // the capture within the 120 frames.
            gs.Point(CapturePointId.Lode).Set(0.9f, Team.None);
            me.Motor.Teleport(GameMap.Instance.ContestedLode.position);
            Stage.Frames(120);
            Assert.True(Logged("Silver lode: None -> Red"));
            Assert.Equal(Team.Red, ms.PointOwner(CapturePointId.Lode));
            Assert.Contains("SILVER LODE  ·  ours: +8 silver, +4 $ every 6 s", Program.Screen());

            ms.Town.Point(DistrictId.Bank).Set(0.9f, Team.None);
            me.Motor.Teleport(TownDistrict.ById(DistrictId.Bank).transform.position);
            gs.Point(CapturePointId.Station).Set(1f, Team.Red);
            Stage.Frames(200);
            Assert.True(Logged("District Bank: None -> Red"));
            Assert.Contains("BANK  ·  Silver every few seconds", Program.Screen());
            // the 6 s territory pay counts the lode (50 silver a minute) and the station's dollars
            Assert.True(ms.Stats(Team.Red).RateSilver >= 50);
            Assert.True(ms.Stats(Team.Red).RateGold >= 60);
            Assert.Equal(0, ms.Stats(Team.Blue).RateSilver);
        }

        [Fact]
        public void SupplyTrainDeliversToTheStationsHolderAndTheFortTrainsGatlingChangesSides()
        {
            PlayerAvatar me = PlayAlone();
            MatchState ms = MatchState.Instance;
            GameServer gs = GameServer.Instance;
            gs.Point(CapturePointId.Station).Set(1f, Team.Red);
            int gold = ms.Gold(Team.Red);
            // This leaves a second to the train's arrival, so the 45 frames that follow carry it
            // in.
            Field<SupplyTrain>(gs, "_train").Set(1f);
            Stage.Frames(45);
            Assert.True(Logged("Supply train delivered to Red."));
            Assert.Contains("The supply train unloaded for Lawmen: +200 $ and +100 silver", Program.Screen());
            Assert.True(ms.Gold(Team.Red) >= gold + 100);

            // A showdown moment of zero is already past, so the next frames start the showdown and
            // halt the fort train.
            Field<VictoryTracker>(ms, "_victory").ShowdownAt = 0f;
            Stage.Frames(45);
            Assert.True(ms.ShowdownOn);
            Assert.True(Logged("Fort train halted at the station for Red."));
            Cannon gatling = UnityEngine.Object.FindObjectsByType<Cannon>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("Gatling"));
            Assert.Equal(Team.Red, gatling.Team);

            // In these tests the bar's sign goes with the side: +1 is Red's full bar and -1
            // Blue's.
            gs.Point(CapturePointId.Station).Set(-1f, Team.Blue);
            Stage.Frames(10);
            Assert.True(Logged("Fort train changes sides: Blue."));
            Assert.Equal(Team.Blue, gatling.Team);
            Assert.Contains("The enemy holds the station – the fort train's Gatling fires at us", Program.Screen());
        }

        [Fact]
        public void OutlawCampPaysItsBountyAndComesBackAndMilitiaGuardsHeldPoints()
        {
            PlayerAvatar me = PlayAlone();
            MatchState ms = MatchState.Instance;
            GameServer gs = GameServer.Instance;
            List<Unit> bandits = Unit.All.Where(u => u.Team == Team.Bandits && u.Alive).ToList();
            Assert.All(bandits, b => Assert.NotNull(b.GetComponent<BanditAI>()));
            int gold = ms.Gold(Team.Red);
            foreach (Unit b in bandits)
            {
                // 9999 is past any unit's health, so one hit kills, and crediting the kill to the
                // player's unit makes Red the camp's winner.
                b.ServerDamage(9999, me.Unit);
            }
            Stage.Frames(20);
            Assert.True(Logged("Outlaw camp cleared: winner Red (tie False)."));
            Assert.Contains("Lawmen cleared the outlaw camp: +80 $ and +40 silver", Program.Screen());
            Assert.True(ms.Gold(Team.Red) >= gold + 40);

            Bounty bounty = Field<Bounty>(gs, "_bounty");
            // Half a second is left to the respawn, which the 30 frames that follow pass.
            bounty.Tick(bounty.RespawnIn - 0.5f);
            Stage.Frames(30);
            Assert.Equal(bandits.Count, Unit.All.Count(u => u.Team == Team.Bandits && u.Alive));
            Assert.Contains("Outlaws have moved back into their camp", Program.Screen());

            // militia: the research, a held lode, and the 20 s occupation clock
            ms.ServerGrant(Team.Red, Tech.TownMilitia);
            gs.Point(CapturePointId.Lode).Set(1f, Team.Red);
            Vector3 lode = GameMap.Instance.ContestedLode.position;
            // At the 30 frames a second these tests count, a 20 s delay waits 22 × 30 = 660
            // frames. The 2 s spare covers the walk to the post.
            Stage.Frames((int)((MilitiaRules.DelaySeconds + 2f) * 30));
            Assert.Contains(Unit.All, u => u.Team == Team.Red && u.Kind == UnitKind.Guard && u.Alive && Vector3.Distance(u.transform.position, lode) < 15f
                && u.GetComponent<GuardAI>() != null);
        }

        [Fact]
        public void HuntingAShotAnimalIsLootedWithHoldFAndComesBack()
        {
            PlayerAvatar me = PlayAlone();
            MatchState ms = MatchState.Instance;
            Animal cow = UnityEngine.Object.FindAnyObjectByType<Animal>();
            Assert.Equal(AnimalKind.Cow, cow.Kind);
            // Left mounted, the player would be carried with the horse rather than set down by the
            // carcass.
            Program.Run("press f"); // off the horse: it stays at the spawn, out of the carcass's reach
            me.Motor.Teleport(cow.transform.position + new Vector3(0f, 0f, -4f));
            for (int i = 0; i < 8 && cow.GetComponent<Unit>().Alive; i++)
            {
                me.Motor.BotLookAt(cow.transform.position);
                Program.Run("lclick 400 300");
                Stage.Frames(15);
            }
            Assert.False(cow.GetComponent<Unit>().Alive);
            Assert.True(Logged("Cow fell"));

            me.Motor.Teleport(cow.transform.position + new Vector3(1f, 0f, 0f));
            Stage.Frames(20);
            int food = ms.Food(Team.Red);
            Program.Run("hold f");
            // The hold has to last long enough for the loot to finish; 55 frames is a little under
            // two seconds.
            Stage.Frames(55);
            Program.Run("release f");
            Stage.Frames(5);
            Assert.True(Logged("looted a Cow: +40 food, +$0."));
            Assert.True(ms.Food(Team.Red) >= food + 40);
            Assert.Contains("Cow", Program.Screen());

            // it comes back once its time is up and nobody stands near its home
            me.Motor.Teleport(GameMap.Instance.RedSpawn.position);
            foreach (object slot in Field<System.Collections.IList>(GameServer.Instance, "_animals"))
            {
                // Setting every slot's respawn time to now makes them all due on the next check.
                slot.GetType().GetField("RespawnAt").SetValue(slot, Time.time);
            }
            Stage.Frames(60);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Animal>(FindObjectsSortMode.None), a => a.GetComponent<Unit>() != null && a.GetComponent<Unit>().Alive);
        }

        [Fact]
        public void PropsBlastFallHealSlowHurtOpenAndCollapse()
        {
            PlayerAvatar me = PlayAlone();
            GameServer gs = GameServer.Instance;
            Unit near = Unit.All.First(u => u.Kind == UnitKind.Guard && u.Team == Team.Blue && u.Alive);
            KeroseneBarrel barrel = UnityEngine.Object.FindAnyObjectByType<KeroseneBarrel>();
            // The guard is set 2 m from the barrel so he stands inside its blast.
            near.transform.position = barrel.transform.position + new Vector3(2f, 0f, 0f);
            // Damage equal to the barrel's health is exactly enough to blow it up.
            barrel.GetComponent<Unit>().ServerDamage(KeroseneRules.Health, me.Unit);
            Stage.Frames(25);
            Assert.True(Logged("Kerosene barrel blew up"));
            Assert.True(near.Health < near.MaxHealth);

            UnityEngine.Object.FindAnyObjectByType<WaterTower>().GetComponent<Unit>().ServerDamage(9999, me.Unit);
            Stage.Frames(5);
            Assert.True(Logged("Water tower fell"));

            // The player is wounded first so the well has health to give back.
            me.Unit.ServerDamage(50, Team.Blue);
            int hurt = me.Unit.Health;
            me.Motor.Teleport(UnityEngine.Object.FindAnyObjectByType<WellSpring>().transform.position + new Vector3(1f, 0f, 0f));
            Stage.Frames(20);
            Assert.True(me.Unit.Health > hurt);
            Assert.Contains("A drink from the well: +", Program.Screen());

            NetworkObject wire = gs.ServerSpawnBuilding(BuildingType.BarbedWire, Team.Blue, me.transform.position + new Vector3(12f, 0f, 0f), Quaternion.identity);
            Stage.Frames(2);
            int before = me.Unit.Health;
            me.Motor.Teleport(wire.transform.position);
            Stage.Frames(45);
            // Exact float equality holds here because 0.5 and 1 are exact in binary. The wire
            // slows only the side that does not own it.
            Assert.Equal(0.5f, BarbedWire.SpeedMulAt(me.transform.position, Team.Red));
            Assert.Equal(1f, BarbedWire.SpeedMulAt(me.transform.position, Team.Blue));
            Assert.True(me.Unit.Health < before);

            // The gate starts 30 m away so it is shut until the player is moved to 3 m in front of
            // it.
            NetworkObject gate = gs.ServerSpawnBuilding(BuildingType.WallGate, Team.Red, me.transform.position + new Vector3(0f, 0f, 30f), Quaternion.identity);
            Stage.Frames(15);
            Assert.False(gate.GetComponent<WallGate>().Open);
            me.Motor.Teleport(gate.transform.position + new Vector3(0f, 0f, -3f));
            Stage.Frames(15);
            Assert.True(gate.GetComponent<WallGate>().Open);

            // a town building takes blasts until it comes down, for everyone
            GameObject saloon = GameObject.Find("SM_Bld_Saloon");
            Assert.Equal(1, TownRuins.Count);
            // A blast equal to building 0's full health brings it down at once.
            TownRuins.ServerBlast(saloon.transform.position, 5f, TownRuins.HealthOf(0));
            Stage.Frames(3);
            Assert.True(Logged("Town building SM_Bld_Saloon #0 came down."));
            Assert.False(saloon.activeSelf);
        }

        [Fact]
        public void DustStormWarnsCutsRangeAndCalms()
        {
            PlayAlone();
            ValleyWeather weather = UnityEngine.Object.FindAnyObjectByType<ValleyWeather>();
            Assert.Equal(ValleyWeather.Phase.Calm, ValleyWeather.Now);
            // Making the next storm due now starts the warning phase on the next frame.
            typeof(ValleyWeather).GetField("_nextAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(weather, Time.time);
            Stage.Frames(3);
            Assert.Equal(ValleyWeather.Phase.Warning, ValleyWeather.Now);
            Assert.Contains("A dust storm is coming from the plains!", Program.Screen());
            // The 3 spare frames let the warning timer run out before the check.
            Stage.Frames((int)(ValleyWeather.WarningSeconds * 30) + 3);
            Assert.Equal(ValleyWeather.Phase.Storm, ValleyWeather.Now);
            Assert.Equal(ValleyWeather.StormRangeMul, ValleyWeather.RangeMul);
            Assert.Contains("Dust storm! Sight and gun range are cut – a time for raids", Program.Screen());
            // Ending the storm phase now brings the calm back within a few frames.
            typeof(ValleyWeather).GetField("_phaseUntil", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(weather, Time.time);
            Stage.Frames(3);
            Assert.Equal(ValleyWeather.Phase.Calm, ValleyWeather.Now);
            Assert.Equal(1f, ValleyWeather.RangeMul);
            Assert.Contains("The dust settles", Program.Screen());
        }

        [Fact]
        public void HudsPanelsJournalAndDevToolsShowTheMatch()
        {
            PlayerAvatar me = PlayAlone(out string data);
            string screen = Program.Screen();
            Assert.Contains("REVOLVER", screen);            // gunslinger HUD: the gun and its rounds
            Assert.Contains("/ 100", screen);               // health
            Assert.Contains("TOWN 0 / 6", screen);          // capture plates
            Assert.Contains("FOUR WAYS TO WIN", screen);    // objectives
            Assert.Contains("SQUAD COYOTE · 1/5", screen);  // squad strip
            Assert.Contains("Tip", screen);                 // first-game tips
            Assert.DoesNotContain("HOW TO WIN  ·  F2", screen);
            Program.Run("press f2");                        // the objectives panel unfolds
            screen = Program.Screen();
            Assert.Contains("HOW TO WIN  ·  F2", screen);
            Assert.Contains("Districts: we 0 · they 0 of 6", screen);
            // The panel folds, and a third press leaves it as it was when the match started.
            Program.Run("press f2");                        // folded, then bare again as it started
            Program.Run("press f2");

            // the F8 autopilot drives the gunslinger; the probe's switches come from the command line
            NetProbe.ApplyArgs(new[] { "-probe", "-boost" });
            Vector3 from = me.transform.position;
            Program.Run("press f8");
            Assert.True(Autopilot.Enabled);
            // 900 frames is about 30 s, past the probe's t=20 line.
            Stage.Frames(900);
            Assert.True(Vector3.Distance(from, me.transform.position) > 20f);
            Assert.True(Logged("[DRAVOLIN-BOT] Gunslinger Red"));
            Assert.True(Logged("[DRAVOLIN-PROBE] t=20 side=host role=Gunslinger team=R"));
            Assert.True(Logged("[DRAVOLIN-PROBE] boost: both sides in Wood"));


            string[] journal = Directory.GetFiles(Path.Combine(data, "MatchJournal"));
            // Exactly one journal is expected because the data folder is fresh.
            Assert.Single(journal);
            Assert.Contains("match journal of the HOST", File.ReadAllText(journal[0]));
        }

        [Fact]
        public void WorldRulesRefuseWhatIsNotEarned()
        {
            // a contested or unheld station sends the train away empty, and the next comes an interval later
            var train = new SupplyTrain();
            train.Set(1f);
            // A contested station sends the train off empty even though it has arrived.
            TrainResult r = train.Tick(2f, Team.Red, contested: true);
            Assert.Equal(TrainOutcome.LeftEmpty, r.Outcome);
            // Since the 2 s tick ran past the due moment, the next wait starts a full interval on
            // and only the overrun may be gone from it.
            Assert.True(train.IncomingIn > SupplyTrain.IntervalSeconds - 2f);

            // a tie splits the bounty; a camp cleared by nobody pays nothing; a cleared camp ignores late kills
            var bounty = new Bounty();
            bounty.OnBanditKilled(Team.Red);
            bounty.OnBanditKilled(Team.Blue);
            BountyResult tie = bounty.OnCampCleared();
            Assert.True(tie.Tie);
            Assert.Equal(Bounty.HalfReward.Gold, tie.For(Team.Blue).Gold);
            bounty.OnBanditKilled(Team.Red);
            // Once the camp is cleared, a late kill neither reopens nor pays the bounty.
            Assert.False(bounty.OnCampCleared().AnyReward);
            // Tick returns true when the respawn time is reached. A clear of the fresh camp that
            // nobody has shot pays nothing.
            Assert.True(bounty.Tick(Bounty.RespawnSeconds));
            Assert.False(bounty.OnCampCleared().AnyReward);

            // militia: none without the research; a post spawns once, 20 s after a new owner, and a lost man returns later
            Assert.Equal(Team.None, MilitiaRules.PostOwner(Team.Red, 0));
            var posts = new MilitiaPosts();
            posts.Tick(0, Team.Red, false, 0f, out bool spawn, out _);
            Assert.False(spawn);
            // The post spawns exactly when DelaySeconds of holding have passed, and only once. The
            // tick a second later is false.
            posts.Tick(0, Team.Red, false, MilitiaRules.DelaySeconds, out spawn, out _);
            Assert.True(spawn);
            posts.Tick(0, Team.Red, false, MilitiaRules.DelaySeconds + 1f, out spawn, out _);
            Assert.False(spawn);
            posts.Lost(0, 30f);
            // A lost man comes back RespawnSeconds after the loss, counted from the 30 s at which
            // it was lost.
            posts.Tick(0, Team.Red, false, 30f + MilitiaRules.RespawnSeconds, out spawn, out _);
            Assert.True(spawn);
            // A new owner who was contested dismisses the post's man.
            posts.Tick(0, Team.Blue, true, 200f, out spawn, out bool dismiss);
            Assert.True(dismiss);

            // a capture point needs the full bar and freezes while contested
            var point = new CapturePoint();
            // Alone for 19 s leaves the bar short. Five contested seconds add nothing. Another 1.5
            // s of Red alone completes it, so a full bar lies between 19 and 20.5 s of uncontested
            // holding.
            point.Tick(1, 0, 19f);
            Assert.Equal(Team.None, point.Owner);
            point.Tick(1, 1, 5f);
            Assert.True(point.Contested);
            point.Tick(1, 0, 1.5f);
            Assert.Equal(Team.Red, point.Owner);
        }
    }
}

namespace DRAVOLIN.Tests
{
    // The rest of the world's jobs: the shipment cart and the stagecoach, the AI units, and the Marshal's screens.
    public class ShipmentAndMarshalScreenTests
    {
        private static readonly List<string> Log = new List<string>();
        private static bool _hooked;

        private static PlayerAvatar Play(params string[] menu)
        {
            EngineLoop.LogToConsole = false;
            if (!_hooked)
            {
                _hooked = true;
                Application.logMessageReceived += (t, s, k) => Log.Add(Program.LogLine(t, s, k));
            }
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-world2-" + Guid.NewGuid().ToString("N")));
            Log.Clear();
            Stage.Frames(2);
            foreach (string line in menu)
            {
                Program.Run(line);
            }
            Program.Run("click Play alone");
            Stage.Frames(300);
            return PlayerAvatar.Local;
        }

        private static bool Logged(string text) => Log.Any(l => l.Contains(text));

        // Keeps 4 m off the target, aims down the sights (right button held), turns to it and drags the mouse down onto it,
        // then clicks, as often as it takes (at most n shots).
        private static void ShootAt(PlayerAvatar me, Func<Vector3> at, Func<bool> done, int n)
        {
            UnityEngine.InputSystem.Controls.ButtonControl aim = UnityEngine.InputSystem.Mouse.current.FindButton("right");
            aim.Press();
            for (int i = 0; i < n && !done(); i++)
            {
                me.Motor.Teleport(at() + new Vector3(-4f, 0f, 0f));
                me.Motor.BotLookAt(at());
                Vector3 eye = me.Motor.Head.position;
                // This is the angle down from the eye to the target across the 4 m kept off it. An
                // eye 1.6 m above the aim point gives atan2(1.6, 4), about 21.8 degrees down.
                float down = Mathf.Atan2(eye.y - at().y, 4f) * Mathf.Rad2Deg;
                // Dividing by the three sensitivities turns the wanted angle into a raw mouse
                // delta. This holds only while the camera turns by delta times that same product;
                // a change to how look input is scaled makes every shot here miss.
                UnityEngine.InputSystem.Mouse.current.delta.Set(new Vector2(0f, -down / (me.Motor.MouseSensitivity * GameSettings.MouseSensitivity * GameSettings.AimSensitivity)));
                Program.Run("lclick 400 300");
                Stage.Frames(12);
            }
            aim.Release();
            Stage.Frames(1);
        }

        [Fact]
        public void ShipmentCartAndStagecoachAreRobbedAndTheirLootCarriedHome()
        {
            // a match left with the F8 bot on: the next one's keys and shots are the player's again
            Play();
            Program.Run("press f8");
            Stage.Frames(30);
            PlayerAvatar me = Play();
            MatchState ms = MatchState.Instance;
            GameServer gs = GameServer.Instance;
            // Off the horse, the player stands where he is moved, which the shooting and carrying
            // below depend on.
            Program.Run("press f"); // off the horse

            gs.ServerShipNow(Team.Blue, Tech.Cartridges);
            Stage.Frames(5);
            Shipment cart = Shipment.All.Single();
            Vector3 from = cart.transform.position;
            Stage.Frames(150);
            Assert.True(Vector3.Distance(from, cart.transform.position) > 10f); // on its way to their stockpile
            ShootAt(me, () => cart.transform.position + Vector3.up, () => cart.Now != Shipment.State.Cart, 40);
            Assert.Equal(Shipment.State.Ground, cart.Now);
            Assert.Contains("Enemy shipment (", Program.Screen());
            me.Motor.Teleport(cart.transform.position);
            Stage.Frames(5);
            Assert.Equal(Shipment.State.Carried, cart.Now);
            Assert.Contains("We stole the enemy crate (", Program.Screen());
            me.Motor.Teleport(GameMap.Instance.RedStockpile.position + new Vector3(3f, 0f, 0f));
            Stage.Frames(5);
            Assert.True(Logged("Shipment Cartridges of Blue delivered to Red (stolen)."));
            Assert.True(ResearchRules.Has(ms.TechMask(Team.Red), Tech.Cartridges));

            // their stagecoach, loaded at the station and on its way home with two escorts riding it
            ms.ServerSetEra(Team.Blue, Era.Wood);
            ms.ServerAdd(Team.Blue, ResourceType.Wood, 100);
            ms.ServerAdd(Team.Blue, ResourceType.Gold, 100);
            Assert.Equal(GameServer.CoachVerdict.Ok, gs.ServerSendStagecoach(Team.Blue));
            Stagecoach coach = Stagecoach.All.Single();
            coach.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(GameMap.Instance.Station.position + new Vector3(6f, 0f, 0f));
            Stage.Frames(60);
            Assert.Equal(Stagecoach.State.Inbound, coach.Now);
            Assert.True(coach.Gold >= Stagecoach.BaseReward);
            // A copy of the list is walked, so changes to GuardAI.All from the kills cannot affect
            // the loop.
            foreach (GuardAI escort in GuardAI.All.Where(g => g.RidingCoach).ToList())
            {
                escort.Self.ServerDamage(9999, me.Unit);
            }
            ShootAt(me, () => coach.transform.position + Vector3.up, () => coach.Now != Stagecoach.State.Inbound, 40);
            Assert.Equal(Stagecoach.State.Ground, coach.Now);
            Assert.Contains("Enemy strongbox (", Program.Screen());

            // a gunslinger cannot lift it; a deputy sent there can, and carries it home
            me.Motor.Teleport(coach.transform.position);
            Stage.Frames(5);
            Assert.Equal(Stagecoach.State.Ground, coach.Now);
            // The gunslinger is moved out of the box's reach so the deputy can take it.
            me.Motor.Teleport(coach.transform.position + new Vector3(-5f, 0f, 5f));
            GuardAI deputy = GuardAI.All.First(g => g.Self.Team == Team.Red && g.Self.Alive);
            deputy.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(coach.transform.position + new Vector3(-10f, 0f, 0f));
            GameServer.ServerApplyOrder(Team.Red, OrderKind.Move, coach.transform.position, null, new List<GuardAI> { deputy }, out _);
            Stage.Frames(120);
            Assert.Equal(Stagecoach.State.Carried, coach.Now);
            Assert.Contains("We carry a strongbox (", Program.Screen());
            // The loot is read before delivery, since the log and HUD lines are checked against
            // this amount.
            int loot = coach.Gold;
            Vector3 home = GameMap.Instance.RedStockpile.position;
            deputy.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(home + new Vector3(20f, 0f, 0f));
            GameServer.ServerApplyOrder(Team.Red, OrderKind.Move, home, null, new List<GuardAI> { deputy }, out _);
            Stage.Frames(120);
            Assert.True(Logged("Stagecoach of Blue brought " + loot + " $ to Red (robbed)."));
            Assert.Contains("Stagecoach money: +" + loot + " $", Program.Screen());
        }

        [Fact]
        public void MarshalSeesHisResourcesArmyCardsAndTheUnitPanel()
        {
            Play("click I want to be the Marshal", "mouse " + Screen.width / 2 + " " + Screen.height / 2); // the pointer mid-screen: at an edge it pans
            MatchState ms = MatchState.Instance;
            Program.Run("press 1");
            Stage.Frames(280);
            // Zero draft seconds means the draft is over and the Marshal's command screens are up.
            Assert.Equal(0, ms.DraftSeconds);
            string screen = Program.Screen();
            Assert.Contains("ARMY · 2 units", screen);      // army cards
            Assert.Contains("×2", screen);
            Assert.Contains("MARSHAL  ·  LAWMEN", screen);
            Assert.Contains(ms.Gold(Team.Red).ToString(), screen);   // resources

            // the card selects the deputies: the unit panel
            Program.Run("click ×2");
            screen = Program.Screen();
            Assert.Contains("Pistoleros: 2 · health 100 %", screen);
            Assert.Contains("Stance: Hold", screen);
        }
    }
}
namespace DRAVOLIN.Tests
{
    // The AI units at work and the Marshal's screens still unchecked, from "Play alone" as the Marshal of Red (his deputies
    // stand at home on Hold, not under an AI marshal's orders); then the rules they rest on, called directly.
    public class AiUnitAndMinimapTests
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static MatchState Marshal(string charter)
        {
            EngineLoop.LogToConsole = false;
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-world3-" + Guid.NewGuid().ToString("N")));
            Stage.Frames(5);
            Program.Run("click I want to be the Marshal");
            Program.Run("click Play alone");
            Stage.Frames(30);
            Program.Run("press " + charter);
            return MatchState.Instance;
        }

        private static void Chord(string modifier, string key)
        {
            Program.Run("hold " + modifier);
            Program.Run("press " + key);
            Program.Run("release " + modifier);
        }

        /// <summary>
        /// Distances here ignore height, so terrain and agent offsets do not count.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        // The units whose tag the Marshal's HUD shows now (the tags are drawn over the camera, so their state is what he sees).
        private static List<Unit> Tagged()
        {
            MarshalHud hud = UnityEngine.Object.FindAnyObjectByType<MarshalHud>();
            // The tag pool is private, so any rename of _tagPool, Shown or Unit breaks this at run
            // time.
            var pool = (System.Collections.IList)typeof(MarshalHud).GetField("_tagPool", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud);
            var shown = new List<Unit>();
            foreach (object t in pool)
            {
                if ((bool)t.GetType().GetField("Shown").GetValue(t))
                {
                    shown.Add((Unit)t.GetType().GetField("Unit").GetValue(t));
                }
            }
            return shown;
        }

        private static Rect MapRect() => (Rect)typeof(Minimap).GetField("_rect", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // The screen point (y up) of a world point on the minimap as it is shown now.
        private static string OnMap(float x, float z)
        {
            Rect r = MapRect();
            // This maps the world square of half width HalfWorld onto the map rect. x = -HalfWorld
            // lands on r.x and x = 0 on the middle; z is flipped, so z = HalfWorld lands on r.y,
            // the top.
            float sx = r.x + (x / Minimap.HalfWorld + 1f) * 0.5f * r.width;
            float sy = r.y + (1f - z / Minimap.HalfWorld) * 0.5f * r.height;
            // The commands take y up from the bottom while the rect's y runs down from the top,
            // hence the subtraction from the screen height.
            return sx.ToString(Inv) + " " + (Screen.height - sy).ToString(Inv);
        }

        /// <summary>
        /// This is the same cell arithmetic as the fog texture. With a half world of 300 and cells
        /// of 2, x = -175 reads column (−175 + 300) / 2 = 62. A point outside the world gives an
        /// index off the texture.
        /// </summary>
        private static float FogAlpha(Vector3 p) => ExploredFog.Texture.GetPixel((int)((p.x + ExploredMap.DefaultHalfWorld) / ExploredMap.DefaultCell), (int)((p.z + ExploredMap.DefaultHalfWorld) / ExploredMap.DefaultCell)).a;

        [Fact]
        public void DeputiesKeepPostsFollowOrdersTakeCoverDoctorsHealAnimalsRoam()
        {
            Marshal("1");
            Dictionary<Animal, Vector3> grazing = Animal.Everyone.ToDictionary(a => a, a => a.transform.position);
            GuardAI deputy = GuardAI.All.First(g => g.Self.Team == Team.Red);
            GuardAI other = GuardAI.All.Last(g => g.Self.Team == Team.Red);

            // the marshal's order (the call his right click ends in) gives the deputy a new post, where he stops
            Vector3 post = new Vector3(-215f, 0f, -30f);
            GameServer.ServerApplyOrder(Team.Red, OrderKind.Move, post, null, new List<GuardAI> { deputy }, out _);
            Stage.Frames(450);
            Assert.False(deputy.HasOrder);
            Assert.True(Flat(deputy.transform.position, post) < 1.2f);

            // hit by a gunman across open ground, he gets a wall between himself and the gunman; when the gunman falls he is back on post
            GameObject wall = new GameObject("Wall");
            wall.transform.position = post + new Vector3(3f, 0f, -5f);
            BoxCollider box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 3f, 1f);
            box.center = new Vector3(0f, 1.5f, 0f);
            GuardAI gunman = GuardAI.All.First(g => g.Self.Team == Team.Blue);
            Vector3 from = post + new Vector3(0f, 0f, -24f);
            gunman.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(from);
            gunman.ServerOrderMove(from, Vector3.forward);
            bool covered = false;
            for (int i = 0; i < 40 && !covered; i++)
            {
                // Damage of 1 every 15 frames keeps the deputy under fire for up to 40 rounds
                // without killing him.
                deputy.Self.ServerDamage(1, gunman.Self);   // the gunman's hit, whatever the dice make of his aim
                Stage.Frames(15);
                // The line runs from the gunman's chest height to the deputy's. Only the added box
                // counts as cover.
                covered = Physics.Linecast(gunman.transform.position + Vector3.up * 1.5f, deputy.transform.position + Vector3.up * 1.1f, out RaycastHit hit)
                    && hit.collider == box;
            }
            Assert.True(covered);
            Assert.True(Flat(deputy.transform.position, post) > 2f);
            gunman.Self.ServerDamage(9999, Team.Red);
            for (int i = 0; i < 40 && Flat(deputy.transform.position, post) >= 1f; i++)
            {
                Stage.Frames(15);
            }
            Assert.True(Flat(deputy.transform.position, post) < 1f);

            // a doctor heals the wounded deputy at her post
            typeof(GameServer).GetMethod("SpawnHealer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(GameServer.Instance, new object[] { Team.Red });
            other.Self.ServerDamage(60, Team.Blue);
            int hurt = other.Self.Health;
            Stage.Frames(150);
            Assert.True(other.Self.Health >= hurt + 20);

            // the herd has wandered meanwhile, each beast at its own time
            for (int i = 0; i < 60 && grazing.Any(a => Flat(a.Key.transform.position, a.Value) <= 1f); i++)
            {
                Stage.Frames(15);
            }
            Assert.All(grazing, a => Assert.True(Flat(a.Key.transform.position, a.Value) > 1f));
        }

        [Fact]
        public void MarshalSeesTagsMinimapFogOrdersArmyOverviewAndWantedLabels()
        {
            Marshal("1");
            Program.Run("wait 31");
            PlayerAvatar me = PlayerAvatar.Local;
            List<Unit> mine = Unit.All.Where(u => u.Team == Team.Red && u.Kind == UnitKind.Guard).ToList();
            Assert.Equal(2, mine.Count);
            Assert.Equal(mine.OrderBy(u => u.ObjectId), Tagged().OrderBy(u => u.ObjectId));

            // the minimap sits in the console's radar plate; M spreads the big map over the screen and folds it again
            float small = MapRect().width;
            Assert.True(small > 0f);
            Program.Run("press m");
            Assert.True(Minimap.BigOpen);
            Assert.True(MapRect().width > 3f * small);
            Program.Run("press m");
            Assert.False(Minimap.BigOpen);

            // an enemy gunman out in the fog: a left click on the minimap looks there, and he is neither drawn, tagged nor sent
            GuardAI foe = GuardAI.All.First(g => g.Self.Team == Team.Blue);
            Vector3 at = new Vector3(-175f, 0f, 0f);
            foe.GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(at);
            foe.ServerOrderMove(at, Vector3.forward);
            Program.Run("click ×2");
            Assert.Equal(2, me.GetComponent<KingCommand>().Selected.Count);
            Program.Run("lclick " + OnMap(at.x, at.z));
            Stage.Frames(10);
            Assert.True(Mathf.Abs(Camera.main.transform.position.x - at.x) < 8f);
            Assert.False(FogView.IsVisible(foe.Self));
            Assert.False(ServerFog.CanSee(me.Owner, foe.Self));
            Assert.DoesNotContain(foe.Self, Tagged());
            // The unexplored spot's fog is denser than at Red's own throne.
            Assert.True(FogAlpha(at) > FogAlpha(GameMap.Instance.Throne(Team.Red).position));

            // a right click on the minimap marches the selected men within sight of him (out of his gun's reach)
            Program.Run("rclick " + OnMap(-207f, 0f));
            Program.Run("wait 12");
            Assert.All(mine, u => Assert.True(Flat(u.transform.position, new Vector3(-207f, 0f, 0f)) < 4f));
            Assert.True(FogView.IsVisible(foe.Self));
            Assert.True(ServerFog.CanSee(me.Owner, foe.Self));
            Assert.Contains(foe.Self, Tagged());

            // a poster on him (Shift+M, then a click on him): the label over his head
            Program.Run("mouse 960 540");
            Chord("leftShift", "m");
            Program.Run("wclick " + foe.transform.position.x.ToString(Inv) + " " + foe.transform.position.z.ToString(Inv));
            Assert.Single(MatchState.Instance.Wanted);
            Assert.Contains("gui: WANTED $" + WantedRules.PriceOf(WantedTarget.Npc), Program.Screen());

            // Tab held past its threshold: the army overview and the marshal's men
            Program.Run("hold tab");
            Program.Run("frames 12");
            string screen = Program.Screen();
            Assert.Contains("ARMY OVERVIEW", screen);
            Assert.Contains("MARSHAL'S MEN", screen);
            Assert.Contains("Pistoleros 2  ·  health", screen);
            Program.Run("release tab");
            Program.Run("frames 1");
            Assert.DoesNotContain("ARMY OVERVIEW", Program.Screen());
        }

        [Fact]
        public void MinimapDrawsKnownUnitsPinsPlanPipsAndPointNames()
        {
            MatchState ms = Marshal("1");
            Program.Run("mouse 960 540");
            while (ms.DraftSeconds > 0) Stage.Frames(30); // he takes command after the draft
            Program.Run("wait 1");
            int Drawn(string cls) => Program.Shown().Count(s => s.element.ClassListContains(cls));
            string[] Lines() => Program.Screen().Split('\n').Select(l => l.Trim()).ToArray();

            // a dot for each unit the fog lets the map show; the enemy's men out of sight have none
            Assert.Equal(Unit.All.Count(u => u.Alive && FogView.KnownOnMap(u)), Drawn("minimap-unit"));
            Assert.Contains(Unit.All, u => u.Alive && u.Team == Team.Blue && !FogView.KnownOnMap(u));
            Assert.Contains("Station", Lines());   // the radar's names

            // X pins the point under the mouse; Shift+right clicks queue the deputies' orders: their pips
            Program.Run("press x");
            Program.Run("click ×2");
            Program.Run("hold leftShift");
            Program.Run("rclick 900 500");
            Program.Run("rclick 1000 500");
            Program.Run("release leftShift");
            Program.Run("wait 1");
            Assert.Equal(1, Drawn("minimap-pin"));
            Assert.True(Drawn("minimap-pip") >= 2);

            // the big map names every point but the bases
            Program.Run("press m");
            Program.Run("wait 1");
            Assert.Contains("Sheriff's office", Lines());
        }

        [Fact]
        public void StancesCycleAndCoverOnlyShieldsTheStanding()
        {
            Assert.Equal(Stance.Pursue, StanceRules.Next(Stance.Hold));
            Assert.Equal(Stance.Cover, StanceRules.Next(Stance.Pursue));
            Assert.Equal(Stance.Hold, StanceRules.Next(Stance.Cover));
            Assert.True(StanceRules.IsValid(2));
            Assert.False(StanceRules.IsValid(3));

            // Cover takes a quarter off a standing unit's hit: 100 → 75, and 10 → 7.5, which
            // rounds to 8.
            Assert.Equal(75, StanceRules.DamageTaken(Stance.Cover, true, 100));
            Assert.Equal(8, StanceRules.DamageTaken(Stance.Cover, true, 10));     // rounded half up
            Assert.Equal(100, StanceRules.DamageTaken(Stance.Cover, false, 100)); // on the move: all of it
            Assert.Equal(100, StanceRules.DamageTaken(Stance.Hold, true, 100));
            Assert.Equal(0, StanceRules.DamageTaken(Stance.Cover, true, 0));      // a hit turned to nothing stays nothing
        }

        [Fact]
        public void OnlyAnIdleDeputyUnderFireFromAFairDistanceRunsForCover()
        {
            Assert.True(NpcCoverRules.ShouldSeek(true, false, false, Stance.Hold, 20f, 32f));
            Assert.False(NpcCoverRules.ShouldSeek(false, false, false, Stance.Hold, 20f, 32f));   // nobody shoots
            Assert.False(NpcCoverRules.ShouldSeek(true, true, false, Stance.Hold, 20f, 32f));     // an order comes first
            Assert.False(NpcCoverRules.ShouldSeek(true, false, true, Stance.Hold, 20f, 32f));     // so does the posse
            Assert.False(NpcCoverRules.ShouldSeek(true, false, false, Stance.Pursue, 20f, 32f));  // pursuers chase instead

            // too close is answered on the spot; beyond a quarter past the gun's range is not worth the run
            Assert.False(NpcCoverRules.ShouldSeek(true, false, false, Stance.Hold, NpcCoverRules.MinShooterDistance - 0.1f, 32f));
            Assert.True(NpcCoverRules.ShouldSeek(true, false, false, Stance.Hold, NpcCoverRules.MinShooterDistance, 32f));
            Assert.True(NpcCoverRules.ShouldSeek(true, false, false, Stance.Hold, 40f, 32f));
            Assert.False(NpcCoverRules.ShouldSeek(true, false, false, Stance.Hold, 40.1f, 32f));
        }

        [Fact]
        public void CoachGuardsRideStandByTheBoxOrGoHome()
        {
            Assert.Equal(CoachGuardRules.Duty.Ride, CoachGuardRules.DutyOf(true, true));
            Assert.Equal(CoachGuardRules.Duty.GuardBox, CoachGuardRules.DutyOf(true, false));
            Assert.Equal(CoachGuardRules.Duty.GoHome, CoachGuardRules.DutyOf(false, true));   // a lost coach is lost, rolling or not
            Assert.Equal(CoachGuardRules.Duty.GoHome, CoachGuardRules.DutyOf(false, false));
        }

        [Fact]
        public void TheCoachsGaitFollowsTheThrottle()
        {
            Assert.Equal(CoachDriveRules.DriveSpeed, CoachDriveRules.TargetSpeed(2f, false));   // clamped to full
            Assert.Equal(CoachDriveRules.WhipSpeed, CoachDriveRules.TargetSpeed(1f, true));
            Assert.Equal(-CoachDriveRules.ReverseSpeed, CoachDriveRules.TargetSpeed(-1f, true)); // the whip does not hurry a reversing team
            Assert.Equal(0f, CoachDriveRules.TargetSpeed(0f, true));

            // Speeding up goes at 3 per second, so 0 reaches 3 after 1 s, not the 6.5 asked.
            // Slowing and turning the gait round go at 6 per second, which is where 6 → 3 in 0.5 s
            // and 2 → -1 in 0.5 s come from.
            Assert.Equal(3f, CoachDriveRules.Approach(0f, 6.5f, 1f));
            Assert.Equal(3f, CoachDriveRules.Approach(6f, 0f, 0.5f));    // slowing is twice as quick
            Assert.Equal(-1f, CoachDriveRules.Approach(2f, -2f, 0.5f));  // so is turning the gait round
            // The step stops on the target and does not overshoot: 6 with 6 per second for 1 s
            // gives exactly 0.
            Assert.Equal(0f, CoachDriveRules.Approach(6f, 0f, 1f));      // and it stops on the target
            // A zero time step leaves the speed where it is.
            Assert.Equal(4f, CoachDriveRules.Approach(4f, 0f, 0f));

            Assert.Equal(32.5f, CoachDriveRules.Turn(1f, 1f, 1f));       // half lock at half the full-turn speed
            Assert.Equal(-65f, CoachDriveRules.Turn(1f, -4f, 1f));       // reversing steers the other way
            Assert.Equal(0f, CoachDriveRules.Turn(1f, 0f, 1f));
        }

        [Fact]
        public void TabTappedIsATapTabHeldOpensAndClosesTheOverviewOnce()
        {
            var tab = new TabChord();
            // The frame Tab goes down adds no time, so even a long first frame cannot count as a
            // hold.
            Assert.Equal(TabChord.Event.None, tab.Tick(true, 5f));     // the press frame's time does not count
            Assert.Equal(TabChord.Event.Tap, tab.Tick(false, 0.02f));
            Assert.Equal(TabChord.Event.None, tab.Tick(false, 0.02f)); // nothing is held

            tab.Tick(true, 0.02f);
            // A negative frame time is ignored, so the 0.2 s before HoldStart plus the 0.1 s that
            // follows put the hold threshold between 0.2 and 0.3 s.
            Assert.Equal(TabChord.Event.None, tab.Tick(true, -1f));    // a clock going back does not count either
            Assert.Equal(TabChord.Event.None, tab.Tick(true, 0.2f));
            Assert.Equal(TabChord.Event.HoldStart, tab.Tick(true, 0.1f));
            Assert.True(tab.Holding);
            Assert.Equal(TabChord.Event.None, tab.Tick(true, 1f));     // opened once
            Assert.Equal(TabChord.Event.HoldEnd, tab.Tick(false, 0.02f));

            tab.Tick(true, 0.02f);
            tab.Tick(true, TabChord.HoldSeconds);
            // After Cancel the release must yield neither HoldEnd nor Tap, so a cancelled hold
            // leaves no pending event behind.
            tab.Cancel();                                              // the match ended under the held key
            Assert.False(tab.Holding);
            Assert.Equal(TabChord.Event.None, tab.Tick(false, 0.02f)); // neither a close nor a tap follows
        }

        [Fact]
        public void SightEndsAtItsRimSpotsLastAndOnlyExtend()
        {
            // A 3-4-5 triangle puts the target exactly on the 5 m rim, which still counts as in
            // sight. A hundredth further out does not.
            Assert.True(FogRules.InSight(3f, 4f, 5f));                 // the rim is in sight
            Assert.False(FogRules.InSight(3f, 4.01f, 5f));
            Assert.False(FogRules.InSight(0f, 0f, 0f));                // no sight, not even underfoot
            Assert.True(FogRules.CanSpot(FogRules.SpotRange, 0f));
            Assert.False(FogRules.CanSpot(0f, FogRules.SpotRange + 0.1f));
            // A negative last reveal means none has happened yet. Otherwise one second since the
            // last reveal is due and half a second is not.
            Assert.True(FogRules.ShotRevealDue(5f, -1f));              // never revealed yet
            Assert.False(FogRules.ShotRevealDue(5f, 4.5f));
            Assert.True(FogRules.ShotRevealDue(5f, 4f));

            var board = new SpotBoard();
            board.Spot(Team.Bandits, 7, 0f);                           // only the two sides spot
            Assert.False(board.IsSpotted(Team.Bandits, 7, 1f));
            // A spot with a 30 s span lasts until t = 30 exclusive, as the check at 30 shows.
            board.Spot(Team.Red, 7, 0f, 30f);
            board.Spot(Team.Red, 7, 1f);                               // a shorter re-spot does not cut the first
            Assert.True(board.IsSpotted(Team.Red, 7, 20f));
            Assert.False(board.IsSpotted(Team.Blue, 7, 20f));          // per side
            Assert.False(board.IsSpotted(Team.Red, 7, 30f));           // over at its end
            board.Spot(Team.Red, 7, 40f);
            board.Spot(Team.Blue, 7, 40f);
            board.Spot(Team.Red, 8, 40f);
            board.Forget(7);                                           // gone for every side; the others stay
            Assert.False(board.IsSpotted(Team.Red, 7, 41f));
            Assert.False(board.IsSpotted(Team.Blue, 7, 41f));
            Assert.True(board.IsSpotted(Team.Red, 8, 41f));
        }

        [Fact]
        public void TheKillFeedNamesPeopleAndOutlawsOnlyWhenAPlayerShotThem()
        {
            Assert.True(KillFeed.Worth(UnitKind.Bandit, UnitKind.Soldier));
            Assert.True(KillFeed.Worth(UnitKind.Bandit, UnitKind.King));
            Assert.False(KillFeed.Worth(UnitKind.Bandit, UnitKind.Guard));
            Assert.False(KillFeed.Worth(UnitKind.Bandit, null));
            Assert.True(KillFeed.Worth(UnitKind.Guard, UnitKind.Bandit));
            Assert.True(KillFeed.Worth(UnitKind.Healer, null));
            Assert.True(KillFeed.Worth(UnitKind.Soldier, UnitKind.Bandit));
            Assert.False(KillFeed.Worth(UnitKind.Building, UnitKind.Soldier));   // no buildings, whoever burnt them
            Assert.False(KillFeed.Worth(UnitKind.Gate, UnitKind.King));
        }
    }
}
