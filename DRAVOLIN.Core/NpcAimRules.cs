using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// How good a gunman's aim is. The aim is taken apart into a base miss, a distance
    /// penalty past the weapon's comfort range, penalties for a moving, crouched or player
    /// target, for a moving shooter and for the first and second shot, cut by veteran
    /// notches and scaled by the difficulty setting.
    /// </summary>
    public static class NpcAimRules
    {
        /// <summary>The miss chance that is always there – the shot is never a sure thing.</summary>
        public const float BaseMiss = 0.10f;
        /// <summary>The best aim the distance penalty can lead to.</summary>
        public const float MinMiss = 0.05f;
        /// <summary>The worst aim the distance penalty can lead to.</summary>
        public const float MaxMiss = 0.85f;
        /// <summary>The run-speed, in metres a second, the moving penalty is measured against.</summary>
        public const float WalkSpeed = 5f;
        /// <summary>The miss chance a horse that is not standing still adds.</summary>
        public const float MovingTargetMiss = 0.12f;
        /// <summary>The most that moving counts for – faster than this many walking speeds is the same.</summary>
        public const float MaxSpeedFactor = 2.5f;
        /// <summary>The speed, in metres a second, a horse counts as though it were standing.</summary>
        public const float StandingSpeed = 0.6f;
        /// <summary>The miss chance a crouched target adds.</summary>
        public const float CrouchedMiss = 0.08f;
        /// <summary>The miss chance a player target adds.</summary>
        public const float PlayerMiss = 0.03f;
        /// <summary>The miss chance a gunman that is itself on the run adds.</summary>
        public const float ShooterMovingMiss = 0.15f;
        /// <summary>The miss chance of the first shot at a target – it has seen nothing yet.</summary>
        public const float FirstShotMiss = 0.10f;
        /// <summary>The miss chance of the second shot at a target.</summary>
        public const float SecondShotMiss = 0.05f;
        /// <summary>The share of the miss chance each veteran notch takes away.</summary>
        public const float VeteranMissCut = 0.20f;
        /// <summary>How wild an easy gunman shoots.</summary>
        public const float EasyMul = 2.0f;
        /// <summary>How wild a normal gunman shoots.</summary>
        public const float NormalMul = 1.0f;
        /// <summary>How wild a hard gunman shoots.</summary>
        public const float HardMul = 0.65f;
        /// <summary>The height of a horse’s chest – the miss is picked from there.</summary>
        public const float ChestHeight = 1.1f;
        /// <summary>The closest a miss falls to the target.</summary>
        public const float MinSideMiss = 0.7f;
        /// <summary>The widest the side miss can be.</summary>
        public const float MaxSideMiss = 1.6f;
        /// <summary>The lowest a miss falls under the horse – the ground is the floor.</summary>
        public const float LowestMiss = 0f - ChestHeight;
        /// <summary>The highest a miss can fall over the horse.</summary>
        public const float HighestMiss = 0.5f;

        /// <summary>How far is too far for a gun.</summary>
        public static float ComfortRange(WeaponKind w)
        {
            switch (w)
            {
                case WeaponKind.Rifle: return 30f;
                case WeaponKind.Shotgun: return 8f;
                case WeaponKind.Knife: return 2f;
                default: return 12f;
            }
        }

        /// <summary>How much of the aim is lost for every metre past the comfort range.</summary>
        public static float MissPerMetre(WeaponKind w)
        {
            switch (w)
            {
                case WeaponKind.Rifle: return 0.006f;   // barely anything – a rifle is a long tool
                case WeaponKind.Shotgun: return PlayerMiss;
                case WeaponKind.Knife: return 0.05f;
                default: return 0.016f;
            }
        }

        /// <summary>How much each setting keeps of the aim – a hard gunman holds it.</summary>
        public static float DifficultyMul(AiDifficulty d)
        {
            switch (d)
            {
                case AiDifficulty.Hard: return HardMul;
                case AiDifficulty.Easy: return EasyMul;
                default: return NormalMul;
            }
        }

        /// <summary>How likely a shot is to miss – the whole aim, in one number.</summary>
        public static float MissChance(float distance, WeaponKind weapon, float targetSpeed,
            bool targetCrouched, bool targetIsPlayer, bool shooterMoving, int shotsOnTarget,
            int veteranNotches, AiDifficulty difficulty)
        {
            // A NaN reading is no information at all – returning the floor for it would make
            // the most accurate gunman possible.
            if (float.IsNaN(distance) || float.IsNaN(targetSpeed))
                return MaxMiss;

            float miss = BaseMiss;
            // A zero or negative distance adds no range penalty.
            if (distance > 0f)
                miss += System.Math.Max(0f, distance - ComfortRange(weapon)) * MissPerMetre(weapon);
            if (targetSpeed > StandingSpeed)
                miss += MovingTargetMiss * System.Math.Min(MaxSpeedFactor, targetSpeed / WalkSpeed);
            if (targetCrouched) miss += CrouchedMiss;
            if (targetIsPlayer) miss += PlayerMiss;
            if (shooterMoving) miss += ShooterMovingMiss;

            // A negative shot count counts as a first shot. From the third shot on, no extra miss
            // is added.
            if (shotsOnTarget <= 0) miss += FirstShotMiss;
            else if (shotsOnTarget == 1) miss += SecondShotMiss;

            // Notches are held to 0 to 2, so the veteran cut takes away at most 40 %.
            int notches = System.Math.Max(0, System.Math.Min(2, veteranNotches));
            miss *= 1f - VeteranMissCut * notches;
            miss *= DifficultyMul(difficulty);

            // `Math.Max/Min` hand a NaN straight back, so it is caught before the clamp.
            if (float.IsNaN(miss)) return MaxMiss;
            // Example: a default gun at 20 m against a still, upright, non-player target, on a
            // first shot from a still shooter at normal difficulty: 0.10 + 8 × 0.016 + 0.10 =
            // 0.328. With two notches that becomes 0.328 × 0.6 ≈ 0.197.
            return System.Math.Max(MinMiss, System.Math.Min(MaxMiss, miss));
        }

        /// <summary>Does this shot miss.</summary>
        public static bool Misses(float roll, float missChance) => roll < missChance;

        /// <summary>Where a missed shot goes relative to the target’s horse.</summary>
        public static void MissOffset(float rollSide, float rollUp, out float side, out float up)
        {
            // A full spread from the horse, with a gap so it never lands on it.
            float rawSide = Clamp01(rollSide) * 2f - 1f;
            // The distance off the horse grows with how far the roll is from the middle. It is 0.7
            // m at a roll of 0.5 and 1.6 m at 0 or 1.
            float sideWidth = MinSideMiss + System.Math.Abs(rawSide) * (MaxSideMiss - MinSideMiss);
            // A roll of exactly 0.5 goes to the right, +0.7 m.
            side = rawSide < 0f ? -sideWidth : sideWidth;
            // The vertical range runs from -1.1 m, which is ground level, up to 0.5 m over the
            // chest. A roll of 0.5 gives -0.3 m.
            up = LowestMiss + Clamp01(rollUp) * (HighestMiss - LowestMiss);
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }

    /// <summary>
    /// How fast a horse has been moving – measured over a window of time, because a
    /// single frame says nothing.
    /// </summary>
    public sealed class TargetMotion
    {
        /// <summary>The length of one measurement, in seconds.</summary>
        public const float SampleSeconds = 0.2f;
        /// <summary>Longer than this and an old marker means nothing any more.</summary>
        public const float StaleSeconds = 1.2f;
        private float _x, _z, _t;
        private bool _has;

        /// <summary>The speed that counts for the aim, in metres a second.</summary>
        public float Speed { get; private set; }

        /// <summary>The horse is gone – nothing to measure when it comes back.</summary>
        public void Reset() { _has = false; Speed = 0f; }

        /// <summary>Where the horse is now and when – call it whenever something shoots at it.</summary>
        public void Note(float x, float z, float time)
        {
            // The first reading only sets the marker. There is no speed until a second one comes.
            if (!_has) { _x = x; _z = z; _t = time; _has = true; Speed = 0f; return; }
            float elapsed = time - _t;
            // Shots come close together – measuring faster than this only adds noise.
            if (elapsed < SampleSeconds) return;
            // After more than 1.2 s the old marker is dropped. Speed falls back to 0 and the
            // measurement starts again from here.
            if (elapsed > StaleSeconds) { _x = x; _z = z; _t = time; Speed = 0f; return; }
            float dx = x - _x, dz = z - _z;
            float speed = (float)System.Math.Sqrt(dx * dx + dz * dz) / elapsed;
            // With no earlier reading there is nothing to average, so the new one is taken.
            Speed = Speed <= 0f ? speed : 0.5f * (Speed + speed);
            _x = x; _z = z; _t = time;
        }
    }
}
