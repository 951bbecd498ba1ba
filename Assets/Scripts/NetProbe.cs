/*
 * A test harness switched on from the command line: ApplyArgs reads the flags into statics and
 * hooks the log to count errors. Each frame, Update reads the match clock from MatchState and, on
 * whole seconds, prints a long status line, saves screenshots or, on the server, boosts both
 * teams' era and resources. Kills and shots reported through NoteKill and NoteShot go into a
 * shared TempoLog, whose first-event times appear in each line. The statics outlive the component,
 * so ResetStatics must run between runs to clear them and remove the log hook.
 */
using System;
using System.IO;
using System.Text;
using FishNet;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The probe: a quiet look into the program while a test drives it.
    ///
    ///   -probe        one [DRAVOLIN-PROBE] line every ten seconds: clock, side, role, squad, what each
    ///                 team holds and with what, what this client can see, fps, and how many errors
    ///                 the log has received in this run
    ///   -shots DIR    a screenshot every thirty seconds, named host_t0000.png or client_t0000.png,
    ///                 into DIR
    ///   -boost        on the server, once the draft is over, both teams to the next era with full
    ///                 purses; again, one era further, later on
    ///   -mute         silence the game while a test drives it
    /// </summary>
    public class NetProbe : MonoBehaviour
    {
        /// <summary>
        /// The four statics are set only by ApplyArgs and cleared by ResetStatics.
        /// </summary>
        public static bool Enabled;
        public static bool Boost;
        public static bool Mute;
        public static string ShotDir;
        /// <summary>
        /// Shared by NoteKill, NoteShot and Line, and emptied whenever the match clock runs
        /// backwards.
        /// </summary>
        public static readonly TempoLog Tempo = new TempoLog();

        /// <summary>
        /// All four constants count seconds of MatchSeconds, not real time.
        /// </summary>
        public const int LineEverySeconds = 10;
        public const int ShotEverySeconds = 30;
        public const int BoostAtSeconds = 25;
        public const int SecondBoostAtSeconds = 155;

        /// <summary>Errors logged since the probe was hooked, and the first of them.</summary>
        static int _errors;
        /// <summary>
        /// Kept from the first error until ResetStatics, so every later line repeats the same
        /// message.
        /// </summary>
        static string _firstError;
        /// <summary>
        /// Tracks the subscription, so repeated ApplyArgs calls do not count each error twice, and
        /// ResetStatics knows whether there is anything to remove.
        /// </summary>
        static bool _hooked;

        /// <summary>
        /// The last clock value seen; a smaller one means the match restarted.
        /// </summary>
        int _lastClock;
        /// <summary>
        /// Set once and not cleared here, so each boost fires at most once for the life of this
        /// component.
        /// </summary>
        bool _boosted;
        bool _boostedAgain;
        /// <summary>
        /// Sums per-frame rates, so the line shows their mean: frames of 0.02 s and 0.01 s give (50
        /// + 100) / 2 = 75.
        /// </summary>
        float _fpsSum;
        int _fpsFrames;

        /// <summary>A kill, for the tempo log.</summary>
        public static void NoteKill(Team victim, Team killer)
        {
            // Does nothing unless -probe is set and a match exists; events are stamped with whole
            // match seconds.
            var ms = MatchState.Instance;
            if (Enabled && ms != null) Tempo.Kill(ms.MatchSeconds, victim, killer);
        }

        /// <summary>A shot, for the tempo log.</summary>
        public static void NoteShot(Team shooter)
        {
            var ms = MatchState.Instance;
            if (Enabled && ms != null) Tempo.Shot(ms.MatchSeconds, shooter);
        }

        /// <summary>Between runs: puts all static state back, the error count with it.</summary>
        internal static void ResetStatics()
        {
            Enabled = Boost = Mute = false;
            ShotDir = null;
            _errors = 0;
            _firstError = null;
            Tempo.Reset();
            // Removing the handler here lets the next ApplyArgs hook it again.
            if (_hooked) Application.logMessageReceived -= OnLog;
            _hooked = false;
        }

        public static void ApplyArgs(string[] args)
        {
            if (args == null) return;
            // Each flag is set from its presence alone, so a later call without it turns it off.
            Enabled = Array.IndexOf(args, "-probe") >= 0;
            Boost = Array.IndexOf(args, "-boost") >= 0;
            Mute = Array.IndexOf(args, "-mute") >= 0;

            int s = Array.IndexOf(args, "-shots");
            // The directory is the argument after -shots; with -shots last and no value after it,
            // screenshots stay off.
            ShotDir = s >= 0 && s + 1 < args.Length ? args[s + 1] : null;
            if (!string.IsNullOrEmpty(ShotDir))
            {
                // If the directory cannot be created, screenshots are turned off rather than
                // failing the run.
                try { Directory.CreateDirectory(ShotDir); }
                catch (Exception) { ShotDir = null; }
            }

            if (Enabled && !_hooked)
            {
                _hooked = true;
                Application.logMessageReceived += OnLog;
            }
            // Also applied in Update, which keeps the volume at zero if something raises it later.
            if (Mute) AudioListener.volume = 0f;
        }

        static void OnLog(string message, string stack, LogType type)
        {
            // Only errors, exceptions and failed asserts are counted; warnings and plain logs pass
            // without effect.
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            _errors++;
            if (_firstError == null) _firstError = message;
        }

        void Update()
        {
            if (!Enabled && ShotDir == null && !Boost) return;
            var ms = MatchState.Instance;
            // Without a match there is no clock, so nothing is logged, captured or boosted.
            if (ms == null) return;

            // Keep the run quiet for as long as -mute is up.
            if (Mute && AudioListener.volume != 0f) AudioListener.volume = 0f;

            // A zero delta is skipped so the rate is never divided by zero.
            if (Time.unscaledDeltaTime > 0f) { _fpsSum += 1f / Time.unscaledDeltaTime; _fpsFrames++; }

            int t = ms.MatchSeconds;
            if (t < _lastClock) Tempo.Reset();   // the match restarted in place
            _lastClock = t;

            // Boosts only on the server and only once the draft timer has reached zero.
            if (Boost && InstanceFinder.IsServerStarted && ms.DraftSeconds <= 0)
            {
                // At t = 25 both teams go to at least Wood, and at t = 155 to at least Stone, each
                // time with 3000 more of each resource.
                if (!_boosted && t >= BoostAtSeconds) { _boosted = true; ServerBoost(ms, Era.Wood); }
                if (!_boostedAgain && t >= SecondBoostAtSeconds) { _boostedAgain = true; ServerBoost(ms, Era.Stone); }
            }

            // Many frames share one whole second, so _lastLine keeps it to one line per multiple
            // of ten; t = 0 also qualifies, because _lastLine starts at -1.
            if (Enabled && t != _lastLine && t % LineEverySeconds == 0)
            {
                _lastLine = t;
                Debug.Log(Line(ms, t));
                // Resetting after each line makes the next line's fps cover only the frames since
                // this one.
                _fpsSum = 0f; _fpsFrames = 0;
            }

            // The t > 0 test skips the start of the clock, so the first capture is at t = 30.
            if (ShotDir != null && t != _lastShot && t > 0 && t % ShotEverySeconds == 0)
            {
                _lastShot = t;
                string side = InstanceFinder.IsServerStarted ? "host" : "client";
                // With the 0000 format, a client at t = 30 writes client_t0030.png into ShotDir.
                ScreenCapture.CaptureScreenshot(Path.Combine(ShotDir, $"{side}_t{t:0000}.png"));
            }
        }

        /// <summary>Both teams up to at least the given era, each with 3000 of every resource.</summary>
        static void ServerBoost(MatchState ms, Era era)
        {
            // Only Red and Blue are boosted; Bandits are left as they are.
            foreach (var t in new[] { Team.Red, Team.Blue })
            {
                // The era is only raised, never lowered, so a team already past the target keeps
                // its era.
                if (ms.EraOf(t) < era) ms.ServerSetEra(t, era);
                ms.ServerAdd(t, ResourceType.Gold, 3000);
                ms.ServerAdd(t, ResourceType.Wood, 3000);
                ms.ServerAdd(t, ResourceType.Food, 3000);
                ms.ServerAdd(t, ResourceType.Stone, 3000);
            }
            Debug.Log($"[DRAVOLIN-PROBE] boost: both sides in {era} with full purses at {ms.MatchSeconds} s");
        }

        /// <summary>
        /// Any team other than these three is shown as a dash.
        /// </summary>
        static string Short(Team t) => t == Team.Bandits ? "O" : t == Team.Blue ? "B" : t == Team.Red ? "R" : "-";

        string Line(MatchState ms, int t)
        {
            var sb = new StringBuilder(320);
            var me = PlayerAvatar.Local;
            sb.Append("[DRAVOLIN-PROBE] t=").Append(t);
            sb.Append(" side=").Append(InstanceFinder.IsServerStarted ? "host" : "client");
            sb.Append(" role=").Append(me != null ? me.Role.ToString() : "none");
            sb.Append(" team=").Append(me != null ? Short(me.Team) : "-");
            sb.Append(" draft=").Append(ms.DraftSeconds).Append(" winner=").Append(Short(ms.Winner));

            int peopleR = 0, peopleB = 0, outlaws = 0;
            foreach (var u in Unit.All)
            {
                // People counts leave out dead units and buildings, gates and wagons.
                if (u == null || !u.Alive || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate || u.Kind == UnitKind.Wagon) continue;
                if (u.Team == Team.Red) peopleR++;
                else if (u.Team == Team.Blue) peopleB++;
                else if (u.Team == Team.Bandits) outlaws++;
            }
            sb.Append(" peopleR=").Append(peopleR).Append(" peopleB=").Append(peopleB).Append(" outlaws=").Append(outlaws);
            sb.Append(" players=").Append(PlayerAvatar.All.Count);

            // what the map is made of, and how damaged it is
            int bldR = 0, bldB = 0, fences = 0, towers = 0, gates = 0, smoking = 0, burning = 0;
            foreach (var s in Structure.All)
            {
                if (s == null || s.Unit == null || !s.Unit.Alive) continue;
                if (s.Team == Team.Red) bldR++; else if (s.Team == Team.Blue) bldB++;
                // A structure falls into at most one of fences, towers and gates, besides its team
                // count; its damage look is counted on its own.
                if (s.Type == BuildingType.StoneWall || s.Type == BuildingType.Palisade) fences++;
                else if (s.Type == BuildingType.WoodTower || s.Type == BuildingType.StoneTower) towers++;
                else if (s.Type == BuildingType.WallGate) gates++;
                var dm = s.GetComponent<BuildingDamageFx>();
                if (dm != null) { if (dm.Look == DamageLook.Smoking) smoking++; else if (dm.Look == DamageLook.Burning) burning++; }
            }
            sb.Append(" bldR=").Append(bldR).Append(" bldB=").Append(bldB);
            sb.Append(" fences=").Append(fences).Append(" towers=").Append(towers).Append(" gates=").Append(gates);
            sb.Append(" smoking=").Append(smoking).Append(" burning=").Append(burning);

            // ground taken
            int ptR = 0, ptB = 0, ptN = 0;
            // Any owner other than Red or Blue, Bandits included, counts as free ground.
            void Count(Team owner) { if (owner == Team.Red) ptR++; else if (owner == Team.Blue) ptB++; else ptN++; }
            Count(ms.PointOwner(CapturePointId.Lode));
            Count(ms.PointOwner(CapturePointId.Ranch));
            Count(ms.PointOwner(CapturePointId.Station));
            if (FarmPoint.Instance != null) Count(FarmPoint.Instance.Owner);
            foreach (var d in TownDistrict.All) if (d != null) Count(ms.DistrictOwner(d.Id));
            foreach (var p in TerritoryPoint.All) if (p != null) Count(p.Owner);
            sb.Append(" ptsR=").Append(ptR).Append(" ptsB=").Append(ptB).Append(" ptsFree=").Append(ptN);
            // Fed only when a line is written, so the tempo log sees ground held every ten
            // seconds.
            Tempo.PointsHeld(t, ptR + ptB);

            sb.Append(" firstShot=").Append(Tempo.FirstShot).Append(" firstKill=").Append(Tempo.FirstKill);
            sb.Append(" firstClash=").Append(Tempo.FirstClash).Append(" firstPoint=").Append(Tempo.FirstPoint);
            sb.Append(" order=").Append(MarshalOrderView.ProbeText());
            sb.Append(" ordersR=").Append(MarshalOrderView.DoneRed).Append(" ordersB=").Append(MarshalOrderView.DoneBlue);

            // what each team holds
            sb.Append(" eraR=").Append(ms.EraOf(Team.Red)).Append(" eraB=").Append(ms.EraOf(Team.Blue));
            sb.Append(" goldR=").Append(ms.Gold(Team.Red)).Append(" goldB=").Append(ms.Gold(Team.Blue));
            sb.Append(" woodR=").Append(ms.Wood(Team.Red)).Append(" woodB=").Append(ms.Wood(Team.Blue));
            sb.Append(" guardsR=").Append(ms.Guards(Team.Red)).Append(" guardsB=").Append(ms.Guards(Team.Blue));

            // every coach in the match, with its owner, its state and where it stands
            int coaches = 0;
            var route = new StringBuilder();
            foreach (var c in Stagecoach.All)
            {
                if (c == null) continue;
                coaches++;
                var cp = c.transform.position;
                // Each entry reads owner:state@x,z; with the position rounded to the nearest 5, so
                // x = 13 becomes 15 and x = 12.4 becomes 10.
                route.Append(Short(c.Owner)).Append(':').Append(c.Now).Append('@')
                     .Append(Mathf.RoundToInt(cp.x / 5f) * 5).Append(',').Append(Mathf.RoundToInt(cp.z / 5f) * 5).Append(';');
            }
            sb.Append(" coaches=").Append(coaches).Append(" coach=").Append(coaches > 0 ? route.ToString() : "none");

            // what this client can see and hear of the enemy
            int seenEnemies = 0, heardShooters = 0;
            if (me != null)
                foreach (var u in Unit.All)
                {
                    // Every living unit not on this player's team counts as an enemy here, Bandits
                    // and wagons included.
                    if (u == null || !u.Alive || u.Team == me.Team || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate) continue;
                    if (FogView.IsVisible(u)) seenEnemies++;
                    // A unit both visible and heard firing counts in both totals.
                    if (FogView.Shots.IsSpotted(me.Team, u.ObjectId, Time.time)) heardShooters++;
                }
            sb.Append(" seenEnemies=").Append(seenEnemies).Append(" heardShooters=").Append(heardShooters);

            if (me != null)
            {
                var p = me.transform.position;
                // Health shows 0 when the avatar has no unit.
                sb.Append(" hp=").Append(me.Unit != null ? me.Unit.Health : 0);
                sb.Append(" pos=").Append(Mathf.RoundToInt(p.x)).Append(',').Append(Mathf.RoundToInt(p.z));
                sb.Append(" squad=").Append(me.Squad);
            }
            sb.Append(" fps=").Append(_fpsFrames > 0 ? Mathf.RoundToInt(_fpsSum / _fpsFrames) : 0);
            sb.Append(" errors=").Append(_errors);
            // Newlines become spaces and double quotes single ones, so the line stays on one row
            // and the quoted message ends where it should.
            if (_firstError != null) sb.Append(" firstError=\"").Append(_firstError.Replace('\n', ' ').Replace('"', '\'')).Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Both start at -1 so that the first qualifying second is never mistaken for one already
        /// handled.
        /// </summary>
        int _lastLine = -1;
        int _lastShot = -1;
    }
}
