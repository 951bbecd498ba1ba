using System.Collections.Generic;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// Cosmetic ruin of a destroyed structure. Either hands off to `BuildingWreck`
    /// or clones every visible mesh of the dying structure onto a fresh pivot that
    /// sinks into the ground and tilts a few degrees, then removes itself.
    /// Runs locally on each peer; nothing here is networked.
    public class BuildingCollapse : MonoBehaviour
    {
        /// <summary>
        /// Tracks live ruins so ResetStatics can destroy any still sinking.
        /// </summary>
        static readonly List<BuildingCollapse> _all = new List<BuildingCollapse>();

        private float _since;
        private float _sink;
        private float _tiltX;
        private float _tiltZ;
        private Vector3 _from;
        private Quaternion _rot;

        // When set, collapse goes through BuildingWreck; otherwise the whole
        // structure sinks as one cloned piece.
        public static bool BreakApart = true;

        // Destroys every remnant and clears the collapse list.
        internal static void ResetStatics()
        {
            foreach (BuildingCollapse b in _all)
                if (b != null) Object.Destroy(b.gameObject);
            _all.Clear();
            BreakApart = true;
        }

        /// Call on the `Died` frame: every renderer under the unit, parented to a fresh
        /// root that takes over the falling.
        public static void SpawnFrom(Unit u)
        {
            // Headless runs skip all ruin visuals.
            if (u == null || Application.isBatchMode)
                return;
            if (BreakApart)
            {
                Structure which = u.GetComponent<Structure>();
                // A unit without a Structure falls back to the Saloon wreck.
                BuildingWreck.SpawnFrom(u, which != null ? which.Type : BuildingType.Saloon);
                return;
            }
            var root = new GameObject("Ruin_" + u.name);
            root.transform.SetPositionAndRotation(u.transform.position, u.transform.rotation);

            float topOfDead = 0f;
            foreach (MeshRenderer mr in u.GetComponentsInChildren<MeshRenderer>())
            {
                // Hidden or inactive parts are not cloned, so the ruin shows only what was
                // visible.
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // World scale divided by the root's scale, so the clone keeps its size.
                var piece = new GameObject(mr.name);
                piece.transform.SetParent(root.transform, false);
                piece.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
                piece.transform.localScale = Divide(mr.transform.lossyScale, root.transform.lossyScale);
                piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer r = piece.AddComponent<MeshRenderer>();
                r.sharedMaterials = mr.sharedMaterials;
                // Carry over the source's property block.
                var pb = new MaterialPropertyBlock();
                if (mr.HasPropertyBlock()) { mr.GetPropertyBlock(pb); r.SetPropertyBlock(pb); }
                // Measured from the unit's pivot and starting at 0, so meshes below the pivot
                // never lower it.
                topOfDead = Mathf.Max(topOfDead, mr.bounds.max.y - u.transform.position.y);
            }
            // With nothing cloned there is no ruin, no dust and no sound.
            if (root.transform.childCount == 0)
            {
                Object.Destroy(root);
                return;
            }

            var bc = root.AddComponent<BuildingCollapse>();
            bc._from = root.transform.position;
            bc._rot  = root.transform.rotation;
            // The sink is 70% of the tallest part, with a floor of 0.5: a 10 m top sinks 7 m, and
            // a 0.2 m top still sinks 0.35 m.
            bc._sink = Mathf.Max(0.5f, topOfDead) * 0.7f;
            // Seeded by the object id, so every peer tilts it the same way.
            var rng = new System.Random(u.ObjectId);
            // Each tilt falls in [-14, 14] degrees.
            bc._tiltX = ((float)rng.NextDouble() * 2f - 1f) * 14f;
            bc._tiltZ = ((float)rng.NextDouble() * 2f - 1f) * 14f;
            _all.Add(bc);

            // The dust size is 60% of the height clamped to [1.5, 6]: 10 m gives 6, and 2 m gives
            // 1.5.
            ImpactFx.Dust(u.transform.position, Mathf.Clamp(topOfDead * 0.6f, 1.5f, 6f));
            Sfx.PlayAt(Sfx.Boom, u.transform.position, 0.55f, 0.1f);
        }

        /// <summary>
        /// A zero root scale component keeps the raw value instead of dividing by zero.
        /// </summary>
        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
            b.x != 0f ? a.x / b.x : a.x,
            b.y != 0f ? a.y / b.y : a.y,
            b.z != 0f ? a.z / b.z : a.z);

        void Update()
        {
            _since += Time.deltaTime;
            float t = DRAVOLIN.Core.CollapseRules.Fall01(_since);
            transform.position = _from + Vector3.down * (_sink * t);
            transform.rotation = _rot * Quaternion.Euler(_tiltX * t, 0f, _tiltZ * t);

            // The ruin leaves the list as it is destroyed, keeping _all in step with live ruins.
            if (_since >= 27.2f)
            {
                _all.Remove(this);
                Destroy(gameObject);
            }
        }
    }
}
