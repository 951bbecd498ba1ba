using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// The map in the corner (the marshal's sits in the radar plate of his console) and, on the
    /// map key, the big map over the screen: the valley picture, the sectors as SectorView paints
    /// them, where you stand, and pings that fade out (alarms, news, teammates' and squads' calls).
    /// The marshal clicks it to look or march there: KingCommand asks Contains and ToWorld.
    /// </summary>
    public class Minimap : MonoBehaviour
    {
        public static readonly Color AlarmRed = new Color(0.95f, 0.25f, 0.2f);
        public static readonly Color NewsBrass = new Color(0.85f, 0.66f, 0.3f);

        /// <summary>Half the side of the square shown, in metres round the valley's centre: the
        /// square SectorView's grid and the spawn screen's picture cover.</summary>
        public const float HalfWorld = 720f;

        private const float SmallShare = 0.22f; // the corner map's side, of the screen height
        private const float BigShare = 0.86f;   // the big map's side, of the shorter screen side
        private const float Margin = 16f;

        private static Minimap _instance;
        private static readonly MapPings _pings = new MapPings();
        private static bool _bigOpen;
        private static Rect _rect; // where the map is on screen now, top-left origin; empty while hidden

        private UIDocument _doc;
        private VisualElement _map, _sectors, _marks, _pingLayer, _me;
        private readonly List<VisualElement> _pingDots = new List<VisualElement>();
        private float _nextSectors;

        public static bool BigOpen => _bigOpen;

        /// <summary>The big map over the marshal's desk: the field behind it takes no clicks.</summary>
        public static bool DeskBigOpen => _bigOpen && AtDesk();

        internal static void ResetStatics()
        {
            _instance = null;
            _pings.Clear();
            _bigOpen = false;
            _rect = Rect.zero;
        }

        /// <summary>Marks a point for a few seconds; a ring is a teammate's ping.</summary>
        public static void Ping(Vector3 at, Color color, bool ring = false, float seconds = 6f)
        {
            Color32 c = color; // the core keeps a colour as one RGBA number
            // Example: AlarmRed becomes (242, 64, 51, 255), packed as 0xF24033FF. An r above 127
            // makes the int negative; the uint cast keeps the bits.
            _pings.Add(at.x, at.z, (uint)(c.r << 24 | c.g << 16 | c.b << 8 | c.a), ring, Time.time, seconds);
        }

        /// <summary>Is this screen point (pixels, y up) on the map as it is shown now?</summary>
        public static bool Contains(Vector2 screen)
        {
            // A zero width while hidden makes this false. The y is flipped because _rect has a
            // top-left origin.
            return _rect.width > 0f && _rect.Contains(new Vector2(screen.x, Screen.height - screen.y));
        }

        /// <summary>The ground under a screen point on the map.</summary>
        public static Vector3 ToWorld(Vector2 screen)
        {
            // While the map is hidden this returns the origin, so callers check Contains first.
            if (_rect.width <= 0f || _rect.height <= 0f) return Vector3.zero;
            // Example: the rect's centre gives (0, 0, 0), and its top-left corner gives x = -720,
            // z = +720.
            float u = (screen.x - _rect.x) / _rect.width;
            float v = (Screen.height - screen.y - _rect.y) / _rect.height; // north is up
            return GameMap.OnGround(new Vector3((u * 2f - 1f) * HalfWorld, 0f, (1f - v * 2f) * HalfWorld));
        }

        private static bool AtDesk()
        {
            var me = PlayerAvatar.Local;
            // Only a Marshal whose KingCommand is enabled and not descended counts as at the desk.
            if (me == null || me.Role != Role.Marshal) return false;
            var king = me.GetComponent<KingCommand>();
            return king != null && king.enabled && !king.Descended;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (_instance != null || Application.isBatchMode) return;
            var panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null) return;
            var host = new GameObject("Minimap");
            DontDestroyOnLoad(host);
            var doc = host.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            doc.sortingOrder = 4; // under the feed and the menus
            _instance = host.AddComponent<Minimap>();
            _instance._doc = doc;
        }

        // Nothing on it picks the mouse: KingCommand reads the clicks against Contains itself.
        private static VisualElement Layer(string cls, bool fill)
        {
            // With fill set, the layer is absolute at 0,0 and 100% on both sides, so it covers its
            // parent.
            var e = new VisualElement();
            e.AddToClassList(cls);
            e.pickingMode = PickingMode.Ignore;
            e.style.position = Position.Absolute;
            if (fill)
            {
                e.style.left = 0f;
                e.style.top = 0f;
                e.style.width = Length.Percent(100f);
                e.style.height = Length.Percent(100f);
            }
            return e;
        }

        private void Start()
        {
            var root = _doc.rootVisualElement;
            var sheet = Resources.Load<StyleSheet>("UI/Hud");
            if (sheet != null) root.styleSheets.Add(sheet);

            _map = Layer("minimap", false);
            var picture = Resources.Load<Texture2D>("UI/MapTopDown");
            if (picture != null) _map.style.backgroundImage = new StyleBackground(picture);
            _sectors = Layer("minimap-sectors", true);
            _marks = Layer("minimap-marks", true);
            _pingLayer = Layer("minimap-pings", true);
            _me = Dot("minimap-me", 6f);
            _me.style.backgroundColor = Color.white;
            _map.Add(_sectors);
            _map.Add(_marks);
            _map.Add(_pingLayer);
            _map.Add(_me);
            // The map stays hidden until Update finds a non-empty rect.
            _map.style.display = DisplayStyle.None;
            root.Add(_map);
        }

        private static VisualElement Dot(string cls, float size)
        {
            var e = Layer(cls, false);
            e.style.width = size;
            e.style.height = size;
            e.style.marginLeft = -size * 0.5f; // centred on its point
            e.style.marginTop = -size * 0.5f;
            return e;
        }

        private void Update()
        {
            if (_map == null) return;
            float now = Time.time;
            _pings.Expire(now);

            var me = PlayerAvatar.Local;
            bool blocked = PauseMenu.IsOpen || SettingsScreen.IsOpen || HowToPlay.IsOpen || Scoreboard.Showing || SpawnScreen.Showing;
            bool playing = me != null && MatchState.Instance != null && !blocked;
            var kb = Keyboard.current;
            bool shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed); // Shift+M: the wanted poster
            // Without a local avatar the big map closes. Holding Shift stops the map key from
            // toggling, and it only toggles while playing.
            if (me == null) _bigOpen = false;
            else if (playing && !shift && KeyBindings.Pressed(GameKey.Map)) _bigOpen = !_bigOpen;

            // While blocked, the rect is empty, so Contains is false, but _bigOpen keeps its state
            // and the big map returns afterwards.
            _rect = !playing ? Rect.zero : _bigOpen ? BigRect() : SmallRect();
            _map.style.display = _rect.width > 0f ? DisplayStyle.Flex : DisplayStyle.None;
            if (_rect.width <= 0f) return;

            Place(_map, _rect);
            _map.EnableInClassList("big", _bigOpen);
            // _nextSectors starts at 0, so the first visible frame draws. Units and pins refresh
            // only twice a second, while your own dot and the pings move every frame.
            if (now >= _nextSectors)
            {
                // Owners change slowly; SectorView repaints only when they do.
                _nextSectors = now + 0.5f;
                var tex = SectorView.Texture();
                _sectors.style.backgroundImage = tex != null ? new StyleBackground(tex) : new StyleBackground(StyleKeyword.None);
                DrawMarks(me);
            }
            // me is non-null here because playing requires it.
            Put(_me, me.transform.position);
            DrawPings(now);
        }

        private static Rect SmallRect()
        {
            if (AtDesk())
            {
                Rect radar = BuildBar.RadarRect;
                // An empty radar plate falls back to the corner map.
                if (radar.width > 0f && radar.height > 0f) return radar;
            }
            float side = Screen.height * SmallShare;
            // Example: on a 1920×1080 screen the side is 237.6 px, 16 px from the top and right
            // edges.
            return new Rect(Screen.width - side - Margin, Margin, side, side);
        }

        private static Rect BigRect()
        {
            float side = Mathf.Min(Screen.width, Screen.height) * BigShare;
            // Example: on 1920×1080 the side is 928.8 px, placed at (495.6, 75.6).
            return new Rect((Screen.width - side) * 0.5f, (Screen.height - side) * 0.5f, side, side);
        }

        // Screen pixels to the panel's, which may be scaled to the screen.
        private void Place(VisualElement e, Rect r)
        {
            var panel = _doc.rootVisualElement.panel;
            Rect full = panel != null ? panel.visualTree.layout : Rect.zero;
            // Example: a panel 1280 wide on a 1920 screen gives sx ≈ 0.667. Before the first
            // layout the scale stays 1.
            float sx = full.width > 0f ? full.width / Screen.width : 1f;
            float sy = full.height > 0f ? full.height / Screen.height : 1f;
            e.style.left = r.x * sx;
            e.style.top = r.y * sy;
            e.style.width = r.width * sx;
            e.style.height = r.height * sy;
        }

        private static void Put(VisualElement e, Vector3 world)
        {
            // Example: x = -720 sits at 0%, x = +720 at 100%, and z = +720 at the top. Points
            // beyond ±HalfWorld land outside the map.
            e.style.left = Length.Percent((world.x / HalfWorld + 1f) * 50f);
            e.style.top = Length.Percent((1f - world.z / HalfWorld) * 50f);
        }

        private void DrawPings(float now)
        {
            // The dot pool only grows; spare dots are hidden, not removed, and dot i always shows
            // ping i.
            while (_pingDots.Count < _pings.Count)
            {
                var dot = Dot("minimap-ping", 10f);
                _pingLayer.Add(dot);
                _pingDots.Add(dot);
            }
            for (int i = 0; i < _pingDots.Count; i++)
            {
                var dot = _pingDots[i];
                if (i >= _pings.Count)
                {
                    dot.style.display = DisplayStyle.None;
                    continue;
                }
                MapPings.Ping p = _pings.Items[i];
                dot.style.display = DisplayStyle.Flex;
                dot.EnableInClassList("ring", p.Big);
                // This unpacks in the same order: each byte cast keeps the low 8 bits after the
                // shift.
                dot.style.backgroundColor = (Color)new Color32((byte)(p.Color >> 24), (byte)(p.Color >> 16), (byte)(p.Color >> 8), (byte)p.Color);
                // Fading over its last second; a teammate's ring pulses.
                dot.style.opacity = MapPings.Strength(p, now);
                dot.style.scale = new Scale(Vector3.one * (p.Big ? 1f + MapPings.Pulse(p, now) : 1f));
                Put(dot, new Vector3(p.X, 0f, p.Z));
            }
        }

        // What the game lets the map show: the units fog allows (a pip per queued order of the marshal's
        // plan under each), the team's pins, and the points' names in their owner's colour.
        private void DrawMarks(PlayerAvatar me)
        {
            // All marks are thrown away and rebuilt as new elements each time.
            _marks.Clear();
            var king = me.GetComponent<KingCommand>();
            foreach (var u in Unit.All)
            {
                if (!u.Alive || !FogView.KnownOnMap(u)) continue;
                var dot = Mark("minimap-unit", 4f, u.transform.position, SectorView.FactionColor(u.Team));
                // There is one pip per queued order, 3 px apart under the unit's dot. There are
                // none without a KingCommand.
                for (int i = 0, n = king != null ? king.PlanLength(u) : 0; i < n; i++)
                {
                    var pip = Dot("minimap-pip", 2f);
                    pip.style.backgroundColor = Color.white;
                    pip.style.left = 3f * i;
                    pip.style.top = 6f;
                    dot.Add(pip);
                }
            }
            foreach (var m in MarkerView.CurrentMarks())
                Mark("minimap-pin", 8f, new Vector3(m.X, 0f, m.Z), MarkerView.KindColor(m.Kind));
            for (int i = 0; i < SectorView.Kinds.Count; i++)
            {
                // The big map filters with OnBigMap and uses full names; the corner map filters
                // with OnRadar and uses short names.
                if (_bigOpen ? !MapLabels.OnBigMap(SectorView.Kinds[i]) : !MapLabels.OnRadar(SectorView.Kinds[i])) continue;
                var name = new Label(_bigOpen ? SectorView.Names[i] : SectorView.ShortNames[i]);
                name.pickingMode = PickingMode.Ignore;
                name.style.position = Position.Absolute;
                name.style.color = SectorView.FactionColor(SectorView.Owners[i]);
                Put(name, new Vector3(SectorView.Positions[i].x, 0f, SectorView.Positions[i].z));
                _marks.Add(name);
            }
        }

        /// <summary>
        /// The dot is returned so plan pips can hang under it.
        /// </summary>
        private VisualElement Mark(string cls, float size, Vector3 at, Color color)
        {
            var dot = Dot(cls, size);
            dot.style.backgroundColor = color;
            Put(dot, at);
            _marks.Add(dot);
            return dot;
        }
    }
}
