/*
 * Drives the game's menus through the text command interface the way a player would, then checks
 * the shown screen lines and the game's static state. Most tests boot the stage in this process
 * with a fresh temporary data folder, send commands through Run, and read the screen through
 * Lines. Tests that depend on command-line arguments start the host as a child process through
 * HostRun, which types commands into its standard input and collects its standard output. Restart
 * reboots on the same folder so that only saved prefs survive. The last group checks the parsing,
 * key-map, report and log rules directly, without any screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DRAVOLIN.Core;
using DRAVOLIN.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DRAVOLIN.Tests
{
    // The main menu, Settings, key rebinding, the music row, Credits / How to play, the pause menu and the report
    // window, driven through the start as a player would. What rests on the command line (-name, -ffReportUrl) runs
    // the start as its own program, since the game reads Environment.GetCommandLineArgs().
    public class MenuTests
    {
        /// <summary>
        /// Each call returns a new, not-yet-created folder path under the temp directory, so tests
        /// never share saved prefs or reports unless they pass the same path on purpose.
        /// </summary>
        private static string NewData() => Path.Combine(Path.GetTempPath(), "dravolin-menu-" + Guid.NewGuid().ToString("N"));

        private static string Boot(string data = null)
        {
            // Keeps engine logging out of the test output; Frames(3) then gives the main menu a
            // few frames to build before the first screen is read.
            EngineLoop.LogToConsole = false;
            data ??= NewData();
            Stage.Boot(server: false, dataPath: data);
            Stage.Frames(3);
            return data;
        }

        // A new run without a save on the way out: the prefs come back from the disk (read again once the data
        // folder has changed), so only what the game itself saved is there.
        private static void Restart(string data)
        {
            // Booting once on a throwaway folder first means the data folder really changes on the
            // second boot, which is what makes the prefs load again from disk.
            Stage.Boot(server: false, dataPath: NewData());
            Boot(data);
        }

        private static void Run(params string[] commands)
        {
            foreach (string c in commands)
            {
                // A reply starting with "!" means the command failed; the assertion message adds
                // the whole screen so the failing click or key can be traced.
                string said = Program.Run(c);
                Assert.False(said.StartsWith("!"), c + ": " + said + "\n" + Program.Screen());
            }
        }

        // The lines of the shown screen, trimmed.
        private static string[] Lines() => Program.Screen().Split('\n').Select(l => l.Trim()).ToArray();

        // The start as a separate program: its data folder, its arguments and the typed commands; the output comes back.
        private sealed class HostRun : IDisposable
        {
            private readonly Process _p;
            private readonly StringBuilder _out = new StringBuilder();

            public HostRun(string data, params string[] args)
            {
                // DOTNET_HOST_PATH names the dotnet executable that runs the test host, so the
                // child uses the same runtime; without it, "dotnet" is looked up on the PATH.
                var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DRAVOLIN.Host.dll"));
                foreach (string a in args)
                {
                    psi.ArgumentList.Add(a);
                }
                // The child gets its data folder through this environment variable rather than an
                // argument, which keeps args free for the flags under test.
                psi.Environment["DRAVOLIN_DATA"] = data;
                _p = Process.Start(psi);
                // OutputDataReceived fires on a thread-pool thread while the test reads Output, so
                // both sides lock the same builder; each received line gets its newline back.
                _p.OutputDataReceived += (_, e) => { lock (_out) _out.Append(e.Data).Append('\n'); };
                _p.BeginOutputReadLine();
            }

            public string Output { get { lock (_out) return _out.ToString(); } }

            public void Type(params string[] commands)
            {
                foreach (string c in commands)
                {
                    _p.StandardInput.WriteLine(c);
                }
                _p.StandardInput.Flush();
            }

            // Frames and a look at the screen until it shows the text (real time passes between, as for a player).
            public bool WaitFor(string text)
            {
                // At most 100 rounds of 100 ms, about ten seconds; each round advances one frame
                // and prints the screen so that new text reaches the output.
                for (int i = 0; i < 100 && !Output.Contains(text); i++)
                {
                    Type("frames 1", "screen");
                    Thread.Sleep(100);
                }
                return Output.Contains(text);
            }

            public string Quit()
            {
                Type("quit");
                // Closing standard input after "quit" means the child cannot block waiting for
                // more commands.
                _p.StandardInput.Close();
                Assert.True(_p.WaitForExit(20000), "the start did not end");
                // The untimed WaitForExit also waits for the redirected output to be fully read,
                // so Output holds the last lines once it returns.
                _p.WaitForExit();
                return Output;
            }

            public void Dispose()
            {
                // A test that fails before Quit would leave the child running; killing it here
                // keeps stray hosts from outliving the test.
                if (!_p.HasExited)
                {
                    _p.Kill();
                }
                _p.Dispose();
            }
        }

        [Fact]
        public void MainMenuKeepsTheNameAndSwitchesTheLanguageOfEveryShownScreen()
        {
            string data = Boot();
            try
            {
                string[] menu = Lines();
                Assert.Contains("SINGLE PLAYER", menu);
                Assert.Contains("MULTIPLAYER", menu);
                // Typing with no field index goes to the menu's name field, and the identity picks
                // it up at once.
                Run("type Wyatt");
                Assert.Equal("Wyatt", PlayerIdentity.Name);

                Run("click Settings", "click Language: English");
                Stage.Frames(1);
                Assert.True(Loc.Czech);
                string[] czech = Lines();
                Assert.Contains("Jméno", czech);
                Assert.Contains("Hrát sám (AI maršálové)", czech);
                Assert.Contains("Jazyk: čeština", czech);
                // Clicking the language row toggles between English and Czech, and the row's own
                // label changes, which is why the next click uses the Czech text.
                Assert.Contains("NASTAVENÍ", czech); // the Settings page open beside it re-texts itself too
                Assert.Contains("Hudba", czech);

                Run("click Jazyk: čeština");
                Stage.Frames(1);
                Assert.False(Loc.Czech);
                Assert.Contains("Play alone (AI marshals)", Lines());
                Assert.Contains("SETTINGS", Lines());

                // After this click the language is Czech again (English, Czech, English, then
                // Czech), which is what the later separate runs expect to find saved.
                Run("press esc", "click Language: English");
                // The quit comes before the child processes read the same data folder, and they
                // expect to see the chosen name and language there.
                Application.Quit();
            }
            finally
            {
                Loc.Czech = false; // the language is cached for the process; the next test starts in English
            }

            // A new run: the language stays; -name wins over the kept name, which comes back without it.
            using (var named = new HostRun(data, "-name", "Doc"))
            {
                named.Type("frames 3", "screen");
                string seen = named.Quit();
                // The Czech title shows that the last language choice was kept on disk; the name
                // in brackets shows -name taking priority over the saved one.
                Assert.Contains("STŘÍBRNÉ ÚDOLÍ", seen);
                Assert.Contains("[Doc]", seen);
            }
            using (var plain = new HostRun(data))
            {
                plain.Type("frames 3", "screen");
                // Without -name the saved name from the in-process run comes back.
                Assert.Contains("[Wyatt]", plain.Quit());
            }
        }

        [Fact]
        public void SettingsRowsChangeAndAreKeptAfterARestart()
        {
            string data = Boot();
            Run("click Settings");
            Assert.True(SettingsScreen.IsOpen);
            // Sliders in screen order: the main menu's music, then sensitivity, aim, Marshal camera, field of view,
            // master, effects, music. Toggles: invert Y (off), tips (on), fullscreen (on).
            Run("slide 2 2.5", "slide 4 2", "slide 5 90", "slide 6 0.5", "slide 7 0.3", "slide 8 0.8");
            // Toggles are matched by their box text in screen order. "[ ]" is only invert Y, so it
            // turns on. The checked boxes are then invert Y, tips and fullscreen, so the first
            // "[x] #2" turns tips off. That leaves invert Y and fullscreen, so the second turns
            // fullscreen off.
            Run("click [ ]", "click [x] #2", "click [x] #2");
            // The two arrows step two choice rows back; their exact values are not fixed, so the
            // test records what quality and resolution landed on and compares after the restart.
            Run("click ◀", "click ◀ #2");
            Assert.Equal(2.5f, GameSettings.MouseSensitivity, 3);
            Assert.True(GameSettings.InvertY);
            Assert.False(FirstGameTips.Enabled);
            Assert.False(GameSettings.Fullscreen);
            int quality = GameSettings.Quality, resolution = GameSettings.ResolutionIndex;
            // The saved quality index must match what the engine actually applied, not just the
            // stored number.
            Assert.Equal(QualitySettings.GetQualityLevel(), quality);
            Run("click Back");
            Assert.False(SettingsScreen.IsOpen);

            Restart(data);
            Assert.Equal(2.5f, GameSettings.MouseSensitivity, 3);
            Assert.True(GameSettings.InvertY);
            Assert.Equal(2f, GameSettings.CameraSpeed, 3);
            Assert.False(FirstGameTips.Enabled);
            Assert.Equal(90f, GameSettings.FieldOfView, 3);
            Assert.Equal(quality, GameSettings.Quality);
            Assert.False(GameSettings.Fullscreen);
            Assert.Equal(resolution, GameSettings.ResolutionIndex);
            Assert.Equal(0.5f, GameSettings.MasterVolume, 3);
            // Master volume is expected to reach the engine's listener volume too, not only the
            // stored setting.
            Assert.Equal(0.5f, AudioListener.volume, 3);
            Assert.Equal(0.3f, GameSettings.EffectsVolume, 3);
            Assert.Equal(0.8f, MusicDirector.Volume, 3);
            Run("click Settings");
            string[] shown = Lines();
            // The sensitivity row shows two decimals and a × sign, and field of view shows
            // degrees; these are exact row texts for the values set before the restart.
            Assert.Contains("2.50×", shown);
            Assert.Contains("90°", shown);

            // Esc closes and saves as Back does.
            Run("slide 3 1.2", "press esc");
            Assert.False(SettingsScreen.IsOpen);
            Restart(data);
            Assert.Equal(1.2f, GameSettings.AimSensitivity, 3);
        }

        [Fact]
        public void ARowTakesTheNextKeyRefusesReservedOnesAndTheGameAnswersIt()
        {
            Boot();
            // Clicking a binding row, labelled by its current key, puts that row into listening
            // mode for the next key press.
            Run("click Settings", "click W");
            Assert.Contains("Press a key · Esc cancels", Lines());
            Run("press digit1");
            // A reserved key is refused with a message, and the binding stays as it was.
            Assert.Contains("1 is reserved – press another key", Lines());
            Assert.Equal(Key.W, KeyBindings.Get(GameKey.Forward));
            Run("press i");
            Assert.Equal(Key.I, KeyBindings.Get(GameKey.Forward));
            Run("click Reset keys");
            Assert.Equal(Key.W, KeyBindings.Get(GameKey.Forward));
            // Reset puts every binding back to its default, and AllDefault confirms no row was
            // left changed.
            Assert.True(KeyBindings.AllDefault);

            Run("click W", "press i", "click Back", "click Play alone");
            // 300 frames give the solo match time to spawn the local avatar before movement is
            // tested.
            Stage.Frames(300);
            Transform me = PlayerAvatar.Local.transform;
            Vector3 start = me.position;
            Run("hold w", "frames 20", "release w");
            // After forward moves to I, holding W for 20 frames must leave the avatar within half
            // a unit of where it started.
            Assert.True(Vector3.Distance(start, me.position) < 0.5f, "W no longer moves");
            start = me.position;
            Run("hold i", "frames 20", "release i");
            Assert.True(Vector3.Distance(start, me.position) > 1f, "I moves forward");
        }

        [Fact]
        public void CreditsAndHowToPlayOpenSwitchTabsAndClose()
        {
            Boot();
            Run("press f1");
            Assert.True(HowToPlay.IsOpen);
            Assert.Contains("HOW TO PLAY", Lines());
            Assert.Contains("Goal of the match", Lines());
            Run("click Controls");
            // The Controls tab shows the role sections such as the gunslinger; switching back to
            // Rules must remove them, so tabs replace content instead of adding to it.
            Assert.Contains("GUNSLINGER", Lines());
            Run("click Rules");
            Assert.DoesNotContain("GUNSLINGER", Lines());
            Run("press esc");
            Assert.False(HowToPlay.IsOpen);
            Run("click How to play (F1)");
            Assert.True(HowToPlay.IsOpen);
            // F1 both opens and closes How to play, the same as the menu button and Esc.
            Run("press f1");
            Assert.False(HowToPlay.IsOpen);

            Run("click Credits");
            Assert.True(CreditsScreen.IsOpen);
            Assert.Contains("CREDITS", Lines());
            // The credits must name the music author from the rules class, so the screen and that
            // constant cannot drift apart.
            Assert.Contains(CreditsRules.MusicAuthor, Lines());
            Run("press esc");
            Assert.False(CreditsScreen.IsOpen);
            Run("click Credits", "click Back");
            Assert.False(CreditsScreen.IsOpen);
            Assert.DoesNotContain("CREDITS", Lines());
        }

        [Fact]
        public void PauseMenuInAMatchLeadsEverywhereAndTheMusicRowSetsTheVolume()
        {
            Boot();
            // On the main menu, slider 1 is the music row; in the pause menu below, slider 1 is
            // its music row too.
            Run("slide 1 0.2"); // the main menu's music row
            Assert.Equal(0.2f, MusicDirector.Volume, 3);
            Stage.Frames(90);
            AudioSource[] music = UnityEngine.Object.FindAnyObjectByType<MusicDirector>().GetComponents<AudioSource>();
            // After 90 frames the loudest music source is expected to play at the row's value, so
            // the setting reaches the actual audio and not only the stored volume.
            Assert.Equal(0.2f, music.Max(s => s.volume), 3);

            Run("click Play alone");
            Stage.Frames(200);
            Run("press esc");
            Assert.True(PauseMenu.IsOpen);
            string[] pause = Lines();
            foreach (string item in new[] { "GAME MENU", "Resume", "How to play (F1)", "Settings", "Report a bug / suggest", "Leave the match", "Quit the game" })
            {
                Assert.Contains(item, pause);
            }
            Run("slide 1 0.6");
            Assert.Equal(0.6f, MusicDirector.Volume, 3);
            Run("click Resume");
            Assert.False(PauseMenu.IsOpen);

            Run("press esc", "click Settings");
            Assert.True(SettingsScreen.IsOpen);
            // Settings opened from the pause menu replaces it on screen, and Esc leads back to the
            // pause menu instead of into the match.
            Assert.DoesNotContain("GAME MENU", Lines());
            Run("press esc");
            Assert.False(SettingsScreen.IsOpen);
            Assert.True(PauseMenu.IsOpen);
            Assert.Contains("GAME MENU", Lines());
            Run("click How to play", "press esc");
            Assert.False(HowToPlay.IsOpen);
            Run("click Report", "click Cancel");
            Assert.False(ReportWindow.IsOpen);

            Run("click Leave the match", "frames 10");
            Assert.True(MainMenuScreen.Showing);
            // Leaving the match must remove the local avatar and return to the main menu.
            Assert.True(PlayerAvatar.Local == null);
            Run("click Play alone", "frames 200", "press esc", "click Quit the game");
            // Quitting from the pause menu only sets the quit request flag the engine loop checks;
            // the test process keeps running.
            Assert.True(EngineLoop.QuitRequested);
        }

        [Fact]
        public void ReportWindowTabsAndATooShortTitleIsRefused()
        {
            Boot();
            Run("click Report a bug / suggest");
            Assert.True(ReportWindow.IsOpen);
            string[] bug = Lines();
            Assert.Contains("REPORT A BUG OR SUGGEST", bug);
            Assert.Contains("What happened?", bug);
            // A bug report starts with the log attached; a suggestion starts without it, and
            // clicking the row turns it back on.
            Assert.Contains("[x] Attach game log", bug);
            Run("click Suggestion");
            Assert.Contains("Your idea", Lines());
            Assert.Contains("[ ] Attach game log", Lines());
            Run("click Attach game log");
            Assert.Contains("[x] Attach game log", Lines());

            // Text fields in screen order: the menu's name and game code, then the title and the description.
            Run("type 3 ab", "type 4 The wagon floats", "click Send");
            Assert.Contains("The title needs at least 3 characters.", Lines());
            // The refused send leaves the typed title in its field.
            Assert.Contains("[ab]", Lines()); // nothing sent, nothing cleared
            Run("click Cancel");
            Assert.False(ReportWindow.IsOpen);
        }

        [Fact]
        public void ReportIsPostedToTheGivenEndpointAndTheAnswerShown()
        {
            int port;
            // Binding port 0 lets the OS pick a free port, which is read and released so that the
            // HttpListener can take it. GetContextAsync is started before the child runs so the
            // first request is not missed.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Task<HttpListenerContext> next = server.GetContextAsync();

            // The endpoint flag sets where reports go; the child sends to this local listener
            // instead of any real service.
            using var run = new HostRun(NewData(), "-ffReportUrl", "http://127.0.0.1:" + port + "/reports");
            run.Type("frames 3", "click Report", "type 3 Wagon floats", "type 4 Over the ridge", "click Send");
            Assert.True(next.Wait(20000), "nothing was posted");
            HttpListenerContext call = next.Result;
            string body = new StreamReader(call.Request.InputStream, Encoding.UTF8).ReadToEnd();
            // The reply carries a report number in JSON with status 201; the game is expected to
            // read the number and show it in its thanks line.
            byte[] answer = Encoding.UTF8.GetBytes("{\"number\": 7}");
            call.Response.StatusCode = 201;
            call.Response.OutputStream.Write(answer, 0, answer.Length);
            call.Response.Close();

            Assert.Equal("POST", call.Request.HttpMethod);
            Assert.Equal("/reports", call.Request.Url.AbsolutePath);
            // The typed title arrives with the tag prefixed, and the default report kind is sent
            // as "bug".
            Assert.Equal("[F&F] Wagon floats", BugReport.JsonValue(body, "title"));
            Assert.Equal("bug", BugReport.JsonValue(body, "type"));
            Assert.Contains("Over the ridge", BugReport.JsonValue(body, "description"));
            Assert.NotEqual("", BugReport.JsonValue(body, "log")); // a bug attaches the log by default
            Assert.True(run.WaitFor("Thanks! Report #7 was sent to the developers."), run.Output);
            run.Quit();
        }

        [Fact]
        public void ReportWithoutAnEndpointIsKeptAsAFile()
        {
            string data = NewData();
            // An empty endpoint flag means there is nowhere to post, so the report goes to a file
            // in the data folder's Reports directory.
            using var run = new HostRun(data, "-ffReportUrl", "");
            run.Type("frames 3", "click Report", "frames 1", "screen", "type 3 Wagon floats", "type 4 Over the ridge", "click Send", "screen");
            string seen = run.Quit();
            Assert.Contains("Sending to the server is not set up yet", seen);
            // Exactly one file must exist, and the shown message must give its full path.
            string file = Assert.Single(Directory.GetFiles(Path.Combine(data, "Reports")));
            Assert.Contains("saved to " + file, seen);
            string text = File.ReadAllText(file);
            Assert.StartsWith("[BUG] [F&F] Wagon floats", text);
            Assert.Contains("Over the ridge", text);
        }

        // ---- the rules the menus rest on ----

        [Fact]
        public void LocTableReadsPairsAndFallsBackToEnglish()
        {
            // Only en:/cs: pairs count, so the count is three: Name, Two lines, and Took {0}. A
            // comment line and blank lines are skipped, "\n" escapes become real newlines, and the
            // lone en: line is not counted.
            LocTable t = LocTable.Parse("# comment\r\n\r\nen: Name\r\ncs: Jméno\nen: Two\\nlines\ncs: Dva\\nřádky\nen: Lonely\nen: Took {0}\ncs: Vzal {1}\n");
            Assert.Equal(3, t.Count);
            Assert.Equal("Jméno", t.Translate("Name"));
            Assert.Equal("Dva\nřádky", t.Translate("Two\nlines"));
            Assert.Equal("Lonely", t.Translate("Lonely")); // an en: line without its translation stays English
            Assert.Equal("", t.Translate(null));
            // The Czech template uses {1} with only one argument given, so Format falls back to
            // the English template and yields "Took 5".
            Assert.Equal("Took 5", t.Format("Took {0}", 5)); // a translator's broken placeholder falls back
            Assert.Equal(0, LocTable.Parse(null).Count);
        }

        [Fact]
        public void KeyMapRefusesReservedKeysAndSwapsATakenOne()
        {
            var map = new KeyMap();
            // Slot 0 is forward; Escape is reserved, so Set refuses it and returns false.
            Assert.False(map.Set(0, KeyMap.Escape));
            Assert.False(KeyMap.IsBindable(KeyMap.None));
            Assert.False(KeyMap.IsBindable(KeyMap.MaxKey + 1));
            Assert.True(KeyMap.IsBindable(KeyMap.Digit4));

            int forward = 0, back = 1;
            // Setting a slot to the key it already holds returns false, since nothing changes.
            Assert.False(map.Set(forward, KeyMap.W)); // already there
            // S belongs to back (slot 1), so giving it to forward moves forward's old W to back
            // instead of leaving back unbound.
            Assert.True(map.Set(forward, KeyMap.S));
            Assert.Equal(KeyMap.S, map.Get(forward));
            Assert.Equal(KeyMap.W, map.Get(back)); // swapped, nothing left unbound

            // Key names round-trip through their enum name; an unknown name gives None, and None's
            // name is empty.
            Assert.Equal(KeyMap.W, KeyMap.FromEnumName(KeyMap.EnumName(KeyMap.W)));
            Assert.Equal(KeyMap.None, KeyMap.FromEnumName("NoSuchKey"));
            Assert.Equal("", KeyMap.EnumName(KeyMap.None));
        }

        [Fact]
        public void BugReportValidatesTitleAndDescription()
        {
            // A valid title and description return null; each refusal returns a message constant,
            // and the length limits also give their maximum through the out argument for the
            // message text.
            Assert.Null(BugReport.Validate("abc", "x", out _));
            Assert.Equal(BugReport.MsgTitleLong, BugReport.Validate(new string('t', BugReport.TitleMax + 1), "x", out int arg));
            Assert.Equal(BugReport.TitleMax, arg);
            Assert.Equal(BugReport.MsgTitleLines, BugReport.Validate("one\ntwo", "x", out _));
            Assert.Equal(BugReport.MsgNoDescription, BugReport.Validate("title", "   ", out _));
            Assert.Equal(BugReport.MsgDescriptionLong, BugReport.Validate("title", new string('d', BugReport.UserDescriptionMax + 1), out arg));
            Assert.Equal(BugReport.UserDescriptionMax, arg);
        }

        [Fact]
        public void BugReportJsonCarriesWhatWasGivenAndReadsTheAnswer()
        {
            // A title that already starts with the tag is sent unchanged, a suggestion maps to the
            // "enhancement" type, and the description starts with the project line followed by a
            // blank line.
            string json = BugReport.BuildJson(BugReport.Kind.Suggestion, "[F&F] More \"horses\"", "line1\nline2", "ctx", "v", "os", "", null);
            Assert.Equal("enhancement", BugReport.JsonValue(json, "type"));
            Assert.Equal("[F&F] More \"horses\"", BugReport.JsonValue(json, "title")); // the tag is not doubled
            Assert.StartsWith(BugReport.ProjectLine + "\n\nline1\nline2", BugReport.JsonValue(json, "description"));
            Assert.Equal("", BugReport.JsonValue(json, "playerName"));
            Assert.Equal("", BugReport.JsonValue(json, "log"));

            // The log is 100 'a' characters followed by LogMax 'z' characters; only the last
            // LogMax characters are kept, so every 'a' is dropped.
            string log = new string('a', 100) + new string('z', BugReport.LogMax);
            string withLog = BugReport.BuildJson(BugReport.Kind.Bug, "t", "d", "", "v", "os", "Doc", log);
            Assert.Equal("Doc", BugReport.JsonValue(withLog, "playerName"));
            Assert.Equal(new string('z', BugReport.LogMax), BugReport.JsonValue(withLog, "log")); // the end is kept

            // JsonValue reads numbers as text, unescapes \t inside strings, and returns an empty
            // string for input that is not JSON.
            Assert.Equal("12", BugReport.JsonValue("{\"number\": 12, \"url\": \"u\"}", "number"));
            Assert.Equal("bad\ttitle", BugReport.JsonValue("{\"error\":\"bad\\ttitle\"}", "error"));
            Assert.Equal("", BugReport.JsonValue("not json", "number"));
        }

        [Fact]
        public void ReportLogKeepsOnlyTheLatestLines()
        {
            var ring = new ReportLog();
            for (int i = 0; i < BugReport.LogLinesKept + 5; i++)
            {
                ring.Add("line " + i);
            }
            Assert.Equal(BugReport.LogLinesKept, ring.Count);
            Assert.StartsWith("line 5\n", ring.Text);
            // One line almost LogMax long forces older lines out until the character total fits,
            // while the end of the new line is kept.
            ring.Add(new string('x', BugReport.LogMax - 10));
            Assert.True(ring.Chars <= BugReport.LogMax);
            Assert.EndsWith(new string('x', 20), ring.Text);

            // A very long message is cut so that the whole line comes to LogLineMax + 1
            // characters.
            Assert.Equal(BugReport.LogLineMax + 1, BugReport.LogLine("t", "Error", new string('m', 500), "at X\nat Y").Length);
            // Error lines keep the first stack frame after " @ ", and plain Log lines drop the
            // stack trace entirely.
            Assert.Equal("[t] Error: boom  @ at X", BugReport.LogLine("t", "Error", "boom", "at X\nat Y"));
            Assert.Equal("[t] hello", BugReport.LogLine("t", "Log", "hello", "at X"));
        }
    }
}
