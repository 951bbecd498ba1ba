/*
 * At most one marshal order for the local player's team is tracked and shown as a tall beam and a
 * screen label while it stands. Receive counts fulfilled orders for both teams. Then, only for the
 * local team, it either stores a newly posted order with its deadline and match or clears it and
 * announces how it ended. Standing governs display: the order must be active, belong to the
 * current MatchState, be no more than three seconds past its deadline, and the match must have no
 * winner. LateUpdate, OnGUI, Current and ProbeText all read that same check.
 */
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// A marshal order on the ground
    /// </summary>
    public partial class MarshalOrderView : MonoBehaviour
    {
        static MarshalOrderView _instance;
        /// <summary>
        /// Counted in Receive before the team filter, so they tally both teams. ResetStatics zeroes
        /// them.
        /// </summary>
        public static int DoneRed, DoneBlue;
        bool _active;
        MarshalOrderKind _kind;
        Vector3 _at;
        string _nameKey = "";
        /// <summary>
        /// Time.time at which the order runs out, set as the posting time plus its seconds.
        /// </summary>
        float _until;
        /// <summary>
        /// The match the order was posted in. Once MatchState.Instance is a different match,
        /// Standing turns false.
        /// </summary>
        MatchState _match;
        GameObject _beam;
        MaterialPropertyBlock _mpb;
        GUIStyle _style;

        internal static void ResetStatics()
        {
            _instance = null;
            DoneRed = DoneBlue = 0;
        }

        static MarshalOrderView Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new GameObject("MarshalOrderView").AddComponent<MarshalOrderView>();
                return _instance;
            }
        }

        /// <summary>
        /// Short state of the current order: "-" none, "H" hold, "T" otherwise
        /// </summary>
        public static string ProbeText()
        {
            if (!Current(out var _, out var kind))
                return "-";
            return kind == MarshalOrderKind.Hold ? "H" : "T";
        }

        /// <summary>The order standing for the local player, if any: where and of what kind.</summary>
        public static bool Current(out Vector3 at, out MarshalOrderKind kind)
        {
            bool on = _instance != null && _instance.Standing();
            at = on ? _instance._at : Vector3.zero;
            // When nothing stands, at and kind are just defaults, so callers must test the return
            // value.
            kind = on ? _instance._kind : default;
            return on;
        }

        /// <summary>The colour a marshal's order gets on the ground</summary>
        public static Color KindColor(MarshalOrderKind kind) =>
            kind == MarshalOrderKind.Hold ? new Color(0.35f, 0.7f, 1f)
                                          : new Color(1f, 0.72f, 0.2f);

        /// <summary>
        /// An order with _until 100 still stands until Time.time 103, while its label clock already
        /// shows 0.
        /// </summary>
        bool Standing() =>
            _active && _match != null && _match == MatchState.Instance &&
            Time.time < _until + 3f &&
            _match.Winner == DRAVOLIN.Core.Team.None;

        /// <summary>
        /// An order is posted or ends
        /// </summary>
        public static void Receive(MatchState match, DRAVOLIN.Core.Team team, MarshalOrderEnd end,
                                   MarshalOrderKind kind, Vector3 at, string nameKey,
                                   int seconds, string who)
        {
            // Fulfilment is counted for every team, before the local-team check below.
            if (end == MarshalOrderEnd.Done)
            {
                if (team == DRAVOLIN.Core.Team.Red)
                    DoneRed++;
                else if (team == DRAVOLIN.Core.Team.Blue)
                    DoneBlue++;
            }
            var me = PlayerAvatar.Local;
            // Beyond the counters, only orders of the local player's own team matter.
            if (me == null || me.Team != team)
                return;
            var inst = Instance;
            string name = Loc.T(nameKey);
            bool marshal = me.Role == DRAVOLIN.Core.Role.Marshal;
            // End None posts an order; its fields overwrite any previous one. Posted at Time.time
            // 12 with 30 seconds, _until becomes 42.
            if (end == MarshalOrderEnd.None)
            {
                inst._active = true;
                inst._kind = kind;
                inst._at = at;
                inst._nameKey = nameKey;
                inst._until = Time.time + seconds;
                inst._match = match;
                GameHud.Announce(Loc.F(MarshalOrderRules.MsgFor(kind, marshal), name),
                                 MessageKind.Info, at);
                Sfx.PlayUi(Sfx.Bell, 0.35f);
                return;
            }
            // Every other end clears the order before announcing it.
            inst._active = false;
            if (end == MarshalOrderEnd.Done)
            {
                int gold = MarshalOrderRules.Reward.Gold;
                int stone = MarshalOrderRules.Reward.Stone;
                // A marshal with a named fulfiller gets the personal message. Anyone else, or a
                // marshal with no name given, gets the camp message, with the deputy line only for
                // Take orders.
                GameHud.Announce(marshal && !string.IsNullOrEmpty(who)
                    ? Loc.F("{1} fulfilled your order: {0} · +{2} $ and +{3} silver", name, who, gold, stone)
                    : Loc.F(kind == MarshalOrderKind.Take
                        ? "Order fulfilled: {0} · the camp gets +{1} $ and +{2} silver, a deputy rides out to hold it"
                        : "Order fulfilled: {0} · the camp gets +{1} $ and +{2} silver",
                        name, gold, stone),
                    MessageKind.Good, at);
                Sfx.PlayUi(Sfx.Bell, 0.45f);
                return;
            }
            string txt = MarshalOrderRules.EndKey(end);
            // An empty key from EndKey means that end is not announced. Expired is shown as info,
            // the rest as an alarm.
            if (txt.Length > 0)
                GameHud.Announce(Loc.F(txt, name),
                    end == MarshalOrderEnd.Expired ? MessageKind.Info : MessageKind.Alarm,
                    at);
        }

        void LateUpdate()
        {
            bool on = Standing();
            // The beam is made the first time an order stands, then kept and only toggled.
            if (on && _beam == null)
            {
                _beam = Looks.Primitive(PrimitiveType.Cylinder, "OrderBeam", true);
                _beam.transform.localScale = new Vector3(0.6f, 22f, 0.6f);
            }
            if (_beam == null)
                return;
            if (_beam.activeSelf != on)
                _beam.SetActive(on);
            if (!on)
                return;
            _beam.transform.position =
                GameMap.OnGround(new Vector3(_at.x, 0f, _at.z)) + Vector3.up * 22f;
            // One block is kept and reused for every frame's colour.
            if (_mpb == null)
                _mpb = new MaterialPropertyBlock();
            var color = KindColor(_kind);
            color.a = 0.7f;
            _mpb.SetColor("_BaseColor", color);
            _beam.GetComponent<Renderer>().SetPropertyBlock(_mpb);
        }

        void OnGUI()
        {
            if (!Standing())
                return;
            var cam = Camera.main;
            var me = PlayerAvatar.Local;
            if (cam == null || me == null)
                return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                };
            var world = GameMap.OnGround(new Vector3(_at.x, 0f, _at.z)) + Vector3.up * 4.5f;
            var p = cam.WorldToScreenPoint(world);
            if (p.z < 0f)
            {
                p.x = Screen.width - p.x;
                p.y = 0f;
            }
            // The clamp margin grows with screen height: at 1080 it is 210 + 453.6 = 663.6. Max
            // keeps the upper bound from dropping below the lower on narrow screens; at width 1280
            // the label is pinned at x 663.6.
            float half = 210f + 0.42f * Screen.height;
            float x = Mathf.Clamp(p.x, half, Mathf.Max(half, Screen.width - half));
            // The label stays between 110 pixels from the top and 150 from the bottom.
            float y = Mathf.Clamp(Screen.height - p.y, 110f, Screen.height - 150f);
            float dist = Vector3.Distance(me.transform.position, world);
            // CeilToInt shows 4.2 s left as 5. Max turns the negative time of the grace period
            // into 0.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(_until - Time.time));
            string text = Loc.F(MarshalOrderRules.LabelFor(_kind),
                                Loc.T(_nameKey),
                                MarkerRules.DistanceText(dist),
                                ObjectiveText.Clock(seconds));
            var rect = new Rect(x - 210f, y - 15f, 420f, 30f);
            var saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.5f);
            // The dark strip is inset 20 pixels on each side of the 420-pixel label.
            GUI.DrawTexture(new Rect(rect.x + 20f, rect.y, rect.width - 40f, rect.height),
                            Texture2D.whiteTexture);
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            // A dark copy offset by one pixel acts as a shadow under the coloured text.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, _style);
            GUI.color = KindColor(_kind);
            GUI.Label(rect, text, _style);
            GUI.color = saved;
        }
    }
}
