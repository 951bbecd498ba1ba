/*
 * Finds the building children under the listed groups of the "Map" object, caches a bounding box
 * and a health pool for each, and lets the server subtract blast damage, marking a building fallen
 * in MatchState once its health reaches zero. Each frame, Update compares MatchState's RuinsKey
 * with the last key it applied. When the key changes, it hides fallen buildings and re-enables the
 * ones it hid that are no longer fallen. All state is static and shared. Collect runs lazily from
 * every entry point and rescans once the first cached transform is destroyed.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>The server tracks the building damage; every client sees the same ruin.
    /// A fallen building is deactivated with its whole hierarchy and brought back when the ruin clears.
    /// Ruins arrive after boot, so the first frame's state is taken as a silent baseline, not re-announced.</summary>
    public class TownRuins : MonoBehaviour
    {
        /// <summary>
        /// These are parallel lists indexed by building, and index i is the same index given to
        /// RuinFallen and ServerSetRuin, so order must agree everywhere.
        /// </summary>
        private static readonly List<Transform> _houses = new List<Transform>();
        private static readonly List<Bounds> _bounds = new List<Bounds>();
        private static readonly List<int> _health = new List<int>();
        private static readonly List<bool> _hiddenByUs = new List<bool>();
        private static bool _collected;
        private static bool _baseline;
        private static ulong _seenKey;

        /// <summary>
        /// Clears every cache and flag, so the next Collect rescans and the next Update is treated
        /// again as a silent baseline.
        /// </summary>
        internal static void ResetStatics()
        {
            _houses.Clear(); _bounds.Clear(); _health.Clear(); _hiddenByUs.Clear();
            _collected = _baseline = false; _seenKey = 0;
        }

        [RuntimeInitializeOnLoadMethod]
        private static void Boot()
        {
            // Boot only creates a host when no TownRuins is already in the scene.
            if (FindAnyObjectByType<TownRuins>() != null) return;
            var host = new GameObject("TownRuins");
            DontDestroyOnLoad(host);
            host.AddComponent<TownRuins>();
        }

        public static int Count { get { Collect(); return _houses.Count; } }

        private static bool IsHouse(string n)
            => n.StartsWith("SM_Bld_") && !n.Contains("Sign") && !n.Contains("Well") && !n.Contains("TowerClock");

        private static void Collect()
        {
            // The Map can be destroyed and rebuilt; once the cached transforms are gone, collect again.
            if (_collected && (_houses.Count == 0 || _houses[0] != null)) return;
            _houses.Clear(); _bounds.Clear(); _health.Clear(); _hiddenByUs.Clear();
            foreach (var t in FindObjectsByType<Transform>())
            {
                if (t.parent == null || t.parent.name != "Map") continue;
                // Only direct children of "Map" whose names appear in TownRuinRules.Groups are
                // scanned, and only their direct children are tested with IsHouse.
                if (System.Array.IndexOf(Core.TownRuinRules.Groups, t.name) < 0) continue;
                foreach (Transform c in t)
                    if (IsHouse(c.name)) _houses.Add(c);
            }
            // With nothing found, _collected stays false, so every later call searches again.
            if (_houses.Count == 0) { _collected = false; return; }
            _collected = true;
            // Sorting by x rounded to tenths, then by z, makes the index order depend on position
            // rather than search order. For example, x 3.04 and 3.01 both round to 30, so z
            // decides.
            _houses.Sort((a, b) => Mathf.RoundToInt(a.position.x * 10f).CompareTo(Mathf.RoundToInt(b.position.x * 10f))
                                   != 0
                ? Mathf.RoundToInt(a.position.x * 10f).CompareTo(Mathf.RoundToInt(b.position.x * 10f))
                : Mathf.RoundToInt(a.position.z * 10f).CompareTo(Mathf.RoundToInt(b.position.z * 10f)));
            // Buildings past the first 192 in sorted order are never tracked.
            if (_houses.Count > 192) _houses.RemoveRange(192, _houses.Count - 192);
            foreach (var h in _houses)
            {
                var rs = h.GetComponentsInChildren<MeshRenderer>();
                // A building with no MeshRenderer keeps a zero-size box at its pivot, so its
                // health comes from an area of 0.
                Bounds b = new Bounds(h.position, Vector3.zero);
                bool first = false;
                foreach (var r in rs) { if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds); }
                _bounds.Add(b);
                _health.Add(Core.TownRuinRules.HealthFor(b.size.x * b.size.z));
                _hiddenByUs.Add(false);
            }
        }

        /// <summary>Spend damage on every standing building the blast reaches. Server only.</summary>
        public static void ServerBlast(Vector3 at, float radius, int damage)
        {
            var ms = MatchState.Instance; if (ms == null || damage <= 0) return;
            Collect();
            for (int i = 0; i < _houses.Count; i++)
            {
                if (ms.RuinFallen(i) || _houses[i] == null) continue;
                var b = _bounds[i];
                // Distance to the box, not the centre: a hit lands on the wall, and the near edge counts.
                float dx = Mathf.Max(0f, Mathf.Abs(at.x - b.center.x) - b.extents.x);
                float dz = Mathf.Max(0f, Mathf.Abs(at.z - b.center.z) - b.extents.z);
                int dmg = Core.TownRuinRules.BlastDamage(damage, Mathf.Sqrt(dx * dx + dz * dz), radius);
                if (dmg <= 0) continue;
                _health[i] -= dmg;
                if (_health[i] <= 0)
                {
                    ms.ServerSetRuin(i);
                    Debug.Log("[DRAVOLIN] Town building " + _houses[i].name + " #" + i + " came down.");
                }
            }
        }

        /// <summary>
        /// An index outside the cached range yields 0 here and Vector3.zero from CentreOf.
        /// </summary>
        public static int HealthOf(int i) { Collect(); return i >= 0 && i < _health.Count ? _health[i] : 0; }
        public static Vector3 CentreOf(int i) { Collect(); return i >= 0 && i < _bounds.Count ? _bounds[i].center : Vector3.zero; }

        private void Update()
        {
            var ms = MatchState.Instance; if (ms == null) return;
            Collect();
            if (_houses.Count == 0) return;
            ulong key = ms.RuinsKey;
            if (_baseline && key == _seenKey) return;
            for (int i = 0; i < _houses.Count; i++)
            {
                var h = _houses[i]; if (h == null) continue;
                bool down = ms.RuinFallen(i);
                // Only a building that is still active gets hidden and flagged, so one disabled by
                // something else is never re-enabled here.
                if (down && h.gameObject.activeSelf)
                {
                    // A late baseline is not a live event: no dust for buildings that were already down.
                    if (_baseline) BuildingWreck.SpawnFrom(h, 50000 + i);
                    h.gameObject.SetActive(false); _hiddenByUs[i] = true;
                }
                else if (!down && _hiddenByUs[i])
                {
                    h.gameObject.SetActive(true); _hiddenByUs[i] = false;
                    // A cleared ruin starts again with full health from its cached footprint.
                    _health[i] = Core.TownRuinRules.HealthFor(_bounds[i].size.x * _bounds[i].size.z);
                }
            }
            // Once the first pass is done, later key changes count as live events and spawn wreck
            // effects.
            _seenKey = key; _baseline = true;
        }
    }
}
