using System.Collections.Generic;
using System.Text;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// What is selected, shown as tiles (docs/07_ui.md "Selection panel").
    /// Each refresh builds a signature ("S" + the ids of the single tiles in order,
    /// "G" for a grouped selection or "O" for the overview, each followed by kind x count).
    /// The tiles are only rebuilt when it changes. Hurt units pulse briefly.
    /// </summary>
    public sealed class UnitPanel
    {
        private const int HintChips = 3; // empty chips still shown while no group has members
        // order of the group slots: keys 1-9 first, then 0
        private static readonly int[] GroupSlots = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0 };

        private sealed class Tile
        {
            public VisualElement Root;
            public VisualElement Icon;
            public VisualElement Fill;
            public Label Stars;
            public Label Count;
            public Unit Unit;       // single tile: this unit; kind tile: null
            public UnitSlot Slot;   // which kind
        }

        public readonly VisualElement Root;
        private readonly VisualElement _groupsRow;
        private readonly VisualElement[] _groupChips = new VisualElement[GroupSlots.Length];
        private readonly VisualElement[] _groupIcons = new VisualElement[GroupSlots.Length];
        private readonly Label[] _groupCounts = new Label[GroupSlots.Length];
        private readonly VisualElement _plate;
        private readonly Label _title;
        private readonly Label _help;               // the tooltip or the click hints
        private readonly VisualElement _tiles;
        private readonly List<Tile> _tileList = new List<Tile>();
        private Tile _hoverTile;
        private KingCommand _king;
        private readonly Dictionary<int, Unit> _own = new Dictionary<int, Unit>();
        private readonly List<UnitSlot> _slotBuffer = new List<UnitSlot>();
        private string _sig = "";
        private readonly Dictionary<int, int> _lastHealth = new Dictionary<int, int>();
        private readonly Dictionary<int, float> _hitAt = new Dictionary<int, float>();
        private readonly float[] _slotHitAt = new float[9];
        private const float FlashSeconds = 0.5f;
        private const float SlotFlashSeconds = 2f; // kind tiles pulse longer
        private int _hoverGroup = -1;
        private readonly Texture2D[] _icons = new Texture2D[9];

        public string Tooltip { get; private set; }        // for HoverHelp (also while a group chip is hovered)

        // The single console panel: card, tiles and summary on the left,
        // the unit's commands at the front of the grid — layout only,
        // behaviour unchanged. Called once everything is built.
        private bool _console;
        /// <summary>
        /// Adding an element to a new parent takes it out of its old one. The card, tiles and
        /// summary therefore leave the plate and move into the console.
        /// </summary>
        public void MountConsole(VisualElement left, VisualElement grid)
        {
            _console = true;
            left.Add(_card);
            left.Add(_tiles);
            left.Add(_summary);
            grid.Insert(0, _cmds);
            // Refresh keeps the plate hidden from now on through the _console check.
            _plate.style.display = DisplayStyle.None; // the console holds the parts instead
        }
        // Commands for the selection: one row of buttons. Each shows its icon and key,
        // runs the same order as the key and explains itself when pointed at.
        private readonly VisualElement _cmds;                                  // only the panel's own strip
        private readonly List<(string tip, System.Action run)> _cmdList = new List<(string tip, System.Action run)>();
        private readonly List<(VisualElement el, System.Func<string> why)> _cmdBlocks = new List<(VisualElement, System.Func<string>)>();
        private int _hoverCmd = -1;
        public bool AnySelected { get; private set; }      // the why-lines only count with a selection
        private string _cmdSig = "";

        // When the hovered command won't work, the strip can say why: that command is
        // greyed out, and the label names the reason — see RefreshCmdBlocks.
        public string TooltipWhy { get; private set; }
        public VisualElement TooltipAnchor { get; private set; }

        // unit card — a big icon of the unit plus its details; shown when exactly
        // one unit is selected, the tile strip is then hidden
        private VisualElement _card;
        private VisualElement _cardIcon;
        private VisualElement _cardFill;
        private Label _cardName;
        private Label _cardHp;
        private Label _cardStats;
        private Label _cardState;
        private Label _cardNote;
        private Label _summary; // the selection's counts by kind under the tiles
        public UnitPanel()
        {
            // the group row: one chip per group slot
            Root = new VisualElement();
            Root.AddToClassList("unit-panel");
            Root.pickingMode = PickingMode.Ignore;

            _groupsRow = new VisualElement();
            _groupsRow.AddToClassList("unit-groups");
            _groupsRow.pickingMode = PickingMode.Ignore;
            Root.Add(_groupsRow);
            for (int i = 0; i < GroupSlots.Length; i++)
            {
                // A C# for-loop shares one variable across iterations. Without this copy every
                // callback would see i after the loop ends, which is one past the last slot.
                int idx = i; // closure
                var chip = new VisualElement();
                chip.AddToClassList("unit-group");
                var key = new Label(GroupSlots[i].ToString());
                key.AddToClassList("unit-group-key");
                var icon = new VisualElement();
                icon.AddToClassList("unit-group-icon");
                var count = new Label("");
                count.AddToClassList("unit-group-count");
                key.pickingMode = icon.pickingMode = count.pickingMode = PickingMode.Ignore;
                chip.Add(key); chip.Add(icon); chip.Add(count);
                // click = recall that group
                chip.RegisterCallback<ClickEvent>(_ => _king?.RecallGroup(GroupSlots[idx]));
                // hover: the group's tooltip
                chip.RegisterCallback<PointerEnterEvent>(_ => _hoverGroup = idx);
                // Only clear when this chip is still the hovered one, so a late leave from the
                // previous chip does not wipe the new hover.
                chip.RegisterCallback<PointerLeaveEvent>(_ => { if (_hoverGroup == idx) _hoverGroup = -1; });
                _groupsRow.Add(chip);
                _groupChips[i] = chip;
                _groupIcons[i] = icon;
                _groupCounts[i] = count;
            }

            _plate = new VisualElement();
            _plate.AddToClassList("plate");
            _plate.AddToClassList("unit-plate");
            Root.Add(_plate);

            var head = new VisualElement();
            head.AddToClassList("unit-head");
            head.pickingMode = PickingMode.Ignore;
            _plate.Add(head);
            _title = new Label(""); _title.AddToClassList("unit-title");
            _help = new Label(""); _help.AddToClassList("unit-help");
            _title.pickingMode = _help.pickingMode = PickingMode.Ignore;
            head.Add(_title);
            head.Add(_help);

            // body: card, the tiles in the middle, the command buttons on the right
            var body = new VisualElement();
            body.AddToClassList("unit-body");
            body.pickingMode = PickingMode.Ignore;
            _plate.Add(body);

            BuildCard(body);

            var mid = new VisualElement();
            mid.AddToClassList("unit-middle");
            mid.pickingMode = PickingMode.Ignore;
            body.Add(mid);
            _tiles = new VisualElement();
            _tiles.AddToClassList("unit-tiles");
            _tiles.pickingMode = PickingMode.Ignore;
            mid.Add(_tiles);
            // the selection's counts by kind under the tiles
            _summary = new Label(""); _summary.AddToClassList("unit-summary"); _summary.pickingMode = PickingMode.Ignore;
            mid.Add(_summary);

            _cmds = new VisualElement();
            _cmds.AddToClassList("unit-cmds");
            _cmds.pickingMode = PickingMode.Ignore;
            body.Add(_cmds);
            // Icons are indexed by the numeric value of UnitSlot. This array, _slotHitAt and every
            // (int)slot lookup assume the kinds fit in 0 to 8. A missing texture stays null and is
            // skipped where used.
            for (int i = 0; i < _icons.Length; i++)
                _icons[i] = Resources.Load<Texture2D>("UI/Icons/" + IconName((UnitSlot)i));
        }

        // Icon, health bar and hit points on the left; name, stats, state and note on the right.
        // Nothing in the card takes the pointer.
        private void BuildCard(VisualElement body)
        {
            _card = new VisualElement();
            _card.AddToClassList("unit-card");
            _card.pickingMode = PickingMode.Ignore;
            var left = new VisualElement();
            left.AddToClassList("unit-card-left");
            _cardIcon = new VisualElement();
            _cardIcon.AddToClassList("unit-card-icon");
            left.Add(_cardIcon);
            var bar = new VisualElement();
            bar.AddToClassList("unit-card-bar");
            _cardFill = new VisualElement();
            _cardFill.AddToClassList("unit-tile-fill");
            bar.Add(_cardFill);
            left.Add(bar);
            _cardHp = new Label(""); _cardHp.AddToClassList("unit-card-hp");
            left.Add(_cardHp);
            _card.Add(left);

            var texts = new VisualElement();
            texts.AddToClassList("unit-card-texts");
            _cardName = new Label(""); _cardName.AddToClassList("unit-card-name");
            _cardStats = new Label(""); _cardStats.AddToClassList("unit-card-line");
            _cardState = new Label(""); _cardState.AddToClassList("unit-card-line");
            _cardNote = new Label(""); _cardNote.AddToClassList("unit-card-note");
            texts.Add(_cardName);
            texts.Add(_cardStats);
            texts.Add(_cardState);
            texts.Add(_cardNote);
            _card.Add(texts);
            // The whole card subtree ignores the pointer, so hovering or clicking it never reaches
            // the card's own parts.
            foreach (var child in _card.Query<VisualElement>().ToList())
                child.pickingMode = PickingMode.Ignore;
            body.Add(_card);
        }

        // only a unit with a slot gets a card
        private void RefreshCard(Unit u)
        {
            UnitSlot? slot = KingCommand.SlotOf(u);
            if (!slot.HasValue) return;

            Texture2D icon = _icons[(int)slot.Value];
            _cardIcon.style.backgroundImage = icon != null ? new StyleBackground(icon) : StyleKeyword.None;
            SetFill(_cardFill, u.Health, u.MaxHealth);
            _cardHp.text = u.Health + " / " + u.MaxHealth;

            string type = Loc.T(UnitPanelRules.SingularOf(slot.Value));
            var guard = u.GetComponent<GuardAI>();
            var cannon = u.GetComponent<Cannon>();
            if (guard != null)
            {
                string stars = guard.Notches > 0 ? "  " + new string('★', guard.Notches) : "";
                // The nickname only appears once the gunman has at least one notch. Before that
                // the card shows just the kind.
                _cardName.text = (guard.Notches > 0 ? type + "  „" + Loc.T(guard.Nickname) + "“" : type).ToUpperInvariant() + stars;

                RecruitStats kind = Roster.StatsOf(guard.Kind);
                _cardStats.text = Loc.F("Damage {0} · range {1} m · kills {2}",
                    kind.Damage, Mathf.RoundToInt(guard.GunRange), guard.Kills);

                string bench = guard.SitIn != 0
                    ? "  ·  " + Loc.T(guard.SittingInside ? "inside a building" : "on the way to a building")
                    : "";
                _cardState.text = Loc.F("Stance: {0}", Loc.T(StanceRules.NameOf(guard.Stance))) + bench;

                // Notches come at 3 and 8 kills. For example, 5 kills gives "Next notch in 3
                // kills", and 8 or more shows the veteran line.
                int next = guard.Kills < 3 ? 3
                         : guard.Kills < 8 ? 8 : 0;
                _cardNote.text = next > 0 ? Loc.F("Next notch in {0} kills", next - guard.Kills) : Loc.T("A true veteran");
            }
            else if (u.GetComponent<HealerAI>() != null)
            {
                _cardName.text = type.ToUpperInvariant();
                _cardStats.text = Loc.F("Heals ours within {0} m, {1} HP a second",
                    Mathf.RoundToInt(7f), 6);
                _cardState.text = Loc.T("RMB: send him with the gunmen – he heals around that spot");
                _cardNote.text = "";
            }
            else
            {
                _cardName.text = type.ToUpperInvariant();
                bool gatling = cannon != null && cannon.Gatling;
                _cardStats.text = cannon != null
                    ? (gatling
                        ? Loc.F("Sweeps enemy men up to {0} m away with bursts – no use against buildings. Takes 4 places.", 32)
                        : Loc.F("Shells buildings up to {0} m away (not under {1} m); unlimbers where it stops. Takes 5 places.",
                                45, 8))
                    : Loc.T("Click: select the caravan – RMB drives it, C sets up camp where it stands");
                _cardState.text = cannon != null
                    ? Loc.T(cannon.State == CannonState.Deployed ? "set up, firing at what comes in range"
                        : cannon.State == CannonState.Travel ? "on wheels" : "setting up / packing")
                    : "";
                _cardNote.text = "";
            }
            _cardNote.style.display = _cardNote.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _cardState.style.display = _cardState.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // a command whose why-line says something is greyed out; the hovered
        // command's why-line and element go to the tooltip
        private void RefreshCmdBlocks(KingCommand king)
        {
            TooltipWhy = null;
            TooltipAnchor = null;
            for (int i = 0; i < _cmdBlocks.Count; i++)
            {
                var b = _cmdBlocks[i];
                // why() runs every refresh for each command that has one, but only while something
                // is selected. A non-null result greys the button out with the "blocked" class.
                string why = b.why != null && AnySelected ? b.why() : null;
                b.el.EnableInClassList("blocked", why != null);
                if (i == _hoverCmd)
                {
                    TooltipWhy = why;
                    TooltipAnchor = b.el; // anchored on the command, not the strip
                }
            }
        }

        // tests only: hover a command
        internal void TestHoverCommand(int index) => _hoverCmd = index;

        // why the selected caravan can't set up camp where it stands (null: it can)
        private static string CampWhy(KingCommand king)
        {
            PlayerAvatar me = PlayerAvatar.Local;
            GameMap map = GameMap.Instance;
            if (me == null || map == null || king == null) return null;
            Caravan car = null;
            // The first caravan in the selection decides the reason. Without a caravan there is no
            // reason to give.
            foreach (Unit u in king.Selected)
            {
                if (u == null) continue;
                car = u.GetComponent<Caravan>();
                if (car != null) break;
            }
            if (car == null) return null;
            Vector3 pos = car.transform.position;
            Vector3 own = map.Throne(me.Team).position;
            Vector3 foe = map.Throne(Factions.Enemy(me.Team)).position;
            switch (OutpostRules.CanDeploy(Outpost.CountFor(me.Team), pos.x, pos.z, own.x, own.z, foe.x, foe.z))
            {
                case OutpostPlacement.TooCloseToHome:
                    return Loc.F("Too close to the settlement – drive at least {0} m out", 45);
                case OutpostPlacement.TooCloseToEnemy: return Loc.T("Too close to the enemy settlement");
                case OutpostPlacement.LimitReached: return Loc.T("Only one forward camp or caravan at a time");
                // Null means the camp can be set up here, so the command is not greyed.
                default: return null;             // can deploy: no why
            }
        }

        private void RefreshCommands(KingCommand king)
        {
            // which commands show depends on what kinds are selected
            bool any = false, wagon = false, gun = false, healer = false;
            foreach (Unit u in king.Selected)
            {
                if (u == null) continue;
                if (u.GetComponent<GuardAI>() != null) any = true;       // a combat command: gunmen
                else if (u.GetComponent<Cannon>() != null) gun = true;   // a cannon or a gatling
                else if (u.GetComponent<HealerAI>() != null) healer = true;
                else if (u.Kind == UnitKind.Wagon) wagon = true;
            }

            // One letter per kind present, e.g. "gw" for gunmen with a cannon. The order is fixed,
            // so the same mix always gives the same string.
            string sig = (any ? "g" : "") + (wagon ? "c" : "") + (gun ? "w" : "") + (healer ? "d" : "");
            _cmds.style.display = sig.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None; // TestCommands reads this
            // The display is set above before this return, so the strip hides and shows even when
            // the command set stays the same. The buttons are only rebuilt when the set of kinds
            // changes.
            if (sig == _cmdSig) return;
            _cmdSig = sig;
            // The three lists are cleared together so a button's index stays the same in _cmds,
            // _cmdList and _cmdBlocks.
            _cmds.Clear();
            _cmdList.Clear();
            _cmdBlocks.Clear();
            // the list changes — a stale hover would point at different commands
            _hoverCmd = -1;

            // each command: icon, the key that does the same job, and the tooltip —
            // clicking a command does the same as its key
            if (any)
            {
                AddCmd("cmd_attack", Loc.T("⌃RMB"), "Attack-move: fight your way to the point",
                    () => king.PanelAttackMove());
                AddCmd("cmd_stop", "", "Stop: stay where you are",
                    () => king.PanelStop());
                AddCmd("cmd_stance", "F", "Stance: take cover → hold → pursue",
                    () => king.PanelStance());
                AddCmd("cmd_return", "H", "Back to the posts", () => king.PanelReturn());
                AddCmd("cmd_eyes", "R", "Look through his eyes", () => king.PanelEyes());
            }
            else if (gun || healer)
            {
                AddCmd("cmd_stop", "", "Stop: stay where you are",
                    () => king.PanelStop());
            }
            // a healer without gunmen gets his own return command
            if (healer && !any)
                AddCmd("cmd_return", "H", "Back to the settlement", () => king.PanelReturn());
            if (wagon)
                AddCmd("icon_outpost", "C", "Set up the forward camp here",
                    () => king.PanelCamp(), why: () => CampWhy(king));
            // Dismiss is added for every kind. The strip is hidden, though, when no listed kind is
            // selected.
            AddCmd("cmd_dismiss", "Del", "Dismiss (no refund)",
                () => king.PanelDismiss());
        }

        private void AddCmd(string icon, string key, string tip, System.Action run,
                bool enabled = true, System.Func<string> why = null)
        {
            // The index is taken before the add. It is the button's position in both _cmdList and
            // _cmdBlocks, and it is what _hoverCmd holds while the button is hovered.
            int idx = _cmdList.Count;
            _cmdList.Add((tip, run));
            var el = new VisualElement();
            el.AddToClassList("unit-cmd");
            _cmdBlocks.Add((el, why));
            if (!enabled) el.style.opacity = .45f;
            var ic = new VisualElement();
            ic.AddToClassList("unit-cmd-icon");
            var tex = Resources.Load<Texture2D>("UI/Icons/" + icon);
            if (tex != null) ic.style.backgroundImage = new StyleBackground(tex);
            ic.pickingMode = PickingMode.Ignore;
            el.Add(ic);
            if (key.Length > 0)
            {
                var k = new Label(key); k.AddToClassList("unit-cmd-key");
                k.pickingMode = PickingMode.Ignore;
                el.Add(k);
            }
            // The list is read at click time through the captured index. This stays right only
            // because the lists are cleared and refilled together.
            el.RegisterCallback<ClickEvent>(_ => _cmdList[idx].run());
            el.RegisterCallback<PointerEnterEvent>(_ => _hoverCmd = idx);
            // Only clear the hover if it still points here. An enter on the next button may
            // already have replaced it.
            el.RegisterCallback<PointerLeaveEvent>(_ => { if (_hoverCmd == idx) _hoverCmd = -1; });
            _cmds.Add(el);
        }

        // Each kind with its count, joined, plus the gunmen's health in percent
        private static string Summary(IReadOnlyList<Unit> sel)
        {
            var slots = new List<UnitSlot>();
            int hp = 0, max = 0;
            foreach (Unit u in sel)
            {
                UnitSlot? s = KingCommand.SlotOf(u);
                if (!s.HasValue) continue;
                slots.Add(s.Value);
                if (u.GetComponent<GuardAI>() != null) { hp += u.Health; max += u.MaxHealth; }
            }

            var parts = new List<string>();
            foreach (var (s, n) in UnitPanelRules.Count(slots))
                parts.Add(Loc.T(UnitPanelRules.NameOf(s)) + " " + n);
            string text = string.Join("  ·  ", parts);
            // Only gunmen add to max, so the percentage appears only when gunmen are selected. For
            // example, 50 and 100 of 100 and 100 gives 75 %.
            if (max > 0)
                text += "  ·  " + Loc.F("gunmen's health {0} %", Mathf.RoundToInt(100f * hp / max));
            return text;
        }

        private static string IconName(UnitSlot s) => s switch
        {
            UnitSlot.Settler => "icon_settler",
            UnitSlot.Doctor => "icon_doctor",
            UnitSlot.Miner => "icon_miner",
            UnitSlot.Shotgunner => "icon_shotgunner",
            UnitSlot.Rifleman => "icon_rifleman",
            UnitSlot.Caravan => "icon_outpost",
            UnitSlot.Cannon => "icon_cannon",
            UnitSlot.Gatling => "icon_gatling",
            _ => "icon_deputy",
        };

        // the plate or any of the group chips — all part
        // of the panel, click and scroll belong to it
        public bool Contains(Vector2 p)
        {
            // A hidden panel contains nothing. Each part only counts while it is itself displayed.
            if (Root.resolvedStyle.display != DisplayStyle.Flex) return false;
            if (_plate.resolvedStyle.display == DisplayStyle.Flex && _plate.worldBound.Contains(p))
                return true;
            foreach (VisualElement chip in _groupChips)
                if (chip.resolvedStyle.display == DisplayStyle.Flex && chip.worldBound.Contains(p))
                    return true;
            return false;
        }

        public void Refresh(KingCommand king, MatchState ms, Team team)
        {
            _king = king;
            _own.Clear();
            float now = Time.time;
            foreach (Unit u in Unit.All)
            {
                if (KingCommand.IsCommandable(u, team))
                {
                    _own[u.ObjectId] = u;
                    // the hurt ones pulse briefly (for both kind tiles and single tiles)
                    if (_lastHealth.TryGetValue(u.ObjectId, out int was) && u.Health < was)
                    {
                        _hitAt[u.ObjectId] = now;
                        UnitSlot? s = KingCommand.SlotOf(u);
                        if (s.HasValue) _slotHitAt[(int)s.Value] = now;
                    }
                    _lastHealth[u.ObjectId] = u.Health;
                }
            }
            // forget units that are gone once the dictionaries grow too large
            if (_lastHealth.Count > _own.Count * 2 + 16)
            {
                var stale = new List<int>();
                foreach (int k in _lastHealth.Keys) if (!_own.ContainsKey(k)) stale.Add(k);
                foreach (int k in stale) { _lastHealth.Remove(k); _hitAt.Remove(k); }
            }

            // This must run after _own is filled: group members are looked up in _own, so dead or
            // foreign units drop out of the counts.
            RefreshGroups(king);

            IReadOnlyList<Unit> sel = king.Selected;
            bool any = sel.Count > 0;
            AnySelected = any;
            bool singles = any && UnitPanelRules.ShowSingles(sel.Count);

            // Example signatures: "S,12,40" for two single tiles, "G,4x3,6x1" for a grouped
            // selection with three of slot 4 and one of slot 6, "O,..." for the overview. Any unit
            // joining, leaving or changing kind changes the string. A health change does not.
            var sb = new StringBuilder(any ? (singles ? "S" : "G") : "O");
            if (singles)
                foreach (Unit u in Sorted(sel)) sb.Append(',').Append(u.ObjectId);
            else
            {
                _slotBuffer.Clear();
                if (any)
                    foreach (Unit u in sel)
                    {
                        UnitSlot? s = KingCommand.SlotOf(u);
                        if (s.HasValue) _slotBuffer.Add(s.Value);
                    }
                else
                    foreach (Unit u in _own.Values)
                    {
                        UnitSlot? s = KingCommand.SlotOf(u);
                        if (s.HasValue) _slotBuffer.Add(s.Value);
                    }
                foreach (var (s, n) in UnitPanelRules.Count(_slotBuffer))
                    sb.Append(',').Append((int)s).Append('x').Append(n);
            }
            // Tiles are rebuilt only on a new signature. Health bars and stars are updated on the
            // existing tiles in the loop below, so they stay current without a rebuild.
            string sig = sb.ToString();
            if (sig != _sig)
            {
                _sig = sig;
                Rebuild(king, singles, any);
            }

            if (any)
                _title.text = Loc.F("SELECTION · {0}", sel.Count);
            else
            {
                KingdomStats stats = ms.Stats(team);
                _title.text = Loc.F("EXPEDITION · population {0} / {1}", stats.PopUsed, stats.PopCap);
            }
            Tooltip = TooltipText(king);
            RefreshCmdBlocks(king);
            // the tooltip, or else the click hints for what is shown
            _help.text = Tooltip ?? Loc.T(!any ? "Click: select all of this kind · Double-click: look at them"
                : singles ? "Click: only this one · Ctrl+click: all of this kind · Shift+click: drop · Double-click: look at it"
                : "Click: keep this kind · Shift+click: drop this kind");
            _help.EnableInClassList("hover", Tooltip != null);
            // the plate only with tiles, and not in console form
            _plate.style.display = !_console && _tileList.Count > 0 && (any || !MarshalHud.Showing)
                ? DisplayStyle.Flex : DisplayStyle.None;

            // the card instead of tiles when exactly one unit is selected
            bool showCard = sel.Count == 1 && sel[0] != null && KingCommand.SlotOf(sel[0]).HasValue;
            _card.style.display = showCard ? DisplayStyle.Flex : DisplayStyle.None;
            // in the console form the tiles are hidden without a selection
            _tiles.style.display = showCard || (_console && !any) ? DisplayStyle.None : DisplayStyle.Flex;
            if (showCard) RefreshCard(sel[0]);

            bool showSummary = any && !showCard;
            _summary.style.display = showSummary ? DisplayStyle.Flex : DisplayStyle.None;
            if (showSummary)
                _summary.text = Summary(sel);

            if (any)
                RefreshCommands(king);
            else
            {
                _cmds.style.display = DisplayStyle.None;
                // The empty signature forces a full rebuild, including a hover reset, the next
                // time something is selected.
                _cmdSig = ""; // the command list is computed fresh when one is selected again
            }

            // the health pulse – kind tiles by slot, single tiles by unit
            foreach (Tile t in _tileList)
            {
                // The slot check needs a time above zero because the array starts at zero: without
                // it every kind tile would pulse for the first two seconds of play. A single tile
                // pulses 0.5 s after its unit lost health, a kind tile 2 s after any unit of its
                // kind did.
                bool h = t.Unit != null ? _hitAt.TryGetValue(t.Unit.ObjectId, out float at) && now - at < FlashSeconds
                    : now - _slotHitAt[(int)t.Slot] < SlotFlashSeconds && _slotHitAt[(int)t.Slot] > 0f;
                t.Root.EnableInClassList("hit", h);
                if (t.Unit != null)
                {
                    Unit u = t.Unit;
                    SetFill(t.Fill, u.Health, u.MaxHealth);
                    var guard = u.GetComponent<GuardAI>();
                    t.Stars.text = guard != null && guard.Notches > 0 ? new string('★', guard.Notches) : "";
                }
            }
        }

        // The groups row: each chip shows its main kind's icon and its member count
        private void RefreshGroups(KingCommand king)
        {
            bool any = false;
            for (int i = 0; i < GroupSlots.Length; i++)
            {
                _slotBuffer.Clear();
                foreach (int id in king.GroupMembers(GroupSlots[i]))
                    if (_own.TryGetValue(id, out Unit u))
                    {
                        UnitSlot? s = KingCommand.SlotOf(u);
                        if (s.HasValue) _slotBuffer.Add(s.Value);
                    }
                UnitSlot? main = UnitPanelRules.Main(_slotBuffer);
                bool empty = !main.HasValue;
                _groupChips[i].EnableInClassList("empty", empty);
                _groupCounts[i].text = empty ? "–" : _slotBuffer.Count.ToString();
                // the main kind's icon, none for an empty group
                _groupIcons[i].style.backgroundImage = empty || _icons[(int)main.Value] == null
                    ? StyleKeyword.None : new StyleBackground(_icons[(int)main.Value]);
                _groupIcons[i].style.display = empty ? DisplayStyle.None : DisplayStyle.Flex;
                _groupEmpty[i] = empty;
                any |= !empty;
            }
            // empty chips are hidden, except the first few while no group has members
            for (int i = 0; i < GroupSlots.Length; i++)
                _groupChips[i].style.display = _groupEmpty[i] && (any || i >= HintChips) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private readonly bool[] _groupEmpty = new bool[GroupSlots.Length];

        // By kind rank, then by id
        private static List<Unit> Sorted(IReadOnlyList<Unit> sel)
        {
            var list = new List<Unit>();
            foreach (Unit u in sel)
                if (u != null && KingCommand.SlotOf(u).HasValue) list.Add(u);
            list.Sort((a, b) =>
            {
                // Value is safe here because the filter above kept only units with a slot.
                int c = UnitPanelRules.Rank(KingCommand.SlotOf(a).Value).CompareTo(UnitPanelRules.Rank(KingCommand.SlotOf(b).Value));
                return c != 0 ? c : a.ObjectId.CompareTo(b.ObjectId);
            });
            return list;
        }

        private void Rebuild(KingCommand king, bool singles, bool any)
        {
            _tiles.Clear();
            _tileList.Clear();
            _hoverTile = null;
            if (singles)
            {
                foreach (Unit u in Sorted(king.Selected))
                    AddTile(u, KingCommand.SlotOf(u).Value, 0, false);
                return;
            }

            _slotBuffer.Clear();
            if (any)
                foreach (Unit u in king.Selected)
                {
                    UnitSlot? s = KingCommand.SlotOf(u);
                    if (s.HasValue) _slotBuffer.Add(s.Value);
                }
            else
                foreach (Unit u in _own.Values)
                {
                    UnitSlot? s = KingCommand.SlotOf(u);
                    if (s.HasValue) _slotBuffer.Add(s.Value);
                }
            foreach (var (s, n) in UnitPanelRules.Count(_slotBuffer))
                AddTile(null, s, n, !any);
        }

        private void AddTile(Unit u, UnitSlot slot, int count, bool overview)
        {
            var t = new Tile { Unit = u, Slot = slot };
            t.Root = new VisualElement();
            t.Root.AddToClassList("unit-tile");
            if (overview) t.Root.AddToClassList("wide");

            t.Icon = new VisualElement();
            t.Icon.AddToClassList("unit-tile-icon");
            var tex = _icons[(int)slot];
            if (tex != null) t.Icon.style.backgroundImage = new StyleBackground(tex);
            t.Root.Add(t.Icon);

            t.Stars = new Label(""); t.Stars.AddToClassList("unit-tile-stars");
            t.Root.Add(t.Stars);

            if (u != null)
            {
                var bar = new VisualElement();
                bar.AddToClassList("unit-tile-bar");
                t.Fill = new VisualElement();
                t.Fill.AddToClassList("unit-tile-fill");
                bar.Add(t.Fill);
                t.Root.Add(bar);
            }
            else
            {
                // Overview tiles carry the kind name with the count. Tiles in a selection carry
                // only "×" and the count.
                t.Count = new Label(overview ? Loc.T(UnitPanelRules.NameOf(slot)) + " " + count : "×" + count);
                t.Count.AddToClassList("unit-tile-count");
                t.Root.Add(t.Count);
            }

            foreach (VisualElement ch in t.Root.Children())
                ch.pickingMode = PickingMode.Ignore;
            t.Root.RegisterCallback<ClickEvent>(e => OnTileClick(t, e, overview));
            t.Root.RegisterCallback<PointerEnterEvent>(_ => _hoverTile = t);
            // Same rule as the chips: a leave only clears the hover it set itself.
            t.Root.RegisterCallback<PointerLeaveEvent>(_ => { if (_hoverTile == t) _hoverTile = null; });
            _tiles.Add(t.Root);
            _tileList.Add(t);
        }

        private void OnTileClick(Tile t, ClickEvent e, bool overview)
        {
            KingCommand king = _king;
            if (king == null) return;
            // A double-click's first click has already done the single-click action. The second
            // click adds the look-at on top.
            bool dbl = e.clickCount >= 2;

            // overview: one click selects just that kind
            if (overview)
            {
                king.SelectSlot(t.Slot);       // only that kind
                if (dbl) king.LookAtSelection();
                return;
            }
            if (t.Unit == null) // a kind tile in the selection
            {
                // Shift drops the kind. A plain click narrows the selection to it.
                if (e.shiftKey) king.DeselectSlot(t.Slot);
                else king.KeepSlot(t.Slot);    // plain click: KEEP this kind (docs/07)
                if (dbl) king.LookAtSelection(); // look at the whole selection
                return;
            }
            // a single tile: double-click selects only him and looks at him
            if (dbl) { king.SelectOnly(t.Unit); king.LookAt(t.Unit); return; }
            if (e.shiftKey) king.Deselect(t.Unit);
            else if (e.ctrlKey || e.commandKey) king.KeepSlot(t.Slot); // all of his same kind
            else king.SelectOnly(t.Unit);
        }

        private static void SetFill(VisualElement fill, int health, int max)
        {
            if (fill == null) return;
            // With max zero the bar shows full. The fraction is clamped, so 30 of 120 gives 25 %
            // and health above max still gives 100 %.
            float f = max > 0 ? Mathf.Clamp01((float)health / max) : 1f;
            fill.style.width = Length.Percent(f * 100f);
            // The bands are exclusive, so at most one of "mid" and "low" is set. Band 2 clears
            // both.
            int band = UnitPanelRules.HealthBand(health, max); // 2 healthy · 1 hurt · 0 low
            fill.EnableInClassList("mid", band == 1);
            fill.EnableInClassList("low", band == 0);
        }

        // commands first, then the group chips, then the single tiles
        private string TooltipText(KingCommand king)
        {
            // The bounds check keeps a stale index from reading past a list that has shrunk.
            if (_hoverCmd >= 0 && _hoverCmd < _cmdList.Count) return Loc.T(_cmdList[_hoverCmd].tip);
            if (_hoverGroup >= 0)
            {
                int slot = GroupSlots[_hoverGroup];
                int n = 0;
                // Only members still in _own are counted, so dead units do not inflate the number.
                foreach (int id in king.GroupMembers(slot))
                    if (_own.ContainsKey(id)) n++;
                return n > 0
                    ? Loc.F("Group {0}: {1} – press {0} (twice: look at it)", slot, n)
                    : Loc.F("Group {0}: empty – Ctrl+{0} stores the selection", slot);
            }
            Tile t = _hoverTile;
            if (t == null) return null;
            if (t.Unit != null)
            {
                Unit u = t.Unit;
                var guard = u.GetComponent<GuardAI>();
                // Like the card, the nickname only replaces the kind name once the gunman has a
                // notch.
                string nick = guard != null && guard.Notches > 0 ? Loc.T(guard.Nickname)
                    : Loc.T(UnitPanelRules.NameOf(t.Slot));
                string kills = guard != null && guard.Kills > 0 ? "  ·  " + Loc.F("kills: {0}", guard.Kills) : "";
                return nick + "  " + u.Health + "/" + u.MaxHealth + kills;
            }
            return null;
        }
    }
}
