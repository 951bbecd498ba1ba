namespace DRAVOLIN.Core
{
    /// <summary>The marshal rides on foot or stays a commander (pure; offline-playable).</summary>
    public static class MarshalDutyRules
    {
        public const Era MinEra = Era.Wood;       // the ride is bought at the Stables
        public const float DescendMinHealth = 0.6f;
        public const float DescendRadius = 30f;   // enemy this near the throne makes the duty
        public const float ReturnBelowHealth = 0.4f;
        public const float ClearRadius = 40f;
        public const float ClearSeconds = 10f;
        public const float MaxSecondsOnFoot = 60f;
        public const float IdleOnFootSeconds = 20f; // standing nowhere near an enemy long enough
        public const float IdleRadius = 30f;
        public const float EngageRadius = 25f;      // an enemy this close to the ON-FOOT marshal is a fight

        // True when the marshal SHOULD be on foot.

        public static bool ShouldDescend(in MarshalSituation s)
        {
            // Checked first, so a hurt marshal does not descend even with an enemy inside
            // EngageRadius.
            if (s.HealthFraction <= DescendMinHealth)
            {
                return false; // hurt: the marshal stays out of it
            }
            if (s.NearestEnemyToMarshal <= EngageRadius)
            {
                // Any era: someone is shooting at the marshal. He stops sending orders and fights
                // back.
                return true;
            }
            // Only the throne-defence reason needs the era; the engage reason above runs in any
            // era.
            if (s.Era < MinEra)
            {
                return false;
            }
            if (s.NearestEnemyToThrone > DescendRadius || s.EnemiesNearThrone <= 0)
            {
                return false;
            }
            // Descends when the enemies near the throne outnumber its defenders, or when the gate
            // is down.
            return s.DefendersNearThrone < s.EnemiesNearThrone || s.GateDestroyed;
        }

        public static bool ShouldReturn(in MarshalSituation s)
        {
            // Below 0.4 to return but above 0.6 to descend, so health between the two never flips
            // him back and forth.
            if (s.HealthFraction < ReturnBelowHealth)
            {
                return true;
            }
            if (s.SecondsOnFoot > MaxSecondsOnFoot)
            {
                return true;
            }
            if (s.SecondsOnFoot > IdleOnFootSeconds && s.NearestEnemyToMarshal > DescendRadius)
            {
                return true; // he rode out, stood and waited, and nobody came: step back inside
            }
            // Both must hold: ClearSeconds without an enemy near the throne, and none within
            // ClearRadius now.
            return s.SecondsSinceLastEnemyNearThrone >= ClearSeconds
                && s.NearestEnemyToThrone > ClearRadius;
        }

        /// <summary>
        /// Applies the rule for the current state only, so each switch has its own thresholds.
        /// </summary>
        public static bool WantOnFoot(in MarshalSituation s, bool onFoot)
        {
            return onFoot ? !ShouldReturn(s) : ShouldDescend(s);
        }
    }
}
