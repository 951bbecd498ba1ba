using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>The mesh-cut wreck a destroyed standing building leaves behind: every piece simulated
    /// on its own (gravity, a bounce, tumble), then the whole pile sinks into the ground and is
    /// removed. Local-only, skipped in batch mode.</summary>
    public class BuildingWreck : MonoBehaviour
    {
        /// <summary>The empty child under a render piece that holds its chunk meshes.</summary>
        public const string ChunksName = "WreckChunks";

        /// <summary>
        /// The lean from upright to its final angle takes this long, and the angle grows with the
        /// square of the elapsed fraction.
        /// </summary>
        private const float TowerFallSeconds = 1.7f;
        /// <summary>
        /// This is a fraction of the height. After landing, a piece whose centre lies less than
        /// this share of the height from the foot, measured along the fall, stays where it lies.
        /// With a 10 m tower, pieces within 5.5 m stay and the rest are thrown.
        /// </summary>
        private const float TowerShatterBelow = 0.55f;

        /// <summary>Play mode without a domain reload keeps the old wreck list; this destroys any
        /// wreck left over and clears it.</summary>
        internal static void ResetStatics()
        {
            // Destroy only takes effect at the end of the frame, so the list does not change while
            // it is walked. Clearing afterwards drops entries that were already null too.
            foreach (var w in _all)
                if (w != null) Destroy(w.gameObject);
            _all.Clear();
        }

        /// <summary>One renderer's contribution to the wreck - a pre-cut chunk mesh, or a whole local
        /// mesh when the renderer has no cached chunks.</summary>
        private readonly struct Source
        {
            public readonly Transform From;
            public readonly Mesh Mesh;
            public readonly Material[] Materials;
            public readonly MaterialPropertyBlock Block; // the renderer's painted look - damage mask
            public readonly bool Footing;
            /// <summary>The local mesh's bounds, carried into world space once.</summary>
            public readonly Bounds Bounds;

            /// <summary>
            /// The world box is grown from the eight transformed corners of the local box, so it
            /// holds the mesh under any rotation and scale. It starts at the transformed centre
            /// with zero size so Encapsulate has a point inside to grow from.
            /// </summary>
            public Source(Transform from, Mesh mesh, Material[] mats, MaterialPropertyBlock block, bool footing)
            {
                From = from;
                Mesh = mesh;
                Materials = mats;
                Block = block;
                Footing = footing;
                var lb = mesh.bounds;
                var m = from.localToWorldMatrix;
                var wb = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                // Bits 0, 1 and 2 of the corner index pick the sign of x, y and z, which covers
                // all eight corners.
                for (int corner = 0; corner < 8; corner++)
                    wb.Encapsulate(m.MultiplyPoint3x4(
                        lb.center + Vector3.Scale(lb.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                                        (corner & 4) == 0 ? -1 : 1))));
                Bounds = wb;
            }
        }

        /// <summary>A chunk's simulated body.</summary>
        private sealed class Piece
        {
            public Transform Holder;
            public Renderer Look;
            public float Delay;
            public float GroundY;
            public bool Started;
            public bool Resting;
            public bool Bounced;
            public Vector3 Velocity;
            public Vector3 SpinAxis;
            public float SpinSpeed;
            public bool Wall;
            public Vector3 HingeAxis; // up x outward: the floor hinge, so the panel falls away
            public Quaternion Rest; // where the panel stands (rest pose)
            public float WallSeconds;
            public float WallDegrees;
            public float WallT;
            public bool Footing; // stays in place and sinks once the rain starts
            public float SinkBy;
            public float Sunk;
        }

        private float _since;
        private readonly List<Piece> _pieces = new List<Piece>();
        private bool _tower;
        private bool _towerLanded;
        private Transform _pivot; // the foot the tower hinges around
        private Vector3 _fallAxis; // the hinge: up x fall direction
        private Vector3 _fallDir; // the way it lays, horizontal
        private float _height;
        private float _baseY;
        private int _seed;

        private static readonly List<BuildingWreck> _all = new List<BuildingWreck>();

        /// <summary>Spawns the wreck of a unit's building, seeded by its object id.</summary>
        public static void SpawnFrom(Unit u, BuildingType type)
        {
            if (u == null) return;
            Spawn(u.transform, u.ObjectId, type);
        }

        /// <summary>Convenience for a network unit-reaper kill - no Unit left to ask for an id or
        /// type, so a generic type is used.</summary>
        public static void SpawnFrom(Transform building, int seed)
            => Spawn(building, seed, BuildingType.House);

        private static void Spawn(Transform building, int id, BuildingType type)
        {
            // Batch mode renders nothing, so no wreck, dust or sound is made.
            if (building == null || Application.isBatchMode) return;

            var wreckGo = new GameObject("Wreck_" + building.name)
            {
                transform = { position = building.position },
            };
            var w = wreckGo.AddComponent<BuildingWreck>();
            // This seed feeds only the tower's landing throws, kept apart from the spawn rng
            // below. For example, id 3 gives 23758.
            w._seed = id * 7919 + 1;
            // The same id and the same renderer order give the same directions, delays and spins
            // wherever this runs. The order of R() calls below must stay fixed for that to hold.
            var rng = new System.Random(id);
            float R() => (float)rng.NextDouble();

            var sources = new List<Source>();
            var bounds = new Bounds(building.position, Vector3.zero);
            bool any = false;
            foreach (var mr in building.GetComponentsInChildren<MeshRenderer>())
            {
                // Disabled or inactive renderers leave no pieces, so hidden parts of the model
                // never fall.
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                MaterialPropertyBlock mpb = null; // the renderer's painted look - damage mask et al.
                // The block is copied only when the renderer has one. Every chunk of that renderer
                // shares the same copy.
                if (mr.HasPropertyBlock()) { mpb = new MaterialPropertyBlock(); mr.GetPropertyBlock(mpb); }
                var chunks = mr.transform.Find(ChunksName);
                // A renderer with cut chunks gives its chunks instead of its own mesh, and chunks
                // are never footings.
                if (chunks != null && chunks.childCount > 0)
                {
                    foreach (Transform ch in chunks)
                    {
                        var cf = ch.GetComponent<MeshFilter>();
                        if (cf == null || cf.sharedMesh == null) continue;
                        sources.Add(new Source(ch, cf.sharedMesh, mr.sharedMaterials, mpb,
                            footing: false));
                    }
                    continue;
                }
                sources.Add(new Source(mr.transform, mf.sharedMesh, mr.sharedMaterials, mpb,
                    footing: mr.name == "Footing")); // a footing sinks in place
            }
            foreach (var s in sources)
            {
                // Footings are left out so the base, height and centre describe the building above
                // ground.
                if (s.Footing) continue; // footings don't count toward the building's bounds
                if (!any) { bounds = s.Bounds; any = true; }
                else bounds.Encapsulate(s.Bounds);
            }
            // With no non-footing mesh there is nothing to break. The wreck goes at once, is never
            // registered, and makes no dust or sound.
            if (!any) { Destroy(wreckGo); return; }

            w._baseY = bounds.min.y;
            // The 0.5 m floor keeps the height fraction and the final sink speed away from
            // division by or motion of zero.
            w._height = Mathf.Max(0.5f, bounds.size.y);
            var c = bounds.center;
            w._tower = CollapseRules.IsTower(type);
            if (w._tower)
            {
                float a = R() * Mathf.PI * 2f;
                w._fallDir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                w._fallAxis = Vector3.Cross(Vector3.up, w._fallDir); // hinge: up x fall
                var pivot = new GameObject("Foot").transform; // the hinge at the tower's foot
                pivot.SetParent(wreckGo.transform, false);
                // The foot sits behind the centre, opposite the fall, by half the x extent. An
                // extent of 4 m puts it 2 m back.
                pivot.position = new Vector3(c.x, w._baseY, c.z) - w._fallDir * bounds.extents.x * 0.5f;
                w._pivot = pivot;
            }

            foreach (var s in sources)
            {
                var sb = s.Bounds;
                var holder = new GameObject(s.From.name).transform;
                // Under a tower every holder hangs from the pivot, so turning the pivot carries
                // the whole skeleton as one.
                holder.SetParent(w._tower ? w._pivot : wreckGo.transform, false);
                // The holder sits at the piece's world centre so spin and bounce turn about the
                // middle of the piece.
                holder.position = sb.center;
                var pieceGo = new GameObject("Look");
                pieceGo.transform.SetParent(holder, false);
                pieceGo.transform.SetPositionAndRotation(s.From.position, s.From.rotation);
                // The chunk's scale goes on the look child, so the holder keeps a plain scale and
                // the world pose stays the same.
                pieceGo.transform.localScale = Divide(s.From.lossyScale, holder.lossyScale);
                pieceGo.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
                var mr = pieceGo.AddComponent<MeshRenderer>();
                mr.sharedMaterials = s.Materials;
                if (s.Block != null) mr.SetPropertyBlock(s.Block); // the painted look moves with the mesh
                // The ground height is sampled once under the spawn centre. Tower pieces resample
                // it on landing.
                var p = new Piece { Holder = holder, Look = mr, GroundY = GameMap.OnGround(sb.center).y };
                if (s.Footing)
                {
                    p.Footing = true;
                    p.Delay = 0.4f; // the site collapses first; the footing follows
                    // A footing sinks 85 % of how far its top stands above the ground. A top 2 m
                    // up sinks 1.7 m.
                    p.SinkBy = Mathf.Max(0f, sb.max.y - p.GroundY) * 0.85f;
                    w._pieces.Add(p);
                    continue;
                }

                // The value runs from 0 at the base to 1 at the top, clamped.
                float frac = Mathf.Clamp01((sb.center.y - w._baseY) / w._height);
                var r = sb.center - c;
                r.y = 0f;
                // A piece within 0.2 m of the centre has no usable outward direction, so it gets a
                // random one before normalizing.
                if (r.sqrMagnitude < 0.04f)
                {
                    float a = R() * Mathf.PI * 2f;
                    r = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                }
                r.Normalize();

                float bigExtent = Mathf.Max(sb.size.x, sb.size.z);
                // A strip under 12 % of the height and under 1.2 m tall stays upright. Towers
                // never keep one.
                if (!w._tower && frac < 0.12f && sb.size.y < 1.2f)
                {
                    p.Resting = true; // a low strip still standing - leave it
                }
                else if (!w._tower && CollapseRules.IsWallPiece(sb.size.y, bigExtent, frac))
                {
                    // Mid wall: a panel hinges at the middle of its base and lays down away from
                    // the centre, instead of pivoting at its own middle.
                    var hinge = new Vector3(sb.center.x, sb.min.y, sb.center.z);
                    // Moving the holder also moves its child, so the next line puts the look back
                    // where the mesh stood.
                    holder.position = hinge;
                    pieceGo.transform.SetPositionAndRotation(s.From.position, s.From.rotation);
                    p.Wall = true;
                    p.HingeAxis = Vector3.Cross(Vector3.up, r); // up x outward
                    p.Rest = holder.rotation;
                    p.WallSeconds = Mathf.Lerp(1.0f, 1.6f, R());
                    p.WallDegrees = Mathf.Lerp(78f, 92f, R()); // usually flat, sometimes overshoots
                    p.Delay = 0.15f + R() * 0.35f;
                }
                else
                {
                    // Tower pieces wait for the landing anyway, so they get no delay of their own.
                    p.Delay = w._tower ? 0f : CollapseRules.Delay(frac, R()); // the tower never holds
                    p.Velocity = r * CollapseRules.ThrowSpeed(Mathf.Max(bigExtent, sb.size.y), R())
                                 + Vector3.up * (0.5f + 2f * R());
                    p.SpinAxis = new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f).normalized;
                    p.SpinSpeed = 40f + 180f * R();
                    if (w._tower) p.Started = false; // hinge-rides with the tower until landing
                }
                w._pieces.Add(p);
            }
            // The wreck is registered only once all its pieces exist.
            _all.Add(w);

            float ext = Mathf.Max(bounds.extents.x, bounds.extents.z);
            // The dust radius follows the wider horizontal half-size, clamped to 2-7 m.
            ImpactFx.Dust(new Vector3(c.x, w._baseY, c.z), Mathf.Clamp(ext, 2f, 7f));
            Sfx.PlayAt(Sfx.Boom, building.position, 0.6f, 0.1f);
        }

        /// <summary>
        /// A zero divisor leaves that component as it is instead of dividing by zero.
        /// </summary>
        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
            b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

        private void Update()
        {
            // With the cap, a long frame slows the simulation rather than letting pieces skip
            // through the ground.
            float dt = Mathf.Min(Time.deltaTime, 0.05f); // survive a frame spike
            _since += dt;

            // A tower is one skeleton that hinges off where it stood: until it lays flat, its
            // pieces ride the pivot as one. Only once it lands do the pieces move on their own.
            if (_tower && !_towerLanded) TowerFall();

            for (int i = 0; i < _pieces.Count; i++)
            {
                var p = _pieces[i];
                // A null holder means its object is already gone.
                if (p.Resting || p.Holder == null) continue;
                if (_tower && !_towerLanded) continue;
                // Delays count from the spawn. Tower pieces have theirs set to 0 when the tower
                // lands.
                if (_since < p.Delay) continue;

                if (p.Wall)
                {
                    WallFall(p, dt);
                    continue;
                }
                if (p.Footing)
                {
                    // A footing always takes 1.6 s whatever its depth, and the step is clamped so
                    // it never overshoots. Sinking 1.7 m moves about 1.06 m/s.
                    float step = Mathf.Min(p.SinkBy - p.Sunk, p.SinkBy / 1.6f * dt);
                    p.Holder.position += Vector3.down * step;
                    p.Sunk += step;
                    if (p.Sunk >= p.SinkBy - 1e-3f) p.Resting = true;
                    continue;
                }
                p.Started = true;

                p.Velocity += Vector3.down * 9.81f * dt;
                p.Holder.position += p.Velocity * dt;
                p.Holder.rotation = Quaternion.AngleAxis(p.SpinSpeed * dt, p.SpinAxis) * p.Holder.rotation;

                // The renderer's world bounds give the lowest point of the tumbling mesh, not just
                // the holder's centre.
                float bottom = p.Look != null ? p.Look.bounds.min.y : p.Holder.position.y;
                // A rising piece skips the ground test, so a launch from low ground is not caught
                // on the first frame.
                if (bottom > p.GroundY || p.Velocity.y > 0f) continue;
                // Lifting by the overlap puts the lowest point exactly on the ground.
                p.Holder.position += Vector3.up * (p.GroundY - bottom);

                // A piece bounces only once, and only when it lands faster than 2 m/s. A bounce
                // keeps 45 % of the sideways speed and sends 22 % of the fall speed back up.
                // Landing at -10 m/s rebounds at 2.2 m/s. Any later landing rests it.
                if (!p.Bounced && p.Velocity.y < -2f)
                {
                    p.Bounced = true;
                    p.Velocity = new Vector3(p.Velocity.x * 0.45f, -p.Velocity.y * 0.22f, p.Velocity.z * 0.45f);
                    p.SpinSpeed *= 0.4f;
                }
                else
                {
                    p.Resting = true;
                }
            }

            // After the fall, the whole pile sinks into the ground and is removed.
            float sink = 25f;
            // After 25 s the pile sinks at a third of its height per second. Over the following 3
            // s it goes down by about its full height, then it is destroyed.
            if (_since > sink)
            {
                base.transform.position += Vector3.down * (_height / 3f) * dt;
                if (_since > sink + 3f)
                {
                    // The wreck leaves the static list before it is destroyed, so ResetStatics
                    // never meets it.
                    _all.Remove(this);
                    Destroy(base.gameObject);
                }
            }
        }

        /// <summary>Lays the hinged tower down along its fall direction; the instant it lands, the
        /// pieces near the foot stay where they lie and the rest fly off on their own, with dust
        /// where the top hit the ground.</summary>
        private void TowerFall()
        {
            float raw = Mathf.Clamp01(_since / TowerFallSeconds);
            // Squaring the fraction makes the lean start slowly and speed up. The tower stops at
            // 84°, so it never lies quite flat.
            _pivot.rotation = Quaternion.AngleAxis(raw * raw * 84f, _fallAxis); // leans, then goes
            if (raw < 1f)
                return;
            _towerLanded = true;

            float keepY = _baseY + _height * TowerShatterBelow; // pieces nearer the foot stay put
            // A fresh rng from the stored seed gives the same throws for the same id.
            var rng = new System.Random(_seed);
            // The dust lands 0.7 of the height out along the fall.
            var landedAt = _pivot.position + _fallDir * (_height * 0.7f);
            foreach (var m in _pieces)
            {
                // This is the piece's distance from the foot along the fall direction. Once the
                // tower lies down, that is roughly how far up the tower it stood.
                float dist = Vector3.Dot(m.Holder.position - _pivot.position, _fallDir);
                // the part near the foot stays where it lies
                if (dist + _baseY < keepY) { m.Resting = true; continue; }

                m.Delay = 0f;
                m.Velocity = _fallDir * (2f + 3f * (float)rng.NextDouble())
                             + Vector3.up * (1f + 2f * (float)rng.NextDouble());
                // The ground height is sampled again because the piece has moved with the tower.
                m.GroundY = GameMap.OnGround(m.Holder.position).y;
            }
            ImpactFx.Dust(landedAt, Mathf.Clamp(_height * 0.5f, 2f, 6f));
            Sfx.PlayAt(Sfx.Boom, landedAt, 0.7f, 0.1f);
        }

        private void WallFall(Piece p, float dt)
        {
            // Resting is set one call after the turn ends, so the landing dust below fires exactly
            // once.
            if (p.WallT >= 1f)
            {
                p.Resting = true;
                return;
            }
            p.WallT = Mathf.Min(1f, p.WallT + dt / p.WallSeconds);
            float e = p.WallT * p.WallT; // accelerates as it goes over
            // The rotation is rebuilt from the rest pose each frame, so it never drifts. With
            // WallDegrees up to 92 it may tip past flat.
            p.Holder.rotation = Quaternion.AngleAxis(e * p.WallDegrees, p.HingeAxis) * p.Rest;
            if (p.WallT >= 1f && p.Look != null)
                ImpactFx.Dust(p.Look.bounds.center,
                    Mathf.Clamp(p.Look.bounds.extents.magnitude * 0.6f, 1.5f, 4f));
        }
    }
}
