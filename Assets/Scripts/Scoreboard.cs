/*
 * Shows a per-team player scoreboard while a key is held and switches it into an end-of-match
 * screen once the match has a winner. Create bootstraps one persistent object carrying a
 * UIDocument, Start builds the fixed chrome once, and Update decides visibility every frame. At
 * most every RefreshSeconds of unscaled time, Update calls Refresh, which gathers and sorts player
 * lines, fills the live or final header, then rebuilds both team columns and the faction
 * statistics. Create must assign _doc before Start runs Build, and Update does nothing until Build
 * has set _root. The static properties read the single _instance, so they report false until it
 * exists.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>Live per-player tallies by team: kills, deaths, assists, captures and orders. Hold the scoreboard
    /// key or backtick to show it; the local player's row is highlighted. When the match is won it stays up as the
    /// end screen with the outcome, the MVP, both factions' match statistics and a prompt to rate your marshal
    /// (F7/F8).</summary>
    public class Scoreboard : MonoBehaviour
    {
        /// <summary>
        /// The only instance; Showing, FinalShowing and Exists all read it, and a null value makes
        /// each of them false.
        /// </summary>
        private static Scoreboard _instance;
        /// <summary>
        /// Measured against Time.unscaledTime, so the rebuild keeps its pace when the game's time
        /// scale is changed or zero.
        /// </summary>
        public const float RefreshSeconds = 0.25f;
        public static bool Showing => _instance != null && _instance._showing;

        /// <summary>True while the end-of-match screen is showing.</summary>
        public static bool FinalShowing => _instance != null && _instance._showing && _instance._final;

        /// <summary>Whether the scoreboard object has been created.</summary>
        public static bool Exists => _instance != null;

        // Setup ResetStatics run again in one play session: a panel left bootstrapped from the last run must
        // rebuild, or its chrome is written into a destroyed root.
        internal static void ResetStatics()
        {
            // With the reference cleared, the next Create call no longer returns early and builds
            // a fresh object.
            _instance = null;
        }

        private UIDocument _doc;
        private VisualElement _root, _teams, _stats;
        private Label _title, _sub, _mvp, _teamMvp, _hint, _outcome, _since, _tip;

        /// <summary>Bootstrap: one object with the panel document, using the shared game panel settings.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Batch mode gets no panel, and a second scene load must not add a second board.
            if (_instance != null || Application.isBatchMode)
            {
                return;
            }
            PanelSettings settings = Resources.Load<PanelSettings>("UI/GamePanel");
            // Without the shared panel settings asset nothing is created, so Exists stays false
            // for the rest of the session.
            if (settings == null)
            {
                return;
            }
            GameObject obj = new GameObject("Scoreboard");
            // The object survives scene loads, so Start and Build run only once for it.
            DontDestroyOnLoad(obj);
            UIDocument doc = obj.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            // Among documents that share the same panel settings, a higher sorting order draws on
            // top.
            doc.sortingOrder = 20f;
            _instance = obj.AddComponent<Scoreboard>();
            // AddComponent runs Awake at once, but Start waits until later, so _doc is already set
            // by the time Build reads it.
            _instance._doc = doc;
        }

        private void Start()
        {
            Build();
        }

        // ----- Chrome builders -------------------------------------------------------------------------

        private static Label L(string cls, string text = "")
        {
            // Classes come as one space-separated string; empty pieces from doubled spaces are
            // skipped, so "a  b" adds just "a" and "b".
            Label l = new Label(text);
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0)
                {
                    l.AddToClassList(c);
                }
            }
            // Ignore keeps the overlay from taking pointer events away from whatever lies beneath
            // it.
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        /// <summary>
        /// Same class splitting and picking rule as L, for plain containers.
        /// </summary>
        private static VisualElement E(string cls)
        {
            VisualElement e = new VisualElement();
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

        private void Build()
        {
            VisualElement root = _doc.rootVisualElement;
            // A missing stylesheet is tolerated; the elements are still built, just without the
            // Score styles.
            StyleSheet sheet = Resources.Load<StyleSheet>("UI/Score");
            if (sheet != null)
            {
                root.styleSheets.Add(sheet);
            }
            _root = E("score-root");
            VisualElement panel = E("score-panel");

            // The order of these Add calls sets the order of the labels in the panel. _since, _sub
            // and _teamMvp all share the score-sub class.
            _outcome = L("score-outcome", "");
            _title = L("score-title", "");
            _since = L("score-sub", "");
            _tip = L("score-tip", "");
            _sub = L("score-sub", "");
            _mvp = L("score-mvp", "");
            _teamMvp = L("score-sub", "");
            panel.Add(_outcome);
            panel.Add(_title);
            panel.Add(_since);
            panel.Add(_tip);
            panel.Add(_sub);
            panel.Add(_mvp);
            panel.Add(_teamMvp);
            _teams = E("score-teams");
            panel.Add(_teams);
            _stats = E("score-stats");
            panel.Add(_stats);
            _hint = L("score-hint", "");
            panel.Add(_hint);

            _root.Add(panel);
            // Hidden at first; Update switches it to Flex only while the board should show.
            _root.style.display = DisplayStyle.None;
            root.Add(_root);
        }

        // ----- Behaviour -------------------------------------------------------------------------------

        /// <summary>True when Tab may show the scoreboard: the player is not the marshal and has no
        /// <see cref="KingCommand"/>.</summary>
        private static bool TabIsFree(PlayerAvatar me) =>
            me != null && me.Role != Role.Marshal
            && me.GetComponent<KingCommand>() == null;

        private void Update()
        {
            // Build has not run yet, because Start comes after the first frames of bootstrap.
            if (_root == null)
            {
                return;
            }
            PlayerAvatar me = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            Keyboard kb = Keyboard.current;
            // No scoreboard key while the pause menu or the how-to-play screen is open.
            bool paused = PauseMenu.IsOpen || HowToPlay.IsOpen;
            // The bound scoreboard key counts only if it is not Tab, or if Tab is free for this
            // player. Backtick always counts. A marshal bound to Tab therefore has to hold
            // backtick.
            bool hold = kb != null && !paused
                && ((KeyBindings.Held(GameKey.Scoreboard) && (KeyBindings.Get(GameKey.Scoreboard) != Key.Tab || TabIsFree(me))) || kb.backquoteKey.isPressed);
            // Recomputed every frame, so the board switches into its final state as soon as a
            // winner is set.
            _final = ms != null && ms.Winner != Team.None;
            // Once the match is won the board stays up without any key, unless a menu is open.
            // Refresh dereferences both me and ms, so both are required here.
            bool show = me != null && ms != null && (hold || (_final && !paused));
            if (show != _showing)
            {
                _nextRefresh = 0f;   // Rebuild or switch the outcome panel immediately, not after the cadence timer
            }
            _showing = show;
            _root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show)
            {
                return;
            }
            // The root's final class lets the stylesheet restyle the whole panel for the end
            // screen.
            _root.EnableInClassList("final", _final);
            if (_final)
            {
                // Updated every frame, outside the refresh cadence, so the countdown never lags.
                // CeilToInt turns 4.2 seconds left into 5.
                _sub.text = Loc.F("New match in {0} s", Mathf.CeilToInt(ms.RestartIn));
            }

            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            Refresh(me, ms);
        }

        /// <summary>
        /// Reused on every refresh. It is sorted before use, and the MVP index that comes back from
        /// ScoreRules.Mvp points into this sorted order.
        /// </summary>
        private readonly List<ScoreLine> _lines = new List<ScoreLine>();
        private bool _showing, _final;
        private float _nextRefresh;

        private void Refresh(PlayerAvatar me, MatchState ms)
        {
            // Rebuilt from scratch on every refresh, so players who leave disappear by the next
            // tick.
            _lines.Clear();
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                // Only players with a unit on Red or Blue get a row; everyone else is left out of
                // the columns and the totals.
                if (p == null || p.Unit == null || (p.Team != Team.Red && p.Team != Team.Blue))
                {
                    continue;
                }
                ScoreLine line = new ScoreLine
                {
                    // The squad name follows the player's name when they are in one.
                    Name = p.Squad != SquadRules.None
                        ? p.DisplayName + "  · " + Loc.T(SquadRules.NameOf(p.Squad)) : p.DisplayName,
                    Team = p.Team,
                    Kills = p.Kills,
                    Deaths = p.Deaths,
                    Assists = p.Assists,
                    Captures = p.Captures,
                    Orders = p.Orders,
                    IsMarshal = p.Role == Role.Marshal,
                    IsLocal = p == me,
                    Alive = p.Unit.Alive,
                    Squad = p.Squad,
                };
                _lines.Add(line);
            }
            // The column rows keep this order, because TeamColumn walks _lines in sequence.
            _lines.Sort(ScoreRules.CompareBySquad);
            if (_final)
            {
                Team winner = ms.Winner;
                string winnerName = Loc.TeamName(winner);
                // A local player on neither team gets a neutral title naming the winner, and no
                // victory or defeat banner.
                bool onTeam = me.Team == Team.Red || me.Team == Team.Blue;
                bool won = onTeam && me.Team == winner;
                VictoryKind how = ms.HowWon;

                if (onTeam)
                {
                    _outcome.text = Loc.T(won ? "VICTORY" : "DEFEAT");
                    SetClass(_outcome, "won", won);
                    SetClass(_outcome, "lost", !won);
                    // ObjectiveText supplies the format key and its arguments; the winner's gold
                    // is passed for victory kinds that quote it.
                    _title.text = Loc.F(ObjectiveText.ReasonKey(how, won), ObjectiveText.ReasonArgs(how, ms.Gold(winner)));
                    string span = ObjectiveText.Clock(ms.MatchSeconds);
                    // A negative value means the victory kind has no hold time, so the shorter
                    // "match lasted" line is used instead.
                    int heldFrom = ObjectiveText.HeldSince(how, ms.MatchSeconds);
                    _since.text = heldFrom >= 0
                        ? Loc.F(won ? "We held it from {0} · the match lasted {1}" : "They held it from {0} · the match lasted {1}",
                            ObjectiveText.Clock(heldFrom), span)
                        : Loc.F("The match lasted {0}", span);
                    string tipKey = ObjectiveText.TipKey(how, won);
                    // An empty tip key leaves the text empty, and the tip is then hidden further
                    // down.
                    _tip.text = tipKey.Length > 0 ? Loc.T(tipKey) : "";
                }
                else
                {
                    // The title names the way the match was won.
                    _title.text = how switch
                    {
                        VictoryKind.Surrender => Loc.F("{0} won – the enemy surrendered", winnerName),
                        VictoryKind.Fort => Loc.F("{0} brought down the enemy fort", winnerName),
                        VictoryKind.TimeUp => Loc.F("{0} held the most of the valley when time ran out", winnerName),
                        VictoryKind.Showdown => Loc.F("{0} won the showdown at the town hall", winnerName),
                        VictoryKind.Wealth => Loc.F("{0} bought the valley – {1} dollars in the treasury", winnerName, ms.Gold(winner)),
                        VictoryKind.Law => Loc.F("{0} rule Dusty Creek – the town hall and most of the town held", winnerName),
                        _ => Loc.F("{0} wins! The enemy marshal has fallen.", winnerName),
                    };
                }
                // These display and class toggles run on every final refresh, so a switch from the
                // live view undoes what that view set.
                _outcome.style.display = onTeam ? DisplayStyle.Flex : DisplayStyle.None;
                _since.style.display = onTeam ? DisplayStyle.Flex : DisplayStyle.None;
                _tip.style.display = onTeam && _tip.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                SetClass(_title, "score-reason", onTeam);
                SetClass(_title, "score-title-red", !onTeam && winner == Team.Red);
                SetClass(_title, "score-title-blue", !onTeam && winner == Team.Blue);

                // A negative index means no MVP was chosen, and the line is hidden.
                int mvp = ScoreRules.Mvp(_lines);
                _mvp.text = mvp >= 0 ? Loc.F("MVP: {0} – {1} kills", _lines[mvp].Name, _lines[mvp].Kills) : "";
                _mvp.style.display = mvp >= 0 ? DisplayStyle.Flex : DisplayStyle.None;

                // The team MVP line appears only when the match left a format key behind, which is
                // then filled with its value.
                bool mvpLine = !string.IsNullOrEmpty(MatchState.LastMvpKey);
                _teamMvp.text = mvpLine ? winnerName + ": " + Loc.F(MatchState.LastMvpKey, MatchState.LastMvpValue) : "";
                _teamMvp.style.display = mvpLine ? DisplayStyle.Flex : DisplayStyle.None;
                _sub.style.display = DisplayStyle.Flex;

                // Only a gunslinger on a team is asked to rate their marshal. The hint then has
                // three states: hidden, a thank-you once rated, or the F7/F8 prompt.
                string rateName = onTeam && me.Role == Role.Gunslinger ? PlayerAvatar.PlayerMarshalName(me.Team) : null;
                _hint.text = rateName == null ? ""
                    : PlayerAvatar.LocalRated ? Loc.T("Thanks – your rating was counted")
                    : Loc.F("Rate your marshal {0}: F7 thumb up, F8 thumb down", rateName);
                _hint.style.display = _hint.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            else
            {
                // The live view hides every label that belongs only to the end screen and clears
                // the classes the final title may have added.
                _title.text = Loc.T("Scoreboard").ToUpperInvariant();
                _outcome.style.display = DisplayStyle.None;
                _since.style.display = DisplayStyle.None;
                _tip.style.display = DisplayStyle.None;
                SetClass(_title, "score-reason", false);
                SetClass(_title, "score-title-red", false);
                SetClass(_title, "score-title-blue", false);
                _sub.style.display = DisplayStyle.None;
                _mvp.style.display = DisplayStyle.None;
                _teamMvp.style.display = DisplayStyle.None;
                // The bound key is named only when it actually opens the board for this player;
                // with Tab bound and not free, only backtick is offered.
                _hint.text = TabIsFree(me) || KeyBindings.Get(GameKey.Scoreboard) != Key.Tab
                    ? Loc.F("Hold {0} (or `) for the scoreboard", KeyBindings.Label(GameKey.Scoreboard))
                    : Loc.T("Hold ` for the scoreboard");
                _hint.style.display = DisplayStyle.Flex;
            }

            // The columns are rebuilt on every refresh. The local player's team comes first;
            // anyone not on Blue sees Red first.
            _teams.Clear();
            Team own = me.Team == Team.Blue ? Team.Blue : Team.Red;
            _teams.Add(TeamColumn(own));
            _teams.Add(TeamColumn(own == Team.Red ? Team.Blue : Team.Red));
            BuildStats(_final);
        }

        /// <summary>One column's content (remade per refresh – a few labels, not a hot path).</summary>
        private VisualElement TeamColumn(Team team)
        {
            // The team's colour class goes alongside the shared score-team class.
            VisualElement col = E("score-team " + (team == Team.Red ? "score-team-red" : "score-team-blue"));
            // The totals come from the same sorted lines, so a team with no rows gets whatever
            // ScoreRules.Total returns for an empty set.
            ScoreLine sum = ScoreRules.Total(_lines, team);
            VisualElement head = E("score-team-head");
            head.Add(L("score-team-name", Loc.TeamName(team).ToUpperInvariant()));
            head.Add(L("score-team-sum", Loc.F("{0} kills", sum.Kills)));
            col.Add(head);
            // The header row passes false for the marshal flag so that no tag appears in it. Its
            // column labels follow Row's parameter order.
            col.Add(Row("score-row score-colhead", Loc.T("Player"), Loc.T("Kills"), Loc.T("Deaths"), Loc.T("Assists"),
                Loc.T("Captures"), false, Loc.T("Orders")));
            int rows = 0;
            foreach (ScoreLine line in _lines)
            {
                if (line.Team != team)
                {
                    continue;
                }
                rows++;
                // The local player's row is marked score-me, and a row whose unit is dead is
                // marked score-down.
                string cls = "score-row" + (line.IsLocal ? " score-me" : "") + (line.Alive ? "" : " score-down");
                col.Add(Row(cls, line.Name, line.Kills.ToString(), line.Deaths.ToString(), line.Assists.ToString(), line.Captures.ToString(), line.IsMarshal, line.Orders.ToString()));
            }
            // A team with no players shows a placeholder line between the header and the total.
            if (rows == 0)
            {
                col.Add(L("score-empty", Loc.T("No players")));
            }
            col.Add(Row("score-row score-total", Loc.T("Team total"), sum.Kills.ToString(), sum.Deaths.ToString(),
                sum.Assists.ToString(), sum.Captures.ToString(), false, sum.Orders.ToString()));
            return col;
        }

        /// <summary>
        /// The cells are added name, kills, deaths, assists, captures, orders, while the marshal
        /// flag sits before the orders value in the argument list. A marshal gets a tag label after
        /// their name.
        /// </summary>
        private static VisualElement Row(string cls, string name, string k, string d, string a, string c, bool marshal, string o)
        {
            VisualElement row = E(cls);
            VisualElement nameCell = E("score-name");
            nameCell.Add(L("score-name-text", name));
            if (marshal)
            {
                nameCell.Add(L("score-tag", Loc.T("Marshal").ToUpperInvariant()));
            }
            row.Add(nameCell);
            row.Add(L("score-num", k));
            row.Add(L("score-num", d));
            row.Add(L("score-num", a));
            row.Add(L("score-num", c));
            row.Add(L("score-num", o));
            return row;
        }

        /// <summary>
        /// Each position pairs with the same index in MatchState.LastRed and LastBlue; index 4,
        /// "Lode held", is a duration.
        /// </summary>
        private static readonly string[] StatRows =
        {
            "Kills", "Deaths", "Buildings built", "Buildings lost", "Lode held", "Silver earned", "Wood earned"
        };

        /// <summary>Both factions' tallies side by side – only shown on the end screen, once the match has its record.</summary>
        private void BuildStats(bool final)
        {
            _stats.Clear();
            // Both arrays have to be present; until the match has its record, the statistics block
            // stays hidden even on the end screen.
            int[] red = MatchState.LastRed, blue = MatchState.LastBlue;
            bool show = final && red != null && blue != null;
            _stats.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show)
            {
                return;
            }
            VisualElement head = E("score-stat-row score-stat-head");
            head.Add(L("score-stat-name", ""));
            head.Add(L("score-stat-val score-red-text", Loc.TeamShort(Team.Red)));
            head.Add(L("score-stat-val score-blue-text", Loc.TeamShort(Team.Blue)));
            _stats.Add(head);
            // The loop stops at the shortest of the three lengths, so a short array drops the
            // trailing rows and never reads past its end.
            for (int i = 0; i < StatRows.Length && i < red.Length && i < blue.Length; i++)
            {
                // For this row the value is passed to MatchStats.Clock instead of being printed as
                // a plain number.
                bool time = i == 4;   // the only row that is a clock, not a count
                VisualElement row = E("score-stat-row");
                row.Add(L("score-stat-name", Loc.T(StatRows[i])));
                row.Add(L("score-stat-val", time ? MatchStats.Clock(red[i]) : red[i].ToString()));
                row.Add(L("score-stat-val", time ? MatchStats.Clock(blue[i]) : blue[i].ToString()));
                _stats.Add(row);
            }
        }

        /// <summary>
        /// Adds or removes one class to match the flag, so repeated refreshes never leave a stale
        /// class behind.
        /// </summary>
        private static void SetClass(VisualElement e, string cls, bool on)
        {
            if (on)
            {
                e.AddToClassList(cls);
            }
            else
            {
                e.RemoveFromClassList(cls);
            }
        }
    }
}
