/*
 * Builds and runs a UI Toolkit panel for the local player in the Marshal role, plus a banner for
 * an order waiting to be placed. Create makes one persistent GameObject with a UIDocument after
 * the first scene load, and Start builds the element tree once. Each frame, Update decides
 * visibility from the local avatar, the MatchState and other overlays, then refills the squad
 * boxes from PlayerAvatar.All and the deputies line from Unit.All. Buttons route escort, call
 * answers and orders through the avatar's KingCommand. An armed order outlives the panel and is
 * placed by UpdateArmed on a left-click raycast, while the static call slots accept calls even
 * when no panel exists.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>The King's command sheet: with the overview key held during a match, the King sees
    ///   his squads, their members, the escort permissions and open squad calls, and the support
    ///   units on his side. From here he allows or withdraws escorts, answers squad calls and arms
    ///   an order for a squad, which is then placed by a left click on the map (right click or
    ///   Escape cancels).
    /// </summary>
    public class ArmyOverview : MonoBehaviour
    {
        /// <summary>
        /// The single instance set by Create; every static accessor reports false while it is null.
        /// </summary>
        static ArmyOverview _instance;

        UIDocument _doc;
        VisualElement _root, _panel, _armed;
        Label _title, _hint, _deputiesTitle, _deputies, _armedText;
        bool _showing;
        /// <summary>
        /// -1 means no order is armed; otherwise this is the squad index that the next map click
        /// orders.
        /// </summary>
        int _armSquad = -1;
        MarkerKind _armKind;
        /// <summary>
        /// Frame up to which CapturesMouse stays true after an order is placed or cancelled, so
        /// code asking it ignores that click for one more frame.
        /// </summary>
        int _swallowFrame = -1;
        KingCommand _king;
        /// <summary>
        /// One box per squad index 0..3; Update pairs box i with the i-th list from
        /// ArmyOverviewRules.BySquad.
        /// </summary>
        readonly SquadBox[] _boxes = new SquadBox[4];
        readonly System.Collections.Generic.List<SquadMemberInfo> _members = new System.Collections.Generic.List<SquadMemberInfo>();
        /// <summary>
        /// Indexed by the UnitSlot value cast to byte, so every slot in DeputySlots must be below
        /// 9; cleared and reused each refresh.
        /// </summary>
        readonly int[] _cnt = new int[9];
        /// <summary>
        /// Static and indexed by squad, so calls heard before the panel exists or while it is
        /// hidden are kept until answered, forgotten or expired.
        /// </summary>
        static readonly HeardCall[] _calls = new HeardCall[4];

        /// <summary>The support unit slots counted in the deputies line.</summary>
        static readonly UnitSlot[] DeputySlots = { UnitSlot.Pistolero, UnitSlot.Shotgunner, UnitSlot.Rifleman,
                                                   UnitSlot.Doctor, UnitSlot.Cannon, UnitSlot.Gatling };

        public static bool Showing { get { return _instance != null && _instance._showing; } }
        /// <summary>Whether an order is armed and waiting for a click on the map.</summary>
        public static bool Armed { get { return _instance != null && _instance._armSquad >= 0; } }
        /// <summary>Whether the panel, or an order being taken by click, is absorbing the mouse this frame.</summary>
        public static bool CapturesMouse
        {
            // Example: a cancel on frame 100 sets _swallowFrame to 101, so this stays true on
            // frames 100 and 101 even with the panel closed and nothing armed.
            get { return _instance != null && (_instance._showing || _instance._armSquad >= 0 || Time.frameCount <= _instance._swallowFrame); }
        }

        /// <summary>
        /// Drops the instance and overwrites every call slot with the default value, whose Open is
        /// false.
        /// </summary>
        internal static void ResetStatics()
        {
            _instance = null;
            for (int i = 0; i < _calls.Length; i++) _calls[i] = new HeardCall();
        }

        /// <summary>A squad call heard: it stays open until answered or timed out.</summary>
        public static void ReceiveCall(int squad, SquadCallKind kind, Vector3 at)
        {
            if (!SquadRules.IsSquad(squad)) return;
            // A new call for the same squad replaces the older one; When is the start of the
            // 120-second expiry checked in UpdateBox.
            _calls[squad] = new HeardCall { Open = true, Kind = kind, At = at, When = Time.time };
        }
        /// <summary>The King answered the call: the question mark is spent.</summary>
        public static void ForgetCall(int squad)
        {
            if (SquadRules.IsSquad(squad)) _calls[squad] = new HeardCall();
        }

        #region Construction
        // RuntimeInitializeOnLoadMethod: created after the first scene load, so the panel needs no
        // scene change. Batch mode gets none.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Guards against a second instance; in batch mode no panel is made, so all static
            // accessors stay false.
            if (_instance != null || Application.isBatchMode) return;
            PanelSettings ps = Resources.Load<PanelSettings>("UI/GamePanel");
            // Without these panel settings no object is created at all.
            if (ps == null) return;
            GameObject go = new GameObject("ArmyOverview");
            DontDestroyOnLoad(go);
            UIDocument doc = go.AddComponent<UIDocument>();
            doc.panelSettings = ps;
            doc.sortingOrder = 4f;           // over the HUD
            _instance = go.AddComponent<ArmyOverview>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Build waits for Start because AddComponent runs Awake before Create assigns _doc; by
        /// Start the document is set.
        /// </summary>
        void Start() { Build(); }

        /// <summary>
        /// Splits the class string on spaces and skips empty pieces, so "a  b" adds two classes and
        /// no empty one; L and B repeat the same loop.
        /// </summary>
        static VisualElement E(string cls)
        {
            VisualElement e = new VisualElement();
            foreach (string c in cls.Split(' '))
                if (c.Length > 0) e.AddToClassList(c);
            return e;
        }
        static Label L(string cls, string text = "") { Label l = new Label(text); foreach (string c in cls.Split(' ')) if (c.Length > 0) l.AddToClassList(c); return l; }
        static Button B(string cls, System.Action click) { Button b = new Button(click); foreach (string c in cls.Split(' ')) if (c.Length > 0) b.AddToClassList(c); return b; }
        static void SetClass(VisualElement e, string cls, bool on)
        {
            if (on) e.AddToClassList(cls); else e.RemoveFromClassList(cls);
        }
        /// <summary>
        /// DisplayStyle.None removes the element from layout, not just from view.
        /// </summary>
        static void Show(VisualElement e, bool on)
        {
            e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void Build()
        {
            VisualElement root = _doc.rootVisualElement;
            // Both style sheets are optional; a missing one is skipped and the elements stay
            // unstyled by it.
            StyleSheet legacy = Resources.Load<StyleSheet>("UI/Hud");
            if (legacy != null) root.styleSheets.Add(legacy);
            StyleSheet skin = Resources.Load<StyleSheet>("UI/ArmyOverview");
            if (skin != null) root.styleSheets.Add(skin);

            _root = E("hud-root");
            // The full-screen root ignores picking so it does not block clicks meant for other
            // panels or the map.
            _root.pickingMode = PickingMode.Ignore;
            root.Add(_root);

            _panel = E("ao-panel");
            VisualElement head = E("ao-head");
            _title = L("ao-title", ""); _hint = L("ao-hint", "");
            head.Add(_title); head.Add(_hint);
            _panel.Add(head);

            VisualElement squads = E("ao-squads");
            for (int i = 0; i < _boxes.Length; i++) { _boxes[i] = BuildBox(i); squads.Add(_boxes[i].Root); }
            _panel.Add(squads);

            _deputiesTitle = L("ao-section", ""); _deputies = L("ao-deputies", "");
            _panel.Add(_deputiesTitle);
            _panel.Add(_deputies);

            // The panel starts hidden; Update shows it only while the overview is wanted.
            Show(_panel, false);
            _root.Add(_panel);

            _armed = E("ao-armed");
            // The banner ignores picking so the map click that places the order goes through it.
            _armed.pickingMode = PickingMode.Ignore;
            _armedText = L("ao-armed-text", "");
            _armed.Add(_armedText);
            Show(_armed, false);
            _root.Add(_armed);
        }

        SquadBox BuildBox(int squad)
        {
            SquadBox b = new SquadBox { Squad = squad, Root = E("ao-squad") };
            b.Name = L("ao-squad-name", ""); b.Line = L("ao-squad-line", "");
            b.Root.Add(b.Name); b.Root.Add(b.Line);

            VisualElement escortRow = E("ao-row");
            // Each lambda captures its own squad parameter, so every box's button acts on its own
            // squad.
            b.Escort = L("ao-escort", ""); b.EscortBtn = B("ao-btn", () => ToggleEscort(squad));
            escortRow.Add(b.Escort); escortRow.Add(b.EscortBtn);
            b.Root.Add(escortRow);

            b.Call = E("ao-call");
            b.CallText = L("ao-call-text", "");
            VisualElement answerRow = E("ao-row");
            b.Yes = B("ao-btn yes", () => Answer(squad, true));
            b.No = B("ao-btn no", () => Answer(squad, false));
            answerRow.Add(b.Yes); answerRow.Add(b.No);
            b.Call.Add(b.CallText); b.Call.Add(answerRow);
            Show(b.Call, false);
            b.Root.Add(b.Call);

            VisualElement ordersRow = E("ao-row ao-orders");
            // This order must match the kinds array in UpdateBox, which labels and highlights
            // Orders[k] by the same index.
            MarkerKind[] kinds = { MarkerKind.Rally, MarkerKind.Defend, MarkerKind.Attack };
            for (int k = 0; k < kinds.Length; k++)
            {
                // Copied to a per-iteration local because the loop variable k is shared across
                // iterations; each lambda keeps its own kind.
                MarkerKind kind = kinds[k];
                b.Orders[k] = B("ao-btn ao-order", () => Arm(squad, kind));
                b.Orders[k].style.borderLeftColor = MarkerView.KindColor(kind);
                ordersRow.Add(b.Orders[k]);
            }
            b.Root.Add(ordersRow);

            b.Members = E("ao-members");
            b.Root.Add(b.Members);
            return b;
        }

        /// <summary>
        /// Rows are only ever added; UpdateBox hides the ones a smaller squad does not use and
        /// reuses them later.
        /// </summary>
        MemberRow AddRow(SquadBox b)
        {
            MemberRow r = new MemberRow { Root = E("ao-member"), Name = L("ao-m-name", ""), Class = L("ao-m-class", ""), State = L("ao-m-state", "") };
            r.Bar = E("ao-m-bar"); r.Fill = E("ao-m-fill"); r.Bar.Add(r.Fill);
            VisualElement top = E("ao-row");
            top.Add(r.Name); top.Add(r.Class);
            r.Root.Add(top); r.Root.Add(r.Bar); r.Root.Add(r.State);
            b.Members.Add(r.Root);
            b.Rows.Add(r);
            return r;
        }
        #endregion

        #region Actions
        void ToggleEscort(int squad)
        {
            MatchState ms = MatchState.Instance;
            PlayerAvatar me = PlayerAvatar.Local;
            if (_king == null || ms == null || me == null) return;
            // Asks for the opposite of the escort state MatchState reports now; the label only
            // flips once MatchState reflects the change.
            _king.RequestEscort(squad, !ms.EscortAllowed(me.Team, squad));
        }
        void Answer(int squad, bool yes)
        {
            // The call is forgotten locally even when no KingCommand is known, so the question
            // mark disappears either way.
            if (_king != null) _king.RequestAnswerSquadCall(squad, yes);
            ForgetCall(squad);
        }
        /// <summary>
        /// Only records the choice; UpdateArmed places the order later. Arming again replaces the
        /// previous squad and kind.
        /// </summary>
        void Arm(int squad, MarkerKind kind)
        {
            _armSquad = squad;
            _armKind = kind;
        }
        void Disarm() { _armSquad = -1; }
        #endregion

        #region Update
        void Update()
        {
            if (_root == null) return;
            PlayerAvatar me = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            KingCommand king = me != null ? me.GetComponent<KingCommand>() : null;
            _king = king;
            // A non-null king implies me is non-null. The panel matters only to the local Marshal
            // while the match has no winner.
            bool relevant = king != null && me.Role == Role.Marshal && ms != null && ms.Winner == Team.None;
            bool otherOverlay = PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen;
            // hidden while the Gunslinger HUD is disabled
            bool want = relevant && !otherOverlay && KingCommand.LocalOverviewHeld && !GunslingerHud.Disabled;
            // Acts only on a change of state; opening frees the cursor unless the King has
            // descended, and closing does not lock it again here.
            if (want != _showing)
            {
                _showing = want;
                Show(_panel, want);
                if (want && !king.Descended) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            }
            // no King in a running match: any armed order is void
            if (!relevant) { Disarm(); Show(_armed, false); return; }
            // Runs even when the panel is hidden, because an armed order is placed only after the
            // panel closes.
            UpdateArmed(king);
            if (!_showing) return;

            Team myTeam = me.Team;
            _title.text = Loc.T("ARMY OVERVIEW");
            _hint.text = Loc.T("Tab held: overview · tap Tab: into the fight");

            // the players of this side
            _members.Clear();
            // Only Gunslingers of the local team are listed as squad members; null entries are
            // skipped.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p == null || p.Team != myTeam || p.Role != Role.Gunslinger) continue;
                _members.Add(new SquadMemberInfo
                {
                    Id = p.ObjectId, Squad = p.Squad, Name = p.DisplayName, Class = p.Class,
                    Alive = !p.Dead, Leader = p.SquadLeader,
                    Health = p.Unit != null ? p.Unit.Health : 0,
                    MaxHealth = p.Unit != null ? p.Unit.MaxHealth : 0,
                    RespawnIn = p.RespawnIn
                });
            }
            // Must yield at least four lists, one per box.
            System.Collections.Generic.List<SquadMemberInfo>[] by = ArmyOverviewRules.BySquad(_members);

            for (int i = 0; i < _boxes.Length; i++) UpdateBox(_boxes[i], by[i], ms, myTeam);

            // the deputies of this side
            UpdateDeputies(myTeam);
        }

        void UpdateBox(SquadBox b, System.Collections.Generic.List<SquadMemberInfo> list, MatchState ms, Team team)
        {
            int squad = b.Squad;
            b.Name.text = Loc.T(SquadRules.NameOf(squad)).ToUpperInvariant();
            // Example: three members, two alive, prints squad name, "2/3 on their feet" and the
            // pooled percent from HealthPercent.
            b.Line.text = list.Count == 0 ? Loc.T("nobody")
                : Loc.F("{0} · {1}/{2} on their feet · health {3} %", Loc.T(SquadRules.NameOf(squad)),
                        ArmyOverviewRules.AliveCount(list), list.Count, ArmyOverviewRules.HealthPercent(list));

            bool esc = ms.EscortAllowed(team, squad);
            b.Escort.text = Loc.T(esc ? "escort allowed" : "no escort");
            SetClass(b.Escort, "on", esc);
            b.EscortBtn.text = Loc.T(esc ? "Withdraw escort" : "Allow escort");
            SetClass(b.Root, "escort", esc);
            SetClass(b.Root, "empty", list.Count == 0);

            HeardCall call = _calls[squad];
            // Expires a call 120 seconds after it was heard, clearing the static slot too: heard
            // at 10 s, it is gone at 130 s.
            if (call.Open && Time.time - call.When >= 120f) { _calls[squad] = new HeardCall(); call = new HeardCall(); }
            Show(b.Call, call.Open);
            if (call.Open)
            {
                // The age rounds down, so 59.7 seconds shows as 59 s.
                b.CallText.text = Loc.F("{0} · {1} s ago", Loc.T(SquadCallRules.Name(call.Kind)), Mathf.FloorToInt(Time.time - call.When));
                b.Yes.text = Loc.T(SquadCallRules.ButtonYes(call.Kind));
                b.No.text = Loc.T(SquadCallRules.ButtonNo(call.Kind));
                SetClass(b.Call, "fire", call.Kind == SquadCallKind.UnderFire);
            }

            MarkerKind[] kinds = { MarkerKind.Rally, MarkerKind.Defend, MarkerKind.Attack };
            for (int k = 0; k < b.Orders.Length; k++)
            {
                b.Orders[k].text = Loc.T(SquadOrderRules.ButtonName(kinds[k]));
                // Orders can't be armed for a squad with no members.
                b.Orders[k].SetEnabled(list.Count > 0);
                SetClass(b.Orders[k], "armed", _armSquad == squad && _armKind == kinds[k]);
            }

            while (b.Rows.Count < list.Count) AddRow(b);
            // Rows past the list length are hidden rather than removed, so they can be reused.
            for (int i = 0; i < b.Rows.Count; i++)
            {
                MemberRow r = b.Rows[i];
                bool used = i < list.Count;
                Show(r.Root, used);
                if (!used) continue;
                SquadMemberInfo m = list[i];
                r.Name.text = (m.Leader ? "★ " : "") + m.Name;
                r.Class.text = Loc.T(ClassRules.Name(m.Class));
                SetClass(r.Root, "dead", !m.Alive);
                SetClass(r.Root, "leader", m.Leader);
                Show(r.Bar, m.Alive);
                if (m.Alive)
                {
                    // A MaxHealth of zero gives a full bar instead of dividing by zero; 45 of 60
                    // gives 75 %.
                    float f = m.MaxHealth > 0 ? Mathf.Clamp01((float)m.Health / m.MaxHealth) : 1f;
                    r.Fill.style.width = Length.Percent(f * 100f);
                    // Band 1 adds the "mid" class and band 0 adds "low"; any other band clears
                    // both.
                    int band = UnitPanelRules.HealthBand(m.Health, m.MaxHealth);
                    SetClass(r.Fill, "mid", band == 1);
                    SetClass(r.Fill, "low", band == 0);
                    r.State.text = "";
                }
                else
                {
                    // Rounds up, so 2.1 s left shows "back in 3 s"; zero or less shows just
                    // "down".
                    int s = Mathf.CeilToInt(m.RespawnIn);
                    r.State.text = s > 0 ? Loc.F("down · back in {0} s", s) : Loc.T("down");
                }
                Show(r.State, !m.Alive);
            }
        }

        void UpdateDeputies(Team team)
        {
            System.Array.Clear(_cnt, 0, _cnt.Length);
            int hp = 0, hpMax = 0;
            foreach (Unit u in Unit.All)
            {
                if (!KingCommand.IsCommandable(u, team)) continue;
                UnitSlot? sl = KingCommand.SlotOf(u);
                // Units with no slot, or a slot outside DeputySlots, are skipped and add nothing
                // to the health total.
                if (sl == null || System.Array.IndexOf(DeputySlots, sl.Value) < 0) continue;
                _cnt[(byte)sl.Value]++;
                hp += u.Health; hpMax += u.MaxHealth;
            }
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            foreach (UnitSlot s in DeputySlots)
                if (_cnt[(byte)s] > 0) parts.Add(Loc.T(UnitPanelRules.NameOf(s)) + " " + _cnt[(byte)s]);
            _deputiesTitle.text = Loc.T("MARSHAL'S MEN");
            // Health is pooled over all counted deputies: 150 of 200 shows 75 %; a total maximum
            // of zero shows 100 %.
            _deputies.text = parts.Count == 0 ? Loc.T("nobody")
                : string.Join("  ·  ", parts) + "  ·  " + Loc.F("health {0} %", hpMax > 0 ? Mathf.RoundToInt(100f * hp / hpMax) : 100);
        }

        void UpdateArmed(KingCommand king)
        {
            if (_armSquad < 0) { Show(_armed, false); return; }
            Mouse mouse = Mouse.current;
            Keyboard key = Keyboard.current;
            // Escape, a right click, a missing KingCommand or a descended King all void the armed
            // order.
            bool cancel = king == null || king.Descended || (key != null && key.escapeKey.wasPressedThisFrame)
                          || (mouse != null && mouse.rightButton.wasPressedThisFrame);
            if (cancel)
            {
                // Covers the next frame so the right click or Escape that cancelled is not also
                // taken as input elsewhere.
                _swallowFrame = Time.frameCount + 1;
                Disarm(); Show(_armed, false);
                return;
            }
            Show(_armed, true);
            _armedText.text = Loc.F("Click on the map: order for squad {0} (RMB: cancel)", Loc.T(SquadRules.NameOf(_armSquad))) + "  ·  " + Loc.T(MarkerView.KindText(_armKind));

            // Placement only counts while the panel is closed, so clicks on panel buttons never
            // place an order.
            if (_showing || mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            // don't steal the click from the build bar or the Marshal HUD
            if (BuildBar.PointerOver || MarshalHud.PointerOver) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Ray ray = cam.ScreenPointToRay(mouse.position.ReadValue());
            // Casts against all layers up to 3000 units, ignoring triggers; a miss keeps the order
            // armed for another click.
            if (!Physics.Raycast(ray, out RaycastHit hit, 3000f, ~0, QueryTriggerInteraction.Ignore)) return;
            // The hit point is passed through GameMap.OnGround before the order is sent.
            king.RequestSquadOrder(_armSquad, _armKind, GameMap.OnGround(hit.point));
            _swallowFrame = Time.frameCount + 1;
            Disarm(); Show(_armed, false);
        }
        #endregion

        /// <summary>
        /// The default value, with Open false, stands for "no call" in each slot.
        /// </summary>
        struct HeardCall { public bool Open; public SquadCallKind Kind; public Vector3 At; public float When; }

        /// <summary>
        /// The elements of one squad's box, plus its reusable member rows; Orders follows the
        /// Rally, Defend, Attack order.
        /// </summary>
        sealed class SquadBox
        {
            public int Squad;
            public VisualElement Root, Members, Call;
            public Label Name, Line, Escort, CallText;
            public Button EscortBtn, Yes, No;
            public readonly Button[] Orders = new Button[3];
            public readonly System.Collections.Generic.List<MemberRow> Rows = new System.Collections.Generic.List<MemberRow>();
        }
        sealed class MemberRow
        {
            public VisualElement Root, Bar, Fill;
            public Label Name, Class, State;
        }
    }
}
