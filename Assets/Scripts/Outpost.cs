using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>A point held by a team. Standing outposts count for their team
    /// and can serve as respawn points.</summary>
    [RequireComponent(typeof(Unit))]
    public class Outpost : MonoBehaviour
    {
        /// <summary>
        /// Every enabled outpost on this peer. OnEnable and OnDisable keep it current, and Contains
        /// stops a second entry.
        /// </summary>
        public static readonly List<Outpost> All = new();

        Unit _unit;
        /// <summary>
        /// Reads Team.None, and Standing reads false, until Awake has cached the Unit.
        /// </summary>
        public Team Team => _unit != null ? _unit.Team : Team.None;
        public bool Standing => _unit != null && _unit.Alive;

        void Awake() => _unit = GetComponent<Unit>();

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        public static int CountFor(Team team)
        {
            var n = 0;
            foreach (var o in All)
                if (o != null && o.Standing && o.Team == team) n++;
            return n;
        }

        /// The team's standing outpost closest to the enemy throne that has no hostile
        /// near enough to forbid respawning there.
        public static Outpost UsableFor(Team team)
        {
            var map = GameMap.Instance;
            // With no map or no enemy throne, outposts are scored against the world origin
            // instead.
            var enemyThrone = map != null && map.Throne(team.Enemy()) != null
                ? map.Throne(team.Enemy()).position : Vector3.zero;
            Outpost best = null;
            var bestScore = float.MaxValue;
            foreach (var o in All)
            {
                if (o == null || !o.Standing || o.Team != team) continue;
                var hostile = Unit.FindNearestHostile(o.transform.position, team, 15f, false);
                var hostileDist = hostile != null
                    ? Vector3.Distance(hostile.transform.position, o.transform.position) : float.MaxValue;
                if (!OutpostRules.CanRespawnAt(true, hostileDist)) continue;
                // Squared distance ranks the same as distance without a square root. On a tie the
                // earlier outpost in All is kept.
                var score = (o.transform.position - enemyThrone).sqrMagnitude;
                if (score < bestScore) { bestScore = score; best = o; }
            }
            return best;
        }

        public Vector3 RespawnPoint()
        {
            // a little in front of the outpost, projected onto the NavMesh
            var offset = Random.insideUnitCircle * 2.5f;
            // Before projection the point is 4 ahead plus up to 2.5 aside, so 1.5 to 6.5 units
            // from the centre.
            return GameMap.OnNav(transform.position + transform.forward * 4f
                                 + new Vector3(offset.x, 0f, offset.y), 6f);
        }
    }
}
