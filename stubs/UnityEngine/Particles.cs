// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: settings are stored and particles are counted and aged in time, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a particle system's settings in private fields, which the module structs read and
    /// write through the owning system, and models each particle only as the time it dies. Nothing
    /// runs per frame. Each call to isPlaying, Play, Stop or Emit first catches the simulation up
    /// to Time.time: it spawns rate and burst particles for the elapsed span and drops the expired
    /// ones. Unlike Unity, only these settings change what happens: lifetime, rate, bursts, the
    /// emission switch, duration, loop, maximum count and play on awake. Speed, size, rotation,
    /// colour, gravity, simulation space, shape, the over-lifetime modules and the renderer
    /// settings are stored and never read.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Cone = 4, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        [field: SerializeField] public float velocityScale { get; set; }
        [field: SerializeField] public float lengthScale { get; set; } = 2f;
    }

    // Unity adds the renderer along with the system, and the scripts fetch it right after AddComponent.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Settings, with the values a freshly added Unity system has.
        [SerializeField] private bool _playOnAwake = true;
        [SerializeField] private bool _loop = true;
        [SerializeField] private float _duration = 5f;
        [SerializeField] private MinMaxCurve _startLifetime = 5f;
        [SerializeField] private MinMaxCurve _startSpeed = 5f;
        [SerializeField] private MinMaxCurve _startSize = 1f;
        [SerializeField] private MinMaxCurve _startRotation = 0f;
        [SerializeField] private MinMaxCurve _gravityModifier = 0f;
        [SerializeField] private MinMaxGradient _startColor = Color.white;
        [SerializeField] private ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private int _maxParticles = 1000;
        [SerializeField] private bool _emissionEnabled = true;
        [SerializeField] private MinMaxCurve _rateOverTime = 10f;
        [SerializeField] private Burst[] _bursts = new Burst[0];
        [SerializeField] private bool _shapeEnabled = true;
        [SerializeField] private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float _shapeRadius = 1f;
        [SerializeField] private float _shapeAngle = 25f;
        [SerializeField] private bool _colorEnabled;
        [SerializeField] private MinMaxGradient _colorOverLifetime = Color.white;
        [SerializeField] private bool _sizeEnabled;
        [SerializeField] private MinMaxCurve _sizeOverLifetime = 1f;
        [SerializeField] private bool _velocityEnabled;
        [SerializeField] private ParticleSystemSimulationSpace _velocitySpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private MinMaxCurve _velocityX = 0f, _velocityY = 0f, _velocityZ = 0f;

        // Run state: each live particle is kept as the Time.time it dies at.
        private readonly List<float> _deaths = new List<float>();
        private readonly System.Random _rng = new System.Random();
        private bool _playing, _emitting;
        private float _systemTime, _lastTime, _rateCarry;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying
        {
            get { Advance(); return _playing; }
        }

        private void Awake()
        {
            if (_playOnAwake) Play();
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.Advance();
                if (ps._playing) continue;
                ps._playing = ps._emitting = true;
                ps._systemTime = 0f;
                ps._rateCarry = 0f;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.Advance();
                ps._playing = ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._deaths.Clear();
            }
        }

        public void Emit(int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Spawn(_lastTime);
        }

        // Position, velocity, size and colour only shape how a particle looks; its life is the system's start lifetime.
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            return gameObject.GetComponentsInChildren<ParticleSystem>(true);
        }

        private void Spawn(float bornAt)
        {
            if (_deaths.Count >= _maxParticles) return;
            float life = _startLifetime.Sample((float)_rng.NextDouble(), _systemTime / Math.Max(_duration, 1e-4f));
            float dies = bornAt + life;
            if (dies > Time.time) _deaths.Add(dies);
        }

        // Catches the simulation up to Time.time: rate and burst emission inside the duration, then the dead removed.
        private void Advance()
        {
            float now = Time.time;
            float dt = now - _lastTime;
            _lastTime = now;
            if (_playing && _emitting && dt > 0f)
            {
                float t0 = _systemTime, t1 = t0 + dt;
                float end = _loop ? float.MaxValue : _duration;
                float e1 = Math.Min(t1, end);
                if (e1 > t0 && _emissionEnabled)
                {
                    // The rate is read once for the whole caught-up span, at its start, and a
                    // two-constant rate uses its midpoint. Unity evaluates emission every frame,
                    // so a long gap between calls can give a different count than Unity would.
                    float rate = Math.Max(0f, _rateOverTime.Sample(0.5f, _loop ? (t0 % _duration) / _duration : t0 / _duration));
                    _rateCarry += rate * (e1 - t0);
                    int n = (int)(_rateCarry + 1e-4f); // float sums fall just short of whole counts
                    _rateCarry -= n;
                    for (int k = 0; k < n; k++) Spawn(now - (t1 - (t0 + (k + 0.5f) * (e1 - t0) / n)));
                    foreach (Burst b in _bursts)
                    {
                        int times = Occurrences(b.time, t0, e1);
                        int count = Math.Max(0, (int)Math.Round(b.count.Sample((float)_rng.NextDouble(), 0f)));
                        for (int r = 0; r < times * count; r++) Spawn(now - (t1 - Math.Max(t0, b.time)));
                    }
                }
                _systemTime = t1;
                if (!_loop && t1 >= _duration) _emitting = false;
            }
            _deaths.RemoveAll(d => d <= now);
            if (_playing && !_emitting && _deaths.Count == 0) _playing = false;
        }

        // How many times a burst at `at` (repeating each duration when looping) falls in [t0, t1).
        private int Occurrences(float at, float t0, float t1)
        {
            if (!_loop || _duration <= 0f) return at >= t0 && at < t1 ? 1 : 0;
            int first = Math.Max(0, (int)Math.Ceiling((t0 - at) / _duration));
            int last = (int)Math.Ceiling((t1 - at) / _duration) - 1;
            return Math.Max(0, last - first + 1);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            /// <summary>
            /// Unity does not allow the duration to change while the system is playing and reports
            /// an error. This stub stores the new value at any time, and the next catch-up uses it.
            /// </summary>
            public float duration { get => _ps._duration; set => _ps._duration = Math.Max(0.05f, value); }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxCurve startRotation { get => _ps._startRotation; set => _ps._startRotation = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }

            // Scales the rate curve; for a constant rate it is the rate itself, as in Unity.
            public float rateOverTimeMultiplier
            {
                get => _ps._rateOverTime.Multiplier;
                set => _ps._rateOverTime.Multiplier = value;
            }

            public void SetBursts(Burst[] bursts) => _ps._bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float radius { get => _ps._shapeRadius; set => _ps._shapeRadius = value; }
            public float angle { get => _ps._shapeAngle; set => _ps._shapeAngle = Math.Clamp(value, 0f, 90f); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._colorEnabled; set => _ps._colorEnabled = value; }
            public MinMaxGradient color { get => _ps._colorOverLifetime; set => _ps._colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._sizeEnabled; set => _ps._sizeEnabled = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._velocityEnabled; set => _ps._velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _ps._velocitySpace; set => _ps._velocitySpace = value; }
            public MinMaxCurve x { get => _ps._velocityX; set => _ps._velocityX = value; }
            public MinMaxCurve y { get => _ps._velocityY; set => _ps._velocityY = value; }
            public MinMaxCurve z { get => _ps._velocityZ; set => _ps._velocityZ = value; }
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // A value that is a constant, a random pick between two constants, or a curve times a multiplier.
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private int _mode; // 0 constant, 1 two constants, 2 curve
            [SerializeField] private float _min, _max, _multiplier;
            [SerializeField] private AnimationCurve _curve;

            public MinMaxCurve(float constant)
            {
                _mode = 0;
                _min = _max = _multiplier = constant;
                _curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                _mode = 1;
                _min = min;
                _max = max;
                _multiplier = 1f;
                _curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                _mode = 2;
                _min = _max = 0f;
                _multiplier = multiplier;
                _curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            internal float Multiplier
            {
                get => _multiplier;
                set
                {
                    _multiplier = value;
                    if (_mode == 0) _min = _max = value;
                }
            }

            // `pick` in 0..1 chooses between the two constants; `time` in 0..1 reads the curve.
            internal float Sample(float pick, float time) => _mode switch
            {
                0 => _max,
                1 => _min + (_max - _min) * pick,
                _ => _curve == null ? 0f : _curve.Evaluate(time) * _multiplier,
            };
        }

        // A colour, a random pick between two colours, or a gradient.
        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private Color _colorMin, _colorMax;
            [SerializeField] private Gradient _gradient;

            public MinMaxGradient(Color color)
            {
                _colorMin = _colorMax = color;
                _gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                _colorMin = min;
                _colorMax = max;
                _gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                _colorMin = _colorMax = Color.white;
                _gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
