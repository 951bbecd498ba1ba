/*
 * Keeps a short list of teammate pings and draws this player's IMGUI overlay from it each frame.
 * Add records or replaces a teammate's entry and also posts a matching minimap ping with the same
 * lifetime; Draw prunes expired entries, then draws four passes: ping markers, close teammate
 * names, far teammate brackets and spotted enemies. Draw uses GUI.skin and GUI.Label, so it must
 * be called during OnGUI. The list and the lazily built styles are shared static state, and
 * ResetStatics clears only the list.
 */
using System.Collections.Generic;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// The team's own signals on the HUD. A teammate's ping paints a gold ring on the minimap and
    /// a marker at the point for 8 seconds; teammates get name tags and brackets, and spotted
    /// enemies a red range marker.
    public static class TeamPings
    {
        /// <summary>
        /// Public so other code can use the same colour; the ping markers keep its RGB and swap in
        /// a fading alpha.
        /// </summary>
        public static readonly Color Gold = new(1f, 0.82f, 0.25f);
        static readonly Color EnemyRed = new(0.95f, 0.25f, 0.2f);
        static readonly Color TeamGreen = new(0.62f, 0.95f, 0.62f);

        /// <summary>
        /// Since holds the Time.time of the ping, so its age is Time.time minus Since.
        /// </summary>
        struct Entry { public Vector3 At; public string Who; public float Since; }
        static readonly List<Entry> _list = new();
        static GUIStyle _style, _leftStyle, _leftSmall;

        /// <summary>
        /// Clears the pings only; cached GUIStyles survive.
        /// </summary>
        internal static void ResetStatics() => _list.Clear();

        /// Add (or move) one team's ping — each teammate owns one, a new one replaces theirs.
        public static void Add(Vector3 at, string who)
        {
            _list.RemoveAll(e => e.Who == who); // one ping per teammate, a new one replaces it
            _list.Add(new Entry { At = at, Who = who, Since = Time.time });
            // The minimap ping runs on its own clock with the same lifetime; the list entry only
            // feeds the on-screen marker.
            Minimap.Ping(at, Gold, true, PingRules.Seconds);
        }

        public static void Draw(PlayerAvatar me, float scale)
        {
            Camera cam = Camera.main;
            if (cam == null || me == null) return;
            // Built here rather than in a field initializer because GUI.skin is only usable inside
            // OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.UpperCenter, fontSize = 12, fontStyle = FontStyle.Bold };
                _style.normal.textColor = Color.white;
            }
            Vector3 mine = me.transform.position;
            Color saved = GUI.color;
            // Pruning first means no age passed to Alpha below has reached the ping lifetime.
            _list.RemoveAll(e => Time.time - e.Since >= PingRules.Seconds);
            foreach (Entry e in _list)
            {
                float a = PingRules.Alpha(Time.time - e.Since);
                // Lifted half a metre off the ground; the label reads like "name · 12 m".
                Marker(cam, e.At + Vector3.up * 0.5f, scale, new Color(Gold.r, Gold.g, Gold.b, a),
                    Loc.F("{0} · {1} m", e.Who, PingRules.Metres(Vector3.Distance(mine, e.At))), 9f);
            }

            foreach (PlayerAvatar p in PlayerAvatar.All) // teammates' names, close up
            {
                if (p == null || p == me || p.Dead || p.Team != me.Team) continue;
                float d = Vector3.Distance(mine, p.transform.position);
                if (!NameplateRules.Shows(true, d)) continue;
                Vector3 s = cam.WorldToScreenPoint(p.transform.position + Vector3.up * 2.15f);
                // A z of zero or below means the point is behind the camera, where the screen
                // position is meaningless.
                if (s.z <= 0f) continue;
                // Screen pixels start bottom-left while GUI starts top-left, and the GUI is
                // scaled: at height 1080 and scale 2, screen (960, 540) becomes GUI (480, 270).
                float gx = s.x / scale, gy = (Screen.height - s.y) / scale;
                // Fades in near the edge of the range: at d equal to Range the alpha is 0.3, and
                // it reaches 1 when d is 1.4 closer.
                float a = Mathf.Clamp01((NameplateRules.Range - d) / 2f + 0.3f);
                GUI.color = new Color(0f, 0f, 0f, 0.7f * a);
                // A black copy one pixel down-right acts as a drop shadow for the green name.
                GUI.Label(new Rect(gx - 80f + 1f, gy + 1f, 160f, 18f), p.DisplayName, _style);
                GUI.color = new Color(0.55f, 0.95f, 0.55f, a); // friendly: green
                GUI.Label(new Rect(gx - 80f, gy, 160f, 18f), p.DisplayName, _style);
            }

            // Teammates further out: a green bracket with name, role and range.
            foreach (PlayerAvatar p in PlayerAvatar.All)
            {
                if (p == null || p == me || p.Dead || p.Team != me.Team) continue;
                float d = Vector3.Distance(mine, p.transform.position);
                if (!NameplateRules.ShowsFar(true, d)) continue;
                Vector3 s = cam.WorldToScreenPoint(p.transform.position + Vector3.up * 2.2f);
                if (s.z <= 0f) continue;
                float gx = s.x / scale, gy = (Screen.height - s.y) / scale;
                Brackets(gx, gy, 7f, TeamGreen);
                // A Marshal shows that title; anyone else shows their localized class name in
                // lower case.
                string what = p.Role == Role.Marshal ? Loc.T("marshal") : Loc.T(ClassRules.Name(p.Class)).ToLowerInvariant();
                Text(new Rect(gx + 11f, gy - 12f, 180f, 16f), p.DisplayName, TeamGreen, _leftStyle);
                Text(new Rect(gx + 11f, gy + 2f, 180f, 16f), what + " · " + PingRules.Metres(d) + " m", new Color(0.9f, 0.97f, 0.9f), _leftSmall);
            }

            foreach (Unit u in Unit.All) // spotted hostile units beyond 6 m
            {
                // Only living, hostile, fog-spotted units get a marker; buildings and gates are
                // skipped.
                if (u == null || !u.Alive || !Factions.AreHostile(me.Team, u.Team) || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate
                    || !FogView.Spots.IsSpotted(me.Team, u.ObjectId, Time.time)) continue;
                Vector3 where = u.transform.position;
                float d = Vector3.Distance(mine, where);
                // Nothing closer than 6 m.
                if (d < 6f) continue;
                Marker(cam, where + Vector3.up * 2.3f, scale, EnemyRed,
                    Loc.F("{0} m", PingRules.Metres(d)), 7f);
            }

            // Every helper changes GUI.color, so the caller's colour is restored once at the end.
            GUI.color = saved;
        }

        /// Four little corner brackets around a point — the tag style for friendlies.
        static void Brackets(float x, float y, float r, Color c)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            DrawCorners(x + 0.8f, y + 0.8f, r, 4f, 1.5f);
            GUI.color = c;
            DrawCorners(x, y, r, 4f, 1.5f);
        }

        static void DrawCorners(float x, float y, float r, float len, float t)
        {
            // Each sign pair picks one corner; both arms start at the corner and run inward. With
            // r 7 and len 4, the top-left arm spans x−7 to x−3.
            foreach ((float sx, float sy) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
            {
                float cx = x + sx * r, cy = y + sy * r;
                GUI.DrawTexture(new Rect(sx < 0f ? cx : cx - len, cy - t * 0.5f, len, t), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(cx - t * 0.5f, sy < 0f ? cy : cy - len, t, len), Texture2D.whiteTexture);
            }
        }

        static void Text(Rect r, string text, Color c, GUIStyle st)
        {
            // On the first call the style passed in can still be null, since both left styles are
            // created here; it then falls back to the bold left style.
            if (_leftStyle == null)
            {
                _leftStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, fontSize = 12, fontStyle = FontStyle.Bold };
                _leftSmall = new GUIStyle(_leftStyle) { fontSize = 10, fontStyle = FontStyle.Normal };
                st ??= _leftStyle;
            }
            st ??= _leftStyle;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, st);
            GUI.color = c;
            GUI.Label(r, text, st);
        }

        /// A round coloured dot with a label under it.
        static void Marker(Camera cam, Vector3 world, float scale, Color c, string label, float size)
        {
            Vector3 s = cam.WorldToScreenPoint(world);
            if (s.z <= 0f) return;
            float gx = s.x / scale, gy = (Screen.height - s.y) / scale;
            // The dark halo is 3 px wider and its alpha follows the marker's, so it fades with it.
            GUI.color = new Color(0f, 0f, 0f, 0.55f * c.a);
            GUI.DrawTexture(new Rect(gx - size * .5f - 1.5f, gy - size * .5f - 1.5f, size + 3f, size + 3f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, GUI.color, 0f, size);
            GUI.color = c;
            GUI.DrawTexture(new Rect(gx - size * .5f, gy - size * .5f, size, size),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, 0f, size * .5f);
            GUI.color = new Color(0f, 0f, 0f, 0.7f * c.a);
            // Uses _style, which Draw creates before any Marker call.
            GUI.Label(new Rect(gx - 80f + 1f, gy + size * .5f + 1f, 160f, 18f), label, _style);
            GUI.color = new Color(1f, 1f, 1f, c.a);
            GUI.Label(new Rect(gx - 80f, gy + size * .5f, 160f, 18f), label, _style);
        }

    }
}
