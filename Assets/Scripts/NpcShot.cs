using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>
    /// How an NPC shooter misses: the miss chance for a shot, where a missed shot is aimed,
    /// where its bolt actually ends up, and the whizz, tracer and impact puff that go with it.
    /// </summary>
    public static class NpcShot
    {
        /// <summary>Surface byte meaning "nothing to puff": the missed bolt struck nothing.</summary>
        public const byte NoPuff = 255;
        /// <summary>How far past the target a miss extends its ray, so a bolt off the target still flies rather than ending short.</summary>
        public const float MissFlight = 22f;
        /// <summary>Hits closer than this to the shooter's muzzle are ignored by the miss ray.</summary>
        public const float MuzzleClearance = 2.5f;
        /// <summary>Bolt flight speed (m/s) for the tracer. One constant, in one place, so a miss's impact is timed at THIS speed.</summary>
        private const float TracerSpeed = 160f;

        /// <summary>
        /// How likely this shooter is to miss. Buildings and gates are almost never missed; for
        /// everything else the flat distance, the weapon, the target's speed and crouch, whether the
        /// target is a player or king, the shooter's own movement, the shots already put on the
        /// target and the difficulty decide it.
        /// </summary>
        public static float MissChance(Vector3 shooterPos, Unit target, WeaponKind weapon, float targetSpeed, bool shooterMoving, int shotsOnTarget, int notches, AiDifficulty difficulty)
        {
            if (target.Kind == UnitKind.Building || target.Kind == UnitKind.Gate)
            {
                // Buildings and gates use a flat 5 %, whatever the range, weapon or difficulty.
                return 0.05f;
            }
            // The range is the FLAT gap; height differences do not count.
            Vector3 to = target.transform.position - shooterPos;
            // Drops the height so the range is the flat distance: a target 30 m away and 10 m up
            // counts as 30 m.
            to.y = 0f;
            FpsMotor fm = target.GetComponent<FpsMotor>();
            // Only an FpsMotor can report a crouch. Units without one always count as standing.
            bool crouched = fm != null && fm.Crouched;
            // Soldiers are grouped with kings here.
            bool playerOrKing = target.Kind == UnitKind.Soldier || target.Kind == UnitKind.King;
            return NpcAimRules.MissChance(to.magnitude, weapon, targetSpeed, crouched, playerOrKing, shooterMoving, shotsOnTarget, notches, difficulty);
        }

        /// <summary>
        /// Where a missed shot is POINTED: the target's chest height plus a random offset sideways
        /// and up or down.
        /// </summary>
        public static Vector3 MissAim(Vector3 from, Unit target)
        {
            Vector3 pos = target.transform.position;
            Vector3 toward = pos - from;
            toward.y = 0f;
            // Where the miss goes — sideways across the line of fire, high or low.
            Vector3 side = toward.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, toward.normalized) : Vector3.right;
            NpcAimRules.MissOffset(Random.value, Random.value, out float sideways, out float height);
            // 1.1 m above the target's origin is taken as chest height, before the random offset.
            return pos + Vector3.up * (1.1f + height) + side * sideways;
        }

        /// <summary>
        /// Where the bolt of a missed shot ACTUALLY goes: a ray toward the missed aim-point, stopped
        /// at the first thing it meets (ground, wall, rock, tree), or `MissFlight` past the aim-point
        /// if nothing is in the way. The shooter, the target and any person's body are skipped.
        /// `surface` is the surface that was hit (ImpactFx.SurfaceOf), NoPuff when nothing was hit;
        /// `normal` is the hit normal, up when nothing was hit.
        /// </summary>
        public static Vector3 MissEnd(Vector3 from, Unit shooter, Unit target, out Vector3 normal, out byte surface)
        {
            Vector3 aim = MissAim(from, target);
            Vector3 toward = aim - from;
            float dist = toward.magnitude;
            normal = Vector3.up;
            surface = NoPuff;
            if (dist < 0.01f)
            {
                return aim;     // degenerate: the shooter's own muzzle is the aim-point
            }
            toward /= dist;
            float limit = dist + MissFlight;
            float hit = limit;
            Collider hitCol = null;
            // RaycastAll returns hits in no fixed order, so the loop keeps the nearest qualifying
            // one by comparing against `hit`. Triggers are ignored.
            foreach (var raw in Physics.RaycastAll(from, toward, limit, ~0, QueryTriggerInteraction.Ignore))
            {
                // Skips hits within 2.5 m of the muzzle and anything farther than the best hit so
                // far.
                if (raw.distance >= hit || raw.distance < MuzzleClearance)
                {
                    continue;
                }
                Unit u = raw.collider.GetComponentInParent<Unit>();
                if (u == shooter || u == target)
                {
                    continue;
                }
                // A person's body does not stop the miss: it lands on whatever is behind it.
                if (u != null && ImpactFx.IsPerson(u))
                {
                    continue;
                }
                hit = raw.distance;
                hitCol = raw.collider;
                normal = raw.normal;
            }
            if (hitCol == null)
            {
                // Nothing was hit, so the bolt ends MissFlight past the aim-point, with surface
                // NoPuff and normal up.
                return from + toward * limit;
            }
            // Byte 255 is reserved for NoPuff, so a surface that casts to 255 would be read as
            // "nothing hit".
            surface = (byte)ImpactFx.SurfaceOf(hitCol);
            return from + toward * hit;
        }

        /// <summary>
        /// The whole cue of a miss — whizz, tracer, and the impact puff where it lands.
        /// The whizz plays toward `aim` when nothing was hit, otherwise toward `end`. The tracer
        /// flies to `end`. The impact puff is deferred until the tracer reaches `end`
        /// (distance / TracerSpeed); it is skipped for NoPuff, or when `host` is null or inactive.
        /// </summary>
        public static void PlayMiss(MonoBehaviour host, Vector3 from, Vector3 aim, Vector3 end, Vector3 normal, byte surface)
        {
            // When nothing was hit, the whizz aims at the missed point instead of the far end of
            // the ray.
            Sfx.Whizz(from, surface == NoPuff ? aim : end, surface == NoPuff);
            ImpactFx.Tracer(from, end);
            if (surface == NoPuff || host == null || !host.isActiveAndEnabled)
            {
                return;
            }
            // The delay matches the tracer's flight: a bolt ending 80 m away puffs after 80 / 160
            // = 0.5 s.
            host.StartCoroutine(PuffLater(Vector3.Distance(from, end) / TracerSpeed, end, normal, (ImpactSurface)surface));
        }

        private static System.Collections.IEnumerator PuffLater(float delay, Vector3 at, Vector3 normal, ImpactSurface surface)
        {
            // Delays of 0.02 s or less (bolts of up to 3.2 m) spawn without waiting a frame.
            if (delay > 0.02f)
            {
                yield return new WaitForSeconds(delay);
            }
            ImpactFx.Spawn(at, normal, surface);
        }
    }
}
