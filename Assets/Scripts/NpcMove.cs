using UnityEngine;

namespace DRAVOLIN
{
    /// Straight-line steering without a NavMeshAgent: step toward a point, face the direction of
    /// travel.
    public static class NpcMove
    {
        /// Advance `t` toward `target`; true once within `stopDistance` on XZ.
        public static bool Step(Transform t, Vector3 target, float speed, float stopDistance)
        {
            Vector3 pos = t.position;
            // Flatten the offset so distance and facing are measured on XZ only; height
            // differences never block arrival.
            Vector3 to = target - pos; to.y = 0f;
            float d = to.magnitude;
            if (d <= stopDistance) return true;
            // Reached only when d exceeds stopDistance, so with a non-negative stopDistance this
            // never divides by zero.
            Vector3 step = to / d;
            // Cap the step at the stop ring so it never overshoots: d=5, stop=1, speed=3, dt=0.02
            // gives 0.06.
            float move = Mathf.Min(d - stopDistance, speed * Time.deltaTime);
            pos += step * move; pos.y = 0f;
            t.position = pos;
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(step), 10f * Time.deltaTime);
            // The 0.01 slack absorbs float error so the arriving frame already reports true.
            return d - move <= stopDistance + 0.01f;
        }

        /// Turn to face `target` without moving — so a stationary fighter still tracks its target.
        public static void Face(Transform t, Vector3 target)
        {
            Vector3 to = target - t.position; to.y = 0f;
            // Skip a near-zero offset; there is no direction to look along.
            if (to.sqrMagnitude > 0.001f) t.rotation = Quaternion.LookRotation(to);
        }
    }
}
