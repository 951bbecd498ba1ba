using System;

namespace DRAVOLIN.Core
{
    // One row of the AI difficulty table: how far it shoots, how far it sees, how long it
    // thinks before shooting, how fast it reloads, and how often one of its bullets lands.
    public readonly struct AiProfile
    {
        public readonly float GunRange;       // metres
        public readonly float SightScale;     // 1 = the troop's own sight
        public readonly float ReactionSeconds;// per-troop delay before a shot counts as fired
        public readonly float CooldownScale;  // multiplies the troop's own reload: 1 = as the rulebook
        public readonly float HitChance;      // per-shot
        public readonly float DamageScale;    // multiplies a hit that did land
        public readonly float MarshalPriority;// a marshal reads as this many metres nearer when picking a target
        public readonly float FocusFire;      // a fully hurt target reads this many metres nearer

        public AiProfile(float gunRange, float sightScale, float reaction, float cooldownScale,
                         float hitChance, float damageScale, float marshalPriority,
                         float focusFire = 0f)
        {
            GunRange = gunRange;
            SightScale = sightScale;
            ReactionSeconds = reaction;
            CooldownScale = cooldownScale;
            HitChance = hitChance;
            DamageScale = damageScale;
            MarshalPriority = marshalPriority;
            FocusFire = focusFire;
        }
    }

    // The AI's difficulty as one table.
    public static class AiDifficultyRules
    {
        public const AiDifficulty Default = AiDifficulty.Normal;

        public static AiProfile Profile(AiDifficulty d)
        {
            switch (d)
            {
                case AiDifficulty.Easy:
                    // Shorter-ranged hand, lets the player get close before firing, misses far more
                    // often and hurts less when it does hit.
                    return new AiProfile(22f, 1.00f, 0.90f, 1.30f, 0.55f, 0.8f, 8f);
                case AiDifficulty.Hard:
                    // Longer reach and sight, a tighter trigger, fast reload, reliable and
                    // harder-hitting, and it finishes off hurt targets.
                    return new AiProfile(42f, 1.6f, 0.20f, 0.80f, 0.90f, 1.15f, 30f, 12f);
                default:
                    // Normal.
                    return new AiProfile(32f, 1.3f, 0.45f, 1.0f, 0.75f, 1.0f, 20f);
            }
        }

        // Lower is a better target: the distance, less the marshal bonus.
        public static float TargetScore(float distance, bool isMarshal, in AiProfile p)
        {
            // For example, on Normal a marshal 50 m away scores 30 and beats anyone else at 35 m.
            return isMarshal ? distance - p.MarshalPriority : distance;
        }
        // As above, and a hurt target reads nearer by FocusFire times the health it has lost.
        public static float TargetScore(float distance, bool isMarshal, float healthFraction, in AiProfile p)
        {
            // Health is clamped to [0, 1], so the bonus stays between 0 and FocusFire. For
            // example, on Hard a target 40 m away at 25% health scores 40 - 12 × 0.75 = 31.
            float lost = 1f - (healthFraction < 0f ? 0f : healthFraction > 1f ? 1f : healthFraction);
            return TargetScore(distance, isMarshal, in p) - p.FocusFire * lost;
        }

        // A landed hit is scaled and never rounds down to nothing.
        public static int Damage(int baseDamage, in AiProfile p)
        {
            // Math.Round rounds halves to even. The floor of 1 means a zero or negative base still
            // deals 1.
            int scaled = (int)Math.Round(baseDamage * p.DamageScale);
            return scaled >= 1 ? scaled : 1;
        }

        public static bool Hits(float roll, in AiProfile p)
        {
            // With a roll that is uniform in [0, 1), the strict less-than lands exactly HitChance
            // of the shots.
            return roll < p.HitChance;
        }

        // Cycles Easy, Normal, Hard and back.
        public static AiDifficulty Next(AiDifficulty d)
        {
            // This relies on Easy, Normal and Hard being consecutive enum values.
            return d == AiDifficulty.Hard ? AiDifficulty.Easy : d + 1;
        }
    }
}
