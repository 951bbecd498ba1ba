/*
 * Draws the building-area outline as world-space line renderers under one persistent root object,
 * one ring per outline line that InfluenceOutline returns for the sources. Show hashes the sources
 * and rebuilds only when that hash changes. The rings are pooled and reused, and surplus ones are
 * switched off. Hide only deactivates the root, while ResetStatics destroys it and clears the pool
 * and hash.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Live outline of the building area around the given influence sources, drawn
    /// from InfluenceOutline.
    /// </summary>
    public static class AreaView
    {
        static readonly List<LineRenderer> _rings = new List<LineRenderer>();
        static readonly Color Blue = new Color(0.45f, 0.78f, 1f, 0.85f);
        static Transform _root;
        /// <summary>
        /// Hash of the last drawn sources; after a reset it is 0, which an empty source list also
        /// hashes to.
        /// </summary>
        static int _sig;
        const int Segments = 96;

        /// <summary>Drop the area outline so a restarted match starts clean.</summary>
        internal static void ResetStatics()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            _rings.Clear();
            _root = null;
            _sig = 0;
        }

        /// <summary>Redraw from the given sources (position + radius each).</summary>
        public static void Show(IReadOnlyList<InfluenceSource> sources)
        {
            if (_root == null)
            {
                _root = new GameObject("BuildArea").transform;
                // Kept across scene loads, so only ResetStatics removes it.
                Object.DontDestroyOnLoad(_root.gameObject);
            }
            _root.gameObject.SetActive(true);

            // Positions and radius are rounded to whole units, so smaller moves keep the old
            // outline. Example: one source at X=10, Z=4, Radius=30 gives 1*31+70+52+30=183.
            int sig = sources.Count;
            foreach (InfluenceSource s in sources)
                sig = sig * 31 + Mathf.RoundToInt(s.X) * 7 + Mathf.RoundToInt(s.Z) * 13 + Mathf.RoundToInt(s.Radius);
            if (sig == _sig) return;
            _sig = sig;

            List<InfluenceOutline.Line> lines = InfluenceOutline.Of(sources, Segments);

            // The pool only grows; rings beyond the current line count are deactivated below.
            while (_rings.Count < lines.Count)
            {
                var go = new GameObject("Ring");
                go.transform.SetParent(_root, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.widthMultiplier = 0.35f;
                lr.numCapVertices = 2;
                lr.sharedMaterial = Looks.Glow;
                lr.startColor = lr.endColor = Blue;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;

                // The tint goes through a material property block.
                var mpb = new MaterialPropertyBlock();
                // Sets the tint per renderer without changing the shared Glow material.
                mpb.SetColor("_BaseColor", Blue);
                lr.SetPropertyBlock(mpb);
                _rings.Add(lr);
            }
            for (int i = 0; i < _rings.Count; i++)
            {
                LineRenderer lr = _rings[i];
                bool used = i < lines.Count;
                lr.gameObject.SetActive(used);
                if (!used) continue;
                InfluenceOutline.Line line = lines[i];
                lr.loop = line.Loop;
                lr.positionCount = line.Count;
                for (int p = 0; p < line.Count; p++)
                {
                    float x = line.X[p], z = line.Z[p];
                    // Each point follows the ground height at that point, raised a quarter unit.
                    lr.SetPosition(p, new Vector3(x, GameMap.GroundY(x, z) + 0.25f, z));
                }
            }
        }

        public static void Hide()
        {
            if (_root != null) _root.gameObject.SetActive(false);
        }
    }
}
