/*
 * Tracks how long a unit has been outside the play zone. After a 5 second grace period it deals 10
 * damage per second. Fractional damage is carried between ticks, and stepping back inside resets
 * both timers.
 */
using System;

namespace DRAVOLIN.Core
{
    public sealed class ZoneExposure
    {
        private const float GraceSeconds = 5f;
        private const float DamagePerSecond = 10f;

        public ZoneState State { get; private set; }
        private float _outside;
        private float _carry;

        public float SecondsLeft => Math.Max(0f, GraceSeconds - _outside);
        public bool Hurting => State == ZoneState.Outside && _outside >= GraceSeconds;

        /// <summary>
        /// Only the part of dt past the grace period hurts. At 4.5 s outside, a 1 s tick reaches
        /// 5.5 s, 0.5 s counts and 5 damage is returned. A non-positive dt outside leaves both
        /// timers unchanged.
        /// </summary>
        public int Tick(float x, float z, float dt)
        {
            State = PlayZone.Classify(x, z);
            if (State != ZoneState.Outside || dt <= 0f)
            {
                if (State != ZoneState.Outside) Reset();
                return 0;
            }

            float before = _outside;
            _outside += dt;
            float hurtSeconds = _outside - Math.Max(before, GraceSeconds);
            if (hurtSeconds <= 0f) return 0;

            _carry += hurtSeconds * DamagePerSecond;
            int dmg = (int)_carry;
            _carry -= dmg;
            return dmg;
        }

        public void Reset()
        {
            _outside = 0f;
            _carry = 0f;
        }
    }
}
