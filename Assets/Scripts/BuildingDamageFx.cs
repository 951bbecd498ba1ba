using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>A standing building that has taken damage smokes from its top and, once badly hit,
    /// burns - cheap, local, read from the synced building object itself.</summary>
    public class BuildingDamageFx : MonoBehaviour
    {
        /// <summary>Past this the plumes cut out - beyond it a puff is a speck anyway.</summary>
        public const float ShowDistance = 260f;
        private const float CheckSeconds = 0.5f; // how often (s) the health look is polled

        private Structure _structure;
        private Unit _unit;
        private DamageLook _look;
        private float _nextCheck;

        private GameObject _root;
        private ParticleSystem _smoke;
        /// <summary>
        /// Starts as an empty array so the loops in Apply run safely before Build.
        /// </summary>
        private ParticleSystem[] _flames = new ParticleSystem[0];
        private Light _glow;
        private float _glowSeed;

        /// <summary>The stage shown right now.</summary>
        public DamageLook Look => _look;

        private void Awake()
        {
            _structure = GetComponent<Structure>();
            _unit = GetComponent<Unit>();
            // A random phase spreads the polls of many buildings over different frames.
            _nextCheck = Time.time + Random.value * CheckSeconds;
            _glowSeed = Random.value * 50f;
        }

        private void Update()
        {
            // The glow flickers between about 2.2 and 3.8, and the per-building seed keeps
            // neighbouring fires out of sync.
            if (_glow != null && _glow.enabled)
                _glow.intensity = 2.2f + 1.6f * Mathf.PerlinNoise(Time.time * 7f, _glowSeed);

            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckSeconds;
            if (_structure == null || _unit == null) return;

            var want = DamageLook.Whole;
            // A fallen structure or one with zero max health shows Whole, which turns every effect
            // off. The current stage is passed in with the ratio.
            if (_structure.Standing && _unit.MaxHealth > 0)
                want = DamageLookRules.Of((float)_unit.Health / _unit.MaxHealth, _look);
            // With no main camera every building counts as near.
            bool near = Camera.main == null
                || (Camera.main.transform.position - transform.position).sqrMagnitude
                   <= ShowDistance * ShowDistance;
            Apply(want, near);
        }

        private void Apply(DamageLook want, bool near)
        {
            _look = want;
            // Whole or far only stops emission and the light. The built objects stay, so smoke
            // already in the air fades out.
            if (want == DamageLook.Whole || !near)
            {
                Emit(_smoke, false);
                foreach (var ps in _flames) Emit(ps, false);
                if (_glow != null) _glow.enabled = false;
                return;
            }
            // The effect is built lazily on first need. If the smoke material is missing nothing
            // shows, and the build is retried on the next poll.
            if (_root == null && !Build()) return;

            Emit(_smoke, true);
            foreach (var ps in _flames) Emit(ps, want == DamageLook.Burning);
            if (_glow != null) _glow.enabled = want == DamageLook.Burning;
            if (_smoke != null)
            {
                var em = _smoke.emission;
                em.rateOverTime = want == DamageLook.Burning ? 11f : 6f;
            }
        }

        private static void Emit(ParticleSystem ps, bool on)
        {
            if (ps == null) return;
            var em = ps.emission;
            // Returning on no change avoids calling Play again on every poll.
            if (em.enabled == on) return;
            em.enabled = on;
            // Turning off only stops emitting, so live particles finish their lifetime.
            if (on && !ps.isPlaying) ps.Play();
        }

        /// <summary>Builds the vent stack - smoke near the top, flames around the sides and a warm
        /// light - all local, built once, billboarded by the renderers.</summary>
        private bool Build()
        {
            var smokeMat = ImpactFx.SmokeMaterial;
            if (smokeMat == null) return false;

            // The vent sits near the top of the combined mesh bounds, which also decide the size
            // of the whole effect.
            bool found = false;
            Bounds full = new Bounds(transform.position, Vector3.zero);
            foreach (var mr in GetComponentsInChildren<MeshRenderer>())
            {
                if (mr == null || !mr.enabled) continue;
                if (!found) { full = mr.bounds; found = true; }
                else full.Encapsulate(mr.bounds);
            }
            // With no enabled renderer, a 4 m cube centred 2 m above the pivot stands in.
            if (!found)
                full = new Bounds(transform.position + Vector3.up * 2f, new Vector3(4f, 4f, 4f));
            // The effect scale is the wider side over 6, clamped to [0.7, 1.8]: 12 m gives 1.8 and
            // 3 m gives 0.7.
            float scale = Mathf.Clamp(Mathf.Max(full.size.x, full.size.z) / 6f, 0.7f, 1.8f);

            // A soft, per-building scatter of the vent - deterministic from the object id.
            var rng = new System.Random(_unit != null ? _unit.ObjectId : 1);
            // Each offset lies within ±20% of the bounds size on its axis.
            float r = ((float)rng.NextDouble() - 0.5f) * full.size.x * 0.4f;
            float f = ((float)rng.NextDouble() - 0.5f) * full.size.z * 0.4f;

            _root = new GameObject("DamageFx");
            _root.transform.SetParent(transform, true);
            // The vent sits a quarter of the height below the top of the bounds.
            _root.transform.position = new Vector3(full.center.x + r, full.max.y - full.size.y * 0.25f, full.center.z + f);
            _root.transform.rotation = Quaternion.identity;

            _smoke = Column("Smoke", smokeMat, scale);

            // The footprint reads from data.
            var foot = KingCommand.Size(_structure.Type);
            float hx = foot.x * 0.5f, hz = foot.z * 0.5f;
            float h = Mathf.Max(2f, full.size.y);
            // These offsets are in the building's local space and are turned into world points
            // with TransformPoint. The height h is at least 2.
            var local = new[]
            {
                new Vector3(foot.x * 0.28f, h * 0.30f, hz + 0.25f), // low, the front face
                new Vector3(hx + 0.25f, h * 0.42f, -foot.z * 0.2f), // mid, the right flank
                new Vector3(-foot.x * 0.25f, h * 0.36f, -hz - 0.25f) // low, the back face
            };
            var fire = ImpactFx.FireMaterial;
            _flames = new ParticleSystem[local.Length];
            for (int i = 0; i < local.Length; i++)
                _flames[i] = Flames("Flames " + i, fire, scale, transform.TransformPoint(local[i]));

            // One warm light over the first flame - cheapest way to make it read as a fire.
            var glowObj = new GameObject("Glow");
            glowObj.transform.SetParent(_root.transform, false);
            glowObj.transform.position = transform.TransformPoint(local[0]) + Vector3.up * 0.8f;
            _glow = glowObj.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.56f, 0.2f);
            _glow.range = 9f * scale;
            _glow.intensity = 3f;
            _glow.shadows = LightShadows.None;
            // The light stays off until Apply enables it for the Burning stage.
            _glow.enabled = false;
            return true;
        }

        /// <summary>A rising, looping column of grey puffs from the smoke material.</summary>
        private ParticleSystem Column(string name, Material mat, float scale)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // the cone points up
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // no burst-in

            var main = ps.main;
            // Playback starts only through Emit, once emission is switched on.
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 4.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.3f, 2.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.1f * scale, 2f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.15f, 0.14f, 0.13f, 0.6f), new Color(0.3f, 0.28f, 0.26f, 0.45f));
            main.gravityModifier = -0.03f; // a slight lift as the plume rises
            main.simulationSpace = ParticleSystemSimulationSpace.World; // puffs left behind stay in place
            main.maxParticles = 70;

            var em = ps.emission;
            em.rateOverTime = 6f;
            em.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 9f;
            shape.radius = 0.35f * scale;

            // A steady breeze shears the column sideways.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.7f);
            vel.y = 0f;
            vel.z = new ParticleSystem.MinMaxCurve(0.25f);

            var col = ps.colorOverLifetime; // fade out so every lifetime is a clean puff
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f),
                        new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var siz = ps.sizeOverLifetime; // puff up as it rises - the edge dilutes into the air
            siz.enabled = true;
            // Puffs grow from 0.6x to 2.1x their start size over their lifetime.
            siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.1f));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            return ps;
        }

        /// <summary>Small flames licking up in front of the face they burn - a looping particle,
        /// not a burst.</summary>
        private ParticleSystem Flames(string name, Material mat, float scale, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(-90f, 0f, 0f));
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.9f); // a throw, so the licks rise
            main.startSize = new ParticleSystem.MinMaxCurve(0.55f * scale, 1.05f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.55f, 0.16f, 0.9f), new Color(1f, 0.82f, 0.38f, 0.9f));
            main.gravityModifier = -0.12f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;

            var em = ps.emission;
            em.rateOverTime = 11f;
            em.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.6f * scale;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var siz = ps.sizeOverLifetime;
            siz.enabled = true;
            // Flames shrink to 0.35x as they rise.
            siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.35f));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            // A missing fire material leaves the renderer's default material in place.
            if (mat != null) pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            return ps;
        }
    }
}
