using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>Team-owned structure registered while enabled.  Used for counting and finding a
    /// team's standing buildings and for the area they claim.</summary>
    [RequireComponent(typeof(Unit))]
    public class Structure : MonoBehaviour
    {
        private static readonly List<Structure> _all = new List<Structure>();

        public BuildingType Type;

        private Unit _unit;
        private Construction _site;
        private bool _siteLooked;

        /// <summary>Drops the static list at startup so no building of an earlier scene stays in it.</summary>
        internal static void ResetStatics() { _all.Clear(); }

        public static IReadOnlyList<Structure> All => _all;

        public Unit Unit
        {
            get
            {
                // The lookup is cached, but it runs again while no Unit has been found.
                if (_unit == null) _unit = GetComponent<Unit>();
                return _unit;
            }
        }

        public Team Team => Unit.Team;

        public bool Standing
        {
            get
            {
                if (Unit == null || !Unit.Alive) return false;
                if (!_siteLooked)
                {
                    // The construction site is looked up once; a building without one counts as finished.
                    _siteLooked = true;
                    _site = GetComponent<Construction>();
                }
                return _site == null || _site.Finished;
            }
        }

        private void OnEnable()
        {
            // The check keeps each structure in the list at most once when it is enabled again.
            if (!_all.Contains(this)) _all.Add(this);
            GroundCover.ClearUnder(gameObject);   // grass / bushes / scrub don't grow through our builds
            // Damage visuals for building types that show them, unless running headless.
            if (!UnityEngine.Application.isBatchMode && DamageLookRules.Shows(Type) &&
                GetComponent<BuildingDamageFx>() == null)
                gameObject.AddComponent<BuildingDamageFx>();
        }

        private void OnDisable() => _all.Remove(this);

        public static int Count(Team team, BuildingType type)
        {
            int n = 0;
            foreach (Structure s in _all)
                if (s != null && s.Standing && s.Team == team && s.Type == type) n++;
            return n;
        }
        public static Structure Nearest(Team team, BuildingType type, Vector3 from)
        {
            Structure best = null; float bd = float.MaxValue;
            foreach (Structure s in _all)
                if (s != null && s.Standing && s.Team == team && s.Type == type)
                {
                    // Squared distance ranks the same as true distance without a square root. The
                    // strict less-than keeps the first of equally near buildings, and the result
                    // is null when none matches.
                    float d = (s.transform.position - from).sqrMagnitude;
                    if (d < bd) { bd = d; best = s; }
                }
            return best;
        }

        /// <summary>Everything that extends this team's area: the home core, standing buildings that
        /// give area, and whatever the match adds for claims.</summary>
        public static List<InfluenceSource> InfluenceOf(Team team, Vector3 core, DRAVOLIN.Core.Era era)
        {
            // The core always comes first, so the list is never empty.
            var list = new List<InfluenceSource> { Influence.FromCore(core.x, core.z, era) };
            foreach (Structure s in _all)
                if (s != null && s.Standing && s.Team == team && Influence.GivesArea(s.Type))
                    list.Add(Influence.FromBuilding(s.transform.position.x, s.transform.position.z, s.Type));
            // The match state appends its claims to this same list. Without a match state, only
            // the core and buildings count.
            if (MatchState.Instance != null) MatchState.Instance.AddClaimInfluence(team, list);
            return list;
        }
    }
}
