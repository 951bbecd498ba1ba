using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Floating bounty labels over wanted units. A unit wanted by the local player's own team
    /// reads "WANTED", one wanted by another team reads "PRICE ON HEAD", both with the reward.
    /// </summary>
    public sealed class WantedView : MonoBehaviour
    {
        static WantedView _instance;
        GUIStyle _style;
        GUIStyle _shadow;

        /// <summary>
        /// Clears the instance so Create's guard lets it build a new host.
        /// </summary>
        internal static void ResetStatics() => _instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Create()
        {
            if (_instance != null || Application.isBatchMode) return;
            var host = new GameObject("WantedView");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<WantedView>();
        }

        void OnGUI()
        {
            MatchState match = MatchState.Instance;
            Camera cam = Camera.main;
            if (match == null || cam == null || PlayerAvatar.Local == null || match.Wanted.Count == 0) return;

            // GUI.skin can only be read inside OnGUI, so the styles are built here on first use.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    fontSize = 15,
                };
                _style.normal.textColor = new Color(0.95f, 0.78f, 0.30f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0.1f, 0.05f, 0.02f, 0.9f);
            }

            DRAVOLIN.Core.Team mine = PlayerAvatar.Local.Team;
            for (int i = 0; i < match.Wanted.Count; i++)
            {
                WantedSync wanted = match.Wanted[i];
                Unit unit = Find(wanted.Id);
                if (unit == null || !unit.Alive) continue;

                // Do not advertise an unseen approach to allies or enemies.
                Renderer rend = unit.GetComponentInChildren<Renderer>();
                if (rend != null && rend.forceRenderingOff) continue;

                // Sit the poster a little above the unit's head, not above its feet.
                float lift = unit.Kind == UnitKind.Building || unit.Kind == UnitKind.Gate ? 7f : 2.4f;
                Vector3 screen = cam.WorldToScreenPoint(unit.transform.position + Vector3.up * lift);
                if (screen.z <= 0f) continue; // behind the camera

                string text = Loc.F(wanted.Team == (byte)mine ? "WANTED ${0}" : "PRICE ON HEAD ${0}", new object[] { wanted.Reward });
                // GUI rects measure y down from the top while screen points measure it up from the
                // bottom, so y is flipped. The 180×24 box is centred on the point: at height 1080
                // and screen.y 100, its top is 1080 − 100 − 12 = 968.
                var rect = new Rect(screen.x - 90f, Screen.height - screen.y - 12f, 180f, 24f);
                // The shadow goes first, offset 1.5 px, so the main label is painted over it.
                GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, _shadow);
                GUI.Label(rect, text, _style);
            }
        }

        /// <summary>
        /// Linear scan. Returns the first match, or null when none matches.
        /// </summary>
        static Unit Find(int id)
        {
            foreach (Unit u in Unit.All)
                if (u != null && u.ObjectId == id) return u;
            return null;
        }
    }
}
