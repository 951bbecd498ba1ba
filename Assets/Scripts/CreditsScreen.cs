/*
 * Shows the credits as a UIDocument panel that is created once after scene load, survives scene
 * changes and is built hidden in Start. Open, Close and Toggle only flip a static flag. Each
 * frame, Update copies that flag onto the root's display, closes on Escape or once the main menu
 * stops showing, and fills the texts on first display or after a language change. IsOpen also
 * stays true on the frame Close ran, so code checking it later in that frame still sees the screen
 * as open.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// The credits, on the same paper as the rules sheet.
    public class CreditsScreen : MonoBehaviour
    {
        static CreditsScreen _instance;
        static bool _open;
        /// <summary>
        /// False whenever no instance exists, even if the flag was left set.
        /// </summary>
        public static bool IsOpen { get { return _instance != null && (_open || _closedFrame == Time.frameCount); } }

        UIDocument _doc;
        VisualElement _root;
        Label _title, _hint;
        Button _back;

        internal static void ResetStatics()
        {
            _instance = null;
            // -1 never equals Time.frameCount, so IsOpen does not report a phantom close frame
            // after a reset.
            _open = false; _closedFrame = -1;
        }

        public static void Toggle()
        {
            if (_open) { Close(); return; }
            Open();
        }

        public static void Open()
        {
            // Without an instance (batch mode, or missing panel settings), opening is ignored and
            // IsOpen stays false.
            if (_instance == null) return;
            _open = true;
        }

        public static void Close()
        {
            // Returning early when already closed keeps repeated Close calls from re-stamping
            // _closedFrame and stretching the one-frame IsOpen window.
            if (!_open) return;
            _open = false;
            _closedFrame = Time.frameCount;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (_instance != null || Application.isBatchMode) return;
            var ps = Resources.Load<PanelSettings>("UI/GamePanel");
            // With no panel settings, no object is made and the screen stays unusable for the
            // session.
            if (ps == null) return;
            var go = new GameObject("CreditsScreen");
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = ps;
            doc.sortingOrder = 46f;                            // one above the rules sheet, everything else the same
            _instance = go.AddComponent<CreditsScreen>();
            _instance._doc = doc;
        }

        void Start() { Build(); }

        static T C<T>(T e, string cls) where T : VisualElement
        {
            // Splits on single spaces and skips empty pieces, so "btn  btn-main" adds two classes,
            // not an empty one.
            foreach (var c in cls.Split(' ')) if (c.Length > 0) e.AddToClassList(c);
            return e;
        }
        static VisualElement Box(string cls) { return C(new VisualElement(), cls); }
        /// <summary>
        /// Labels ignore the pointer so they never swallow clicks or scroll drags meant for the
        /// elements around them.
        /// </summary>
        static Label Text(string cls) { var l = C(new Label(), cls); l.pickingMode = PickingMode.Ignore; return l; }

        void Build()
        {
            var doc = _doc.rootVisualElement;
            UiSounds.Attach(doc, false);
            var menu = Resources.Load<StyleSheet>("UI/Menu"); if (menu != null) doc.styleSheets.Add(menu);
            var settings = Resources.Load<StyleSheet>("UI/Settings"); if (settings != null) doc.styleSheets.Add(settings);
            _root = Box("menu-root pause-root settings-root");
            doc.Add(_root);
            var wrap = Box("card-wrap settings-wrap");
            _root.Add(wrap);
            wrap.Add(Box("card-shadow"));
            var card = Box("card");
            card.style.backgroundImage = new StyleBackground(UiTextures.Paper);   // the same paper the rules sheet lies on
            wrap.Add(card);
            var vignette = Box("vignette");
            vignette.pickingMode = PickingMode.Ignore;
            vignette.style.backgroundImage = new StyleBackground(UiTextures.Vignette);
            card.Add(vignette);
            var inner = Box("card-inner");
            card.Add(inner);
            _title = Text("pause-title");
            inner.Add(_title);
            var scroll = C(new ScrollView(ScrollViewMode.Vertical), "settings-scroll credits-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            inner.Add(scroll);
            var sections = CreditsRules.Sections;
            // Sized to match CreditsRules.Sections, so RefreshTexts can fill each label by the
            // same section and line index.
            _heads = new Label[sections.Length];
            _lines = new Label[sections.Length][];
            for (int s = 0; s < sections.Length; s++)
            {
                var block = Box("section");
                block.Add(Box("section-rule"));
                _heads[s] = Text("section-text");
                block.Add(_heads[s]);
                block.Add(Box("section-rule"));
                scroll.Add(block);
                _lines[s] = new Label[sections[s].Lines.Length];
                for (int i = 0; i < sections[s].Lines.Length; i++)
                {
                    // The first line of every section gets the extra lead class.
                    _lines[s][i] = Text(i == 0 ? "credits-line credits-lead" : "credits-line");
                    scroll.Add(_lines[s][i]);
                }
            }
            var footer = Box("settings-footer");
            _hint = Text("settings-hint");
            footer.Add(_hint);
            _back = C(new Button(Close), "btn btn-main settings-back");
            _back.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            footer.Add(_back);
            inner.Add(footer);
            // Built hidden; Update is what shows it once _open is set.
            _root.style.display = DisplayStyle.None;
        }

        bool _czech, _textsSet;

        void RefreshTexts()
        {
            // Stored so Update can tell when the language has switched since the last fill.
            _czech = Loc.Czech;
            _title.text = Loc.T("Credits").ToUpperInvariant();
            var sections = CreditsRules.Sections;
            // The _heads bound guards against Sections growing past the labels that Build created.
            for (int s = 0; s < sections.Length && s < _heads.Length; s++)
            {
                _heads[s].text = Loc.T(sections[s].Title).ToUpperInvariant();
                for (int i = 0; i < sections[s].Lines.Length; i++)
                    _lines[s][i].text = Loc.T(sections[s].Lines[i]);
            }
            _hint.text = Loc.T("Esc closes the credits");
            _back.text = Loc.T("Back");
        }

        void Update()
        {
            if (_root == null) return;
            var kb = Keyboard.current;
            // Escape is ignored while HowToPlay is open.
            if (_open && kb != null && kb.escapeKey.wasPressedThisFrame && !HowToPlay.IsOpen) Close();
            // Closes the credits as soon as the main menu is no longer on screen.
            if (_open && !MainMenuScreen.Showing) Close();
            _root.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_open) return;
            // Texts are filled once on first display and again only when Loc.Czech changes, not
            // every frame.
            if (!_textsSet || _czech != Loc.Czech) { _textsSet = true; RefreshTexts(); }
        }

        static int _closedFrame = -1;
        /// <summary>
        /// Empty until Build runs, so a RefreshTexts call before then writes nothing.
        /// </summary>
        Label[] _heads = new Label[0];
        Label[][] _lines = new Label[0][];
    }
}
