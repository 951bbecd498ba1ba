using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The match journal: every match is written, as it happens, as a plain text file in
    /// persistent data — <c>…/MatchJournal/</c>, one file per match, named by when it began
    /// and whether this game hosts it. It holds periodic snapshots of both kingdoms, the
    /// map's owners, marshal orders, every kill with both sides and the distance, the
    /// damage and kill ledgers by kind, tagged console lines and errors, and the verdict.
    /// </summary>
    public static class MatchJournal
    {
        public const float SnapshotSeconds = 30f;

        static readonly Dictionary<string, int> _damage = new Dictionary<string, int>();
        static readonly Dictionary<string, int> _kills = new Dictionary<string, int>();
        /// <summary>
        /// Scratch counts, cleared at the start of every snapshot.
        /// </summary>
        static readonly Dictionary<string, int> _count = new Dictionary<string, int>();

        static string _path;
        static MatchState _for;                  // the match this file was opened for
        static float _nextSnapshot;
        static bool _hooked;
        static bool _writing;                    // Debug.Log inside our own write would recurse
        static bool _ended;                      // the verdict is written exactly once per match

        internal static void ResetStatics()
        {
            // The log callback is unhooked, so hooking again later does not write every line
            // twice.
            if (_hooked) Application.logMessageReceived -= OnLog;
            _hooked = false;
            _path = null;
            _for = null;
            _nextSnapshot = 0f;
            _writing = _ended = false;
            _damage.Clear(); _kills.Clear();
        }

        static bool IsHost => MatchState.Instance != null && MatchState.Instance.IsServerInitialized;

        /// <summary>A real match on air: a live state that has started (or is running instantly) — the lobby waits out.</summary>
        static bool Active
        {
            get
            {
                var ms = MatchState.Instance;
                // Batch mode writes nothing. A host counts only once the server is no longer
                // waiting to start, a client only once he has his own avatar.
                if (ms == null || Application.isBatchMode) return false;
                if (ms.IsServerInitialized)
                {
                    var gs = GameServer.Instance;
                    return gs != null && !gs.AwaitingStart;
                }
                return ms.IsClientInitialized && PlayerAvatar.Local != null;   // a joined client with his own avatar
            }
        }

        public static void Tick()
        {
            // The log callback is hooked once, on the first tick.
            if (!_hooked) { Application.logMessageReceived += OnLog; _hooked = true; }
            if (!Active) return;

            var ms = MatchState.Instance;
            // A new MatchState instance means a new match and a new file.
            if (ms != _for)
            {
                NewMatch(ms);
            }
            // A joined client never gets the host's verdict call; it writes the end as it sees it.
            if (!IsHost && !_ended && ms.Winner != Team.None) ClientEnd(ms);
            // Snapshots stop once there is a winner; the end writes the final ones.
            if (Time.time < _nextSnapshot || ms.Winner != Team.None) return;
            _nextSnapshot = Time.time + SnapshotSeconds;

            Snapshot(Team.Red, ms);
            Snapshot(Team.Blue, ms);
            MapLine();
        }

        /// <summary>
        /// The map, in the same compressed habit as the snapshots: every sector with its
        /// position and owner's letter, a dash where neither — and "~cut" where the sector
        /// is held but not supplied. Writes nothing while the sectors cannot be collected.
        /// </summary>
        static void MapLine()
        {
            if (!SectorView.Collect()) return;                              // no eyes on the map yet

            var suppliedRed = SectorView.Supplied(Team.Red);
            var suppliedBlue = SectorView.Supplied(Team.Blue);
            var sb = new StringBuilder("map:");
            for (int i = 0; i < SectorView.Kinds.Count; i++)
            {
                Team owner = SectorView.Owners[i];
                // An unowned sector counts as unsupplied, but "~cut" is written only for owned
                // ones.
                bool supplied = owner == Team.Red ? suppliedRed[i] : owner == Team.Blue && suppliedBlue[i];
                var p = SectorView.Positions[i];

                sb.Append(' ').Append(SectorView.Kinds[i])
                  .Append('(').Append(Mathf.RoundToInt(p.Item1)).Append(',').Append(Mathf.RoundToInt(p.Item2)).Append(")=")
                  .Append(owner == Team.Red ? "R" : owner == Team.Blue ? "B" : "-");
                if (owner != Team.None && !supplied) sb.Append("~cut");
            }
            Write(sb.ToString());
        }

        /// <summary>
        /// A joined client's verdict, as his own game shows it: the banner, both kingdoms'
        /// lines, the map and the roster. The damage ledgers are the host's and are not here.
        /// </summary>
        static void ClientEnd(MatchState ms)
        {
            _ended = true;
            Write($"=== {ms.Winner} won ({ms.HowWon}) after {Clock(ms.MatchSeconds)} (as this player's game shows it) ===");
            Snapshot(Team.Red, ms);
            Snapshot(Team.Blue, ms);
            MapLine();
            Write("players (kills / deaths / assists / captures):");
            foreach (var p in PlayerAvatar.All)
                if (p != null && (p.Role != Role.Marshal || !ms.KingIsAI(p.Team)))
                    Write($"  {p.DisplayName} ({p.Team}, {(p.Role == Role.Marshal ? "marshal" : p.Class.ToString())}): {p.Kills} / {p.Deaths} / {p.Assists} / {p.Captures}");
        }

        /// <summary>A marshal action worth naming, with whether the kingdom is led by a player or the AI.</summary>
        public static void Note(Team team, string what)
        {
            if (!Active) return;
            Write($"{team} marshal ({Who(team)}) {what}");
        }

        /// <summary>A marshal order, written only when a human plays that kingdom's marshal.</summary>
        public static void Order(Team team, string what)
        {
            var gs = GameServer.Instance;
            if (!Active || gs == null || !gs.IsHumanMarshal(team)) return;
            Write($"{team} marshal (player) {what}");
        }

        /// <summary>
        /// Every connecting hit adds to the damage ledger by kind; a killing hit also adds to
        /// the kill ledger and writes a line with both sides, the flat distance and whether
        /// it was an explosion. Host only.
        /// </summary>
        public static void Hit(Unit.HitInfo h)
        {
            // Hits after the verdict are not counted, so the ledgers printed at the end are final.
            if (!Active || !IsHost || h.Victim == null || MatchState.Instance.Winner != Team.None) return;
            if (h.Victim.GetComponent<Animal>() != null) return;          // animals are not counted
            string atk = KindOf(h.Attacker, h.AttackerTeam);
            // The ledger key joins kinds, not names, e.g. "Red marshal -> Blue building", and sums
            // hit points.
            Add(_damage, atk + " -> " + KindOf(h.Victim, h.Victim.Team), h.Amount);
            if (!h.Killed) return;
            Add(_kills, atk + " -> " + KindOf(h.Victim, h.Victim.Team));
            // With no attacker the distance is left out of the line.
            float dist = h.Attacker != null ? Flat(h.Attacker.transform.position - h.Victim.transform.position) : 0f;
            Write("kill: " + Label(h.Attacker, h.AttackerTeam) + " -> " + Label(h.Victim, h.Victim.Team)
                  + (h.Attacker != null ? $" at {dist:0} m" : "") + (h.Explosive ? " (explosion)" : ""));
        }

        /// <summary>The verdict, with the damage and kill ledgers, the map and the roster.</summary>
        public static void End(Team winner, string how)
        {
            // This does nothing if the file never opened, or if the verdict was already written.
            if (_ended || _path == null) return;
            _ended = true;
            var ms = MatchState.Instance;
            Write($"=== {winner} won ({how}) after {Clock(ms != null ? ms.MatchSeconds : 0)} ===");
            if (ms != null)
            {
                Snapshot(Team.Red, ms);
                Snapshot(Team.Blue, ms);
            }
            Write("damage by kind (attacker -> victim: hit points):");
            foreach (var kv in Sorted(_damage)) Write($"  {kv.Key}: {kv.Value}");
            Write("kills by kind:");
            foreach (var kv in Sorted(_kills)) Write($"  {kv.Key}: {kv.Value}");
            MapLine();
            Write("players (kills / deaths / assists / captures):");
            // Only avatars with a valid connection are listed.
            foreach (var p in PlayerAvatar.All)
                if (p != null && p.Owner != null && p.Owner.IsValid)
                    Write($"  {p.DisplayName} ({p.Team}, {(p.Role == Role.Marshal ? "marshal" : p.Class.ToString())}): {p.Kills} / {p.Deaths} / {p.Assists} / {p.Captures}");
        }

        static void NewMatch(MatchState ms)
        {
            // The match is recorded before the file is tried, so a failed open is not retried
            // every tick; that match just has no journal.
            _for = ms;
            _path = null;
            _ended = false;
            _damage.Clear(); _kills.Clear();
            // The first snapshot comes 12 s in, then every 30 s.
            _nextSnapshot = Time.time + 12f;     // first look-in after the world has filled in and the battle has started
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, "MatchJournal");
                Directory.CreateDirectory(dir);
                bool host = IsHost;
                // The name is local time plus _host or _client, e.g. 2024-05-01_18-30-00_host.txt;
                // two starts in the same second share one file.
                _path = Path.Combine(dir, System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + (host ? "_host" : "_client") + ".txt");
                var mine = PlayerAvatar.Local;
                string who = mine != null ? $"{mine.DisplayName} ({mine.Team} {(mine.Role == Role.Marshal ? "marshal" : "gunslinger")})" : "(joining)";
                File.AppendAllText(_path,
                    $"# Front & Fort 1.24 – match journal of the {(host ? "HOST" : "joined player")} {who}, " +
                    $"{System.DateTime.Now:yyyy-MM-dd HH:mm}, mode {ms.Mode}" + (host ? $", AI {GameServer.Difficulty}" : "") + Lf);
            }
            catch (System.Exception) { _path = null; }
        }

        /// <summary>
        /// The rest of the console during this match: the game's own tagged lines are
        /// copied, and errors and exceptions are written with an ERROR prefix.
        /// </summary>
        static void OnLog(string message, string stack, LogType type)
        {
            // The _writing guard stops a log raised while writing from recursing. Lines from
            // before this match's file was opened are dropped.
            if (_writing || string.IsNullOrEmpty(message) || !Active) return;
            if (MatchState.Instance != _for) return;
            // Tagged lines are copied whatever their level; untagged ones only when they are
            // errors or exceptions.
            if (message.StartsWith("[DRAVOLIN]") || message.StartsWith("[DRAVOLIN-AI]") || message.StartsWith("[DRAVOLIN-LOBBY]")) { Write(message); return; }
            if (type == LogType.Exception || type == LogType.Error) Write("ERROR " + message);
        }

        /// <summary>One compressed line per kingdom: purse, income, population, holdings, army, buildings and players.</summary>
        static void Snapshot(Team t, MatchState ms)
        {
            var st = ms.Stats(t);
            int points = 0;
            foreach (var p in TerritoryPoint.All)
                if (p != null && p.Owner == t) points++;

            var sb = new StringBuilder();
            sb.Append($"state {t} ({Who(t)}): age={ms.EraOf(t)} purse W{ms.Wood(t)} S{ms.Stone(t)} ${ms.Gold(t)} F{ms.Food(t)}");
            sb.Append($" income/min W{st.RateWood} S{st.RateSilver} ${st.RateGold} F{st.RateFood}");
            sb.Append($" pop={st.PopUsed}/{st.PopCap} points={points} quarters={ms.DistrictsHeld(t)} techs={ResearchRules.CountOf(ms.TechMask(t))}");
            sb.Append($" charter={ms.DoctrineOf(t)}");

            _count.Clear();
            foreach (var u in Unit.All)
            {
                // Counts only the kingdom's own live units. Buildings and gates are counted by
                // structure type, everything else by name without "(Clone)".
                if (u == null || !u.Alive || u.Team != t || u.GetComponent<PlayerAvatar>() != null) continue;   // the kingdom's standing force, not the players
                if (u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate)
                {
                    var s = u.GetComponent<Structure>();
                    if (s != null) Add(_count, "b:" + s.Type);
                }
                else Add(_count, "u:" + Clean(u.name));
            }
            sb.Append(" | army:");
            foreach (var kv in _count) if (kv.Key.StartsWith("u:")) sb.Append($" {kv.Key.Substring(2)}×{kv.Value}");
            sb.Append(" | buildings:");
            foreach (var kv in _count) if (kv.Key.StartsWith("b:")) sb.Append($" {kv.Key.Substring(2)}×{kv.Value}");
            sb.Append(" | players:");
            foreach (var p in PlayerAvatar.All)
            {
                if (p == null || p.Team != t || (p.Role == Role.Marshal && ms.KingIsAI(t))) continue;   // an AI-led marshal is not a player
                sb.Append($" {p.DisplayName}[{(p.Role == Role.Marshal ? "marshal" : p.Class.ToString())} {p.Kills}/{p.Deaths}{(p.Dead ? " dead" : "")}]");
            }
            Write(sb.ToString());
        }

        // ---------------------------------------------------------------- formatting
        /// <summary>Who leads this kingdom — "player" on a human kingdom, "AI" on one the AI plays.</summary>
        static string Who(Team t) { var ms = MatchState.Instance; return ms == null || ms.KingIsAI(t) ? "AI" : "player"; }

        static string KindOf(Unit u, Team team)
        {
            // A unit that is gone still counts for its team as "Red ?"; with no team it is
            // "world".
            if (u == null) return team != Team.None ? team + " ?" : "world";
            var p = u.GetComponent<PlayerAvatar>();
            if (p != null) return u.Team + (p.Role == Role.Marshal ? " marshal" : " player " + p.Class);
            if (u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate) return u.Team + " building";
            return u.Team + " " + Clean(u.name);
        }

        static string Label(Unit u, Team team)
        {
            if (u == null) return team != Team.None ? team + " (unknown)" : "the world";
            var p = u.GetComponent<PlayerAvatar>();
            if (p != null)
                return p.Role == Role.Marshal
                    ? $"{p.DisplayName} ({u.Team} marshal)"
                    : $"{p.DisplayName} ({u.Team} {p.Class}, {(p.Motor != null ? p.Motor.CurrentWeapon.ToString() : "?")})";
            var s = u.GetComponent<Structure>();
            if (s != null) return $"{s.Type} ({u.Team})";
            return $"{Clean(u.name)} ({u.Team})";
        }

        static string Clean(string n) => n.Replace("(Clone)", "").Trim();
        /// <summary>
        /// A missing key starts at zero.
        /// </summary>
        static void Add(Dictionary<string, int> d, string key, int v = 1) { d.TryGetValue(key, out int x); d[key] = x + v; }
        static List<KeyValuePair<string, int>> Sorted(Dictionary<string, int> d)
        {
            var l = new List<KeyValuePair<string, int>>(d);
            // Largest first.
            l.Sort((a, b) => b.Value.CompareTo(a.Value));
            return l;
        }
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
        /// <summary>
        /// E.g. 125 s gives "02:05"; past 99 minutes the minutes grow to three digits.
        /// </summary>
        static string Clock(int s) => $"{s / 60:00}:{s % 60:00}";

        /// <summary>
        /// Never throws: the journal is best effort and this path can run inside a log
        /// callback. A journal that cannot be written is no journal, not a crash.
        /// </summary>
        static void Write(string line)
        {
            var ms = MatchState.Instance;
            if (_path == null || ms == null || _writing) return;
            _writing = true;
            // Each line is prefixed with the match clock.
            try { File.AppendAllText(_path, Clock(ms.MatchSeconds) + " " + line + Lf); }
            catch (System.Exception) { }
            finally { _writing = false; }
        }

        static string Lf => System.Environment.NewLine;

        /// <summary>Site coordinates on the horizontal plane, rounded to whole metres.</summary>
        public static string At(Vector3 p) => $"{Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.z)}";
    }

    /// <summary>The journal's clock: a persistent object that ticks the journal every frame.</summary>
    public class MatchJournalRunner : MonoBehaviour
    {
        static MatchJournalRunner _instance;

        internal static void ResetStatics() { _instance = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Created once after the first scene loads and kept across scene loads; batch mode
            // gets none.
            if (_instance != null || Application.isBatchMode) return;
            var go = new GameObject("MatchJournal");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<MatchJournalRunner>();
        }

        void Update() => MatchJournal.Tick();
    }
}
