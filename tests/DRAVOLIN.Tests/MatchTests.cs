/*
 * Checks the match flow in two ways. Scenario tests boot a fresh world with Stage.Boot, drive it
 * through Program.Run text commands (clicks, key presses, typing, waits) and advance it with
 * Stage.Frames. They then check the screen text from Program.Screen and server singletons such as
 * MatchState.Instance and GameServer. Other tests call the rule classes (LobbyRoster, KingDraft,
 * MarshalRating, SurrenderVote, VictoryTracker, JoinTarget) directly with chosen numbers and need
 * no boot. Because the world is static, every scenario calls Boot first, a second Boot inside a
 * test replaces the running match, and the assembly attribute makes the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;
using DRAVOLIN.Host;
using FishNet;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world: tests take turns in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVOLIN.Tests
{
    // Playing alone, hosting, joining, the lobby and the course of a match, driven through the start as a player
    // would (a second client in this process is not possible: another player's side is tested on the rules).
    public class MatchTests
    {
        /// <summary>
        /// Multiples of this turn match seconds into the frame counts Stage.Frames takes, so 10 *
        /// Second advances 300 frames.
        /// </summary>
        private const int Second = 30; // frames

        /// <summary>
        /// Starts a fresh world in a new, uniquely named temp folder unless a dataPath is passed.
        /// It returns the folder so a later Boot can reopen the same saved data, as the rating test
        /// does.
        /// </summary>
        private static string Boot(bool server = false, string dataPath = null)
        {
            // Keeps engine logging off the console so test output stays readable.
            EngineLoop.LogToConsole = false;
            dataPath ??= Path.Combine(Path.GetTempPath(), "dravolin-match-" + Guid.NewGuid().ToString("N"));
            Stage.Boot(server, dataPath);
            // Runs five frames so the menu is up before the test sends its first command.
            Stage.Frames(5);
            return dataPath;
        }

        /// <summary>
        /// Sends each command in order and fails the test on any non-empty reply, which puts the
        /// reply text into the failure message.
        /// </summary>
        private static void Run(params string[] commands)
        {
            foreach (string c in commands)
            {
                Assert.Equal("", Program.Run(c));
            }
        }

        /// <summary>
        /// A plain substring test on the whole screen text, so a short text also matches inside a
        /// longer line.
        /// </summary>
        private static bool Shown(string text) => Program.Screen().Contains(text);

        // ---- playing alone ----

        [Fact]
        public void PlayAloneTakesTheTeamDifficultyAndModeAndTheAiMarshalPlays()
        {
            Boot();
            // The clicks set team, difficulty and mode before the start, and the assertions below
            // read each choice back from the running match.
            Run("click Red", "click Hard", "click Showdown", "click Play alone");
            // The draft is 8 s, so after 10 s every seat and role is settled.
            Stage.Frames(10 * Second); // past the 8 s draft

            MatchState ms = MatchState.Instance;
            Assert.Equal(MatchMode.Showdown, ms.Mode);
            Assert.Equal(AiDifficulty.Hard, GameServer.Difficulty);
            Assert.Equal(Team.Red, PlayerAvatar.Local.Team);
            // A player without the marshal wish is seated as a gunslinger while the AI takes both
            // marshal posts.
            Assert.Equal(Role.Gunslinger, PlayerAvatar.Local.Role);
            Assert.True(ms.KingIsAI(Team.Blue));
            Assert.Contains(PlayerAvatar.All, p => p.Team == Team.Blue && p.Role == Role.Marshal && p.GetComponent<KingAI>() != null);
            // Hard gives the AI side four more gunmen against one player.
            int Gunmen(Team t) => GuardAI.All.Count(g => g != null && g.Self.Team == t);
            // The 2 is the base count of Blue gunmen the test expects, and the 1 passed in is the
            // number of human players facing them.
            Assert.Equal(2 + AiStrategy.ExtraStartGunmen(AiDifficulty.Hard, 1), Gunmen(Team.Blue));
            Assert.Contains(Unit.All, u => u.Team == Team.Bandits && u.Alive);
            Assert.NotEmpty(TerritoryPoint.All); // the props the scene's spots call for
            // The menu button is gone once the match runs.
            Assert.False(Shown("Play alone"));
            Assert.True(Shown("Camp core: "));   // the top bar of a match in play

            // The AI marshal plays: its men go out and take the town.
            for (int i = 0; i < 60 && ms.DistrictsHeld(Team.Blue) == 0; i++)
            {
                // Polls one second at a time for up to 60 s, stopping as soon as Blue holds a
                // district, so a quick capture does not make the test wait the full minute.
                Stage.Frames(Second);
            }
            Assert.True(ms.DistrictsHeld(Team.Blue) > 0);
        }

        // ---- hosting and joining ----

        [Fact]
        public void HostingShowsTheCodeAndOpensTheLobby()
        {
            Boot();
            Run("click Host a game for friends");
            Stage.Frames(10);

            DirectOnlineService direct = DirectOnlineService.Instance;
            Assert.True(GameServer.LobbyMode);
            // With a relay available the shared text must parse as a game code, not an address.
            Assert.True(JoinTarget.IsCode(direct.ShareText));
            Assert.True(Shown("Game is running. Friends join with the code: " + direct.ShareText));
            Assert.True(Shown("LOBBY"));
            Assert.True(Shown("Game code"));
            // The host sits in the lobby with no avatar until someone starts the match.
            Assert.True(GameServer.Instance.AwaitingStart);
            Assert.Null(PlayerAvatar.Local);
        }

        [Fact]
        public void HostingFallsBackToAnAddressWhenNoCodeCanBeHad()
        {
            Boot();
            var statuses = new List<string>();
            DirectOnlineService direct = DirectOnlineService.Instance;
            // Records every status key the service reports, because the fallback message may
            // already be replaced on screen by the time the frames have run.
            direct.Changed += () => statuses.Add(direct.Status.Key);
            direct.RelayMaxConnections = 500; // more than a relay allocation takes: the code is refused
            Run("click Host a game for friends");
            Stage.Frames(10);

            Assert.Contains("Game codes are unavailable right now – hosting by IP address.", statuses);
            Assert.False(JoinTarget.IsCode(direct.ShareText));
            // ShareText may be empty when no address is known, and then only the port line is
            // expected.
            string shown = direct.ShareText.Length > 0 ? "Friends join with: " + direct.ShareText : "Game is running on port 7770.";
            Assert.True(Shown(shown));
            Assert.True(Shown("Address"));
            Assert.True(Shown("LOBBY"));
        }

        [Fact]
        public void JoiningAnUnknownCodeOrASilentAddressEndsInItsMessageAndTheMenuStaysUsable()
        {
            Boot();
            // The code is typed in lower case with a dash, and the expected message shows it as
            // ABC123.
            Run("type 2 abc-123", "click Join");
            Stage.Frames(5);
            Assert.True(Shown("No game with the code ABC123. Check the code with the host."));

            Run("type 2 127.0.0.1:7999", "click Join");
            // The connecting message is on screen at once, before any frame has run.
            Assert.True(Shown("Connecting to 127.0.0.1:7999…"));
            Assert.True(DirectOnlineService.Instance.IsBusy);
            // Eleven seconds of frames give the attempt to the silent port time to give up.
            Stage.Frames(11 * Second);
            Assert.True(Shown("Could not connect to 127.0.0.1:7999. Check the address and that the host is running."));
            // A failed connection must leave the client stopped, or the following Play alone would
            // start on a half-open client.
            Assert.False(InstanceFinder.NetworkManager.ClientManager.Started);

            // The same menu still starts a solo match after both failures.
            Run("click Play alone");
            Stage.Frames(2 * Second);
            Assert.NotNull(PlayerAvatar.Local);
        }

        [Fact]
        public void JoinTargetTellsCodesFromAddresses()
        {
            // The code and the address with its port are joined through the start (JoiningAnUnknownCode…).
            JoinTarget plain = JoinTarget.Parse("192.168.1.20", 7770);
            // The port passed as the second argument is kept for a bare address.
            Assert.Equal(JoinTargetKind.Address, plain.Kind);
            Assert.Equal(7770, plain.Port);
            Assert.Equal(JoinTargetKind.Address, JoinTarget.Parse("localhost").Kind);

            // Each line below is one way a typed target is refused: too few letters, port zero, an
            // octet over 255, IPv6 and blank input.
            Assert.False(JoinTarget.Parse("123456").IsValid);      // digits only: no code
            Assert.False(JoinTarget.Parse("ABC12").IsValid);       // too short
            Assert.False(JoinTarget.Parse("10.0.0.1:0").IsValid);  // no port 0
            Assert.False(JoinTarget.Parse("300.1.1.1").IsValid);   // not a dotted quad
            Assert.False(JoinTarget.Parse("::1").IsValid);         // IPv6 is refused
            Assert.False(JoinTarget.Parse("   ").IsValid);
        }

        // ---- the lobby ----

        [Fact]
        public void TheLobbySeatsTheHostAsChosenAndStartsTheMatchInTheModePickedThere()
        {
            Boot();
            Run("click Host a game for friends");
            Stage.Frames(10);
            // Squad, mode and difficulty are all picked on the lobby screen rather than the main
            // menu.
            Run("click Join Outfit", "click Squad: any", "click Posse", "click Easy");
            Stage.Frames(3);
            // The host's own roster line reflects the squad choice before the match starts.
            Assert.True(Shown("▶ Player · Coyote · host"));
            Assert.Equal(Team.Blue, LobbyClient.PreferredTeam);   // a reconnect's hello asks for this seat again

            // The assertions after the start check that the lobby choices, not the menu defaults,
            // shaped the match.
            Run("click Start the match");
            Stage.Frames(10);
            MatchState ms = MatchState.Instance;
            PlayerAvatar me = PlayerAvatar.Local;
            Assert.Equal(MatchMode.Posse, ms.Mode);
            Assert.Equal(AiDifficulty.Easy, GameServer.Difficulty);
            Assert.Equal(Team.Blue, me.Team);
            Assert.Equal(Role.Gunslinger, me.Role);
            Assert.Equal(0, me.Squad); // Coyote
            Assert.False(GameServer.Instance.AwaitingStart);
            Assert.False(Shown("LOBBY"));
        }

        [Fact]
        public void TheLobbyMarshalWishMakesTheSoleCandidateMarshal()
        {
            Boot();
            Run("click Host a game for friends");
            Stage.Frames(10);
            // With the host as the only player, the wish makes them the sole candidate, so Start
            // stays available without a draw.
            Run("click I want to be the Marshal");
            Stage.Frames(3);
            Assert.True(Shown("· wants Marshal"));
            Assert.True(Shown("Start the match"));

            Run("click Start the match");
            Stage.Frames(10);
            Assert.Equal(Role.Marshal, PlayerAvatar.Local.Role);
            // A human marshal means that team's king is not run by the AI.
            Assert.False(MatchState.Instance.KingIsAI(PlayerAvatar.Local.Team));
        }

        [Fact]
        public void TheLeaderKicksAnotherPlayerAndLeaveReturnsToTheMenu()
        {
            Boot();
            Run("click Host a game for friends");
            Stage.Frames(10);
            // Another player seated on the host (no second client can run here): the leader's screen shows a kick for them.
            LobbyRoster roster = LobbyServer.Instance.Roster;
            // Seats a member with connection id 99 straight into the host's roster. With the host
            // as leader, the screen then shows a kick button for that member.
            Assert.Equal(RejectReason.None, roster.TryJoin(99, "Ann", "t-ann", Team.Blue, false, false, out _));
            Stage.Frames(3);
            Assert.True(Shown("Ann"));
            // The ✕ next to the other member is the only kick button, since the leader cannot kick
            // themselves.
            Run("click ✕");
            Stage.Frames(3);
            Assert.Null(roster.Find(99));
            Assert.False(Shown("Ann"));

            // Leave stops the server and clears lobby mode, and the main menu comes back.
            Run("click Leave");
            Stage.Frames(3);
            Assert.False(GameServer.LobbyMode);
            Assert.False(InstanceFinder.NetworkManager.ServerManager.Started);
            Assert.True(Shown("Play alone (AI marshals)"));
            Assert.False(Shown("LOBBY"));
        }

        [Fact]
        public void LobbyRosterKicksOnlyForTheLeaderAndSeatsByChoiceOrBalance()
        {
            // Three seats with at most two per team keep the full-lobby and full-team cases within
            // four joins.
            var roster = new LobbyRoster(maxPlayers: 3, maxPerTeam: 2);
            roster.TryJoin(1, "Host", "a", Team.Red, false, true, out _);
            // Bob asks for no team, so he goes where there are fewer: Red has the host, Blue is
            // empty.
            roster.TryJoin(2, "Bob", "b", Team.None, true, false, out LobbyMember bob);
            roster.TryJoin(3, "Cid", "c", Team.Red, false, false, out LobbyMember cid);
            Assert.Equal(Team.Blue, bob.Team);   // balance
            Assert.Equal(Team.Red, cid.Team);    // his choice
            // Three members fill maxPlayers 3, so a fourth is refused whatever team he asks for.
            Assert.Equal(RejectReason.LobbyFull, roster.TryJoin(4, "Dan", "d", Team.Blue, false, false, out _));
            // Red already holds the host and Cid, which is maxPerTeam 2.
            Assert.Equal(RejectReason.TeamFull, roster.TrySetTeam(2, Team.Red));

            Assert.False(roster.Kick(2, 3));     // not the leader
            Assert.False(roster.Kick(1, 1));     // not himself
            Assert.True(roster.Kick(1, 3));
            Assert.Null(roster.Find(3));
            // After Cid is kicked, Bob, who joined with the fifth flag set, is the only candidate
            // on Blue.
            Assert.Equal(new List<int> { 2 }, roster.MarshalCandidates(Team.Blue));

            // Only the leader (id 1) can start, and once started the roster refuses new joins with
            // MatchRunning.
            Assert.False(roster.TryStart(2));
            Assert.True(roster.TryStart(1));
            Assert.Equal(RejectReason.MatchRunning, roster.TryJoin(5, "Eve", "e", Team.Red, false, false, out _));
        }

        // ---- the dedicated server ----

        [Fact]
        public void TheDedicatedServerRunsWithoutAPlayerAndItsMenuStopsIt()
        {
            // A server boot has no local client, so both teams' kings are AI and nothing is drawn
            // on screen.
            Boot(server: true);
            Stage.Frames(10 * Second);
            Assert.True(InstanceFinder.NetworkManager.ServerManager.Started);
            Assert.False(InstanceFinder.NetworkManager.ClientManager.Started);
            Assert.True(MatchState.Instance.KingIsAI(Team.Red) && MatchState.Instance.KingIsAI(Team.Blue));
            Assert.Equal("", Program.Screen());

            // A debug build's menu has the button; the window then shows the server's own menu.
            Debug.isDebugBuild = true;
            // isDebugBuild is static, so the finally block must reset it or later tests would see
            // the debug button.
            try
            {
                // Reboots the same world as a normal client to reach the menu button.
                Boot();
                Run("click Dedicated server");
                Stage.Frames(3);
                Assert.Null(PlayerAvatar.Local);
                Assert.True(Shown("Dedicated server running – players: 0"));
                // Stopping returns the window to the main menu rather than leaving a stopped
                // server screen.
                Run("click Stop the server");
                Stage.Frames(3);
                Assert.False(InstanceFinder.NetworkManager.ServerManager.Started);
                Assert.True(Shown("Play alone (AI marshals)"));
            }
            finally
            {
                Debug.isDebugBuild = false;
            }
        }

        // ---- the draft ----

        [Fact]
        public void TheSoleCandidateIsMarshalAtOnceAndPicksTheCharterByKey()
        {
            Boot();
            Run("click Blue", "click I want to be the Marshal", "click Play alone");
            Stage.Frames(10);
            MatchState ms = MatchState.Instance;
            // Ten frames in, the draft clock is still running, yet the sole candidate is already
            // marshal.
            Assert.True(ms.DraftSeconds > 0);
            Assert.Equal(Role.Marshal, PlayerAvatar.Local.Role);
            Assert.True(Shown("Choose your charter (1 / 2 / 3)"));

            // Key 2 picks the second charter. The next press is ignored because the charter can be
            // chosen only once.
            Run("press 2");
            Assert.Equal(Doctrine.Baron, ms.DoctrineOf(Team.Blue));
            Run("press 3");
            Assert.Equal(Doctrine.Baron, ms.DoctrineOf(Team.Blue)); // once
            Assert.False(Shown("Choose your charter (1 / 2 / 3)"));

            // Nine more seconds run past the 8 s draft, so the clock reads zero and the unfilled
            // Red post has gone to the AI.
            Stage.Frames(9 * Second);
            Assert.Equal(0, ms.DraftSeconds);
            Assert.True(ms.KingIsAI(Team.Red));
            Assert.False(ms.KingIsAI(Team.Blue));
        }

        [Fact]
        public void TheCharterCardsStillChooseAfterTheDraft()
        {
            Boot();
            Run("click I want to be the Marshal", "click Play alone");
            Stage.Frames(10 * Second);
            Team team = PlayerAvatar.Local.Team;
            // After the draft the charter can still be picked by clicking the card's name.
            Run("click Desperado");
            Assert.Equal(Doctrine.Desperado, MatchState.Instance.DoctrineOf(team));
        }

        [Fact]
        public void TheDraftPicksTheBestRatedCandidateOrDrawsAmongEquals()
        {
            // Registering the same id for Blue after Red moves him: Red is left empty.
            var draft = new KingDraft();
            draft.Register(Team.Red, 7);
            draft.Register(Team.Blue, 7);                                      // moved sides
            Assert.Empty(draft.Candidates(Team.Red));
            // With a single candidate the seeded random draw can only return that id.
            Assert.Equal(7, draft.Resolve(Team.Blue, new System.Random(1)));

            // Five up-votes rate above none, and none rates above five down-votes.
            float good = MarshalRating.Score(5, 0), fresh = MarshalRating.Score(0, 0), bad = MarshalRating.Score(0, 5);
            Assert.True(good > fresh && fresh > bad);
            // With the same 2:1 ratio, 30 votes score above 3, so a small sample is held nearer
            // the fresh rating.
            Assert.True(MarshalRating.Score(20, 10) > MarshalRating.Score(2, 1)); // more votes, less damping
            // The best rated index wins even with a roll of 0.99, so the roll only decides among
            // equal scores.
            Assert.Equal(1, MarshalRating.Pick(new[] { bad, good, fresh }, 0.99f));
            // Among two equal scores, roll 0.2 picks the first and 0.7 the second. An empty list
            // gives -1.
            Assert.Equal(0, MarshalRating.Pick(new[] { fresh, fresh }, 0.2f));
            Assert.Equal(1, MarshalRating.Pick(new[] { fresh, fresh }, 0.7f));
            Assert.Equal(-1, MarshalRating.Pick(new float[0], 0.5f));
        }

        // ---- votes and rating ----

        [Fact]
        public void SurrenderAndNoConfidenceAreRefusedWithTheirReasons()
        {
            Boot();
            Run("click I want to be the Marshal", "click Play alone");
            Stage.Frames(10);
            // Escape opens the in-match menu that holds the surrender offer.
            Run("press esc");
            Assert.True(Shown("Offer surrender"));
            Run("click Offer surrender");
            Stage.Frames(3);
            // Refused ten frames in because surrender opens at minute 10, and no winner is set.
            Assert.True(Shown("Surrender is possible from minute 10"));
            Assert.Equal(Team.None, MatchState.Instance.Winner);

            // A second Boot in the same test replaces the match with one where both marshals are
            // AI.
            Boot();
            Run("click Play alone");
            Stage.Frames(10);
            Run("press f6");
            Stage.Frames(3);
            // The screen text is passed as the failure message to show what was drawn instead.
            Assert.True(Shown("The AI commands – there is nobody to vote out"), Program.Screen());
            Assert.False(MatchState.Instance.NoConfidenceVoteOf(PlayerAvatar.Local.Team));
        }

        [Fact]
        public void VotesPassByTheirShareAndFailOnNoesOrTime()
        {
            // 599 s is just under the 600 s minute-10 mark. A last failed vote at 600 s still
            // blocks at 700 s, and the fourth argument set blocks even at 900 s.
            Assert.False(SurrenderRules.CanOffer(599f, -1f, false));
            Assert.True(SurrenderRules.CanOffer(600f, -1f, false));
            Assert.False(SurrenderRules.CanOffer(700f, 600f, false)); // cooldown after a failed vote
            Assert.False(SurrenderRules.CanOffer(900f, -1f, true));

            var surrender = new SurrenderVote();
            // With no voters the vote passes at once.
            Assert.Equal(SurrenderResult.Passed, surrender.Start(new int[0], 0f)); // nobody to ask
            Assert.Equal(SurrenderResult.Pending, surrender.Start(new[] { 1, 2, 3 }, 0f));
            // Three voters need two yes votes under the default share.
            Assert.Equal(2, surrender.Needed);
            Assert.Equal(SurrenderResult.Pending, surrender.Cast(1, true, 1f));
            // Voter 9 is not on the list, so the vote stays pending and only 1 and 2 count.
            Assert.Equal(SurrenderResult.Pending, surrender.Cast(9, true, 1f)); // not a voter
            Assert.Equal(SurrenderResult.Passed, surrender.Cast(2, true, 2f));

            surrender.Start(new[] { 1, 2, 3 }, 0f);
            surrender.Cast(1, false, 1f);
            // Two noes out of three leave at most one yes, under the two needed, so it fails
            // early.
            Assert.Equal(SurrenderResult.Failed, surrender.Cast(2, false, 1f)); // a majority can no longer be had
            surrender.Start(new[] { 1, 2, 3 }, 0f);
            // A single tick of the full vote time fails a vote that got no ballots.
            Assert.Equal(SurrenderResult.Failed, surrender.Tick(SurrenderRules.VoteSeconds));

            var noConfidence = new SurrenderVote(NoConfidenceRules.Share, NoConfidenceRules.VoteSeconds);
            noConfidence.Start(new[] { 1, 2, 3, 4 }, 0f);
            // The no-confidence share needs three of four voters.
            Assert.Equal(3, noConfidence.Needed);
            // Each call changes one input from the passing case: 100 s is too early, a failure at
            // 400 s still cools down at 500 s, one voter is too few, and a running vote blocks.
            // Two voters at 900 s are enough.
            Assert.Equal(NoConfidenceRules.Block.TooEarly, NoConfidenceRules.CanCall(true, 100f, -1f, 4, false));
            Assert.Equal(NoConfidenceRules.Block.Cooldown, NoConfidenceRules.CanCall(true, 500f, 400f, 4, false));
            Assert.Equal(NoConfidenceRules.Block.TooFew, NoConfidenceRules.CanCall(true, 900f, -1f, 1, false));
            Assert.Equal(NoConfidenceRules.Block.VoteRunning, NoConfidenceRules.CanCall(true, 900f, -1f, 4, true));
            Assert.Equal(NoConfidenceRules.Block.Ok, NoConfidenceRules.CanCall(true, 900f, -1f, 2, false));
        }

        [Fact]
        public void MarshalRatingsAreKeptInPlayerPrefs()
        {
            // Keeps the data folder so the third Boot can reopen the ratings saved in it.
            string data = Boot();
            GameServer.ServerRate("Ann", true);
            GameServer.ServerRate("Ann", true);
            GameServer.ServerRate("Ann", false);
            GameServer.ServerRate("", true);
            // A fresh folder starts with no ratings for Ann.
            Boot();
            Assert.Equal((0, 0), GameServer.Rating("Ann"));
            Boot(dataPath: data);
            // Reopening the first folder reads back two up and one down, and the score matches
            // MarshalRating for the same counts.
            Assert.Equal((2, 1), GameServer.Rating("Ann"));
            Assert.Equal(MarshalRating.Score(2, 1), GameServer.RatingScore("Ann"));
        }

        // ---- the end ----

        [Fact]
        public void TheFallenCampCoreEndsTheMatchOnTheEndScreenAndTheMatchRestartsWithThePlayer()
        {
            Boot();
            Run("click Blue", "click Play alone");
            Stage.Frames(10 * Second);
            MatchState first = MatchState.Instance;
            // Damage of twenty times full health makes sure Red's core falls in one hit.
            FortCore red = FortCore.All.First(c => c.Unit.Team == Team.Red);
            red.Unit.ServerDamage(red.Unit.MaxHealth * 20, Team.Blue);
            Stage.Frames(3);

            Assert.Equal(Team.Blue, first.Winner);
            Assert.Equal(VictoryKind.Fort, first.HowWon);
            Assert.True(Shown("VICTORY"));
            Assert.True(Shown("New match in"));
            Assert.True(Shown("The match lasted"));
            Assert.True(Shown("Kills"));
            // The finished match's Red side is kept in MatchState.LastRed for the end screen.
            Assert.NotNull(MatchState.LastRed);

            // Waits the restart delay in seconds plus ten frames so the new match has been set up.
            Stage.Frames((int)GameServer.RestartDelay * Second + 10);
            MatchState next = MatchState.Instance;
            // A new MatchState instance shows the match was rebuilt rather than reset. The player
            // keeps the Blue seat.
            Assert.NotSame(first, next);
            Assert.Equal(Team.None, next.Winner);
            Assert.Equal(2, FortCore.All.Count);
            Assert.Equal(Team.Blue, PlayerAvatar.Local.Team);
            Assert.False(Shown("VICTORY"));
        }

        [Fact]
        public void TheScoreboardIsHeldAndTheFallenMarshalLosesTheMatch()
        {
            Boot();
            Run("click Red", "click Play alone");
            Stage.Frames(10 * Second);
            // The scoreboard shows only while the key is held.
            Run("hold tab");
            Assert.True(Shown("SCOREBOARD"));
            Run("release tab");
            Assert.False(Shown("SCOREBOARD"));

            // Our own marshal (a player) loses it: the end screen asks no one to rate himself.
            Boot();
            Run("click Red", "click I want to be the Marshal", "click Play alone");
            Stage.Frames(10 * Second);
            // Backquote holds the scoreboard as well.
            Run("hold backquote");
            Assert.True(Shown("SCOREBOARD"));
            Run("release backquote");
            MatchState ms = MatchState.Instance;
            // Red's marshal falls, so Blue wins by VictoryKind.Marshal.
            ms.ServerKingKilled(Team.Red);
            ms.ServerWin(Team.Red, VictoryKind.Wealth); // the first win stands
            Stage.Frames(3);
            Assert.Equal(Team.Blue, ms.Winner);
            Assert.Equal(VictoryKind.Marshal, ms.HowWon);
            Assert.True(Shown("DEFEAT"));
            // The loser's only marshal was the player himself, so the end screen offers no rating.
            Assert.False(Shown("Rate your marshal"));
        }

        // The victories MatchState's clock asks for each second: law and wealth once armed, the showdown, time up.
        [Fact]
        public void TheOtherVictoriesComeOnlyOnceArmedAndHeldLongEnough()
        {
            // Ticks one second at a time for up to 4000 s, more than the 30:00 limit, and returns
            // the winner, how it was won and the elapsed time. If nobody wins it returns
            // Team.None, and the Marshal kind only fills the tuple.
            static (Team, VictoryKind, float) RunUntilWon(VictoryTracker v, ValleyHold hold, int redGold, int blueGold)
            {
                for (int s = 1; s <= 4000; s++)
                {
                    Team won = v.Tick(hold, redGold, blueGold, 1f, out VictoryKind how);
                    if (won != Team.None)
                    {
                        return (won, how, v.Elapsed);
                    }
                }
                return (Team.None, VictoryKind.Marshal, v.Elapsed);
            }

            MatchClock posse = MatchModeRules.Clock(MatchMode.Posse); // armed at 10:00, showdown 20:00, end 30:00
            // A hold with no owners anywhere, so only gold can decide.
            var none = new ValleyHold(Team.None, Team.None, 0, 0, Team.None, Team.None, Team.None);
            // The second that arms the clock is the first one held: five minutes later the side wins.

            var wealth = new VictoryTracker();
            wealth.UseClock(posse);
            // Blue has the wealth mark and Red one gold short. Armed at 600 s with the arming
            // second counted as held, the 300 held seconds end at elapsed 899.
            Assert.Equal((Team.Blue, VictoryKind.Wealth, 899f), RunUntilWon(wealth, none, 4999, VictoryTracker.WealthGold));

            var law = new VictoryTracker();
            law.UseClock(posse);
            var redRules = new ValleyHold(Team.Red, Team.Red, 4, 1, Team.None, Team.None, Team.None);
            // Red holding the first two places with counts 4 and 1 wins by law on the same 899 s
            // timeline.
            Assert.Equal((Team.Red, VictoryKind.Law, 899f), RunUntilWon(law, redRules, 0, 0));

            var showdown = new VictoryTracker();
            showdown.UseClock(posse);
            var hallOnly = new ValleyHold(Team.Blue, Team.None, 0, 1, Team.None, Team.None, Team.None);
            // Blue holding only the first place wins the showdown ShowdownSeconds after the
            // showdown begins, less the one second counted at its start.
            Assert.Equal((Team.Blue, VictoryKind.Showdown, posse.ShowdownAt + VictoryTracker.ShowdownSeconds - 1f), RunUntilWon(showdown, hallOnly, 0, 0));

            var timeUp = new VictoryTracker();
            timeUp.UseClock(posse);
            var points = new ValleyHold(Team.None, Team.None, 1, 1, Team.Red, Team.Blue, Team.Red);
            // With only points split in Red's favour, nobody wins earlier and Red leads when the
            // time limit is reached.
            Assert.Equal((Team.Red, VictoryKind.TimeUp, posse.TimeLimit), RunUntilWon(timeUp, points, 0, 0));
            Assert.Equal(Team.None, VictoryTracker.TimeUpLeader(none, 10, 10)); // a dead heat plays on
        }

        // ---- kills, hits and captures credited ----

        [Fact]
        public void KillsDeathsAndAssistsAreTalliedOnTheScoreboardTheEndScreenAndTheJournal()
        {
            // Keeps the data folder to read the match journal written there.
            string data = Boot();
            Run("click Red", "click Play alone");
            Stage.Frames(10 * Second);
            PlayerAvatar me = PlayerAvatar.Local;
            // One gunman from each side to act as teammate and enemy.
            Unit ours = GuardAI.All.First(g => g.Self.Team == Team.Red).Self, theirs = GuardAI.All.First(g => g.Self.Team == Team.Blue).Self;
            List<Unit> outlaws = Unit.All.Where(u => u.Team == Team.Bandits && u.Alive).Take(3).ToList();
            // A one-point hit from the player lands first, so the teammate's kill counts as the
            // player's assist.
            outlaws[0].ServerDamage(1, me.Unit);
            outlaws[0].ServerDamage(1000, ours);   // my hit in the window: an assist
            outlaws[1].ServerDamage(1000, me.Unit);
            outlaws[2].ServerDamage(1000, me.Unit);
            // The player's death, credited to Blue.
            me.Unit.ServerDamage(1000, theirs);
            // Two kills, one death and one assist.
            Assert.Equal((2, 1, 1), (me.Kills, me.Deaths, me.Assists));

            Run("hold tab");
            Assert.True(Shown("SCOREBOARD") && Shown("2 kills"));
            Run("release tab");
            MatchState.Instance.ServerWin(Team.Red, VictoryKind.Wealth);
            Stage.Frames(3);
            // The end screen names the player MVP with his two kills.
            Assert.True(Shown("MVP: Player 0  · Coyote – 2 kills"));
            // Reads the first journal file written under the match's data folder.
            string journal = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "MatchJournal"))[0]);
            Assert.Contains("kill: Player 0 (Red", journal);
            Assert.Contains("=== Red won (Wealth)", journal);
        }

        [Fact]
        public void AnAiGunmanWhoKillsThreeMenCutsANotchAndIsAnnounced()
        {
            Boot();
            Run("click Red", "click Play alone");
            Stage.Frames(10 * Second);
            GuardAI gunman = GuardAI.All.First(g => g.Self.Team == Team.Red);
            // Three kills by the same gunman are taken before any frame runs.
            foreach (Unit foe in Unit.All.Where(u => u.Team == Team.Bandits && u.Alive).Take(3).ToList())
            {
                foe.ServerDamage(1000, gunman.Self);
            }

            Stage.Frames(3);
            Assert.Equal(1, gunman.Notches);
            // The announcement is the notch message formatted with that gunman's nickname.
            Assert.True(Shown(Loc.F(VeteranRules.MsgNotch1, gunman.Nickname)));
        }

        // ---- the match's own news and safeguards ----

        [Fact]
        public void TheMarshalTakesNoDamageBeforeTheMarshalsArrive()
        {
            Boot();
            Run("click Play alone");
            Stage.Frames(10 * Second);
            // At 10 s, before the marshals arrive, any marshal would do, so the first found is
            // used.
            Unit marshal = PlayerAvatar.All.First(p => p.Role == Role.Marshal).Unit;
            // The shot comes from the opposing team, yet health stays full.
            marshal.ServerDamage(10, Factions.Enemy(marshal.Team));
            Assert.Equal(marshal.MaxHealth, marshal.Health);
        }

        [Fact]
        public void AShotAtTheMarshalAlarmsHisTeamOncePerCooldown()
        {
            Boot();
            // Waiting 190 s passes the 3:00 arrival, so the marshal can be hit.
            Run("click Red", "click Play alone", "wait 190"); // the marshals arrive at 3:00
            Unit marshal = PlayerAvatar.All.First(p => p.Team == Team.Red && p.Role == Role.Marshal).Unit;
            marshal.ServerDamage(10, Team.Blue);
            Stage.Frames(3);
            Assert.True(Shown(MarshalAlarm.MsgUnderFire));
            // Eight seconds later the first alarm is off the screen, and a second shot inside the
            // cooldown does not bring it back.
            Run("wait 8");
            marshal.ServerDamage(10, Team.Blue);
            Stage.Frames(3);
            Assert.False(Shown(MarshalAlarm.MsgUnderFire));
        }

        [Fact]
        public void AWinClockThatStartsIsAnnounced()
        {
            Boot();
            // A 620 s wait in the Posse mode passes the 10:00 point from which law and wealth
            // count.
            Run("click Red", "click Posse", "click Play alone", "wait 620"); // law and wealth count from 10:00
            // Twice the wealth mark in gold starts Red's wealth clock, and its start is announced.
            MatchState.Instance.ServerAdd(Team.Red, ResourceType.Gold, VictoryTracker.WealthGold * 2);
            Stage.Frames(2 * Second);
            Assert.True(Shown("and we buy the valley!"));
        }
    }
}
