using System;

namespace DRAVOLIN.Core
{
    /// <summary>Fortified stables plus player horses and neutral wild-horse rules shared by client and dedicated server.</summary>
    public static class HorseRules
    {
        /// <summary>Wood age unlocks stables.</summary>
        public const Era StablesEra = Era.Wood;
        public static readonly Cost StablesCost = new(120, 0, 80, 0);
        public const int StablesHealth = 450;
        public const float TakeRadius = 9f;
        public const bool SaddledAtHome = true;
        public const string DeployNote = "in the saddle";
        public const int DeployNotes = 2;
        public const float RideSpeed = 8.5f;
        public const float GallopSpeed = 12.5f;
        public const float SeatHeight = 0.65f;
        public const float SaddleLift = 1.12f;
        public const float SaddleForward = 0.28f;
        public const float SaddleSpread = 1.8f;              // a mounted gunslinger's extra spread, degrees
        public const float StillSpeed = 0.5f;
        public const float SwaySpeed = 2.5f;
        public const float MountReach = 2.5f;
        public const float CalmApproachSpeed = 5.5f;
        public const float LooseShy = 5f;
        public const float LooseStepAside = 1.6f;
        public const int HorseHealth = 120;
        public const float HorseShare = 0.4f;
        public const float TurnDegrees = 110f;
        public const float BackShare = 0.3f;
        public const float LooseWander = 4f;
        public const float LooseWaitSeconds = 240f;
        public const float WildReach = 3.7f;
        public const float WildServerSlack = 1f;             // extra reach the server allows
        public const string HintTake = "Take a horse";
        public const string HintTame = "Saddle the wild horse";
        public const string HintMountAgain = "Get on your horse";
        public const string HintDismount = "Get off the horse";
        public const string MsgNoStables = "Horses wait at our stables";
        public const string MsgHorseFell = "Your horse fell – you are on foot";
        public const string MsgMounted = "In the saddle – W forward, A/D turn, Shift gallop, the use key gets you off";

        /// <summary>Where a gunslinger deploys mounted: at the start corral, or at camp when the team has standing stables.</summary>
        public static bool DeploysMounted(SpawnChoice where, bool teamHasStables) =>
            where == SpawnChoice.Settlement || (where == SpawnChoice.Camp && teamHasStables);

        /// <summary>
        /// Every class except the Rider pays the saddle spread. The Rider's 0 also makes
        /// SaddleSpreadAt return 0 at any speed.
        /// </summary>
        public static float ExtraSpread(GunslingerClass c) => c != GunslingerClass.Rider ? SaddleSpread : 0f;

        /// <summary>A mounted gunslinger's extra spread at his horse's speed (v1.24 §1): ramps in from standing to 2.5 m/s, zero while he stands.</summary>
        public static float SaddleSpreadAt(GunslingerClass c, float horseSpeed)
        {
            float full = ExtraSpread(c);
            // No extra spread while the horse stands at or below StillSpeed (0.5 m/s).
            if (full <= 0f || horseSpeed <= StillSpeed) return 0f;
            // This ramp ends at 2.5 m/s, not at GallopSpeed.
            const float Gallop = 2.5f;
            // Linear ramp between StillSpeed and 2.5 m/s. At 1.5 m/s the result is 1.8 × (1.0 /
            // 2.0) = 0.9 degrees.
            return horseSpeed >= Gallop ? full : full * ((horseSpeed - StillSpeed) / (Gallop - StillSpeed));
        }

        /// <summary>How near a loose horse offers the mount prompt, m.</summary>
        public static float LooseMountRadius => 9.5f;

        /// <summary>Whether a wild horse still trusts a man coming in at this approach speed (v1.24 §1).</summary>
        public static bool StaysCalm(float approachSpeed) => approachSpeed <= CalmApproachSpeed;

        /// <summary>Split horse-routed incoming damage between the horse and the rider – horse HP is its own pool.</summary>
        public static (int toRider, int toHorse) Split(int damage, int horseHealth)
        {
            // Zero or negative damage touches neither pool.
            if (damage <= 0) return (0, 0);
            // Once the horse has no health left, the rider takes the whole hit.
            if (horseHealth <= 0) return (damage, 0);
            // The horse takes 40 %, rounded. A hit of 10 gives 4 to the horse and 6 to the rider.
            var toHorse = (int)Math.Round(damage * HorseShare, MidpointRounding.AwayFromZero);
            // The horse never takes more than it has left, and the rest goes to the rider. With 3
            // horse health and a hit of 20: 3 to the horse, 17 to the rider.
            if (toHorse > horseHealth) toHorse = horseHealth;
            return (damage - toHorse, toHorse);
        }

        /// <summary>Distance check for catching a wild horse; the server allows a little slack.</summary>
        public static bool CanCatchWild(float flatDistance, bool server) =>
            flatDistance <= WildReach + (server ? WildServerSlack : 0f);
    }
}
