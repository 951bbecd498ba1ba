namespace DRAVOLIN.Core
{
    /// <summary>Marshal shelter + the tradeoff when the train leads off (pure; offline-playable).</summary>
    public static class MarshalShelterRules
    {
        /// <summary>
        /// Arrival is counted in whole match seconds.
        /// </summary>
        public const float ArrivalSeconds = 300f; // the marshals arrive (the 5:00 train)
        public const float SeekRadius = 60f;     // nearer own building than this and we run for it
        public const float EnterReach = 3.5f;    // this close and we are inside
        /// <summary>
        /// Together with CalmRadius: an enemy within 30 m counts as fight heard, and 8 s without
        /// one lets him leave.
        /// </summary>
        public const float CalmSeconds = 8f;     // no fight heard for this long and he steps back out
        public const float CalmRadius = 30f;     // "heard" = an enemy this close
        public const float HideBelowHealth = 0.4f; // below this the marshal (only the marshal) takes cover
        // A foe this close who is this hurt has to be SHOT DOWN, not waited out. A hurt
        // foe past this distance he still waits out.
        public const float CloseFoeDistance = 12f;
        public const float WeakFoeHealth = 0.4f;
        public const float MarshalBulletShare = 0.5f; // the marshal preys on the failing
        public const string MsgArrivesIn = "The marshals are on their way – they arrive in {0}";
        public const string MsgNoDescendYet = "You can join the fight in {0} – until then you command from the camp";
        public const string MsgArrived = "The marshals have arrived – from now on they can be shot";
        public const string HintHide = "E hide in the building";
        public const string HintLeave = "E leave the building";
        public const string MsgHidden = "You are hiding in the building – E to come out";
        public const string MsgMarshalHides = "Our marshal hides in a building!";

        public static bool Arrived(int matchSeconds)
        {
            // Arrival happens at exactly 300 s, not one second after.
            return matchSeconds >= MarshalShelterRules.ArrivalSeconds;
        }

        public static int ArrivesIn(int matchSeconds)
        {
            // Example: at 120 s this gives 180. From 300 s on it always gives 0, never a negative
            // number.
            return Arrived(matchSeconds) ? 0 : (int)MarshalShelterRules.ArrivalSeconds - matchSeconds;
        }

        public static bool IsShelter(BuildingType t) // any BUILT house is shelter (stables included)
        {
            // This depends on the BuildingType enum order: every value from House through Saloon
            // counts. Stables is the only shelter outside that range, so reordering the enum
            // changes which buildings shelter.
            return (t >= BuildingType.House && t <= BuildingType.Saloon) || t == BuildingType.Stables;
        }

        public static bool CanLeave(float secondsSinceThreat)
        {
            // The bound is inclusive, so exactly 8 s of calm is enough to leave.
            return secondsSinceThreat >= MarshalShelterRules.CalmSeconds;
        }

        // He hides when he is the one the enemy is after (low health) – his time away is his own call (E to come out).
        public static bool ShouldHide(float healthFraction)
        {
            // The bound is strict: exactly 40 % health does not hide.
            return healthFraction < MarshalShelterRules.HideBelowHealth;
        }

        // A HURT enemy standing at the marshal's doorway is fought, not waited out - the marshal
        // finishes what the bullet started. An unharmed enemy there is just watching the door;
        // nothing changes.
        public static bool FightsBack(float attackerHealthFraction, float attackerDistance)
        {
            // Both bounds are inclusive. A foe at exactly 12 m with exactly 40 % health is fought.
            return attackerDistance <= MarshalShelterRules.CloseFoeDistance
                && attackerHealthFraction <= MarshalShelterRules.WeakFoeHealth;
        }

        // The marshal's own answer, drawn from how far his weapon reaches.
        public static bool CannotAnswer(float attackerDistance, float ownReach)
        {
            // A foe exactly at the weapon's reach can still be answered. Only a foe beyond it
            // cannot.
            return attackerDistance > ownReach;
        }

        // He stays put while he is the enemy's problem: hurt AND not already the one cutting the foe
        // down.
        public static bool ShouldHide(float healthFraction, float attackerHealthFraction, float attackerDistance)
        {
            // Example: at 30 % health against a foe at 10 m with 35 % health, FightsBack is true,
            // so he does not hide. The same foe at 15 m makes him hide.
            return ShouldHide(healthFraction) && !FightsBack(attackerHealthFraction, attackerDistance);
        }
    }
}
