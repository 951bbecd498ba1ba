using System;
using System.IO;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world: tests take turns in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVOLIN.Tests
{
    // The start's own setup (the same Stage the program boots), driven as a player would: the main menu, then "Play alone".
    public class StartTests
    {
        [Fact]
        public void PlayAloneStartsAMatchAgainstAnAiMarshal()
        {
            EngineLoop.LogToConsole = false;
            Stage.Boot(server: false, dataPath: Path.Combine(Path.GetTempPath(), "dravolin-start-" + Guid.NewGuid().ToString("N")));
            Stage.Frames(5);
            Assert.Contains("Play alone (AI marshals)", Program.Screen());

            Program.Run("click Blue");
            Program.Run("click Play alone");
            Stage.Frames(300);

            MatchState ms = MatchState.Instance;
            Assert.NotNull(ms);
            PlayerAvatar me = PlayerAvatar.Local;
            Assert.NotNull(me);
            Assert.Equal(Team.Blue, me.Team);
            Assert.Equal(Role.Gunslinger, me.Role);
            Assert.True(ms.KingIsAI(Team.Red));
            Assert.Equal(2, FortCore.All.Count);
            Assert.Contains(Unit.All, u => u.Team == Team.Bandits && u.Alive);
            Assert.DoesNotContain("Play alone", Program.Screen());
        }
    }
}
