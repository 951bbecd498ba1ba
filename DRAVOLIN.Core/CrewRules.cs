using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Man-served guns. The cannon and the Gatling are fought by gunslingers who stand at them
    /// and work them instead of firing themselves. Crew health maps onto the men: one man per
    /// started ManHealth share, at most Size; a short-handed gun reloads slower. All constants
    /// in one place.
    /// </summary>
    public static class CrewRules
    {
        /// <summary>Men who serve a gun (cannon and Gatling alike).</summary>
        public const int Size = 2;
        /// <summary>One man's share of the gun's crew_health; a house never stands above FullHealth.</summary>
        public const int ManHealth = 100;
        /// <summary>A full house – two men in place.</summary>
        public const int FullHealth = Size * ManHealth;
        /// <summary>Metres a soldier may stand from an unmanned gun to man it.</summary>
        public const float RecrewRadius = 4f;
        /// <summary>Seconds of standing by it before the gun is manned.</summary>
        public const float RecrewSeconds = 3f;
        /// <summary>Slower reloads while one man works both the loading and the traverse.</summary>
        public const float ShortHandedReloadMul = 1.6f;
        /// <summary>Metres from the gun you may stand at and drive it (cannon wheel / Gatling grip).</summary>
        public const float OperateReach = 2.5f;
        /// <summary>The crewman drifts back if pushed or dragged away from the gun by more than this.</summary>
        public const float SeatLeash = 4f;
        /// <summary>No drive input for this long and the man stands up off the gun.</summary>
        public const float InputTimeoutSeconds = 0.6f;
        /// <summary>Held trigger time before the field gun fires once more (the reload paces it).</summary>
        public const float CannonTriggerSeconds = 2f;
        /// <summary>Between Gatling bursts while the trigger is held.</summary>
        public const float GatlingTriggerSeconds = 0.3f;
        /// <summary>Training the wrong way is this fraction of the forward rate.</summary>
        public const float ReverseShare = 0.6f;

        /// <summary>Degrees of training per second: the Gatling swings faster than the cannon.</summary>
        public static float TraverseDegrees(bool gatling)
        {
            // Degrees per second of training.
            return gatling ? 220f : 90f;
        }

        /// <summary>Metres of elevation per second.</summary>
        public static float PushSpeed(bool gatling)
        {
            return gatling ? 2.2f : ShortHandedReloadMul;
        }

        /// <summary>The push for this frame; pushing back goes the other way at the reverse share.</summary>
        public static float PushStep(bool gatling, int push, float dt)
        {
            // Only the sign of push counts. For example, a Gatling over 0.1 s moves 0.22 forward
            // and -0.132 back.
            return push == 0 || dt <= 0f ? 0f : PushSpeed(gatling) * dt * (push > 0 ? 1f : -ReverseShare);
        }

        /// <summary>How far off-aim a fire input may be and still go off: a sighted bead, not the loose 25 degree cone of the crew.</summary>
        public static float AimTolerance(bool gatling) { return gatling ? 12f : 5f; }

        /// <summary>
        /// May this soldier man this gun? The verdict the HUD shows and the tests pin; the marshal
        /// loaning a gun claims it through this too. Distance is to the gun's body (read against
        /// <see cref="OperateReach"/>).
        /// </summary>
        public static GunTake CanTake(bool aliveSoldier, bool mountedOrDriving, bool gunAlive,
            bool onTrain, Team gunTeam, Team playerTeam, bool takenByOther, float distanceToBody)
        {
            // The order decides which single reason is shown. A far enemy gun reports TooFar, not
            // EnemyGun.
            if (!aliveSoldier) return GunTake.NotFit;
            if (mountedOrDriving) return GunTake.Busy;
            if (!gunAlive) return GunTake.Gone;
            if (onTrain) return GunTake.OnTrain;
            if (distanceToBody > OperateReach) return GunTake.TooFar;
            // A gun with Team.None reports Abandoned before the team check, so no side ever sees
            // EnemyGun for it.
            if (gunTeam == Team.None) return GunTake.Abandoned;
            if (gunTeam != playerTeam) return GunTake.EnemyGun;
            if (takenByOther) return GunTake.Taken;
            return GunTake.Ok;
        }

        public const string HintPush = "push the gun";

        // Announcements, short so they fit the message strip
        public const string MsgAbandoned = "A gun lost its crew – it stands abandoned; men who reach it man it";
        public const string MsgManned = "Our men manned an abandoned gun";
        public const string MsgLost = "The enemy manned one of our abandoned guns";

        // Verdicts the cannon's and the Gatling's prompts show (the view maps a verdict to its
        // take/leave hint; only Busy/TooFar/OnTrain/Taken/EnemyGun/Abandoned have messages).
        public const string HintTakeCannon = "Man the field gun";
        public const string HintTakeGatling = "Man the Gatling";
        public const string HintLeave = "Leave the gun";
        public const string HintFireCannon = "Fire a shell where you aim";
        public const string HintFireGatling = "Fire bursts (hold)";
        public const string HintAbandoned = "Abandoned gun – stay by it 3 s to man it";
        public const string MsgTookGun = "At the gun – it turns where you look, LMB fires, the use key lets go";
        public const string MsgLeftGun = "You left the gun";
        public const string MsgBusy = "Get off the horse or the coach first";
        public const string MsgTooFar = "Step closer to the gun";
        public const string MsgOnTrain = "The train's crew works this gun";
        public const string MsgTaken = "Another gunslinger already works this gun";
        public const string MsgEnemyGun = "That is the enemy's gun";
        public const string MsgTooClose = "Too close for the field gun – aim farther"; // ShellDistance returns -1 when the aim is closer than MinRange
        public const string MsgCrewFell = "The crew fell – the gun stands abandoned";
        public const string MsgGunMoves = "The marshal moves the gun – you let go";

        /// <summary>The message a verdict carries, or null when the verdict needs none of its own.</summary>
        public static string MessageOf(GunTake v)
        {
            // Ok, NotFit and Gone return null, so callers must allow for a null message.
            switch (v)
            {
                case GunTake.Busy: return MsgBusy;
                case GunTake.TooFar: return MsgTooFar;
                case GunTake.OnTrain: return MsgOnTrain;
                case GunTake.Taken: return MsgTaken;
                case GunTake.EnemyGun: return MsgEnemyGun;
                // Abandoned reuses the hint text as its message.
                case GunTake.Abandoned: return HintAbandoned;
                default: return null;
            }
        }

        /// <summary>
        /// Where the shell comes down for a held aim distance: the aim, clamped to the gun's range;
        /// negative when the aim is closer than MinRange – a gunner who stares at his own feet is
        /// told so instead of being boxed out to the minimum range.
        /// </summary>
        public static float ShellDistance(float aimDistance, float minRange, float range)
        {
            // A result of -1 means too close, so check for it before using the value as a
            // distance. With a minimum of 8 and a range of 45, 5 gives -1, 30 gives 30, 60 gives
            // 45, and exactly 8 is accepted.
            if (aimDistance < minRange) return -1f;
            return aimDistance > range ? range : aimDistance;
        }

        // ---- crew share: the gun's health maps onto its men; below 2 men its numbers go soft ----

        /// <summary>The men still standing for a crew health: one per started ManHealth share, at most Size.</summary>
        public static int Alive(int crewHealth)
        {
            // This is a ceiling by share: 1..100 is one man, and 101 or more is two. Zero or below
            // is nobody.
            return crewHealth <= 0 ? 0 : Math.Min(Size, (crewHealth + ManHealth - 1) / ManHealth);
        }

        /// <summary>A gun short of a full house reloads slower.</summary>
        public static float ReloadMul(int alive)
        {
            // A gun with no men at all also gets the short-handed multiplier.
            return alive < Size ? CrewRules.ShortHandedReloadMul : 1f;
        }

        /// <summary>The team whose standers count for a gun this frame: the one side with gunners at it; nobody when neither or both are there.</summary>
        public static Team Claimant(int red, int blue)
        {
            // Gunners of both teams cancel each other out, the same rule as ClaimSite's Contested.
            return red > 0 && blue == 0 ? Team.Red
                : blue > 0 && red == 0 ? Team.Blue
                : Team.None;
        }
    }
}
