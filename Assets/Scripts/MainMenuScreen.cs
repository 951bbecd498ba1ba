/*
 * Builds a code-made main menu that is visible only while no FishNet client or server is running.
 * The player picks a name, team, marshal role, AI difficulty, match mode and music volume, then
 * the choice goes to the game HUD to play alone, host, or join by code. After the first scene
 * loads, a static bootstrap creates one persistent object carrying a UIDocument, and Start builds
 * the element tree once. From then on Update decides visibility each frame, re-localizes texts
 * when the language changes, mirrors the current settings onto the segmented buttons, and slowly
 * orbits the main camera as a backdrop. Name, difficulty and mode are written straight to
 * PlayerIdentity and GameServer; only the team choice is held here.
 */
namespace DRAVOLIN
{
    using FishNet;
    using FishNet.Managing;
    using DRAVOLIN.Core;
    using UnityEngine;
    using UnityEngine.UIElements;

    public class MainMenuScreen : MonoBehaviour
    {
        /// <summary>
        /// The single menu instance. Create refuses to make a second one while this is set, and
        /// Showing reads its state.
        /// </summary>
        private static MainMenuScreen _instance;
        private UIDocument _doc;
        private VisualElement _root;
        private Label _status, _subtitle, _secSingle, _secMulti, _footer,
            _nameLabel, _teamLabel, _addrLabel;
        private TextField _name, _address;
        private Toggle _marshal;
        private Button _alone, _host, _join, _lang, _dedicated, _quit, _creditsBtn, _guideBtn,
            _settingsBtn, _reportBtn;
        private MusicVolumeRow _music;
        private Label _aiLabel, _modeLabel;
        /// <summary>
        /// The array sizes must match the loop counts in Build, RefreshTexts and Update: three
        /// teams, three difficulties and four modes.
        /// </summary>
        private readonly Button[] _teamBtns = new Button[3];
        private readonly Button[] _aiBtns = new Button[3];
        private readonly Button[] _modeBtns = new Button[4];
        /// <summary>
        /// Team.None is the "Auto" choice. It is kept only on this component and handed to the HUD
        /// when a game starts.
        /// </summary>
        private Team _team = Team.None;

        private const float OrbitSpeed = 2.2f; // degrees per second around the pivot
        private bool _showing;
        /// <summary>
        /// The language the texts were last drawn in. Update compares it with Loc.Czech to know
        /// when to redraw them.
        /// </summary>
        private bool _czech;
        private bool _textsSet;
        /// <summary>
        /// The pivot is searched for once per appearance, and the home pose is captured once for
        /// the component's lifetime.
        /// </summary>
        private bool _havePivot;
        private Vector3 _pivot;
        private bool _haveHome;
        private Vector3 _homePos;
        private Quaternion _homeRot;
        /// <summary>
        /// This is false when no menu exists, for example in batch mode or when the panel settings
        /// failed to load.
        /// </summary>
        public static bool Showing => _instance != null && _instance._showing;

        internal static void ResetStatics()
        {
            // Clearing this lets Create build a new menu on its next run. The existing object is
            // not destroyed here.
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Headless batch runs get no menu, and a second scene load does not create a
            // duplicate.
            if (_instance != null || Application.isBatchMode)
            {
                return;
            }

            // Without this panel-settings resource the menu is never created, so Showing stays
            // false.
            PanelSettings panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null)
            {
                return;
            }

            GameObject host = new("MainMenuScreen");
            // The menu host survives scene changes, so the one instance is kept for the whole
            // session.
            DontDestroyOnLoad(host);
            UIDocument doc = host.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            // The sorting order places this document relative to other UIDocuments sharing the
            // panel.
            doc.sortingOrder = 5;
            _instance = host.AddComponent<MainMenuScreen>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Building waits for Start because _doc is assigned by Create only after AddComponent
        /// returns.
        /// </summary>
        private void Start()
        {
            Build();
        }

        // Every element is styled through classes.
        private static T C<T>(T e, string cls) where T : VisualElement
        {
            // The class string is split on single spaces, and empty pieces from doubled or
            // trailing spaces are skipped. For example, "btn seg last" adds three classes. The
            // same element is returned so calls can be chained.
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    e.AddToClassList(c);
                }
            }

            return e;
        }

        private static VisualElement Box(string cls)
        {
            return C(new VisualElement(), cls);
        }

        private static Label Text(string cls, string text = "")
        {
            return C(new Label(text), cls);
        }

        // A section heading framed by a rule on each side.
        private static VisualElement Section(out Label text)
        {
            VisualElement section = Box("section");
            section.Add(Box("section-rule"));
            // The out label is kept by the caller so RefreshTexts can later set the heading text.
            text = Text("section-text");
            section.Add(text);
            section.Add(Box("section-rule"));
            return section;
        }

        private void Build()
        {
            VisualElement root = _doc.rootVisualElement;
            UiSounds.Attach(root);
            StyleSheet sheet = Resources.Load<StyleSheet>("UI/Menu");
            if (sheet != null)
            {
                root.styleSheets.Add(sheet);
            }

            _root = Box("menu-root");
            root.Add(_root);

            // Viewport corner-darkening, drawn behind the card.
            VisualElement screenVignette = Box("screen-vignette");
            // Picking is ignored so this full-screen overlay does not swallow clicks meant for the
            // card.
            screenVignette.pickingMode = PickingMode.Ignore;
            screenVignette.style.backgroundImage =
                new StyleBackground(UiTextures.ScreenVignette);
            _root.Add(screenVignette);

            VisualElement cardWrap = Box("card-wrap");
            _root.Add(cardWrap);
            cardWrap.Add(Box("card-shadow"));
            VisualElement card = Box("card");
            // The painted paper scrap - see UiTextures.Paper.
            card.style.backgroundImage = new StyleBackground(UiTextures.Paper);
            cardWrap.Add(card);

            // Gritty paper wash over the scrap's edges - clipped by the card.
            VisualElement cardVignette = Box("vignette");
            cardVignette.pickingMode = PickingMode.Ignore;
            cardVignette.style.backgroundImage = new StyleBackground(UiTextures.Vignette);
            card.Add(cardVignette);

            // Centred column inside the card.
            VisualElement column = Box("card-inner");
            card.Add(column);

            // Painted logo with the title lettered over it. A missing LogoFrame
            // simply leaves the plain title.
            VisualElement logo = Box("logo");
            Texture2D logoFrame = Resources.Load<Texture2D>("UI/LogoFrame");
            if (logoFrame != null)
            {
                logo.style.backgroundImage = new StyleBackground(logoFrame);
            }

            logo.Add(Text("logo-title", "FRONT & FORT"));
            column.Add(logo);
            _subtitle = Text("subtitle");
            column.Add(_subtitle);

            // Name.
            VisualElement nameRow = Box("row");
            _nameLabel = Text("label");
            // The field starts from the stored player name. Every edit, up to 20 characters, is
            // written straight back to PlayerIdentity.Name.
            _name = C(new TextField
            {
                maxLength = 20,
                value = PlayerIdentity.Name
            }, "field");
            _name.RegisterValueChangedCallback(e => PlayerIdentity.Name = e.newValue);
            nameRow.Add(_nameLabel);
            nameRow.Add(_name);
            column.Add(nameRow);

            // Team.
            VisualElement teamRow = Box("row");
            _teamLabel = Text("label");
            teamRow.Add(_teamLabel);
            VisualElement seg = Box("seg-row");
            Team[] teams = { Team.None, Team.Red, Team.Blue };
            for (int i = 0; i < 3; i++)
            {
                // The team is copied into a per-iteration local so each click lambda captures its
                // own team. Capturing the shared loop counter would leave every button seeing 3.
                Team t = teams[i];
                // For example, i = 1 gives "btn seg red" and i = 2 gives "btn seg blue last".
                string cls = "btn seg" + (t == Team.Red ? " red" : t == Team.Blue ? " blue" : "") +
                    (i == 2 ? " last" : "");
                _teamBtns[i] = C(new Button(() => _team = t), cls);
                seg.Add(_teamBtns[i]);
            }

            teamRow.Add(seg);
            column.Add(teamRow);

            // Marshal toggle.
            VisualElement marshalRow = Box("row");
            // This row label never receives text. The marshal wording is set on the toggle itself
            // in RefreshTexts.
            marshalRow.Add(Text("label"));
            _marshal = C(new Toggle(), "toggle");
            marshalRow.Add(_marshal);
            column.Add(marshalRow);

            // AI difficulty (host side): how sharp the computer side is.
            VisualElement aiRow = Box("row");
            _aiLabel = Text("label");
            aiRow.Add(_aiLabel);
            VisualElement aiSeg = Box("seg-row");
            for (int d = 0; d < 3; d++)
            {
                // Casting the loop index assumes AiDifficulty values run 0 to 2. Update relies on
                // the same order to highlight the active button.
                AiDifficulty diff = (AiDifficulty)d;
                _aiBtns[d] = C(new Button(() => GameServer.Difficulty = diff),
                    "btn seg" + (d == 2 ? " last" : ""));
                aiSeg.Add(_aiBtns[d]);
            }

            aiRow.Add(aiSeg);
            column.Add(aiRow);

            // Match length: the host's choice for the round.
            VisualElement modeRow = Box("row");
            _modeLabel = Text("label");
            modeRow.Add(_modeLabel);
            VisualElement modeSeg = Box("seg-row");
            for (int m = 0; m < 4; m++)
            {
                // Modes are assumed to be the enum values 0 to 3. A click writes GameServer.Mode
                // directly, with no confirmation step.
                MatchMode mode = (MatchMode)m;
                _modeBtns[m] = C(new Button(() => GameServer.Mode = mode),
                    "btn seg mode-seg" + (m == 3 ? " last" : ""));
                modeSeg.Add(_modeBtns[m]);
            }

            modeRow.Add(modeSeg);
            column.Add(modeRow);

            // Music volume row.
            _music = new MusicVolumeRow();
            column.Add(_music.Root);

            // --- Single player.
            column.Add(Section(out _secSingle));
            _alone = Plank(PlayAlone, "btn btn-main");
            column.Add(_alone);

            // --- Multiplayer: the one way to play together, by a short code.
            column.Add(Section(out _secMulti));
            _host = Plank(HostForFriends, "btn btn-main");
            column.Add(_host);
            VisualElement joinRow = Box("row");
            _addrLabel = Text("label");
            // The address starts empty, which keeps Join disabled in Update until something
            // non-blank is typed.
            _address = C(new TextField
            {
                value = ""
            }, "field");
            _join = Plank(Join, "btn join-btn");
            joinRow.Add(_addrLabel);
            joinRow.Add(_address);
            joinRow.Add(_join);
            column.Add(joinRow);

            _status = Text("status");
            column.Add(_status);

            VisualElement bottom = Box("bottom first");
            _guideBtn = Plank(() => HowToPlay.Toggle(), "btn small-btn");
            _settingsBtn = Plank(() => SettingsScreen.Toggle(), "btn small-btn");
            _creditsBtn = Plank(CreditsScreen.Toggle, "btn small-btn last");
            bottom.Add(_guideBtn);
            bottom.Add(_settingsBtn);
            bottom.Add(_creditsBtn);
            column.Add(bottom);

            // A second bottom row for reporting bugs and suggestions.
            VisualElement bottomReport = Box("bottom");
            _reportBtn = Plank(ReportWindow.Open, "btn small-btn last");
            bottomReport.Add(_reportBtn);
            column.Add(bottomReport);

            VisualElement bottom2 = Box("bottom");
            _lang = Plank(() => Loc.Czech = !Loc.Czech, "btn small-btn");
            // The dedicated-server button is always created so RefreshTexts can label it, but it
            // is only added to the row in debug builds or the editor. Starting the server makes
            // Update hide the menu.
            _dedicated = Plank(() => InstanceFinder.NetworkManager.ServerManager.StartConnection(),
                "btn small-btn");
            _quit = Plank(Application.Quit, "btn small-btn last");
            bottom2.Add(_lang);
            if (Debug.isDebugBuild || Application.isEditor)
            {
                bottom2.Add(_dedicated);
            }

            bottom2.Add(_quit);
            column.Add(bottom2);

            _footer = Text("footer");
            column.Add(_footer);

            // Setting this opposite to Loc.Czech guarantees a mismatch, so the language check in
            // Update fires on the first visible frame.
            _czech = !Loc.Czech;
        }

        // Every wide button is carved wood: the painted plank face.
        private static Button Plank(System.Action click, string cls)
        {
            Button b = C(new Button(click), cls);
            // Every plank shares the same wood texture as its background; the class list only adds
            // layout and size.
            b.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            return b;
        }

        /// <summary>
        /// GameHud is looked up on every click. If none exists, the null-conditional calls below
        /// make the buttons do nothing.
        /// </summary>
        private static GameHud Hud => FindAnyObjectByType<GameHud>();
        private void PlayAlone()
        {
            // A ticked toggle maps to Role.Marshal, otherwise to Role.Gunslinger. Hosting and
            // joining pass the raw bool instead.
            Hud?.PlayAlone(_team, _marshal.value ? Role.Marshal : Role.Gunslinger);
        }

        private void HostForFriends()
        {
            Hud?.HostLobby(_team, _marshal.value);
        }

        private void Join()
        {
            Hud?.JoinLobby(_address.value, _team, _marshal.value);
        }

        private void RefreshTexts()
        {
            // The language is recorded first so Update refreshes only on the next actual change.
            _czech = Loc.Czech;
            _subtitle.text = Loc.T("SILVER VALLEY");
            _nameLabel.text = Loc.T("Name");
            _teamLabel.text = Loc.T("Team");
            _teamBtns[0].text = Loc.T("Auto");
            _teamBtns[1].text = Loc.T("Red");
            _teamBtns[2].text = Loc.T("Blue");
            _marshal.text = Loc.T("I want to be the Marshal");
            _aiLabel.text = Loc.T("AI");
            _aiBtns[0].text = Loc.T("Easy");
            _aiBtns[1].text = Loc.T("Normal");
            _aiBtns[2].text = Loc.T("Hard");
            _modeLabel.text = Loc.T("Mode");
            for (int m = 0; m < 4; m++)
            {
                MatchMode mode = (MatchMode)m;
                // Each mode's name and description come from MatchModeRules and are then
                // translated. The description becomes the hover tooltip.
                _modeBtns[m].text = Loc.T(MatchModeRules.Name(mode));
                _modeBtns[m].tooltip = Loc.T(MatchModeRules.Description(mode));
            }

            // Section headings are uppercased after translation, so the lookup key stays in mixed
            // case.
            _secSingle.text = Loc.T("Single player").ToUpperInvariant();
            _alone.text = Loc.T("Play alone (AI marshals)");
            _secMulti.text = Loc.T("Multiplayer").ToUpperInvariant();
            _host.text = Loc.T("Host a game for friends");
            _addrLabel.text = Loc.T("Game code");
            _join.text = Loc.T("Join");
            _lang.text = Loc.T("Language: English");
            _dedicated.text = Loc.T("Dedicated server");
            _quit.text = Loc.T("Quit");
            _creditsBtn.text = Loc.T("Credits");
            _guideBtn.text = Loc.T("How to play (F1)");
            _reportBtn.text = Loc.T("Report a bug / suggest");
            _settingsBtn.text = Loc.T("Settings");
            // The music row is refreshed here and also on every frame in Update.
            _music.Refresh();
            // The result is the translated "Prototype" text, then "Front & Fort", uppercased,
            // followed by GameVersion.Label, which is left in its own case.
            _footer.text = (Loc.T("Prototype") + "  ·  Front & Fort  ·  ").ToUpperInvariant() +
                GameVersion.Label;
        }

        // The backdrop is the field itself: the main camera circling slowly
        // about a fixed pivot (where its view meets the ground, else the map
        // centre). The pivot is found once per appearance; the camera's first
        // pose is remembered and restored before each new aim.
        private void OrbitCamera()
        {
            Camera cam = Camera.main;
            // A parented camera is assumed to be driven by something else, so it is left
            // untouched.
            if (cam == null || cam.transform.parent != null)
            {
                return; // no free camera of ours: nothing to orbit
            }
            if (!_havePivot)
            {
                // The home pose is captured only on the first appearance. Later appearances snap
                // back to it before re-aiming, so the pivot never drifts with orbit that has built
                // up.
                if (!_haveHome)
                {
                    _homePos = cam.transform.position;
                    _homeRot = cam.transform.rotation;
                    _haveHome = true;
                }
                else
                {
                    // Put it back where we first found it before re-aiming.
                    cam.transform.SetPositionAndRotation(_homePos, _homeRot);
                }
                Ray ray = new(cam.transform.position, cam.transform.forward);
                Plane ground = new(Vector3.up, Vector3.zero);
                // The camera's forward ray is cast onto the y = 0 plane. For a camera at (0, 50,
                // -50) pitched 45° down, the hit is about 70.7 units away at the origin, well
                // within 600. A level or upward view misses, or hits farther than 600, and falls
                // back to the world origin.
                _pivot = ground.Raycast(ray, out float hit) && hit < 600f
                    ? ray.GetPoint(hit)
                    : Vector3.zero;
                _havePivot = true;
            }
            // Unscaled time keeps the orbit moving even when timeScale is zero. At 2.2 degrees per
            // second, a full circle takes about 164 seconds.
            cam.transform.RotateAround(_pivot, Vector3.up, OrbitSpeed * Time.unscaledDeltaTime);
        }

        private void Update()
        {
            if (_root == null)
            {
                return;
            }

            NetworkManager nm = InstanceFinder.NetworkManager;
            // The menu belongs to the idle state: a NetworkManager must exist and neither its
            // client nor its server may be started.
            bool show = nm != null && !nm.ClientManager.Started && !nm.ServerManager.Started;
            // GunslingerHud.Disabled suppresses the menu even while the network is idle.
            _showing = show && !GunslingerHud.Disabled;
            _root.style.display = _showing ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_showing)
            {
                // Clearing the flag makes the next appearance reset the camera to home and find a
                // fresh pivot.
                _havePivot = false; // the next appearance orbits a freshly found spot
                return;
            }

            // The first visible frame, or any change in language, triggers a full text refresh.
            if (!_textsSet || _czech != Loc.Czech)
            {
                _textsSet = true;
                RefreshTexts();
            }
            _music.Refresh();

            OrbitCamera();
            // Teams and difficulties both have three buttons, so one loop highlights both. The
            // index-to-team mapping must match the teams array in Build.
            for (int i = 0; i < 3; i++)
            {
                Team t = i == 0 ? Team.None : i == 1 ? Team.Red : Team.Blue;
                if (_team == t)
                {
                    _teamBtns[i].AddToClassList("on");
                }
                else
                {
                    _teamBtns[i].RemoveFromClassList("on");
                }

                // The "on" class follows GameServer.Difficulty every frame, so changes made
                // elsewhere also show here.
                if ((int)GameServer.Difficulty == i)
                {
                    _aiBtns[i].AddToClassList("on");
                }
                else
                {
                    _aiBtns[i].RemoveFromClassList("on");
                }
            }

            // The mode highlight is redone from GameServer.Mode every frame, just like the
            // difficulty highlight.
            for (int i = 0; i < 4; i++)
            {
                if ((int)GameServer.Mode == i)
                {
                    _modeBtns[i].AddToClassList("on");
                }
                else
                {
                    _modeBtns[i].RemoveFromClassList("on");
                }
            }

            DirectOnlineService direct = DirectOnlineService.Instance;
            // While the online service is busy, both Host and Join are disabled, which prevents
            // overlapping connection attempts.
            bool busy = direct != null && direct.IsBusy;
            _host.SetEnabled(!busy);
            _join.SetEnabled(!busy && !string.IsNullOrWhiteSpace(_address.value));
            // The status text is the localized format of the service's status key and arguments.
            // When the status is empty or the service is missing, the text is blank and the label
            // is hidden.
            _status.text = direct == null || direct.Status.IsEmpty ? ""
                : Loc.F(direct.Status.Key, direct.Status.Args);
            _status.style.display = _status.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
