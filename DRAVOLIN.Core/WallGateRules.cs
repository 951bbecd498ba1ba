namespace DRAVOLIN.Core
{
    /// <summary>Palisade gates: a hole in the wall that works like a door.</summary>
    public static class WallGateRules
    {
        public const int Health = 360;

        public const float Width = 6f; // the gap in the palisade

        public const float Height = 3.4f;

        public const float Depth = 0.8f;

        /// <summary>Distance from the gate pivot under which a walking man opens it.</summary>
        public const float OpenRadius = 5f;

        /// <summary>How long the gate stays open after the last man under OpenRadius.</summary>
        public const float StayOpenSeconds = 1.2f;

        public static readonly Cost BuildCost = new Cost(30, 0, 0, 0);

        public const float SwingDegrees = 100f;

        public const float SwingSeconds = 0.7f;

        /// <summary>Buildings close enough to a gate that a palisade gate may replace them.</summary>
        public const float ReplaceRadius = 3f;

        public static bool CanReplace(BuildingType t)
        {
            // Only fence pieces may be swapped for a gate.
            return t == BuildingType.Palisade || t == BuildingType.StoneWall;
        }

        public static bool ShouldOpen(float secondsSinceFriendNear)
        {
            // Inclusive: the gate still counts as open at exactly 1.2 s.
            return secondsSinceFriendNear <= StayOpenSeconds;
        }

        public static float Swing(float angle, bool open, float dt)
        {
            float target = open ? SwingDegrees : 0f;
            // About 143 degrees a second, so a full swing takes 0.7 s.
            float step = SwingDegrees / SwingSeconds * dt;
            if (angle < target)
            {
                // Snaps to the target instead of passing it; once at the target, the angle stays
                // put.
                return angle + step >= target ? target : angle + step;
            }
            return angle - step <= target ? target : angle - step;
        }

        public static bool AiWantsGate(int fencePieces, int gates)
        {
            // One gate from 12 pieces, then another every 18 after: 12 gives 1, 30 gives 2, 48
            // gives 3. Below 12, none.
            return fencePieces >= AiFirstGateAt && gates < 1 + (fencePieces - AiFirstGateAt) / AiPiecesPerGate;
        }

        public const string Hint = "your people pass, enemies have to break it; put it on a fence piece to replace it";

        public const int AiFirstGateAt = 12;

        public const int AiPiecesPerGate = 18;

        public const float AiGateSpacing = 14f;
    }
}
