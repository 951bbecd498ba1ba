/*
 * Builds one UI Toolkit overlay for the whole session before the first scene loads, lays out its
 * tree once in Start and keeps it hidden until needed. Each frame Update decides whether the local
 * gunslinger has been dead long enough to see it, frees or returns the cursor, and ticks the
 * deploy countdown. Everything else (the killer line, rosters, spawn places, classes and map
 * markers) is redrawn only every RefreshSeconds. Clicks on place rows, map tags, class rows and
 * the deploy button send requests to the local PlayerAvatar rather than changing anything here,
 * and the next refresh shows whatever those requests changed.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// <para>What a dead gunslinger looks at until they deploy again.</para>
    ///
    /// <para>Above, who killed them, from how far and with what, and the match
    /// clock.  Left, both teams by name, with class, kills and deaths, and the
    /// size of their own army.  Middle, a map of who holds which ground and
    /// where they can come back: the base, a standing camp, the squad campfire
    /// or the squad leader.  Right, the spawn places and the classes, with
    /// what each one carries or needs.</para>
    ///
    /// <para>Below, the chosen class and the deploy countdown and button.</para>
    /// </summary>
    public class SpawnScreen : MonoBehaviour
    {
        /// <summary>
        /// The single screen. Create sets it and ResetStatics clears it, and the static Showing and
        /// Active properties read through it, so both are false when there is no screen.
        /// </summary>
        private static SpawnScreen _instance;

        /// <summary>
        /// Seconds between full refreshes of rosters, places, classes and map. At 0.25 that is four
        /// redraws a second. The countdown is left out of this and runs every frame.
        /// </summary>
        public const float RefreshSeconds = 0.25f;

        /// <summary>
        /// Showing follows Update's last decision to display the screen, while Active turns true
        /// once Build has finished, even if the screen is hidden.
        /// </summary>
        public static bool Showing => _instance != null && _instance._showing;
        public static bool Active  => _instance != null && _instance._built;

        /// <summary>
        /// Only drops the static reference, so a later Create can make a fresh screen; the old
        /// GameObject is not touched here.
        /// </summary>
        internal static void ResetStatics()
        {
            _instance = null;
        }

        /// <summary>
        /// Runs before the first scene loads. It returns early in batch mode or when a screen
        /// already exists, and also when the panel settings asset cannot be loaded, in which case
        /// there is no screen and Showing and Active stay false.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Create()
        {
            if (_instance != null || Application.isBatchMode)
            {
                return;
            }

            var panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null)
            {
                return;
            }

            var go = new GameObject("SpawnScreen");
            // Survives scene loads, so the one screen serves every scene of the session.
            Object.DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            // Among UIDocuments on the same panel settings, a higher sortingOrder draws above
            // lower ones.
            doc.sortingOrder = 15f;
            _instance = go.AddComponent<SpawnScreen>();
            // Build reads _doc, so it has to be set here before Start runs on the new component.
            _instance._doc = doc;
        }

        /// <summary>
        /// The tree is built once; later frames only change texts, styles, class lists and the
        /// marker children.
        /// </summary>
        private void Start() => Build();

        // ---- construction ---------------------------------------------------

        private UIDocument _doc;
        private VisualElement _root;

        /// <summary>
        /// Slot i of these three arrays always stands for SpawnScreenRules.Order[i]; Build and
        /// RefreshPlaces both walk the same order by index.
        /// </summary>
        private readonly Button[] _places = new Button[SpawnScreenRules.Order.Length];
        private readonly Label[] _placeNames = new Label[SpawnScreenRules.Order.Length];
        private readonly Label[] _placeNotes = new Label[SpawnScreenRules.Order.Length];
        /// <summary>
        /// Slot i stands for ClassRules.Playable[i], and its label shows i + 1 as the key hint.
        /// </summary>
        private readonly Button[] _classes = new Button[ClassRules.Playable.Length];
        private readonly Label[] _classNames = new Label[ClassRules.Playable.Length];
        private readonly Label[] _classNotes = new Label[ClassRules.Playable.Length];

        /// <summary>
        /// _map is the panel whose measured layout sizes the whole map. _mapImg carries the
        /// top-down picture, _mapSect the sector texture drawn over it, and _markers the dots and
        /// tags that are rebuilt on every refresh.
        /// </summary>
        private VisualElement _map, _mapImg, _mapSect, _markers;
        private VisualElement _rosterOurs, _rosterTheirs;
        private Label _killer, _clock;
        private Label _oursHead, _theirsHead, _army;
        private Label _detailName, _detailGear, _detailHp;
        private Label _countLabel, _count, _readyHint;
        private Button _deploy;

        /// <summary>
        /// _freedCursor records whether this screen turned CursorFree on, so that hiding clears
        /// only a flag the screen set itself.
        /// </summary>
        private bool _showing, _built, _freedCursor;
        /// <summary>
        /// Unscaled time at which the next full refresh is due; setting it to 0 forces a refresh on
        /// the next shown frame.
        /// </summary>
        private float _nextRefresh;

        /// <summary>
        /// Adds every space-separated USS class, skipping the empty pieces left by doubled spaces,
        /// and turns picking off so the pointer passes through the text to whatever element lies
        /// beneath it.
        /// </summary>
        private static Label L(string cls, string text = "")
        {
            var l = new Label(text);
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    l.AddToClassList(c);
                }
            }
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        /// <summary>
        /// Containers ignore the pointer as well, so only buttons, the root and clickable map tags
        /// catch clicks.
        /// </summary>
        private static VisualElement E(string cls)
        {
            var e = new VisualElement();
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    e.AddToClassList(c);
                }
            }
            e.pickingMode = PickingMode.Ignore;
            return e;
        }

        /// <summary>
        /// Buttons keep their default picking so they receive clicks, and the action runs on each
        /// click.
        /// </summary>
        private static Button B(string cls, System.Action click)
        {
            var b = new Button(click);
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    b.AddToClassList(c);
                }
            }
            return b;
        }

        private void Build()
        {
            VisualElement doc = _doc.rootVisualElement;

            // If the stylesheet is missing the elements are still built, only without its styles.
            var sheet = Resources.Load<StyleSheet>("UI/Spawn");
            if (sheet != null)
            {
                doc.styleSheets.Add(sheet);
            }

            // When the picture is missing, _mapImg gets no background and the sector layer and
            // markers still draw.
            _picture = Resources.Load<Texture2D>("UI/MapTopDown");

            _root = E("sp-root");
            // Unlike the other containers, the root catches the pointer, so clicks on empty parts
            // of the screen stop here.
            _root.pickingMode = PickingMode.Position;
            doc.Add(_root);

            // ---- top: what took them, and what it cost ----------------------
            VisualElement top = E("sp-top");
            top.Add(L("sp-title", Loc.T("DEPLOY")));
            _killer = L("sp-killer");
            top.Add(_killer);
            _clock = L("sp-clock");
            top.Add(_clock);
            top.Add(L("sp-top-hint",
                Loc.T("Keys 1–5 class · ↑↓ place · Space deploy · 0 another squad")));
            _root.Add(top);

            // ---- body: roster | map | detail + classes ----------------------
            VisualElement body = E("sp-body");
            _root.Add(body);

            var left = E("sp-col sp-left");
            var roster = E("sp-panel sp-roster");
            _oursHead = L("sp-team-head ours");
            roster.Add(_oursHead);
            _rosterOurs = E("sp-rows");
            roster.Add(_rosterOurs);
            _army = L("sp-army");
            roster.Add(_army);
            _theirsHead = L("sp-team-head theirs");
            roster.Add(_theirsHead);
            _rosterTheirs = E("sp-rows");
            roster.Add(_rosterTheirs);
            roster.Add(L("sp-fog", Loc.T("You see the enemy only where your team sees.")));
            left.Add(roster);
            body.Add(left);

            var mid = E("sp-col sp-mid");
            _map = E("sp-panel sp-map");
            _mapImg = E("sp-map-layer");
            if (_picture != null)
            {
                _mapImg.style.backgroundImage = new StyleBackground(_picture);
            }
            _mapSect = E("sp-map-layer");
            _markers = E("sp-markers");
            _map.Add(_mapImg);
            _map.Add(_mapSect);
            _map.Add(_markers);
            _map.Add(L("sp-map-hint", Loc.T("Click a place on the map or in the list")));
            mid.Add(_map);
            body.Add(mid);

            var right = E("sp-col sp-right");
            right.Add(L("sp-head", Loc.T("WHERE TO DEPLOY")));
            // c is declared inside the loop, so each lambda captures its own spawn choice and not
            // the last one in the order.
            for (int i = 0; i < _places.Length; i++)
            {
                SpawnChoice c = SpawnScreenRules.Order[i];
                var b = B("sp-row-btn", () => Pick(c));
                _placeNames[i] = L("sp-btn-name");
                _placeNotes[i] = L("sp-btn-note");
                b.Add(_placeNames[i]);
                b.Add(_placeNotes[i]);
                _places[i] = b;
                right.Add(b);
            }

            right.Add(L("sp-head sp-head-gap", Loc.T("CLASS")));
            for (int i = 0; i < _classes.Length; i++)
            {
                GunslingerClass c = ClassRules.Playable[i];
                // Does nothing when there is no local avatar. Whether the class can actually be
                // taken is left to RequestClass; this screen only marks locked rows.
                var b = B("sp-row-btn sp-class", () => PlayerAvatar.Local?.RequestClass(c));
                _classNames[i] = L("sp-btn-name");
                _classNotes[i] = L("sp-btn-note");
                b.Add(_classNames[i]);
                b.Add(_classNotes[i]);
                _classes[i] = b;
                right.Add(b);
            }

            body.Add(right);

            // ---- bottom: detail | deploy ------------------------------------
            VisualElement bottom = E("sp-bottom");
            var detail = E("sp-panel sp-detail");
            _detailName = L("sp-detail-name");
            _detailGear = L("sp-detail-gear");
            _detailHp = L("sp-detail-line");
            detail.Add(_detailName);
            detail.Add(_detailGear);
            detail.Add(_detailHp);
            bottom.Add(detail);

            var deploy = E("sp-panel sp-deploy");
            _countLabel = L("sp-count-label", Loc.T("Deploy in"));
            _count = L("sp-count");
            _deploy = B("sp-deploy-btn", Deploy);
            _readyHint = L("sp-ready-hint", Loc.T("You come back the moment the wait is over"));
            deploy.Add(_countLabel);
            deploy.Add(_count);
            deploy.Add(_deploy);
            deploy.Add(_readyHint);
            bottom.Add(deploy);
            _root.Add(bottom);

            // _built is set last, so Update and Active see nothing until every field above has
            // been assigned.
            _root.style.display = DisplayStyle.None;
            _built = true;
        }

        // ---- actions --------------------------------------------------------

        private static void Pick(SpawnChoice c)
        {
            // Availability is checked again from the live outpost, campfire and leader state. A
            // row or map tag drawn before a place fell therefore sends no request, and the click
            // sound plays only when a request is sent.
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null)
            {
                return;
            }

            bool outpost = Outpost.UsableFor(me.Team) != null;
            bool campfire = Campfire.UsableFor(me.Team, me.Squad) != null;
            if (!SpawnScreenRules.Available(c, outpost, campfire, me.LeaderSpawnOk))
            {
                return;
            }

            me.RequestSpawnAt(c);
            Sfx.PlayUi(Sfx.UiClick, 0.35f);
        }

        private static void Deploy()
        {
            // After the request, LocalDeployReady is set, which UpdateDeploy reads to switch the
            // button to READY and show the waiting hint.
            PlayerAvatar me = PlayerAvatar.Local;
            if (me == null)
            {
                return;
            }

            me.RequestDeploy();
            PlayerAvatar.LocalDeployReady = true;
            Sfx.PlayUi(Sfx.UiClick, 0.45f);
        }

        // ---- per-frame ------------------------------------------------------

        private void Update()
        {
            if (!_built)
            {
                return;
            }

            PlayerAvatar me = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;

            // If any of these menus is open, the screen hides, and the cursor goes back if this
            // screen freed it.
            bool underAMenu = PauseMenu.IsOpen || SettingsScreen.IsOpen
                              || HowToPlay.IsOpen || ReportWindow.IsOpen;

            // Shown only once the player has been dead for a moment.
            bool show = me != null && ms != null
                        && me.Role == Role.Gunslinger
                        && me.Dead
                        && ms.Winner == Team.None
                        && !underAMenu
                        && !GunslingerHud.Disabled
                        && me.DeadFor >= 2.2f;

            // On any change of visibility the refresh timer is zeroed, so the first shown frame
            // gets a full redraw instead of showing stale content for up to a quarter second.
            if (show != _showing)
            {
                _nextRefresh = 0f;
            }
            _showing = show;
            _root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;

            // The cursor is freed while the screen is up, and given back only
            // if this screen was the one that freed it.
            if (show && !FpsMotor.CursorFree)
            {
                FpsMotor.CursorFree = true;
                _freedCursor = true;
            }
            else if (!show && _freedCursor)
            {
                FpsMotor.CursorFree = false;
                _freedCursor = false;
            }

            if (!show)
            {
                return;
            }

            // The counter and the ready state every frame: a wait that only
            // ticked once a quarter of a second would stutter at the numbers
            // where it matters.
            UpdateDeploy(me);

            // The timer uses unscaled time, so a changed time scale neither stalls nor speeds up
            // the redraws.
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.unscaledTime + RefreshSeconds;

            Refresh(me, ms);
        }

        private void UpdateDeploy(PlayerAvatar me)
        {
            // CeilToInt rounds the wait up: 2.1 s shows "3 s" and 0.4 s shows "1 s". At zero or
            // below, counting is false, the "Deploy in" label hides and the count shows an
            // ellipsis.
            int left = Mathf.CeilToInt(me.RespawnIn);
            bool counting = left > 0;

            _countLabel.style.display = counting ? DisplayStyle.Flex : DisplayStyle.None;
            _count.text = counting ? Loc.F("{0} s", left) : "…";

            bool ready = PlayerAvatar.LocalDeployReady;
            _deploy.text = Loc.T(ready ? "READY ✓" : "DEPLOY  ␣");
            _deploy.EnableInClassList("ready", ready);
            // The hint appears only when the player has already pressed deploy and the wait is
            // still running.
            _readyHint.style.display = ready && counting ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Refresh(PlayerAvatar me, MatchState ms)
        {
            Team team = me.Team;

            // With no valid report the line stays empty. Wilderness deaths, and barbed wire with
            // no killer named, get fixed lines. A named killer gives "Killed by name · verb", with
            // " from N m" added when the distance is over 0.5 m, for example 40 m. Any other cause
            // shows only its verb.
            PlayerAvatar.DeathReport dead = me.LastDeath;
            string line = "";
            if (dead.Valid)
            {
                string name = dead.KillerText;
                string verb = Loc.T(CombatReport.CauseName(dead.Cause));
                if (dead.Cause == DeathCause.Wilderness)
                {
                    line = Loc.T("You strayed too far from the valley");
                }
                else if (dead.Cause == DeathCause.BarbedWire && name.Length == 0)
                {
                    line = Loc.T("Torn up by barbed wire");
                }
                else if (name.Length > 0)
                {
                    line = Loc.F("Killed by {0}", name) + "  ·  "
                           + (dead.Distance > 0.5f
                               ? Loc.F("{0} from {1} m", verb, CombatReport.Meters(dead.Distance))
                               : verb);
                }
                else
                {
                    line = verb;
                }
            }
            _killer.text = line;
            // The clock is formatted from the match's elapsed seconds on every full refresh.
            _clock.text = ObjectiveText.Clock(ms.MatchSeconds);

            RefreshRoster(me, ms, team);
            RefreshPlaces(me, team);
            RefreshClasses(me, ms, team);
            RefreshMap(me, ms, team);
        }

        private void RefreshRoster(PlayerAvatar me, MatchState ms, Team team)
        {
            Team them = Factions.Enemy(team);

            _oursHead.text = Loc.TeamName(team).ToUpperInvariant();
            // The "blue" class tints each heading by its team, so whichever side the player is on
            // keeps its own colour.
            _oursHead.EnableInClassList("blue", team == Team.Blue);
            _theirsHead.text = Loc.TeamName(them).ToUpperInvariant();
            _theirsHead.EnableInClassList("blue", them == Team.Blue);

            Rows(_rosterOurs, team, me, ours: true);
            Rows(_rosterTheirs, them, me, ours: false);

            // The army line counts only the player's own team.
            KingdomStats s = ms.Stats(team);
            _army.text = Loc.F("Army: {0} gunmen · {1} doctors", s.Guards, s.Healers);
        }

        /// <summary>
        /// Clears and refills the rows on each call. The sort compares b's marshal flag with a's,
        /// so marshals come before everyone else.
        /// </summary>
        private static void Rows(VisualElement into, Team team, PlayerAvatar me, bool ours)
        {
            into.Clear();

            var who = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p != null && p.Team == team)
                {
                    who.Add(p);
                }
            }
            who.Sort((a, b) => (b.Role == Role.Marshal).CompareTo(a.Role == Role.Marshal));

            foreach (PlayerAvatar p in who)
            {
                var row = E("sp-roster-row");
                if (p == me)
                {
                    row.AddToClassList("me");
                }
                row.Add(L("sp-r-name", (p.Role == Role.Marshal ? "★ " : "") + p.DisplayName));

                string role = p.Role == Role.Marshal
                    ? Loc.T("marshal")
                    : Loc.T(ClassRules.Name(p.Class)).ToLowerInvariant();
                // Only the player's own team shows class names and respawn timers. Enemy rows show
                // "marshal" or nothing in the role column, while kills and deaths show on both
                // sides, with a dash for marshals.
                if (ours && p.Dead && p.Role == Role.Gunslinger)
                {
                    role += " · " + Loc.F("dead · {0} s", Mathf.CeilToInt(p.RespawnIn));
                }
                row.Add(L("sp-r-role", ours ? role : (p.Role == Role.Marshal ? Loc.T("marshal") : "")));
                row.Add(L("sp-r-kd", p.Role == Role.Marshal ? "—" : p.Kills + " / " + p.Deaths));

                into.Add(row);
            }
        }

        private void RefreshPlaces(PlayerAvatar me, Team team)
        {
            // These three live lookups decide availability the same way Pick does, so the rows
            // match what a click would accept.
            Outpost outpost = Outpost.UsableFor(team);
            Campfire fire = Campfire.UsableFor(team, me.Squad);
            var block = me.LeaderSpawn(out PlayerAvatar leader);

            SpawnChoice want = me.RespawnWhere;

            // A throne or the full kit decides who deploys in the saddle.
            MatchState ms = MatchState.Instance;
            // Own stables, or the match's full kit, switch on banners, which DeploysMounted uses
            // to decide the "in the saddle" note.
            bool banners = Structure.Count(team, BuildingType.Stables) > 0
                           || (ms != null && ms.FullKit);

            for (int i = 0; i < _places.Length; i++)
            {
                SpawnChoice c = SpawnScreenRules.Order[i];
                bool avail = SpawnScreenRules.Available(c, outpost != null, fire != null,
                                                        block == SquadRules.LeaderSpawnBlock.Ok);

                string name;
                // The mounted note is only ever set for an available place; unavailable ones may
                // have it replaced by a reason below.
                string mounted = avail && HorseRules.DeploysMounted(c, banners) ? Loc.T("in the saddle") : "";
                switch (c)
                {
                    case SpawnChoice.Camp:
                        name = "⛺ " + Loc.T("Forward camp");
                        if (!avail) { mounted = Loc.T("not standing"); }
                        break;
                    case SpawnChoice.Campfire:
                        name = "✦ " + Loc.T("Squad campfire");
                        if (!avail) { mounted = Loc.T("not standing"); }
                        break;
                    case SpawnChoice.Leader:
                        name = "▲ " + (leader != null ? Loc.F("At the squad leader ({0})", leader.DisplayName) : Loc.T("At the squad leader"));
                        // When a leader exists and the block is something other than NoLeader, the
                        // note gives that block's specific reason; otherwise it says the place is
                        // not standing.
                        if (!avail) { mounted = leader != null && block != SquadRules.LeaderSpawnBlock.NoLeader ? Loc.T(SquadRules.LeaderSpawnNote(block)) : Loc.T("not standing"); }
                        break;
                    default:
                        name = "★ " + Loc.T("Settlement (base)");
                        break;
                }

                _placeNames[i].text = name;
                // The chosen place gets a tick, after its mounted note when it is available and
                // has one. A chosen place that is unavailable shows only "✓", so its reason is not
                // shown.
                _placeNotes[i].text = c == want ? (mounted.Length > 0 && avail ? mounted + "  ✓" : "✓") : mounted;
                _places[i].EnableInClassList("picked", c == want);
                _places[i].EnableInClassList("locked", !avail);
            }
        }

        private void RefreshClasses(PlayerAvatar me, MatchState ms, Team team)
        {
            // Resolve takes the class the player asked for and the team's unlocks, and returns the
            // class that will actually be taken; the ticks and the detail panel follow that
            // result.
            ClassRules.Unlocks unlocks = ms.ClassUnlocks(team);
            GunslingerClass taking = ClassRules.Resolve(me.NextClass, ref unlocks);

            for (int i = 0; i < _classes.Length; i++)
            {
                GunslingerClass c = ClassRules.Playable[i];
                bool unlocked = ClassRules.Unlocked(c, ref unlocks);

                // The name carries the key number i + 1 and a tick on the resolved class, and the
                // note shows the gear when the class is unlocked or what it needs otherwise.
                _classNames[i].text = Loc.T(ClassRules.Name(c)) + "  [" + (i + 1) + "]" + (c == taking ? "  ✓" : "");
                _classNotes[i].text = unlocked
                    ? Loc.T(ClassRules.Gear(c))
                    : Loc.T(ClassRules.Needs(c));
                _classes[i].EnableInClassList("picked", c == taking);
                _classes[i].EnableInClassList("locked", !unlocked);
            }

            // The detail panel describes the resolved class, which may differ from the last one
            // clicked.
            _detailName.text = Loc.T(ClassRules.Name(taking)).ToUpperInvariant();
            _detailGear.text = Loc.T("Gear") + ": " + Loc.T(ClassRules.Gear(taking));
            _detailHp.text = Loc.T("Health") + ": " + ClassRules.Health(taking);
        }

        // ---- map ------------------------------------------------------------

        private Vector2 _size;
        private float _scale;
        private Texture2D _picture;

        /// <summary>
        /// Half the world width fitted across the map panel; 1400 world units span the width and
        /// 1010 the height.
        /// </summary>
        private const float ArenaHalfSpan = 700f;

        /// <summary>
        /// The world origin sits at the panel centre, with world x to the right and world z upward,
        /// because the screen y axis grows downward. With a 700 by 505 panel the scale is 0.5, so
        /// world (100, 0, -200) lands at (400, 352.5).
        /// </summary>
        private Vector2 ToMap(Vector3 world)
        {
            return new Vector2(
                _size.x * 0.5f + world.x * _scale,
                _size.y * 0.5f - world.z * _scale);
        }

        private void RefreshMap(PlayerAvatar me, MatchState ms, Team team)
        {
            // Before layout has run the panel measures under 10 px. The timer is zeroed so the
            // next frame tries again instead of waiting a quarter second.
            Rect r = _map.layout;
            if (r.width < 10 || r.height < 10)
            {
                _nextRefresh = 0f;
                return;
            }

            _size = new Vector2(r.width, r.height);
            // The smaller of the two ratios keeps both spans inside the panel; for example, at
            // 1000 by 505 px the height wins, giving 0.5.
            _scale = Mathf.Min(_size.x / (ArenaHalfSpan * 2f), _size.y / 1010f);
            // Both picture layers are 1440 world units square and centred, so they can overflow
            // the panel. At a scale of 0.5 each is 720 px.
            float square = 1440f * _scale;

            foreach (VisualElement layer in new[] { _mapImg, _mapSect })
            {
                layer.style.width = square;
                layer.style.height = square;
                layer.style.left = _size.x * 0.5f - square * 0.5f;
                layer.style.top = _size.y * 0.5f - square * 0.5f;
            }

            // The sectors follow whoever owns the ground, so the texture is
            // asked for on every refresh.
            Texture2D sectors = SectorView.Texture();
            _mapSect.style.backgroundImage =
                sectors != null ? new StyleBackground(sectors) : new StyleBackground(StyleKeyword.None);

            // All markers are dropped and rebuilt on each refresh, so owners, positions and the
            // picked place stay current.
            _markers.Clear();

            GameMap map = GameMap.Instance;
            if (map == null)
            {
                return;
            }

            // Who holds each district, lode and capture point.

            foreach (TownDistrict d in TownDistrict.All)
            {
                if (d != null)
                {
                    // Dot sizes rank the ground: districts 6 px, lodes 8 px and capture points 10
                    // px, each tinted by its owner.
                    Dot(d.transform.position, 6f, Owner(ms.DistrictOwner(d.Id)));
                }
            }

            foreach (TerritoryPoint lode in TerritoryPoint.All)
            {
                if (lode != null)
                {
                    Dot(lode.transform.position, 8f, Owner(lode.Owner));
                }
            }

            (Transform where, CapturePointId id)[] points =
            {
                (map.ContestedLode, CapturePointId.Lode),
                (map.Ranch, CapturePointId.Ranch),
                (map.Station, CapturePointId.Station),
            };
            foreach (var p in points)
            {
                if (p.where != null)
                {
                    Dot(p.where.position, 10f, Owner(ms.PointOwner(p.id)));
                }
            }

            // The enemy throne is tagged without a click action, so it is display only.
            Team their = Factions.Enemy(team);
            if (map.Throne(their) != null)
            {
                Tag(map.Throne(their).position, "■", Loc.T("ENEMY"), "enemy");
            }

            SpawnChoice want = me.RespawnWhere;

            if (map.Throne(team) != null)
            {
                Tag(map.Throne(team).position, "★", Loc.T("BASE"), want == SpawnChoice.Settlement ? "place picked" : "place",
                    () => Pick(SpawnChoice.Settlement));
            }

            Outpost outpost = Outpost.UsableFor(team);
            // Every standing camp of the player's team is tagged, but only the one UsableFor
            // returns is a live place; the others carry "locked". Each click goes to Pick(Camp),
            // which chooses the kind of place and not a particular camp.
            foreach (Outpost o in Outpost.All)
            {
                if (o != null && o.Standing && o.Team == team)
                {
                    bool there = o == outpost;
                    Tag(o.transform.position, "⛺", Loc.T("CAMP"),
                        there ? (want == SpawnChoice.Camp ? "place picked" : "place") : "place locked",
                        () => Pick(SpawnChoice.Camp));
                }
            }

            Campfire fire = Campfire.UsableFor(team, me.Squad);
            if (fire != null)
            {
                Tag(fire.transform.position, "✦", Loc.T("Squad campfire"),
                    want == SpawnChoice.Campfire ? "place picked" : "place",
                    () => Pick(SpawnChoice.Campfire));
            }

            // Each living teammate other than the player is tagged. The squad leader's tag is a
            // clickable spawn place only while leader spawning is Ok, and everyone else gets a
            // plain dot tag.
            var blocked = me.LeaderSpawn(out PlayerAvatar leader);
            foreach (PlayerAvatar mate in PlayerAvatar.All)
            {
                if (mate == null || mate == me || mate.Team != team || mate.Dead)
                {
                    continue;
                }

                if (mate == leader && blocked == SquadRules.LeaderSpawnBlock.Ok)
                {
                    Tag(mate.transform.position, "▲", mate.DisplayName,
                        want == SpawnChoice.Leader ? "mate place picked" : "mate place",
                        () => Pick(SpawnChoice.Leader));
                }
                else
                {
                    Tag(mate.transform.position, "•", mate.DisplayName, "mate");
                }
            }
        }

        private static Color Owner(Team t)
        {
            // Blue and red teams get their colours, and any other owner, including none, gets a
            // neutral tan.
            return t == Team.Blue
                ? new Color(0.22f, 0.42f, 0.70f)
                : t == Team.Red ? new Color(0.75f, 0.24f, 0.20f) : new Color(0.62f, 0.56f, 0.46f);
        }

        private void Dot(Vector3 world, float size, Color c)
        {
            Vector2 p = ToMap(world);
            // Points that fall outside the panel are dropped, not clamped to its edge.
            if (p.x < 0 || p.y < 0 || p.x > _size.x || p.y > _size.y)
            {
                return;
            }

            var d = E("sp-dot");
            // The dot is centred on the point by moving it back half its size on each axis.
            d.style.left = p.x - size * 0.5f;
            d.style.top = p.y - size * 0.5f;
            d.style.width = size;
            d.style.height = size;
            d.style.backgroundColor = c;
            _markers.Add(d);
        }

        private void Tag(Vector3 world, string glyph, string label, string cls, System.Action click = null)
        {
            Vector2 p = ToMap(world);
            if (p.x < 0 || p.y < 0 || p.x > _size.x || p.y > _size.y)
            {
                return;
            }

            // cls carries the state classes such as "picked", "locked" and "mate", and the tag is
            // offset 40 px left and 14 px up from the point.
            var t = E("sp-tag " + cls);
            t.style.left = p.x - 40f;
            t.style.top = p.y - 14f;
            var g = L("sp-tag-glyph", glyph);
            var l = L("sp-tag-label", label);
            t.Add(g);
            t.Add(l);

            if (click != null)
            {
                // Only tags with an action catch the pointer; the rest let clicks pass through
                // like the other containers.
                t.pickingMode = PickingMode.Position;
                t.RegisterCallback<ClickEvent>(_ => click());
            }
            _markers.Add(t);
        }
    }
}
