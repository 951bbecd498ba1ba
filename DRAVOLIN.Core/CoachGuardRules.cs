namespace DRAVOLIN.Core
{
    /// <summary>
    /// The armed passenger coach's two hired men (README's coach section and points.md: a
    /// shotgunman up front, a rifleman at the back). They ride the coach while it moves, stand
    /// guard at the box when it stops, and go home when the coach is lost. Pure rules and tests
    /// here; the game owns the riding and the walking.
    /// </summary>
    public static class CoachGuardRules
    {
        /// <summary>How many men the coach carries.</summary>
        public const int Count = 2;
        /// <summary>Where the guards stand once their coach is lost, next to the driver's home.</summary>
        public const float HomeRadius = 7f;
        /// <summary>How far off the box a standing guard is still close enough to stand.</summary>
        public const float FollowBoxEvery = 1.5f;
        /// <summary>The guards' shot speed while riding.</summary>
        public const float MovingShotSpeed = 1f;
        public const string MsgTooltip = "two guards ride on it – a shotgunner and a rifle deputy";

        /// <summary>The kind of the seat's man: seat 0 the shotgunman, the other the rifleman.</summary>
        public static GunmanKind KindOf(int seat)
        {
            // Any seat other than 0, including a negative seat or one past Count, gets the
            // rifleman.
            return seat == 0 ? GunmanKind.ShotgunMexican : GunmanKind.RifleDeputy;
        }

        /// <summary>What the guards do this frame: ride with the moving coach, stand by the box it stopped at, or walk home.</summary>
        public static Duty DutyOf(bool coachExists, bool coachRolling)
        {
            // A lost coach overrides everything else: the guards go home whether it was rolling or
            // not.
            if (!coachExists) return Duty.GoHome;
            return coachRolling ? Duty.Ride : Duty.GuardBox;
        }

        public enum Duty : byte { Ride, GuardBox, GoHome }
    }
}
