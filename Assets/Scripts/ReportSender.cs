using System;
using System.IO;
using System.Text;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace DRAVOLIN
{
    /// <summary>Report endpoint client: collects context (game version, hardware, match state, tail of the log), POSTs JSON and reports the outcome. The log tail is kept in a ring fed from Unity's log since process start. Without an endpoint the report is saved to disk and copied to the clipboard.</summary>
    public static class ReportSender
    {
        /// <summary>Production endpoint – <c>-ffReportUrl &lt;url&gt;</c> on the command line overrides it; an empty value saves locally only.</summary>
        public const string DefaultEndpoint = "https://reports.example/api/barrelsandbullets/reports";
        /// <summary>
        /// A request that gets no HTTP response leaves responseCode at 0, which the callback treats
        /// as "no answer".
        /// </summary>
        public const int TimeoutSeconds = 25;

        static readonly ReportLog _log = new ReportLog();

        /// <summary>Subscribes to Unity's log before the first scene loads – the ring then holds the startup lines too.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Install()
        {
            _log.Clear();
            // Unsubscribing first keeps a single handler if Install runs more than once.
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;
        }

        static void OnLog(string message, string stackTrace, LogType type)
        {
            _log.Add(BugReport.LogLine(DateTime.Now.ToString("HH:mm:ss"), type.ToString(), message, stackTrace));
        }

        /// <summary>The buffered log tail, oldest first (one block of text for the report JSON).</summary>
        public static string RecentLog() { return _log.Text; }

        public static string Endpoint
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                // A trailing -ffReportUrl with no value is ignored and the default is used; an
                // empty value turns sending off.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-ffReportUrl") return args[i + 1];
                return DefaultEndpoint;
            }
        }

        /// <summary>
        /// Reads the command line on every call.
        /// </summary>
        public static bool Online { get { return !string.IsNullOrEmpty(Endpoint); } }

        /// <summary>The version sent with reports; Debug.isDebugBuild marks a dev build.</summary>
        public static string Version { get { return "[F&F] 1.24 (" + (Debug.isDebugBuild ? "dev" : "release") + ", Unity " + Application.unityVersion + ")"; }}

        /// <summary>Validates the report, then sends it when an endpoint is configured, or copies it to the clipboard and saves it to a .txt file.</summary>
        public static void Send(BugReport.Kind kind, string title, string description, bool attachLog,
                                Action<bool, string> done)
        {
            int length;
            string problem = BugReport.Validate(title, description, out length);
            // The problem string is a format string that takes the measured length.
            if (problem != null) { done(false, Loc.F(problem, length)); return; }
            string context = Context();
            string log = attachLog ? RecentLog() : null;
            // Saving locally counts as success, so the caller treats it like a sent report.
            if (!Online) { done(true, SaveOffline(kind, title, description, context, log)); return; }
            string json = BugReport.BuildJson(kind, title, description, context, Version,
                                              SystemInfo.operatingSystem, PlayerIdentity.Name, log);
            var req = new UnityWebRequest(Endpoint, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = TimeoutSeconds,
            };
            req.SetRequestHeader("Content-Type", "application/json");
            // The request is disposed in finally, even if the done callback throws.
            req.SendWebRequest().completed += _ =>
            {
                try
                {
                    long code = req.responseCode;
                    string body = req.downloadHandler != null ? req.downloadHandler.text : "";
                    // Only 201 counts as sent; the report number is read from the "number" field
                    // of the reply.
                    if (code == 201) done(true, Loc.F("Thanks! Report #{0} was sent to the developers.", BugReport.JsonValue(body, "number")));
                    else if (code == 0) done(false, Loc.T("No answer from the report server – check your connection and try again later."));
                    else
                    {
                        // The server's own "error" text is shown as it is; otherwise the status
                        // code is shown.
                        string error = BugReport.JsonValue(body, "error");
                        done(false, string.IsNullOrEmpty(error)
                            ? Loc.F("The report server answered {0} – try again later.", code)
                            : error);
                    }
                }
                finally { req.Dispose(); }
            };
        }

        static string SaveOffline(BugReport.Kind kind, string title, string description, string context,
                                  string log)
        {
            string text = BugReport.PlainText(kind, title, description, context, Version,
                                              SystemInfo.operatingSystem, log);
            // The clipboard is filled before the file write, so the text is kept even if saving
            // fails; file then stays "" in the message.
            GUIUtility.systemCopyBuffer = text;
            string file = "";
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, "Reports");
                Directory.CreateDirectory(dir);
                file = Path.Combine(dir, "report_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt");
                // UTF-8 without a byte order mark.
                File.WriteAllText(file, text, new UTF8Encoding(false));
            }
            catch (Exception e) { Debug.LogWarning("[DRAVOLIN] Report file not saved: " + e.Message); }
            return Loc.F("Sending is not set up yet: the report is copied to the clipboard and saved to {0}. Paste it to the developers on Discord, thank you!", file);
        }

        /// <summary>Context gathered automatically: hardware, network side, match state (time, team, role, era, winner).</summary>
        public static string Context()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("PC: {0} · {1} MB RAM · {2}×{3} · {4}", SystemInfo.graphicsDeviceName,
                SystemInfo.systemMemorySize, Screen.width, Screen.height,
                QualitySettings.names[QualitySettings.GetQualityLevel()]));
            NetworkManager net = InstanceFinder.NetworkManager;
            bool server = net != null && net.ServerManager.Started;
            bool client = net != null && net.ClientManager.Started;
            // Server and client both started means host; with neither started, the player is taken
            // to be in the main menu.
            string mode = server && client ? "host" : server ? "dedicated server" : client ? "client" : "main menu";
            sb.Append(string.Format("\nMode: {0} · players: {1} · AI: {2}", mode, PlayerAvatar.All.Count, GameServer.Difficulty));
            PlayerAvatar local = PlayerAvatar.Local;
            MatchState match = MatchState.Instance;
            // Match details are only added when there is both a local player and a match.
            if (local != null && match != null)
            {
                var king = local.GetComponent<KingCommand>();
                string role = local.Role == Role.Marshal
                    ? (king != null && king.Descended ? "marshal on foot" : "marshal (command view)")
                    : "gunslinger";
                sb.Append(string.Format("\nMatch: {0} · {1} · {2} · era {3} · winner {4}",
                    ObjectiveText.Clock(match.MatchSeconds), local.Team, role,
                    match.EraOf(local.Team), match.Winner));
            }
            return sb.ToString();
        }
    }
}
