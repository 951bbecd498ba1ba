/*
 * Shows one short help tip at a time in a UI Toolkit box, plus a separate first-steps walkthrough
 * that waits for each small step in turn. Create builds a single persistent instance after the
 * first scene loads, and Start adds the hidden box to the HUD. Each frame, Update fills a shared
 * Ctx from the local avatar and checks the Tips array in order, showing the first tip that is due
 * and unseen. A shown tip stays on screen for a fixed time, followed by a quiet gap. When no tip
 * is showing, UpdateSteps drives the FirstSteps state machine through StepMet and saves its
 * progress to PlayerPrefs for each role.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// One short tip at a time. The order matters: the Marshal's basics come first, then the fighter's. Each tip shows once, never two
    /// close together, and the tip switch turns the whole thing off. A separate first-steps mode waits for each small step.
    /// </summary>
    public class FirstGameTips : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys: the switch itself, a prefix joined with each tip Id to mark it seen,
        /// and a prefix joined with "m" for the Marshal role or "g" otherwise for step progress.
        /// </summary>
        const string PrefOn = "kk.tips.on";
        const string PrefSeen = "kk.tip.";
        const string PrefSteps = "kk.steps.";
        /// <summary>
        /// A tip is visible for 8 s, and no new tip may start until 4 s after it ends, so tip
        /// starts are at least 12 s apart.
        /// </summary>
        const float ShowSeconds = 8f;
        const float Gap = 4f;

        /// <summary>
        /// Set only by Create; the static members check it for null because creation can be
        /// skipped.
        /// </summary>
        static FirstGameTips _instance;
        /// <summary>
        /// Scratch list handed to KingPlanner.CollectPoints by PointsHeld, kept static so the same
        /// list is reused on every call.
        /// </summary>
        static readonly List<(Vector3 Pos, Team Team, PointKind Kind)> _points = new List<(Vector3 Pos, Team Team, PointKind Kind)>();

        UIDocument _doc;
        VisualElement _box;
        Label _title;
        Label _text;
        /// <summary>
        /// Time.time at which the current tip or closing message stops showing; 0 or a past value
        /// means nothing is in its show window.
        /// </summary>
        float _shownUntil;
        float _quietUntil;
        /// <summary>
        /// -1 means there is no local avatar, which makes Ctx.InMatch read 0.
        /// </summary>
        float _matchStart = -1f;
        /// <summary>
        /// The avatar the match clock belongs to; a different PlayerAvatar.Local restarts the
        /// clock.
        /// </summary>
        PlayerAvatar _forMe;
        FirstSteps _steps;
        bool _stepsMarshal;
        bool _stepOnScreen;
        /// <summary>
        /// Reused every frame rather than allocated, so every tip predicate sees the same object.
        /// </summary>
        readonly Ctx _ctx = new Ctx();
        /// <summary>
        /// In-memory record of shown tips, checked before PlayerPrefs.
        /// </summary>
        readonly HashSet<string> _seenThisRun = new HashSet<string>();

        /// <summary>The tip switch in the menus.</summary>
        public static bool Enabled { get => PlayerPrefs.GetInt(PrefOn, 1) == 1; set { PlayerPrefs.SetInt(PrefOn, value ? 1 : 0); if (!value && _instance != null) _instance.HideNow(); } }

        /// <summary>Shows every tip again from the start.</summary>
        public static void ResetSeen()
        {
            for (int i = 0; i < Tips.Length; i++) PlayerPrefs.DeleteKey(PrefSeen + Tips[i].Id);
            PlayerPrefs.DeleteKey(PrefSteps + "g");
            PlayerPrefs.DeleteKey(PrefSteps + "m");
            PlayerPrefs.Save();
            if (_instance != null) { _instance._seenThisRun.Clear(); _instance._steps = null; }
        }

        /// <summary>The first-steps step on screen now (-1 when none).</summary>
        public static int StepShown => _instance != null && _instance._stepOnScreen ? _instance._steps.Step : -1;

        /// <summary>
        /// When is re-evaluated every frame until it returns true. Text is a function, so the
        /// localized string and key labels are read only at the moment the tip shows.
        /// </summary>
        readonly struct Tip
        {
            public readonly string Id;
            public readonly System.Func<Ctx, bool> When;
            public readonly System.Func<string> Text;
            public Tip(string id, System.Func<Ctx, bool> when, System.Func<string> text) { Id = id; When = when; Text = text; }
        }

        /// <summary>
        /// Filled by Update just before the predicates run. The tip predicates and StepMet only
        /// read it.
        /// </summary>
        sealed class Ctx
        {
            public PlayerAvatar Me;
            public KingCommand King;
            public FpsMotor Motor;
            public bool OnFoot;            // not commanding
            public bool Command;           // the Marshal, alive and not descended
            public bool Alive;             // the player's unit is alive
            public float InMatch;          // seconds since this player's match started (0 before)
        }

        // ===== the list =====

        static readonly Tip[] Tips =
        {
            new Tip("marshal_start", c => c.Command && c.InMatch > 1f,
                () => Loc.T("You are the Marshal: WASD moves the camera, Q/E turns it. Build and hire from the sidebar on the right. F1 opens the guide.")),
            new Tip("charter", c => c.Command && c.King != null && !c.King.HasDoctrine && c.InMatch > 4f,
                () => Loc.T("Pick a charter (1 / 2 / 3) – it shapes your whole match: cheaper defences, more money or faster gunslingers.")),
            new Tip("garrison", c => c.Command && c.King != null && SelectedGunmen(c.King) && c.InMatch > 10f,
                () => Loc.T("RMB on your tower or an old-town building: the gunmen walk in and shoot from the windows.")),
            new Tip("caravan", c => c.Command && c.InMatch > 90f && Outpost.CountFor(c.Me.Team) == 0 && Caravan.CountFor(c.Me.Team) == 0,
                () => Loc.T("C orders a caravan: drive it towards the front and press C again – your gunslingers will respawn at that camp.")),
            new Tip("descend", c => c.Command && c.InMatch > 150f,
                () => Loc.T("Tab takes you down into the fight yourself – but if the Marshal falls, the match is lost.")),
            new Tip("fps_start", c => c.OnFoot && c.Alive && c.InMatch > 1f,
                () => Loc.F("LMB shoots, RMB aims down the sights (more precise). {0} spots the enemy you aim at for the whole team.", K(GameKey.Spot))),
            new Tip("posse", c => c.OnFoot && c.Alive && Posse.LocalCanRecruit,
                () => Loc.F("Your escort: tap {0} and up to {1} deputies ride with you. {2} – they fire where you aim. Hold {0} 3 s to send them back.", K(GameKey.Posse), 4, K(GameKey.PosseFire))),
            new Tip("tower", c => c.OnFoot && c.Alive && (TowerClimb.Hint == "E climb the tower" || TowerClimb.Hint == "E climb down"),
                () => Loc.F("{0} climbs your own watchtower – you see and shoot further from up there.", K(GameKey.Climb))),
            new Tip("dynamite", c => c.OnFoot && c.Alive && DynamiteBelt.LocalHasStick,
                () => Loc.F("{0} lays a stick of dynamite – it brings down walls and wrecks wagons.", K(GameKey.Dynamite))),
            new Tip("medkit", c => c.OnFoot && c.Alive && c.Motor != null && c.Motor.MedkitReady && c.Me.Unit.Health < c.Me.Unit.MaxHealth / 2,
                () => Loc.F("Hurt? {0} uses your medkit (one per life; a hit interrupts it).", K(GameKey.Medkit))),
            new Tip("score", c => c.OnFoot && c.Alive && c.InMatch > 75f,
                () => Loc.F("Hold {0} for the scoreboard.", K(GameKey.Scoreboard))),
            new Tip("dead", c => c.Me.Role == Role.Gunslinger && !c.Alive,
                () => Loc.T("Back in a few seconds. With a forward camp you choose where: 1 settlement, 2 camp.")),
        };

        /// <summary>
        /// Runs after the first scene load. It does nothing in batch mode or when the panel asset
        /// is missing, and in that case every static member sees a null instance. DontDestroyOnLoad
        /// keeps the single instance across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (_instance != null || Application.isBatchMode) return;
            PanelSettings panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null) return;
            GameObject go = new GameObject("FirstGameTips");
            DontDestroyOnLoad(go);
            UIDocument doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            doc.sortingOrder = 8f;
            _instance = go.AddComponent<FirstGameTips>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Builds the HUD layer and the tip box with picking ignored, so the box never takes mouse
        /// clicks. The box starts hidden, and _box stays null until this runs, which Update checks
        /// for.
        /// </summary>
        void Start()
        {
            VisualElement root = _doc.rootVisualElement;
            StyleSheet sheet = Resources.Load<StyleSheet>("UI/Hud");
            if (sheet != null) root.styleSheets.Add(sheet);
            VisualElement hud = new VisualElement();
            hud.AddToClassList("hud-root");
            hud.pickingMode = PickingMode.Ignore;
            root.Add(hud);
            _box = new VisualElement();
            _box.AddToClassList("plate");
            _box.AddToClassList("tip-box");
            _box.pickingMode = PickingMode.Ignore;
            _title = new Label();
            _title.AddToClassList("tip-title");
            _text = new Label();
            _text.AddToClassList("tip-text");
            _title.pickingMode = _text.pickingMode = PickingMode.Ignore;
            _box.Add(_title);
            _box.Add(_text);
            hud.Add(_box);
            _box.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Zeroing _shownUntil ends the show window, so the next Update goes through the hide path.
        /// _quietUntil is left unchanged.
        /// </summary>
        void HideNow()
        {
            _shownUntil = 0f;
            if (_box != null) _box.style.display = DisplayStyle.None;
        }

        void Update()
        {
            if (_box == null) return;
            PlayerAvatar me = PlayerAvatar.Local;
            MatchState m = MatchState.Instance;
            // Any of these conditions blocks new tips and steps and hides a tip in progress, but
            // the hidden time still counts against its 8 s.
            bool hidden = me == null || m == null || m.Winner != Team.None || m.DraftSeconds > 0 || PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen || Scoreboard.Showing;
            if (me != _forMe)
            {
                _forMe = me;
                _matchStart = me != null ? Time.time : -1f;
            }
            // Inside the show window the box only fades. Opacity drops over the last 0.6 s; for
            // example, 0.3 s left gives 0.5.
            if (Time.time < _shownUntil)
            {
                _box.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
                _box.style.opacity = Mathf.Clamp01((_shownUntil - Time.time) / 0.6f);
                return;
            }
            // Cleared here and set again only by UpdateSteps, so StepShown reads -1 whenever a tip
            // or nothing is on screen.
            _stepOnScreen = false;
            if (hidden || !Enabled)
            {
                _box.style.display = DisplayStyle.None;
                return;
            }
            Ctx c = _ctx;
            c.Me = me;
            c.King = me.GetComponent<KingCommand>();
            c.Motor = me.Motor;
            c.Alive = me.Unit != null && me.Unit.Alive;
            // A dead Marshal counts as not commanding, so OnFoot is true for them.
            c.Command = c.King != null && !c.King.Descended && c.Alive;
            c.OnFoot = !c.Command;
            c.InMatch = _matchStart >= 0f ? Time.time - _matchStart : 0f;
            // During the quiet gap only tips are held back; the first steps still run below.
            if (Time.time >= _quietUntil)
            {
                foreach (Tip t in Tips)
                {
                    // Tips already seen, in this run or in saved prefs, are skipped. Array order
                    // sets priority among the rest.
                    if (_seenThisRun.Contains(t.Id) || PlayerPrefs.GetInt(PrefSeen + t.Id, 0) == 1) continue;
                    bool due;
                    // A predicate that throws, for example on a missing component, counts as not
                    // due instead of stopping the loop.
                    try { due = t.When(c); } catch (System.Exception) { due = false; }
                    // A shown tip takes the whole frame, so the first steps are not ticked on this
                    // frame.
                    if (due) { Show(t); return; }
                }
            }
            // With no tip due, the box shows the current step, or is hidden when there is no step
            // to show.
            if (!UpdateSteps(c)) _box.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Marks the tip seen at the moment it appears, so it will not return even if it is hidden
        /// early or the switch is turned off. Removing "done" clears the styling left by a finished
        /// step.
        /// </summary>
        void Show(Tip t)
        {
            _seenThisRun.Add(t.Id);
            PlayerPrefs.SetInt(PrefSeen + t.Id, 1);
            _title.text = Loc.T("Tip");
            _text.text = t.Text();
            _box.RemoveFromClassList("done");
            _shownUntil = Time.time + ShowSeconds;
            _quietUntil = _shownUntil + Gap;
            _box.style.display = DisplayStyle.Flex;
            _box.style.opacity = 1f;
            Sfx.PlayUi(Sfx.UiPage, 0.35f);
        }

        /// <summary>Points the given team holds right now.</summary>
        static int PointsHeld(Team team)
        {
            MatchState m = MatchState.Instance;
            GameMap map = GameMap.Instance;
            if (m == null || map == null) return 0;
            // Counts the entries of the shared list whose team matches; with no match state or map
            // the count is 0.
            KingPlanner.CollectPoints(m, map, _points);
            int n = 0;
            for (int i = 0; i < _points.Count; i++) if (_points[i].Team == team) n++;
            return n;
        }

        // Which step the numbers belong to, and the numbers at that moment.
        int _baseFor = -1, _baseGuards, _basePoints;
        float _takingAt = -99f;         // the last instant the local point was being contested

        /// <summary>True when the step's job is done, checked against the live match.</summary>
        bool StepMet(Ctx c, int step)
        {
            // For the Marshal, the first call for a new step records the guard count and the
            // points held at that moment. Steps 2 and 3 are met only by rising above those
            // numbers; for example, 3 guards when step 2 starts means it is met at 4.
            MatchState m = MatchState.Instance;
            if (_stepsMarshal)
            {
                if (_baseFor != step)
                {
                    _baseFor = step;
                    _baseGuards = m != null ? m.Guards(c.Me.Team) : 0;
                    _basePoints = PointsHeld(c.Me.Team);
                }
                switch (step)
                {
                    case 0: return c.King != null && c.King.HasDoctrine;   // picked a charter
                    case 1: return KingPlanner.CountWithSites(c.Me.Team, BuildingType.Saloon) > 0;
                    case 2: return m != null && m.Guards(c.Me.Team) > _baseGuards;
                    default: return PointsHeld(c.Me.Team) > _basePoints;
                }
            }
            switch (step)
            {
                // For other roles the checks are: step 0 when the big map is open, step 2 when the
                // posse has anyone, and any later step while a hit marker is showing.
                case 0: return Minimap.BigOpen;
                case 1:
                    {
                        int state = GunslingerHud.LocalCapture;
                        // State 2 or 3 records the time. State 1 counts only within 30 s of that
                        // record: contested at t=100 and state 1 at t=120 is met, while at t=135
                        // it is not.
                        if (state == 2 || state == 3) _takingAt = Time.time;    // contested: remember when
                        return state == 1 && Time.time - _takingAt < 30f;
                    }
                case 2: return Posse.LocalCount > 0;
                default: return Time.time < FpsMotor.HitMarkerUntil;        // a hit marker is showing
            }
        }

        /// <summary>Reads the first-steps state machine against the current match and shows the active step in the tip box.</summary>
        bool UpdateSteps(Ctx c)
        {
            // The state machine is rebuilt from the saved progress of the current role whenever
            // the role changes. Resetting _baseFor makes StepMet take fresh baselines.
            _stepOnScreen = false;
            bool marshal = c.Me.Role == Role.Marshal;
            if (_steps == null || _stepsMarshal != marshal)
            {
                _stepsMarshal = marshal;
                _steps = new FirstSteps(PlayerPrefs.GetInt(PrefSteps + (marshal ? "m" : "g"), 0));
                _baseFor = -1;
            }
            // Steps wait until 14 s into the match, later than the 1 s start tips, and pause while
            // the unit is dead.
            if (_steps.Finished || !c.Alive || c.InMatch < 14f) return false;
            int before = _steps.Step;
            bool met = false;
            // While a step shows as done, its condition is not checked and Tick gets false.
            if (!_steps.ShowingDone)
            {
                // a throwing predicate must not poison the whole box
                try { met = StepMet(c, before); } catch (System.Exception) { met = false; }
            }
            FirstStepEvent ev = _steps.Tick(met, Time.deltaTime);
            if (ev != FirstStepEvent.None)
            {
                // Progress is saved on every event the machine reports, and only Done plays a
                // sound.
                PlayerPrefs.SetInt(PrefSteps + (marshal ? "m" : "g"), _steps.Saved);
                if (ev == FirstStepEvent.Done) Sfx.PlayUi(Sfx.UiPage, 0.45f);
            }
            // The closing message uses the tip window and quiet gap, so Update keeps it for 8 s
            // and fades it out like a tip.
            if (ev == FirstStepEvent.Finished)
            {
                _title.text = Loc.T("Tip");
                _text.text = Loc.T("That is the basics. The guide (F1) has the rest – good hunting.");
                _box.RemoveFromClassList("done");
                _shownUntil = Time.time + ShowSeconds;
                _quietUntil = _shownUntil + Gap;
                _box.style.display = DisplayStyle.Flex;
                _box.style.opacity = 1f;
                return true;
            }
            if (_steps.Finished) return false;
            int step = _steps.Step;
            string raw = FirstStepsRules.Text(marshal, step);
            if (raw == null) return false;      // nothing to show for this step
            // Only non-Marshal steps 0 and 2 get a key label to put into "{0}".
            string key = marshal ? "" : (step == 2 ? K(GameKey.Posse) : step == 0 ? K(GameKey.Map) : "");
            // Shows step + 1 out of 4; for example, step 0 reads 1 / 4.
            _title.text = _steps.ShowingDone ? Loc.T("DONE") : Loc.F("FIRST STEPS {0} / {1}", step + 1, 4);
            // Only text containing "{0}" goes through Loc.F with the key; any other text goes
            // through Loc.T.
            _text.text = raw.Contains("{0}") ? Loc.F(raw, key) : Loc.T(raw);
            if (_steps.ShowingDone) _box.AddToClassList("done"); else _box.RemoveFromClassList("done");
            _box.style.display = DisplayStyle.Flex;
            _box.style.opacity = 1f;
            _stepOnScreen = true;
            return true;
        }

        /// <summary>Clears the static state.</summary>
        internal static void ResetStatics() { _instance = null; _points.Clear(); }

        /// <summary>
        /// Short form for the display label of a bound key, used in the tip texts and step texts.
        /// </summary>
        static string K(GameKey k) => KeyBindings.Label(k);

        /// <summary>
        /// True when at least one selected unit is a guard; null entries in the selection are
        /// skipped.
        /// </summary>
        static bool SelectedGunmen(KingCommand king)
        {
            foreach (Unit u in king.Selected) if (u != null && u.Kind == UnitKind.Guard) return true;
            return false;
        }
    }
}
