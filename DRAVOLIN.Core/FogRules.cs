using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>Fog of war – v1.24 §3. Each team sees only what its men and buildings see. All of this is computable from server state, so the server can withhold what a team must not have.</summary>
    public static class FogRules
    {
        /// <summary>How long a Marshal spot keeps its target visible – v1.24 §3.</summary>
        public const float SpotSeconds = 10f;
        /// <summary>Spot range around the spotter, m.</summary>
        public const float SpotRange = 150f;
        /// <summary>A shot reveals the shooter's own position for this long.</summary>
        public const float ShotRevealSeconds = 10f;
        /// <summary>A new shot reveal is owed at most this often, s.</summary>
        public const float ShotRevealEvery = 1f;

        /// <summary>True when a new shot-reveal is allowed (and owed) now.</summary>
        public static bool ShotRevealDue(float now, float lastAt) => lastAt < 0f || now - lastAt >= ShotRevealEvery;

        /// <summary>Visibility radius of a sight in metres; 0 for a non-source.</summary>
        public static float SightRadius(SightKind kind) => kind switch
        {
            SightKind.Gunslinger => 55f,
            SightKind.Marshal => 45f,
            SightKind.Deputy => 35f,
            SightKind.Settler => 25f,
            SightKind.Doctor => 30f,
            SightKind.Building => 30f,
            SightKind.Tower => 70f,
            SightKind.Outpost => 40f,
            _ => 0f,
        };

        /// <summary>
        /// Squared distances avoid a square root, and the rim counts as in sight. A radius of 0,
        /// which every non-source kind gets, never sees anything. For example, dx 30 and dz 40 is
        /// 50 m: inside a gunslinger's 55 m but outside a marshal's 45 m.
        /// </summary>
        public static bool InSight(float dx, float dz, float radius) =>
            radius > 0f && dx * dx + dz * dz <= radius * radius;

        /// <summary>
        /// Spotting uses the same inclusive rim, out to 150 m.
        /// </summary>
        public static bool CanSpot(float dx, float dz) => InSight(dx, dz, SpotRange);
    }

    /// <summary>Who is spotted right now, per team.</summary>
    public sealed class SpotBoard
    {
        readonly Dictionary<long, float> _until = new();   // (team,unit) → until, in the caller's time base

        /// <summary>
        /// The team sits in bit 32 and up, and the unit id sits in the low 32 bits as uint, so a
        /// negative id cannot spread sign bits into the team part.
        /// </summary>
        static long Key(Team team, int unitId) => ((long)(byte)team << 32) | (uint)unitId;

        public void Spot(Team team, int unitId, float now) => Spot(team, unitId, now, FogRules.SpotSeconds);

        /// <summary>Spot for an explicit number of seconds.</summary>
        public void Spot(Team team, int unitId, float now, float seconds)
        {
            // Only Red and Blue keep spot entries; a call for any other team does nothing.
            if (team != Team.Red && team != Team.Blue) return;
            var k = Key(team, unitId);
            var until = now + seconds;
            if (!_until.TryGetValue(k, out var cur) || until > cur) _until[k] = until;   // a re-spot only extends
        }

        public bool IsSpotted(Team team, int unitId, float now)
        {
            var k = Key(team, unitId);
            if (!_until.TryGetValue(k, out var until)) return false;
            // Expiry is exclusive, so at now == until the unit is no longer spotted. Expired
            // entries are removed only here, so Count can include stale ones until they are
            // queried.
            if (now < until) return true;
            _until.Remove(k);
            return false;
        }

        /// <summary>Drop a unit's spot for every team.</summary>
        public void Forget(int unitId)
        {
            _scratch.Clear();
            // Keys are collected first and removed afterwards, so the dictionary is not changed
            // while its keys are being enumerated.
            foreach (var k in _until.Keys) if (UnitOf(k) == unitId) _scratch.Add(k);
            for (var i = 0; i < _scratch.Count; i++) _until.Remove(_scratch[i]);
        }

        public void Clear() => _until.Clear();
        public int Count => _until.Count;

        /// <summary>
        /// The unchecked cast undoes the uint widening in Key, which brings negative ids back.
        /// </summary>
        static int UnitOf(long key) => unchecked((int)(key & 0xFFFFFFFF));

        readonly List<long> _scratch = new();
    }
}
