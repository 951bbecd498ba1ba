using System.Collections.Generic;
using UnityEngine;

namespace DRAVOLIN
{
    // FOG OF WAR, presentation half: the sim (DRAVOLIN.Core FogRules) gives sight radii and reach;
    // here each viewer removes a far enemy unit's MESH (Renderer.forceRenderingOff, never
    // SetActive) while colliders and net identity stay live.
    //   - your own faction's SIGHT: every live unit of the faction, the throne, the ranch and
    //     the town when held, an active reinforcement scout.
    //   - a SPOT or a SHOT on the boards reveals its target to that faction while it lasts.
    //   - buildings and gates are never fogged; an enemy one seen once stays known on the map
    //     for the rest of the match.
    //   - fog is on only for a player of a fighting faction while the match is undecided; a
    //     spectator has every mesh drawn.
    public class FogView : MonoBehaviour
    {
        internal static void ResetStatics() { _instance = null; Spots.Clear(); Shots.Clear(); }

        private static FogView _instance;
        private float _nextUpdate;
        private GUIStyle _style;
        private bool _fogOn;
        private DRAVOLIN.Core.Team _team;
        private MatchState _seenFor;
        private AudioListener _spareEar;
        private readonly Dictionary<Unit, Renderer[]> _renderers = new Dictionary<Unit, Renderer[]>();
        private readonly HashSet<Unit> _visible = new HashSet<Unit>();
        private readonly HashSet<Unit> _seenBuildings = new HashSet<Unit>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (_instance != null || Application.isBatchMode) return;
            var go = new GameObject("FogView");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FogView>();
        }

        public static bool IsVisible(Unit u)
        {
            // True with no fog view; buildings and gates always count as visible; otherwise the
            // last update's result, up to 0.15 s old.
            return _instance == null || u == null || _instance._visible.Contains(u) || !IsFogged(u);
        }

        public static bool KnownOnMap(Unit u)
        {
            if (_instance == null || u == null) return true;
            // Units are known only while visible; buildings when fog is off, own or neutral, or
            // seen once.
            if (IsFogged(u)) return IsVisible(u);
            return !_instance._fogOn || u.Team == _instance._team || u.Team == DRAVOLIN.Core.Team.None
                || _instance._seenBuildings.Contains(u);
        }

        // The sight kind of a unit, which sets its sight radius.
        public static DRAVOLIN.Core.SightKind SightOf(Unit u)
        {
            switch (u.Kind)
            {
                case UnitKind.Soldier: return DRAVOLIN.Core.SightKind.Gunslinger;
                case UnitKind.King:    return DRAVOLIN.Core.SightKind.Marshal;
                case UnitKind.Guard:   return DRAVOLIN.Core.SightKind.Deputy;
                case UnitKind.Peasant: return DRAVOLIN.Core.SightKind.Settler;
                case UnitKind.Healer:  return DRAVOLIN.Core.SightKind.Doctor;
            }
            if (u.GetComponent<Outpost>() != null) return DRAVOLIN.Core.SightKind.Outpost;
            // Towers are told apart only by a name containing "Tower".
            return u.name.Contains("Tower") ? DRAVOLIN.Core.SightKind.Tower : DRAVOLIN.Core.SightKind.Building;
        }

        private static bool IsFogged(Unit u) { return u.Kind != UnitKind.Building && u.Kind != UnitKind.Gate; }

        // Spotted enemies, per faction, stamped with Time.time.
        public static readonly DRAVOLIN.Core.SpotBoard Spots  = new DRAVOLIN.Core.SpotBoard();
        public static readonly DRAVOLIN.Core.SpotBoard Shots = new DRAVOLIN.Core.SpotBoard();

        private void LateUpdate()
        {
            if (Time.time < _nextUpdate) return;
            // Visibility is rebuilt about seven times a second, not every frame.
            _nextUpdate = Time.time + 0.15f;
            KeepAnEar();
            PlayerAvatar me = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            bool fog = me != null && ms != null && ms.Winner == DRAVOLIN.Core.Team.None
                && (me.Team == DRAVOLIN.Core.Team.Red || me.Team == DRAVOLIN.Core.Team.Blue);
            _visible.Clear();
            // Team is None whenever fog is off, which also counts as a change below.
            DRAVOLIN.Core.Team team = fog ? me.Team : DRAVOLIN.Core.Team.None;
            // A new match or a team change forgets remembered buildings; otherwise only destroyed
            // ones are dropped.
            if (ms != _seenFor || team != _team)
            {
                _seenBuildings.Clear();
                _seenFor = ms;
            }
            else
                _seenBuildings.RemoveWhere(b => b == null || !b.Alive);
            _fogOn = fog;
            _team = team;

            // Every sight source of the faction: centre and radius.
            var sight = new List<(Vector3 Centre, float Radius)>();
            if (fog)
            {
                GameMap map = GameMap.Instance;
                if (map != null)
                    sight.Add((map.Throne(team).position, DRAVOLIN.Core.FogRules.SightRadius(DRAVOLIN.Core.SightKind.Building) + 15f));
                if (map != null && map.Ranch != null && ms.PointOwner(DRAVOLIN.Core.CapturePointId.Ranch) == team)
                    sight.Add((map.Ranch.position, 45f));
                if (ms.DistrictOwner(DRAVOLIN.Core.DistrictId.Church) == team)
                    sight.Add((TownDistrict.TownCentre, 110f));
                if (ms.ScoutActive(team, out Vector3 scout))
                    sight.Add((scout, 45f));
                foreach (Unit n in Unit.All)
                    if (n != null && n.Alive && n.Team == team)
                        sight.Add((n.transform.position, DRAVOLIN.Core.FogRules.SightRadius(SightOf(n))));
            }
            // seeAll only changes what is drawn; _visible still holds just what was seen.
            bool seeAll = me != null && me.Role == DRAVOLIN.Core.Role.Spectator;

            foreach (Unit o in Unit.All)
            {
                if (o == null) continue;
                bool seen = true;
                if (fog && o.Team != team && IsFogged(o))
                {
                    // An active spot or shot reveals the target at any distance.
                    seen = Spots.IsSpotted(team, o.ObjectId, Time.time) || Shots.IsSpotted(team, o.ObjectId, Time.time);
                    if (!seen)
                    {
                        Vector3 p = o.transform.position;
                        foreach (var src in sight)
                            if (DRAVOLIN.Core.FogRules.InSight(p.x - src.Centre.x, p.z - src.Centre.z, src.Radius))
                            {
                                seen = true;
                                break;
                            }
                    }
                }
                if (seen) _visible.Add(o);
                SetDrawn(o, seen | seeAll);

                // An enemy building, once within reach of sight, stays known on the map.
                if (fog && o.Team != team && o.Team != DRAVOLIN.Core.Team.None && !IsFogged(o) && !_seenBuildings.Contains(o))
                {
                    Vector3 p = o.transform.position;
                    foreach (var src in sight)
                        if (DRAVOLIN.Core.FogRules.InSight(p.x - src.Centre.x, p.z - src.Centre.z, src.Radius + 6f))
                        {
                            _seenBuildings.Add(o);
                            break;
                        }
                }
            }
        }

        // A spare listener on this object stands in whenever the main camera has no live
        // listener of its own, and follows that camera.
        private void KeepAnEar()
        {
            if (_spareEar == null)
            {
                _spareEar = gameObject.AddComponent<AudioListener>();
                // Starts off so two listeners are never live at once.
                _spareEar.enabled = false;
            }
            Camera cam = Camera.main;
            AudioListener own = cam != null ? cam.GetComponent<AudioListener>() : null;
            bool ownLive = own != null && own.isActiveAndEnabled;
            _spareEar.enabled = !ownLive;
            // The spare listener hears from the camera's position.
            if (!ownLive && cam != null) transform.position = cam.transform.position;
        }

        private void SetDrawn(Unit u, bool drawn)
        {
            // Renderers are gathered once per unit, inactive children included.
            Renderer[] rs;
            // Renderers are cached the first time a unit is met; ones added later are not
            // included.
            if (!_renderers.TryGetValue(u, out rs) || rs == null)
            {
                rs = u.GetComponentsInChildren<Renderer>(true);
                _renderers[u] = rs;
            }
            // Only drawing stops; the object stays active with its colliders and network identity.
            foreach (Renderer r in rs) if (r != null) r.forceRenderingOff = !drawn;
        }

        // ─── SPOT MARK ────────────────────────────────────────────────────────────
        // One screen-space diamond above each enemy spotted by the local faction, drawn
        // as a 2D overlay in a fixed red.
        private void OnGUI()
        {
            PlayerAvatar me = PlayerAvatar.Local;
            Camera cam = Camera.main;
            if (me == null || cam == null) return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            Color prev = GUI.color;
            GUI.color = new Color(1f, 0.30f, 0.25f);
            foreach (var u in Unit.All)
            {
                if (u == null || !u.Alive || u.Team == me.Team)
                    continue;
                if (!Spots.IsSpotted(me.Team, u.ObjectId, Time.time))
                    continue;
                Vector3 s = cam.WorldToScreenPoint(u.transform.position + Vector3.up * 2.4f);
                // A point behind the camera has z ≤ 0 and is not drawn.
                if (s.z <= 0f) continue;
                // GUI y runs downward while screen y runs upward, hence the flip.
                GUI.Label(new Rect(s.x - 15, Screen.height - s.y - 15, 30, 30), "◆", _style);
            }

            // The team's pings and tags, and the kill feed, are set out for 1080 lines like the HUD's other overlays.
            float f = Screen.height / 1080f;
            Matrix4x4 keep = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(f, f, 1f));
            TeamPings.Draw(me, f);
            // The kill feed sits top right, under the corner map (16 px off the edge, 0.22 of the height): newest
            // last, killer then victim, each in their team's colour; a death nobody is named for shows the victim alone.
            float y = 16f / f + 0.22f * 1080f + 12f;
            foreach (KillFeed.Entry e in KillFeed.Entries)
            {
                // Right-aligned to 16 real pixels from the edge; the killer's name sits 14 units
                // left of the victim's.
                float w = GUI.skin.label.CalcSize(new GUIContent(e.VictimText)).x, x = (Screen.width - 16f) / f - w;
                if (e.KillerKnown)
                {
                    float kw = GUI.skin.label.CalcSize(new GUIContent(e.KillerText)).x;
                    GUI.color = KillFeed.TeamTextColor(e.KillerTeam);
                    GUI.Label(new Rect(x - kw - 14f, y, kw, 22f), e.KillerText, GUI.skin.label);
                }
                GUI.color = KillFeed.TeamTextColor(e.VictimTeam);
                GUI.Label(new Rect(x, y, w, 22f), e.VictimText, GUI.skin.label);
                y += 22f;
            }
            // The matrix and colour are restored so later OnGUI drawing is not scaled or tinted.
            GUI.matrix = keep;
            GUI.color = prev;
        }
    }
}
