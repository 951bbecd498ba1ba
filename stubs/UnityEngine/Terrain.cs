// Stand-in for Unity's terrain (Terrain, TerrainData, TerrainCollider, TerrainLayer, DetailPrototype): a height field with bilinear sampling, detail and alphamap layers kept as arrays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// TerrainData holds the height, detail and alphamap arrays, Terrain samples heights from it at
    /// a world position, and TerrainCollider reuses the same bilinear sampling for its ray, sphere,
    /// capsule and box queries.
    /// </summary>
    public class TerrainLayer : Object
    {
    }

    public class DetailPrototype
    {
    }

    public class TerrainData : Object
    {
        Vector3 _size = new Vector3(1000f, 600f, 1000f);
        int _heightRes = 513;
        float[,] _heights = new float[513, 513];   // [z, x], 0..1 of size.y
        int _detailRes = 1024;
        DetailPrototype[] _detailPrototypes = new DetailPrototype[0];
        List<int[,]> _details = new List<int[,]>();
        int _alphaRes = 512;
        TerrainLayer[] _layers = new TerrainLayer[0];
        float[,,] _alphas = new float[512, 512, 0];

        public Vector3 size
        {
            get => _size;
            set => _size = value;
        }

        // Setting the resolution starts a new, flat height field.
        public int heightmapResolution
        {
            get => _heightRes;
            set
            {
                // Any value from 2 up is taken as it is, unlike Unity, which rounds the resolution
                // to the nearest 2^n+1 and clamps it to 33..4097.
                _heightRes = Math.Max(2, value);
                _heights = new float[_heightRes, _heightRes];
            }
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    r[j, i] = _heights[yBase + j, xBase + i];
            return r;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int h = heights.GetLength(0), w = heights.GetLength(1);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = xBase + i, z = yBase + j;
                    if (x >= 0 && z >= 0 && x < _heightRes && z < _heightRes) _heights[z, x] = Math.Clamp(heights[j, i], 0f, 1f);
                }
        }

        // Height above the terrain's origin at a local (x, z) in metres, bilinear between heightmap samples.
        internal float HeightAt(float localX, float localZ)
        {
            if (_size.x <= 0f || _size.z <= 0f) return 0f;
            float fx = Math.Clamp(localX / _size.x, 0f, 1f) * (_heightRes - 1);
            float fz = Math.Clamp(localZ / _size.z, 0f, 1f) * (_heightRes - 1);
            int x0 = Math.Min((int)fx, _heightRes - 2), z0 = Math.Min((int)fz, _heightRes - 2);
            float tx = fx - x0, tz = fz - z0;
            float a = _heights[z0, x0] + (_heights[z0, x0 + 1] - _heights[z0, x0]) * tx;
            float b = _heights[z0 + 1, x0] + (_heights[z0 + 1, x0 + 1] - _heights[z0 + 1, x0]) * tx;
            return (a + (b - a) * tz) * _size.y;
        }

        internal float CellSize => Math.Max(_size.x, _size.z) / (_heightRes - 1);

        public int detailResolution => _detailRes;

        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])_detailPrototypes.Clone();
            set
            {
                _detailPrototypes = value != null ? (DetailPrototype[])value.Clone() : new DetailPrototype[0];
                while (_details.Count < _detailPrototypes.Length) _details.Add(new int[_detailRes, _detailRes]);
                if (_details.Count > _detailPrototypes.Length) _details.RemoveRange(_detailPrototypes.Length, _details.Count - _detailPrototypes.Length);
            }
        }

        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var r = new int[height, width];
            int[,] src = _details[layer];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    r[j, i] = src[yBase + j, xBase + i];
            return r;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            int[,] dst = _details[layer];
            int h = details.GetLength(0), w = details.GetLength(1);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = xBase + i, z = yBase + j;
                    if (x >= 0 && z >= 0 && x < _detailRes && z < _detailRes) dst[z, x] = details[j, i];
                }
        }

        public int alphamapWidth => _alphaRes;

        public int alphamapHeight => _alphaRes;

        public int alphamapLayers => _layers.Length;

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                _layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                ResetAlphas();
            }
        }

        void ResetAlphas()
        {
            _alphas = new float[_alphaRes, _alphaRes, _layers.Length];
            if (_layers.Length == 0) return;
            for (int j = 0; j < _alphaRes; j++)
                for (int i = 0; i < _alphaRes; i++)
                    _alphas[j, i, 0] = 1f;
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = _layers.Length;
            var r = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < layers; l++)
                        r[j, i, l] = _alphas[y + j, x + i, l];
            return r;
        }
    }

    public class Terrain : Behaviour
    {
        static readonly List<Terrain> _live = new List<Terrain>();

        public TerrainData terrainData;

        void OnEnable()
        {
            if (!_live.Contains(this)) _live.Add(this);
        }

        void OnDisable()
        {
            _live.Remove(this);
        }

        public static Terrain[] activeTerrains
        {
            get
            {
                _live.RemoveAll(t => t == null);
                return _live.FindAll(t => t.isActiveAndEnabled).ToArray();
            }
        }

        // Height at a world position relative to the terrain's own y, as Unity returns it.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            Vector3 o = transform.position;
            return terrainData.HeightAt(worldPosition.x - o.x, worldPosition.z - o.z);
        }

        // The active terrain whose rectangle holds (x, z), if any.
        internal static Terrain Under(Vector3 p)
        {
            foreach (Terrain t in activeTerrains)
            {
                if (t.terrainData == null) continue;
                Vector3 o = t.transform.position, s = t.terrainData.size;
                if (p.x >= o.x && p.x <= o.x + s.x && p.z >= o.z && p.z <= o.z + s.z) return t;
            }
            return null;
        }
    }

    // The terrain as a collider: its own terrainData at the transform's position (no rotation or scale, as in Unity).
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData;

        bool Inside(Vector3 p, out float groundY)
        {
            groundY = 0f;
            if (terrainData == null) return false;
            Vector3 o = transform.position, s = terrainData.size;
            float lx = p.x - o.x, lz = p.z - o.z;
            if (lx < 0f || lz < 0f || lx > s.x || lz > s.z) return false;
            groundY = o.y + terrainData.HeightAt(lx, lz);
            return true;
        }

        internal override Bounds WorldBounds()
        {
            if (terrainData == null) return new Bounds(transform.position, Vector3.zero);
            Vector3 s = terrainData.size;
            return new Bounds(transform.position + s * 0.5f, s);
        }

        // Below the surface counts as inside; above it, the surface point straight below (or the nearest edge).
        internal override Vector3 NearestPoint(Vector3 p)
        {
            if (terrainData == null) return transform.position;
            Vector3 o = transform.position, s = terrainData.size;
            var q = new Vector3(Math.Clamp(p.x, o.x, o.x + s.x), p.y, Math.Clamp(p.z, o.z, o.z + s.z));
            Inside(q, out float g);
            if (q.x == p.x && q.z == p.z && p.y <= g) return p;
            q.y = Math.Min(p.y, g);
            return q;
        }

        internal Vector3 Normal(float x, float z)
        {
            float e = terrainData.CellSize;
            Vector3 o = transform.position;
            float lx = x - o.x, lz = z - o.z;
            float dx = terrainData.HeightAt(lx + e, lz) - terrainData.HeightAt(lx - e, lz);
            float dz = terrainData.HeightAt(lx, lz + e) - terrainData.HeightAt(lx, lz - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }

        // March the ray through the terrain's box in half-cell steps, then bisect the crossing.
        internal override bool RaycastShape(Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (terrainData == null) return false;
            Bounds b = WorldBounds();
            Vector3 min = b.min - new Vector3(0f, 1f, 0f), max = b.max + new Vector3(0f, 1f, 0f);
            float t0 = 0f, t1 = maxDist;
            if (!Clip(o.x, d.x, min.x, max.x, ref t0, ref t1) || !Clip(o.y, d.y, min.y, max.y, ref t0, ref t1)
                || !Clip(o.z, d.z, min.z, max.z, ref t0, ref t1))
                return false;
            float step = Math.Max(terrainData.CellSize * 0.5f, 0.01f);
            float prev = t0;
            if (Above(o + d * prev) <= 0f) return false;   // starts under the surface
            for (float s = t0 + step; ; s += step)
            {
                float cur = Math.Min(s, t1);
                if (Above(o + d * cur) <= 0f)
                {
                    float lo = prev, hi = cur;
                    for (int k = 0; k < 30; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Above(o + d * mid) <= 0f) hi = mid;
                        else lo = mid;
                    }
                    t = hi;
                    Vector3 p = o + d * t;
                    normal = Normal(p.x, p.z);
                    return true;
                }
                if (cur >= t1) return false;
                prev = cur;
            }
        }

        // Height of a point above the surface (positive off the terrain's rectangle).
        float Above(Vector3 p) => Inside(p, out float g) ? p.y - g : 1f;

        static bool Clip(float o, float d, float min, float max, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= min && o <= max;
            float a = (min - o) / d, c = (max - o) / d;
            if (a > c) (a, c) = (c, a);
            t0 = Math.Max(t0, a);
            t1 = Math.Min(t1, c);
            return t0 <= t1;
        }

        internal override bool OverlapsSphere(Vector3 c, float r) => Inside(c, out float g) && c.y - r <= g;

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float r)
        {
            for (int i = 0; i <= 8; i++)
                if (OverlapsSphere(a + (b - a) * (i / 8f), r)) return true;
            return false;
        }

        // A box touches the terrain when its centre or a corner is at or under the surface.
        internal override bool OverlapsBox(Obb box)
        {
            if (Inside(box.Center, out float g) && box.Center.y <= g) return true;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = box.Corner(i);
                if (Inside(p, out float h) && p.y <= h) return true;
            }
            return false;
        }
    }
}
