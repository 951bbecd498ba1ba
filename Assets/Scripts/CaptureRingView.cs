using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// A ring on the ground around every place that can change hands: the map's
    /// capture points, the farm, the territory points and the town districts. The
    /// ring takes the owner's colour and blinks while the zone is contested; an arc
    /// from the top grows with capture progress in the capturing side's colour
    /// (Unit.TeamColor). This is pure presentation: the server does the capturing
    /// and these rings only draw what it has decided.
    /// </summary>
    public class CaptureRingView : MonoBehaviour
    {
        /// <summary>
        /// Only one view exists at a time. Create checks this field and returns if it is already
        /// set.
        /// </summary>
        private static CaptureRingView _instance;

        private const int Segments = 72;
        private const float BaseWidth = 0.75f;
        private const float ArcWidth = 1.1f;
        /// <summary>Just off the ground, so it never z-fights the tile under it.</summary>
        private const float Lift = 0.22f;
        /// <summary>A contested zone does not know which colour to be.</summary>
        private static readonly Color Contested = new Color(1f, 0.85f, 0.3f);

        private Transform _root;
        private bool _shown;

        /// <summary>
        /// A ring is two shapes: the boundary, and an arc from the top growing with
        /// capture.
        /// </summary>
        private sealed class Ring
        {
            public LineRenderer Base, Arc;
            public MaterialPropertyBlock Mpb;
            public Vector3[] Points;
            public Vector3 Pos;
            public float Radius;
        }

        /// <summary>One capturable place, whatever it is.</summary>
        private struct Zone
        {
            public Vector3 Pos;
            public float Radius;
            public Team Owner;
            public float Progress;
            public bool Contested;
        }

        private readonly List<Zone> _zones = new List<Zone>();
        private readonly List<Ring> _rings = new List<Ring>();

        internal static void ResetStatics()
        {
            // Clearing the instance lets Create build a fresh one on the next load.
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod]
        private static void Create()
        {
            // The player device world, not a headless server – and not a second copy
            // if one already exists.
            if (_instance != null || Application.isBatchMode) return;
            var go = new GameObject("CaptureRings");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CaptureRingView>();
        }

        /// <summary>The rings are for the commander at the table, nothing else.</summary>
        private static bool AtDesk()
        {
            var local = PlayerAvatar.Local;
            if (local == null || local.Role != Role.Marshal || MatchState.Instance == null)
                return false;
            var kingCommand = local.GetComponent<KingCommand>();
            return kingCommand != null && !kingCommand.Descended;
        }

        private void LateUpdate()
        {
            if (!AtDesk())
            {
                // The rings are switched off once on leaving the desk, not on every frame after
                // that.
                if (_shown)
                {
                    foreach (var r in _rings)
                    {
                        r.Base.enabled = false;
                        r.Arc.enabled = false;
                    }
                    _shown = false;
                }
                return;
            }
            _shown = true;

            Collect(MatchState.Instance);
            while (_rings.Count < _zones.Count) _rings.Add(NewRing());

            // A contested zone blinks.
            bool lit = Mathf.Repeat(Time.time, 0.8f) < 0.4f;

            for (int i = 0; i < _rings.Count; i++)
            {
                var ring = _rings[i];
                if (i >= _zones.Count)
                {
                    ring.Base.enabled = ring.Arc.enabled = false;
                    continue;
                }
                var z = _zones[i];

                // A ring is reshaped only when its zone moves or resizes, because Shape allocates
                // and samples the ground 72 times. If the zone list changes order, this also
                // triggers, since the ring at that index now sees a different position.
                if (ring.Points == null || ring.Pos != z.Pos || ring.Radius != z.Radius)
                    Shape(ring, z.Pos, z.Radius);

                var c = z.Contested && lit ? Contested : LodeView.OwnerColor(z.Owner);
                Paint(ring.Base, ring.Mpb, new Color(c.r, c.g, c.b, 0.9f));
                ring.Base.enabled = true;

                // Progress is signed: + is Red taking it, – is Blue, and it keeps its
                // last reading once the zone is won. The arc only shows while somebody
                // is actually taking it – a won zone holding at full is not drawn.
                float progress = z.Progress;
                // NaN counts as no reading, and anything within 0.02 of zero is not drawn.
                bool active = !float.IsNaN(progress) && Mathf.Abs(progress) > 0.02f;
                // At exactly zero this reads Blue, but such a zone is already inactive.
                Team side = progress > 0 ? Team.Red : Team.Blue;
                if (active && Mathf.Abs(progress) >= 0.999f && z.Owner == side) active = false;

                ring.Arc.enabled = active;
                if (!active) continue;

                // From the top, clockwise, along the ring's own points.
                int vertices = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(progress) * Segments) + 1, 2, Segments + 1);
                ring.Arc.positionCount = vertices;
                for (int v = 0; v < vertices; v++)
                    ring.Arc.SetPosition(v, ring.Points[v % Segments] + Vector3.up * 0.05f);
                Paint(ring.Arc, ring.Mpb, Unit.TeamColor(side));
            }
        }

        /// <summary>Every capturable place on the map.</summary>
        private void Collect(MatchState ms)
        {
            // The zone list is rebuilt every frame. Ring i draws zone i, so this order decides
            // which ring serves which zone.
            _zones.Clear();
            var map = GameMap.Instance;
            if (map != null)
            {
                Add(map.ContestedLode, CapturePointId.Lode, ms);
                Add(map.Ranch, CapturePointId.Ranch, ms);
                Add(map.Station, CapturePointId.Station, ms);
            }
            var farm = FarmPoint.Instance;
            if (farm != null)
                _zones.Add(new Zone { Pos = farm.transform.position, Radius = 12f,
                                      Owner = farm.Owner, Progress = farm.Progress, Contested = farm.Contested });
            foreach (var road in TerritoryPoint.All)
            {
                if (road == null) continue;
                _zones.Add(new Zone { Pos = road.transform.position, Radius = 13f,
                                      Owner = road.Owner, Progress = road.Progress, Contested = road.Contested });
            }
            foreach (var district in TownDistrict.All)
            {
                if (district == null) continue;
                _zones.Add(new Zone
                {
                    Pos = district.transform.position,
                    // A district is smaller than a yard, so its ring is smaller too
                    // or two neighbours' circles run into each other.
                    Radius = 5f,
                    Owner = ms.DistrictOwner(district.Id),
                    Progress = ms.DistrictProgress(district.Id),
                    Contested = ms.DistrictContested(district.Id),
                });
            }
        }

        private void Add(Transform at, CapturePointId id, MatchState ms)
        {
            if (at == null) return;
            _zones.Add(new Zone { Pos = at.position, Radius = 13f,
                                  Owner = ms.PointOwner(id), Progress = ms.PointProgress(id),
                                  Contested = ms.PointContested(id) });
        }

        private Ring NewRing()
        {
            // The line objects hang under this object, which survives scene loads, so the rings
            // survive them too.
            if (_root == null) _root = transform;
            return new Ring
            {
                // One property block per ring, shared by the boundary and the arc,
                // so each ring is painted in its own colours.
                Mpb = new MaterialPropertyBlock(),
                Base = Line("CaptureRing", BaseWidth, loop: true),
                Arc = Line("CaptureBar", ArcWidth, loop: false),
            };
        }

        private LineRenderer Line(string name, float width, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            var line = go.AddComponent<LineRenderer>();
            // The line uses world space because Shape writes world-coordinate points.
            line.useWorldSpace = true;
            line.loop = loop;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 1;
            line.sharedMaterial = Looks.Glow;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Each line starts hidden. LateUpdate enables it when there is a zone to draw.
            line.enabled = false;
            return line;
        }

        /// <summary>The boundary: started from the top, clockwise.</summary>
        private static void Shape(Ring ring, Vector3 pos, float radius)
        {
            ring.Pos = pos;
            ring.Radius = radius;
            ring.Points = new Vector3[Segments];
            for (int i = 0; i < Segments; i++)
            {
                // The angle starts at a quarter turn and decreases. Point 0 sits at +z from the
                // centre and point 18 at +x, which is clockwise seen from above.
                float angle = Mathf.PI / 2f - i * Mathf.PI * 2f / Segments;
                float x = pos.x + Mathf.Cos(angle) * radius;
                float z = pos.z + Mathf.Sin(angle) * radius;
                // On the surface, not at the village's own height.
                ring.Points[i] = new Vector3(x, GameMap.GroundY(x, z) + Lift, z);
            }
            ring.Base.positionCount = Segments;
            ring.Base.SetPositions(ring.Points);
        }

        private static void Paint(LineRenderer lr, MaterialPropertyBlock mpb, Color c)
        {
            // Both the vertex colours and _BaseColor are set, so the colour shows whichever of the
            // two the material reads.
            lr.startColor = lr.endColor = c;
            mpb.SetColor("_BaseColor", c);
            lr.SetPropertyBlock(mpb);
        }
    }
}
