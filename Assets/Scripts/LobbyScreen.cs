/*
 * Builds a lobby panel once at startup, outside batch mode, and keeps it across scene loads. The
 * panel shows the share code or address, two team columns of players, a Marshal toggle and, on the
 * machine running the server, the AI difficulty and match mode pickers. Create makes the
 * GameObject and UIDocument, Start calls Build to make every element hidden, and Update each frame
 * decides visibility, re-applies texts when the language changes and rebuilds player rows when
 * their signature changes. Most buttons only send LobbyClient requests or write GameServer
 * settings, and Update reads that state back to show selections.
 */
using System.Text;
using FishNet;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// The lobby screen — seats, picked squads and (for the host) the starting settings.
    /// </summary>
    public class LobbyScreen : MonoBehaviour
    {
        /// <summary>
        /// Set by Create; Showing and ResetStatics read and clear it, and a non-null value stops
        /// Create from making a second screen.
        /// </summary>
        private static LobbyScreen _instance;

        private UIDocument _doc;
        private VisualElement _root;
        private Label _title;
        private Label _codeCaption;
        private Label _code;
        private Label _how;
        private Label _note;
        private Label _status;
        private Label _waiting;
        private Button _copy;
        private Button _start;
        private Button _leave;
        private Toggle _marshal;
        private VisualElement _aiRow;
        private Label _aiLabel;
        private VisualElement _modeRow;
        private Label _modeLabel;
        private readonly VisualElement[] _lists = new VisualElement[2];
        private readonly Label[] _teamTitles = new Label[2];
        private readonly Button[] _joinTeam = new Button[2];
        private readonly Button[] _aiBtns = new Button[3];
        private readonly Button[] _modeBtns = new Button[4];
        private static readonly Team[] Teams = { Team.Red, Team.Blue };

        private bool _showing;
        private bool _czech;
        private bool _textsSet;
        private float _copiedUntil;
        private string _signature = "";

        public static bool Showing => _instance != null && _instance._showing;

        /// <summary>
        /// Clearing the reference lets a later Create call pass its null check and build a new
        /// screen.
        /// </summary>
        internal static void ResetStatics() { _instance = null; }

        [RuntimeInitializeOnLoadMethod]
        static void Create()
        {
            // If the panel settings asset is missing, no screen is made and Showing stays false.
            if (_instance != null || Application.isBatchMode) return;
            var panelSettings = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panelSettings == null) return;
            var go = new GameObject("LobbyScreen");
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panelSettings;
            // Among UIDocuments sharing these panel settings, a higher sorting order draws on top.
            doc.sortingOrder = 6f;
            _instance = go.AddComponent<LobbyScreen>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Build waits for Start because AddComponent runs Awake before Create assigns _doc on the
        /// following line.
        /// </summary>
        void Start() { Build(); }

        /// <summary>
        /// Splits on single spaces and skips empty pieces, so "a  b" adds only "a" and "b"; it
        /// returns the same element so creation and styling fit in one expression.
        /// </summary>
        private static T C<T>(T e, string cls) where T : VisualElement
        {
            foreach (var c in cls.Split(' '))
                if (c.Length > 0) e.AddToClassList(c);
            return e;
        }

        private static Button Plank(System.Action click, string cls)
        {
            var b = C(new Button(click), cls);
            b.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            return b;
        }

        void Build()
        {
            var doc = _doc.rootVisualElement;
            UiSounds.Attach(doc, false);
            var sheet = Resources.Load<StyleSheet>("UI/Menu");
            if (sheet != null) doc.styleSheets.Add(sheet);

            _root = C(new VisualElement(), "menu-root pause-root");
            doc.Add(_root);

            var cardWrap = C(new VisualElement(), "card-wrap lobby-wrap");
            _root.Add(cardWrap);
            cardWrap.Add(C(new VisualElement(), "card-shadow"));
            var card = C(new VisualElement(), "card");
            card.style.backgroundImage = new StyleBackground(UiTextures.Paper);
            cardWrap.Add(card);
            var inner = C(new VisualElement(), "card-inner");
            card.Add(inner);

            _title = C(new Label(), "pause-title");
            inner.Add(_title);

            var codeBox = C(new VisualElement(), "code-box");
            _codeCaption = C(new Label(), "code-caption");
            codeBox.Add(_codeCaption);
            var codeRow = C(new VisualElement(), "code-row");
            _code = C(new Label(), "code");
            _copy = Plank(Copy, "btn copy-btn");
            codeRow.Add(_code);
            codeRow.Add(_copy);
            codeBox.Add(codeRow);
            _how = C(new Label(), "code-how");
            codeBox.Add(_how);
            inner.Add(codeBox);

            var teamsRow = C(new VisualElement(), "teams-row");
            // Column 0 is Red and column 1 is Blue, matching Teams; copying Teams[i] into a local
            // lets each button request its own team instead of the final value of i.
            for (int i = 0; i < 2; i++)
            {
                var col = C(new VisualElement(), "team-col " + (i == 0 ? "team-red" : "team-blue"));
                _teamTitles[i] = C(new Label(), "team-title");
                col.Add(_teamTitles[i]);
                _lists[i] = C(new VisualElement(), "team-list");
                col.Add(_lists[i]);
                var team = Teams[i];
                _joinTeam[i] = Plank(() => LobbyClient.Instance?.RequestTeam(team), "btn small-btn join-team");
                col.Add(_joinTeam[i]);
                teamsRow.Add(col);
            }
            inner.Add(teamsRow);

            _marshal = C(new Toggle(), "toggle lobby-toggle");
            _marshal.RegisterValueChangedCallback(e =>
            {
                // A request goes out only when the new value differs from the stored wish, so the
                // toggle never re-sends a value LobbyClient already holds.
                if (e.newValue != LobbyClient.WantsMarshal) LobbyClient.Instance?.RequestWantsMarshal(e.newValue);
            });
            inner.Add(_marshal);
            _note = C(new Label(), "lobby-note");
            inner.Add(_note);

            _aiRow = C(new VisualElement(), "row");
            _aiLabel = C(new Label(), "label");
            _aiRow.Add(_aiLabel);
            var segs = C(new VisualElement(), "seg-row");
            for (int i = 0; i < 3; i++)
            {
                // Button index equals the AiDifficulty byte value 0 to 2, and d is a per-iteration
                // copy; the click writes GameServer.Difficulty directly, and Update moves the
                // highlight.
                var d = (AiDifficulty)(byte)i;
                _aiBtns[i] = C(new Button(() => GameServer.Difficulty = d), "btn seg" + (i == 2 ? " last" : ""));
                segs.Add(_aiBtns[i]);
            }
            _aiRow.Add(segs);
            inner.Add(_aiRow);

            _modeRow = C(new VisualElement(), "row");
            _modeLabel = C(new Label(), "label");
            _modeRow.Add(_modeLabel);
            var modeSegs = C(new VisualElement(), "seg-row");
            for (int i = 0; i < 4; i++)
            {
                // Button index equals the MatchMode byte value 0 to 3, and the "last" class goes
                // only on index 3.
                var m = (MatchMode)(byte)i;
                _modeBtns[i] = C(new Button(() => GameServer.Mode = m), "btn seg mode-seg" + (i == 3 ? " last" : ""));
                modeSegs.Add(_modeBtns[i]);
            }
            _modeRow.Add(modeSegs);
            inner.Add(_modeRow);

            var bottom = C(new VisualElement(), "bottom");
            _start = Plank(() => LobbyClient.Instance?.RequestStart(), "btn btn-main lobby-start");
            _waiting = C(new Label(), "lobby-waiting");
            _leave = Plank(GameHud.LeaveLobby, "btn btn-main lobby-leave");
            bottom.Add(_start);
            bottom.Add(_waiting);
            bottom.Add(_leave);
            inner.Add(bottom);
            _status = C(new Label(), "status");
            inner.Add(_status);

            // Starting with the opposite language flag forces a mismatch, so texts are applied on
            // the first visible frame; the root stays hidden until Update shows it.
            _czech = !Loc.Czech;
            _root.style.display = DisplayStyle.None;
        }

        private void Copy()
        {
            var direct = DirectOnlineService.Instance;
            // Does nothing without a service or share text; the button is also disabled then by
            // Update.
            if (direct == null || string.IsNullOrEmpty(direct.ShareText)) return;
            GUIUtility.systemCopyBuffer = direct.ShareText;
            // Unscaled time keeps the two-second "Copied!" label counting down even when the time
            // scale is zero.
            _copiedUntil = Time.unscaledTime + 2f;
        }

        private void RefreshTexts()
        {
            // Recording the language here is what lets Update skip this method until the language
            // changes again.
            _czech = Loc.Czech;
            _title.text = Loc.T("Lobby").ToUpperInvariant();
            _leave.text = Loc.T("Leave");
            _start.text = Loc.T("Start the match");
            _waiting.text = Loc.T("Waiting for the host to start…");
            _marshal.text = Loc.T("I want to be the Marshal");
            _note.text = Loc.T("Several candidates in a team: the best-rated marshal gets the command, a draw if equal. Nobody: the AI rules.");
            _aiLabel.text = Loc.T("AI");
            _modeLabel.text = Loc.T("Mode");
            for (int i = 0; i < 4; i++)
            {
                var m = (MatchMode)(byte)i;
                _modeBtns[i].text = Loc.T(MatchModeRules.Name(m));
                _modeBtns[i].tooltip = Loc.T(MatchModeRules.Description(m));
            }
            _aiBtns[0].text = Loc.T("Easy");
            _aiBtns[1].text = Loc.T("Normal");
            _aiBtns[2].text = Loc.T("Hard");
            for (int i = 0; i < 2; i++)
            {
                _teamTitles[i].text = Loc.TeamName(Teams[i]).ToUpperInvariant();
                _joinTeam[i].text = Loc.F("Join {0}", Loc.TeamName(Teams[i]));
            }
            // Player rows hold translated tags, so the signature is cleared to force a rebuild in
            // the new language.
            _signature = "";
        }

        private void RefreshPlayers(LobbyClient lobby)
        {
            // rebuild the rows only when something readable changed
            var sig = new StringBuilder();
            // The signature joins every shown field of every player, plus IsLeader, which decides
            // the kick buttons; if it matches the last one, the existing rows are kept.
            foreach (var team in Teams)
                foreach (var p in lobby.PlayersOf(team))
                    sig.Append(p.Id).Append(p.Name).Append(p.Team).Append(p.WantsMarshal).Append(p.Connected).Append(p.IsHost).Append(p.Squad).Append('|');
            sig.Append(lobby.IsLeader);
            var signature = sig.ToString();
            if (signature == _signature) return;
            _signature = signature;
            for (int i = 0; i < 2; i++)
            {
                _lists[i].Clear();
                var players = lobby.PlayersOf(Teams[i]);
                foreach (var p in players)
                {
                    var row = C(new VisualElement(), "player-row" + (p.Connected ? "" : " offline"));
                    var tag = (p.IsHost ? " · " + Loc.T("host") : "")
                            + (p.WantsMarshal ? " · " + Loc.T("wants Marshal") : "")
                            + (p.Connected ? "" : " · " + Loc.T("offline"));
                    // Squad numbers below 4 are named; 4 or more shows no squad part.
                    var squad = p.Squad < 4 ? " · " + Loc.T(SquadRules.NameOf(p.Squad)) : "";
                    row.Add(C(new Label((p.Id == lobby.MyId ? "▶ " : "") + p.Name + squad + tag), "player-name"));
                    if (p.Id == lobby.MyId && p.Connected)
                    {
                        // a tap steps to the next squad
                        var counts = new int[4];
                        foreach (var o in lobby.PlayersOf(Teams[i]))
                            if (o.Id != p.Id && o.Squad < 4) counts[o.Squad]++;
                        // The next pick is worked out when the row is built, so a click sends the
                        // value computed at the last rebuild.
                        var next = SquadRules.NextLobbyPick(p.Squad, counts);
                        var sq = p.Squad < 4 ? Loc.T(SquadRules.NameOf(p.Squad)) : Loc.T("any");
                        row.Add(C(new Button(() => LobbyClient.Instance?.RequestSquad(next)) { text = Loc.F("Squad: {0}", sq) }, "kick-btn squad-btn"));
                    }
                    // The leader gets a kick button on each row except their own; id is copied so
                    // each button kicks its own player.
                    if (lobby.IsLeader && p.Id != lobby.MyId)
                    {
                        int id = p.Id;
                        row.Add(C(new Button(() => LobbyClient.Instance?.RequestKick(id)) { text = "✕" }, "kick-btn"));
                    }
                    _lists[i].Add(row);
                }
                // An empty team shows a dash placeholder instead of an empty column.
                if (_lists[i].childCount == 0)
                    _lists[i].Add(C(new Label("—"), "player-name empty"));
            }
        }

        void Update()
        {
            // Update does nothing until Build has run in Start.
            if (_root == null) return;
            // Visibility is recomputed every frame, so the screen follows GameHud.LobbyVisible and
            // GunslingerHud.Disabled without being told.
            _showing = GameHud.LobbyVisible && !GunslingerHud.Disabled;
            _root.style.display = _showing ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_showing) return;
            // Texts are applied the first time the screen is shown and again whenever Loc.Czech
            // changes.
            if (!_textsSet || _czech != Loc.Czech) { _textsSet = true; RefreshTexts(); }

            var lobby = LobbyClient.Instance;
            RefreshPlayers(lobby);

            var direct = DirectOnlineService.Instance;
            var address = direct != null ? direct.ShareText : "";
            // a relay code is six characters with no dots or colons
            bool code = address.Length == 6 && address.IndexOf('.') < 0 && address.IndexOf(':') < 0;
            _codeCaption.text = code ? Loc.T("Game code") : Loc.T("Address");
            _code.text = string.IsNullOrEmpty(address) ? "…" : address;
            _copy.text = Time.unscaledTime < _copiedUntil ? Loc.T("Copied!") : Loc.T("Copy");
            _copy.SetEnabled(!string.IsNullOrEmpty(address));
            _how.text = code
                ? Loc.T("Send the code to your friends: Main menu → Game code → Join.")
                : Loc.T("Friends on your network or VPN type this address in the main menu.");

            lobby.TryGetMe(out var me);
            for (int i = 0; i < 2; i++)
                _joinTeam[i].style.display = me.Team != (byte)Teams[i] ? DisplayStyle.Flex : DisplayStyle.None;
            // SetValueWithoutNotify keeps LobbyClient's stored wish in the toggle without firing
            // the callback that sends requests.
            if (_marshal.value != LobbyClient.WantsMarshal) _marshal.SetValueWithoutNotify(LobbyClient.WantsMarshal);
            _start.style.display = lobby.IsLeader ? DisplayStyle.Flex : DisplayStyle.None;
            // The AI and mode rows depend on this process running the server, while the Start
            // button depends on IsLeader.
            var hostStarting = InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager.IsServerStarted;
            _aiRow.style.display = hostStarting ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < 3; i++)
            {
                // The "on" class marks the segment whose index equals the current setting's
                // integer value.
                if ((int)GameServer.Difficulty == i) _aiBtns[i].AddToClassList("on");
                else _aiBtns[i].RemoveFromClassList("on");
            }
            _modeRow.style.display = hostStarting ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < 4; i++)
            {
                if ((int)GameServer.Mode == i) _modeBtns[i].AddToClassList("on");
                else _modeBtns[i].RemoveFromClassList("on");
            }
            // Non-leaders see the waiting message in place of the Start button.
            _waiting.style.display = lobby.IsLeader ? DisplayStyle.None : DisplayStyle.Flex;

            // A non-empty status key is formatted with its arguments, and the label is hidden
            // whenever the resulting text is empty.
            _status.text = direct != null && !direct.Status.IsEmpty ? Loc.F(direct.Status.Key, direct.Status.Args) : "";
            _status.style.display = _status.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
