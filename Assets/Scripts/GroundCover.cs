/*
 * Removes terrain detail, such as grass, from under buildings while the game plays. It works on a
 * runtime copy of the terrain data, so the terrain asset itself is not changed. After the first
 * scene loads, `Boot` clears the ground under the direct children of "Old Town" whose names start
 * with `SM_Bld`, and under every `Structure` in the scene. Other code can call `ClearUnder` later
 * for new buildings. `Prepare` picks the terrain and makes the copy once per run, and every clear
 * writes into that shared copy.
 */
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>Grass out from under whatever is built on it (a gate once sank flush with the meadow).</summary>
    public class GroundCover : MonoBehaviour
    {
        /// <summary>How far past a structure's footprint the grass is cleared.</summary>
        public const float Margin = 1f;

        /// <summary>
        /// These are shared by every call. They are set only by `Prepare` and `ResetStatics`.
        /// </summary>
        static Terrain _terrain;
        static TerrainData _data;
        static bool _ready;

        /// <summary>
        /// Runs before any scene loads, so a new play session never writes into the previous
        /// session's copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _terrain = null;
            _data = null;
            _ready = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Headless builds render no detail, so they skip the work.
            if (Application.isBatchMode)
            {
                return;
            }
            if (!Prepare())
            {
                return;
            }
            // Found by name. If no object has that name, this step is skipped.
            var old = GameObject.Find("Old Town");
            if (old != null)
            {
                // Only the direct children are visited. Deeper descendants with matching names are
                // not cleared.
                foreach (Transform child in old.transform)
                {
                    if (child.name.StartsWith("SM_Bld"))
                    {
                        ClearUnder(child.gameObject);
                    }
                }
            }
            // Covers only the structures that exist at this point. Later ones need their own call
            // to `ClearUnder`.
            foreach (Structure structure in Object.FindObjectsByType<Structure>())
            {
                ClearUnder(structure.gameObject);
            }
        }

        /// <summary>
        /// Finds the largest terrain with details once, clones its data for the run (the asset
        /// must never be mutated by play), and wires the clone to its collider.
        /// </summary>
        static bool Prepare()
        {
            // `_ready` is set only after a terrain has been found. When none has, the search runs
            // again on every call.
            if (_ready)
            {
                return _data != null;
            }
            Terrain best = null;
            foreach (Terrain t in Terrain.activeTerrains)
            {
                if (t == null || t.terrainData == null || t.terrainData.detailPrototypes.Length == 0)
                {
                    continue;
                }
                // Among terrains that have detail prototypes, the widest along x wins.
                if (best == null || t.terrainData.size.x > best.terrainData.size.x)
                {
                    best = t;
                }
            }
            if (best == null)
            {
                return false;
            }
            _ready = true;
            _terrain = best;
            // The copy is assigned to both the terrain and its collider, so rendering and physics
            // read the same data.
            _data = Object.Instantiate(best.terrainData);
            _data.name = best.terrainData.name + " (play)";
            best.terrainData = _data;
            TerrainCollider terrainCollider = best.GetComponent<TerrainCollider>();
            if (terrainCollider != null)
            {
                terrainCollider.terrainData = _data;
            }
            return true;
        }

        /// <summary>Strips detail for one structure's footprint. No-op outside play or in
        /// headless builds; anything wider than 60 m is skipped rather than cleared blindly.</summary>
        public static void ClearUnder(GameObject go)
        {
            if (go == null || Application.isBatchMode || !Application.isPlaying)
            {
                return;
            }
            if (!Prepare())
            {
                return;
            }
            // Passing true includes renderers on inactive children in the footprint.
            Renderer[] parts = go.GetComponentsInChildren<Renderer>(true);
            if (parts.Length == 0)
            {
                return;
            }
            Bounds box = parts[0].bounds;
            for (int i = 1; i < parts.Length; i++)
            {
                box.Encapsulate(parts[i].bounds);
            }
            // Example: a footprint 61 units wide on x is left untouched.
            if (box.size.x > 60f || box.size.z > 60f)
            {
                return;
            }
            Clear(box.min.x - Margin, box.min.z - Margin, box.max.x + Margin, box.max.z + Margin);
        }

        /// <summary>Zeroes every Details layer over the rectangle.</summary>
        static void Clear(float minX, float minZ, float maxX, float maxZ)
        {
            Vector3 o = _terrain.transform.position;
            Vector3 size = _data.size;
            int r = _data.detailResolution;
            // Maps world space to detail cells. Floor on the low edge and ceil on the high edge
            // make any partly covered cell count. Example: origin 0, size 500, resolution 1024, x
            // from 100 to 110 gives columns 204 to 226, so `w` is 23. Rows come from z.
            int c0 = Mathf.Clamp(Mathf.FloorToInt((minX - o.x) / size.x * r), 0, r - 1);
            int r0 = Mathf.Clamp(Mathf.FloorToInt((minZ - o.z) / size.z * r), 0, r - 1);
            int c1 = Mathf.Clamp(Mathf.CeilToInt((maxX - o.x) / size.x * r), 0, r - 1);
            int r1 = Mathf.Clamp(Mathf.CeilToInt((maxZ - o.z) / size.z * r), 0, r - 1);
            int w = c1 - c0 + 1, h = r1 - r0 + 1;
            if (w <= 0 || h <= 0)
            {
                return;
            }
            // A new `int` array is all zeros. It is shaped rows by columns, to match the order
            // `SetDetailLayer` expects.
            int[,] zero = new int[h, w];
            for (int layer = 0; layer < _data.detailPrototypes.Length; layer++)
            {
                // The same zeroed block is written to every detail layer, which removes every kind
                // of detail in the rectangle.
                _data.SetDetailLayer(c0, r0, layer, zero);
            }
        }
    }
}
