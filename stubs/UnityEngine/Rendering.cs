// Stand-in for Unity's rendering types (renderers, Material, Shader, textures, Mesh, Light, render/quality settings, Gradient, AnimationCurve, ScreenCapture): state only, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderer keeps material and property-block state, and its world bounds come from a LocalBox
    /// that each renderer kind overrides (mesh box, root-bone placement or line points) before
    /// ToWorld carries all eight corners of that box through the matrix.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        // Materials this renderer copied for itself when `material` was read, so they are not copied twice.
        private readonly HashSet<Material> _owned = new HashSet<Material>(ReferenceEqualityComparer.Instance);
        private MaterialPropertyBlock _block;

        public bool enabled { get => _enabled; set => _enabled = value; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        // Unity hands out and takes copies of the array, never the renderer's own.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading gives this renderer its own copy of the first material, as Unity does.
        public Material material
        {
            get
            {
                if (_materials.Length == 0 || _materials[0] == null) return null;
                _materials[0] = Own(_materials[0]);
                return _materials[0];
            }
            set
            {
                sharedMaterial = value;
                if (value != null) _owned.Add(value);
            }
        }

        private Material Own(Material m)
        {
            if (_owned.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            _owned.Add(copy);
            return copy;
        }

        // The block's values are copied in, as Unity does; null removes them.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { _block = null; return; }
            _block ??= new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (_block == null) dest.Clear();
            else dest.CopyFrom(_block);
        }

        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;

        // World-space box of the renderer: its local box carried through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox(out Matrix4x4 toWorld);
                return ToWorld(local, toWorld);
            }
        }

        // The local box and the matrix that places it; a unit box at the transform when there is no mesh.
        internal virtual Bounds LocalBox(out Matrix4x4 toWorld)
        {
            toWorld = transform.localToWorldMatrix;
            return new Bounds(Vector3.zero, Vector3.one);
        }

        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 min = local.min, max = local.max;
            Bounds world = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                world.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return world;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBox(out Matrix4x4 toWorld)
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return base.LocalBox(out toWorld);
            toWorld = transform.localToWorldMatrix;
            return mf.sharedMesh.bounds;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform[] bones { get; set; } = new Transform[0];
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }

        // The mesh's box placed by the root bone when there is one, like the skinned bounds Unity keeps.
        internal override Bounds LocalBox(out Matrix4x4 toWorld)
        {
            if (sharedMesh == null) return base.LocalBox(out toWorld);
            toWorld = (rootBone != null ? rootBone : transform).localToWorldMatrix;
            return sharedMesh.bounds;
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] _positions = new Vector3[0];

        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public int numCornerVertices { get; set; }

        // Growing keeps the old points and adds zeros; shrinking drops the tail.
        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            _positions[index] = position;
        }

        // Fills as many points as both the line and the array have.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        }

        internal override Bounds LocalBox(out Matrix4x4 toWorld)
        {
            if (_positions.Length == 0) return base.LocalBox(out toWorld);
            toWorld = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(_positions[0], Vector3.zero);
            for (int i = 1; i < _positions.Length; i++) b.Encapsulate(_positions[i]);
            return b;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        // A full copy of another material's shader, values and keywords.
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// A name that was only set with SetFloat, SetColor or SetTexture also counts as a property
        /// here, unlike Unity, where the answer comes from the material's shader alone.
        /// </summary>
        public bool HasProperty(string name) =>
            _floats.ContainsKey(name) || _colors.ContainsKey(name) || _textures.ContainsKey(name)
            || (shader != null && shader.Declares(name));

        public void SetFloat(string name, float value) => _floats[name] = value;

        public void SetColor(string name, Color value) => _colors[name] = value;

        public void SetTexture(string name, Texture value) => _textures[name] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public bool isEmpty => _colors.Count == 0;

        public void SetColor(string name, Color value) => _colors[name] = value;

        public void Clear()
        {
            _colors.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            if (ReferenceEquals(other, this)) return;
            Clear();
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, float> _globalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Color> _globalColors = new Dictionary<int, Color>();
        private static readonly Dictionary<int, Texture> _globalTextures = new Dictionary<int, Texture>();

        // Properties each shader family declares, so HasProperty answers as the real shader would.
        private static readonly string[] UrpLit = { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_SpecColor", "_BumpMap", "_EmissionColor", "_EmissionMap", "_ReceiveShadows", "_Surface", "_Blend", "_Cull", "_MainTex", "_Color" };
        private static readonly string[] UrpUnlit = { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_Cull", "_MainTex", "_Color" };
        private static readonly string[] BuiltIn = { "_MainTex", "_Color" };
        private static readonly string[] Standard = { "_MainTex", "_Color", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_Cutoff" };

        private readonly HashSet<string> _declared;

        private Shader(string shaderName)
        {
            name = shaderName;
            string[] props = shaderName.StartsWith("Universal Render Pipeline/Lit", StringComparison.Ordinal)
                || shaderName.StartsWith("Universal Render Pipeline/Simple Lit", StringComparison.Ordinal)
                || shaderName.StartsWith("Universal Render Pipeline/Particles/Lit", StringComparison.Ordinal) ? UrpLit
                : shaderName.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal) ? UrpUnlit
                : shaderName == "Standard" ? Standard : BuiltIn;
            _declared = new HashSet<string>(props);
        }

        internal bool Declares(string property) => _declared.Contains(property);

        // Every shader the game names exists in the real build, so each name gives one shared Shader.
        public static Shader Find(string name)
        {
            // Any name, even an empty or null one, gives a Shader in this stub, unlike Unity's
            // Shader.Find, which returns null when no shader has that name.
            name ??= "";
            if (!_byName.TryGetValue(name, out Shader s)) _byName[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            name ??= "";
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _ids.Count + 1;
                _ids[name] = id;
            }
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => _globalFloats[nameID] = value;
        public static void SetGlobalColor(int nameID, Color value) => _globalColors[nameID] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => _globalTextures[nameID] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;
        private readonly int _width, _height;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            _width = width;
            _height = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }

        // A small all-white texture, shared like Unity's built-in one.
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels32 needs exactly width*height colors");
            Array.Copy(colors, _pixels, colors.Length);
        }


        // No GPU copy to upload to: the pixels set are already what is read back.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Out-of-range coordinates wrap or clamp by wrapMode, as Unity's pixel access does.
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % _width) + _width) % _width;
                y = ((y % _height) + _height) % _height;
            }
            else
            {
                x = Math.Clamp(x, 0, _width - 1);
                y = Math.Clamp(y, 0, _height - 1);
            }
            return y * _width + x;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private int[] _triangles = new int[0];

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => SetTrianglesChecked(value == null ? new int[0] : (int[])value.Clone());
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        // One submesh only: the game builds single-material meshes.
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            SetTrianglesChecked(inTriangles == null ? new int[0] : inTriangles.ToArray());
        }

        private void SetTrianglesChecked(int[] tris)
        {
            if (tris.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3");
            foreach (int i in tris)
                if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Triangle index out of range: " + i);
            _triangles = tris;
            RecalculateBounds();
        }

        // Each vertex gets the area-weighted average of the faces that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] = n[a] + face;
                n[b] = n[b] + face;
                n[c] = n[c] + face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.zero;
            _normals = n;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        // The scene's sun; the start sets it when it makes a directional light.
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        // The project's two tiers (the settings screen shows them as Low and High).
        private static readonly string[] _names = { "Mobile", "PC" };
        private static int _level = 1;

        public static string[] names => (string[])_names.Clone();

        public static int GetQualityLevel() => _level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < _names.Length) _level = index;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null || colorKeys.Length == 0 || alphaKeys == null || alphaKeys.Length == 0)
                throw new ArgumentException("A gradient needs at least one colour key and one alpha key");
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                _keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(_keys, (p, q) => p.time.CompareTo(q.time));
            }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        // Straight lines between keys, held flat past the first and last.
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            for (int i = 1; i < _keys.Length; i++)
            {
                if (time > _keys[i].time) continue;
                Keyframe p = _keys[i - 1], q = _keys[i];
                // Between keys this is a straight line, unlike Unity, which interpolates with each
                // key's tangents; keys made with Keyframe(time, value) have flat tangents, so
                // Unity eases in and out: between (0, 0) and (1, 1), time 0.25 gives 0.25 here but
                // about 0.16 in Unity.
                return q.time > p.time ? p.value + (q.value - p.value) * (time - p.time) / (q.time - p.time) : q.value;
            }
            return last.value;
        }
    }

    public static class ScreenCapture
    {
        // There is no rendered frame to save, so nothing is written.
        public static void CaptureScreenshot(string filename) { }
    }
}
