/*
 * Plays the gunslinger in the first person through a booted game: Play boots a fresh Stage with
 * its own data path, optionally clicks a mode, plays alone, waits out the draft and dismounts.
 * Each test then drives the avatar with keys, mouse moves and clicks through Program.Run and
 * checks the motor, units, the collected log lines and the screen text. Marshal-side steps such as
 * eras, resources, coaches, crates and extra units go through server calls like
 * MatchState.ServerSetEra, GameServer and the NetworkManager's spawn. GunslingerRulesTests calls
 * the rule classes directly with hand-picked numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace DRAVOLIN.Tests
{
    // The gunslinger's first-person play, from the start: "Play alone", then keys, mouse and clicks as a player
    // would. What the Marshal would do (age up, send a coach, drop a crate) is done through the server's own calls.
    public class GunslingerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty log.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        // Boots the start, picks the mode by its button, plays alone and waits out the draft; on foot.
        private PlayerAvatar Play(string mode = null)
        {
            EngineLoop.LogToConsole = false;
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-gun-" + Guid.NewGuid().ToString("N")));
            // Every Unity log message, formatted by Program.LogLine, is collected so tests can
            // look for server lines such as "asked for Ammo" or "lassoed".
            Application.logMessageReceived += (text, stack, type) => _log.Add(Program.LogLine(text, stack, type));
            Stage.Frames(2);
            // An optional mode label, such as "Posse", is clicked before the solo match.
            if (mode != null)
            {
                Program.Run("click " + mode);
            }
            Program.Run("click Play alone");
            // Ten seconds take the match past the draft.
            Program.Run("wait 10");
            PlayerAvatar me = PlayerAvatar.Local;
            Assert.True(me.Mounted);   // the settlement deploys you in the saddle
            // f leaves the saddle, so each test starts on foot.
            Program.Run("press f");
            Assert.False(me.Mounted);
            return me;
        }

        private static string Screen() => Program.Screen();

        // The text is on the screen (the screen is told when it is not).
        private static void Shows(string text)
        {
            string screen = Program.Screen();
            // The failure message carries the whole screen text.
            Assert.True(screen.Contains(text), "\"" + text + "\" is not on the screen:\n" + screen);
        }

        private static T Spawn<T>(NetworkObject prefab, Vector3 at, Team team) where T : Component
        {
            // Instantiates the prefab, spawns it on the server with no owner connection, then sets
            // its team and returns the requested component from the same object.
            NetworkObject nob = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            UnityEngine.Object.FindAnyObjectByType<NetworkManager>().ServerManager.Spawn(nob.gameObject, null);
            nob.GetComponent<Unit>().ServerSetTeam(team);
            return nob.GetComponent<T>();
        }

        // A living foe put in front of the eyes, at the given height offset of its feet.
        private static Unit FoeAhead(PlayerAvatar me, float metres)
        {
            // Picks the first living Bandit still at full health, so once one is hit, the next
            // call returns a different, unhurt one.
            Unit foe = Unit.All.First(u => u.Team == Team.Bandits && u.Alive && u.Health == u.MaxHealth);
            // Places it the given distance ahead along the player's facing.
            foe.transform.position = me.transform.position + me.transform.forward * metres;
            return foe;
        }

        private static void Kill(PlayerAvatar who, Team by)
        {
            // The killer must be a living unit of that team with a GuardAI, and the 1000 damage is
            // credited to it.
            Unit killer = Unit.All.First(u => u.Team == by && u.Alive && u.GetComponent<GuardAI>() != null);
            who.Unit.ServerDamage(1000, killer);
        }

        // ---- the jobs ----

        [Fact]
        public void MoveAimShootReloadSwitchWeaponsAndMedkit()
        {
            PlayerAvatar me = Play("Posse");
            // Distances are read along x, the way the player faces.
            Vector3 start = me.transform.position;
            Program.Run("hold w");
            Program.Run("frames 30");
            Program.Run("release w");
            // Thirty frames of walking with W.
            float walked = me.transform.position.x - start.x;
            Program.Run("hold leftShift");
            Program.Run("hold w");
            Program.Run("frames 30");
            Program.Run("release w");
            Program.Run("release leftShift");
            // The sprint distance is what the second thirty frames added beyond the walk.
            float sprinted = me.transform.position.x - start.x - walked;
            Assert.InRange(walked, 4f, 5.5f);              // WalkSpeed 5 m/s for a second, facing +X
            Assert.True(sprinted > walked * 1.3f);
            // Space lifts the player off the ground at once, and thirty frames let the jump end.
            Program.Run("press space");
            Assert.True(me.transform.position.y > 0.3f);
            Program.Run("frames 30");
            // Left Ctrl crouches while held, and Q leans to −1 while held.
            Program.Run("hold leftCtrl");
            Assert.True(me.Motor.Crouched);
            Program.Run("release leftCtrl");
            Program.Run("hold q");
            Assert.Equal(-1, me.Motor.Lean);
            Program.Run("release q");

            // Out in the field (no friendly gunmen around): a body shot aimed down the sights, then a headshot;
            // damage by GunplayRules, the marker says which.
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            WeaponStats revolver = WeaponStats.Of(WeaponKind.Revolver);
            Unit foe = FoeAhead(me, 8f);
            // The pitch aims low at the body of the foe 8 metres ahead, and the right button aims
            // down the sights while the shot is fired.
            Program.Run("look 0 -60");
            Program.Run("hold rightButton");
            Program.Run("press leftButton");
            Program.Run("release rightButton");
            // At 8 metres the body hit takes exactly GunplayRules.Damage for a revolver shot that
            // is not to the head.
            Assert.Equal(foe.MaxHealth - GunplayRules.Damage(revolver.Damage, false, WeaponKind.Revolver), foe.Health);
            Assert.False(FpsMotor.HitMarkerHead);
            Program.Run("wait 1");
            Unit other = FoeAhead(me, 8f);
            // Aims high at the head of a fresh foe.
            Program.Run("look 0 60");
            Program.Run("hold rightButton");
            Program.Run("press leftButton");
            Program.Run("release rightButton");
            Assert.True(FpsMotor.HitMarkerHead);
            // Math.Max stops the expected health at zero, since a headshot, double the revolver's
            // damage, may be more than the foe has.
            Assert.Equal(Math.Max(0, other.MaxHealth - GunplayRules.Damage(revolver.Damage, true, WeaponKind.Revolver)), other.Health);
            // Two shots from six leave four.
            Assert.Equal(4, me.Motor.Ammo);
            // A crouched gunslinger's head sits lower, and a shot there is still a headshot.
            Program.Run("wait 1");
            // A Blue gunslinger 8 metres ahead is set crouched through ServerSetPose; aiming lower
            // than for the standing head still scores a head hit.
            PlayerAvatar low = Spawn<PlayerAvatar>(GameServer.Instance.SoldierPrefab, me.transform.position, Team.Blue);
            low.ServerInit(Team.Blue, Role.Gunslinger);
            low.Motor.Teleport(me.transform.position + me.transform.forward * 8f);
            low.Motor.ServerSetPose(true, 0);
            Program.Run("look 0 -28");
            Program.Run("hold rightButton");
            Program.Run("press leftButton");
            Program.Run("release rightButton");
            Assert.True(low.Unit.Health < low.Unit.MaxHealth);
            Assert.True(FpsMotor.HitMarkerHead);
            Shows("REVOLVER");

            // R starts a reload that shows "Reloading…"; three seconds later the magazine holds
            // six and the text is gone.
            Program.Run("press r");
            Shows("Reloading…");
            Program.Run("wait 3");
            Assert.Equal(6, me.Motor.Ammo);
            Assert.DoesNotContain("Reloading…", Screen());

            me.Motor.Teleport(GameMap.Instance.Spawn(me.Team).position);
            // K at home: the next class (every class is open in Posse); the shotgunner carries 1 and 3.
            Program.Run("press k");
            Assert.Equal(GunslingerClass.Shotgunner, me.Class);
            Assert.Equal(WeaponKind.Shotgun, me.Motor.CurrentWeapon);
            // As a shotgunner, 1 gives the revolver and 3 the shotgun, while 2 leaves the revolver
            // in hand.
            Program.Run("press 1");
            Assert.Equal(WeaponKind.Revolver, me.Motor.CurrentWeapon);
            Program.Run("press 2");
            Assert.Equal(WeaponKind.Revolver, me.Motor.CurrentWeapon);   // the rifle is the sharpshooter's
            Program.Run("press 3");
            Assert.Equal(WeaponKind.Shotgun, me.Motor.CurrentWeapon);
            Shows("SHOTGUN");

            // The marshal buys the medkit; 4 heals a hurt gunslinger out in the field.
            MatchState ms = MatchState.Instance;
            // The Stone era and 2000 of each resource let the server unlock the medkit for the
            // team.
            ms.ServerSetEra(me.Team, Era.Stone);
            ms.ServerAdd(me.Team, ResourceType.Gold, 2000);
            ms.ServerAdd(me.Team, ResourceType.Wood, 2000);
            ms.ServerAdd(me.Team, ResourceType.Stone, 2000);
            Assert.True(ms.ServerTryUnlockMedkit(me.Team));
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            // Forty damage from a living bandit leaves the player hurt.
            me.Unit.ServerDamage(40, Unit.All.First(u => u.Team == Team.Bandits && u.Alive));
            int hurt = me.Unit.Health;
            // Key 4 uses the medkit; three seconds later health is higher and no charges remain.
            Program.Run("press 4");
            Program.Run("wait 3");
            Assert.True(me.Unit.Health > hurt);
            Assert.Equal(0, me.Motor.MedkitCharges);
        }

        [Fact]
        public void SpotMarksTheFoeAndTheMiddleMousePingIsLabelledOnTheMinimapUntilItFades()
        {
            PlayerAvatar me = Play();
            Unit foe = FoeAhead(me, 10f);
            // z spots the foe 10 metres ahead for the team, and the screen shows its diamond
            // marker.
            Program.Run("press z");
            Assert.True(FogView.Spots.IsSpotted(me.Team, foe.ObjectId, Time.time));
            Shows("gui: ◆");

            Program.Run("look 0 -300");   // down at the ground a few metres ahead
            Program.Run("wait 1");
            // The middle button pings the ground point: a minimap-ping element appears, with a
            // label giving the player's name and a 2 m distance.
            Program.Run("press middleButton");
            Program.Run("frames 2");
            Assert.Contains(Program.Shown(), x => x.element.ClassListContains("minimap-ping"));
            Shows("gui: ★ " + me.PlayerName + " · 2 m");
            // Eight seconds later the label is gone.
            Program.Run("wait 8");
            Assert.DoesNotContain("★ " + me.PlayerName + " ·", Screen());
        }

        [Fact]
        public void OutlawShotDeadShowsInTheKillFeed()
        {
            PlayerAvatar me = Play();
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            Unit foe = FoeAhead(me, 8f);
            // Up to six shots, one a second, stopping once the foe is dead.
            for (int i = 0; i < 6 && foe.Alive; i++)
            {
                Program.Run("press leftButton");
                Program.Run("wait 1");
            }
            // The kill feed lists the killer's name, then "Outlaw", on consecutive lines.
            Shows("gui: " + me.PlayerName + "\ngui: Outlaw\n");   // killer, then victim
        }

        [Fact]
        public void RequestWheelReachesTheMarshalThenWaits()
        {
            PlayerAvatar me = Play();
            // Holding T opens the request wheel, and moving the pointer up by 100 picks Ammo.
            Program.Run("hold t");
            Program.Run("frames 10");
            Program.Run("look 0 100");
            Assert.True(PlayerAvatar.LocalWheelOpen);
            Assert.Equal(RequestKind.Ammo, PlayerAvatar.LocalWheelPick);
            Shows("AMMO");
            // Releasing T sends the pick: the asked message, a server log line and one open
            // request for the team.
            Program.Run("release t");
            Program.Run("frames 3");
            Shows(SupplyRequests.MsgAsked);
            Assert.Contains(_log, l => l.Contains("asked for Ammo"));
            Assert.Equal(1, MatchState.Instance.RequestsOpen(me.Team));

            // The AI marshal answers the oldest ask with a supply crate by the asker, once one may be dropped.
            MatchState.Instance.ServerAdd(me.Team, ResourceType.Gold, 100);
            // With 100 gold and 100 wood, the AI marshal drops a crate; within 15 seconds a crate
            // of the team lies within five metres of the player and no request is left open.
            MatchState.Instance.ServerAdd(me.Team, ResourceType.Wood, 100);
            Program.Run("wait 15");
            Assert.Contains(AmmoCrate.All, c => c.Team == me.Team && Vector3.Distance(c.transform.position, me.transform.position) < 5f);
            Assert.Equal(0, MatchState.Instance.RequestsOpen(me.Team));

            // Asking again so soon is refused with the time left to wait.
            Program.Run("press t");
            Program.Run("frames 2");
            Shows("You can ask again in");
        }

        [Fact]
        public void AmmoRefillsAtACrateAtHomeAndByTheCoach()
        {
            PlayerAvatar me = Play();
            MatchState ms = MatchState.Instance;
            ms.ServerAdd(me.Team, ResourceType.Gold, 2000);
            ms.ServerAdd(me.Team, ResourceType.Wood, 2000);

            // Out in the field nothing refills; by an own crate the pouch fills up.
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            Program.Run("press r");   // a full magazine: no reload
            Program.Run("press leftButton");
            // After one shot, the reload takes one round from the pouch, leaving it one short of
            // PouchSize, and out in the field nothing puts it back.
            Program.Run("press r");
            Program.Run("wait 3");
            int pouch = me.Motor.Reserve;
            Assert.Equal(me.Motor.PouchSize - 1, pouch);
            // A crate dropped two metres ahead fills the pouch within three seconds.
            Assert.Equal(CrateRules.Block.Ok, GameServer.Instance.ServerDropCrate(me.Team, me.transform.position + Vector3.forward * 2f));
            Program.Run("wait 3");
            Assert.Equal(me.Motor.PouchSize, me.Motor.Reserve);

            // At home, free.
            me.Motor.Teleport(GameMap.Instance.Spawn(me.Team).position);
            // At the spawn, the spent round comes back within four seconds without any crate.
            Program.Run("press leftButton");
            Program.Run("press r");
            Program.Run("wait 4");
            Assert.Equal(me.Motor.PouchSize, me.Motor.Reserve);

            // By the own stagecoach on its way, free.
            ms.ServerSetEra(me.Team, Era.Wood);
            // The coach needs the Wood era and is sent before the player moves.
            Assert.Equal(GameServer.CoachVerdict.Ok, GameServer.Instance.ServerSendStagecoach(me.Team));
            Stagecoach coach = Stagecoach.All.First();
            // At (−120, 0, 90), away from the coach, the pouch stays one short.
            me.Motor.Teleport(new Vector3(-120f, 0f, 90f));
            Program.Run("press leftButton");
            Program.Run("press r");
            Program.Run("wait 3");
            Assert.Equal(me.Motor.PouchSize - 1, me.Motor.Reserve);
            // Three metres from the coach the pouch is full again within two seconds.
            me.Motor.Teleport(coach.transform.position + Vector3.right * 3f);
            Program.Run("wait 2");
            Assert.Equal(me.Motor.PouchSize, me.Motor.Reserve);
        }

        [Fact]
        public void DeathShowsTheKillerAndTheSpawnScreenDeploysAtTheCampfire()
        {
            PlayerAvatar me = Play();
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            // b lights the squad campfire out in the field.
            Program.Run("press b");
            Campfire fire = Campfire.Of(me.Team, me.Squad);
            Assert.NotNull(fire);

            Kill(me, Team.Blue);
            Program.Run("frames 3");
            Shows("Killed by");
            // Three seconds after death, the deploy screen lists the places, and the classes that
            // are locked with their reason.
            Program.Run("wait 3");
            string screen = Screen();
            Assert.Contains("WHERE TO DEPLOY", screen);
            Assert.Contains("needs a cantina", screen);   // the shotgun man is locked and says why
            // The lit campfire is already the squad's pick; ↓/↑ walk the standing places, a click picks one.
            Assert.Equal(SpawnChoice.Campfire, me.RespawnWhere);
            // Down and up step between the settlement and the campfire, and clicking either label
            // picks it as well.
            Program.Run("press down");
            Assert.Equal(SpawnChoice.Settlement, me.RespawnWhere);
            Program.Run("press up");
            Assert.Equal(SpawnChoice.Campfire, me.RespawnWhere);
            Program.Run("click ★ Settlement (base)");
            Assert.Equal(SpawnChoice.Settlement, me.RespawnWhere);
            Program.Run("click ✦ Squad campfire");
            Assert.Equal(SpawnChoice.Campfire, me.RespawnWhere);
            // 2 asks for a class that is locked, so NextClass does not change.
            Program.Run("press 2");
            Assert.Equal(GunslingerClass.Deputy, me.NextClass);   // locked: stays
            // Space marks the player ready; within 14 seconds the player is alive again, within 12
            // metres of the campfire on the ground plane.
            Program.Run("press space");
            Shows("READY ✓");
            Program.Run("wait 14");
            Assert.False(me.Dead);
            Vector3 d = me.transform.position - fire.transform.position;
            d.y = 0f;
            Assert.True(d.magnitude < 12f, "deployed " + d.magnitude + " m from the campfire");
        }

        [Fact]
        public void ClassSwitchAtHomeAndTheDocRevivesAFallenTeammate()
        {
            PlayerAvatar me = Play("Posse");
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            // Out in the field K does not change the class: it stays Deputy and the screen says
            // where it can be changed.
            Program.Run("press k");
            Assert.Equal(GunslingerClass.Deputy, me.Class);
            Shows("Change the class in your settlement or at a forward camp");

            // A teammate falls beside a Field Doc; holding F brings him back.
            me.ServerSetClass(GunslingerClass.Doc);
            // A Red teammate spawned 1.5 metres ahead of a player made a Field Doc through the
            // server is killed by a Blue guard.
            PlayerAvatar mate = Spawn<PlayerAvatar>(GameServer.Instance.SoldierPrefab, me.transform.position + Vector3.forward * 1.5f, me.Team);
            mate.ServerInit(me.Team, Role.Gunslinger);
            Program.Run("frames 3");
            Kill(mate, Team.Blue);
            Program.Run("frames 3");
            Assert.True(mate.Dead);
            // Holding F for five seconds beside the body revives him.
            Program.Run("hold f");
            Program.Run("wait 5");
            Program.Run("release f");
            Assert.False(mate.Dead);
        }

        [Fact]
        public void WildHorseIsSaddledAndLeft()
        {
            PlayerAvatar me = Play();
            // Standing 1.5 metres from the first wild horse brings up the saddle prompt; f mounts
            // and f again dismounts.
            Animal horse = Animal.Everyone.First(a => a.Kind == AnimalKind.Horse);
            me.Motor.Teleport(horse.transform.position + Vector3.right * 1.5f);
            Program.Run("frames 2");
            Shows("Saddle the wild horse");
            Program.Run("press f");
            Assert.True(me.Mounted);
            Program.Run("press f");
            Assert.False(me.Mounted);

            // The rider is a retired class (ClassRules.IsRetired): no key reaches it; put on, C ropes the foe ahead.
            me.ServerSetClass(GunslingerClass.Rider);
            // A foe six metres ahead; c writes a lasso line to the log and leaves the foe Stunned.
            Unit foe = FoeAhead(me, 6f);
            Program.Run("press c");
            Assert.Contains(_log, l => l.Contains("lassoed"));
            Assert.True(foe.Stunned);
        }

        [Fact]
        public void DriveTheStagecoachAndManTheGatling()
        {
            PlayerAvatar me = Play();
            // Sending a stagecoach takes the Wood era and gold.
            MatchState.Instance.ServerSetEra(me.Team, Era.Wood);
            MatchState.Instance.ServerAdd(me.Team, ResourceType.Gold, 2000);
            Assert.Equal(GameServer.CoachVerdict.Ok, GameServer.Instance.ServerSendStagecoach(me.Team));
            Stagecoach coach = Stagecoach.All.First();
            // Three metres from the coach the reins prompt shows; f makes the coach
            // me.DrivenCoach.
            me.Motor.Teleport(coach.transform.position + Vector3.right * 3f);
            Program.Run("frames 2");
            Shows("Take the reins");
            Program.Run("press f");
            Assert.Same(coach, me.DrivenCoach);
            Vector3 from = coach.transform.position;
            float yaw = coach.transform.eulerAngles.y;
            // W and D held for two seconds move the coach more than three metres and change its
            // yaw.
            Program.Run("hold w");
            Program.Run("hold d");
            Program.Run("wait 2");
            Program.Run("release d");
            Program.Run("release w");
            Assert.True(Vector3.Distance(from, coach.transform.position) > 3f);
            Assert.NotEqual(yaw, coach.transform.eulerAngles.y);
            Program.Run("press f");
            Assert.Null(me.DrivenCoach);

            // A Gatling of the team is spawned six metres ahead and read through its Cannon
            // component; two metres behind it, the crew prompt shows.
            Cannon gun = Spawn<Cannon>(GameServer.Instance.GatlingPrefab, me.transform.position + Vector3.forward * 6f, me.Team);
            me.Motor.Teleport(gun.transform.position + Vector3.back * 2f);
            Program.Run("frames 2");
            Shows("Man the Gatling");
            Program.Run("press f");
            Assert.Same(gun, me.OperatedGun);
            Unit foe = Unit.All.First(u => u.Team == Team.Bandits && u.Alive);
            foe.transform.position = gun.transform.position + me.transform.forward * 8f;   // where the crewman looks
            // Holding fire for four seconds must hurt the foe placed eight metres out.
            Program.Run("hold leftButton");
            Program.Run("wait 4");
            Program.Run("release leftButton");
            Assert.True(foe.Health < foe.MaxHealth);
            Vector3 at = gun.transform.position;
            // W moves the manned gun more than 0.2 in two seconds, and f leaves it.
            Program.Run("hold w");
            Program.Run("wait 2");
            Program.Run("release w");
            Assert.True(Vector3.Distance(at, gun.transform.position) > 0.2f);
            Program.Run("press f");
            Assert.Null(me.OperatedGun);
        }

        [Fact]
        public void DynamiteIsLaidBlowsDefusedAndTheDynamiterMakesHisLastStand()
        {
            PlayerAvatar me = Play("Posse");
            // K round the classes at home to the dynamiter; the belt fills once the side reaches the fort.
            for (int i = 0; i < ClassRules.Playable.Length && me.Class != GunslingerClass.Dynamiter; i++)
            {
                // Each pass presses K once; the loop stops at the dynamiter, or after as many
                // presses as ClassRules.Playable has classes.
                Program.Run("press k");
            }
            Assert.Equal(GunslingerClass.Dynamiter, me.Class);
            // In the Stone era the belt holds ClassRules.DynamiteSticks for the class.
            MatchState.Instance.ServerSetEra(me.Team, Era.Stone);
            Program.Run("frames 2");
            DynamiteBelt belt = me.GetComponent<DynamiteBelt>();
            Assert.Equal(ClassRules.DynamiteSticks(me.Class), belt.Sticks);
            // 5 lays one stick; the player then moves 40 metres away, and within eight seconds the
            // stick has gone off and been logged, with the player alive.
            Program.Run("press 5");
            Assert.Single(Dynamite.All);
            Vector3 stick = Dynamite.All.First().transform.position;
            me.Motor.Teleport(stick + Vector3.forward * 40f);
            Program.Run("wait 8");
            Assert.Empty(Dynamite.All);
            Assert.False(me.Dead);
            Assert.Contains(_log, l => l.Contains("Dynamite of Red went off"));

            // An enemy stick at the feet: F stamps the fuse out.
            Unit foe = Unit.All.First(u => u.Team == Team.Blue && u.Alive && u.GetComponent<GuardAI>() != null);
            // A Blue guard's stick one metre ahead sets LocalCanDefuse; f stamps it out, and no
            // Blue blast is logged.
            GameServer.Instance.ServerLayDynamite(foe, me.transform.position + Vector3.forward, Quaternion.identity);
            Program.Run("frames 2");
            Assert.True(DynamiteBelt.LocalCanDefuse);
            Program.Run("press f");
            Program.Run("wait 8");
            Assert.Empty(Dynamite.All);
            Assert.DoesNotContain(_log, l => l.Contains("Dynamite of Blue went off"));

            // The dynamiter's last stand (hold H) spends the belt and him.
            Assert.True(belt.Sticks > 0);
            // With sticks left in the belt, holding h for 1.5 seconds kills the player, empties
            // the belt and logs "last stand".
            Program.Run("hold h");
            Program.Run("wait 1.5");
            Program.Run("release h");
            Assert.True(me.Dead);
            Assert.Equal(0, belt.Sticks);
            Assert.Contains(_log, l => l.Contains("last stand"));
        }

        [Fact]
        public void SquadsJoinCallTheMarshalAndLightTheCampfire()
        {
            PlayerAvatar me = Play();
            // With Tab held, 2 and then 7 leave the player leading squad 1 and send "Awaiting
            // orders" to the marshal.
            Program.Run("hold tab");
            Program.Run("press 2");
            Program.Run("press 7");
            Program.Run("release tab");
            Program.Run("frames 3");
            Assert.Equal(1, me.Squad);
            Assert.True(me.SquadLeader);
            Shows("You joined squad Rattler");
            Shows("Sent to the marshal: Awaiting orders");

            // At the spawn the campfire is refused as too close to the settlement, while out at
            // (−150, 0, 60) it is lit.
            Program.Run("press b");
            Assert.Null(Campfire.Of(me.Team, me.Squad));
            Shows("Too close to our settlement");
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            Program.Run("press b");
            Assert.NotNull(Campfire.Of(me.Team, me.Squad));
            // A second b right after is refused with the time until a new campfire is allowed.
            Program.Run("press b");
            Shows("A new campfire in");
        }

        [Fact]
        public void PosseRecruitsFiresAndDisbands()
        {
            PlayerAvatar me = Play();
            // v alone is refused while the marshal has not allowed an escort.
            Program.Run("press v");
            Program.Run("frames 2");
            Shows("has not allowed your squad an escort");
            // With Tab held, 6 allows the squad an escort, as MatchState then reports.
            Program.Run("hold tab");
            Program.Run("press 6");
            Program.Run("release tab");
            Assert.True(MatchState.Instance.EscortAllowed(me.Team, me.Squad));

            // The first guard that can join Red's posse; three metres from it, v recruits.
            GuardAI deputy = GuardAI.All.First(g => g.CanJoinPosse(me.Team));
            me.Motor.Teleport(deputy.transform.position + Vector3.forward * 3f);
            Program.Run("press v");
            Program.Run("frames 5");
            Assert.True(Posse.LocalCount > 0);

            // A foe 20 metres ahead; g makes the posse fire, and within three seconds the foe is
            // hurt.
            Unit foe = FoeAhead(me, 20f);
            Program.Run("press g");
            Program.Run("wait 3");
            Assert.True(foe.Health < foe.MaxHealth);

            // Holding v for 3.5 seconds disbands the posse.
            Program.Run("hold v");
            Program.Run("wait 3.5");
            Program.Run("release v");
            Program.Run("frames 5");
            Assert.Equal(0, Posse.LocalCount);
        }

        [Fact]
        public void ClimbTheOwnTowerAndComeDown()
        {
            PlayerAvatar me = Play();
            me.Motor.Teleport(new Vector3(-150f, 0f, 60f));
            // A Red wood tower two metres to the player's left, spawned by the server.
            GameServer.Instance.ServerSpawnBuilding(BuildingType.WoodTower, me.Team, me.transform.position + Vector3.right * -2f, Quaternion.identity);
            Program.Run("frames 2");
            Shows("Climb the tower");
            // f climbs above a height of 3.5, and f again brings the player back below 0.5.
            Program.Run("press f");
            Assert.True(me.transform.position.y > 3.5f);
            Program.Run("press f");
            Assert.True(me.transform.position.y < 0.5f);
        }
    }

    // The rules the gunslinger's play rests on, called directly.
    public class GunslingerRulesTests
    {
        [Fact]
        public void GunplayDamageHeadshotFalloffPoseAndRewind()
        {
            // A headshot doubles revolver damage: 34 becomes 68.
            Assert.Equal(68, GunplayRules.Damage(34, true, WeaponKind.Revolver));
            Assert.Equal(34, GunplayRules.Damage(34, false, WeaponKind.Revolver));
            Assert.Equal(15, GunplayRules.Damage(10, true, WeaponKind.Shotgun));      // ×1.5 for the shotgun
            // At 30 the full 34 remains; at 50 the value halfway between 34 and its half, 17, is
            // 25.5, returned as 26; at 200 it is 17.
            Assert.Equal(34, GunplayRules.AtDistance(34, WeaponKind.Revolver, 30f));
            Assert.Equal(26, GunplayRules.AtDistance(34, WeaponKind.Revolver, 50f));  // halfway down to half
            Assert.Equal(17, GunplayRules.AtDistance(34, WeaponKind.Revolver, 200f));
            Assert.Equal(34, GunplayRules.AtDistance(34, WeaponKind.Rifle, 200f));    // only the revolver falls off
            // A 1-point hit stays 1 at 200, where half would be 0.5.
            Assert.Equal(1, GunplayRules.AtDistance(1, WeaponKind.Revolver, 200f));

            // LeanOf(false, true) gives 1, and PackPose keeps the crouch and that lean in one
            // byte; LeanOf(true, true) cancels to 0.
            byte pose = GunplayRules.PackPose(true, GunplayRules.LeanOf(false, true));
            Assert.True(GunplayRules.PoseCrouched(pose));
            Assert.Equal(1, GunplayRules.PoseLean(pose));
            Assert.Equal(0, GunplayRules.LeanOf(true, true));
            // A lean of −1 survives packing too.
            Assert.Equal(-1, GunplayRules.PoseLean(GunplayRules.PackPose(false, -1)));

            // RewindTick subtracts the last argument from the client's tick: 100 − 2 = 98.
            Assert.Equal(98u, GunplayRules.RewindTick(100, 100, 2));
            Assert.Equal(100u - GunplayRules.MaxRewindTicks, GunplayRules.RewindTick(100, 50, 2));   // never further than the cap
            Assert.Equal(100u, GunplayRules.RewindTick(100, 120, 2));                             // a tick from the future is ignored
        }

        [Fact]
        public void ReloadAndRefillTakeOnlyWhatThePouchHoldsAndClassesCarryTheirGuns()
        {
            // ReloadTake fills the magazine from the pouch: with 2 of 6 it takes 4, with an empty
            // magazine and 3 in the pouch only 3, and a full magazine or an empty pouch takes
            // nothing.
            Assert.Equal(4, AmmoRules.ReloadTake(2, 6, 36));
            Assert.Equal(3, AmmoRules.ReloadTake(0, 6, 3));
            Assert.Equal(0, AmmoRules.ReloadTake(6, 6, 36));
            Assert.Equal(0, AmmoRules.ReloadTake(0, 6, 0));
            // carry is passed by ref through every call; over 100 calls from 30 toward a cap of
            // 36, the rounds handed out total exactly 6.
            float carry = 0f;
            int given = 0;
            for (int i = 0; i < 100; i++)
            {
                given += AmmoRules.RefillFor(0.5f, 30 + given, 36, ref carry);
            }
            Assert.Equal(6, given);                       // up to the cap, never past it
            // At the cap nothing more is given.
            Assert.Equal(0, AmmoRules.RefillFor(0.5f, 36, 36, ref carry));

            // Carries takes the class, the weapon and a flag: with the flag set, the deputy
            // carries the revolver but not the rifle.
            Assert.True(ClassRules.Carries(GunslingerClass.Deputy, WeaponKind.Revolver, true));
            Assert.False(ClassRules.Carries(GunslingerClass.Deputy, WeaponKind.Rifle, true));
            Assert.False(ClassRules.Carries(GunslingerClass.Shotgunner, WeaponKind.Revolver, false));   // the armory must have it
            Assert.True(ClassRules.Carries(GunslingerClass.Shotgunner, WeaponKind.Shotgun, false));
            // The dynamiter carries no revolver even with the flag set.
            Assert.False(ClassRules.Carries(GunslingerClass.Dynamiter, WeaponKind.Revolver, true));
            Assert.True(ClassRules.IsRetired(GunslingerClass.Rider));
            Assert.True(ClassRules.IsRetired(GunslingerClass.Carpenter));
        }

        [Fact]
        public void SupplyRequestsWaitTheirCooldownAndTheMarshalTakesOnlySoMany()
        {
            var asks = new SupplyRequests();
            // Ask takes the team, the player, two coordinates and the time; player 1 asks at 10.
            Assert.Equal(SupplyRequests.Result.Ok, asks.Ask(Team.Red, 1, 0f, 0f, 10f));
            // One second before the cooldown ends the ask is too soon, and WaitFor reports that
            // one second.
            Assert.Equal(SupplyRequests.Result.TooSoon, asks.Ask(Team.Red, 1, 0f, 0f, 10f + SupplyRequests.CooldownSeconds - 1f));
            Assert.Equal(1f, asks.WaitFor(1, 10f + SupplyRequests.CooldownSeconds - 1f));
            // At exactly 10 + CooldownSeconds the ask goes through.
            Assert.Equal(SupplyRequests.Result.Ok, asks.Ask(Team.Red, 1, 5f, 5f, 10f + SupplyRequests.CooldownSeconds));
            Assert.Equal(1, asks.Count(Team.Red, 41f));   // one open request per player
            // Players 2 to MaxPerTeam fill Red's list, a further player is refused as Full, and
            // Blue's list is counted separately.
            for (int p = 2; p <= SupplyRequests.MaxPerTeam; p++)
            {
                Assert.Equal(SupplyRequests.Result.Ok, asks.Ask(Team.Red, p, 0f, 0f, 41f));
            }
            Assert.Equal(SupplyRequests.Result.Full, asks.Ask(Team.Red, 99, 0f, 0f, 41f));
            Assert.Equal(SupplyRequests.Result.Ok, asks.Ask(Team.Blue, 99, 0f, 0f, 41f));
            // Bandits have no marshal to ask.
            Assert.Equal(SupplyRequests.Result.NoMarshal, asks.Ask(Team.Bandits, 100, 0f, 0f, 41f));

            // The pointer offset decides: (1, 1) is in the dead zone; up gives Ammo, down Fire,
            // right Medic and left Backup, and a sideways part of 10 does not change the pick.
            Assert.Null(RequestWheelRules.Pick(1f, 1f));   // inside the dead zone nothing is picked
            Assert.Equal(RequestKind.Ammo, RequestWheelRules.Pick(0f, 100f));
            Assert.Equal(RequestKind.Fire, RequestWheelRules.Pick(10f, -100f));
            Assert.Equal(RequestKind.Medic, RequestWheelRules.Pick(100f, 10f));
            Assert.Equal(RequestKind.Backup, RequestWheelRules.Pick(-100f, 10f));
        }

        [Fact]
        public void SpawnPlacesSkipWhatIsNotStandingAndCampfiresKeepTheirDistance()
        {
            // Step moves the choice over the places the three flags mark as standing: forward from
            // Settlement with only the middle flag set lands on Campfire, and forward from
            // Campfire wraps back.
            Assert.Equal(SpawnChoice.Campfire, SpawnScreenRules.Step(SpawnChoice.Settlement, 1, false, true, false));
            Assert.Equal(SpawnChoice.Settlement, SpawnScreenRules.Step(SpawnChoice.Campfire, 1, false, true, false));   // wraps round
            // Backward from Settlement with all three flags set lands on Leader; with none set,
            // Settlement stays.
            Assert.Equal(SpawnChoice.Leader, SpawnScreenRules.Step(SpawnChoice.Settlement, -1, true, true, true));
            Assert.Equal(SpawnChoice.Settlement, SpawnScreenRules.Step(SpawnChoice.Settlement, 1, false, false, false));
            // Resolve replaces a choice: Leader with only the first flag set gives Camp, and
            // Campfire with no flags falls back to Settlement.
            Assert.Equal(SpawnChoice.Camp, SquadRules.Resolve(SpawnChoice.Leader, true, false, false));
            Assert.Equal(SpawnChoice.Settlement, SquadRules.Resolve(SpawnChoice.Campfire, false, false, false));

            // CanPlace refuses a non-leader first, then a running cooldown, then each distance
            // below its minimum: home, enemy home, enemy.
            Assert.Equal(SquadRules.PlaceBlock.NotLeader, SquadRules.CanPlace(false, 5f, 10f, 10f, 1f));
            Assert.Equal(SquadRules.PlaceBlock.Cooldown, SquadRules.CanPlace(true, 5f, 10f, 10f, 1f));
            Assert.Equal(SquadRules.PlaceBlock.TooCloseToHome, SquadRules.CanPlace(true, 0f, SquadRules.MinFromHome - 1f, 500f, 500f));
            Assert.Equal(SquadRules.PlaceBlock.EnemyHome, SquadRules.CanPlace(true, 0f, 500f, SquadRules.MinFromEnemyHome - 1f, 500f));
            Assert.Equal(SquadRules.PlaceBlock.EnemyNear, SquadRules.CanPlace(true, 0f, 500f, 500f, SquadRules.MinFromEnemy - 1f));
            Assert.Equal(SquadRules.PlaceBlock.Ok, SquadRules.CanPlace(true, 0f, 500f, 500f, 500f));
        }

        [Fact]
        public void ReinsEscortAndTheWildHorseAskForTheRightMan()
        {
            // With every condition met and the coach at 2, the reins can be taken; each line after
            // this breaks one condition.
            Assert.True(CoachDriveRules.CanTake(true, false, true, true, false, 2f));
            Assert.False(CoachDriveRules.CanTake(false, false, true, true, false, 2f));  // not the dead
            Assert.False(CoachDriveRules.CanTake(true, false, true, false, false, 2f));  // not a standing coach
            Assert.False(CoachDriveRules.CanTake(true, true, true, true, false, 2f));    // not from the saddle
            Assert.False(CoachDriveRules.CanTake(true, false, false, true, false, 2f));  // not the other side's coach
            Assert.False(CoachDriveRules.CanTake(true, false, true, true, true, 2f));    // someone holds the reins
            // Beyond ReachRadius the reins are refused.
            Assert.False(CoachDriveRules.CanTake(true, false, true, true, false, CoachDriveRules.ReachRadius + 1f));

            // CanLead checks squad membership, then leadership, then the marshal's permission.
            Assert.Equal(EscortRules.Block.NotInSquad, EscortRules.CanLead(false, false, true));
            Assert.Equal(EscortRules.Block.NotLeader, EscortRules.CanLead(true, false, true));
            Assert.Equal(EscortRules.Block.NotAllowed, EscortRules.CanLead(true, true, false));
            Assert.Equal(EscortRules.Block.Ok, EscortRules.CanLead(true, true, true));

            var key = new PosseInput();
            // A press shorter than HoldSeconds does nothing while held and recruits on release.
            Assert.Equal(PosseKeyAction.None, key.Tick(true, 0.1f, true));
            Assert.Equal(PosseKeyAction.Recruit, key.Tick(false, 0.1f, true));     // a tap recruits
            key.Tick(true, 0.1f, true);
            // Held until HoldSeconds the key disbands, and the release that follows does nothing.
            Assert.Equal(PosseKeyAction.Disband, key.Tick(true, PosseInput.HoldSeconds, true));
            Assert.Equal(PosseKeyAction.None, key.Tick(false, 0.1f, true));        // the hold was spent on disbanding

            // A wild horse can be caught at exactly WildReach but not half a unit beyond, unless
            // the last flag grants the server's slack.
            Assert.True(HorseRules.CanCatchWild(HorseRules.WildReach, false));
            Assert.False(HorseRules.CanCatchWild(HorseRules.WildReach + 0.5f, false));
            Assert.True(HorseRules.CanCatchWild(HorseRules.WildReach + 0.5f, true));   // the server allows some slack
        }
    }
}
