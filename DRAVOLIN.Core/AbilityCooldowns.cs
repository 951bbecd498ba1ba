/*
 * Keeps, for each of Red and Blue and each of three abilities, the match time at which that
 * ability is ready again. Used sets that time to now plus the ability's cooldown, and Left turns
 * it into seconds remaining; any other team reads zero and is ignored.
 */
using System;
namespace DRAVOLIN.Core
{
    // Per-(team, ability) cooldown timers.
    public sealed class AbilityCooldowns
    {
        readonly float[] _readyAt = new float[6];   // 3*Red then 3*Blue
        /// <summary>
        /// Blue's entries start at 3, so Blue with an ability value of 2 maps to slot 5.
        /// </summary>
        static int Index(Team t, MarshalAbility a) { return (t == Team.Blue ? 3 : 0) + (byte)a; }
        public float Left(Team team, MarshalAbility a, float now)
        {
            if (team != Team.Red && team != Team.Blue) return 0f;
            // This goes negative once now passes the ready time, and the next line clamps it to
            // zero.
            float d = _readyAt[Index(team, a)] - now;
            return d > 0f ? d : 0f;
        }
        public float ReadyAt(Team team, MarshalAbility a)
        {
            return team != Team.Red && team != Team.Blue ? 0f : _readyAt[Index(team, a)];
        }
        public void Used(Team team, MarshalAbility a, float now)
        {
            if (team == Team.Red || team == Team.Blue) _readyAt[Index(team, a)] = now + AbilityRules.CooldownOf(a);
        }
        // Explicit setter.
        public void Set(Team team, MarshalAbility a, float readyAt)
        {
            if (team == Team.Red || team == Team.Blue) _readyAt[Index(team, a)] = readyAt;
        }
        public void Reset() { Array.Clear(_readyAt, 0, _readyAt.Length); }
    }
}
