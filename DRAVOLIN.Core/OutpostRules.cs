namespace DRAVOLIN.Core
{
    /// <summary>
    /// Forward camps: a home point far out in the valley, from which bought horses
    /// spawn instead of the camp core. A caravan is ordered, driven out and set up as
    /// a camp where it stands. Nothing here knows the game: the positions and the
    /// treasury come in as plain numbers.
    /// </summary>
    public static class OutpostRules
    {
        /// <summary>How many forward camps one team may hold – owned ones and caravans on the way together.</summary>
        public const int MaxPerTeam = 3;
        /// <summary>How long the caravan takes to be ready at the camp core.</summary>
        public const float CaravanSeconds = 20f;
        /// <summary>How long the camp takes to build itself up.</summary>
        public const float DeploySeconds = 8f;
        /// <summary>Health of the horse the caravan is.</summary>
        public const int CaravanHealth = 300;
        /// <summary>How fast the caravan is driven, in metres a second.</summary>
        public const float CaravanSpeed = 3.6f;

        public const string MsgCaravanOrdered = "Caravan ordered at the camp core";
        public const string MsgCaravanReady = "The caravan is ready – drive it out and press C to set up camp";
        public const string MsgSelectCaravan = "Caravan selected – drive it with RMB, C sets up camp where it stands";
        public const string MsgDeployed = "Setting up the forward camp";
        public const string MsgOneCamp = "Only one forward camp or caravan at a time";
        public const string MsgDeployHome = "Too close to the settlement – drive at least {0} m out";
        public const string MsgDeployEnemy = "Too close to the enemy settlement";
        public const string MsgDeployBlocked = "No room to set up camp here";

        /// <summary>Health of a forward camp.</summary>
        public const int Health = 350;
        /// <summary>How far from the settlement a forward camp may be set up.</summary>
        public const float MinDistanceFromHome = 45f;
        /// <summary>How far from a known enemy settlement.</summary>
        public const float MinDistanceFromEnemy = 90f;
        /// <summary>Within this distance of an enemy the spot is contested.</summary>
        public const float ContestedRadius = 14f;

        /// <summary>
        /// Whether a caravan can be ordered: camps, caravans on the way and queued ones all
        /// count toward the limit, and the build cost has to be affordable.
        /// </summary>
        public static OutpostPlacement CanOrderCaravan(int camps, int caravans, int queued, Treasury treasury)
        {
            // The checks run in this order, so a team at its limit hears about the limit even if
            // it also can't pay. Example: 2 camps and 1 caravan on the way already fill the 3.
            if (camps + caravans + queued >= MaxPerTeam) return OutpostPlacement.LimitReached;
            if (treasury == null || !treasury.CanAfford(BuildCost)) return OutpostPlacement.NoResources;
            return OutpostPlacement.Ok;
        }

        /// <summary>The spot test for setting one up where it stands.</summary>
        public static OutpostPlacement CanDeploy(int camps, float x, float z,
            float homeX, float homeZ, float enemyX, float enemyZ)
        {
            // Only set-up camps count here; caravans are not part of this sum.
            if (camps >= MaxPerTeam) return OutpostPlacement.LimitReached;
            // Squared distances spare the square root: 45 m becomes 2025 and 90 m becomes 8100. A
            // point exactly at the minimum passes.
            if (DistSq(x, z, homeX, homeZ) < MinDistanceFromHome * MinDistanceFromHome) return OutpostPlacement.TooCloseToHome;
            if (DistSq(x, z, enemyX, enemyZ) < MinDistanceFromEnemy * MinDistanceFromEnemy) return OutpostPlacement.TooCloseToEnemy;
            return OutpostPlacement.Ok;
        }

        /// <summary>Where a camp of a team may be placed – each team reckons its own camps.</summary>
        public static OutpostPlacement Check(int existing, Treasury treasury,
            float x, float z, float homeX, float homeZ, float enemyX, float enemyZ)
        {
            // A negative count is refused the same way as a full one.
            if (existing < 0 || existing >= MaxPerTeam) return OutpostPlacement.LimitReached;
            if (treasury == null || !treasury.CanAfford(BuildCost)) return OutpostPlacement.NoResources;
            if (DistSq(x, z, homeX, homeZ) < MinDistanceFromHome * MinDistanceFromHome) return OutpostPlacement.TooCloseToHome;
            if (DistSq(x, z, enemyX, enemyZ) < MinDistanceFromEnemy * MinDistanceFromEnemy) return OutpostPlacement.TooCloseToEnemy;
            return OutpostPlacement.Ok;
        }

        public static readonly Cost BuildCost = new Cost(50, 0, 25, 0);

        /// <summary>
        /// Whether a downed gunman may come back up where it lies: still standing and
        /// clear of the enemy.
        /// </summary>
        public static bool CanRespawnAt(bool standing, float nearestEnemyDistance)
        {
            // An enemy at exactly 14 m still makes the spot contested; it has to be farther away.
            return standing && nearestEnemyDistance > ContestedRadius;
        }

        private static float DistSq(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return dx * dx + dz * dz;
        }
    }
}
