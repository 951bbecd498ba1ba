using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    public sealed class NavSteer
    {
        public const float RepathSeconds = 0.5f;
        public const float CornerReach = 1f;

        /// <summary>
        /// At most 32 corners are kept; a longer path is cut to what fits.
        /// </summary>
        readonly Vector3[] _corners = new Vector3[32];
        NavMeshPath _path;
        int _count;
        int _index;
        float _repathAt;
        Vector3 _goal = new Vector3(float.NaN, 0, 0);

        // Path-aware steering direction: head to the first corner we haven't reached,
        // not the goal itself.
        public Vector3 Direction(Vector3 pos, Vector3 goal)
        {
            if (_path == null) _path = new NavMeshPath();
            // A NaN goal means no path yet and forces a repath. A goal that moved over 2 units
            // (squared 4) repaths before the 0.5 s timer.
            if (Time.time >= _repathAt || float.IsNaN(_goal.x) || (goal - _goal).sqrMagnitude > 4f)
            {
                _repathAt = Time.time + RepathSeconds;
                _goal = goal;
                _count = 0;
                _index = 0;
                // Both endpoints are projected onto the NavMesh first, so a goal placed
                // off the walkable area still gets a path.
                if (NavMesh.CalculatePath(
                        GameMap.OnNav(pos, 6f), GameMap.OnNav(goal, 6f), NavMesh.AllAreas, _path))
                {
                    _count = _path.GetCornersNonAlloc(_corners);
                    // Corner 0 is the start point, so steering begins at corner 1.
                    _index = _count > 1 ? 1 : 0;
                }
            }
            while (_index < _count - 1 && Flat(_corners[_index] - pos) < CornerReach) _index++;
            // Aim at the current corner; once the last corner is reached, head for the goal itself.
            var aim = _count > 0 ? _corners[_index] : goal;
            if (_count > 0 && _index == _count - 1 && Flat(aim - pos) < CornerReach)
                aim = goal;
            var direction = aim - pos;
            // Not normalized: the length is the flat distance to the aim.
            direction.y = 0;
            return direction;
        }

        public void Clear()
        {
            _count = 0;
            _repathAt = 0;
            _goal = new Vector3(float.NaN, 0, 0);
        }

        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
    }
}
