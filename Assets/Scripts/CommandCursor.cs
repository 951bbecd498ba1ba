using UnityEngine;
using UnityEngine.InputSystem;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// Draws the in-game pointer badge and a card naming what the pointer is over while you are commanding.
    public class CommandCursor : MonoBehaviour
    {
        static CommandCursor _instance;

        /// <summary>
        /// Clears both statics so a new run starts with no instance and reads the real mouse again.
        /// </summary>
        internal static void ResetStatics()
        {
            _instance = null;
            TestCursor = null;
        }

        /// Tests put the cursor somewhere without a mouse behind it; unset it and it falls back to the mouse.
        public static System.Nullable<Vector2> TestCursor;

        /// The cursor is over a unit, or a placement card is showing.
        public static bool ShowsUnit
        {
            get { return _instance != null && (_instance._unit != null || _instance._placingCard); }
        }

        /// What a left click here would do — the tests read this instead of trying to click a cursor they cannot see.
        public static CursorAction CurrentAction { get { return _instance != null ? _instance._action : CursorAction.None; } }
        /// The card as the cursor last read it — the name and the line beside it.
        /// Null when the cursor is over no unit.
        public static string CurrentCard { get { return _instance != null && _instance._unit != null ? _instance._title + " | " + _instance._line : null; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // At most one cursor, and none in batch mode, where there is no screen to draw on.
            if (_instance != null || Application.isBatchMode) return;
            var go = new GameObject("CommandCursor");
            // Create runs once per session, so the object has to outlive later scene loads.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CommandCursor>();
        }

        void Awake()
        {
            // Badges are indexed by the action's enum value. Only Attack and Garrison get a
            // texture, so every other action draws no badge.
            _badges[(int)CursorAction.Attack] = Resources.Load<Texture2D>("UI/Icons/mark_attack");
            _badges[(int)CursorAction.Garrison] = Resources.Load<Texture2D>("UI/Icons/icon_tower");
        }

        /// <summary>
        /// A test position wins over the mouse. With neither one, the pointer reads as (0, 0).
        /// </summary>
        static Vector2 Mouse2 => TestCursor ?? (Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero);

        /// <summary>
        /// Returns the local KingCommand only while commanding is possible: no menu open, not
        /// descended or looking through eyes, alive, and no winner yet. Otherwise null.
        /// </summary>
        static KingCommand MarshalKing()
        {
            var me = PlayerAvatar.Local;
            if (me == null || GunslingerHud.Disabled || PauseMenu.IsOpen || SettingsScreen.IsOpen || HowToPlay.IsOpen) return null;
            var k = me.GetComponent<KingCommand>();
            if (k == null || !k.enabled || k.Descended || k.LookingThroughEyes || !me.Unit.Alive) return null;
            var m = MatchState.Instance;
            return m != null && m.Winner == Team.None ? k : null;
        }

        void Update()
        {
            // Probes at most every 0.08 s (about 12 a second) of unscaled time, so the card keeps
            // updating while time is scaled down or stopped.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.08f;
            Probe();
        }

        /// Reads what is under the cursor: what unit it is over, or what the left click would do, so the same card can show either.
        void Probe()
        {
            // Everything is reset first, so any early return below leaves no card, no badge and no
            // action.
            _active = false;
            _placingCard = false;   // this frame's card, probed fresh like the rest
            _unit = null; _title = _line = _hint = null; _action = CursorAction.None;
            var k = MarshalKing();
            var cam = Camera.main;
            if (k == null || cam == null || (Mouse.current == null && !TestCursor.HasValue)) return;
            Vector2 m = Mouse2;
            // A test position skips the panel checks, so a test is never blocked by a panel.
            if (!TestCursor.HasValue && (BuildBar.PointerOver || MessageFeed.PointerOver || ObjectivesPanel.PointerOver || MarshalHud.PointerOver || Minimap.Contains(m)))
                return;   // the build bar, the message feed, the objectives panel, the marshal HUD or the minimap beat it — nothing is drawn
            _active = true;
            Team mine = PlayerAvatar.Local.Team;
            _placingBad = false;
            _placingCard = k.Placing;
            // While placing, the card shows the building and either its problem or the controls.
            // No unit or action is read.
            if (k.Placing)
            {
                _title = Loc.T(KingCommand.NameOf(k.PlaceType));
                // A ghost that cannot be placed tells you why, and the card line reddens.
                _placingBad = k.GhostProblem != null;
                _line = k.GhostProblem ?? Loc.T("LMB: build · R: turn · Alt: place freely");
                return;
            }
            var unit = UnitUnder(cam, m, mine);
            TownHold hold = TownHoldUnder(cam.ScreenPointToRay(m));
            // The rules decide the action; the cursor only fills in what it sees.
            var ctx = new DRAVOLIN.Core.CursorRules.Context { Placing = k.Placing, AttackMoveArmed = k.AttackMoveArmed };
            // One selected unit with a GuardAI is enough. Destroyed entries are skipped.
            foreach (var o in k.Selected)
                if (o != null && o.GetComponent<GuardAI>() != null) ctx.HasGunmen = true;
            if (unit != null)
            {
                var s = unit.GetComponent<Structure>();
                bool own = unit.Team == mine;
                ctx.OverHostile = Factions.AreHostile(mine, unit.Team);
                ctx.OverOwnGarrisonable = own && s != null && Garrison.Capacity(s.Type) > 0;
            }
            // A hold under the pointer counts even when a unit is also there. The rules see both.
            ctx.OverTownHold = hold != null && hold.State.CanEnter(mine);
            _action = CursorRules.Decide(ref ctx);
            string key = CursorRules.HintOf(_action);
            // Demolish never shows a hint, even when the rules give it one.
            _hint = key != null && _action != CursorAction.Demolish ? Loc.T(key) : null;
            // The old-town card appears only with no unit under the pointer, so a unit always
            // takes precedence.
            if (unit == null && hold != null)
            {
                _title = Loc.T("Old-town building");
                _line = TownHoldLine(hold, mine);
                _unit = null;
                return;
            }
            if (unit == null) return;
            _unit = unit; _title = NameOf(unit, mine);
            _line = unit.Health + " / " + unit.MaxHealth;
            var c = unit.GetComponent<Construction>();
            // Progress 0.456 shows as 46 %.
            if (c != null && !c.Finished) _line += "  ·  " + Loc.F("Under construction: {0} %", Mathf.RoundToInt(c.Progress * 100f));
            else if (FortCore.Is(unit)) _line += "  ·  " + Loc.T("Fort");
            // Other teams are named. Your own team and Team.None are not.
            if (unit.Team != mine && unit.Team != Team.None) _line += "  ·  " + Loc.TeamName(unit.Team);
        }

        static string TownHoldLine(TownHold hold, Team team)
        {
            TownHoldState s = hold.State;
            if (s.Holder != Team.None && s.Holder != team) return Loc.F("held by {0}", Loc.TeamName(s.Holder));
            return Loc.T(s.CanEnter(team) ? "Gunmen can take its windows" : "Full");
        }

        static string NameOf(Unit u, Team team)
        {
            var s = u.GetComponent<Structure>();
            if (s != null) return Loc.T(KingCommand.NameOf(s.Type));
            var g = u.GetComponent<GuardAI>();
            // A guard with notches shows its nickname plus one star per notch (3 notches, three
            // stars). A guard with none shows its recruit name.
            if (g != null) return g.Notches > 0 ? Loc.T(g.Nickname) + " " + new string('\u2605', g.Notches) : Loc.T(Roster.NameOf(Roster.ToRecruit(g.Kind)));
            var p = u.GetComponent<PlayerAvatar>();
            if (p != null) return "\u2605 " + p.DisplayName;
            if (FortCore.Is(u)) return Loc.T("Camp core");
            var a = u.GetComponent<Animal>();
            if (a != null) return Loc.T(AnimalRules.NameKey(a.Kind));
            return Loc.T(KillFeed.KindName(u.Kind));
        }

        /// What the pointer is over: a marshal tag first, then the nearest unit the ray hits, else the unit nearest the ground point. Only units the team can see count.
        static Unit UnitUnder(Camera cam, Vector2 screen, Team team)
        {
            Unit tag = MarshalHud.TagUnitAt(screen);
            if (tag != null) return tag;
            Ray ray = cam.ScreenPointToRay(screen);
            Unit hit = null; float best = float.MaxValue;
            // Triggers are included so units hit only through trigger colliders still count. The
            // closest living, seen unit wins.
            foreach (var h in Physics.RaycastAll(ray, 500f, ~0, QueryTriggerInteraction.Collide))
            {
                var u = h.collider.GetComponentInParent<Unit>();
                if (u == null || !u.Alive || h.distance >= best || !Seen(u, team)) continue;
                hit = u; best = h.distance;
            }
            if (hit != null) return hit;
            if (!KingCommand.RaycastGround(ray, out Vector3 ground)) return null;
            // 4.84 is 2.2 squared. The fallback takes the nearest unit within 2.2 m of the ground
            // point, measured horizontally. Buildings and gates are left out.
            float r2 = 4.84f;
            foreach (var u in Unit.All)
            {
                if (u == null || !u.Alive || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate || !Seen(u, team)) continue;
                Vector3 d = u.transform.position - ground; d.y = 0f;
                if (d.sqrMagnitude < r2) { r2 = d.sqrMagnitude; hit = u; }
            }
            return hit;
        }

        /// A gunman sitting inside is nothing the cursor can name — it would give away that they are in there.
        static bool Seen(Unit u, Team team)
        {
            if (u.Team == team) return true;
            var g = u.GetComponent<GuardAI>();
            // Enemies sitting inside are hidden before the fog is even asked.
            if (g != null && g.SittingInside) return false;
            return FogView.IsVisible(u);
        }

        static TownHold TownHoldUnder(Ray ray)
        {
            if (TownHold.All.Count == 0) return null;
            TownHold hit = null; float best = float.MaxValue;
            // Unlike the unit ray, triggers are ignored here.
            foreach (var h in Physics.RaycastAll(ray, 500f, ~0, QueryTriggerInteraction.Ignore))
                if (h.distance < best && TownHold.Of(h.collider) != null) { hit = TownHold.Of(h.collider); best = h.distance; }
            return hit;
        }

        [System.NonSerialized] Unit _unit;
        string _title, _line;
        CursorAction _action;
        readonly Texture2D[] _badges = new Texture2D[7];
        string _hint;
        float _next;
        bool _active, _placingBad, _placingCard;

        GUIStyle _titleStyle, _lineStyle, _hintStyle;

        void OnGUI()
        {
            // Drawn only on Repaint, so layout and input events don't draw it twice.
            if (!_active || Event.current.type != EventType.Repaint) return;
            // Styles are built lazily because GUI.skin can only be read inside OnGUI.
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold };
                _titleStyle.normal.textColor = new Color(0.95f, 0.78f, 0.42f);
                _lineStyle = new GUIStyle(GUI.skin.label) { fontSize = 15 };
                _lineStyle.normal.textColor = new Color(0.95f, 0.92f, 0.86f);
                _hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
                _hintStyle.normal.textColor = new Color(0.98f, 0.83f, 0.48f);
            }
            // The layout is set out for 1080 lines; the whole GUI is scaled to the screen.
            float f = Screen.height / 1080f;
            Vector2 m = Mouse2;
            Matrix4x4 keep = GUI.matrix; Color was = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(f, f, 1f));
            // Converts to scaled GUI space. Input y runs up from the bottom and GUI y runs down
            // from the top, so it is flipped, then divided by f. At 2160 lines, f = 2.
            float ox = m.x / f, oy = (Screen.height - m.y) / f;
            // The cursor badge leads — what a left click here will do.
            Texture2D badge = (int)_action < _badges.Length ? _badges[(int)_action] : null;
            if (badge != null)
            {
                var ir = new Rect(ox + 16f, oy + 14f, 30f, 30f);
                GUI.color = new Color(0.1f, 0.08f, 0.06f, 0.85f);
                GUI.DrawTexture(new Rect(ir.x - 3f, ir.y - 3f, ir.width + 6f, ir.height + 6f), Texture2D.whiteTexture);
                GUI.color = _action == CursorAction.Attack ? new Color(1f, 0.55f, 0.5f) : Color.white;
                GUI.DrawTexture(ir, badge, ScaleMode.ScaleToFit);
            }
            // A resource hover hides this card unless the pointer is over a unit or placing.
            if (_title != null && (_unit != null || _line != null) && (ResourceHover.Current == null || _unit != null || _placingCard))
            {
                if (_unit != null || _hint != null || _line != null)
                {
                // A unit's line is its health; building progress sits beside it rather than hiding it.
                // The card widens so the title, the line and the hint each fit on one line.
                float w = Mathf.Max(_titleStyle.CalcSize(new GUIContent(_title)).x, _lineStyle.CalcSize(new GUIContent(_line ?? "")).x);
                if (_hint != null) w = Mathf.Max(w, _hintStyle.CalcSize(new GUIContent(_hint)).x);
                w += 24f; // 12px padding off each side
                // A hint adds a third row.
                float h = _hint != null ? 80f : 58f;
                // The card sits off to the bottom-right of the pointer, flipped when it would leave the screen.
                float cx = ox + 52f, cy = oy + 18f, sw = Screen.width / f, sh = Screen.height / f;
                // Flips to the left or above the pointer, then the rect is kept at least 8 px from
                // the top-left edge.
                if (cx + w > sw - 8f) cx = ox - 22f - w;
                if (cy + h > sh - 8f) cy = oy - 18f - h;
                var r = new Rect(Mathf.Max(8f, cx), Mathf.Max(8f, cy), w, h);
                GUI.color = new Color(0.1f, 0.08f, 0.06f, 0.85f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                // && binds tighter than ||. The stripe goes red for a bad placement or for a
                // hostile unit.
                GUI.color = _placingBad || _unit != null && PlayerAvatar.Local != null && Factions.AreHostile(PlayerAvatar.Local.Team, _unit.Team)
                    ? new Color(0.85f, 0.25f, 0.2f, 0.95f) : new Color(0.95f, 0.78f, 0.42f, 0.9f);
                GUI.DrawTexture(new Rect(r.x, r.y, 3f, r.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(r.x + 12f, r.y + 6f, w, 24f), _title, _titleStyle);
                // The style is shared between frames, so the reddened colour is put back after
                // drawing.
                Color keep2 = _lineStyle.normal.textColor;
                if (_placingBad) _lineStyle.normal.textColor = new Color(1f, 0.55f, 0.45f);
                GUI.Label(new Rect(r.x + 12f, r.y + 30f, w, 22f), _line ?? "", _lineStyle);
                _lineStyle.normal.textColor = keep2;
                if (_hint != null) GUI.Label(new Rect(r.x + 12f, r.y + 54f, w, 22f), _hint, _hintStyle);
                }
            }
            GUI.matrix = keep; GUI.color = was;
        }

        void LateUpdate()
        {
            // Between probes (up to 0.08 s) a unit can die. Its card is dropped at once rather
            // than on the next probe.
            if (_unit != null && !_unit.Alive) { _unit = null; _title = null; }
        }
    }
}
