/*
 * Builds one persistent in-game pause overlay with UI Toolkit and decides every frame whether and
 * how it shows. Create runs after the first scene load and makes a DontDestroyOnLoad object with a
 * UIDocument. Start then builds the card of plank buttons once and leaves it hidden. Toggle and
 * Close only flip a static flag, and Update reads that flag together with the FishNet client and
 * server state, so the menu can be open only while a match runs. On a server with no started
 * client, the same card becomes a status panel with a player count and a stop-server button.
 */
using FishNet;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>Pauzové menu ve hře: každá volba je UI Toolkit Button s click handlerem
    /// ve tvaru dřevěného prkénka.</summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// The one component made by Create; the static members go through it and treat null as no
        /// menu.
        /// </summary>
        static PauseMenu _instance;
        /// <summary>
        /// Requested open state, shared by the static API and the button handlers; Update clears it
        /// whenever no match is running.
        /// </summary>
        static bool _open;
        public static bool IsOpen => _open && _instance != null;

        UIDocument _doc;
        VisualElement _root, _card;
        Label _title, _info;
        Button _resume, _leave, _quit, _guide, _settings, _report, _surrender;
        MusicVolumeRow _music;
        bool _czech, _textsSet;
        bool _wasDedicated;

        /// <summary>
        /// Clears both statics so that Create builds a new instance on its next run.
        /// </summary>
        internal static void ResetStatics() { _instance = null; _open = false; }

        public static void Toggle()
        {
            // Outside a match Toggle does nothing, so a key press in the main menu cannot leave
            // _open set for a later match.
            if (_instance != null && _instance.InMatch) _open = !_open;
        }

        public static void Close() => _open = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Creates nothing if an instance exists, in batch mode, or when the panel settings
            // resource is missing.
            if (_instance != null) return;
            if (Application.isBatchMode) return;
            var panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null) return;
            var go = new GameObject("PauseMenu");
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            // Order 20 is below the report window's 46 on the same panel, so that window draws
            // over this menu.
            doc.sortingOrder = 20f;
            _instance = go.AddComponent<PauseMenu>();
            _instance._doc = doc;
        }

        void Start() => Build();

        /// <summary>
        /// Adds each space-separated class name, skipping the empty pieces left by doubled spaces,
        /// and returns the element so building can stay inline.
        /// </summary>
        static T C<T>(T e, string cls) where T : VisualElement
        {
            foreach (var c in cls.Split(' ')) if (c.Length > 0) e.AddToClassList(c);
            return e;
        }

        void Build()
        {
            var root = _doc.rootVisualElement;
            UiSounds.Attach(root, pages: false);
            var sheet = Resources.Load<StyleSheet>("UI/Menu");
            if (sheet != null) root.styleSheets.Add(sheet);

            _root = C(new VisualElement(), "menu-root pause-root");
            root.Add(_root);
            var wrap = C(new VisualElement(), "card-wrap pause-wrap");
            _root.Add(wrap);
            wrap.Add(C(new VisualElement(), "card-shadow"));
            _card = C(new VisualElement(), "card");
            _card.style.backgroundImage = new StyleBackground(UiTextures.Paper);
            wrap.Add(_card);
            var inner = C(new VisualElement(), "card-inner");
            _card.Add(inner);

            _title = C(new Label(), "pause-title");
            inner.Add(_title);
            _info = C(new Label(), "status pause-info");
            inner.Add(_info);

            // Resume only clears the flag; the card hides on the next Update.
            _resume = Plank(() => _open = false, "btn btn-main");
            _guide = Plank(() => HowToPlay.Toggle(), "btn btn-main");
            _settings = Plank(SettingsScreen.Open, "btn btn-main");
            _report = Plank(ReportWindow.Open, "btn btn-main");
            // Closes the menu first and sends the surrender request only when a local avatar
            // exists.
            _surrender = Plank(() => { _open = false; if (PlayerAvatar.Local != null) PlayerAvatar.Local.RequestSurrender(); }, "btn btn-main");
            _leave = Plank(Leave, "btn btn-main");
            _quit = Plank(Application.Quit, "btn btn-main");

            _music = new MusicVolumeRow();
            inner.Add(_music.Root);
            inner.Add(_resume);
            inner.Add(_guide);
            inner.Add(_settings);
            inner.Add(_report);
            inner.Add(_surrender);
            inner.Add(_leave);
            inner.Add(_quit);

            // Set to the opposite of the current language so the first visible Update sees a
            // mismatch and writes every label.
            _czech = !Loc.Czech;
            // Starts hidden; from here on Update controls display.
            _root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// A Button with the click action passed to its constructor and the wood texture as its
        /// background image.
        /// </summary>
        static Button Plank(System.Action click, string cls)
        {
            var b = C(new Button(click), cls);
            b.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            return b;
        }

        static bool ClientRunning
        { get { var nm = InstanceFinder.NetworkManager; return nm != null && nm.ClientManager.Started; } }

        static bool ServerRunning
        { get { var nm = InstanceFinder.NetworkManager; return nm != null && nm.ServerManager.Started; } }

        /// <summary>
        /// A started server with no started client means there is no local player, which switches
        /// the card into server mode.
        /// </summary>
        static bool Dedicated => ServerRunning && !ClientRunning;

        bool InMatch => ClientRunning || ServerRunning;

        void Leave()
        {
            // Closes the menu, then shuts the session down through the online service if one
            // exists. Otherwise it stops the client and then the server directly, and true asks
            // FishNet to send disconnect messages to the clients.
            _open = false;
            if (DirectOnlineService.Instance != null)
            {
                DirectOnlineService.Instance.Leave();
            }
            else
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm.ClientManager.Started) nm.ClientManager.StopConnection();
                if (nm.ServerManager.Started) nm.ServerManager.StopConnection(true);
            }
            // Frees and shows the cursor so menus outside the match can be used.
            FpsMotor.CursorFree = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Only the leave label depends on the dedicated flag. Storing _czech here lets Update
        /// notice the next language switch.
        /// </summary>
        void RefreshTexts(bool dedicated)
        {
            _czech = Loc.Czech;
            _resume.text = Loc.T("Resume");
            _guide.text = Loc.T("How to play (F1)");
            _settings.text = Loc.T("Settings");
            _report.text = Loc.T(ReportWindow.MsgButton);
            _surrender.text = Loc.T("Offer surrender");
            _quit.text = Loc.T("Quit the game");
            _leave.text = dedicated ? Loc.T("Stop the server") : Loc.T("Leave the match");
        }

        void Update()
        {
            if (_root == null) return;
            // Leaving a match forces the flag off, so the menu does not reappear when the next
            // match starts.
            if (!InMatch) _open = false;
            bool dedicated = Dedicated;
            // Example: a client with _open true while ReportWindow is open gets None, because that
            // window covers it. A dedicated server shows the card even then, whatever _open is.
            bool show = InMatch && (_open || dedicated);
            _root.style.display = show && (!(SettingsScreen.IsOpen || ReportWindow.IsOpen) || dedicated)
                ? DisplayStyle.Flex : DisplayStyle.None;
            // A hidden menu skips all label and layout work below.
            if (!show) return;
            // Labels are rewritten on first show, after a language switch, or when the dedicated
            // state flips, not every frame.
            if (!_textsSet || _czech != Loc.Czech || dedicated != _wasDedicated)
            {
                _textsSet = true;
                _wasDedicated = dedicated;
                RefreshTexts(dedicated);
            }
            _music.Refresh();
            _music.Root.style.display = dedicated ? DisplayStyle.None : DisplayStyle.Flex;
            _resume.style.display = dedicated ? DisplayStyle.None : DisplayStyle.Flex;
            _guide.style.display = dedicated ? DisplayStyle.None : DisplayStyle.Flex;
            _settings.style.display = dedicated ? DisplayStyle.None : DisplayStyle.Flex;
            _report.style.display = dedicated ? DisplayStyle.None : DisplayStyle.Flex;
            var me = PlayerAvatar.Local;
            var ms = MatchState.Instance;
            // Surrender is offered only to a local Marshal while the match has no winner, and
            // never on a dedicated server.
            bool showSurrender = !dedicated && me != null && me.Role == Role.Marshal
                                 && ms != null && ms.Winner == Team.None;
            _surrender.style.display = showSurrender ? DisplayStyle.Flex : DisplayStyle.None;
            if (dedicated)
            {
                _title.text = Loc.T("Dedicated server");
                // The player count is read from the server's client collection on every visible
                // frame.
                _info.text = Loc.F("Dedicated server running – players: {0}",
                    InstanceFinder.NetworkManager.ServerManager.Clients.Count);
                _info.style.display = DisplayStyle.Flex;
            }
            else
            {
                _title.text = Loc.T("Game menu").ToUpperInvariant();
                var online = DirectOnlineService.Instance;
                // The join line appears only when the online service has a non-empty share text;
                // otherwise the label is emptied and hidden.
                bool hasCode = online != null && !string.IsNullOrEmpty(online.ShareText);
                _info.text = hasCode ? Loc.F("Friends join with: {0}", online.ShareText) : "";
                _info.style.display = hasCode ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
