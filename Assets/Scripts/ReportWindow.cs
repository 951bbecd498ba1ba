/*
 * Shows a persistent overlay for sending a bug report or a suggestion, built the same way as the
 * pause menu but drawn above it. Create makes the object after the first scene load, and Start
 * builds the form once. Open and Close only set static state, which Update turns into visibility,
 * labels, a character counter and the Escape shortcut. SendNow hands the chosen kind, both texts
 * and the log toggle to ReportSender, then waits for its callback to unlock sending and show the
 * result. While the window is open, LateUpdate keeps the cursor unlocked and visible.
 */
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>Okno pro nahlášení chyby nebo nápad: stejné prkénkové menu jako pauza/návod.</summary>
    public class ReportWindow : MonoBehaviour
    {
        static ReportWindow _instance;
        static bool _open;
        /// <summary>
        /// Frame number of the last Close, or -1 when there has been none; IsOpen uses it to stay
        /// true for the rest of that frame.
        /// </summary>
        static int _closedFrame = -1;

        /// <summary>
        /// English source strings passed through Loc.T; PauseMenu reuses MsgButton for its own
        /// button label.
        /// </summary>
        public const string MsgButton = "Report a bug / suggest";
        public const string MsgTitle = "REPORT A BUG OR SUGGEST";
        public const string MsgBug = "Bug";
        public const string MsgSuggestion = "Suggestion";
        public const string MsgTitleLabel = "Title";
        public const string MsgDescriptionLabel = "What happened?";
        public const string MsgDescriptionIdea = "Your idea";
        public const string MsgPrivacy = "Do not write personal data or passwords. The game adds its version, your PC (graphics card, memory, resolution) and what was going on in the match.";
        public const string MsgAttachLog = "Attach game log";
        public const string MsgCancel = "Cancel";
        public const string MsgSend = "Send";
        public const string MsgSending = "Sending…";
        public const string MsgOffline = "Sending to the server is not set up yet – the report will be copied for Discord.";

        /// <summary>
        /// Stays true to the end of the frame in which Close ran, so code that checks it later in
        /// that frame still sees the window covering the screen. Example: Close on frame 100 stores
        /// 100, and IsOpen turns false on frame 101.
        /// </summary>
        public static bool IsOpen => _instance != null && (_open || _closedFrame == Time.frameCount);

        internal static void ResetStatics() { _instance = null; _open = false; _closedFrame = -1; }

        public static void Open()
        {
            // Does nothing before Create has run. Clearing the status means a reopened form does
            // not show the result of an old send.
            if (_instance == null) return;
            _open = true;
            _instance._status.text = "";
        }

        public static void Close()
        {
            // Returns early when already closed, so repeated calls do not move _closedFrame
            // forward.
            if (!_open) return;
            _open = false;
            _closedFrame = Time.frameCount;
        }

        UIDocument _doc;
        VisualElement _root;
        Label _heading, _titleLabel, _descLabel, _counter, _privacy, _status, _offline;
        Button _bugBtn, _ideaBtn, _cancel, _send;
        TextField _title, _desc;
        Toggle _attach;
        BugReport.Kind _kind;
        bool _sending;
        bool _czech, _textsSet;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (_instance != null) return;
            if (Application.isBatchMode) return;
            var panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null) return;
            var go = new GameObject("ReportWindow");
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            // Order 46 draws above the pause menu's 20 on the same panel, so the form appears over
            // it.
            doc.sortingOrder = 46f;
            _instance = go.AddComponent<ReportWindow>();
            _instance._doc = doc;
        }

        static T C<T>(T e, string cls) where T : VisualElement
        {
            foreach (var c in cls.Split(' ')) if (c.Length > 0) e.AddToClassList(c);
            return e;
        }

        static VisualElement Box(string cls) => C(new VisualElement(), cls);
        /// <summary>
        /// Labels ignore picking, so clicks pass through to the controls behind them.
        /// </summary>
        static Label Text(string cls) { var l = C(new Label(), cls); l.pickingMode = PickingMode.Ignore; return l; }

        static Button Plank(System.Action click, string cls)
        {
            var b = C(new Button(click), cls);
            b.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            return b;
        }

        void Start()
        {
            var root = _doc.rootVisualElement;
            UiSounds.Attach(root, pages: false);
            var sheet = Resources.Load<StyleSheet>("UI/Menu");
            if (sheet != null) root.styleSheets.Add(sheet);
            var sheet2 = Resources.Load<StyleSheet>("UI/Report");
            if (sheet2 != null) root.styleSheets.Add(sheet2);

            _root = Box("menu-root pause-root report-root");
            root.Add(_root);
            var wrap = Box("card-wrap report-wrap");
            _root.Add(wrap);
            wrap.Add(Box("card-shadow"));
            var card = Box("card");
            card.style.backgroundImage = new StyleBackground(UiTextures.Paper);
            wrap.Add(card);
            var vig = Box("vignette");
            // The vignette is decorative, and with picking off it never takes input meant for the
            // fields below it.
            vig.pickingMode = PickingMode.Ignore;
            vig.style.backgroundImage = new StyleBackground(UiTextures.Vignette);
            card.Add(vig);
            var inner = Box("card-inner");
            card.Add(inner);

            _heading = Text("pause-title");
            inner.Add(_heading);

            var tabs = Box("seg-row report-tabs");
            _bugBtn = C(new Button(() => SetKind(BugReport.Kind.Bug)), "btn seg");
            _ideaBtn = C(new Button(() => SetKind(BugReport.Kind.Suggestion)), "btn seg last");
            tabs.Add(_bugBtn);
            tabs.Add(_ideaBtn);
            inner.Add(tabs);

            _titleLabel = Text("report-label");
            inner.Add(_titleLabel);
            _title = C(new TextField { maxLength = 194, multiline = false }, "field report-title");
            inner.Add(_title);

            var head = Box("report-head");
            _descLabel = Text("report-label");
            _counter = Text("report-counter");
            head.Add(_descLabel);
            head.Add(_counter);
            inner.Add(head);
            // The counter in Update reports against the same 9900 limit this field enforces.
            _desc = C(new TextField { maxLength = 9900, multiline = true }, "field report-desc");
            _desc.verticalScrollerVisibility = ScrollerVisibility.Auto;
            inner.Add(_desc);

            _privacy = Text("report-note");
            inner.Add(_privacy);

            _attach = C(new Toggle(), "toggle report-attach");
            inner.Add(_attach);

            _offline = Text("report-note report-offline");
            inner.Add(_offline);

            _status = Text("status report-status");
            inner.Add(_status);

            var bottom = Box("bottom");
            _cancel = Plank(Close, "btn small-btn");
            _send = Plank(SendNow, "btn small-btn last report-send");
            bottom.Add(_cancel);
            bottom.Add(_send);
            inner.Add(bottom);

            // Choosing the initial kind also sets the log default and marks the texts stale, so
            // the first Update fills in every label.
            SetKind(BugReport.Kind.Bug);
            _root.style.display = DisplayStyle.None;
        }

        void SetKind(BugReport.Kind kind)
        {
            _kind = kind;
            _bugBtn.EnableInClassList("on", kind == BugReport.Kind.Bug);
            _ideaBtn.EnableInClassList("on", kind == BugReport.Kind.Suggestion);
            // u chyby je přiložený log rozumný default, u nápadu ne
            _attach.value = kind == BugReport.Kind.Bug;
            // The description label depends on the kind, so the texts must be rebuilt on the next
            // Update.
            _textsSet = false;
        }

        /// <summary>
        /// The Send label is not set here, because Update rewrites it every frame from _sending.
        /// </summary>
        void RefreshTexts()
        {
            _textsSet = true;
            _czech = Loc.Czech;
            _heading.text = Loc.T(MsgTitle);
            _bugBtn.text = Loc.T(MsgBug);
            _ideaBtn.text = Loc.T(MsgSuggestion);
            _titleLabel.text = Loc.T(MsgTitleLabel);
            _descLabel.text = Loc.T(_kind == BugReport.Kind.Bug ? MsgDescriptionLabel : MsgDescriptionIdea);
            _privacy.text = Loc.T(MsgPrivacy);
            _attach.text = Loc.T(MsgAttachLog);
            _offline.text = Loc.T(MsgOffline);
            _cancel.text = Loc.T(MsgCancel);
        }

        void SendNow()
        {
            // _sending blocks a second submission until ReportSender calls back, and Update
            // disables the button meanwhile.
            if (_sending) return;
            _sending = true;
            _status.text = Loc.T(MsgSending);
            _status.RemoveFromClassList("ok");
            ReportSender.Send(_kind, _title.value, _desc.value, _attach.value, (ok, text) =>
            {
                _sending = false;
                _status.text = text;
                _status.EnableInClassList("ok", ok);
                // The callback text is shown as given. On success both fields are cleared; on
                // failure they are kept so the user can send again.
                if (ok) { _title.value = ""; _desc.value = ""; }
            });
        }

        void Update()
        {
            if (_root == null) return;
            // Display follows only _open, so a Close takes effect on the next Update.
            _root.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
            if (_open)
            {
                if (!_textsSet || _czech != Loc.Czech) RefreshTexts();
                // Counts description characters against the field limit; for example, 120 typed
                // characters show 120 / 9900.
                _counter.text = (_desc.value ?? "").Length + " / " + 9900;
                // The offline note shows only while ReportSender is not online.
                _offline.style.display = ReportSender.Online ? DisplayStyle.None : DisplayStyle.Flex;
                _send.text = Loc.T(_sending ? MsgSending : MsgSend);
                _send.SetEnabled(!_sending);
                var kb = Keyboard.current;
                // Escape closes the form, and IsOpen still reads true for the rest of this frame.
                if (kb != null && kb.escapeKey.wasPressedThisFrame) Close();
            }
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update, so this overrides any cursor lock set earlier in
            // the frame and keeps the fields usable while the form is open.
            if (_open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }
}
