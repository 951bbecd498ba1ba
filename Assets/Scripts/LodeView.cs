using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN {
    /// <summary>
    /// Capture point marker: a pole with a banner in the owner's colour and a ring of stakes
    /// showing capture progress.
    /// </summary>
    public class LodeView : MonoBehaviour {
        public CapturePointId Point;

        private Renderer _banner;
        private Renderer[] _stakes;
        private MaterialPropertyBlock _mpb;

        private void Start() {
            _mpb = new MaterialPropertyBlock();
            // Snap the post squarely onto the ground. What it covers is a few metres across and has no
            // relief to mind; it simply must not float on a slope or be buried on one.
            transform.position = GameMap.OnGround(transform.position);
            // a single tall pole with a banner near the top
            var pole = Part(PrimitiveType.Cylinder, new Vector3(0, 4.5f, 0), new Vector3(0.22f, 4.5f, 0.22f));
            Tint(pole, new Color(0.35f, 0.25f, 0.17f));
            var banner = Part(PrimitiveType.Cube, new Vector3(0f, 8.2f, 0.9f), new Vector3(0.06f, 1.2f, 1.8f));
            _banner = banner.GetComponent<Renderer>();

            // a ring of stakes around it, coloured by capture progress, so the shape of the
            // fight reads from across the map even before you've got close enough to see the banner
            const int n = 18;
            _stakes = new Renderer[n];
            for (int i = 0; i < n; i++) {
                // 18 stakes 20 degrees apart, on a circle 13 units from the pole.
                float a = i * Mathf.PI * 2f / n;
                Vector3 at = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 13f;
                // each stake on its own spot's ground
                Vector3 spot = GameMap.OnGround(transform.position + at);
                // Parented at local zero, then placed by world position, so each stake sits at its
                // own ground height rather than the pole's.
                var stake = Part(PrimitiveType.Cube, Vector3.zero, new Vector3(0.18f, 1.1f, 0.18f));
                // The cube is 1.1 tall, so half of it is 0.55. Lifting the centre by 0.45 leaves
                // 0.1 below the ground point.
                stake.transform.position = spot + Vector3.up * 0.45f;
                _stakes[i] = stake.GetComponent<Renderer>();
            }
        }

        private GameObject Part(PrimitiveType type, Vector3 localPos, Vector3 scale) {
            var go = Looks.Primitive(type, "LodePart", false);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            return go;
        }

        private void Tint(GameObject go, Color c) {
            // One shared block: each call overwrites _BaseColor and then applies it.
            // SetPropertyBlock copies the values, so reusing the block for other renderers is
            // fine.
            _mpb.SetColor("_BaseColor", c);
            go.GetComponent<Renderer>().SetPropertyBlock(_mpb);
        }

        public static Color OwnerColor(Team owner) {
            if (owner != Team.None) return Unit.TeamColor(owner);
            return new Color(0.92f, 0.9f, 0.85f);
        }

        private void Update() {
            var ms = MatchState.Instance;
            if (ms == null || _banner == null) return;

            Color target = OwnerColor(ms.PointOwner(Point));
            // While contested, the banner shows amber for the first 0.4 s of every 0.8 s and the
            // owner colour for the rest.
            if (ms.PointContested(Point) && (Mathf.Repeat(Time.time, 0.8f) < 0.4f)) target = new Color(1f, 0.85f, 0.3f);
            _mpb.SetColor("_BaseColor", target);
            _banner.SetPropertyBlock(_mpb);

            float p = ms.PointProgress(Point);
            // p in [-1, 1]; colour the first |p| of the stakes in the leading faction's colour,
            // and leave the rest neutral
            int lit = Mathf.RoundToInt(Mathf.Abs(p) * _stakes.Length);
            // At p = 0 no stake is lit, so choosing Blue there never shows.
            Team lead = p > 0 ? Team.Red : Team.Blue;
            for (int i = 0; i < _stakes.Length; i++) {
                _mpb.SetColor("_BaseColor", i < lit ? Unit.TeamColor(lead) : OwnerColor(Team.None));
                _stakes[i].SetPropertyBlock(_mpb);
            }
        }
    }
}
