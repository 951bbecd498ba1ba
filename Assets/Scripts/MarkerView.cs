/*
 * Map markers for the local player's team are collected into a MarkerBoard on a singleton object
 * that is made on first use. Each frame the board's active markers are drawn as pooled beams in
 * the world and as screen labels. Receive drops markers from other teams before touching the
 * board. ClearAll does nothing, and CurrentMarks returns an empty list, until a marker has created
 * the object. LateUpdate and OnGUI each ask the board again with the current time, so both draw
 * the same set within a frame.
 */
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// Shows the local team's map markers as beams in the world and labels on screen.
    /// </summary>
    public class MarkerView : MonoBehaviour
    {
        /// <summary>
        /// Set through Instance on first Receive. ResetStatics drops the reference, so the next
        /// access builds a new object.
        /// </summary>
        static MarkerView _instance;
        readonly MarkerBoard _board = new MarkerBoard();
        /// <summary>
        /// The beam pool only grows; beams beyond the current marker count are deactivated, not
        /// destroyed.
        /// </summary>
        readonly System.Collections.Generic.List<GameObject> _beams =
            new System.Collections.Generic.List<GameObject>();
        GUIStyle _style;

        internal static void ResetStatics() { _instance = null; }

        static MarkerView Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new GameObject("MarkerView").AddComponent<MarkerView>();
                return _instance;
            }
        }

        /// <summary>A marker has landed</summary>
        public static void Receive(DRAVOLIN.Core.Team team, MarkerKind kind, Vector3 point)
        {
            var me = PlayerAvatar.Local;
            if (me == null || me.Team != team)
                return;
            // Only x and z are stored; the height is rebuilt from GameMap.OnGround when drawing.
            Instance._board.Place(team, kind, point.x, point.z, Time.time);
        }

        /// <summary>Starting new map</summary>
        public static void ClearAll()
        {
            if (_instance == null)
                return;
            // Only the Red and Blue boards are cleared.
            _instance._board.Clear(DRAVOLIN.Core.Team.Red);
            _instance._board.Clear(DRAVOLIN.Core.Team.Blue);
        }

        /// <summary>The text on a hover</summary>
        public static string KindText(MarkerKind kind)
        {
            switch (kind)
            {
                case MarkerKind.Attack: return "Attack here";
                case MarkerKind.Defend: return "Defend here";
                // Any kind other than Attack or Defend gets the rally text; KindColor falls back
                // the same way.
                default: return "Rally here";
            }
        }

        /// <summary>The colour of a marker</summary>
        public static Color KindColor(MarkerKind kind)
        {
            switch (kind)
            {
                case MarkerKind.Attack: return new Color(0.95f, 0.25f, 0.2f);
                case MarkerKind.Defend: return new Color(0.3f, 0.6f, 1f);
                default: return new Color(1f, 0.85f, 0.3f);
            }
        }

        /// <summary>The pins you can see right now</summary>
        public static System.Collections.Generic.IReadOnlyList<Marker> CurrentMarks()
        {
            if (_instance == null)
                return System.Array.Empty<Marker>();
            return _instance.Current();
        }

        System.Collections.Generic.IReadOnlyList<Marker> Current()
        {
            var me = PlayerAvatar.Local;
            if (me == null)
                return System.Array.Empty<Marker>();
            // The board decides from Time.time which markers are still shown.
            return _board.Active(me.Team, Time.time);
        }

        void LateUpdate()
        {
            var marks = Current();
            // With 3 markers and 1 pooled beam, two beams are added; with 1 marker and 3 beams,
            // none are added and beams 1 and 2 are hidden below.
            while (_beams.Count < marks.Count)
            {
                var beam = Looks.Primitive(PrimitiveType.Cylinder, "MarkerBeam",
                                           true);
                beam.transform.localScale = new Vector3(0.35f, 14f, 0.35f);
                _beams.Add(beam);
            }

            for (int i = 0; i < _beams.Count; i++)
            {
                bool on = i < marks.Count;
                _beams[i].SetActive(on);
                if (!on)
                    continue;
                var mark = marks[i];
                _beams[i].transform.position =
                    GameMap.OnGround(new Vector3(mark.X, 0f, mark.Z)) + Vector3.up * 14f;
                var mpb = new MaterialPropertyBlock();
                var color = KindColor(mark.Kind);
                // Alpha 0.6 leaves the beam see-through when the material honours alpha.
                color.a = 0.6f;
                mpb.SetColor("_BaseColor", color);
                _beams[i].GetComponent<Renderer>().SetPropertyBlock(mpb);
            }
        }

        void OnGUI()
        {
            var cam = Camera.main;
            var me = PlayerAvatar.Local;
            if (cam == null || me == null)
                return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                };
            foreach (var mark in Current())
            {
                var world = GameMap.OnGround(new Vector3(mark.X, 0f, mark.Z)) +
                            Vector3.up * 3f;
                var p = cam.WorldToScreenPoint(world);
                // A point behind the camera projects mirrored. Flipping x puts the label on the
                // side where the marker lies, and y 0 becomes the bottom after the flip below; at
                // a height of 1080 that is clamped to 960.
                if (p.z < 0f)
                {
                    p.x = Screen.width - p.x;
                    p.y = 0f;
                }
                // x stays between 90 and width minus 90, so the label's centre never reaches the
                // screen edge.
                float x = Mathf.Clamp(p.x, 90f, Screen.width - 90f);
                float y = Mathf.Clamp(Screen.height - p.y, 80f, Screen.height - 120f);
                float dist = Vector3.Distance(me.transform.position, world);
                string text = Loc.F("Marshal: {0}", Loc.T(KindText(mark.Kind))) +
                              "  " + MarkerRules.DistanceText(dist);
                var rect = new Rect(x - 150f, y - 14f, 300f, 28f);
                var saved = GUI.color;
                // A small dark square sits 14 pixels under the label's centre as a pin.
                GUI.color = new Color(0f, 0f, 0f, 0.55f);
                GUI.DrawTexture(new Rect(x - 4f, y + 14f, 8f, 8f), Texture2D.whiteTexture);
                // A copy offset by one pixel in the kind's colour is drawn first, then the white
                // text over it.
                GUI.color = KindColor(mark.Kind);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height),
                          text, _style);
                GUI.color = Color.white;
                GUI.Label(rect, text, _style);
                GUI.color = saved;
            }
        }
    }
}
