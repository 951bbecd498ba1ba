/*
 * Keeps a static list of enabled fortress cores, each with its sibling Unit cached in Awake, so a
 * core can be looked up by faction or tested on a unit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DRAVOLIN
{
    // Marks a faction's fortress core; it is found by faction and component, never by name.
    [RequireComponent(typeof(Unit))]
    public sealed class FortCore : MonoBehaviour
    {
        public static readonly List<FortCore> All = new List<FortCore>();
        internal static void ResetStatics() { All.Clear(); }
        public Unit Unit { get; private set; }

        // The faction's own core.
        public static FortCore ForTeam(DRAVOLIN.Core.Team team)
        {
            // Scans in order and returns the first core whose Unit's team matches, or null if none
            // does.
            for (int i = 0; i < All.Count; i++)
            {
                var c = All[i];
                if (c != null && c.Unit != null && c.Unit.Team == team) return c;
            }
            return null;
        }
        public static bool Is(Unit u) => u != null && u.GetComponent<FortCore>() != null;

        private void Awake() => Unit = GetComponent<Unit>();
        /// <summary>
        /// The Contains check keeps one entry per core when it is re-enabled.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() => All.Remove(this);
    }
}
