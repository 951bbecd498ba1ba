using System;

namespace DRAVOLIN.Core
{
    /// <summary>Barbed wire: a fence strip that slows and hurts whoever crosses it.</summary>
    public static class BarbedWireRules
    {
        public const int Health = 120;
        public const Era RequiredEra = Era.Wood;
        public const float SpeedMul = 0.5f;
        public const float DamagePerSecond = 2f;
        /// <summary>Seconds between damage ticks.</summary>
        public const float TickSeconds = 0.5f;
        public const float Width = 6f;
        public const float Height = 1.1f;
        public const float Depth = 1.4f;
        public static readonly Cost BuildCost = new Cost(10, 0, 10, 0);

        /// <summary>Damage for dt seconds; the fractional rest is carried to the next call.</summary>
        public static int DamageFor(float dt, ref float carry)
        {
            // A zero or negative dt returns 0 and leaves carry untouched, so a paused frame loses
            // no stored fraction.
            if (dt <= 0f) return 0;
            carry += DamagePerSecond * dt;
            // Truncation keeps the fraction in carry. At 2/s, 0.3 s gives 0.6: 0 hp now, carry
            // 0.6. The next 0.3 s makes 1.2: 1 hp, carry 0.2.
            int hp = (int)carry;
            carry -= hp;
            return hp;
        }

        /// <summary>Is the point (coordinates around the centre) in the strip, with a margin.</summary>
        public static bool Inside(float localX, float localZ, float margin = 0.3f)
            => Math.Abs(localX) <= Width / 2 + margin && Math.Abs(localZ) <= Depth / 2 + margin;
    }
}
