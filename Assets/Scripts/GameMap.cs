using DRAVOLIN.Core;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>
    /// One-per-scene placement data the server uses when spawning buildings, NPCs and resource nodes.
    /// </summary>
    public class GameMap : MonoBehaviour
    {
        public Transform RedSpawn;     // kings and the kingsmen ring
        public Transform BlueSpawn;
        public Transform RedThrone;
        public Transform BlueThrone;
        public Transform RedStockpile; // workers + stall deposits
        public Transform BlueStockpile;
        public Transform BanditCamp;   // bandits spawn here
        public Transform RedGate;       // where that team's marching goldbacks muster, on the throne road
        public Transform BlueGate;
        public Transform RedSeat;       // a point behind the throne: the camera's chair, where the king is facing
        public Transform BlueSeat;
        [Tooltip("The contested silver lode in the old town: whoever holds it earns silver and dollars.")]
        public Transform ContestedLode;
        public Transform Ranch;
        public Transform Station;
        public Transform[] Forests = new Transform[0];
        public Transform[] Quarries = new Transform[0];
        [Tooltip("Kings may only build within this radius of their throne.")]
        public float BuildRadius = 45f;
        [Tooltip("Baked at startup on every machine: NPCs (server) and bots (client) path with it.")]
        public NavMeshSurface Navigation;

        /// <summary>
        /// Set in Awake, so with two maps in a scene the last one to wake wins.
        /// </summary>
        public static GameMap Instance { get; private set; }

        /// <summary>Statics outlive scene reloads; cleared from the bootstrap.</summary>
        internal static void ResetStatics() { Instance = null; }

        void Awake()
        {
            Instance = this;
            // bake only when the surface carries no baked data yet
            if (Navigation != null && Navigation.navMeshData == null)
            {
                float t0 = Time.realtimeSinceStartup;
                Navigation.BuildNavMesh();
                Debug.Log($"[DRAVOLIN] NavMesh baked in {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms.");
            }
        }

        /// <summary>Height of the ground under (x, z): the nearest hit from above among colliders marked as ground; 0 if there is none.</summary>
        public static float GroundY(float x, float z)
        {
            // A 600 m ray from y = 300 finds ground between +300 and -300. RaycastAll returns hits
            // unsorted, so the nearest is picked by distance below.
            RaycastHit[] all = Physics.RaycastAll(new Vector3(x, 300f, z), Vector3.down, 600f);
            float best = float.MaxValue;
            // Stays 0 when no marked ground is hit, so a point off the field reads as height 0.
            float bestY = 0f;
            foreach (RaycastHit h in all)
            {
                if (h.collider.GetComponent<GroundMarker>() == null) continue; // only marked ground counts
                if (h.distance >= best) continue;
                best = h.distance;
                bestY = h.point.y;
            }
            return bestY;
        }

        /// <summary>Lift a point on the field to its ground.</summary>
        public static Vector3 OnGround(Vector3 p) { return new Vector3(p.x, GroundY(p.x, p.z), p.z); }

        /// <summary>Snap a point to the nearest NavMesh position within maxDistance.</summary>
        public static Vector3 OnNav(Vector3 p, float maxDistance = 6f)
        {
            if (!NavMesh.SamplePosition(p, out NavMeshHit near, maxDistance, NavMesh.AllAreas)) return p; // no mesh near (pre-bake): leave as laid
            return near.position;
        }

        /// <summary>
        /// Any team but Blue, None included, gets the Red points.
        /// </summary>
        public Transform Spawn(Team t) { return t == Team.Blue ? BlueSpawn : RedSpawn; }
        public Transform Throne(Team t) { return t == Team.Blue ? BlueThrone : RedThrone; }
        public Transform Stockpile(Team t) { return t == Team.Blue ? BlueStockpile : RedStockpile; }
        public Transform Gate(Team t) { return t == Team.Blue ? BlueGate : RedGate; }
        public Transform Seat(Team t) { return t == Team.Blue ? BlueSeat : RedSeat; }

        /// <summary>Which point band a position belongs to: measured from the NEAREST throne.</summary>
        public PointBand BandOf(Vector3 at)
        {
            float nearest = float.MaxValue;
            foreach (Transform t in new[] { RedThrone, BlueThrone })
            {
                if (t == null) continue;
                // Height is dropped: the band depends only on the horizontal distance.
                Vector3 d = (t.position - at); d.y = 0f;
                nearest = Mathf.Min(nearest, d.magnitude);
            }
            // With neither throne set there is no distance to measure, so the point counts as
            // Middle.
            return nearest < float.MaxValue ? TerritoryRules.BandAt(nearest) : PointBand.Middle;
        }

        /// <summary>
        /// Default rally point in front of a throne. The front is measured as OPPOSITE the camera's seat
        /// (or the throne's own forward without a seat).
        /// </summary>
        public Vector3 DeskFront(Team t)
        {
            Transform throne = Throne(t), seat = Seat(t);
            Vector3 front = seat != null ? throne.position - seat.position : throne.forward;
            front.y = 0f;
            if (front.sqrMagnitude < 0.01f) front = throne.forward; // a seat ON the throne would vanish in the normalise
            // RallyRules' geometry places the point
            RallyRules.DefaultPoint(throne.position.x, throne.position.z, front.x, front.z, out float px, out float pz);
            // The rule gives only x and z; the point is lifted to the ground first, then snapped
            // to the NavMesh within 6 m.
            return OnNav(OnGround(new Vector3(px, 0f, pz)));
        }

        /// <summary>
        /// Where NPCs come out of a building: just clear of its footprint, towards the target.
        /// </summary>
        public static Vector3 ExitOf(Component building, Vector3 target)
        {
            Vector3 pos = building.transform.position;
            // sized from the building's own solid colliders, at least 3 m
            float footprint = 3f;
            // Inactive children are skipped. Bounds are world-space boxes, so a building turned
            // 45° reports larger extents than when square.
            foreach (Collider c in building.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) continue;
                Vector3 e = c.bounds.extents;
                // The largest horizontal half-size counts: extents of 5 × 2 give a footprint of 5.
                footprint = Mathf.Max(footprint, Mathf.Max(e.x, e.z));
            }
            // the rule sits in Core so rally points share it; the front is the building's CURRENT facing
            Vector3 f = building.transform.forward;
            RallyRules.ExitPoint(pos.x, pos.z, footprint, target.x, target.z, f.x, f.z, out float ex, out float ez);
            // Keeps the building's own height and snaps from a wider 8 m, because an exit can land
            // further from the mesh than a rally point.
            return OnNav(new Vector3(ex, pos.y, ez), 8f);
        }

        public Transform NearestForest(Vector3 from) { return Nearest(Forests, from); }
        public Transform NearestQuarry(Vector3 from) { return Nearest(Quarries, from); }

        static Transform Nearest(Transform[] points, Vector3 from)
        {
            Transform best = null;
            float bestDist = float.MaxValue;
            foreach (Transform p in points)
            {
                if (p == null) continue;
                if (!ResourceNode.SiteHasLeft(p)) continue; // a cleared site stays cleared
                // Squared distance orders the sites the same as true distance. It includes height,
                // unlike BandOf.
                float d = (p.position - from).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            // Null when the array is empty or every site is cleared or unset; callers must handle
            // no site.
            return best;
        }

        /// <summary>Scatter building/mining targets inside a site (random spread)</summary>
        public static Vector3 Spread(Transform t, float radius)
        {
            // The spread stays level at the site's own height; nothing lifts it to the ground or
            // the NavMesh.
            Vector2 r = Random.insideUnitCircle * radius;
            return t.position + new Vector3(r.x, 0f, r.y);
        }
    }
}
