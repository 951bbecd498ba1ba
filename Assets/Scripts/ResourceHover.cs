using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    /// <summary>When the cursor rests on a pine grove or silver mine, a parchment label says what is there and
    /// how much is left in it, or that the site has been emptied.</summary>
    public class ResourceHover : MonoBehaviour
    {
        private static ResourceHover _instance;

        // Setup ResetStatics run again in one play session.
        internal static void ResetStatics()
        {
            // Clearing the instance lets Create build a fresh object in the next run. Clearing
            // TestCursor makes that run read the real mouse again.
            _instance = null;
            TestCursor = null;
        }

        /// <summary>Scene-load bootstrap: a UI-less object with one of these puts a little parchment label up
        /// where the cursor rests on a felling site.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Only one label object ever exists, and none in batch mode. DontDestroyOnLoad keeps
            // it through later scene loads, so this check stops a second one on each load.
            if (_instance != null || Application.isBatchMode) { return; }
            GameObject holder = new GameObject("ResourceHover");
            Object.DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<ResourceHover>();
        }

        // ----- Strings ---------------------------------------------------------------------------------

        public const string GroveKey = "Pine grove";
        public const string MineKey = "Silver mine";
        public const string TreesLeftKey = "{0} trees · {1} wood left";
        public const string SilverLeftKey = "{0} silver left";
        public const string GroveGoneKey = "Cut down – no wood left";
        public const string MineGoneKey = "Exhausted – no silver left";

        private Transform _site;
        private string _title, _line;
        private float _next;
        private GUIStyle _titleStyle, _lineStyle;

        /// <summary>Screen position used instead of the mouse when set.</summary>
        public static Vector2? TestCursor;

        /// <summary>The hovered site's title and line joined with a pipe; null when no site is hovered.</summary>
        public static string Current =>
            _instance != null && _instance._site != null ? _instance._title + " | " + _instance._line : null;

        /// <summary>True while the local player has an enabled, not descended <see cref="KingCommand"/>, the HUD
        /// is on and the match has no winner yet.</summary>
        private static bool MarshalView()
        {
            PlayerAvatar local = PlayerAvatar.Local;
            if (local == null || GunslingerHud.Disabled)
            {
                return false;
            }
            KingCommand king = local.GetComponent<KingCommand>();
            return king != null && king.enabled && !king.Descended
                && MatchState.Instance != null && MatchState.Instance.Winner == Team.None;
        }

        /// <summary>Pixels, bottom-left origin (the Mouse.position space); the test cursor wins when set.</summary>
        private Vector2 Cursor => TestCursor ?? (Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero);

        private void Update()
        {
            if (Time.unscaledTime < _next)
            {
                return;
            }
            // Probes at most every 0.1 s of unscaled time, so hovering still updates when the time
            // scale is zero. The label can trail the cursor by up to 0.1 s.
            _next = Time.unscaledTime + 0.1f;
            Probe(Cursor);
        }

        /// <summary>Resolve the felling site the cursor is resting on, into <see cref="_site"/>: the nearest
        /// forest or quarry within 16 units of the terrain under the cursor, and only while a player marshal is
        /// on the field and the match is going.</summary>
        private void Probe(Vector2 screen)
        {
            // Cleared first, so every early return below leaves no site and OnGUI draws nothing.
            _site = null;
            GameMap map = GameMap.Instance;
            Camera cam = Camera.main;
            // A set TestCursor skips the pointer-over-panel checks, so tests can hover through UI.
            // A missing Mouse.current still ends the probe even then.
            if (map == null || cam == null || Mouse.current == null || !MarshalView() || (TestCursor == null
                && (BuildBar.PointerOver || MessageFeed.PointerOver || ObjectivesPanel.PointerOver || MarshalHud.PointerOver)))
            {
                return;
            }
            if (!KingCommand.RaycastGround(cam.ScreenPointToRay(screen), out Vector3 point))
            {
                return;
            }

            // Nearest site on the ground plane, within the snap distance.
            float best = 16f;
            // Forests are scanned before quarries. Because the test is strictly less-than, a
            // quarry at exactly the same distance as a forest loses.
            foreach (Transform[] list in new Transform[][]{map.Forests, map.Quarries})
            foreach (Transform candidate in list)
            {
                if (candidate == null)
                {
                    continue;
                }
                Vector3 gap = candidate.position - point;
                // Height is ignored, so distance is flat. Example: a site at (10, 5, 0) and a
                // ground point at (0, 0, 0) are 10 apart, inside the 16 snap.
                gap.y = 0f;
                if (gap.magnitude < best)
                {
                    best = gap.magnitude;
                    _site = candidate;
                }
            }
            if (_site == null)
            {
                return;
            }
            // What is left at the site – and an emptied site says so.
            ResourceNode.SiteTotals(_site, out int trees, out int left, out NodeKind kind);
            bool mineSite = kind == NodeKind.Mine;
            _title = Loc.T(mineSite ? MineKey : GroveKey);
            // With nothing left, both kinds show the emptied line. Otherwise a mine shows silver
            // only and a grove shows standing trees and wood.
            _line = left <= 0 ? Loc.T(mineSite ? MineGoneKey : GroveGoneKey)
                : mineSite ? Loc.F(SilverLeftKey, left) : Loc.F(TreesLeftKey, trees, left);
        }

        // ----- Drawing ---------------------------------------------------------------------------------

        /// <summary>A dark panel with a gold edge, below-right of the pointer; hidden while the command cursor
        /// shows a unit.</summary>
        private void OnGUI()
        {
            if (_site == null || Mouse.current == null || CommandCursor.ShowsUnit)
            {
                return;
            }
            // Styles are built on first OnGUI because GUI.skin can only be read during OnGUI.
            if (_titleStyle == null)
            {
                _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold };
                _titleStyle.normal.textColor = new Color(0.95f, 0.78f, 0.42f);
                _lineStyle = new GUIStyle(GUI.skin.label) { fontSize = 15 };
                _lineStyle.normal.textColor = new Color(0.95f, 0.92f, 0.86f);
            }
            // Layout is in 1080-high units. On a 720 px screen the scale is 0.667, so a 58-unit
            // panel draws about 39 px tall.
            float scale = Screen.height / 1080f;
            Vector2 mouse = Cursor;
            Matrix4x4 save = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Mouse y counts from the bottom, GUI y from the top, hence Screen.height - mouse.y.
            // The panel sits 52 right of and 18 below the pointer.
            float left = mouse.x / scale + 52f, top = (Screen.height - mouse.y) / scale + 18f;
            float width = Mathf.Max(_titleStyle.CalcSize(new GUIContent(_title)).x, _lineStyle.CalcSize(new GUIContent(_line)).x) + 24f;

            // The panel goes the other way when it would meet a screen edge.
            float guiW = Screen.width / scale, guiH = Screen.height / scale;
            // Flips to the left side, ending 22 units left of the pointer.
            if (left + width > guiW - 8f)
            {
                left = mouse.x / scale - 22f - width;
            }
            // 58 is the panel height. The panel flips to sit 18 units above the pointer.
            if (top + 58f > guiH - 8f)
            {
                top = (Screen.height - mouse.y) / scale - 18f - 58f;
            }
            // Keeps an 8-unit margin from the left and top edges even after flipping.
            Rect r = new Rect(Mathf.Max(8f, left), Mathf.Max(8f, top), width, 58f);
            Color back = GUI.color;
            GUI.color = new Color(0.10f, 0.08f, 0.06f, 0.85f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0.95f, 0.78f, 0.42f, 0.9f);
            GUI.DrawTexture(new Rect(r.x, r.y, 3f, r.height), Texture2D.whiteTexture);
            GUI.color = back;
            GUI.Label(new Rect(r.x + 12f, r.y + 6f, width, 24f), _title, _titleStyle);
            GUI.Label(new Rect(r.x + 12f, r.y + 30f, width, 22f), _line, _lineStyle);
            // Restores the matrix so later OnGUI drawing is not scaled.
            GUI.matrix = save;
        }
    }
}
