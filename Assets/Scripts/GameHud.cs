using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The player's way into a match, and the texts every HUD shares. The main menu and the
    /// lobby screen ask it to play alone, host, join or leave; once this client is in, it asks
    /// the server for a seat with the team and role picked in the menu (the JoinRequest that
    /// GameServer waits for). Announce puts a news line and a headline on the screen.
    /// </summary>
    public class GameHud : MonoBehaviour
    {
        /// <summary>The team and role picked in the menu: the seat this client asks for.</summary>
        public static Team ChosenTeam = Team.None;
        public static Role ChosenRole = Role.Gunslinger;

        private static GameHud _instance;
        private NetworkManager _nm;
        private bool _lobby; // hosting or joining through the lobby, not playing alone

        /// <summary>The lobby is up: we went in through it and hold no avatar yet.</summary>
        public static bool LobbyVisible =>
            _instance != null && _instance._lobby && _instance._nm != null
            && _instance._nm.ClientManager.Started && PlayerAvatar.Local == null;

        /// <summary>
        /// Runs once per app start, after the first scene has loaded, so a scene's own GameHud has
        /// already woken and is found by the check below.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // A dedicated server has no menu to answer; a scene that brought its own keeps it.
            if (_instance != null || Application.isBatchMode || FindAnyObjectByType<GameHud>() != null)
            {
                return;
            }

            var host = new GameObject("GameHud");
            // Kept across scene loads so the chosen seat, the lobby flag and the OnAuthenticated
            // subscription survive a match loading its scene.
            DontDestroyOnLoad(host);
            host.AddComponent<GameHud>();
        }

        private void Awake()
        {
            // Set here, before Start, so LobbyVisible and LeaveLobby can reach this HUD as soon as
            // it exists.
            _instance = this;
        }

        private void Start()
        {
            _nm = InstanceFinder.NetworkManager;
            // Without a NetworkManager nothing is subscribed, and PlayAlone refuses for the same
            // null.
            if (_nm == null)
            {
                return;
            }
            _nm.ClientManager.OnAuthenticated += OnAuthenticated;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
            if (_nm != null)
            {
                // Unsubscribed so the manager never calls back into a destroyed HUD.
                _nm.ClientManager.OnAuthenticated -= OnAuthenticated;
            }
        }

        // In: ask for a seat. A host in lobby mode ignores this and seats us from the lobby.
        private void OnAuthenticated()
        {
            // Team and Role travel as bytes, so their enum values must fit in 0..255.
            _nm.ClientManager.Broadcast(new JoinRequest { Team = (byte)ChosenTeam, Role = (byte)ChosenRole });
        }

        // The lobby says hello with its own remembered choice, so it gets the menu's too.
        private static void Choose(Team team, Role role)
        {
            ChosenTeam = team;
            ChosenRole = role;
            LobbyClient.PreferredTeam = team;
            LobbyClient.WantsMarshal = role == Role.Marshal;
        }

        /// <summary>A match of our own against AI marshals: server and client in this process.</summary>
        public void PlayAlone(Team team, Role role)
        {
            // Refuses while either side already runs, so a second click cannot start a second
            // server or client.
            if (_nm == null || _nm.ServerManager.Started || _nm.ClientManager.Started)
            {
                return;
            }
            Choose(team, role);
            _lobby = false;
            GameServer.LobbyMode = false;
            // Loopback, whatever address a join typed in before.
            ushort port = _nm.TransportManager.Transport.GetPort();
            if (_nm.ServerManager.StartConnection())
            {
                // The client starts only when the server did; a failed server start leaves nothing
                // running.
                _nm.ClientManager.StartConnection("127.0.0.1", port);
            }
        }

        /// <summary>Host for friends: the lobby seats everyone and its Start begins the match.</summary>
        public void HostLobby(Team team, bool wantsMarshal)
        {
            var direct = DirectOnlineService.Instance;
            if (direct == null || direct.IsBusy)
            {
                return;
            }
            Choose(team, wantsMarshal ? Role.Marshal : Role.Gunslinger);
            _lobby = true;
            GameServer.LobbyMode = true; // set before the server starts: it then waits for the lobby
            direct.Host();
        }

        /// <summary>Join a friend's game by its code or address.</summary>
        public void JoinLobby(string address, Team team, bool wantsMarshal)
        {
            var direct = DirectOnlineService.Instance;
            if (direct == null || direct.IsBusy)
            {
                return;
            }
            Choose(team, wantsMarshal ? Role.Marshal : Role.Gunslinger);
            _lobby = true;
            direct.Join(address);
        }

        /// <summary>Out of the lobby and back to the menu; a host's leaving closes the game.</summary>
        public static void LeaveLobby()
        {
            if (_instance != null)
            {
                _instance._lobby = false;
            }
            GameServer.LobbyMode = false; // a server started later (the dedicated one) needs no lobby
            var direct = DirectOnlineService.Instance;
            if (direct != null)
            {
                // The service owns the teardown when it exists; the NetworkManager is stopped
                // directly only without it.
                direct.Leave();
                return;
            }
            var nm = InstanceFinder.NetworkManager;
            if (nm == null)
            {
                return;
            }
            if (nm.ClientManager.Started)
            {
                nm.ClientManager.StopConnection();
            }
            if (nm.ServerManager.Started)
            {
                // True asks FishNet to tell the connected clients they are being disconnected.
                nm.ServerManager.StopConnection(true);
            }
        }

        /// <summary>News for the local player: a headline for a few seconds and a line in the
        /// feed; a line with a point can be clicked to look there and pings the minimap.</summary>
        public static void Announce(string text, MessageKind kind = MessageKind.Info, Vector3? point = null)
        {
            MessageFeed.Post(text, kind, point, true);
        }

        /// <summary>A price in the player's words: "120 wood, 40 silver, 30 $".</summary>
        public static string CostText(Cost cost)
        {
            var parts = new List<string>(4);
            // Only positive amounts are listed, in the order wood, silver, $, food; Wood 120,
            // Stone 40, Gold 30 gives "120 wood, 40 silver, 30 $", and all zero gives the "free"
            // text.
            if (cost.Wood > 0) parts.Add(cost.Wood + " " + Loc.T("wood"));
            if (cost.Stone > 0) parts.Add(cost.Stone + " " + Loc.T("silver")); // silver rides in Stone
            if (cost.Gold > 0) parts.Add(cost.Gold + " $");
            if (cost.Food > 0) parts.Add(cost.Food + " " + Loc.T("food"));
            return parts.Count == 0 ? Loc.T("free") : string.Join(", ", parts);
        }

        /// <summary>What the settlement is in an era ("Needs the {0}"): an English key, the
        /// callers translate it.</summary>
        public static string EraName(Era era)
        {
            switch (era)
            {
                case Era.Camp: return "wagon camp";
                case Era.Wood: return "frontier town";
                // Every era past Wood, and any value not named above, reads as the fort.
                default: return "fort";
            }
        }
    }
}
