/*
 * Collects on-screen message lines and a timed headline in static state, so Post fills the board
 * even before or without a feed instance. Post adds each line to a shared MessageBoard, pings the
 * minimap when the line has a point, and can replace the headline. One instance is created at
 * startup; Start builds a fixed pool of row elements, and Update expires old lines, pings new
 * alarm spots and decides whether the feed is shown and clickable. Update then copies the board
 * into the rows and records each row's message in _shown, which clicks later read by row index to
 * turn the local KingCommand toward that point.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    // On-screen messages: the last few lines, dim unless they're new, click one to look there;
    // a headline can be flashed above them for a few seconds. Lines with a point also ping the minimap.
    public class MessageFeed : MonoBehaviour
    {
        /// <summary>
        /// The headline stays up for this long after Post and fades during its last half second.
        /// </summary>
        public const float HeadlineSeconds = 3f;
        /// <summary>
        /// A row has the "fresh" class while it is younger than this.
        /// </summary>
        public const float FreshSeconds = 0.35f;
        /// <summary>
        /// This duration applies only to non-alarm pings; alarm pings use Minimap's default
        /// arguments.
        /// </summary>
        public const float NewsPingSeconds = 4f;

        private static MessageFeed _instance;
        private static readonly MessageBoard _board = new();
        private static string _headline;
        private static MessageKind _headlineKind;
        private static float _headlineUntil;
        /// <summary>
        /// The alarm position WatchAlarm saw last frame, compared against to spot a new alarm.
        /// </summary>
        private static Vector3? _alarmSeen;

        public static bool PointerOver =>
            _instance != null && _instance._pointerOver;
        public static IReadOnlyList<MessageBoard.Message> Lines => _board.Items;

        // Fresh match, fresh board — the last match's lines and headline must not carry over.
        public static void ClearForNewMatch()
        {
            _board.Clear();
            _headline = null;
            _headlineUntil = 0;
            _alarmSeen = null;
        }

        /// <summary>
        /// Unlike ClearForNewMatch, this also forgets the instance and the headline kind.
        /// </summary>
        internal static void ResetStatics()
        {
            _instance = null;
            _board.Clear();
            _headline = null;
            _headlineKind = default;
            _headlineUntil = 0;
            _alarmSeen = null;
        }

        public static void Post(string text, MessageKind kind, Vector3? where, bool headline)
        {
            // Null or empty text adds no line, ping or headline.
            if (string.IsNullOrEmpty(text)) return;
            // A missing point is stored as zeros with the point flag false, so readers must check
            // HasPoint.
            _board.Add(text, kind, Time.time, where.HasValue,
                where?.x ?? 0, where?.y ?? 0, where?.z ?? 0);
            if (where.HasValue) {
                if (kind == MessageKind.Alarm) Minimap.Ping(where.Value, Minimap.AlarmRed);
                else Minimap.Ping(where.Value, Minimap.NewsBrass, false, NewsPingSeconds);
            }
            // A new headline replaces any current one and restarts its timer: a Post at Time.time
            // 10 shows it until 13.
            if (headline) {
                _headline = text;
                _headlineKind = kind;
                _headlineUntil = Time.time + HeadlineSeconds;
            }
        }

        // The message each row showed at the last refresh — kept so a click on row i hits the
        // line that was actually on screen.
        private readonly VisualElement[] _rows = new VisualElement[MessageBoard.MaxMessages];
        private readonly Label[] _texts = new Label[MessageBoard.MaxMessages];
        private readonly Label[] _goes = new Label[MessageBoard.MaxMessages];
        private readonly MessageBoard.Message[] _shown = new MessageBoard.Message[MessageBoard.MaxMessages];

        private UIDocument _doc;
        private VisualElement _root; // hud-root — full screen, but not clickable
        private VisualElement _list; // The row slots
        private Label _head;         // The headline
        private bool _pointerOver;

        // Cheap change-detector for the local avatar, so its KingCommand is looked up only when it changes.
        private PlayerAvatar _forMe;
        /// <summary>
        /// Cached along with _forMe so GetComponent runs only when the local avatar changes.
        /// </summary>
        private KingCommand _king;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Create()
        {
            // With a second call, a headless run or no panel settings, no feed is built, yet Post
            // still fills the board.
            if (_instance != null || Application.isBatchMode) return;
            var panel = Resources.Load<PanelSettings>("UI/GamePanel"); if (panel == null) return;
            var host = new GameObject("MessageFeed");
            DontDestroyOnLoad(host);
            var doc = host.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            // Among UIDocuments, a higher sorting order draws above lower ones.
            doc.sortingOrder = 7;
            _instance = host.AddComponent<MessageFeed>();
            _instance._doc = doc;
        }

        private void Start()
        {
            var root = _doc.rootVisualElement;
            var hudSheet = Resources.Load<StyleSheet>("UI/Hud");
            if (hudSheet != null) root.styleSheets.Add(hudSheet); // --sans, --mono, --gold…
            var feedSheet = Resources.Load<StyleSheet>("UI/Feed");
            if (feedSheet != null) root.styleSheets.Add(feedSheet);

            // Full-screen wrapper that picks nothing, so clicks outside the rows pass through.
            _root = new VisualElement();
            _root.AddToClassList("hud-root"); _root.pickingMode = PickingMode.Ignore;
            root.Add(_root);

            _list = new VisualElement();
            _list.AddToClassList("feed"); _list.pickingMode = PickingMode.Ignore;
            _root.Add(_list);

            // The pool is built once with MaxMessages rows; Update only toggles and refills them
            // and never adds elements.
            for (var i = 0; i < _rows.Length; i++) {
                var row = new VisualElement();
                row.AddToClassList("feed-msg"); row.pickingMode = PickingMode.Ignore;
                var text = new Label(); text.AddToClassList("feed-text"); text.pickingMode = PickingMode.Ignore;
                var go = new Label(); go.AddToClassList("feed-go"); go.pickingMode = PickingMode.Ignore;
                row.Add(text); row.Add(go);
                var index = i; // The closure captures the loop variable, not its value.
                // Rows start non-pickable, so this fires only after Update switches a row to
                // Position picking.
                row.RegisterCallback<ClickEvent>(_ => OnRowClicked(index), TrickleDown.NoTrickleDown);
                row.style.display = DisplayStyle.None;
                _list.Add(row);
                _rows[i] = row; _texts[i] = text; _goes[i] = go;
            }

            _head = new Label(); _head.AddToClassList("feed-headline"); _head.pickingMode = PickingMode.Ignore;
            _head.style.display = DisplayStyle.None;
            _root.Add(_head);
        }

        private void Update()
        {
            if (_root == null) return; // Not built yet — don't NRE every frame.

            var now = Time.time;
            // Expiring first keeps lines that just timed out off this frame's rows.
            _board.Expire(now);
            WatchAlarm();

            // The local avatar's KingCommand; rows are clickable only while it is active and alive.
            var me = PlayerAvatar.Local;
            var state = MatchState.Instance;
            if (me != _forMe) {
                _forMe = me;
                _king = me != null ? me.GetComponent<KingCommand>() : null;
            }
            var blocked = PauseMenu.IsOpen || SettingsScreen.IsOpen || HowToPlay.IsOpen || Scoreboard.Showing;
            // A declared winner, an open menu or no local avatar hides the whole root, headline
            // included.
            var playing = me != null && state != null && !blocked && state.Winner == Team.None;
            var clickable = playing && _king != null && _king.enabled && !_king.Descended
                            && me.Unit != null && me.Unit.Alive;
            _root.style.display = playing ? DisplayStyle.Flex : DisplayStyle.None;
            // The "fps" class marks the list while rows can't be clicked.
            _list.EnableInClassList("fps", !clickable);

            var rows = _board.Items;
            var go = "» " + Loc.T("Look there");
            for (var i = 0; i < _rows.Length; i++) {
                var row = _rows[i];
                // Clearing _shown here stops a click or hover test from hitting a line that is no
                // longer on screen.
                if (!playing || i >= rows.Count) {
                    _shown[i] = null;
                    row.style.display = DisplayStyle.None; row.pickingMode = PickingMode.Ignore;
                    continue;
                }
                var msg = rows[i];
                _shown[i] = msg;
                row.style.display = DisplayStyle.Flex;
                // Assigning the same text again would still restyle the label, hence the
                // comparison.
                if (_texts[i].text != msg.Text) _texts[i].text = msg.Text; // Style churn isn't free
                if (_goes[i].text != go) _goes[i].text = go;
                row.EnableInClassList("alarm", msg.Kind == MessageKind.Alarm);
                row.EnableInClassList("good", msg.Kind == MessageKind.Good);
                row.EnableInClassList("fresh", now - msg.At < FreshSeconds);
                row.EnableInClassList("clickable", clickable && msg.HasPoint);
                // Rows without a point still take clicks; OnRowClicked ignores them.
                row.pickingMode = clickable ? PickingMode.Position : PickingMode.Ignore;
                row.style.opacity = MessageBoard.Alpha(msg, now);
            }

            // The headline fades over its last half second: with _headlineUntil 13 and now 12.8,
            // opacity is 0.2 / 0.5 = 0.4; at 12 the ratio is 2, clamped to 1.
            var showHead = playing && _headline != null && now < _headlineUntil;
            _head.style.display = showHead ? DisplayStyle.Flex : DisplayStyle.None;
            if (showHead) {
                if (_head.text != _headline) _head.text = _headline;
                _head.EnableInClassList("good", _headlineKind == MessageKind.Good);
                _head.EnableInClassList("alarm", _headlineKind == MessageKind.Alarm);
                // Fade out over the last half second.
                _head.style.opacity = Mathf.Clamp01((_headlineUntil - now) / 0.5f);
            }

            // PointerOver stays false unless rows are clickable, even if the mouse is over them.
            _pointerOver = clickable && IsMouseOverRows();
        }

        private bool IsMouseOverRows()
        {
            var mouse = Mouse.current;
            if (mouse == null || _root.panel == null) return false;
            // The Input System gives a bottom-left origin, so y is flipped to a top-down origin
            // before converting to panel space.
            var screen = mouse.position.ReadValue();
            var p = RuntimePanelUtils.ScreenToPanel(_root.panel,
                new Vector2(screen.x, Screen.height - screen.y));
            for (var i = 0; i < _rows.Length; i++) {
                if (_shown[i] == null) continue;
                // worldBound is in panel coordinates, matching p.
                if (_rows[i].worldBound.Contains(p)) return true;
            }
            return false;
        }

        // Pings the minimap once for each new alarm position reported by the match state.
        private static void WatchAlarm()
        {
            var at = MatchState.LastAlarmAt;
            // A ping fires only for a first alarm or one more than 0.1 units from the last
            // (squared 0.01); a move of 0.05 gives 0.0025 and no ping.
            if (at != null && (!_alarmSeen.HasValue || (at.Value - _alarmSeen.Value).sqrMagnitude > 0.01f))
                Minimap.Ping(at.Value, Minimap.AlarmRed);
            // Null is stored too, so an alarm that clears and comes back at the same spot pings
            // again.
            _alarmSeen = at;
        }

        private void OnRowClicked(int index)
        {
            // The index comes from the row's captured loop value, and _shown holds what that row
            // last displayed.
            var msg = index >= 0 && index < _shown.Length ? _shown[index] : null;
            if (msg == null || !msg.HasPoint) return;
            var me = PlayerAvatar.Local;
            if (me == null) return;
            // This fetches the component afresh; the enabled and alive checks happen only through
            // Update's picking mode.
            var king = me.GetComponent<KingCommand>();
            if (king == null || king.Descended) return;
            var at = new Vector3(msg.X, msg.Y, msg.Z);
            king.LookAtPoint(at);
            // A short 2-second ping confirms the jump, red for alarms and brass otherwise.
            Minimap.Ping(at, msg.Kind == MessageKind.Alarm ? Minimap.AlarmRed : Minimap.NewsBrass, false, 2);
            Sfx.PlayUi(Sfx.UiClick, 0.4f);
        }
    }
}
