/*
 * Shows one chip per squad of the local player's team, with its size, leader and whether it may
 * ask for an escort, plus key hints, in a UI Toolkit document of its own. Create makes one
 * persistent instance before the first scene loads, and Start builds the chips hidden. Update
 * shows the strip only while PlayerAvatar.LocalSquadKeys is set, the match has no winner and the
 * HUD is on, and then rewrites every chip each frame.
 */
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// The four squads side by side – how many are in each one, its leader,
    /// whether it may ask for an escort, and a hint that Tab + 1–4 joins it.
    /// Squad leaders also see their call keys.
    /// </summary>
    public class SquadStrip : MonoBehaviour
    {
        /// <summary>
        /// Checked by Create so that only one strip is made; ResetStatics clears it so that a later
        /// Create can build a new one.
        /// </summary>
        private static SquadStrip _instance;

        private UIDocument _doc;
        private VisualElement _root;
        private VisualElement _strip;
        /// <summary>
        /// One chip, name label and line label per squad index, sized by SquadRules.Count.
        /// </summary>
        private readonly VisualElement[] _chips = new VisualElement[SquadRules.Count];
        private readonly Label[] _names = new Label[SquadRules.Count];
        private readonly Label[] _lines = new Label[SquadRules.Count];
        private Label _hint, _leaderHint;
        private bool _showing;

        internal static void ResetStatics()
        {
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Create()
        {
            if (_instance != null || Application.isBatchMode) return;
            var settings = Resources.Load<PanelSettings>("UI/GamePanel");
            if (settings == null) return;
            var go = new GameObject("SquadStrip");
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            // Order 4 places the strip beneath documents with a higher order, such as the squad
            // panel at 6.
            doc.sortingOrder = 4f;
            _instance = go.AddComponent<SquadStrip>();
            _instance._doc = doc;
        }

        void Start()
        {
            Build();
        }

        private static VisualElement E(string cls)
        {
            var v = new VisualElement { pickingMode = PickingMode.Ignore };
            // Splits a space-separated list of class names; empty pieces from doubled spaces are
            // skipped, so "ss-hint leader" gives two classes.
            foreach (var c in cls.Split(' ')) if (c.Length > 0) v.AddToClassList(c);
            return v;
        }

        private static Label L(string cls)
        {
            var l = new Label { pickingMode = PickingMode.Ignore };
            foreach (var c in cls.Split(' ')) if (c.Length > 0) l.AddToClassList(c);
            return l;
        }

        private void Build()
        {
            var rootVe = _doc.rootVisualElement;
            var hud = Resources.Load<StyleSheet>("UI/Hud");
            if (hud != null) rootVe.styleSheets.Add(hud);
            var overview = Resources.Load<StyleSheet>("UI/ArmyOverview");
            if (overview != null) rootVe.styleSheets.Add(overview);

            _root = E("hud-root");
            rootVe.Add(_root);

            _strip = E("ss-strip");
            var row = E("ss-row");
            for (int s = 0; s < _chips.Length; s++)
            {
                _chips[s] = E("ss-chip");
                _names[s] = L("ss-name");
                _lines[s] = L("ss-line");
                _chips[s].Add(_names[s]);
                _chips[s].Add(_lines[s]);
                row.Add(_chips[s]);
            }
            _strip.Add(row);
            _hint = L("ss-hint");
            // Shares the hint class and adds "leader", so the style sheet can set it apart from
            // the join hint.
            _leaderHint = L("ss-hint leader");
            _strip.Add(_hint);
            _strip.Add(_leaderHint);
            // Hidden until Update first decides it should show.
            _strip.style.display = DisplayStyle.None;
            _root.Add(_strip);
        }

        void Update()
        {
            if (_root == null) return;
            var me = PlayerAvatar.Local;
            var ms = MatchState.Instance;
            // switching the HUD off hides this strip too,
            // since it is a squad readout rather than a gunslinger one.
            bool show = PlayerAvatar.LocalSquadKeys && ms != null && ms.Winner == Team.None && !GunslingerHud.Disabled;
            // Display is written only when visibility changes, not every frame.
            if (show != _showing)
            {
                _showing = show;
                _strip.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!show) return;

            Team team = me.Team;
            for (int s = 0; s < SquadRules.Count; s++)
            {
                int size = PlayerAvatar.SquadSize(team, s);
                var leader = PlayerAvatar.LeaderOf(team, s);
                bool mine = me.Squad == s;
                bool escort = ms.EscortAllowed(team, s);
                // The shown number is one-based: index 0 reads "1  NAME  size/max".
                _names[s].text = (s + 1) + "  " + Loc.T(SquadRules.NameOf(s)).ToUpperInvariant() + "  " + size + "/" + SquadRules.MaxSize;
                // The star marks the leader; "nobody" appears when the squad has none, and the
                // escort note is appended only when the match allows one.
                _lines[s].text = (leader != null ? "★ " + leader.DisplayName : Loc.T("nobody")) + (escort ? "  ·  " + Loc.T("escort allowed") : "");
                _chips[s].EnableInClassList("mine", mine);
                // "full" marks only other squads that have reached SquadRules.MaxSize; your own
                // squad is never marked full.
                _chips[s].EnableInClassList("full", !mine && size >= SquadRules.MaxSize);
            }
            _hint.text = Loc.T("Hold Tab + 1–4: join that squad");
            bool isLeader = me.SquadLeader;
            // The leader hint is shown only to a squad leader; for everyone else it is hidden and
            // its text is cleared.
            _leaderHint.text = isLeader ? Loc.T("Leader: 6 ask for an escort · 7 awaiting orders · 8 under fire") : "";
            _leaderHint.style.display = isLeader ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
