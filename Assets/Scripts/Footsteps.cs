using System.Collections.Generic;
using UnityEngine;

namespace DRAVOLIN
{
    // Steps, by ground — computed locally, never synced. The surface under the feet is read
    // from the collider hit below them: the dominant terrain layer, or else the collider's
    // material name and then the names up its hierarchy.
    public static class Footsteps
    {
        private const int Variants = 4;
        private const int PoolSize = 20;
        private const float RayUp = 0.4f;   // from the foot, so running up or down a kerb still finds it
        private const float RayDown = 0.45f;
        private const float StepMinDistance = 2.5f;
        /// <summary>
        /// Indexed by (int)FootSurface. Slot 0 is built as the soft bank, 1 as wood and 2 as stone,
        /// so the enum's order must match.
        /// </summary>
        private static AudioClip[][] _clips;
        private static AudioSource[] _pool;
        private static int _next;

        /// <summary>
        /// Clears every static cache, so a new session rebuilds the clips and the pool and
        /// classifies the surfaces again. The Known keys are colliders that may already be
        /// destroyed.
        /// </summary>
        internal static void ResetStatics()
        {
            _clips = null;
            _pool = null;
            _next = 0;
            Known.Clear();
            Layers.Clear();
        }

        // Recorded footfalls where present; a surface without one gets a synthesized bank.
        private static AudioClip[][] Clips
        {
            get
            {
                // The [0][0] check also catches a bank whose clip Unity has destroyed, since a
                // destroyed object compares equal to null. Such a bank is rebuilt rather than
                // returned.
                if (_clips != null && _clips[0][0] != null) return _clips;
                _clips = new AudioClip[3][];
                var recorded = new AudioClip[] { Sfx.Recorded("drawKnife3"), Sfx.Recorded("footstep_wood_000"), Sfx.Recorded("footstep04") };
                for (int s = 0; s < 3; s++)
                {
                    // A recorded clip replaces the whole bank with one entry. Plant picks by
                    // bank.Length, so one-entry and four-entry banks both work.
                    if (recorded[s] != null) { _clips[s] = new AudioClip[] { recorded[s] }; continue; }
                    _clips[s] = new AudioClip[Variants];
                    for (int v = 0; v < Variants; v++)
                        _clips[s][v] = s == 2 ? MakeStone(v) : s == 1 ? MakeWood(v) : MakeSoft(v);
                }
                return _clips;
            }
        }

        // A bump with attack, hold and decay — `at` in seconds.
        private static float Swell(float t, float at, float rise, float fall)
        {
            // Silent before `at`, then a smoothstep from 0 to 1 over `rise`, then exponential
            // decay with time constant `fall`. With rise 0.03 and fall 0.06 the value is 1 at t =
            // 0.03 s and e^-1 ≈ 0.37 at t = 0.09 s.
            float d = t - at;
            if (d <= 0f) return 0f;
            if (d < rise) { float r = d / rise; return r * r * (3f - 2f * r); }
            return Mathf.Exp(-(d - rise) / fall);
        }

        // SOFT: a filtered crunch — the sort of step you make in wet earth.
        private static AudioClip MakeSoft(int variant)
        {
            // 7056 samples at 22050 Hz is 0.32 s. The seed depends only on the variant, so each
            // variant renders identically every time.
            const int n = 7056; var d = new float[n]; var rng = new System.Random(101 + variant * 17);
            float l1 = 0f, l2 = 0f, bq = 0f, hb = 0f, prevIn = 0f;
            float dev = 0.09f + variant * 0.012f;             // the heel comes down later
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                // Two bumps: the first at 0 s and a weaker one at `dev`, which runs from 0.09 s
                // for variant 0 to 0.126 s for variant 3.
                float env = Swell(t, 0f, 0.03f, 0.06f) + 0.75f * Swell(t, dev, 0.035f, 0.07f);
                // Sparse random impulses that fire more often while the envelope is high. hb loses
                // 28% each sample, so each impulse dies within a few milliseconds.
                if (rng.NextDouble() < 0.35 * env) hb += (float)(rng.NextDouble() * 2 - 1) * 0.6f;
                hb *= 0.72f;
                // First difference of the impulse train.
                float hp = hb - prevIn;
                prevIn = hb;                                   // high-pass: the thump is gone
                // Two one-pole smoothing steps in series take the harsh top off the differenced
                // impulses.
                l1 += (hp - l1) * RayDown; l2 += (l1 - l2) * RayDown;
                float r = (float)(rng.NextDouble() * 2 - 1);
                // Slow-moving noise with a 0.06 step, mixed in as the low rumble under the crunch.
                bq += (r - bq) * 0.06f;
                d[i] = (l2 * 1.4f) * env + (bq * 1.6f) * env;
            }
            return Sfx.Clip("StepSoft" + variant, Sfx.Normalize(d, 0.3f));
        }

        // WOOD: a short hollow TAP over a falling knock — one blow, not a crunch.
        private static AudioClip MakeWood(int variant)
        {
            // 3969 samples is 0.18 s at 22050 Hz.
            const int n = 3969; var d = new float[n]; var rng = new System.Random(307 + variant * 13);
            float l1 = 0f, l2 = 0f;
            // The second blow lands at 0.065 s for variant 0 and at 0.095 s for variant 3.
            float tap = 0.065f + variant * 0.010f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                float raw = (float)(rng.NextDouble() * 2 - 1);
                l1 += (raw - l1) * 0.22f; l2 += (l1 - l2) * 0.22f;
                float env = Swell(t, 0f, 0.008f, 0.03f) + 0.55f * Swell(t, tap, 0.012f, 0.035f);
                // Body tone from 90 Hz for variant 0 to 114 Hz for variant 3. It shares the first
                // blow's envelope, so it only sounds with the tap.
                float body = Mathf.Sin(2f * Mathf.PI * (90f + variant * 8f) * t) * Swell(t, 0f, 0.008f, 0.03f) * 0.3f;
                d[i] = l2 * 2f * env + body;
            }
            return Sfx.Clip("StepWood" + variant, Sfx.Normalize(d, 0.28f));
        }

        // STONE: a click and a whack, with a tone in the body and a short hiss after.
        private static AudioClip MakeStone(int variant)
        {
            // 4410 samples is 0.2 s at 22050 Hz.
            const int n = 4410; var d = new float[n]; var rng = new System.Random(409 + variant * 23);
            float l1 = 0f, l2 = 0f, prevLp = 0f, xh = 0f;
            float rise = 0.07f + variant * 0.01f;
            // Body tone from 230 Hz for variant 0 to 305 Hz for variant 3.
            float f0 = 230f + variant * 25f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                float raw = (float)(rng.NextDouble() * 2 - 1);
                // Differenced white noise, then smoothed twice, gives a band-limited click.
                float hp = raw - prevLp; prevLp = raw;
                l1 += (hp - l1) * 0.35f; l2 += (l1 - l2) * 0.35f;
                float env = Swell(t, 0f, 0.003f, 0.012f);                      // the WHACK: sharp tap
                // A second, weaker whack at `rise`, which runs from 0.07 s to 0.10 s depending on
                // the variant.
                float cEnv = RayDown * Swell(t, rise, 0.004f, 0.012f);
                float body = (l2 * 2.4f) * (env + cEnv) + Mathf.Sin(2f * Mathf.PI * f0 * t) * env * 0.35f;
                xh += (raw - xh) * 0.3f;
                // The hiss starts 15 ms after the whack and fades over about 50 ms.
                float hiss = xh * 0.18f * Swell(t, 0.015f, 0.02f, 0.05f);
                d[i] = body + hiss;
            }
            return Sfx.Clip("StepStone" + variant, Sfx.Normalize(d, 0.26f));
        }

        // One step under the foot. `feet` is the collider's base; the ray starts a little up,
        // so a step DOWN a kerb still finds the ground.
        public static void Plant(Vector3 feet, float speed, Unit unit, FpsMotor motor)
        {
            if (Application.isBatchMode) return;                    // no audio on a dedicated server
            if (unit != null && !unit.Alive) return;
            // No listener means no step. The range test takes the squared distance, so no square
            // root is needed.
            if (!Sfx.Ear(out Vector3 ear) || !DRAVOLIN.Core.SoundRules.InStepRange((ear - feet).sqrMagnitude)) return;
            float amp = DRAVOLIN.Core.SoundRules.StepVolume(speed) * Sfx.Effects;
            // A Peasant steps at half volume.
            if (unit != null && unit.Kind == UnitKind.Peasant) amp *= 0.5f;
            if (motor != null && motor.IsOwner) amp *= RayUp;     // your own steps are quieter
            // Steps too quiet to hear stop here, before the raycast and the pool. The ray then
            // starts RayUp (0.4 m) above the feet and runs 0.85 m, reaching 0.45 m below them.
            // Layer 2, Unity's Ignore Raycast, and triggers are left out.
            if (amp <= 0.005f) return;
            // No ground under the foot is silence.
            if (!Physics.Raycast(feet + Vector3.up * RayUp, Vector3.down,
                out RaycastHit hit, 0.85f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                return;
            DRAVOLIN.Core.FootSurface surf = SurfaceOf(hit);
            // Relies on FootSurface values 0..2 lining up with the bank order built in Clips.
            AudioClip[] bank = Clips[(int)surf];
            AudioSource src = NextSource();
            if (src == null) return;
            src.transform.position = hit.point;
            // The int Range excludes its upper bound, so every entry of the bank can be picked.
            src.clip = bank[UnityEngine.Random.Range(0, bank.Length)];
            src.volume = Mathf.Clamp01(amp);
            // ±7% pitch keeps repeated steps on the same surface from sounding identical.
            src.pitch = 1f + UnityEngine.Random.Range(-0.07f, 0.07f);
            src.Play();
        }

        // Resolve what is underfoot, from the collider: its material name first, then the
        // names of its transform and up to five parents. The result is cached per collider.
        private static readonly Dictionary<Collider, DRAVOLIN.Core.FootSurface> Known =
            new Dictionary<Collider, DRAVOLIN.Core.FootSurface>();
        // Per terrain, each layer's surface, classified once by the layer's name.
        private static readonly Dictionary<TerrainData, DRAVOLIN.Core.FootSurface[]> Layers =
            new Dictionary<TerrainData, DRAVOLIN.Core.FootSurface[]>();

        /// <summary>
        /// Collider hits go through the cache. Terrain is read fresh each time, because its surface
        /// changes from point to point.
        /// </summary>
        private static DRAVOLIN.Core.FootSurface SurfaceOf(RaycastHit hit)
        {
            Collider co = hit.collider;
            if (co is TerrainCollider tco) return TerrainSurface(tco, hit.point);
            if (Known.TryGetValue(co, out DRAVOLIN.Core.FootSurface memo)) return memo;   // a miss is cached too
            // The cache is bounded by clearing it wholesale past 4096 colliders, so destroyed
            // colliders cannot pile up forever.
            if (Known.Count > 4096) Known.Clear();
            // TryClassify's out parameter overwrites memo on every try, so a miss is set back to
            // Soft below before it is cached.
            memo = DRAVOLIN.Core.FootSurface.Soft;
            string n = co.sharedMaterial != null ? co.sharedMaterial.name : null;
            bool found = n != null && DRAVOLIN.Core.SoundRules.TryClassify(n, out memo);
            Transform t = co.transform;
            // Reads at most six names: the collider's own transform and five parents. The loop
            // stops early at the root.
            for (int g = 0; !found && t != null && g < 6; g++, t = t.parent)
                found = DRAVOLIN.Core.SoundRules.TryClassify(t.name, out memo);
            if (!found) memo = DRAVOLIN.Core.FootSurface.Soft;
            Known[co] = memo;
            return memo;
        }

        // Which layer dominates the weights under the foot, from a 1×1 read.
        private static DRAVOLIN.Core.FootSurface TerrainSurface(TerrainCollider tc, Vector3 point)
        {
            TerrainData td = tc.terrainData;
            // A terrain without layers, or with no data, counts as soft ground.
            if (td == null || td.alphamapLayers == 0) return DRAVOLIN.Core.FootSurface.Soft;
            if (!Layers.TryGetValue(td, out DRAVOLIN.Core.FootSurface[] surfs))
            {
                TerrainLayer[] layers = td.terrainLayers;
                // Classified once per TerrainData. A renamed or swapped layer keeps its first
                // class until ResetStatics, and terrains sharing the same data share one entry.
                surfs = new DRAVOLIN.Core.FootSurface[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                    if (layers[i] == null || !DRAVOLIN.Core.SoundRules.TryClassify(layers[i].name, out surfs[i]))
                        surfs[i] = DRAVOLIN.Core.FootSurface.Soft;
                Layers[td] = surfs;
            }
            // The point is taken relative to the terrain's origin and scaled to the alphamap. With
            // a size of 1000, a width of 513 and l.x = 250, x = round(250/1000 × 512) = 128.
            Vector3 l = point - tc.transform.position, s = td.size;
            if (s.x <= 0f || s.z <= 0f) return DRAVOLIN.Core.FootSurface.Soft;
            // The clamp makes a point just past the terrain's edge read the border texel instead
            // of failing.
            int x = Mathf.Clamp(Mathf.RoundToInt(l.x / s.x * (td.alphamapWidth - 1)), 0, td.alphamapWidth - 1);
            int z = Mathf.Clamp(Mathf.RoundToInt(l.z / s.z * (td.alphamapHeight - 1)), 0, td.alphamapHeight - 1);
            float[,,] ws = td.GetAlphamaps(x, z, 1, 1);
            int best = 0;
            // Ties keep the lower layer index.
            for (int i = 1; i < ws.GetLength(2); i++) if (ws[0, 0, i] > ws[0, 0, best]) best = i;
            // Guards an alphamap index beyond the cached layer list.
            return best < surfs.Length ? surfs[best] : DRAVOLIN.Core.FootSurface.Soft;
        }

        // The next source of a pool of its own, built on first use and kept across scenes.
        private static AudioSource NextSource()
        {
            // Rebuilt when first used, after ResetStatics, or when Unity has destroyed the first
            // source (null by Unity's comparison).
            if (_pool == null || _pool[0] == null)
            {
                var go = new GameObject("Footsteps");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _pool = new AudioSource[PoolSize];
                for (int i = 0; i < PoolSize; i++)
                {
                    var c = new GameObject("Step");
                    c.transform.SetParent(go.transform, false);
                    // 2D-free, fully spatial sources with log rolloff from 2.5 m to 45 m and no
                    // Doppler, so fast movers don't bend their step pitch.
                    AudioSource s = c.AddComponent<AudioSource>();
                    s.playOnAwake = false;
                    s.spatialBlend = 1f;
                    s.rolloffMode = AudioRolloffMode.Logarithmic;
                    s.minDistance = StepMinDistance;
                    s.maxDistance = 45f;
                    s.dopplerLevel = 0f;
                    _pool[i] = s;
                }
                _next = 0;
            }
            AudioSource src = _pool[_next];
            // Round-robin: the 21st step reuses the oldest source, and Play restarts it even if it
            // is still sounding.
            _next = (_next + 1) % _pool.Length;
            return src;
        }
    }
}
