/*
 * Draws a live roster of the local gunslinger's squad and own riders in a UI Toolkit document,
 * plus name and campfire tags over the world drawn with IMGUI. Create makes one instance before
 * the first scene loads and keeps it across scenes. Start builds a fixed pool of nine rows once.
 * Update then decides visibility, fills rows from the player and rider lists, hides the unused
 * ones and rewrites the title and campfire line. The _showing flag that Update sets also gates
 * OnGUI, so the world tags appear only while the panel does.
 */
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// Small squad roster top-left in the field: you first, then the rest of your
    /// squad with the leader starred, the class each brings, how far they stand
    /// from you and their health, followed by your own riders.  Below it, how far
    /// the squad's campfire is.  Squad mates and the campfire are also tagged in
    /// the world.  Players only.
    /// </summary>
    public class SquadPanel : MonoBehaviour
    {
        /// <summary>
        /// Checked by Create so that only one panel object is made per run.
        /// </summary>
        private static SquadPanel _instance;

        // names over heads are drawn up to this distance from the camera
        public const float TagRange = 150f;
        /// <summary>
        /// These styles are built lazily inside OnGUI, because GUI.skin can only be read there;
        /// _fireTag is a copy of _tag that differs only in colour.
        /// </summary>
        private GUIStyle _tag, _fireTag;

        private UIDocument _doc;
        private VisualElement _root;
        private VisualElement _box;
        private Label _title;
        /// <summary>
        /// Parallel arrays indexed by row, so row i's star, name, class, distance labels and health
        /// fill all sit at index i; nine rows cap players plus riders.
        /// </summary>
        private readonly VisualElement[] _rows = new VisualElement[9];
        private readonly Label[] _star = new Label[9], _name = new Label[9], _class = new Label[9], _far = new Label[9];
        private readonly VisualElement[] _fill = new VisualElement[9];
        private Label _fire;                 // the campfire says where it is
        private const int Rows = 9;
        /// <summary>
        /// Written by Update every frame and read by OnGUI, which draws nothing while it is false.
        /// </summary>
        private bool _showing;

        internal static void ResetStatics()
        {
        }

        /// <summary>
        /// Runs before the first scene loads, so the panel exists without being placed in any
        /// scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Create()
        {
            // Skipped in batch mode and when the panel settings asset is missing; in that case no
            // component is made and nothing is shown at all.
            if (_instance != null || Application.isBatchMode) return;
            var settings = Resources.Load<PanelSettings>("UI/GamePanel");
            if (settings == null) return;
            var go = new GameObject("SquadPanel");
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            // A higher sorting order draws above documents with a lower one, such as the squad
            // strip at 4.
            doc.sortingOrder = 6f;
            _instance = go.AddComponent<SquadPanel>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Makes an empty label with one style class that lets clicks pass through, like every
        /// element in this panel.
        /// </summary>
        static Label L(string cls)
        {
            var l = new Label(""); l.AddToClassList(cls); l.pickingMode = PickingMode.Ignore;
            return l;
        }

        void Start()
        {
            // Start runs after Create has set _doc; a missing style sheet is skipped and leaves
            // the elements unstyled.
            var rootVe = _doc.rootVisualElement;
            var hud = Resources.Load<StyleSheet>("UI/Hud");
            if (hud != null) rootVe.styleSheets.Add(hud);
            var squadSheet = Resources.Load<StyleSheet>("UI/Squad");
            if (squadSheet != null) rootVe.styleSheets.Add(squadSheet);

            _root = new VisualElement(); _root.AddToClassList("hud-root"); _root.pickingMode = PickingMode.Ignore;
            rootVe.Add(_root);
            _box = new VisualElement(); _box.AddToClassList("squad"); _box.pickingMode = PickingMode.Ignore;
            _root.Add(_box);
            _title = L("squad-title"); _box.Add(_title);
            // Each row is a line holding star, name, class and distance, above a bar whose fill
            // width shows health.
            for (int i = 0; i < _rows.Length; i++)
            {
                var row = new VisualElement(); row.AddToClassList("squad-row"); row.pickingMode = PickingMode.Ignore;
                var top = new VisualElement(); top.AddToClassList("squad-line"); top.pickingMode = PickingMode.Ignore;
                _star[i] = L("squad-star"); _name[i] = L("squad-name"); _class[i] = L("squad-class"); _far[i] = L("squad-far");
                top.Add(_star[i]); top.Add(_name[i]); top.Add(_class[i]); top.Add(_far[i]);
                row.Add(top);
                var bar = new VisualElement(); bar.AddToClassList("squad-bar"); bar.pickingMode = PickingMode.Ignore;
                _fill[i] = new VisualElement(); _fill[i].AddToClassList("squad-fill"); _fill[i].pickingMode = PickingMode.Ignore;
                bar.Add(_fill[i]); row.Add(bar);
                _box.Add(row);
                _rows[i] = row;
            }
            _fire = L("squad-fire"); _box.Add(_fire);
        }

        void Update()
        {
            // _root stays null until Start has built the elements, so early frames do nothing.
            if (_root == null) return;
            var me = PlayerAvatar.Local; var ms = MatchState.Instance;
            var kc = me != null ? me.GetComponent<KingCommand>() : null;
            // every full-screen panel owns the screen; your squad is
            // not squatting on the corner of all of them.
            bool overPanel = PauseMenu.IsOpen || SettingsScreen.IsOpen || HowToPlay.IsOpen
                             || Scoreboard.Showing;
            // Shown only for a living match with no winner, a local gunslinger in a squad, no
            // full-screen panel open, the field reached and the HUD switched on.
            _showing = me != null && ms != null && !overPanel && ms.Winner == Team.None
                       && me.Role == Role.Gunslinger && me.Squad != SquadRules.None
                       // not shown until you have stepped out into the field
                       && (kc == null || kc.Descended)
                       // the HUD off switch hides this too
                       && !GunslingerHud.Disabled;
            _root.style.display = _showing ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_showing) return;

            var team = me.Team; int squad = me.Squad;
            var leader = PlayerAvatar.LeaderOf(team, squad);
            // you sit on top, then the rest of your squad
            int shown = 0;
            // Two passes over the same list: the first takes only the local player and the second
            // everyone else, so you land in row 0 whatever order PlayerAvatar.All has.
            foreach (bool wantMe in new[] { true, false })
                foreach (var p in PlayerAvatar.All)
                {
                    if (p == null || p.Team != team || p.Role != Role.Gunslinger || p.Squad != squad) continue;
                    if ((p == me) != wantMe) continue;
                    // break leaves only the current pass, but shown carries over between passes,
                    // so at most five player rows are used in total and rows 5–8 are left for
                    // riders.
                    if (shown >= 5) break;
                    FillRow(shown++, p, me, p == leader);
                }
            // riders of your own (they fight for you)
            int fromPlayers = shown;
            // fromPlayers keeps the player count for the title before riders are added; dead or
            // destroyed riders are skipped, and any past the ninth row are dropped.
            foreach (var b in Posse.LocalRiders)
            {
                if (b == null || !b.Alive || shown >= _rows.Length) continue;
                FillBotRow(shown++, b, me);
            }
            // Rows past shown are hidden, so text left from an earlier frame with more members is
            // not seen.
            for (int i = 0; i < _rows.Length; i++)
                _rows[i].style.display = i < shown ? DisplayStyle.Flex : DisplayStyle.None;
            // Counts players only: three squad mates plus two riders reads 3/5.
            _title.text = Loc.F("SQUAD {0} · {1}/{2}", Loc.T(SquadRules.NameOf(squad)).ToUpperInvariant(), fromPlayers,
                          5);

            // The distance ignores height, and the text switches to a hint whenever the squad has
            // no campfire.
            var fire = Campfire.Of(team, squad);
            _fire.text = fire != null
                       ? Loc.F("SQUAD CAMPFIRE: STANDING · {0} m",
                               Mathf.RoundToInt(Flat(fire.transform.position, me.transform.position)))
                       : Loc.T("NO CAMPFIRE – THE LEADER LIGHTS ONE (B)");
        }

        /// <summary>
        /// Fills row i for a player; only the leader gets the star, and the local player's own row
        /// shows no distance.
        /// </summary>
        private void FillRow(int i, PlayerAvatar p, PlayerAvatar me, bool leader)
        {
            _star[i].text = leader ? "★" : "";
            var label = p == me ? Loc.F("{0} (you)", p.DisplayName) : p.DisplayName;
            if (_name[i].text != label) _name[i].text = label;
            _class[i].text = Loc.T(ClassRules.Name(p.Class));

            bool dead = p.Dead;
            _rows[i].EnableInClassList("dead", dead);
            // A dead player's countdown rounds up, so 2.1 s left shows as 3 s and never shows 0
            // while time remains.
            if (dead) _far[i].text = Loc.F("fell · {0} s", Mathf.CeilToInt(p.RespawnIn));
            else _far[i].text = p == me ? "" : Mathf.RoundToInt(Flat(p.transform.position, me.transform.position)) + " m";

            var unit = p.Unit;
            // Dead players, a missing unit or a zero maximum give an empty bar; 45 of 100 health
            // gives 0.45, a 45 % width.
            float f = dead || unit == null || unit.MaxHealth <= 0 ? 0f : Mathf.Clamp01((float)unit.Health / unit.MaxHealth);
            _fill[i].style.width = Length.Percent(f * 100f);
            // Under 60 % adds "hurt" and under 30 % adds "bad" as well, so 0.25 carries both
            // classes.
            _fill[i].EnableInClassList("hurt", f < 0.6f);
            _fill[i].EnableInClassList("bad", f < 0.3f);
        }

        /// <summary>
        /// Fills row i for a rider; Update has already skipped dead riders, so the "dead" class is
        /// always cleared here.
        /// </summary>
        private void FillBotRow(int i, Unit bot, PlayerAvatar me)
        {
            _star[i].text = "";
            // The rider's name is looked up from its ObjectId, so the same rider keeps the same
            // name from frame to frame.
            var label = Loc.F("{0} (bot)", DRAVOLIN.Core.BotNames.Of(bot.ObjectId));
            if (_name[i].text != label) _name[i].text = label;
            // say what kind of rider he is
            _class[i].text = Loc.T(KillFeed.KindName(bot.Kind));
            _rows[i].EnableInClassList("dead", false);
            _far[i].text = Mathf.RoundToInt(Flat(bot.transform.position, me.transform.position)) + " m";
            float f = bot.MaxHealth <= 0 ? 0f : Mathf.Clamp01((float)bot.Health / bot.MaxHealth);
            _fill[i].style.width = Length.Percent(f * 100f);
            _fill[i].EnableInClassList("hurt", f < 0.6f);
            _fill[i].EnableInClassList("bad", f < 0.3f);
        }

        /// <summary>
        /// Distance on the ground plane: a at (3, 10, 4) and b at (0, 0, 0) give 5, whatever the
        /// height gap.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ---------------------------------------------------- names & camp, in world

        void OnGUI()
        {
            if (!_showing) return;
            var me = PlayerAvatar.Local;
            var cam = Camera.main;
            // Draws only in the Repaint pass, since OnGUI is also called for layout and input
            // events.
            if (me == null || cam == null || Event.current.type != EventType.Repaint) return;

            if (_tag == null)
            {
                _tag = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.LowerCenter, fontSize = 14, fontStyle = FontStyle.Bold };
                _tag.normal.textColor = new Color(0.50f, 0.82f, 0.42f);
                _fireTag = new GUIStyle(_tag);
                _fireTag.normal.textColor = new Color(0.91f, 0.65f, 0.23f);
            }
            // Scales the font with screen height against 1080: at 720 the result is 16 × 0.667 ≈
            // 11, raised to the floor of 13; at 2160 it is 32.
            float s = Screen.height / 1080f;
            _tag.fontSize = Mathf.Max(13, Mathf.RoundToInt(16f * s));
            _fireTag.fontSize = _tag.fontSize;

            foreach (var p in PlayerAvatar.All)
            {
                // Tags living squad mates only, never yourself.
                if (p == null || p == me || p.Dead || p.Team != me.Team || p.Squad != me.Squad) continue;
                // The tag sits higher over a mounted player so that it clears the horse.
                var head = p.transform.position + Vector3.up * (p.Mounted ? 3.1f : 2.2f);
                // The range is measured from the camera, not from your avatar.
                if (Vector3.Distance(head, cam.transform.position) > TagRange) continue;
                Label3D(cam, head, "▼ " + p.DisplayName, _tag);
            }

            var fire = Campfire.Of(me.Team, me.Squad);
            if (fire != null)
            {
                // The campfire tag floats 1.6 units above the fire and carries its flat distance
                // from you.
                var at = fire.transform.position + Vector3.up * 1.6f;
                Label3D(cam, at, Loc.F("campfire · {0} m", Mathf.RoundToInt(Flat(fire.transform.position, me.transform.position))), _fireTag);
            }
        }

        private static void Label3D(Camera cam, Vector3 world, string text, GUIStyle style)
        {
            var p = cam.WorldToScreenPoint(world);
            // A point behind the camera has z at or below zero and would mirror onto the screen,
            // so it is skipped.
            if (p.z <= 0f) return;
            // Screen y counts up from the bottom while GUI y counts down, hence the flip; the
            // 300-wide rect starts 150 (TagRange) left of the point, centring the text on it.
            var r = new Rect(p.x - TagRange, Screen.height - p.y - 30f, 300f, 28f);
            // a thin dark shade so it reads on snow as well as grass
            var shade = style.normal.textColor;
            // Draws a dark copy offset by 1.5 pixels first, then restores the style's colour
            // before drawing the text on top, since the style object is shared.
            style.normal.textColor = new Color(0.08f, 0.06f, 0.04f, 0.85f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
            style.normal.textColor = shade;
            GUI.Label(r, text, style);
        }
    }
}
