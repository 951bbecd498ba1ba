/*
 * Builds and drives the marshal's on-screen command dock in UI Toolkit. A single instance is
 * created after the first scene loads. Build lays out every plate once, and BuildConsole then
 * moves the building panel, tabs, grids, radar and research bar into the console bands. Each frame
 * Update decides whether the dock shows, works out whether the pointer is over a visible plate,
 * and selects the open tab's grid. It then runs the refresh methods, which copy MatchState and the
 * local KingCommand into labels, opacities and the "blocked" class. Describe and BlockedReason
 * turn an action into a name, a cost line and a refusal reason for the tooltip, while clicks go
 * back to the local KingCommand and static members expose visibility, pointer state, the radar
 * rectangle and test hooks.
 */
using System.Collections.Generic;
using System.Text;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    // The marshal's command dock: one click per building, unit or order, grouped in tabs,
    // with a tooltip that names the cost or the reason an action is blocked.
    public class BuildBar : MonoBehaviour
    {
        /// <summary>
        /// Format strings for the inspected player's card: MsgPlayerLine takes role, team name,
        /// health and maximum health, and MsgPlayerScore takes kills and deaths. MsgNeedsAge takes
        /// a localised era name and is the text behind every reason built through NeedsAge.
        /// </summary>
        public const string MsgPlayerLine     = "Player – {0} · {1} · health {2}/{3}";
        public const string MsgPlayerScore    = "Kills {0} · deaths {1}";
        public const string MsgPlayerOrders   = "A player takes no orders – mark the map for him (X attack · N defend · B rally)";
        public const string MsgNeedsAge       = "Needs the {0} – advance the age (U)";

        /// <summary>
        /// Fallback width for the anchored tooltip while its resolved width is still unknown (NaN
        /// or under one unit), so PlaceTip can still centre it above the anchor.
        /// </summary>
        private const float TipSmallWidth = 340f;

        /// <summary>
        /// The one dock made by Create. Every static accessor and test hook reads through it, and
        /// each one answers false, zero or nothing while it is null.
        /// </summary>
        private static BuildBar _instance;
        /// <summary>
        /// Both flags are recomputed by each Update. _pointerOver is cleared whenever the dock
        /// hides, so PointerOver is never true for a hidden dock.
        /// </summary>
        public static bool Showing => _instance != null && _instance._showing;
        public static bool PointerOver => _instance != null && _instance._showing && _instance._pointerOver;

        /// <summary>
        /// Drops the instance reference and resets the static tab. _tab is static and would
        /// otherwise carry the last open tab over to a new dock.
        /// </summary>
        internal static void ResetStatics()
        {
            _instance = null;
            _tab = 0;         // the dock opens in the Buildings tab again
        }

        /// <summary>
        /// The radar's rectangle in screen pixels. It is Rect.zero when there is no dock, the dock
        /// is hidden, the radar is missing, the root is not attached to a panel, or the panel has
        /// no size yet.
        /// </summary>
        public static Rect RadarRect
        {
            get
            {
                if (_instance == null || !_instance._showing || _instance._radar == null ||
                    _instance._root.panel == null)
                    return Rect.zero;
                Rect full = _instance._root.panel.visualTree.layout;     // panel coordinates
                if (full.height <= 0f || full.width <= 0f) return Rect.zero;
                Rect r = _instance._radar.worldBound;                     // top-left-origin panel pixels
                // Scale from panel units to screen pixels. Example: a 1920×1080 panel on a
                // 3840×2160 screen gives sx = sy = 2, so a radar at (100, 50) sized 200×200
                // becomes (200, 100) sized 400×400. The origin stays at the top left; no y flip is
                // applied.
                float sx = Screen.width / full.width;
                float sy = Screen.height / full.height;
                return new Rect(r.x * sx, r.y * sy, r.width * sx, r.height * sy);
            }
        }

        /// <summary>
        /// Only flips the flag. On the next Update, RefreshResearch closes the menu again if the
        /// team has no telegraph office.
        /// </summary>
        public static void ToggleResearchMenu()
        {
            if (_instance == null) return;
            _instance._researchOpen = !_instance._researchOpen;
        }

        public static bool ResearchMenuOpen => _instance != null && _instance._researchOpen;

        // Switches the dock to the tab that holds the action.
        public static void ShowCategoryOf(MarshalAction a)
        {
            // CancelQueue belongs to no tab, so the open tab stays as it is. Any action found in
            // no category also leaves the tab unchanged, and when several categories hold an
            // action the first one wins.
            if (a == MarshalAction.CancelQueue) return;
            for (int i = 0; i < Categories.Length; i++)
                if (System.Array.IndexOf(Categories[i].Actions, a) >= 0)
                {
                    _tab = i;
                    return;
                }
        }
        /// <summary>
        /// Index of the hovered tab button, or -1 for none. While it is set, the tooltip lists the
        /// names of that tab's actions, and this takes priority over every other hover.
        /// </summary>
        private int _tabHover = -1;

        // UI texts -------------------------------------------------------------------
        private readonly Label[] _cardNames = new Label[3];
        /// <summary>
        /// Name and description labels of the three charter cards, indexed like DoctrineCards.
        /// RefreshDoctrine rewrites their text while the overlay is open.
        /// </summary>
        private readonly Label[] _cardDescs = new Label[3];
        private int _cardHover = -1;      // the charter the cursor is on right now
        /// <summary>
        /// One sell button and label per market good, indexed like MarketRules.Goods. Build writes
        /// into these three-element arrays, so the goods list must hold no more than three entries.
        /// </summary>
        private readonly Button[] _sellButtons = new Button[3];
        private readonly Label[] _sellLabels = new Label[3];      // ".. wood", ".. food", ".. silver"

        /// <summary>
        /// Build needs _doc, which Create assigns right after AddComponent. Start runs later,
        /// before the first Update, so the document is in place when the layout is built.
        /// </summary>
        void Start() => Build();

        /// <summary>
        /// One entry per Layout row, in the same order; both the hover index and the Click index
        /// point into this array.
        /// </summary>
        private Slot[] _slots;
        /// <summary>
        /// _hover, _techHover, _tabHover and _cardHover are set on pointer enter and cleared on
        /// leave only if they still name the same element. Moving straight onto a neighbouring
        /// button therefore keeps the new value even if its enter fires before the old leave.
        /// </summary>
        private int _techHover = -1;      // the research button the cursor is on (tooltip)
        private int _hover = -1;          // the dock button the cursor is on (tooltip)

        // Created after the first scene loads; never in batch mode.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Builds at most one dock, and none in batch mode. Without the UI/GamePanel
            // PanelSettings resource no dock exists, and every static accessor stays inert.
            if (_instance != null || Application.isBatchMode) return;
            PanelSettings settings = Resources.Load<PanelSettings>("UI/GamePanel");
            if (settings == null) return;
            var go = new GameObject("BuildBar");
            // Kept across scene loads, so the one dock serves every later scene.
            Object.DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            // A sorting order of 2 draws this document above documents with a lower order on the
            // same panel settings.
            doc.sortingOrder = 2f;
            _instance = go.AddComponent<BuildBar>();
            // _doc is set here because Build, run from Start, reads it.
            _instance._doc = doc;
        }
        private UIDocument _doc;
        /// <summary>
        /// Slot counts from the last queue rebuild, written as digits in slot order. RefreshQueue
        /// rebuilds its rows only when this string changes.
        /// </summary>
        private string _queueSig = "";
        /// <summary>
        /// Progress-bar fill of the unit in training for each trainer slot, indexed by the slot's
        /// number 0 to 4. It is null for slots with nothing queued.
        /// </summary>
        private readonly VisualElement[] _progressFill = new VisualElement[5];
        private VisualElement _root;
        private VisualElement _side;
        private VisualElement _queue;
        private VisualElement _queueIcons;
        private VisualElement _tip;
        private Label _tipName;
        private Label _tipWhy;
        private Label _tipCost;
        private Label _queueHint;
        private Label _camHint;
        private VisualElement _radar;
        private VisualElement _cards;
        private VisualElement _cardsBox;
        private Label _cardsTitle;
        private Label _telegramKey;
        private Button _telegramBtn;
        private VisualElement _tabsRow;
        private VisualElement _gridHolder;
        private VisualElement[] _grids;
        private Button[] _tabs;
        private Label _sideTitle;
        private Label _stanceLabel;
        private UnitPanel _units;
        private bool _showing;
        private bool _pointerOver;
        /// <summary>
        /// The element the tooltip sits above this frame. Null leaves the tooltip's placement to
        /// the stylesheet.
        /// </summary>
        private VisualElement _tipAnchor;

        // The marshal console: the left and right bands beside the radar.
        private VisualElement _console;         // one plate for the whole width
        /// <summary>
        /// The two console bands. The marshal card and building panel go in the left band, and the
        /// tabs, tab title and grids go in the right; UnitPanel mounts its own parts into both.
        /// </summary>
        private VisualElement _conLeft, _conRight;
        private VisualElement _mapFrame;        // the plate round the radar
        private VisualElement _extra;           // band between console and radar: the open research
        // the marshal's card, or the card of an inspected player
        private VisualElement _marshalCard;
        private VisualElement _marshalIcon;
        private Label _marshalName, _marshalLine, _marshalNote;
        /// <summary>
        /// Name of the portrait now shown, so SetCardIcon loads a texture only when the name
        /// changes. It starts empty, so the first call always loads.
        /// </summary>
        private string _cardIconName = "";

        // Every dock button: the action, its icon and the key shown on it.
        private static readonly (MarshalAction Action, string Icon, string Key)[] Layout =
        {
            (MarshalAction.Fence,        "icon_fence",          "1"),
            (MarshalAction.Tower,        "icon_tower",          "2"),
            (MarshalAction.BarbedWire,   "icon_barbed_wire",    "⇧1"),
            (MarshalAction.FenceGate,    "icon_fence_gate",     "⇧G"),
            (MarshalAction.StoneWall,    "icon_stone_wall",     "⇧2"),
            (MarshalAction.Camp,         "icon_outpost",        "C"),
            (MarshalAction.House,        "icon_house",          "V"),
            (MarshalAction.Saloon,       "icon_saloon",         "F"),
            (MarshalAction.Cantina,      "icon_cantina",        "Y"),
            (MarshalAction.SheriffOffice,"icon_sheriff",        "O"),
            (MarshalAction.DoctorOffice, "icon_doctor_office",  "P"),
            (MarshalAction.Telegraph,    "icon_telegraph",      "I"),
            (MarshalAction.Stables,      "icon_stables",        "⇧K"),
            (MarshalAction.Market,       "icon_market",         "⇧O"),
            (MarshalAction.Deputy,       "icon_deputy",         "4"),
            (MarshalAction.Shotgunner,   "icon_shotgunner",     "J"),
            (MarshalAction.Rifleman,     "icon_rifleman",       "L"),
            (MarshalAction.Cannon,       "icon_cannon",         "⇧L"),
            (MarshalAction.Gatling,      "icon_gatling",        "⇧J"),
            (MarshalAction.Doctor,       "icon_doctor",         "6"),
            (MarshalAction.Armory,       "icon_armory",         "K"),
            (MarshalAction.NextAge,      "icon_next_age",       "U"),
            (MarshalAction.Militia,      "icon_tech_militia",   "⇧U"),
            (MarshalAction.Demolish,     "icon_demolish",       "Del"),
            (MarshalAction.Stagecoach,   "icon_stagecoach",     "⇧C"),
            (MarshalAction.Telegram,     "icon_telegram",       "⇧T"),
            (MarshalAction.SelectArmy,   "icon_deputy",         "Z"),
            (MarshalAction.MarkAttack,   "mark_attack",         "X"),
            (MarshalAction.MarkDefend,   "mark_defend",         "N"),
            (MarshalAction.MarkRally,    "mark_rally",          "B"),
            (MarshalAction.Wanted,       "icon_wanted",         "⇧M"),
            // The marshal's abilities: the key label counts down the cooldown.
            (MarshalAction.SupplyCrate,  "icon_tech_cartridges", "⇧B"),
            (MarshalAction.Scout,        "icon_scout",           "⇧V"),
            (MarshalAction.ArmoredTrain, "icon_gatling",         "⇧Y"),
        };

        // The whole dock grouped by what it orders, one tab each.
        private static readonly (string Title, string Icon, MarshalAction[] Actions)[] Categories =
        {
            ("Buildings", "icon_house", new[]
            {
                MarshalAction.Camp, MarshalAction.House, MarshalAction.Saloon, MarshalAction.Cantina,
                MarshalAction.SheriffOffice, MarshalAction.DoctorOffice, MarshalAction.Telegraph,
                MarshalAction.Stables, MarshalAction.Market,
            }),
            ("Defences", "icon_tower", new[]
            {
                MarshalAction.Fence, MarshalAction.FenceGate, MarshalAction.StoneWall,
                MarshalAction.Tower, MarshalAction.BarbedWire,
            }),
            ("Hire", "icon_deputy", new[]
            {
                MarshalAction.Deputy, MarshalAction.Shotgunner, MarshalAction.Rifleman,
                MarshalAction.Cannon, MarshalAction.Gatling, MarshalAction.Doctor,
            }),
            ("Settlement", "icon_next_age", new[]
            {
                MarshalAction.NextAge, MarshalAction.Militia, MarshalAction.Armory,
                MarshalAction.Stagecoach, MarshalAction.Demolish,
            }),
            ("Orders", "mark_attack", new[]
            {
                MarshalAction.SelectArmy, MarshalAction.MarkAttack, MarshalAction.MarkDefend,
                MarshalAction.MarkRally,
            }),
            ("Abilities", "icon_scout", new[]
            {
                MarshalAction.Scout, MarshalAction.ArmoredTrain, MarshalAction.SupplyCrate,
                MarshalAction.Wanted, MarshalAction.Telegram,
            }),
        };
        /// <summary>
        /// Index into Categories of the open tab. It is static so ShowCategoryOf, TabOf and the
        /// test hooks can change it without an instance, and ResetStatics returns it to 0, the
        /// Buildings tab.
        /// </summary>
        private static int _tab;

        // The researches ordered by telegraph, with their icons.
        private static readonly (Tech T, string Icon)[] TechLayout =
        {
            (Tech.SteelTools,     "icon_tech_tools"),
            (Tech.MailOrderHomes,"icon_tech_homes"),
            (Tech.Cartridges,"icon_tech_cartridges"),
            (Tech.LeatherVests,     "icon_tech_vests"),
            (Tech.QuickLoaders,   "icon_tech_loaders"),
            (Tech.TownMilitia,   "icon_tech_militia"),
        };

        // The charter cards: three doctrines, one chosen for the match.
        private static readonly (Doctrine D, string Icon)[] DoctrineCards =
        {
            (Doctrine.Sheriff,  "icon_doctrine_sheriff"),
            (Doctrine.Baron,"icon_doctrine_baron"),
            (Doctrine.Desperado, "icon_doctrine_desperado"),
        };

        /// <summary>
        /// A dock button. It holds the action it sends, its icon name (reused for the building
        /// panel's hire icon) and the key text shown on it (reused in the tooltip title).
        /// </summary>
        private struct Slot
        {
            public MarshalAction Action;
            public string Icon;
            public string Key;
            public Button Button;
        }

        /// <summary>
        /// Adds each space-separated class name to the element and returns the same element, so
        /// creating and styling fit in one expression. Empty pieces from doubled spaces are
        /// skipped.
        /// </summary>
        private static T C<T>(T e, string cls) where T : VisualElement
        {
            foreach (string c in cls.Split(' '))
                if (c.Length > 0) e.AddToClassList(c);
            return e;
        }

        /// <summary>
        /// Loads an icon from Resources/UI/Icons. Callers treat null as a missing icon and either
        /// leave the background empty or try another name.
        /// </summary>
        private static Texture2D Icon(string name) => Resources.Load<Texture2D>("UI/Icons/" + name);

        /// <summary>
        /// Creates every element once and wires the click and hover callbacks. BuildConsole then
        /// moves parts of this layout into the console, so everything it reparents must already
        /// exist when it runs at the end.
        /// </summary>
        private void Build()
        {
            VisualElement docRoot = _doc.rootVisualElement;
            StyleSheet sheet = Resources.Load<StyleSheet>("UI/Hud");
            // A missing HUD sheet leaves the elements unstyled instead of failing.
            if (sheet != null) docRoot.styleSheets.Add(sheet);

            // The root and plain containers ignore picking, so clicks on empty HUD space reach the
            // game world. Only buttons, and plates that keep picking on, catch the pointer.
            _root = C(new VisualElement(), "hud-root");
            _root.pickingMode = PickingMode.Ignore;
            docRoot.Add(_root);

            VisualElement dock = C(new VisualElement(), "cmd-dock");
            dock.pickingMode = PickingMode.Ignore;
            _root.Add(dock);

            // The shared tooltip, with name, blocked-reason and cost lines that Update fills for
            // whichever element is hovered. It ignores picking so it never takes the hover away
            // from the button under it.
            _tip = C(new VisualElement(), "plate cmd-tip cmd-tip-side");
            _tipName = C(new Label(), "cmd-tip-name");
            _tipWhy = C(new Label(), "cmd-tip-why");
            _tipCost = C(new Label(), "cmd-tip-cost");
            _tip.Add(_tipName);
            _tip.Add(_tipWhy);
            _tip.Add(_tipCost);
            _tip.pickingMode = PickingMode.Ignore;
            _root.Add(_tip);

            // Production queue plate. RefreshQueue rebuilds its rows, which stack in a column.
            _queue = C(new VisualElement(), "plate cmd-queue");
            _queueIcons = C(new VisualElement(), "queue-icons");
            _queueIcons.style.flexDirection = FlexDirection.Column;
            _queue.Add(_queueIcons);
            _queueHint = C(new Label(), "hud-small queue-hint");
            _queue.Add(_queueHint);
            dock.Add(_queue);

            // Stance line for a unit selection; it stays hidden until Update finds a selected
            // stance.
            _stanceLabel = C(new Label(""), "plate hud-small cmd-stance");
            _stanceLabel.style.alignSelf = Align.Center;
            _stanceLabel.style.marginBottom = 4f;
            _stanceLabel.pickingMode = PickingMode.Ignore;
            _stanceLabel.style.display = DisplayStyle.None;
            dock.Add(_stanceLabel);

            // The building panel: title and state on the left, its own action and cancel on the right.
            _panel = C(new VisualElement(), "plate cmd-panel");
            // Panel for one own selected building: texts on the left, then a hire button for the
            // building's own action and a cancel button for its trainer slot.
            _panel.style.alignSelf = Align.Center;
            _panel.style.marginBottom = 4f;
            _panel.style.flexDirection = FlexDirection.Row;
            _panel.style.alignItems = Align.Center;
            VisualElement panelTexts = new VisualElement();
            panelTexts.pickingMode = PickingMode.Ignore;
            panelTexts.style.marginRight = 8f;
            _panelTitle = C(new Label(""), "cmd-tip-name");
            _panelInfo = C(new Label(""), "hud-small");
            _panelTitle.pickingMode = _panelInfo.pickingMode = PickingMode.Ignore;
            panelTexts.Add(_panelTitle);
            panelTexts.Add(_panelInfo);
            _panel.Add(panelTexts);
            // The hire button sends _panelAction through PanelHire. Its hover flag lets the
            // tooltip describe that action even though this button is not one of the dock slots.
            _panelHire = C(new Button(PanelHire), "cmd-btn");
            _panelHire.RegisterCallback<PointerEnterEvent>(_ => _panelHireHover = true);
            _panelHire.RegisterCallback<PointerLeaveEvent>(_ => _panelHireHover = false);
            _panelHireIcon = C(new VisualElement(), "cmd-icon");
            _panelHireIcon.pickingMode = PickingMode.Ignore;
            _panelHire.Add(_panelHireIcon);
            _panel.Add(_panelHire);
            // Sends RequestCancel for the selected building's trainer slot through PanelCancel.
            _panelCancel = C(new Button(PanelCancel), "cmd-btn");
            Label cancelMark = C(new Label("✕"), "cmd-tip-name");
            cancelMark.pickingMode = PickingMode.Ignore;
            _panelCancel.Add(cancelMark);
            _panel.Add(_panelCancel);

            // The market: one sell button per good.
            _marketRow = new VisualElement();
            _marketRow.style.flexDirection = FlexDirection.Column;
            _marketRow.style.marginTop = 4f;
            _marketRow.style.display = DisplayStyle.None;
            // One sell button per market good. The row stays hidden until RefreshPanel sees a
            // finished market.
            for (int i = 0; i < MarketRules.Goods.Length; i++)
            {
                MarketGood good = MarketRules.Goods[i];
                // Each button captures its own local copy of the good, so every closure sells the
                // good it was built for.
                Button sell = C(new Button(() => MyKing?.RequestSell(good)), "cmd-btn market-sell");
                sell.style.width = StyleKeyword.Auto;
                sell.style.height = StyleKeyword.Auto;
                sell.style.paddingLeft = sell.style.paddingRight = 8f;
                sell.style.paddingTop = sell.style.paddingBottom = 3f;
                sell.style.marginBottom = 2f;
                sell.style.justifyContent = Justify.FlexStart;
                Label text = C(new Label(""), "hud-small");
                text.pickingMode = PickingMode.Ignore;
                text.style.color = new Color(0.16f, 0.13f, 0.1f);
                text.style.unityFontStyleAndWeight = FontStyle.Bold;
                sell.Add(text);
                _marketRow.Add(sell);
                _sellButtons[i] = sell;
                _sellLabels[i] = text;
            }
            panelTexts.Add(_marketRow);
            // Hidden until RefreshPanel finds an own living building selected.
            _panel.style.display = DisplayStyle.None;
            dock.Add(_panel);

            // UnitPanel builds its own elements. Its root sits in the dock until BuildConsole has
            // it mount into the console bands.
            _units = new UnitPanel();
            dock.Add(_units.Root);

            // The charter overlay.
            _cards = C(new VisualElement(), "charter-overlay");
            _cards.pickingMode = PickingMode.Ignore;
            _cardsBox = C(new VisualElement(), "plate charter-box");
            _cards.Add(_cardsBox);
            _cardsTitle = C(new Label(""), "charter-title");
            _cardsTitle.pickingMode = PickingMode.Ignore;
            _cardsBox.Add(_cardsTitle);
            VisualElement cardRow = C(new VisualElement(), "charter-row");
            cardRow.pickingMode = PickingMode.Ignore;
            _cardsBox.Add(cardRow);
            // One card per doctrine. Its key label (1, 2 or 3) matches the overlay title's hint.
            for (int i = 0; i < DoctrineCards.Length; i++)
            {
                // idx is copied on each pass, so each click and hover callback refers to its own
                // card and not the final loop value.
                int idx = i;
                (Doctrine doctrine, string iconName) = DoctrineCards[i];
                // Clicking a card asks the local KingCommand to choose that doctrine; with no
                // local marshal the click does nothing.
                Button card = C(new Button(() => MyKing?.ChooseDoctrine(DoctrineCards[idx].D)), "charter-card");
                VisualElement icon = C(new VisualElement(), "charter-icon");
                Texture2D tex = Icon(iconName);
                if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
                icon.pickingMode = PickingMode.Ignore;
                card.Add(icon);
                Label name = C(new Label(Loc.T(DoctrineRules.NameOf(doctrine))), "charter-name");
                name.pickingMode = PickingMode.Ignore;
                card.Add(name);
                Label desc = C(new Label(Loc.T(DoctrineRules.DescriptionOf(doctrine))), "charter-desc");
                desc.pickingMode = PickingMode.Ignore;
                card.Add(desc);
                _cardNames[i] = name;
                _cardDescs[i] = desc;
                Label key = C(new Label((i + 1).ToString()), "cmd-key charter-key");
                key.pickingMode = PickingMode.Ignore;
                card.Add(key);
                // _cardHover records the card under the cursor. Leaving clears it only if it still
                // names this card.
                card.RegisterCallback<PointerEnterEvent>(_ => _cardHover = idx);
                card.RegisterCallback<PointerLeaveEvent>(_ => { if (_cardHover == idx) _cardHover = -1; });
                cardRow.Add(card);
            }
            // The charter overlay starts hidden; RefreshDoctrine shows it while the team has no
            // doctrine.
            _cards.style.display = DisplayStyle.None;
            _root.Add(_cards);

            // The research menu of the telegraph office.
            _research = C(new VisualElement(), "plate cmd-bar cmd-research");
            _research.style.flexDirection = FlexDirection.Row;
            _research.style.alignSelf = Align.Center;
            _research.style.marginBottom = 4f;
            _research.style.display = DisplayStyle.None;
            // Buttons and status marks per research, indexed like TechLayout, so ClickTech and the
            // hover index share one number.
            _techButtons = new Button[TechLayout.Length];
            _techMarks = new Label[TechLayout.Length];
            for (int i = 0; i < TechLayout.Length; i++)
            {
                int idx = i;
                (Tech tech, string iconName) = TechLayout[i];
                Button btn = C(new Button(() => ClickTech(idx)), "cmd-btn");
                VisualElement icon = C(new VisualElement(), "cmd-icon");
                Texture2D tex = Icon(iconName);
                if (tex != null)
                    icon.style.backgroundImage = new StyleBackground(tex);
                else
                {
                    // Without an icon, the button shows the first two letters of the localised
                    // research name. Substring(0, 2) needs a name of at least two characters.
                    Label initials = C(new Label(Loc.T(ResearchRules.NameOf(tech)).Substring(0, 2)), "cmd-key");
                    initials.pickingMode = PickingMode.Ignore;
                    icon.Add(initials);
                }
                icon.pickingMode = PickingMode.Ignore;
                btn.Add(icon);
                Label mark = C(new Label(""), "cmd-key");
                mark.pickingMode = PickingMode.Ignore;
                btn.Add(mark);
                btn.RegisterCallback<PointerEnterEvent>(_ => _techHover = idx);
                btn.RegisterCallback<PointerLeaveEvent>(_ => { if (_techHover == idx) _techHover = -1; });
                _research.Add(btn);
                _techButtons[i] = btn;
                _techMarks[i] = mark;
            }

            // The side plate: radar, tabs, the open tab's title and the button grids.
            _side = C(new VisualElement(), "plate cmd-side");
            _root.Add(_side);
            _radar = C(new VisualElement(), "cmd-radar");
            _radar.pickingMode = PickingMode.Ignore;
            _side.Add(_radar);
            _tabsRow = C(new VisualElement(), "cmd-tabs");
            _side.Add(_tabsRow);
            // One tab button per category. Clicking only sets _tab, and Update shows the matching
            // grid on its next run.
            _tabs = new Button[Categories.Length];
            for (int i = 0; i < Categories.Length; i++)
            {
                int ci = i;
                Button tab = C(new Button(() => _tab = ci), "cmd-btn cmd-tab");
                VisualElement icon = C(new VisualElement(), "cmd-icon");
                Texture2D tex = Icon(Categories[i].Icon);
                if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
                icon.pickingMode = PickingMode.Ignore;
                tab.Add(icon);
                tab.RegisterCallback<PointerEnterEvent>(_ => _tabHover = ci);
                tab.RegisterCallback<PointerLeaveEvent>(_ => { if (_tabHover == ci) _tabHover = -1; });
                _tabsRow.Add(tab);
                _tabs[i] = tab;
            }
            // Title of the open tab, rewritten on every Update from Categories[_tab].Title.
            _sideTitle = C(new Label(""), "cmd-tip-name cmd-side-title");
            _sideTitle.pickingMode = PickingMode.Ignore;
            _side.Add(_sideTitle);
            _gridHolder = new VisualElement();
            _side.Add(_gridHolder);
            // One grid per category, all held in _gridHolder; Update displays only the open tab's
            // grid.
            _grids = new VisualElement[Categories.Length];
            for (int i = 0; i < Categories.Length; i++)
            {
                _grids[i] = C(new VisualElement(), "cmd-grid");
                _gridHolder.Add(_grids[i]);
            }
            // The research bar joins the side plate here with centred, wrapping layout.
            // BuildConsole later moves it again, into the band beside the radar.
            _research.style.alignSelf = Align.Center;
            _research.style.marginTop = 6f;
            _research.style.flexWrap = Wrap.Wrap;
            _side.Add(_research);

            // One dock button per Layout row, each with an icon and a key label; a click sends
            // that row's action through Click.
            _slots = new Slot[Layout.Length];
            for (int i = 0; i < Layout.Length; i++)
            {
                (MarshalAction action, string iconName, string key) = Layout[i];
                int idx = i;
                Button btn = C(new Button(() => Click(idx)), "cmd-btn");
                VisualElement icon = C(new VisualElement(), "cmd-icon");
                Texture2D tex = Icon(iconName);
                if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
                icon.pickingMode = PickingMode.Ignore;
                btn.Add(icon);
                Label keyLabel = C(new Label(key), "cmd-key");
                keyLabel.pickingMode = PickingMode.Ignore;
                btn.Add(keyLabel);
                // The telegram button keeps its key label and button, so RefreshDoctrine can show
                // the cooldown on it and dim it.
                if (action == MarshalAction.Telegram)
                {
                    _telegramKey = keyLabel;
                    _telegramBtn = btn;
                }
                // Scout, ArmoredTrain and SupplyCrate join _chargeKeys, whose key labels
                // RefreshCharges turns into countdowns.
                if (action == MarshalAction.Scout || action == MarshalAction.ArmoredTrain
                    || action == MarshalAction.SupplyCrate)
                    _chargeKeys.Add((action, key, keyLabel, btn));
                btn.RegisterCallback<PointerEnterEvent>(_ => _hover = idx);
                btn.RegisterCallback<PointerLeaveEvent>(_ => { if (_hover == idx) _hover = -1; });
                _slots[i] = new Slot { Action = action, Icon = iconName, Key = key, Button = btn };
            }
            // each tab's grid takes its buttons in the category's order
            for (int c = 0; c < Categories.Length; c++)
                foreach (MarshalAction a in Categories[c].Actions)
                    for (int s = 0; s < _slots.Length; s++)
                        if (_slots[s].Action == a)
                        {
                            // Every Layout action sits in exactly one category, so each button
                            // lands in one grid. Within a grid the buttons follow the category's
                            // order, not Layout's.
                            _grids[c].Add(_slots[s].Button);
                            break;
                        }

            // Camera hint label, which BuildConsole hides.
            _camHint = C(new Label(), "hud-small cmd-cam");
            dock.Add(_camHint);
            // Must run after everything above exists, since it moves the panel, tabs, grids, radar
            // and research bar into new parents.
            BuildConsole();
            // The whole dock starts hidden; Update shows it once a local marshal and a running
            // match are present.
            _root.style.display = DisplayStyle.None;
        }

        // Moves the dock's parts into the console plates round the radar.
        private void BuildConsole()
        {
            // The console styles are added on top of the HUD sheet; a missing sheet only leaves
            // these elements without its rules.
            StyleSheet sheet = Resources.Load<StyleSheet>("UI/MarshalConsole");
            if (sheet != null) _doc.rootVisualElement.styleSheets.Add(sheet);

            // The console plate spans the width and holds the left and right bands.
            _console = C(new VisualElement(), "plate mc-console");
            _root.Add(_console);
            _conLeft = C(new VisualElement(), "mc-left");
            _conLeft.pickingMode = PickingMode.Ignore;
            _conRight = C(new VisualElement(), "mc-right");
            _conRight.pickingMode = PickingMode.Ignore;
            _console.Add(_conLeft);
            _console.Add(_conRight);

            // The card shows the marshal by default and an inspected player when there is one.
            _marshalCard = C(new VisualElement(), "unit-card mc-marshal");
            VisualElement cardLeft = C(new VisualElement(), "unit-card-left");
            _marshalIcon = C(new VisualElement(), "unit-card-icon");
            Texture2D icon = Icon("icon_sheriff");
            if (icon != null) _marshalIcon.style.backgroundImage = new StyleBackground(icon);
            cardLeft.Add(_marshalIcon);
            _marshalCard.Add(cardLeft);
            VisualElement texts = C(new VisualElement(), "unit-card-texts");
            _marshalName = C(new Label(""), "unit-card-name");
            _marshalLine = C(new Label(""), "unit-card-line");
            _marshalNote = C(new Label(""), "unit-card-note");
            texts.Add(_marshalName);
            texts.Add(_marshalLine);
            texts.Add(_marshalNote);
            _marshalCard.Add(texts);
            // Query walks the card and all of its descendants, so none of them catches the
            // pointer.
            foreach (VisualElement e in _marshalCard.Query<VisualElement>().ToList())
                e.pickingMode = PickingMode.Ignore;
            _conLeft.Add(_marshalCard);
            // Adding the panel here takes it out of the dock, since an element has one parent. The
            // centring and margin set for the dock are reset for the console.
            _conLeft.Add(_panel);
            _panel.style.alignSelf = Align.FlexStart;
            _panel.style.marginBottom = 0f;
            // UnitPanel places its parts in the two bands. The tabs, tab title and grids then
            // follow it in the right band.
            _units.MountConsole(_conLeft, _conRight);
            _conRight.Add(_tabsRow);
            _conRight.Add(_sideTitle);
            _conRight.Add(_gridHolder);

            _mapFrame = C(new VisualElement(), "plate mc-map");
            _mapFrame.pickingMode = PickingMode.Ignore;
            _root.Add(_mapFrame);
            // The radar moves from the side plate into its own framed plate; RadarRect reads this
            // element's bounds.
            _mapFrame.Add(_radar);

            _extra = C(new VisualElement(), "mc-extra");
            _extra.pickingMode = PickingMode.Ignore;
            _root.Add(_extra);
            // The research bar leaves the side plate for this band. Update counts the band in
            // pointer tests only while it has width.
            _extra.Add(_research);

            // The side plate no longer holds any of its useful parts and stays hidden, as does the
            // camera hint.
            _side.style.display = DisplayStyle.None;
            _camHint.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Fills the left console band. It must run after _units.Refresh and RefreshPanel in the
        /// same Update, because it reads the unit selection and the panel's display.
        /// </summary>
        private void RefreshConsole(KingCommand king, MatchState ms, Team team)
        {
            // With any units selected, the tabs, tab title and grids hide and the unit panel takes
            // their place.
            bool anyUnit = _units.AnySelected;
            var mark = anyUnit ? DisplayStyle.None : DisplayStyle.Flex;
            _tabsRow.style.display = mark;
            _sideTitle.style.display = mark;
            _gridHolder.style.display = mark;

            // RefreshPanel sets this display earlier in Update; here it decides whether the
            // building panel covers the card.
            bool panelOpen = _panel.resolvedStyle.display == DisplayStyle.Flex;     // building selected
            PlayerAvatar inspected = king.InspectedPlayer;
            // a unit selection or an open building panel replaces the marshal card
            _marshalCard.style.display = anyUnit || panelOpen ? DisplayStyle.None : DisplayStyle.Flex;
            // Nothing more is written while the card is hidden.
            if (anyUnit || panelOpen) return;
            // An inspected player replaces the marshal's own stats on the card.
            if (inspected != null) { ShowPlayerCard(inspected, team); return; }

            ShowMarshalIcon();
            KingdomStats ks = ms.Stats(team);
            Era era = ms.EraOf(team);
            // Upkeep loss in whole percent. If Upkeep.Mul returns 0.85 for the population in use,
            // waste is round(15.0) = 15 and the note ends with "(upkeep −15 % $ and food)". A
            // multiplier of 1 gives 0, and no upkeep note is added.
            int waste = Mathf.RoundToInt((1f - Upkeep.Mul(ks.PopUsed)) * 100f);
            _marshalName.text = (Loc.T("Marshal") + "  ·  " + Loc.TeamName(team)).ToUpperInvariant();
            _marshalLine.text = Loc.T(AgeRules.AgeName(era)) + "  ·  " + Loc.F("Population {0}/{1}", ks.PopUsed, MarshalHud.CapOf(ks));
            _marshalNote.text = Loc.F("Deputies: {0}   Doctors: {1}", ks.Guards, ks.Healers)
                + (waste > 0 ? "  ·  " + Loc.F("(upkeep −{0} % $ and food)", waste) : "");
        }

        // Swap the portrait only when it changed.
        private void SetCardIcon(string name, string fallback)
        {
            if (_cardIconName == name) return;
            _cardIconName = name;
            // The name is stored before the texture loads, so a missing texture is not retried
            // every frame. The fallback loads only when the first name is missing, and with both
            // missing the background is cleared.
            Texture2D icon = Icon(name) ?? Icon(fallback);
            _marshalIcon.style.backgroundImage = icon != null
                ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
        }
        private void ShowMarshalIcon() => SetCardIcon("icon_sheriff", "icon_sheriff");
        // the card of an inspected player: a marshal or a gunslinger, friend or foe
        private void ShowPlayerCard(PlayerAvatar p, Team team)
        {
            // A gunslinger's portrait falls back to the deputy icon when its own texture is
            // missing.
            bool marshal = p.Role == Role.Marshal;
            SetCardIcon(marshal ? "icon_sheriff" : "karta_pistolnik", "icon_deputy");

            Unit pu = p.Unit;
            _marshalName.text = "★ " + p.DisplayName.ToUpperInvariant();
            // Example: a gunslinger at 80 of 100 health reads "Player – Gunslinger · " followed by
            // the team name and "· health 80/100".
            _marshalLine.text = Loc.F(MsgPlayerLine, Loc.T(marshal ? "Marshal" : "Gunslinger"), Loc.TeamName(p.Team), pu.Health, pu.MaxHealth);
            // Only a gunslinger on the local team gets the orders hint: it is added when the
            // player shares the team and is not a marshal.
            _marshalNote.text = Loc.F(MsgPlayerScore, p.Kills, p.Deaths)
                + (p.Team == team && !marshal ? "\n" + Loc.T(MsgPlayerOrders) : "");
        }

        /// <summary>
        /// The local player's KingCommand, or null with no local player or no such component. Every
        /// click handler calls through it with ?., so clicks do nothing without one.
        /// </summary>
        private static KingCommand MyKing => PlayerAvatar.Local != null ? PlayerAvatar.Local.GetComponent<KingCommand>() : null;

        /// <summary>
        /// Click uses the slot index captured in Build; ClickTech uses the TechLayout index.
        /// </summary>
        private void Click(int idx) => MyKing?.DoAction(_slots[idx].Action);
        private void ClickTech(int idx) => MyKing?.RequestOrderTech(TechLayout[idx].T);

        // marshal abilities show their recharge on the button: the key label counts down
        // and the button dims while cooling.
        private readonly List<(MarshalAction A, string Key, Label Mark, Button Button)> _chargeKeys = new List<(MarshalAction, string, Label, Button)>();

        // Cooldowns of the marshal's abilities and the supply crate, on their key labels.
        private void RefreshCharges(KingCommand king, MatchState ms, Team team)
        {
            Era era = king.CurrentEra;
            foreach (var c in _chargeKeys)
            {
                // The crate reads its own cooldown. Scout and ArmoredTrain read their ability
                // cooldown through AbilityOf.
                int left = c.A == MarshalAction.SupplyCrate ? ms.CrateLeft(team) : ms.AbilityLeft(team, AbilityOf(c.A));
                // Abilities are locked below the era AbilityRules gives them; the crate has no era
                // lock.
                bool locked = c.A != MarshalAction.SupplyCrate && era < AbilityRules.EraOf(AbilityOf(c.A));
                // Countdown text: 125 s left shows as "2:05", 45 s as "45 s", and 0 or less
                // restores the key label, such as "⇧V".
                c.Mark.text = left > 0
                    ? (left >= 60 ? (left / 60) + ":" + (left % 60).ToString("00") : left + " s")
                    : c.Key;
                // Dimmed to 0.55 while cooling down or locked. The button stays clickable, and
                // BlockedReason explains the refusal in the tooltip.
                c.Button.style.opacity = left > 0 || locked ? 0.55f : 1f;
            }
        }

        // The charter cards stay up until a doctrine is chosen; the telegram key shows its cooldown.
        private void RefreshDoctrine(KingCommand king, MatchState ms, Team team)
        {
            // The overlay shows while the marshal has no doctrine. Once a doctrine is chosen, the
            // card hover is cleared so no stale hover remains.
            bool open = !king.HasDoctrine;
            _cards.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open)
            {
                _cardsTitle.text = Loc.T("Choose your charter (1 / 2 / 3)");
                for (int i = 0; i < DoctrineCards.Length; i++)
                {
                    _cardNames[i].text = Loc.T(DoctrineRules.NameOf(DoctrineCards[i].D));
                    _cardDescs[i].text = Loc.T(DoctrineRules.DescriptionOf(DoctrineCards[i].D));
                }
            }
            else _cardHover = -1;

            // _telegramKey is set in Build only if Layout holds a Telegram entry.
            if (_telegramKey == null) return;
            int telegramLeft = ms.TelegramLeft(team);
            bool telegramReady = king.HasDoctrine && telegramLeft <= 0;
            // Before a charter is chosen, the plain key shows; when ready, "⇧T !"; otherwise
            // minutes and seconds. So 95 s left reads "1:35", and 45 s reads "0:45".
            _telegramKey.text = !king.HasDoctrine ? "⇧T" : telegramReady ? "⇧T !"
                : (telegramLeft / 60) + ":" + (telegramLeft % 60).ToString("00");
            _telegramBtn.style.opacity = telegramReady ? 1f : 0.55f;
        }

        // The team's build price (flat fallback while the match still loads).
        private static Cost CostFor(BuildingType t)
        {
            // Uses the team price from MatchState when both the match and the local player exist,
            // and the flat Balance price otherwise.
            MatchState ms = MatchState.Instance;
            PlayerAvatar p = PlayerAvatar.Local;
            return ms != null && p != null ? ms.BuildCostFor(p.Team, t) : Balance.CostOf(t);
        }

        // The building panel: the selected own building with its own action.
        private void PanelHire()
        {
            // Does nothing for a building with no action of its own.
            if (_panelAction != null) MyKing?.DoAction(_panelAction.Value);
        }

        private void PanelCancel()
        {
            if (_panelSlot != null) MyKing?.RequestCancel(_panelSlot.Value);
        }

        /// <summary>
        /// The one action the building panel offers per building type: the unit the building trains
        /// or, for the telegraph, its own action. Every other type gets no hire button.
        /// </summary>
        private static MarshalAction? PanelActionOf(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.Saloon: return MarshalAction.Deputy;
                case BuildingType.Cantina: return MarshalAction.Shotgunner;
                case BuildingType.SheriffOffice: return MarshalAction.Rifleman;
                case BuildingType.DoctorOffice: return MarshalAction.Doctor;
                case BuildingType.Telegraph: return MarshalAction.Telegraph;
                default: return null;
            }
        }

        private VisualElement _panel;
        private VisualElement _panelHireIcon;
        private Label _panelTitle;
        private Label _panelInfo;
        private Button _panelHire;
        private bool _panelHireHover;
        private Button _panelCancel;
        private VisualElement _marketRow;
        /// <summary>
        /// _panelAction and _panelSlot describe the selected building. They are null when no
        /// building is selected or it has no action or slot. _panelSig records the id and type they
        /// were computed for.
        /// </summary>
        private MarshalAction? _panelAction;
        private TrainerSlot? _panelSlot;
        private string _panelSig = "";

        /// <summary>
        /// Shows the panel only for an own, living, selected building. Its icon and buttons are
        /// rebuilt when the selection changes, and its texts on every frame.
        /// </summary>
        private void RefreshPanel(KingCommand king, MatchState ms, Team team)
        {
            Unit inspected = king.SelectedBuilding;     // the inspected building, own or not
            // A selected building of another team, or a dead one, counts as no building.
            Structure b = inspected != null && inspected.Alive && inspected.Team == team
                ? inspected.GetComponent<Structure>() : null;
            _panel.style.display = b != null ? DisplayStyle.Flex : DisplayStyle.None;
            // Clearing the action and slot stops PanelHire, PanelCancel and the hire tooltip from
            // acting on a building that is no longer shown.
            if (b == null) { _panelAction = null; _panelSlot = null; return; }

            BuildingType type = b.Type;
            // A signature of object id and type, such as "412:Saloon". Only a new signature
            // reloads the hire icon and the button visibility.
            string sig = inspected.ObjectId + ":" + type;
            if (sig != _panelSig)
            {
                _panelSig = sig;
                _panelAction = PanelActionOf(type);
                _panelSlot = ProductionRules.SlotOf(type);
                Texture2D icon = null;
                if (_panelAction != null)
                    foreach (var slot in _slots)
                        if (slot.Action == _panelAction.Value) { icon = Icon(slot.Icon); break; }
                // The hire icon is the icon of the dock slot with the same action. When there is
                // no matching slot or texture, the icon is cleared.
                _panelHireIcon.style.backgroundImage = icon != null
                    ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
                _panelHire.style.display = _panelAction != null ? DisplayStyle.Flex : DisplayStyle.None;
                _panelCancel.style.display = _panelSlot != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // Title with current and maximum health appended, such as "Saloon  300/400" after
            // localisation.
            _panelTitle.text = Loc.T(KingCommand.NameOf(type)) + "  " + inspected.Health + "/" + inspected.MaxHealth;
            var sb = new StringBuilder();
            Construction con = inspected.GetComponent<Construction>();
            if (con != null && !con.Finished)
                sb.Append(Loc.F("Under construction: {0} %", Mathf.RoundToInt(con.Progress * 100f)));
            else if (_panelSlot != null)
            {
                // the trainer slot this building drives
                KingdomStats k = ms.Stats(team);
                // Example: two units queued with the first one 40 % done reads "In training: 2 ·
                // 40 %".
                int count = k.SlotCount(_panelSlot.Value);
                sb.Append(count > 0 ? Loc.F("In training: {0} · {1} %", count, Mathf.RoundToInt(k.SlotProgress(_panelSlot.Value) * 100f))
                    : Loc.T("Nothing in training"));
                // This line explains the default rally point, and shows only while the building
                // has no rally point of its own.
                if (!king.HasOwnRally(_panelSlot.Value)) sb.Append("\n").Append(Loc.T("Rally point: in front of the marshal's desk"));
                sb.Append("\n").Append(Loc.T("RMB on the map: rally point for this building"));
            }
            // The market sells its goods at a price that slides.
            bool market = type == BuildingType.Market
                && (con == null || con.Finished);
            // The sell buttons appear only for a market that is finished, or that has no
            // Construction component at all.
            _marketRow.style.display = market ? DisplayStyle.Flex : DisplayStyle.None;
            if (market)
            {
                if (sb.Length > 0) sb.Append("\n");
                sb.Append(Loc.T("Each sale lowers the price, it climbs back with time"));
                // One treasury snapshot serves the sale check for every good.
                Treasury purse = ms.TreasurySnapshot(team);
                for (int i = 0; i < MarketRules.Goods.Length; i++)
                {
                    MarketGood g = MarketRules.Goods[i];
                    float price = ms.MarketPrice(team, g);
                    // Example: a price multiplier of 0.8 ends the label with "(80 %)". The dollar
                    // figure comes from MarketRules.Dollars for that good and price.
                    _sellLabels[i].text = Loc.F("{0} → ${1}", Loc.T(MarketRules.LotName(g)),
                        MarketRules.Dollars(g, price)) + "  (" + Mathf.RoundToInt(price * 100f) + " %)";
                    // colour by class rather than disabling the button
                    _sellButtons[i].EnableInClassList("blocked",
                        MarketRules.Check(true, purse, g, ms.Winner != Team.None) != SaleVerdict.Ok);
                }
            }
            // Construction, training and market lines are joined by line breaks; an empty builder
            // leaves the info label blank.
            _panelInfo.text = sb.ToString();
            // dim, do not disable
            _panelHire.EnableInClassList("blocked",
                _panelAction != null && BlockedReason(_panelAction.Value, king) != null);
        }

        // Research name, description, price and delivery time.
        private static void DescribeTech(Tech t, out string name, out string cost)
        {
            // The name alone goes in the tooltip title. The description, the cost and the whole
            // seconds of delivery make up the cost text.
            name = Loc.T(ResearchRules.NameOf(t));
            cost = Loc.T(ResearchRules.DescriptionOf(t)) + "\n"
                 + GameHud.CostText(ResearchRules.CostOf(t)) + "  ·  "
                 + Loc.F("by train in {0} s", (int)ResearchRules.DeliverySeconds(t));
        }

        // Why a research order would be refused, with the missing amount resolved.
        private static string TechBlockedReason(Tech t)
        {
            // Without a local player or a match, no reason is given, so nothing is marked blocked.
            PlayerAvatar p = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            if (p == null || ms == null) return null;
            Team team = p.Team;
            // Passes the era, whether a telegraph office stands, the known and ordered tech masks,
            // and the treasury. These are the same masks RefreshResearch reads for its marks.
            ResearchVerdict check = ResearchRules.Check(t, ms.EraOf(team),
                Structure.Count(team, BuildingType.Telegraph) > 0,
                ms.TechMask(team), ms.TechsOnTheWay(team), ms.TreasurySnapshot(team));
            switch (check.Reason)
            {
                case ResearchBlock.Ok:                 return null;
                case ResearchBlock.NoResources:        return Loc.F("Not enough resources – missing {0}", GameHud.CostText(check.Missing));
                case ResearchBlock.NeedsEra:          return NeedsAge(check.Era);
                case ResearchBlock.Busy:            return Loc.F("The train is full – wait for the crates on the way ({0})", 2);
                // Any other reason is looked up through its message key and given no arguments.
                default:                                 return Loc.T(ResearchRules.MessageKey(check));
            }
        }

        private VisualElement _research;
        private Button[] _techButtons;
        private Label[] _techMarks;      // check mark or "on the way" per research
        /// <summary>
        /// Set by ToggleResearchMenu and TestHoverTech, and reset whenever the menu cannot show.
        /// </summary>
        private bool _researchOpen;

        private void RefreshResearch(MatchState ms, Team team)
        {
            // The menu shows only while it is open and the team has a telegraph office. Losing the
            // office closes the menu and drops the research hover.
            bool visible = _researchOpen && Structure.Count(team, BuildingType.Telegraph) > 0;
            if (!visible)
            {
                _researchOpen = false;
                _techHover = -1;
            }
            _research.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible) return;

            // known vs on the way vs still to order
            byte mask = ms.TechMask(team);
            // Each research is either known, on the way, or still to order.
            byte onTheWay = ms.TechsOnTheWay(team);
            for (int i = 0; i < TechLayout.Length; i++)
            {
                Tech t = TechLayout[i].T;
                bool known = ResearchRules.Has(mask, t);
                bool ordered = ResearchRules.Has(onTheWay, t);
                // Known research shows ✓ and dims to 0.45; ordered research shows …; the rest show
                // nothing.
                _techMarks[i].text = known ? "✓" : ordered ? "…" : "";
                _techButtons[i].style.opacity = known ? 0.45f : 1f;     // dim, do not disable
                // Known research never gets the blocked class. Any other research gets it when
                // TechBlockedReason gives a reason.
                _techButtons[i].EnableInClassList("blocked", !known && TechBlockedReason(t) != null);
            }
        }

        // Name and description with costs for the current age.
        private static void Describe(MarshalAction a, KingCommand king, out string name, out string cost)
        {
            // Fence and tower names follow the current era, and building prices come from the team
            // through CostFor.
            Era era = king.CurrentEra;
            cost = "";
            switch (a)
            {
                case MarshalAction.Fence:
                {
                    // The fence button builds the era's wall type, so both its name and its price
                    // change with the era.
                    BuildingType t = EraRules.WallFor(era);
                    name = Loc.T(KingCommand.NameOf(t)); cost = GameHud.CostText(CostFor(t));
                    break;
                }
                case MarshalAction.Tower:
                {
                    // With no tower in this era, the wooden tower is named and priced here;
                    // BlockedReason still reports the age it needs.
                    BuildingType t = EraRules.TowerFor(era) ?? BuildingType.WoodTower;
                    name = Loc.T(KingCommand.NameOf(t)); cost = GameHud.CostText(CostFor(t));
                    break;
                }
                case MarshalAction.Camp:
                    name = Loc.T("Forward camp (caravan)");
                    PlayerAvatar cp = PlayerAvatar.Local;
                    // Three cases. A caravan already on the map turns the tip into driving
                    // instructions. Three outposts mean the limit is reached. Otherwise the price
                    // and setup rules are shown.
                    if (cp != null && Caravan.Of(cp.Team) != null)
                        // the caravan is already out
                        cost = Loc.T("Click: select the caravan – RMB drives it, C sets up camp where it stands");
                    else if (cp != null && Outpost.CountFor(cp.Team) >= 3)
                        cost = Loc.F("At most {0} forward camps", 3);
                    else
                        cost = GameHud.CostText(OutpostRules.BuildCost) + "  ·  "
                          + Loc.F("trains at the camp core ({0} s), then drive it out and press C – at least {1} m from home",
                              20, 45);
                    break;
                // Units share Recruit, which adds a place count only for units that take more than
                // one place.
                case MarshalAction.Deputy:     Recruit(RecruitKind.Pistolero,     out name, out cost); break;
                case MarshalAction.Shotgunner: Recruit(RecruitKind.ShotgunMexican, out name, out cost); break;
                case MarshalAction.Rifleman:   Recruit(RecruitKind.RifleDeputy,   out name, out cost); break;
                case MarshalAction.Cannon:     DescribeCannon(out name, out cost); break;
                case MarshalAction.Gatling:    DescribeGatling(out name, out cost); break;
                case MarshalAction.Doctor:     Recruit(RecruitKind.Doctor,     out name, out cost); break;
                // the town buildings
                case MarshalAction.House:
                case MarshalAction.Saloon:
                case MarshalAction.Cantina:
                case MarshalAction.SheriffOffice:
                case MarshalAction.DoctorOffice:
                case MarshalAction.Stables:
                case MarshalAction.Market:
                {
                    // Town buildings show their team price plus a one-line hint from BuildingHint.
                    BuildingType t = KingCommand.BuildingOf(a);
                    name = Loc.T(KingCommand.NameOf(t)); cost = GameHud.CostText(CostFor(t)) + "  ·  " + Loc.T(BuildingHint(t));
                    break;
                }
                case MarshalAction.Telegraph:
                    // once built, the telegraph office orders the research
                    name = Loc.T(KingCommand.NameOf(BuildingType.Telegraph));
                    PlayerAvatar tp = PlayerAvatar.Local;
                    // Once an office stands, the text describes ordering instead of building. The
                    // telegraph price shown before that is the flat Balance one, not the team
                    // price.
                    if (tp != null && Structure.Count(tp.Team, BuildingType.Telegraph) > 0)
                        cost = Loc.T("Order goods from the East – the train brings them");
                    else
                        cost = GameHud.CostText(Balance.CostOf(BuildingType.Telegraph)) + "  ·  "
                           + Loc.T("orders research from the East");
                    break;
                case MarshalAction.Demolish:
                    name = Loc.T("Demolish"); cost = Loc.T("Select your building, then Del – half the cost back");
                    break;
                case MarshalAction.Armory:
                    name = Loc.T("Armory"); cost = king.NextArmoryText(); break;
                case MarshalAction.Militia:
                    // Militia is a telegraph research, so it reuses DescribeTech and adds a build
                    // hint while the team has no office.
                    DescribeTech(Tech.TownMilitia, out name, out cost);
                    if (PlayerAvatar.Local != null
                        && Structure.Count(PlayerAvatar.Local.Team, BuildingType.Telegraph) == 0)
                        cost += "\n" + Loc.T("ordered by telegraph – build the Telegraph office first");
                    break;
                case MarshalAction.NextAge:
                {
                    // The name is the next age with its era name, or the final-stage text. Below
                    // the final era the price and requirement follow, plus a ready line when
                    // AgeCheck passes.
                    name = EraRules.IsFinal(era) ? Loc.T("Final stage reached") : Loc.T(AgeRules.AgeName(EraRules.Next(era))) + " – " + Loc.T(GameHud.EraName(EraRules.Next(era)));
                    if (!EraRules.IsFinal(era))
                    {
                        cost = GameHud.CostText(EraRules.UpgradeCost(era)) + "  ·  " + Loc.T(AgeRules.NeedsKey(era));
                        MatchState ms = MatchState.Instance;
                        PlayerAvatar player = PlayerAvatar.Local;
                        if (ms != null && player != null && ms.AgeCheck(player.Team) == AgeBlock.Ok)
                            cost += "\n" + Loc.T("Ready – click to advance");
                    }
                    break;
                }
                case MarshalAction.Gate:
                {
                    // The Camp era has no gate. Otherwise the text shows the gate's state, or the
                    // rebuild price if the gate is gone.
                    Gate main = Gate.ForTeam(PlayerAvatar.Local.Team);
                    name = era == Era.Camp ? Loc.T("Gate: none (wagon camp)")
                        : main == null ? Loc.T("Gate: destroyed") : main.Closed ? Loc.T("Open the gate") : Loc.T("Close the gate");
                    if (main == null && era != Era.Camp)
                        cost = Loc.F("G rebuild ({0})", GameHud.CostText(EraRules.GateRebuildCost(era)));
                    break;
                }
                case MarshalAction.MarkAttack:
                    name = Loc.T("Attack mark"); cost = Loc.T("Click on the map to place the mark"); break;
                case MarshalAction.MarkDefend:
                    name = Loc.T("Defend mark"); cost = Loc.T("Click on the map to place the mark"); break;
                case MarshalAction.MarkRally:
                    name = Loc.T("Rally mark"); cost = Loc.T("Click on the map to place the mark"); break;
                case MarshalAction.SelectArmy:
                    name = Loc.T("Whole army");
                    cost = Loc.T("Selects every gunman, field gun and Gatling (Shift adds)");
                    break;
                case MarshalAction.FenceGate:
                    name = Loc.T(KingCommand.NameOf(BuildingType.WallGate));
                    cost = GameHud.CostText(CostFor(BuildingType.WallGate)) + "  ·  "
                        + Loc.T("your people pass, enemies have to break it; put it on a fence piece to replace it");
                    break;
                case MarshalAction.StoneWall:
                    name = Loc.T(KingCommand.NameOf(BuildingType.StoneWall));
                    cost = GameHud.CostText(CostFor(BuildingType.StoneWall)) + "  ·  "
                        + Loc.T("a stone wall of the fort – drag for a line");
                    break;
                case MarshalAction.BarbedWire:
                    name = Loc.T("Barbed wire");
                    cost = GameHud.CostText(CostFor(BuildingType.BarbedWire)) + "  ·  "
                        + Loc.T("enemies crossing it: half speed, 2 HP a second");
                    break;
                case MarshalAction.Telegram:
                {
                    MatchState ms = MatchState.Instance;
                    PlayerAvatar p = PlayerAvatar.Local;
                    // With no doctrine yet, or no match or local player, the tip gives the charter
                    // prompt instead of a telegram.
                    Doctrine d = ms != null && p != null ? ms.DoctrineOf(p.Team) : Doctrine.None;
                    if (d == Doctrine.None)
                    {
                        name = Loc.T("Telegram");
                        cost = Loc.T("Choose your charter (1 / 2 / 3)");
                        break;
                    }
                    Telegram note = DoctrineRules.TelegramOf(d);
                    name = Loc.T(DoctrineRules.NameOf(note));
                    // The ready line appears only once the cooldown has run out; the doctrine's
                    // name and description follow either way.
                    int left = ms.TelegramLeft(p.Team);
                    cost = (left > 0 ? "" : Loc.T("Ready – click to wire it") + "\n")
                         + Loc.T(DoctrineRules.NameOf(d)) + ": " + Loc.T(DoctrineRules.DescriptionOf(d));
                    break;
                }
                case MarshalAction.Stagecoach:
                    name = Loc.T("Stagecoach");
                    cost = GameHud.CostText(Stagecoach.SendCost) + "  ·  "
                        + Loc.F("sells at the station: +{0} $ (×1.5 when we hold it) – can be robbed", 140)
                        + "\n" + Loc.T("two guards ride on it – a shotgunner and a rifle deputy");
                    break;
                case MarshalAction.Wanted:
                    name = Loc.T("Wanted poster");
                    cost = Loc.F("${0} enemy · ${1} gunslinger · ${2} building · ${3} marshal (once)",
                            WantedRules.PriceOf(WantedTarget.Npc), WantedRules.PriceOf(WantedTarget.Gunslinger),
                            WantedRules.PriceOf(WantedTarget.Building), WantedRules.PriceOf(WantedTarget.Marshal))
                        + "\n" + Loc.T("Your gunslingers see the target; whoever brings it down collects");
                    break;
                case MarshalAction.Scout:
                case MarshalAction.ArmoredTrain:
                {
                    // Scout and ArmoredTrain share one description built from AbilityRules: name,
                    // cost, whole-second cooldown and description.
                    MarshalAbility ability = AbilityOf(a);
                    name = Loc.T(AbilityRules.Name(ability));
                    string cooldown = Loc.F("recharges {0} s after use", (int)AbilityRules.CooldownOf(ability));
                    cost = GameHud.CostText(AbilityRules.CostOf(ability)) + "  ·  " + cooldown + "\n" + Loc.T(AbilityRules.Description(ability));
                    break;
                }
                case MarshalAction.SupplyCrate:
                {
                    name = Loc.T("Supply crate");
                    MatchState ms = MatchState.Instance;
                    PlayerAvatar p = PlayerAvatar.Local;
                    // Open requests are counted only when a match and a local player exist. With
                    // any requests open, the tip tells Enter to answer the oldest.
                    int open = ms != null && p != null ? ms.RequestsOpen(p.Team) : 0;
                    cost = GameHud.CostText(CrateRules.Cost) + "  ·  "
                        + Loc.F("{0} rounds for the gunslingers who stand at it", 150)
                        + "\n" + (open > 0
                            ? Loc.F("Requests for ammo: {0} – Enter sends a crate to the oldest", open)
                            : Loc.T("Gunslingers ask with T; Enter answers the oldest request"));
                    break;
                }
                // Any other action is named by its enum text and has no cost line.
                default: name = a.ToString(); break;
            }
        }

        /// <summary>
        /// Shows the reason line only when there is a reason; null hides it.
        /// </summary>
        private void ShowWhy(string why)
        {
            _tipWhy.text = why ?? "";
            _tipWhy.style.display = why != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Why a button would do nothing, so the tooltip can say it instead of failing silently.
        private static string BlockedReason(MarshalAction a, KingCommand king)
        {
            PlayerAvatar p = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            // Without a local player, a match or a king, nothing is reported as blocked.
            if (p == null || ms == null || king == null) return null;
            Team team = p.Team;
            Era era = ms.EraOf(team);
            // One treasury snapshot serves every affordability check in this call.
            Treasury purse = ms.TreasurySnapshot(team);
            switch (a)
            {
                case MarshalAction.Fence:
                    return Afford(CostFor(EraRules.WallFor(era)), purse);
                case MarshalAction.Tower:
                    BuildingType? tower = EraRules.TowerFor(era);
                    // With no tower type in this era, the reason names the Wood era as the one
                    // needed.
                    return tower.HasValue ? Afford(CostFor(tower.Value), purse) : NeedsAge(Era.Wood);
                case MarshalAction.BarbedWire:
                case MarshalAction.StoneWall:
                    return BuildingBlock(a == MarshalAction.BarbedWire ? BuildingType.BarbedWire : BuildingType.StoneWall, era, purse);
                case MarshalAction.Militia:
                    // Militia that is already owned reports as blocked with its own text;
                    // otherwise the research check decides.
                    return ResearchRules.Has(ms.TechMask(team), Tech.TownMilitia)
                        ? Loc.T("The town militia is already yours")
                        : TechBlockedReason(Tech.TownMilitia);
                case MarshalAction.FenceGate:
                    return BuildingBlock(BuildingType.WallGate, era, purse);
                case MarshalAction.House:
                case MarshalAction.Saloon:
                case MarshalAction.Cantina:
                case MarshalAction.SheriffOffice:
                case MarshalAction.DoctorOffice:
                case MarshalAction.Stables:
                case MarshalAction.Market:
                    return BuildingBlock(KingCommand.BuildingOf(a), era, purse);
                case MarshalAction.Telegraph:
                    return Structure.Count(team, BuildingType.Telegraph) > 0
                        ? null : BuildingBlock(BuildingType.Telegraph, era, purse);
                case MarshalAction.Camp:
                    if (Caravan.Of(team) != null) return null;      // it is already ours to find
                    // Only the outpost count can trip the limit here. Any other outcome falls
                    // through to the affordability check, which is null when the purse covers the
                    // caravan.
                    return OutpostRules.CanOrderCaravan(Outpost.CountFor(team), 0, 0, purse)
                         == OutpostPlacement.LimitReached
                        ? Loc.F("At most {0} forward camps", 3)
                        : Afford(OutpostRules.BuildCost, purse);
                case MarshalAction.Deputy: return HireBlockText(RecruitKind.Pistolero);
                case MarshalAction.Shotgunner: return HireBlockText(RecruitKind.ShotgunMexican);
                case MarshalAction.Rifleman: return HireBlockText(RecruitKind.RifleDeputy);
                case MarshalAction.Doctor: return HireBlockText(RecruitKind.Doctor);
                case MarshalAction.Cannon:
                case MarshalAction.Gatling:
                {
                    bool gatling = a == MarshalAction.Gatling;
                    KingdomStats ks = ms.Stats(team);
                    // The Gatling and the field gun share one order check. It gets the era,
                    // whether a sheriff office stands, the current guns of that kind, the sheriff
                    // slot's queue, population and the purse.
                    CannonOrder check = gatling
                        ? GatlingRules.CanOrder(era, Structure.Count(team, BuildingType.SheriffOffice) > 0,
                            Cannon.CountFor(team, true), 0, ks.SlotCount(TrainerSlot.Sheriff), 5, ks.PopUsed, ks.PopCap, purse)
                        : CannonRules.CanOrder(era, Structure.Count(team, BuildingType.SheriffOffice) > 0,
                            Cannon.CountFor(team, false), 0, ks.SlotCount(TrainerSlot.Sheriff), 5, ks.PopUsed, ks.PopCap, purse);
                    if (check == CannonOrder.Ok) return null;
                    // A resource refusal is reworded with the missing amount. A population refusal
                    // shows the place count with the figures, such as population 28/30.
                    if (check == CannonOrder.NoResources) return Afford(gatling ? GatlingRules.Cost : CannonRules.Cost, purse);
                    if (check == CannonOrder.PopulationFull)
                        return Loc.F(gatling
                            ? "Not enough room: the Gatling takes 4 places (population {0}/{1})"
                            : "Not enough room: the gun takes 5 places (population {0}/{1})", ks.PopUsed, ks.PopCap);
                    return Loc.T(gatling ? GatlingRules.MessageOf(check) : CannonRules.MessageOf(check));
                }
                case MarshalAction.Armory:
                {
                    // Before the medkit unlock, the armory asks for it, which needs the Camp era
                    // and the unlock price. After the unlock it always reports as complete, so the
                    // button stays dimmed.
                    if (!ms.MedkitUnlocked(team))
                        return UnlockBlock(Era.Camp, MedkitRules.UnlockCost, era, purse);
                    return Loc.T("The armory is complete");
                }
                case MarshalAction.NextAge:
                {
                    if (EraRules.IsFinal(era)) return Loc.T("Final stage reached");
                    AgeBlock block = ms.AgeCheck(team);
                    if (block == AgeBlock.Ok) return null;
                    // When AgeCheck reports short resources but the purse covers the price, Afford
                    // returns null and the age's requirement text is shown instead.
                    if (block == AgeBlock.NoResources)
                        return Afford(EraRules.UpgradeCost(era), purse)
                            ?? Loc.T(AgeRules.NeedsKey(era));
                    // Other blocks use the block's message key with one number: 0 for a missing
                    // telegraph office, otherwise a minute count of at least 1.
                    return Loc.F(AgeRules.MessageKey(block),
                        block == AgeBlock.NeedsTelegraph
                            ? 0
                            : Mathf.Max(1, Mathf.CeilToInt((0 - ms.MatchSeconds) / 60f)));
                }
                case MarshalAction.Stagecoach:
                    // The stagecoach needs the Wood era and allows one coach on the road per team;
                    // after that the price is checked.
                    if (era == Era.Camp) return NeedsAge(Era.Wood);
                    return Stagecoach.OnTheRoad(team) ? Loc.T("Our stagecoach is already on the road") : Afford(Stagecoach.SendCost, purse);
                case MarshalAction.Telegram:
                {
                    // The telegram needs a charter first, then a finished cooldown; there is no
                    // price check here.
                    if (ms.DoctrineOf(team) == Doctrine.None) return Loc.T("Choose your charter (1 / 2 / 3)");
                    int left = ms.TelegramLeft(team);
                    return left > 0
                        ? Loc.F("The telegraph line is busy – ready in {0} s", left)
                        : null;
                }
                case MarshalAction.Scout:
                case MarshalAction.ArmoredTrain:
                {
                    MarshalAbility ability = AbilityOf(a);
                    // Checked in order: era lock first, then cooldown seconds, then price.
                    if (era < AbilityRules.EraOf(ability)) return Loc.T(AbilityRules.EraKey(ability));
                    int left = ms.AbilityLeft(team, ability);
                    return left > 0 ? Loc.F(AbilityRules.MessageKey(AbilityRules.Block.Cooldown), left)
                        : Afford(AbilityRules.CostOf(ability), purse);
                }
                case MarshalAction.SupplyCrate:
                {
                    int left = ms.CrateLeft(team);
                    // The crate has no era lock: cooldown first, then price.
                    if (left > 0) return Loc.F(CrateRules.MessageKey(CrateRules.Block.Cooldown), left);
                    return Afford(CrateRules.Cost, purse);
                }
                // Actions with no case, such as the map marks, Demolish and SelectArmy, are never
                // blocked.
                default: return null;
            }
        }

        // The missing amount instead of a bare price.
        private static string Afford(Cost cost, Treasury purse)
            => purse != null && purse.CanAfford(cost)
                ? null : Loc.F("Not enough resources – missing {0}", GameHud.CostText(Population.MissingFor(cost, purse)));

        /// <summary>
        /// Example: Era.Wood puts its localised era name into "Needs the … – advance the age (U)".
        /// </summary>
        private static string NeedsAge(Era era) => Loc.F(MsgNeedsAge, Loc.T(GameHud.EraName(era)));

        /// <summary>
        /// Age is checked first. An unavailable building names the first era that allows it, or
        /// falls back to a generic later-age text when no such era is given. An available building
        /// is then checked against the team price.
        /// </summary>
        private static string BuildingBlock(BuildingType t, Era era, Treasury purse)
        {
            if (!EraRules.IsAvailable(t, era))
                return EraRules.FirstEraFor(t) is Era at
                    ? NeedsAge(at)
                    : Loc.F("{0} needs a later age", Loc.T(KingCommand.NameOf(t)));
            return Afford(CostFor(t), purse);
        }

        private static string UnlockBlock(Era needs, Cost cost, Era era, Treasury purse)
            => era >= needs ? Afford(cost, purse) : NeedsAge(needs);

        // The same check the server runs before a hire, in the player's words.
        private static string HireBlockText(RecruitKind kind)
        {
            PlayerAvatar p = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            if (p == null || ms == null) return null;
            BuildingType? trainer = Roster.TrainerOf(kind);
            // A unit with no trainer building counts as having one; otherwise one standing trainer
            // on the team is enough.
            bool hasTrainer = !trainer.HasValue || Structure.Count(p.Team, trainer.Value) > 0;
            KingdomStats ks = ms.Stats(p.Team);
            // A null slot falls back to the enum's default value for the queue count.
            TrainerSlot slot = ProductionRules.SlotOf(trainer).GetValueOrDefault();
            // Era, population used, houses, the trainer, the slot's queue length and the treasury
            // all go into one hire check.
            HireVerdict check = Population.HireCheck(kind, ms.EraOf(p.Team), ks.PopUsed,
                Structure.Count(p.Team, BuildingType.House), hasTrainer, ks.SlotCount(slot), ms.TreasurySnapshot(p.Team));
            // Each refusal is reworded: the missing amount for resources, used and capacity for
            // population, a fixed 5/5 for a full queue, and the message key for the rest.
            switch (check.Reason)
            {
                case HireBlock.Ok:          return null;
                case HireBlock.NoResources: return Loc.F("Not enough resources – missing {0}", GameHud.CostText(check.Missing));
                case HireBlock.PopulationFull: return Loc.F(Population.MessageKey(check), check.Used, check.Cap);
                case HireBlock.QueueFull:     return Loc.F("Queue is full ({0}/{1})", 5, 5);
                default:                      return Loc.T(Population.MessageKey(check));
            }
        }

        // Only buttons that are actually on screen get their blocked state refreshed.
        private void RefreshBlocked(KingCommand king)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                Button btn = _slots[i].Button;
                if (btn == null) continue;
                // Skips buttons that are hidden, detached or inside a hidden grid. Only the open
                // tab's grid passes the parent test, so each frame checks just that tab's buttons.
                if (btn.resolvedStyle.display == DisplayStyle.None) continue;
                if (btn.panel == null) continue;
                if (btn.parent != null && btn.parent.resolvedStyle.display == DisplayStyle.None) continue;
                // The class dims the button without disabling it, so the click still reaches
                // KingCommand.
                btn.EnableInClassList("blocked", BlockedReason(_slots[i].Action, king) != null);
            }
        }

        private static void Recruit(RecruitKind kind, out string name, out string cost)
        {
            name = Loc.T(Roster.NameOf(kind));
            cost = GameHud.CostText(Roster.StatsOf(kind).Cost);
            int slots = Population.SlotsOf(kind);
            // Example: a unit that takes 2 places gets "  ·  takes 2 places" after its price;
            // one-place units show the price alone.
            if (slots > 1) cost += "  ·  " + Loc.F("takes {0} places", slots);
        }

        private static void DescribeCannon(out string name, out string cost)
        {
            name = Loc.T("Field gun");
            cost = GameHud.CostText(CannonRules.Cost) + "  ·  "
                + Loc.F("Shells buildings up to {0} m away (not under {1} m); unlimbers where it stops. Takes 5 places.",
                    45, 8);
        }

        private static void DescribeGatling(out string name, out string cost)
        {
            name = Loc.T("Gatling gun");
            cost = GameHud.CostText(GatlingRules.Cost) + "  ·  "
                + Loc.F("Sweeps enemy men up to {0} m away with bursts – no use against buildings. Takes 4 places.",
                    32);
        }

        /// <summary>
        /// The hint texts are localisation keys that Describe passes to Loc.T. Any type without its
        /// own case, DoctorOffice included, gets the doctor line.
        /// </summary>
        private static string BuildingHint(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.House: return "+10 food a minute";
                case BuildingType.Saloon: return "trains pistoleros";
                case BuildingType.Cantina: return "trains shotgunners";
                case BuildingType.SheriffOffice: return "trains rifle deputies and field guns";
                case BuildingType.Stables: return "horses at the stables (E) and for gunslingers deploying at the forward camp";
                case BuildingType.Market: return "sells wood, food and silver for dollars (select it)";
                default: return "trains doctors";
            }
        }

        /// <summary>
        /// Maps ArmoredTrain to its own ability and every other action to Scout. RefreshCharges
        /// therefore reads the crate's cooldown separately and never uses this mapping for it.
        /// </summary>
        public static MarshalAbility AbilityOf(MarshalAction a)
            => a != MarshalAction.ArmoredTrain ? MarshalAbility.Scout : MarshalAbility.ArmoredTrain;

        /// <summary>
        /// Icon of a queued unit. Shotgunners and riflemen fall back to the deputy icon, and
        /// unknown kinds use the settler icon.
        /// </summary>
        private static Texture2D QueueIcon(ProductionKind k)
        {
            switch (k)
            {
                case ProductionKind.Deputy:     return Icon("icon_deputy");
                case ProductionKind.Shotgunner: return Icon("icon_shotgunner") ?? Icon("icon_deputy");
                case ProductionKind.Rifleman:   return Icon("icon_rifleman") ?? Icon("icon_deputy");
                case ProductionKind.Doctor:     return Icon("icon_doctor");
                case ProductionKind.Caravan:    return Icon("icon_outpost");
                case ProductionKind.Cannon:     return Icon("icon_cannon");
                case ProductionKind.Gatling:    return Icon("icon_gatling");
                default:                        return Icon("icon_settler");
            }
        }

        /// <summary>
        /// Icon of the building behind a trainer slot; any other slot shows the next-age icon.
        /// </summary>
        private static Texture2D SlotIcon(TrainerSlot s)
        {
            switch (s)
            {
                case TrainerSlot.Saloon: return Icon("icon_saloon");
                case TrainerSlot.Cantina: return Icon("icon_cantina");
                case TrainerSlot.Sheriff:   return Icon("icon_sheriff");
                case TrainerSlot.Doctor:  return Icon("icon_doctor_office");
                default:                   return Icon("icon_next_age");
            }
        }

        // The production queue: one row per trainer slot, click a unit to cancel it.
        private void RefreshQueue(MatchState ms, Team team)
        {
            KingdomStats k = ms.Stats(team);
            var sb = new StringBuilder();
            // A signature of the five slot counts in order: counts 1, 0, 2, 0, 0 give "10200".
            for (int i = 0; i < 5; i++) sb.Append(k.SlotCount((TrainerSlot)i));
            string sig = sb.ToString();
            // The queue shows whenever anything is queued, even on frames where the rows need no
            // rebuild.
            _queue.style.display = k.QueueCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (sig != _queueSig)
            {
                _queueSig = sig;
                // Clearing the rows removes their cells along with the cancel callbacks. The fills
                // are reset so no reference points at a removed bar.
                _queueIcons.Clear();
                for (int i = 0; i < 5; i++)
                {
                    _progressFill[i] = null;
                    TrainerSlot slot = (TrainerSlot)i;
                    int count = k.SlotCount(slot);
                    // An empty slot gets no row and keeps a null fill.
                    if (count == 0) continue;
                    VisualElement row = C(new VisualElement(), "queue-row");
                    row.style.flexDirection = FlexDirection.Row;
                    row.style.alignItems = Align.Center;
                    VisualElement building = C(new VisualElement(), "queue-icon queue-building");
                    Texture2D buildingIcon = SlotIcon(slot);
                    if (buildingIcon != null) building.style.backgroundImage = new StyleBackground(buildingIcon);
                    building.style.opacity = 0.75f;
                    building.style.marginRight = 6f;
                    row.Add(building);
                    Texture2D unitIcon = QueueIcon(ProductionRules.KindOf(slot));
                    for (int j = 0; j < count; j++)
                    {
                        // The first cell is the unit in training, so it gets the "current" class
                        // and a progress bar.
                        VisualElement cell = C(new VisualElement(), "queue-slot" + (j == 0 ? " current" : ""));
                        VisualElement icon = C(new VisualElement(), "queue-icon");
                        if (unitIcon != null) icon.style.backgroundImage = new StyleBackground(unitIcon);
                        cell.Add(icon);
                        Label cross = C(new Label("✕"), "queue-x");
                        cross.pickingMode = PickingMode.Ignore;
                        icon.Add(cross);
                        // Clicking any cell in a row cancels through that row's slot, not the
                        // clicked position. StopPropagation keeps the click from reaching the
                        // parent elements.
                        cell.RegisterCallback<ClickEvent>(e =>
                        {
                            MyKing?.RequestCancel(slot);
                            e.StopPropagation();
                        });
                        if (j == 0)
                        {
                            VisualElement bar = C(new VisualElement(), "queue-bar");
                            _progressFill[i] = C(new VisualElement(), "queue-fill");
                            bar.Add(_progressFill[i]);
                            cell.Add(bar);
                        }
                        row.Add(cell);
                    }
                    _queueIcons.Add(row);
                }
            }
            // Progress is written on every frame and clamped to 0..1, so a progress of 0.4 becomes
            // a fill 40 % wide.
            for (int i = 0; i < 5; i++)
                if (_progressFill[i] != null)
                    _progressFill[i].style.width = Length.Percent(Mathf.Clamp01(k.SlotProgress((TrainerSlot)i)) * 100f);
            _queueHint.text = Loc.T("Click a unit to cancel it · Backspace cancels the last one");
        }

        /// <summary>
        /// Each frame: decide visibility, test the pointer, switch the tab grid, and run the
        /// refresh methods in the order the console depends on. Then the tooltip is filled and
        /// placed.
        /// </summary>
        void Update()
        {
            // The root does not exist until Build has run.
            if (_root == null) return;
            PlayerAvatar me = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            KingCommand king = MyKing;
            // MyKing is null without a local player, so a non-null king means me exists before
            // me.Unit is read. The dock hides when the marshal has descended or is dead, the match
            // has a winner, the gunslinger HUD is disabled, the pause menu is open, or the marshal
            // is looking through someone's eyes.
            _showing = king != null && ms != null && !king.Descended && me.Unit.Alive && ms.Winner == Team.None
                && !GunslingerHud.Disabled && !PauseMenu.IsOpen && !king.LookingThroughEyes;
            _root.style.display = _showing ? DisplayStyle.Flex : DisplayStyle.None;
            // A hidden dock never reports the pointer over it.
            if (!_showing)
            {
                _pointerOver = false;
                return;
            }

            // the pointer is over the dock when it is over any visible plate
            Mouse mouse = Mouse.current;
            _pointerOver = false;
            if (mouse != null && _root.panel != null)
            {
                // Input System positions start at the bottom left. Flipping y gives the top-left
                // screen position that ScreenToPanel expects.
                Vector2 screen = mouse.position.ReadValue();
                Vector2 p = RuntimePanelUtils.ScreenToPanel(_root.panel, new Vector2(screen.x, Screen.height - screen.y));
                // Only displayed plates count. The queue, building panel and charter box are
                // tested only when shown, the research band only when it has width, and the unit
                // panel answers for itself.
                _pointerOver = _console.worldBound.Contains(p)
                    || _mapFrame.worldBound.Contains(p)
                    || (_extra.worldBound.width > 1f && _extra.worldBound.Contains(p))
                    || (_queue.resolvedStyle.display == DisplayStyle.Flex && _queue.worldBound.Contains(p))
                    || (_panel.resolvedStyle.display == DisplayStyle.Flex && _panel.worldBound.Contains(p))
                    || _units.Contains(p)
                    || (_cards.resolvedStyle.display == DisplayStyle.Flex && _cardsBox.worldBound.Contains(p));
            }

            // The open tab shows its grid and gets the selected class; every other grid is hidden.
            for (int i = 0; i < _tabs.Length; i++)
            {
                bool selected = i == _tab;
                _grids[i].style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
                _tabs[i].EnableInClassList("selected", selected);
            }
            _sideTitle.text = Loc.T(Categories[_tab].Title);

            RefreshDoctrine(king, ms, me.Team);
            RefreshCharges(king, ms, me.Team);
            // RefreshPanel and _units.Refresh must come before RefreshConsole, which reads the
            // panel's display and the unit selection.
            RefreshPanel(king, ms, me.Team);
            _units.Refresh(king, ms, me.Team);
            RefreshConsole(king, ms, me.Team);
            // Leaves room for the army strip height reported by MarshalHud.
            _units.Root.style.marginBottom = 4f + MarshalHud.ArmyHeight;
            RefreshQueue(ms, me.Team);
            RefreshResearch(ms, me.Team);

            // The stance line shows only when the selection has a stance; mixed means the selected
            // units differ.
            Stance? stance = king.SelectedStance(out bool mixed);
            _stanceLabel.style.display = stance.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            if (stance.HasValue)
            {
                // The [F] hint names the stance F would switch to. For a mixed selection it names
                // the enum's default stance.
                Stance next = mixed ? default(Stance) : StanceRules.Next(stance.Value);
                _stanceLabel.text = (mixed
                        ? Loc.T("Stance: mixed")
                        : Loc.F("Stance: {0}", Loc.T(StanceRules.NameOf(stance.Value))) + " – " + Loc.T(StanceRules.DescriptionOf(stance.Value)))
                    + "   [F] " + Loc.T(StanceRules.NameOf(next));
                // a single selected guard with kills shows his record above the stance
                GuardAI only = null;
                // Counts the guards in the selection and keeps the last one seen. The record line
                // appears only for exactly one guard with at least one kill; three notches print
                // as "|||".
                int guards = 0;
                foreach (Unit u in king.Selected)
                {
                    GuardAI g = u != null ? u.GetComponent<GuardAI>() : null;
                    if (g == null) continue;
                    guards++;
                    only = g;
                }
                if (guards == 1 && only.Kills > 0)
                    _stanceLabel.text = Loc.F("{0} · notches {1} · kills {2}", Loc.T(only.Nickname), new string('|', only.Notches), only.Kills)
                        + "\n" + _stanceLabel.text;
            }

            // Blocked states are refreshed after the tab grid is chosen, since only visible
            // buttons are checked.
            RefreshBlocked(king);

            // Tooltip priority: tab hover first, then research, then a dock button or the panel
            // hire button, then the unit panel's tooltip; with none, the tip is hidden. The reason
            // line starts hidden and the anchor is cleared each frame.
            _tipWhy.style.display = DisplayStyle.None;
            _tipAnchor = null;
            if (_tabHover >= 0)
            {
                _tipName.text = Loc.T(Categories[_tabHover].Title);
                var sb = new StringBuilder();
                foreach (MarshalAction a in Categories[_tabHover].Actions)
                {
                    Describe(a, king, out string name, out _);
                    if (sb.Length > 0) sb.Append(" · ");
                    sb.Append(name);
                }
                _tipCost.text = sb.ToString();
                _tipCost.style.display = DisplayStyle.Flex;
                _tip.style.visibility = Visibility.Visible;
            }
            else if (_techHover >= 0)
            {
                // The research tooltip is anchored to its button and shows the research's refusal
                // reason, if any.
                Tech t = TechLayout[_techHover].T;
                DescribeTech(t, out string name, out string cost);
                _tipName.text = name;
                ShowWhy(TechBlockedReason(t));
                _tipCost.text = cost;
                _tipCost.style.display = DisplayStyle.Flex;
                _tip.style.visibility = Visibility.Visible;
                _tipAnchor = _techButtons[_techHover];
            }
            else if (_hover >= 0 || _panelHireHover && _panelAction != null)
            {
                // A dock button takes precedence over the panel hire button. Only a dock button
                // adds its key to the title, such as "Saloon  [F]".
                MarshalAction action = _hover >= 0 ? _slots[_hover].Action : _panelAction.Value;
                Describe(action, king, out string name, out string cost);
                _tipName.text = _hover >= 0 ? name + "  [" + _slots[_hover].Key + "]" : name;
                ShowWhy(BlockedReason(action, king));
                _tipCost.text = cost;
                // The cost line hides when Describe leaves it empty.
                _tipCost.style.display = cost.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                _tip.style.visibility = Visibility.Visible;
                _tipAnchor = _hover >= 0 ? _slots[_hover].Button : _panelHire;
            }
            else if (_units.Tooltip != null)
            {
                // The unit panel tooltip shows a name only, plus a reason when UnitPanel gives
                // one, anchored where UnitPanel says.
                _tipName.text = _units.Tooltip;
                _tipCost.style.display = DisplayStyle.None;
                _tip.style.visibility = Visibility.Visible;
                ShowWhy(_units.TooltipWhy);
                _tipAnchor = _units.TooltipAnchor;
            }
            else _tip.style.visibility = Visibility.Hidden;
            // Placement runs every frame, even while hidden, so an anchor cleared this frame
            // returns the tip to stylesheet placement.
            PlaceTip();
        }

        // A small tooltip above the hovered element, kept inside the screen;
        // without an anchor the stylesheet places it.
        private void PlaceTip()
        {
            // With no anchor, or with the anchor or root off any panel, the inline position is
            // cleared so the stylesheet positions the tip again.
            if (_tipAnchor == null || _tipAnchor.panel == null || _root.panel == null)
            {
                _tip.EnableInClassList("cmd-tip-small", false);
                _tip.style.left = StyleKeyword.Null;
                _tip.style.top = StyleKeyword.Null;
                _tip.style.right = StyleKeyword.Null;
                _tip.style.bottom = StyleKeyword.Null;
                return;
            }
            _tip.EnableInClassList("cmd-tip-small", true);
            // Moves the tip to the last child of its parent so it draws above the sibling plates;
            // this is skipped when it is already last.
            if (_tip.parent != null && _tip.parent.IndexOf(_tip) != _tip.parent.childCount - 1)
                _tip.BringToFront();
            Rect anchor = _tipAnchor.worldBound;
            Rect full = _root.panel.visualTree.layout;
            float w = _tip.resolvedStyle.width;
            float h = _tip.resolvedStyle.height;
            // Before layout the size is unknown, so fallbacks of 340 wide and 60 high are used.
            if (float.IsNaN(w) || w < 1f) w = TipSmallWidth;
            if (float.IsNaN(h) || h < 1f) h = 60f;
            // The tip is centred on the anchor and kept 8 units from both edges. Example: an
            // anchor centre x of 500 and a width of 340 give x = 330, but a panel only 600 wide
            // clamps it to 600 − 340 − 8 = 252.
            float x = Mathf.Clamp(anchor.center.x - w * 0.5f, 8f, Mathf.Max(8f, full.width - w - 8f));
            // The tip sits 8 units above the anchor and never above y = 8: an anchor top of 900
            // with a height of 60 gives y = 832.
            float y = Mathf.Max(8f, anchor.yMin - h - 8f);
            // Right and bottom are set to auto so that only left and top decide the position.
            _tip.style.right = StyleKeyword.Auto;
            _tip.style.bottom = StyleKeyword.Auto;
            _tip.style.left = x;
            _tip.style.top = y;
        }

        /// <summary>
        /// Sets the dock-button hover as if the pointer were on that action's button, and opens its
        /// tab. A null action, or an action without a button, just clears the hover.
        /// </summary>
        public static void TestHover(MarshalAction? action)
        {
            if (_instance == null || _instance._slots == null) return;
            _instance._hover = -1;
            if (!action.HasValue) return;
            for (int i = 0; i < _instance._slots.Length; i++)
                if (_instance._slots[i].Action == action.Value)
                {
                    _instance._hover = i;
                    // Opening the action's tab puts the button on screen, so RefreshBlocked and
                    // the tooltip anchor treat it as visible.
                    _tab = TabOf(action.Value);
                }
        }

        public static void TestHoverTech(int index)
        {
            if (_instance == null) return;
            // A non-negative index opens the menu and hovers that research; -1 clears the hover
            // and leaves the menu as it was. RefreshResearch still closes the menu when the team
            // has no telegraph office.
            _instance._researchOpen = index >= 0 || _instance._researchOpen;
            _instance._techHover = index;
        }

        public static void TestHoverUnitCommand(int index)
        {
            // Forwards the hover only when the dock and its unit panel exist.
            if (_instance != null && _instance._units != null)
                _instance._units.TestHoverCommand(index);
        }

        /// <summary>
        /// Index of the first tab that holds the action, or the open tab when none does.
        /// </summary>
        private static int TabOf(MarshalAction a)
        {
            for (int i = 0; i < Categories.Length; i++)
                if (System.Array.IndexOf(Categories[i].Actions, a) >= 0)
                    return i;
            return _tab;
        }

        public static string TestBlockedReason(MarshalAction a)
            => _instance == null ? null : BlockedReason(a, MyKing);
    }
}
