using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>What a shot hits — picks the colour, size and spread of the burst.</summary>
    public enum ImpactSurface : byte { Dust, Wood, Stone, Blood }

    /// <summary>Muzzle flashes, bullet impacts and tracers — the little cues that
    /// aren't the hit itself, built in code so they cost no asset work.</summary>
    public static class ImpactFx
    {
        static Material _mat, _fire;
        static GameObject _from;

        /// <summary>Test seam: clears the cached materials and the recent shots so
        /// nothing survives into the next fixture.</summary>
        internal static void ResetStatics()
        {
            _mat = null;
            _fire = null;
            _from = null;
            // Default slots have Reach 0, so RecentShotAt ignores every one after a reset.
            for (int i = 0; i < _shots.Length; i++) _shots[i] = default;
            _shotNext = 0;
        }

        /// <summary>The soft particle material taken from an authored effect prefab.</summary>
        public static Material SmokeMaterial { get { EnsureMaterial(); return _mat; } }

        /// <summary>The spark material from the same prefab, or the smoke material
        /// when there is none.</summary>
        public static Material FireMaterial
        {
            get { EnsureMaterial(); return _fire != null ? _fire : _mat; }
        }

        /// <summary>Every recent shot and blast, kept so a body struck by it can
        /// still be thrown the right way shortly afterwards.</summary>
        struct ShotNote { public Vector3 At, Dir; public float When, Reach; public bool Blast; }
        /// <summary>
        /// A ring of 24 notes. The 25th overwrites the oldest, whether or not it has expired.
        /// </summary>
        static readonly ShotNote[] _shots = new ShotNote[24];
        static int _shotNext;

        /// <summary>Remember where this shot struck and which way it was going.</summary>
        public static void NoteShot(Vector3 at, Vector3 dir)
        {
            // Only the horizontal heading is kept. A shot fired straight up or down has none and
            // is not recorded.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            _shots[_shotNext] = new ShotNote
            {
                At = at, Dir = dir.normalized, When = Time.time, Reach = 1.6f,
            };
            // Wraps to slot 0 after the 24th note.
            _shotNext = (_shotNext + 1) % _shots.Length;
        }

        /// <summary>An explosion, as something a corpse can be lifted by. A blast's
        /// centre is the point itself rather than a line.</summary>
        public static void NoteBlast(Vector3 at)
        {
            _shots[_shotNext] = new ShotNote
            { At = at, Dir = Vector3.forward, When = Time.time, Reach = 9f, Blast = true };
            _shotNext = (_shotNext + 1) % _shots.Length;
        }

        /// <summary>The direction of the most recent shot or blast that passed near
        /// these feet within the last 1.2 seconds, if there was one.</summary>
        public static bool RecentShotAt(Vector3 feet, out Vector3 dir)
        {
            dir = Vector3.zero;
            float best = float.MinValue;
            for (int i = 0; i < _shots.Length; i++)
            {
                ShotNote n = _shots[i];
                // An unused or reset slot is a default struct with Reach 0, so this skips it. Both
                // Note methods always set a positive Reach.
                if (n.Reach <= 0f) continue;
                // Notes older than 1.2 s are ignored, but they stay in the ring until overwritten.
                if (Time.time - n.When > 1.2f) continue;
                // The newest note that passes every test wins. On equal times the one earlier in
                // the array is kept.
                if (n.When <= best) continue;
                Vector3 to = n.At - feet;
                // A bullet keeps its height, so one well above or below these feet
                // cannot have struck anyone standing here. A blast's centre is not
                // held to that.
                if (!n.Blast && (to.y < -0.5f || to.y > 2.6f)) continue;
                // Reach is measured flat: 1.6 m around a bullet's strike point, 9 m around a
                // blast.
                to.y = 0f;
                if (to.sqrMagnitude > n.Reach * n.Reach) continue;
                // A bullet's force runs along its flight; an explosion's runs outward
                // from its centre.
                Vector3 d = n.Blast ? -to : n.Dir;
                // Feet exactly at a blast's centre give no direction. That note is skipped, and an
                // older one may still win.
                if (d.sqrMagnitude < 0.0001f) continue;
                best = n.When;
                dir = d.normalized;
            }
            return best > float.MinValue;
        }

        /// <summary>Take the soft smoke material from an authored effect prefab, so
        /// the impacts match the rest of the scene.</summary>
        public static void UseMaterialFrom(GameObject smokePrefab)
        {
            // Both already found, or this prefab was already read.
            if (_mat != null && _fire != null) return;
            // Remembering the last prefab read stops EnsureMaterial rescanning one that lacks
            // sparks. A different prefab can still fill whichever material is missing.
            if (smokePrefab == null || smokePrefab == _from) return;
            _from = smokePrefab;
            // The sparks are told apart from the smoke by their renderer's name.
            foreach (var r in smokePrefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r == null || r.sharedMaterial == null) continue;
                // Matching is case-sensitive. The first spark renderer and the first other
                // renderer found are the ones kept.
                bool spark = r.name.Contains("Spark");
                if (spark && _fire == null) _fire = r.sharedMaterial;
                else if (!spark && _mat == null) _mat = r.sharedMaterial;
            }
            // A spark-only prefab gives nothing else to build with.
            if (_mat == null) _mat = _fire;
        }

        /// <summary>A brief burst of light at the muzzle, with a short-lived point
        /// light when the camera is close. <paramref name="wide"/> adds two side jets.</summary>
        public static void MuzzleFlash(Vector3 at, Vector3 dir, float scale, bool wide)
        {
            if (Application.isBatchMode) return;
            // Too far from the camera to be seen: dropped, not queued.
            var cam = Camera.main;
            // With no main camera the distance is taken as 0, so the flash and its light are
            // always made.
            float sq = cam == null ? 0f : (cam.transform.position - at).sqrMagnitude;
            if (sq > 140f * 140f) return;
            // A near-zero direction falls back to forward so LookRotation and Normalize have
            // something to use.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            EnsureMaterial();

            var go = new GameObject("MuzzleFlash");
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(dir));
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the main module is set, because Unity rejects setting
            // duration while a system is playing, and a freshly added one may already be running.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.05f;
            main.startLifetime = FlashSeconds;
            main.startSpeed = 0f;
            main.startSize = 0.3f * scale;
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 8;
            // Emission is off. Every particle comes from the Emit calls below: 1 core, 3 forward
            // and 2 side particles at most, within the cap of 8.
            var em = ps.emission; em.rateOverTime = 0f; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            // Full brightness first, fading out fast.
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            var fireMat = _fire != null ? _fire : _mat;
            if (fireMat != null) rend.sharedMaterial = fireMat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();

            var white = new Color(1f, 0.96f, 0.8f, 1f);
            var hot = new Color(1f, 0.7f, 0.32f, 0.9f);
            ps.Emit(new ParticleSystem.EmitParams
            {
                position = at, velocity = dir * (1.5f * scale), startSize = 0.36f * scale,
                startColor = white, applyShapeToPosition = false,
            }, 1);
            // The forward particles sit 0.13, 0.26 and 0.39 × scale ahead and shrink to 0.235,
            // 0.17 and 0.105 × scale.
            for (int i = 1; i <= 3; i++)
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = at + dir * (0.13f * i * scale),
                    velocity = dir * (4f * scale), startSize = (0.3f - 0.065f * i) * scale,
                    startColor = hot, applyShapeToPosition = false,
                }, 1);
            if (wide)
            {
                // Two extra jets, one to either side.
                Vector3 right = Vector3.Cross(dir, Vector3.up);
                // A flash pointing straight up or down has no cross product with up, so a fixed
                // side axis is used.
                if (right.sqrMagnitude < 0.01f) right = Vector3.right;
                right.Normalize();
                foreach (float side in new[] { -1f, 1f })
                    ps.Emit(new ParticleSystem.EmitParams
                    {
                        position = at + dir * (0.1f * scale) + right * (0.09f * side * scale),
                        velocity = (dir + right * side * 0.6f) * (2.5f * scale),
                        startSize = 0.22f * scale, startColor = hot, applyShapeToPosition = false,
                    }, 1);
            }
            // The object outlives its 0.06 s particles by 0.15 s.
            Object.Destroy(go, FlashSeconds + 0.15f);

            // And the light it leaves behind, only near the camera.
            if (sq > 2500f) return;
            var lg = new GameObject("MuzzleLight");
            lg.transform.position = at + dir * (0.2f * scale);
            var li = lg.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(1f, 0.74f, 0.42f);
            li.intensity = wide ? 8f : 6f;
            li.range = wide ? 9f : 7f;
            li.shadows = LightShadows.None;
            Object.Destroy(lg, FlashSeconds);
        }

        /// <summary>How long a muzzle flash and its light last, in seconds.</summary>
        public const float FlashSeconds = 0.06f;

        static void EnsureMaterial()
        {
            // Only the smoke material is checked. While none has been found, every effect repeats
            // this scene-wide search.
            if (_mat != null) return;
            // Any weapon that has an assigned muzzle effect supplies the material.
            foreach (var sw in Object.FindObjectsByType<Swing>())
                if (sw != null && sw.MuzzleFx != null)
                {
                    UseMaterialFrom(sw.MuzzleFx);
                    if (_mat != null) return;
                }
        }

        /// True for a living person — the kinds that bleed when struck.
        public static bool IsPerson(Unit u) =>
            u != null && u.Kind != UnitKind.Building && u.Kind != UnitKind.Wagon && u.Kind != UnitKind.Gate;

        public static ImpactSurface SurfaceOf(Collider c)
        {
            // A missing collider is treated as open ground.
            if (c == null) return ImpactSurface.Dust;
            Unit u = c.GetComponentInParent<Unit>();
            // Unit checks come before any name test. A building, wagon or gate reads as wood
            // whatever its object is called.
            if (u != null) return IsPerson(u) ? ImpactSurface.Blood : ImpactSurface.Wood;
            if (c is TerrainCollider) return ImpactSurface.Dust;
            string n = c.gameObject.name;
            // Stone names are tested before cactus and grass, so a name holding both counts as
            // stone. Any name that matches nothing falls through to wood.
            if (n.IndexOf("Rock", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Stone", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Cliff", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Mesa", System.StringComparison.OrdinalIgnoreCase) >= 0) return ImpactSurface.Stone;
            if (n.IndexOf("Cactus", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Grass", System.StringComparison.OrdinalIgnoreCase) >= 0) return ImpactSurface.Dust;
            return ImpactSurface.Wood;
        }

        /// <summary>Spawn an impact burst at a point, blended to look right on the
        /// surface struck and oriented to the surface normal (so a bullet hit kicks
        /// dust up off the ground rather than spraying horizontally at a boulder).</summary>
        public static void Spawn(Vector3 point, Vector3 normal, ImpactSurface surface)
        {
            if (Application.isBatchMode) return;
            var cam = Camera.main;
            if (cam != null && (cam.transform.position - point).sqrMagnitude > 160f * 160f) return;
            // A zero normal would give LookRotation nothing to face, so the burst faces up
            // instead.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            EnsureMaterial();
            var go = new GameObject("Impact");
            // Lifted 0.05 m off the surface, with the cone's axis along the normal.
            go.transform.SetPositionAndRotation(point + normal * 0.05f, Quaternion.LookRotation(normal));
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            Color c0, c1;
            // count is a short because that is the type Burst takes.
            float size, spd, grav, life; short count;
            switch (surface)
            {
                // Deep red, heavier, shorter life; barely leaves the ground.
                case ImpactSurface.Blood:
                    c0 = new Color(0.55f, 0.06f, 0.05f, 0.95f); c1 = new Color(0.35f, 0.03f, 0.03f, 0.85f);
                    size = 0.14f; spd = 2.2f; grav = 1.2f; life = 0.45f; count = 10; break;
                // Brown splinters + dust, modest outward pop.
                case ImpactSurface.Wood:
                    c0 = new Color(0.45f, 0.31f, 0.18f, 1f); c1 = new Color(0.62f, 0.47f, 0.3f, 1f);
                    size = 0.07f; spd = 4.5f; grav = 1.6f; life = 0.6f; count = 9; break;
                // Chips and a grey spark.
                case ImpactSurface.Stone:
                    c0 = new Color(0.62f, 0.6f, 0.58f, 0.9f); c1 = new Color(0.8f, 0.78f, 0.74f, 0.8f);
                    size = 0.1f; spd = 3.5f; grav = 1.0f; life = 0.6f; count = 9; break;
                // Open ground: a soft, low kick of tan dust.
                default:
                    c0 = new Color(0.82f, 0.7f, 0.5f, 0.85f); c1 = new Color(0.9f, 0.8f, 0.62f, 0.6f);
                    size = 0.22f; spd = 1.8f; grav = 0.25f; life = 0.9f; count = 12; break;
            }

            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.1f;
            // Lifetimes range from 60% to 100% of life; for dust that is 0.54 to 0.9 s. The object
            // is destroyed 0.3 s after the longest.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(spd * 0.5f, spd);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            main.gravityModifier = grav;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 32 is above the largest burst of 12.
            main.maxParticles = 32;
            var em = ps.emission; em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = surface == ImpactSurface.Dust ? 35f : 25f;  // dust spreads wide, the rest hug the surface
            shape.radius = 0.03f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var szl = ps.sizeOverLifetime; szl.enabled = true;
            // Dust grows from 0.6 to 1.6 of its start size. Every other surface shrinks from 1 to
            // 0.5.
            szl.size = new ParticleSystem.MinMaxCurve(1f,
                surface == ImpactSurface.Dust ? AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f) : AnimationCurve.Linear(0f, 1f, 1f, 0.5f));
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (_mat != null) rend.sharedMaterial = _mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            Object.Destroy(go, life + 0.3f);
        }

        /// <summary>A collapsing wall's dust cloud.</summary>
        public static void Dust(Vector3 point, float radius)
        {
            if (Application.isBatchMode) return;
            var cam = Camera.main;
            if (cam != null && (cam.transform.position - point).sqrMagnitude > 250f * 250f) return;
            EnsureMaterial();
            var go = new GameObject("CollapseDust");
            // Rotating -90° about X turns local Z upward, so the circle shape lies flat on the
            // ground.
            go.transform.SetPositionAndRotation(point + Vector3.up * 0.3f, Quaternion.Euler(-90, 0, 0));
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 1.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.35f, radius * 0.7f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.78f, 0.66f, 0.48f, 0.75f), new Color(0.62f, 0.52f, 0.4f, 0.6f));
            // A slight negative gravity lets the cloud drift upward.
            main.gravityModifier = -0.02f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            // 18 at once plus about 30/s over the 1.2 s duration comes to about 54, under the cap
            // of 60.
            var em = ps.emission; em.rateOverTime = 30f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)18) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var szl = ps.sizeOverLifetime; szl.enabled = true;
            szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.8f));
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (_mat != null) rend.sharedMaterial = _mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            // 5 s covers the last emission at 1.2 s plus the longest 3.6 s lifetime.
            Object.Destroy(go, 5f);
        }

        /// <summary>Where a tracer from <paramref name="from"/> towards
        /// <paramref name="aim"/> should end: just short of and slightly below the
        /// aim point on a hit, some way past it on a miss.</summary>
        public static Vector3 TracerEnd(Vector3 from, Vector3 aim, bool miss)
        {
            Vector3 d = aim - from;
            // Over a 50 m line, a hit ends at 48.5 m and 0.3 m lower, and a miss ends 18 m past
            // the aim point. If aim equals from, a miss returns aim itself.
            return miss ? aim + d.normalized * 18f : from + d * 0.97f - Vector3.up * 0.3f;
        }

        /// <summary>A streak of light travelling down the line of a shot, from just
        /// past the muzzle to <paramref name="to"/>.</summary>
        public static void Tracer(Vector3 from, Vector3 to)
        {
            if (Application.isBatchMode) return;
            Vector3 d = to - from;
            float range = d.magnitude;
            // Start past the muzzle flash.
            float gap = 4.32f;
            // Shots shorter than 4.32 + 1.5 = 5.82 m get no tracer.
            if (range < gap + 1.5f) return;
            // Skipped when both ends are far from the camera.
            var cam = Camera.main;
            // A tracer is dropped only when both ends are over 170 m from the camera. With no
            // camera it is always drawn.
            if (cam != null && (cam.transform.position - from).sqrMagnitude > 170f * 170f &&
                (cam.transform.position - to).sqrMagnitude > 170f * 170f) return;
            Vector3 dir = d / range;
            var go = new GameObject("Tracer");
            go.transform.position = from + dir * gap;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Life is the travel time to the end, e.g. (100 − 4.32) / 160 ≈ 0.6 s over 100 m, and
            // never below 0.03 s.
            float life = Mathf.Max(0.03f, (range - gap) / TracerSpeed);
            var main = ps.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.05f;
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = TracerWidth;
            main.startColor = new Color(1f, 0.94f, 0.78f, 0.9f);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1;
            var em = ps.emission; em.rateOverTime = 0f; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (_mat != null) rend.sharedMaterial = _mat;
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            // The streak's length is speed times this scale: 160 × 0.022 = 3.52 m, the value of
            // TracerTail. Changing TracerSpeed alone also changes the tail.
            rend.velocityScale = TracerStretch;
            rend.lengthScale = 1f;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            // Emitted at the start and moving, so the head is seen travelling rather
            // than instantly placed.
            ps.Emit(new ParticleSystem.EmitParams { velocity = dir * TracerSpeed, applyShapeToPosition = false }, 1);
            Object.Destroy(go, life + 0.2f);
        }
        /// <summary>How fast a tracer's streak travels, in metres per second.</summary>
        const float TracerSpeed = 160f;
        /// <summary>Along-streak size per unit of speed, so the streak is
        /// <see cref="TracerTail"/> long.</summary>
        const float TracerStretch = 0.022f;
        /// <summary>How thick the streak is.</summary>
        const float TracerWidth = 0.075f;
        /// <summary>How long the streak's tail is, in metres.</summary>
        const float TracerTail = 3.52f;
    }
}
