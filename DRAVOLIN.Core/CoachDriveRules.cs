using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Driving a passenger coach in the field: any gunslinger of the coach's team who stands by
    /// the horses and takes the reins sits on the box and handles it until he lets go. Pure rules
    /// and tests here; the game's Coach owns the reins, the gait targets and the wheel-and-hoof
    /// motion. See README's passenger coach section.
    /// </summary>
    public static class CoachDriveRules
    {
        /// <summary>How close a gunslinger must stand to take the reins.</summary>
        public const float ReachRadius = 5f;
        /// <summary>Cruising speed of the team on the box.</summary>
        public const float DriveSpeed = 6.5f;
        /// <summary>Top speed while the driver holds the whip key.</summary>
        public const float WhipSpeed = 8.5f;
        /// <summary>Backing a coach is slow business.</summary>
        public const float ReverseSpeed = 2f;
        /// <summary>Metres per second of speed change – points.md, 'rolls, slows and stops like any wagon'.</summary>
        public const float Acceleration = 3f;
        /// <summary>Heading change per second at full lock.</summary>
        public const float TurnDegreesPerSecond = 65f;
        /// <summary>…and full lock is only available from this speed up.</summary>
        public const float FullTurnSpeed = 2f;
        /// <summary>No driving input for longer than this and the reins fall.</summary>
        public const float InputTimeoutSeconds = 1f;
        /// <summary>E/X prompt words.</summary>
        public const string HintTake = "Take the reins";
        public const string HintLetGo = "Let go of the reins";
        /// <summary>Announcements.</summary>
        public const string MsgDriving = "On the box – W/S speed, A/D steer, Shift cracks the whip; no shooting while you drive";
        public const string MsgTaken = "Someone else already holds the reins";
        public const string MsgLetGo = "The coachman drives on";

        /// <summary>
        /// The speed a coach is asked to hold for a throttle input: forward is a trot (or the whip
        /// gait with the whip held), backwards at the reverse speed, no input stops it.
        /// </summary>
        public static float TargetSpeed(float throttle, bool whip)
        {
            // Throttle is clamped to -1..1. For example, 0.5 with the whip asks for 4.25 m/s, and
            // full reverse asks for -2.
            throttle = Clamp(throttle, -1f, 1f);
            if (throttle > 0) return throttle * (whip ? WhipSpeed : DriveSpeed);
            if (throttle < 0) return throttle * ReverseSpeed;
            return 0f;
        }

        /// <summary>The speed after <paramref name="dt"/> seconds toward the target (3 m/s acceleration, doubled when slowing or stopping).</summary>
        public static float Approach(float current, float target, float dt)
        {
            if (dt <= 0f) return current;
            // Slowing also covers a change of direction, and then the rate doubles to 6 m/s².
            // Starting from a standstill counts as speeding up, at 3 m/s².
            bool slowing = Math.Abs(target) < Math.Abs(current) || (Math.Sign(target) != Math.Sign(current) && current != 0f);
            float step = Acceleration * (slowing ? 2f : 1f) * dt;
            float d = target - current;
            // The speed snaps to the target once it is within one step, so it never overshoots.
            // For example, with dt 0.1 it moves 0.3 per step when speeding up.
            if (Math.Abs(d) <= step) return target;
            return current + Math.Sign(d) * step;
        }

        /// <summary>Heading change in degrees for a steering input at the given speed (full lock needs FullTurnSpeed; reversing turns the other way).</summary>
        public static float Turn(float steer, float speed, float dt)
        {
            steer = Clamp(steer, -1f, 1f);
            if (steer == 0f || speed == 0f || dt <= 0f) return 0f;
            // Steering grows with speed: at 1 m/s the coach turns at half lock, 32.5°/s, and from
            // 2 m/s at the full 65°/s.
            float lockFactor = Math.Min(1f, Math.Abs(speed) / FullTurnSpeed);
            // Sign(speed) flips the turn when reversing.
            return steer * TurnDegreesPerSecond * lockFactor * dt * Math.Sign(speed);
        }

        /// <summary>Who may climb onto the box: a living gunslinger on his feet, of the coach's team, the coach rolling with nobody on the reins, within reach.</summary>
        public static bool CanTake(bool soldierAlive, bool mounted, bool sameTeam, bool rolling, bool hasDriver, float distance)
        {
            // Every condition must hold, so a stopped coach cannot be taken even within reach. The
            // reach is inclusive at 5 m.
            return soldierAlive && !mounted && sameTeam && rolling && !hasDriver && distance <= ReachRadius;
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
