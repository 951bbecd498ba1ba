/*
 * Runs an in-process FishNet host or a direct client join, and reports progress through State,
 * Status and the Changed event, all set in Set. Host and Join each take a new attempt number from
 * _attempt, and async relay work and connection callbacks return early once _attempt.IsCurrent
 * rejects that number, so results arriving after Leave or Fail do nothing. Hosting tries Unity
 * Relay first and falls back to hosting by IP when a relay call throws. Once the server reports
 * Started, a local client is started and OnLocalHostConnected publishes ShareText. Update turns a
 * stalled attempt into Leave then Fail, and any connection stop not caused by Leave or Fail
 * becomes a Fail with the most specific reason known.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.UTP;
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The direct online path while the Gateway service is not built yet.
    /// Starts the FishNet server in-process, connects the client to it, and
    /// exposes what the menu should show. No matchmaking service involved –
    /// just the same two sockets the dedicated server uses.
    /// </summary>
    /// <remarks>
    /// The reason every failure carries has to change once a service exists:
    /// "queued", "game full" and "match started" come from the service there,
    /// not from guessing at sockets. Everything above this class – the intent
    /// the button stands for and the text the player sees – stays the same.
    /// </remarks>
    public class DirectOnlineService : MonoBehaviour, IOnlineService
    {
        [Tooltip("Seconds before a join attempt gives up.")]
        public float ConnectTimeout = 10f;

        /// <summary>Why the last attempt failed, in the player's words.</summary>
        public LocLine Status { get; private set; } = LocLine.None;

        /// <summary>Addresses to tell a friend, or empty when there are none.</summary>
        public string ShareText { get; private set; } = string.Empty;

        readonly AttemptGuard _attempt = new AttemptGuard();
        int _activeAttempt;
        /// <summary>
        /// Seconds left before the busy attempt times out, counted down in Update only while
        /// IsBusy. Relay paths begin with ConnectTimeout + 10 (20 s by default) to cover sign-in
        /// and allocation, and the timer drops back to ConnectTimeout once a socket connection is
        /// started.
        /// </summary>
        float _timer;
        string _target = string.Empty;
        /// <summary>
        /// Set by Leave and Fail so the Stopped callbacks caused by their own StopConnection calls
        /// are not reported as new failures; Host and Join clear it.
        /// </summary>
        bool _leaving;

        NetworkManager _nm;
        UnityTransport _utp;
        /// <summary>
        /// Filled by the lobby through SetDisconnectReason; when the client stops it wins over the
        /// generic messages, and it is cleared by Fail and at the start of every attempt.
        /// </summary>
        LocLine _disconnectReason = LocLine.None;

        /// <summary>Host through Unity Relay – a 6-character code instead of an IP address.</summary>
        [Tooltip("Host through Unity Relay (friends join with a 6-character code). Falls back to IP when the cloud is unreachable.")]
        public bool UseRelay = true;

        /// <summary>Most players a Relay game accepts besides the host.</summary>
        [Tooltip("Most players a Relay game accepts besides the host.")]
        public int RelayMaxConnections = 31;

        /// <summary>
        /// Set only after a relay allocation and join code succeed; OnLocalHostConnected then
        /// shares the code instead of LAN addresses.
        /// </summary>
        bool _relayGame;
        string _relayCode = string.Empty;

        /// <summary>
        /// The last Awake wins; OnDestroy clears it only while it still points at this component.
        /// </summary>
        public static DirectOnlineService Instance { get; private set; }

        public OnlineState State { get; private set; }
        /// <summary>
        /// Host and Join are ignored while busy, and Update's timeout runs only in these two
        /// states.
        /// </summary>
        public bool IsBusy =>
            State == OnlineState.StartingHost || State == OnlineState.Connecting;
        public event Action Changed;

        /// <summary>Clear the static handle for the next play session.</summary>
        internal static void ResetStatics()
        {
            Instance = null;
        }

        void Awake()
        {
            Instance = this;
            _utp = GetComponent<UnityTransport>();
            if (_utp != null)
            {
                // Port 7770 and an any-IPv4 bind are set in Awake, before HostDirect reads the
                // port back from the transport.
                _utp.SetPort(7770);
                _utp.SetServerBindAddress("0.0.0.0", global::FishNet.Transporting.IPAddressType.IPv4);
            }
        }

        // --- relay -------------------------------------------------------

        /// <summary>True when there is a transport to put relay data on.</summary>
        public bool SupportsCodes => _utp != null;

        /// <summary>
        /// Initializes Unity Services only when not yet initialized, passing the player profile if
        /// one is set, then signs in anonymously only when not signed in, so repeat calls skip both
        /// steps. Exceptions are not caught here; they reach the catch blocks of HostRelay and
        /// JoinRelay.
        /// </summary>
        static async Task EnsureSignedIn()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                var options = new InitializationOptions();
                var profile = PlayerIdentity.Profile;
                if (!string.IsNullOrEmpty(profile)) options.SetProfile(profile);
                await UnityServices.InitializeAsync(options);
            }
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        /// <summary>
        /// async void, so every failure has to be handled by the catch below. After the awaits, a
        /// cancelled attempt returns without touching the transport. On success only the server is
        /// started; OnServerState starts the local client when the server reports Started.
        /// </summary>
        async void HostRelay(int attempt)
        {
            Set(OnlineState.StartingHost, new LocLine("Creating a game code…"));
            try
            {
                await EnsureSignedIn();
                var alloc = await RelayService.Instance.CreateAllocationAsync(RelayMaxConnections);
                var code = await RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);
                if (!_attempt.IsCurrent(attempt)) return;

                // Relay data must be on the transport before StartConnection; "dtls" selects the
                // encrypted datagram relay connection.
                _utp.SetRelayServerData(alloc.ToRelayServerData("dtls"));
                _relayGame = true;
                _relayCode = code;
                Debug.Log($"[KK-NET] Relay game code {code}");
                if (!_nm.ServerManager.StartConnection())
                    Fail(new LocLine("Could not start the game."));
            }
            catch (Exception ex)
            {
                // Any exception from sign-in, allocation or the join code falls back to
                // HostDirect, with a note telling the player why, unless the attempt was cancelled
                // meanwhile.
                if (!_attempt.IsCurrent(attempt)) return;
                Debug.LogWarning($"[KK-NET] Relay unavailable, hosting by IP instead: {ex.Message}");
                _relayGame = false;
                HostDirect(new LocLine("Game codes are unavailable right now – hosting by IP address."));
            }
        }

        /// <summary>
        /// Mirrors HostRelay for a client. After the relay join succeeds, the timer is reset to
        /// ConnectTimeout because only the socket connection remains; OnClientState moves the state
        /// to Connected when the client starts.
        /// </summary>
        async void JoinRelay(int attempt, string code)
        {
            Set(OnlineState.Connecting, new LocLine("Connecting to {0}…", code));
            try
            {
                await EnsureSignedIn();
                var joined = await RelayService.Instance.JoinAllocationAsync(code);
                if (!_attempt.IsCurrent(attempt)) return;

                _utp.SetRelayServerData(joined.ToRelayServerData("dtls"));
                _timer = ConnectTimeout;
                if (!_nm.ClientManager.StartConnection())
                    Fail(new LocLine("Could not connect to {0}.", code));
            }
            catch (Exception ex)
            {
                if (!_attempt.IsCurrent(attempt)) return;
                Debug.LogWarning($"[KK-NET] Relay join failed: {ex.Message}");
                // Every exception here, sign-in errors included, is shown to the player as an
                // unknown code.
                Fail(new LocLine("No game with the code {0}. Check the code with the host.", code));
            }
        }

        void Start()
        {
            _nm = InstanceFinder.NetworkManager;
            // Without a NetworkManager, _nm stays null and Host and Join return at once.
            if (_nm == null) return;
            _nm.ServerManager.OnServerConnectionState += OnServerState;
            _nm.ClientManager.OnClientConnectionState += OnClientState;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_nm == null) return;
            _nm.ServerManager.OnServerConnectionState -= OnServerState;
            _nm.ClientManager.OnClientConnectionState -= OnClientState;
        }

        public void Host()
        {
            if (IsBusy || _nm == null) return;
            // Starting a new attempt makes callbacks from any earlier attempt fail the IsCurrent
            // check.
            _activeAttempt = _attempt.Begin();
            _disconnectReason = LocLine.None;
            _leaving = false;
            _relayGame = false;
            _relayCode = string.Empty;
            _timer = ConnectTimeout + 10f;

            // Relay: friends get a code instead of an address.
            if (UseRelay && _utp != null && !_nm.ServerManager.Started)
            {
                HostRelay(_activeAttempt);
                return;
            }
            HostDirect(LocLine.None);
        }

        void HostDirect(LocLine note)
        {
            var port = _nm.TransportManager.Transport.GetPort();
            if (_utp != null) _utp.SetConnectionData("127.0.0.1", port, "0.0.0.0");
            _timer = ConnectTimeout;
            Set(OnlineState.StartingHost,
                note.IsEmpty ? new LocLine("Starting the game on port {0}…", port.ToString()) : note);

            if (_nm.ServerManager.Started) { StartLocalClient(); return; }
            if (!_nm.ServerManager.StartConnection())
                Fail(new LocLine("Could not start the game. Is another copy already hosting on port {0}?", port.ToString()));
        }

        /// <summary>Accepts a game code, an ip address or an ip:port.</summary>
        public void Join(string input)
        {
            if (IsBusy || _nm == null) return;

            // The transport's current port is passed to the parser as the default port.
            var target = JoinTarget.Parse(input, _nm.TransportManager.Transport.GetPort());
            if (!target.IsValid)
            {
                Fail(new LocLine("Enter a game code (6 letters and digits) or an IP address."));
                return;
            }

            // Codes go through JoinRelay and need the UTP transport for relay data; _target keeps
            // the raw code for the status messages.
            if (target.Kind == JoinTargetKind.Code)
            {
                if (_utp == null)
                {
                    Fail(new LocLine("Game codes need Unity Relay, which is not set up yet. Ask the host for their IP address."));
                    return;
                }
                _activeAttempt = _attempt.Begin();
                _disconnectReason = LocLine.None;
                _leaving = false;
                _target = target.Value;
                _timer = ConnectTimeout + 10f;
                JoinRelay(_activeAttempt, target.Value);
                return;
            }

            // IP path: the connection data is set on UTP as well as passed to StartConnection, and
            // the plain ConnectTimeout applies because no relay calls are made.
            _activeAttempt = _attempt.Begin();
            _disconnectReason = LocLine.None;
            _leaving = false;
            _target = target.ToString();
            _timer = ConnectTimeout;
            Set(OnlineState.Connecting, new LocLine("Connecting to {0}…", _target));

            if (_utp != null) _utp.SetConnectionData(target.Value, target.Port);
            if (!_nm.ClientManager.StartConnection(target.Value, target.Port))
                Fail(new LocLine("Could not connect to {0}.", _target));
        }

        public void Leave()
        {
            // Cancel comes first and _leaving is set before the stops, so the Stopped callbacks
            // these stops raise are ignored rather than reported as failures.
            _attempt.Cancel();
            _leaving = true;
            if (_nm != null)
            {
                if (_nm.ClientManager.Started) _nm.ClientManager.StopConnection();
                if (_nm.ServerManager.Started) _nm.ServerManager.StopConnection(true);
            }
            ShareText = string.Empty;
            Set(OnlineState.Offline, LocLine.None);
        }

        /// <summary>The lobby says why it turned us away, in shared words.</summary>
        public void SetDisconnectReason(LocLine reason) => _disconnectReason = reason;

        /// <summary>
        /// Acts only while hosting or starting a host, so server events during a plain join are
        /// ignored.
        /// </summary>
        void OnServerState(ServerConnectionStateArgs args)
        {
            if (State != OnlineState.StartingHost && State != OnlineState.Hosting) return;
            if (args.ConnectionState == LocalConnectionState.Started && State == OnlineState.StartingHost)
            {
                // A Started event from a cancelled attempt does not start a client.
                if (!_attempt.IsCurrent(_activeAttempt)) return;
                StartLocalClient();
            }
            else if (args.ConnectionState == LocalConnectionState.Stopped && !_leaving)
            {
                Fail(new LocLine("The game server stopped."));
            }
        }

        /// <summary>
        /// When the client is already running, no Started event will follow, so
        /// OnLocalHostConnected is called directly; otherwise OnClientState calls it once the
        /// client reports Started.
        /// </summary>
        void StartLocalClient()
        {
            _timer = ConnectTimeout;
            // A client that is already running needs no second connection.
            if (!_nm.ClientManager.Started) { _nm.ClientManager.StartConnection(); return; }
            OnLocalHostConnected();
        }

        void OnClientState(ClientConnectionStateArgs args)
        {
            // Whatever happens to the connection, the mouse belongs on the menu.
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                UnityEngine.Cursor.lockState = CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
            }

            // The cursor unlock above runs even for stale attempts; everything below runs only for
            // the current one.
            if (!_attempt.IsCurrent(_activeAttempt)) return;

            if (args.ConnectionState == LocalConnectionState.Started)
            {
                if (State == OnlineState.StartingHost) { OnLocalHostConnected(); return; }
                if (State == OnlineState.Connecting)
                {
                    Set(OnlineState.Connected, new LocLine("Connected to {0}.", _target));
                    return;
                }
                return;
            }

            // Stopped.
            if (args.ConnectionState != LocalConnectionState.Stopped) return;
            // Order matters: a deliberate leave stays silent, a lobby rejection beats the generic
            // texts, and only then does the state pick the message.
            if (_leaving) return;
            if (!_disconnectReason.IsEmpty) { Fail(_disconnectReason); return; }
            if (State == OnlineState.Connecting)
                Fail(new LocLine("Could not connect to {0}. Check the address and that the host is running.", _target));
            else if (State == OnlineState.Connected)
                Fail(new LocLine("Connection to the host was lost."));
            else if (State == OnlineState.StartingHost || State == OnlineState.Hosting)
                Fail(new LocLine("The game server stopped."));
        }

        void OnLocalHostConnected()
        {
            // With a relay code the share is the code; the addresses only work on
            // the host's own network and would mislead a remote friend.
            if (_relayGame && !string.IsNullOrEmpty(_relayCode))
            {
                ShareText = _relayCode;
                Set(OnlineState.Hosting, new LocLine("Game is running. Friends join with the code: {0}", _relayCode));
                return;
            }
            var port = _nm.TransportManager.Transport.GetPort();
            var addresses = LocalAddresses(port);
            ShareText = string.Join("   ", addresses);
            Set(OnlineState.Hosting, ShareText.Length > 0
                ? new LocLine("Game is running. Friends join with: {0}", ShareText)
                : new LocLine("Game is running on port {0}.", port.ToString()));
        }

        /// <summary>
        /// Uses unscaled time so a paused or slowed timeScale cannot stretch the timeout. With
        /// ConnectTimeout 10, an IP join fails 10 s after it starts and a relay attempt after up to
        /// 20 s.
        /// </summary>
        void Update()
        {
            if (!IsBusy) return;
            _timer -= Time.unscaledDeltaTime;
            if (_timer > 0f) return;

            // Read before Leave, which sets the state to Offline and would otherwise lose whether
            // a host was starting.
            var busy = _target;
            var starting = State == OnlineState.StartingHost;
            Leave();
            Fail(starting
                ? new LocLine("Starting the game took too long.")
                : new LocLine("Could not connect to {0}. Check the address and that the host is running.", busy));
        }

        /// <summary>
        /// Same teardown as Leave, plus clearing _disconnectReason so a lobby reason is used for
        /// one failure only; it ends in the Failed state with the reason shown.
        /// </summary>
        void Fail(LocLine reason)
        {
            _attempt.Cancel();
            _leaving = true;
            if (_nm != null)
            {
                if (_nm.ClientManager.Started) _nm.ClientManager.StopConnection();
                if (_nm.ServerManager.Started) _nm.ServerManager.StopConnection(true);
            }
            ShareText = string.Empty;
            _disconnectReason = LocLine.None;
            Debug.Log($"[KK-NET] {reason}");
            Set(OnlineState.Failed, reason);
        }

        void Set(OnlineState state, LocLine status)
        {
            State = state;
            Status = status;
            if (Changed != null) Changed();
        }

        /// <summary>Non-loopback IPv4 addresses, formatted for sharing.</summary>
        public static List<string> LocalAddresses(ushort port)
        {
            // Only IPv4 non-loopback addresses are kept, with duplicates dropped. If the host
            // lookup throws, the list so far is returned, possibly empty.
            var list = new List<string>();
            try
            {
                foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ip)) continue;
                    var entry = ip + ":" + port;
                    if (!list.Contains(entry)) list.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[KK-NET] Could not read local addresses: {ex.Message}");
            }
            return list;
        }
    }
}
