using System.Linq;
using FishNet.Connection;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>How to win, on screen during a match:
    /// - A card with the ways to win; once per match it shows for 12 seconds (when
    ///   first-game tips are on) or until clicked.
    /// - A panel: the marshals first (health bars, or the time until they arrive),
    ///   then the law, then the money. F2 or a click on the head folds it, then
    ///   leaves it bare, then shows it whole again.
    /// - A red vignette for a moment when FlashDanger is called.
    /// - An alert bar in the panel with the countdown of a side that is about to win.
    ///
    /// Hidden while a menu is open. ShowCardAgain() opens the card again.</summary>
    public class ObjectivesPanel : MonoBehaviour
    {
        public const float CardSeconds = 12f;
        public const float FlashSeconds = 1.6f;
        const string PrefFolded = "kk_objectives_folded";

        /// <summary>
        /// The one panel. Every static accessor reports false or empty while it is null.
        /// </summary>
        static ObjectivesPanel _instance;
        /// <summary>
        /// Static, so FlashDanger works even without an instance. It is compared against Time.time
        /// in Update.
        /// </summary>
        static float _flashUntil;
        readonly Label[] _chips = new Label[3];
        string _alertText = "";
        UIDocument _doc;
        VisualElement _root, _panel, _head, _body, _marshalRow, _ourBar, _theirBar;
        VisualElement _lawBlock, _wealthBlock, _ourGold, _theirGold, _card, _vignette;
        VisualElement _alert, _alertFill, _hpPair;
        Label _arrive, _clock, _theirHp, _lawLabel, _wealthLabel, _ourGoldText, _theirGoldText, _foot, _alertLabel;
        bool _pointerOver, _showing, _cardShowing, _folded, _cardAgain;
        MatchState _cardFor;
        float _cardUntil, _kingScanAt;
        Unit _ourKing, _theirKing;

        /// <summary>Cursor on the panel or the card - steering stays still, so a mere
        /// glance at the panel does not move the unit.</summary>
        public static bool PointerOver => _instance != null && _instance._pointerOver;
        /// <summary>We are playing at the moment (not in a menu, not in a match we watch).</summary>
        public static bool Showing => _instance != null && _instance._showing;
        public static bool CardShowing => _instance != null && _instance._cardShowing;
        /// <summary>Text of the alert; empty when no alert is active. For tests and reports.</summary>
        public static string AlertText => _instance != null ? _instance._alertText : "";

        /// <summary>Domain reload off (player setting): no stale instance closure.</summary>
        internal static void ResetStatics() { _instance = null; _flashUntil = 0; }

        /// <summary>Red vignette for a moment - when the marshal came into shooting
        /// distance.</summary>
        public static void FlashDanger()
        {
            // Each call restarts the full 1.6 s flash.
            _flashUntil = Time.time + FlashSeconds;
        }

        /// <summary>Show the card again (how-to-win help) - for example for
        /// a watcher who wants to know what the players are after.</summary>
        public static void ShowCardAgain()
        {
            // Clearing _cardFor makes UpdateCard treat the current match as new. _cardAgain lets
            // the card show even with first-game tips off. It still waits for the draft to end and
            // for a live unit.
            if (_instance != null) { _instance._cardFor = null; _instance._cardUntil = 0; _instance._cardAgain = true; }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Batch-mode runs get no panel.
            if (_instance != null || Application.isBatchMode) return;
            var panelSettings = Resources.Load<PanelSettings>("UI/GamePanel");
            // Without the panel settings asset no panel is built, so Showing, PointerOver and
            // CardShowing stay false.
            if (panelSettings == null) return;
            var go = new GameObject(nameof(ObjectivesPanel));
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panelSettings;
            // Draws this document above UI documents with a lower sorting order.
            doc.sortingOrder = 1;
            _instance = go.AddComponent<ObjectivesPanel>();
            _instance._doc = doc;
        }

        /// <summary>A text widget with classes; pickingMode Ignore, so an overlapping
        /// panel is not hit by the cursor (we test the cursor hit by rectangle anyway).</summary>
        static Label L(string cls, string text = "")
        {
            var l = new Label(text);
            // Doubled spaces in cls produce empty names, and the length check skips them.
            foreach (var c in cls.Split(' '))
                if (c.Length > 0) l.AddToClassList(c);
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        static VisualElement E(string cls)
        {
            var v = new VisualElement();
            foreach (var c in cls.Split(' '))
                if (c.Length > 0) v.AddToClassList(c);
            v.pickingMode = PickingMode.Ignore;
            return v;
        }

        /// <summary>A bar: a frame with a fill in it, fill width in percent.</summary>
        static VisualElement Bar(out VisualElement fill, string fillCls)
        {
            var bar = E("obj-bar");
            // The fill lives in the bar's userData, and SetBar relies on that to find it.
            fill = E("obj-fill " + fillCls);
            bar.Add(fill);
            return bar;
        }

        void Start()
        {
            // Clamped to 0..2 so a stray stored value cannot select a mode that does not exist.
            // This is the command view's stored mode.
            _mode = Mathf.Clamp(PlayerPrefs.GetInt(PrefFolded, 0), 0, 2);
            _folded = _mode != 0;
            var root = _doc.rootVisualElement;
            var hud = Resources.Load<StyleSheet>("UI/Hud");
            if (hud != null) root.styleSheets.Add(hud);
            var sheet = Resources.Load<StyleSheet>("UI/Objectives");
            if (sheet != null) root.styleSheets.Add(sheet);

            _root = E("hud-root");
            root.Add(_root);
            _vignette = E("obj-vignette"); _root.Add(_vignette);
            _panel = E("obj");

            // Head: title, clock, F2 fold.
            _head = E("obj-head");
            _head.Add(L("obj-title", Loc.T("HOW TO WIN") + "  ·  F2"));
            _clock = L("obj-clock");
            _head.Add(_clock);
            // The head only receives clicks in command view, where Update sets its pickingMode to
            // Position.
            _head.RegisterCallback<ClickEvent>(_ => ToggleFold());
            _panel.Add(_head);

            _body = E("obj-body");
            _panel.Add(_body);

            // ---- Marshal (always: shoot the one on the other side)
            _marshalRow = E("obj-block");
            _marshalRow.Add(L("obj-label", "★ " + Loc.T("Shoot their marshal")));
            var hp = E("obj-pair");
            hp.Add(L("obj-small", Loc.T("our marshal")));
            _ourBar = Bar(out var ourFill, "ok"); _ourBar.userData = ourFill; hp.Add(_ourBar);
            _theirHp = L("obj-small", Loc.T("theirs"));
            hp.Add(_theirHp);
            _theirBar = Bar(out var theirFill, "brass"); _theirBar.userData = theirFill; hp.Add(_theirBar);
            _marshalRow.Add(hp);
            _hpPair = hp;
            _arrive = L("obj-small obj-arrive");
            _marshalRow.Add(_arrive);
            _body.Add(_marshalRow);

            // ---- Law
            _lawBlock = E("obj-block");
            _lawLabel = L("obj-label");
            _lawBlock.Add(_lawLabel);
            var chips = E("obj-chips");
            for (int i = 0; i < 3; i++)
            {
                _chips[i] = L("obj-chip");
                chips.Add(_chips[i]);
            }
            _lawBlock.Add(chips);
            _body.Add(_lawBlock);

            // ---- Money
            _wealthBlock = E("obj-block");
            _wealthLabel = L("obj-label");
            _wealthBlock.Add(_wealthLabel);
            var goldRow = E("obj-pair");
            goldRow.Add(L("obj-small", Loc.T("we")));
            _ourGold = Bar(out var ourGoldFill, "brass"); _ourGold.userData = ourGoldFill; goldRow.Add(_ourGold);
            _ourGoldText = L("obj-small obj-num"); goldRow.Add(_ourGoldText);
            goldRow.Add(L("obj-small", Loc.T("they")));
            _theirGold = Bar(out var theirGoldFill, "steel"); _theirGold.userData = theirGoldFill; goldRow.Add(_theirGold);
            _theirGoldText = L("obj-small obj-num"); goldRow.Add(_theirGoldText);
            _wealthBlock.Add(goldRow);
            _body.Add(_wealthBlock);

            // The alert: a bar in the panel, the remaining time as a countdown, red.
            _alert = E("obj-alert");
            _alertLabel = L("obj-alert-text");
            _alert.Add(_alertLabel);
            var alertBar = Bar(out _alertFill, "danger"); alertBar.AddToClassList("obj-alert-bar");
            _alert.Add(alertBar);
            _panel.Add(_alert);

            _foot = L("obj-foot");
            _panel.Add(_foot);
            _root.Add(_panel);

            // ---- The card: the ways to win and the match clock - closed by a click
            _card = E("obj-card");
            _card.Add(L("obj-card-title", Loc.T("FOUR WAYS TO WIN")));
            _card.Add(L("obj-card-line", "★  " + Loc.T("Shoot the enemy marshal (and guard your own)")));
            _card.Add(L("obj-card-line", "•  " + Loc.F(
                "Rule Dusty Creek – the town hall and {1} more districts – for {0} minutes",
                ObjectiveText.LawMinutes, ObjectiveText.LawDistricts)));
            _card.Add(L("obj-card-line", "$  " + Loc.F(
                "Gather {0} $ and keep it for {1} minutes",
                5000, ObjectiveText.WealthMinutes)));
            _card.Add(L("obj-card-line", "▲  " + Loc.T("Destroy the enemy camp core")));
            _cardArrival = L("obj-card-foot obj-card-arrival");
            _cardShowdown = L("obj-card-foot");
            _card.Add(_cardArrival);
            _card.Add(_cardShowdown);
            // A placeholder clock from GameServer.Mode. UpdateCard replaces it with the match's
            // own clock when the card first shows.
            SetCardClock(MatchModeRules.Clock(GameServer.Mode));
            // A click ends the card on the next UpdateCard. Clicks only reach it in command view.
            _card.RegisterCallback<ClickEvent>(_ => _cardUntil = 0);
            _root.Add(_card);

            // Hidden until Update finds a match the local player is in.
            _root.style.display = DisplayStyle.None;
        }

        void SetCardClock(in MatchClock c)
        {
            _cardArrival.text = Loc.F(
                "The marshals arrive after {0} minutes – until then nobody can shoot them. " +
                "Law and wealth count from minute {1}. Build up and take the points!",
                c.ArrivalMinutes, c.AltFromMinutes);
            _cardShowdown.text = Loc.F(
                "At minute {0} comes the showdown: only the town hall decides. At minute {1} the match ends. You see how it goes in the panel on the right.",
                c.ShowdownAtMinutes, c.EndAtMinutes);
        }
        Label _cardArrival, _cardShowdown;

        void ToggleFold()
        {
            // Cycles through the modes: whole, folded, bare, then whole again.
            _mode = (_mode + 1) % 3;
            _folded = _mode != 0;
            // Each view stores its own mode under its own key.
            if (_fpsView) { _fpsMode = _mode; PlayerPrefs.SetInt(PrefFpsMode, _mode); }
            else { _cmdMode = _mode; PlayerPrefs.SetInt(PrefFolded, _mode); }
            Sfx.PlayUi(Sfx.UiClick, 0.35f);
        }
        const string PrefFpsMode = "kk_objectives_fps";
        // Three modes: 0 = the whole panel, 1 = folded: head and alert only,
        // 2 = bare: the alert only, and nothing at all while no alert is on.
        // The command view and the field view keep a mode each.
        int _mode;
        /// <summary>
        /// The field view starts bare until the stored value is read on the first match frame.
        /// </summary>
        int _cmdMode, _fpsMode = 2;
        bool _fpsView, _modesLoaded;

        void Update()
        {
            if (_root == null) return;
            var me = PlayerAvatar.Local;
            var ms = MatchState.Instance;
            // KingCommand is looked up only when the local avatar changes, not every frame.
            if (me != _forMe)
            {
                // A new me (match transition) - find the new KingCommand so *I* see my
                // mode and not someone else's.
                _forMe = me;
                _king = me != null ? me.GetComponent<KingCommand>() : null;
            }
            bool menus = PauseMenu.IsOpen || SettingsScreen.IsOpen || HowToPlay.IsOpen
                || Scoreboard.Showing || SpawnScreen.Showing;
            // Only a Red or Blue player in a match without a winner gets the panel. Bandits,
            // avatars with no team, and finished matches get nothing.
            bool match = me != null && (me.Team == Team.Red || me.Team == Team.Blue)
                && ms != null && ms.Winner == Team.None;

            // The root stays up while a menu is open, so the vignette can still show. The panel
            // and the card hide on their own.
            _root.style.display = match ? DisplayStyle.Flex : DisplayStyle.None;
            _showing = match && !menus && !Minimap.BigOpen;
            // Cleared every frame. It is set again only in command view, at the end of Update.
            _pointerOver = false;
            if (!match)
            {
                _cardShowing = false;
                // Outside a match the card is reported hidden and no other state is touched.
                return;
            }

            bool command = _king != null && _king.enabled && !_king.Descended
                && me.Unit != null && me.Unit.Alive;
            // The modes of both views are read from their prefs only once - after
            // that, this PC's own choices stand and are stored separately.
            if (!_modesLoaded)
            {
                _modesLoaded = true;
                // Start already loaded the command mode from PrefFolded into _mode.
                _cmdMode = _mode;
                _fpsMode = Mathf.Clamp(PlayerPrefs.GetInt(PrefFpsMode, 2), 0, 2);
            }
            _fpsView = !command;
            // Picks the mode of the view in use, so switching views brings back that view's own
            // choice.
            _mode = _fpsView ? _fpsMode : _cmdMode;
            _folded = _mode != 0;
            var kb = Keyboard.current;
            // F2 works only while the panel is showing, not behind a menu or the big map.
            if (_showing && kb != null && kb.f2Key.wasPressedThisFrame) ToggleFold();

            _panel.style.display = _showing ? DisplayStyle.Flex : DisplayStyle.None;
            // Command: the panel gets the `cmd` style.
            _panel.EnableInClassList("cmd", command);
            // In command the head stays usable for the fold (no click-through);
            // in the field it has to pass clicks through onto the steering there.
            _head.pickingMode = command ? PickingMode.Position : PickingMode.Ignore;
            // While hidden, nothing is filled, so the king scan and text updates stop.
            if (_showing) Fill(me, ms);

            // Red vignette when the marshal is in shooting distance.
            float f = Mathf.Clamp01((_flashUntil - Time.time) / FlashSeconds);
            _vignette.style.display = f > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _vignette.style.opacity = f;

            UpdateCard(me, ms, menus, command);

            // In field view the pointer never counts as over, so steering is never held.
            if (command) _pointerOver = IsMouseOver(_head) || (_cardShowing && IsMouseOver(_card));
        }

        PlayerAvatar _forMe;
        KingCommand _king;

        void Fill(PlayerAvatar me, MatchState ms)
        {
            var mine = me.Team;
            var theirs = Factions.Enemy(mine);

            // -- Head + marshals (always)
            _clock.text = ObjectiveText.Clock(ms.MatchSeconds);
            // Both kings, but only rescan every second (full unit list + alive
            // check per frame for someone we cannot see is wasteful; a death or a
            // vanish is at most an instant late).
            if (Time.time >= _kingScanAt || _ourKing == null || _theirKing == null)
            {
                // While both kings are known, they are rescanned once a second. A missing king
                // forces a rescan every frame until found.
                _kingScanAt = Time.time + 1f; _ourKing = _theirKing = null;
                foreach (var u in Unit.All)
                {
                    if (u == null || u.Kind != UnitKind.King || !u.Alive) continue;
                    if (u.Team == mine) _ourKing = u;
                    else if (u.Team == theirs) _theirKing = u;
                }
            }
            // Their marshal bar: dimmed and full while he is not found.
            SetBar(_ourBar, Health01(_ourKing));
            ((VisualElement)_ourBar.userData).EnableInClassList("low", Health01(_ourKing) < 0.4f);
            SetBar(_theirBar, Health01(_theirKing));
            _theirBar.style.opacity = _theirKing != null ? 1f : 0.3f;
            // A missing enemy king shows as a full bar at 0.3 opacity instead of an empty one.
            if (_theirKing == null) SetBar(_theirBar, 1f);
            // A marshal that has not arrived yet shows his clock and no bars.
            bool marshalsUp = ms.MarshalsArrived;
            _hpPair.style.display = marshalsUp ? DisplayStyle.Flex : DisplayStyle.None;
            _arrive.style.display = marshalsUp ? DisplayStyle.None : DisplayStyle.Flex;
            // The times come from the match clock.
            var clock = ms.Clock;
            if (!marshalsUp)
                _arrive.text = Loc.F(
                    "The marshals are on their way – they arrive in {0}",
                    ObjectiveText.Clock(clock.ArrivesIn(ms.MatchSeconds)));

            // From which clock time the law and the money count - nothing once they do.
            string sinceClock = ms.MatchSeconds >= clock.AltAfter
                ? "" : "  (" + Loc.F("counts from {0}", ObjectiveText.Clock((int)clock.AltAfter)) + ")";

            // -- Law
            bool showdown = ms.ShowdownOn;
            _lawLabel.text = (showdown
                ? Loc.F("Showdown: hold the town hall {0} min", ObjectiveText.ShowdownMinutes)
                : Loc.F("Law: town hall + {1} districts {0} min",
                    ObjectiveText.LawMinutes, ObjectiveText.LawDistricts)) + sinceClock;
            _wealthLabel.text = Loc.F("Wealth: keep {0} $ for {1} min",
                5000, ObjectiveText.WealthMinutes) + sinceClock;
            var leader = ms.DistrictOwner(DistrictId.TownHall);
            string who = leader == mine ? "ours" : leader == theirs ? "theirs" : "nobody";
            string leaderText = "★ " + Loc.T(TownDistrictRules.Name(DistrictId.TownHall)) + ": " + Loc.T(who);
            // Only reassigned when the text changes, so the label is not rewritten every frame.
            if (_chips[0].text != leaderText) _chips[0].text = leaderText;
            _chips[0].style.backgroundColor = new StyleColor(
                leader == Team.None ? new Color(0.33f, 0.31f, 0.28f, 0.95f) : Unit.TeamColor(leader));
            _chips[0].EnableInClassList("contested", ms.DistrictContested(DistrictId.TownHall));
            int mineHeld = ms.DistrictsHeld(mine), theirHeld = ms.DistrictsHeld(theirs);
            // The district total is fixed at 6 in the text.
            string districtsText = Loc.F("Districts: we {0} · they {1} of {2}", mineHeld, theirHeld, 6);
            if (_chips[1].text != districtsText) _chips[1].text = districtsText;
            _chips[1].style.backgroundColor = new StyleColor(
                mineHeld == theirHeld ? new Color(0.33f, 0.31f, 0.28f, 0.95f) : Unit.TeamColor(mineHeld > theirHeld ? mine : theirs));
            _chips[1].style.opacity = showdown ? 0.45f : 1f;
            // The third chip is not used; it stays hidden.
            _chips[2].style.display = DisplayStyle.None;

            // -- Money
            int mineGold = ms.Gold(mine), theirGold = ms.Gold(theirs);
            // Measured against the 5000 $ target: 2500 $ fills half the bar. Above 5000 $ the bar
            // is full, while the number shows the real amount.
            SetBar(_ourGold, mineGold / 5000f);
            SetBar(_theirGold, theirGold / 5000f);
            _ourGoldText.text = mineGold.ToString();
            _theirGoldText.text = theirGold.ToString();

            // -- Alert: the enemy's countdown first, then our own.
            int lawLeft = ms.LawLeft(theirs), lawMine = ms.LawLeft(mine);
            var wealthLeft = ms.WealthLeft(theirs);
            var wealthMine = ms.WealthLeft(mine);
            // The alert bar's full length: 180 s for the showdown, 300 s for law and wealth. With
            // 90 s left in a showdown it reads 50 %.
            float lawTotal = showdown ? 180f : 300f;
            string text = "";
            float value = 0, total = 1;
            bool bad = false;
            // Only one alert shows, in this priority: enemy law, enemy wealth, our law, our
            // wealth.
            if (lawLeft > 0)
            {
                text = Loc.F(showdown
                    ? "THE ENEMY HOLDS THE TOWN HALL – {0}" : "THE ENEMY RULES THE TOWN – {0}", ObjectiveText.Clock(lawLeft));
                value = lawLeft;
                total = lawTotal;
                bad = true;
            }
            else if (wealthLeft > 0)
            {
                text = Loc.F("THE ENEMY IS BUYING THE VALLEY – {0}", ObjectiveText.Clock(wealthLeft));
                value = wealthLeft;
                total = 300f;
                bad = true;
            }
            else if (lawMine > 0)
            {
                text = Loc.F(showdown ? "WE HOLD THE TOWN HALL – {0}" : "WE RULE THE TOWN – {0}", ObjectiveText.Clock(lawMine));
                value = lawMine;
                total = lawTotal;
            }
            else if (wealthMine > 0)
            {
                text = Loc.F("WE ARE BUYING THE VALLEY – {0}", ObjectiveText.Clock(wealthMine));
                value = wealthMine;
                total = 300f;
            }
            _alertText = text;
            _alert.style.display = text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (text.Length > 0)
            {
                if (_alertLabel.text != text) _alertLabel.text = text;
                // The bar shows the time left.
                _alertFill.style.width = Length.Percent(Mathf.Clamp01(value / Mathf.Max(1, total)) * 100f);
                _alert.EnableInClassList("good", !bad);
                _alertFill.EnableInClassList("good", !bad);
            }

            // Blink while the enemy is about to win: the whole panel red - the red
            // bar alone in the corner is not always seen.
            bool flash = bad && Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;
            // Uses unscaled time, so the blink goes on even when timeScale is 0. It is on for half
            // a second, then off for half.
            _panel.EnableInClassList("danger", bad);
            _panel.EnableInClassList("blink", flash);

            // -- Fold: folded hides body and foot; bare also hides the head and,
            // without an alert, the whole panel.
            _body.style.display = _folded ? DisplayStyle.None : DisplayStyle.Flex;
            _foot.style.display = _folded ? DisplayStyle.None : DisplayStyle.Flex;
            bool hideHead = _mode == 2;
            _head.style.display = hideHead ? DisplayStyle.None : DisplayStyle.Flex;
            _panel.EnableInClassList("bare", hideHead);
            // Bare mode with no alert hides the whole panel, overriding the display Update set
            // this frame.
            if (hideHead && text.Length == 0) _panel.style.display = DisplayStyle.None;
            // The time left never drops below zero, even after the limit has passed.
            _foot.text = showdown
                ? Loc.T("Showdown: only the town hall counts") + " · "
                    + Loc.F("The match ends in {0}: then the town hall decides",
                        ObjectiveText.Clock(Mathf.Max(0, (int)clock.TimeLimit - ms.MatchSeconds)))
                : Loc.F("Showdown at the town hall in {0}", ObjectiveText.Clock(ms.ShowdownIn));
            _head.tooltip = Loc.T("F2 or click: fold / hide / show");
        }

        /// <summary>The card shows once per match state, for CardSeconds when first-game
        /// tips are on - once the draft is over and our unit lives, not while a menu is
        /// open, and not for an active KingCommand without a doctrine.</summary>
        void UpdateCard(PlayerAvatar me, MatchState ms, bool menus, bool command)
        {
            // An enabled KingCommand without a doctrine holds the card back.
            bool ourCapital = _king != null && _king.enabled && !_king.HasDoctrine;
            // One card per MatchState instance. A new MatchState object shows the card again.
            if (_cardFor != ms && ms.DraftSeconds <= 0 && !ourCapital
                && me.Unit != null && me.Unit.Alive)
            {
                _cardFor = ms;
                // With tips off and no request, the card counts as shown for this match but never
                // appears.
                _cardUntil = FirstGameTips.Enabled || _cardAgain ? Time.time + CardSeconds : 0;
                _cardAgain = false;
                var clock = ms.Clock;
                SetCardClock(clock);
            }
            // A menu hides the card, but its timer keeps running, so time spent in a menu uses up
            // the 12 s.
            _cardShowing = !menus && Time.time < _cardUntil;
            _card.style.display = _cardShowing ? DisplayStyle.Flex : DisplayStyle.None;
            _card.pickingMode = command ? PickingMode.Position : PickingMode.Ignore;
            // Fades out over the last 0.6 s: with 0.3 s left the opacity is 0.5.
            if (_cardShowing) _card.style.opacity = Mathf.Clamp01((_cardUntil - Time.time) / 0.6f);
        }

        // -- widget helpers

        static float Health01(Unit u) =>
            u == null || u.MaxHealth <= 0 ? 0 : Mathf.Clamp01(u.Health / (float)u.MaxHealth);

        static void SetBar(VisualElement bar, float v01)
        {
            var fill = bar.userData as VisualElement;
            // Bars without a fill in userData are left untouched.
            if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01(v01) * 100f);
        }

        /// <summary>Cursor over the element? (we test the element rectangle)</summary>
        bool IsMouseOver(VisualElement e)
        {
            var mouse = Mouse.current;
            // A hidden element never counts as being under the cursor.
            if (mouse == null || _root.panel == null || e.resolvedStyle.display == DisplayStyle.None) return false;
            Vector2 p = mouse.position.ReadValue();
            // Flips y because Input System screen coordinates start at the bottom, while the panel
            // conversion expects them to start at the top.
            Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(p.x, Screen.height - p.y));
            return e.worldBound.Contains(panelPos);
        }
    }
}
