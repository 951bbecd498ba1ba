/*
 * Tracks every enabled resource node in static lists, reports whether a site still holds anything,
 * and keeps each node's look in step with the amount MatchState reports for it. OnEnable and
 * OnDisable register a node by its Id and in a full list, and the site queries scan that full
 * list. Update polls the amount a few times a second. A tree switches between standing, a fall
 * animation and a stump, while a mine shows fewer parts as it empties. Burning sites are held in a
 * static timer map keyed by site transform, and while a site burns its queries report nothing
 * left.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    public class ResourceNode : MonoBehaviour
    {
        public int Id = -1;
        public NodeKind Kind;

        [Tooltip("The grove / mine anchor this node belongs to (GameMap.Forests / Quarries).")]
        public Transform Site;

        [Tooltip("Tree: stump shown once it is cut out.")]
        public GameObject Stump;
        [Tooltip("Mine: ore rocks that disappear as it empties.")]
        public GameObject[] Parts = new GameObject[0];

        static readonly List<ResourceNode> _byId = new();
        static readonly List<ResourceNode> _all = new();

        internal static void ResetStatics()
        {
            _byId.Clear();
            _all.Clear();
        }

        public static int Count => _byId.Count;

        /// <summary>
        /// Returns null for a negative or out-of-range id, and also for padded slots or slots
        /// cleared when a node was disabled.
        /// </summary>
        public static ResourceNode ById(int id) => id >= 0 && id < _byId.Count ? _byId[id] : null;

        public static IReadOnlyList<ResourceNode> All => _all;

        /// <summary>Wood left in a tree / stone or gold left in an ore node.</summary>
        public int Left => MatchState.Instance ? MatchState.Instance.NodeLeft(Id, Kind) : NodeRules.Capacity(Kind);
        public bool HasLeft => Left > 0;

        //Forests catch fire from blasts; a burning site yields nothing until its timer runs out.
        static readonly Dictionary<Transform, float> _burnUntil = new();

        internal static void ResetBurning()
        {
            _burnUntil.Clear();
        }

        public static void SetBurning(Transform site, float seconds)
        {
            // A null site is ignored, and calling again replaces the timer rather than adding to
            // it.
            if (site) _burnUntil[site] = Time.time + seconds;
        }

        public static bool IsBurning(Transform site)
        {
            return site && _burnUntil.TryGetValue(site, out float until) && Time.time < until;
        }

        /// <summary>Is there anything left worth walking to at this grove / quarry?</summary>
        public static bool SiteHasLeft(Transform site)
        {
            if (!site || IsBurning(site)) return false;
            // Records whether the site has any node at all, because a site with no nodes counts as
            // having something left.
            bool any = false;
            foreach (ResourceNode n in _all)
            {
                if (!n || n.Site != site) continue;
                any = true;
                if (n.HasLeft) return true;
            }
            return !any; //no nodes assigned = nothing depleted
        }

        /// <summary>Nearest node with something left at a site, or null when all spent.</summary>
        public static ResourceNode NextAt(Transform site, Vector3 from)
        {
            ResourceNode best = null;
            float bestDist = float.MaxValue;
            if (IsBurning(site)) return null;
            foreach (ResourceNode n in _all)
            {
                if (!n || n.Site != site || !n.HasLeft) continue;
                // Squared distance is enough to compare distances, and on a tie the first node
                // found is kept.
                float d = (n.transform.position - from).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = n; }
            }
            return best;
        }

        /// <summary>What a site still holds: its standing trees, the wood or silver left in all its nodes, and whether it is a mine.</summary>
        public static void SiteTotals(Transform site, out int trees, out int left, out NodeKind kind)
        {
            trees = 0; left = 0; kind = NodeKind.Tree;
            foreach (ResourceNode n in _all)
            {
                if (!n || n.Site != site) continue;
                // Mine becomes the kind if any node is a mine. Trees counts only standing tree
                // nodes, while left sums every node of the site.
                if (n.Kind == NodeKind.Mine) kind = NodeKind.Mine;
                else if (n.HasLeft) trees++;
                left += n.Left;
            }
        }

        void OnEnable()
        {
            while (_byId.Count <= Id) _byId.Add(null);
            // A node with a negative Id gets no slot but still joins the full list.
            if (Id >= 0) _byId[Id] = this;
            if (!_all.Contains(this)) _all.Add(this);
        }

        void OnDisable()
        {
            // The slot is cleared only if it still points at this node, so another node registered
            // under the same Id stays indexed.
            if (Id >= 0 && Id < _byId.Count && _byId[Id] == this) _byId[Id] = null;
            _all.Remove(this);
        }

        /// <summary>
        /// Holds the last applied state: 0 or 1 for a tree, or the visible part count for a mine.
        /// The value -1 forces the first poll to apply it.
        /// </summary>
        int _shown = -1;
        float _fall = -1f; //tree falling, seconds in; <0 = not falling
        Vector3 _pos; Quaternion _rot;
        Renderer[] _renderers; Collider[] _colliders;
        Vector3 _fallAxis;

        void Awake()
        {
            // Stores the placed pose, which the fall animation and Restore work from.
            _pos = transform.position;
            _rot = transform.rotation;
            _renderers = Kind == NodeKind.Tree ? GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            _colliders = Kind == NodeKind.Tree ? GetComponentsInChildren<Collider>(true) : new Collider[0];
            if (Stump) Stump.SetActive(false);
        }

        float _nextCheck;

        void Update()
        {
            if (_fall >= 0f) { AnimateFall(); return; }
            if (Time.time < _nextCheck) return;
            //Small local poll against host-owned node state; staggered so trees do not all poll together.
            _nextCheck = Time.time + 0.25f + (Id % 7) * 0.01f;

            int left = Left;
            if (Kind == NodeKind.Tree)
            {
                int stand = left > 0 ? 1 : 0;
                if (stand == _shown) return;
                // A tree already empty on the first poll shows its stump at once, with no fall.
                // Otherwise the fall axis comes from Id*137%360, so Id 3 falls about an axis
                // turned 51 degrees.
                bool first = _shown < 0;
                _shown = stand;
                if (stand == 1) { Restore(); return; }
                //Felled - it falls over.
                if (first) SetStanding(false);
                else { _fall = 0f; _fallAxis = Quaternion.Euler(0f, Id * 137 % 360, 0f) * Vector3.right; }
            }
            else
            {
                // NodeRules works out how many parts remain visible from the amount left out of
                // capacity.
                int visible = NodeRules.VisibleParts(left, NodeRules.Capacity(Kind), Parts.Length);
                if (visible == _shown) return;
                _shown = visible;
                for (int i = 0; i < Parts.Length; i++)
                    if (Parts[i]) Parts[i].SetActive(i < visible);
            }
        }

        void AnimateFall()
        {
            _fall += Time.deltaTime;
            // At 0.6s t is 0.5, so the tilt is 0.25*86, or 21.5 degrees. The tilt reaches 86
            // degrees at 1.2s. The trunk then sinks from 1.6s to 2.6s, down to 2.5 units, and it
            // is hidden at 2.7s.
            float t = Mathf.Clamp01(_fall / 1.2f);
            float sink = Mathf.Clamp01((_fall - 1.6f) / 1.0f);
            transform.SetPositionAndRotation(_pos - Vector3.up * sink * 2.5f,
                Quaternion.AngleAxis(t * t * 86f, _fallAxis) * _rot);
            if (_fall >= 0.1f) foreach (var c in _colliders) if (c) c.enabled = false;
            if (Stump && _fall >= 0.1f) Stump.SetActive(true);
            if (_fall >= 2.7f) { _fall = -1f; SetStanding(false); }
        }

        void Restore()
        {
            // Cancels a fall in progress, so a refilled tree snaps back upright.
            _fall = -1f;
            transform.SetPositionAndRotation(_pos, _rot);
            SetStanding(true);
        }

        void SetStanding(bool standing)
        {
            // Mine nodes have empty renderer and collider arrays, so for them only the Stump is
            // toggled.
            foreach (var r in _renderers) if (r) r.enabled = standing;
            foreach (var c in _colliders) if (c) c.enabled = standing;
            if (Stump) Stump.SetActive(!standing);
        }
    }
}
