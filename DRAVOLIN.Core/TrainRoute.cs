namespace DRAVOLIN.Core
{
    /// <summary>A freight line through Dusty Creek: where the train is on its run past the station.</summary>
    public static class TrainRoute
    {
        /// <summary>How far from the station the train is when away.</summary>
        public const float Distance = 900f;

        /// <summary>Seconds of the approach, from the whistle to the station.</summary>
        public const float ApproachSeconds = 40f;

        /// <summary>Seconds from leaving the station to being away again.</summary>
        public const float DepartSeconds = 40f;

        /// <summary>How long it stands in the station.</summary>
        public const float DwellSeconds = 8f;

        /// <summary>The last of the approach is slowed down: the brake whine.</summary>
        public const float BrakeSeconds = 6f;

        /// <summary>Along-the-line offset from the station (negative before it): where the train is.</summary>
        public static float Offset(float arrivesIn, out Phase phase)
        {
            // A zero or negative arrival time means the train is away, at the far end before the
            // station.
            if (arrivesIn <= 0f)
            {
                phase = Phase.Away;
                return -Distance;
            }
            if (arrivesIn <= ApproachSeconds)
            {
                // Quadratic in the time left, so it slows into the station: 20 s out gives -225.
                float k = arrivesIn / ApproachSeconds;
                phase = Phase.Approaching;
                return -Distance * k * k;
            }
            // Standing covers arrivesIn 592 to 600 and departing 552 to 592; everything between 40
            // and 552 is away.
            float leaving = 600f - arrivesIn;
            if (leaving >= 0f && leaving <= DwellSeconds)
            {
                phase = Phase.Standing;
                return 0f;
            }
            if (leaving > DwellSeconds && leaving <= DwellSeconds + DepartSeconds)
            {
                // Speeds up as it leaves: 20 s after the dwell it is 225 past the station.
                float k = (leaving - DwellSeconds) / DepartSeconds;
                phase = Phase.Departing;
                return Distance * k * k;
            }
            phase = Phase.Away;
            return -Distance;
        }

        /// <summary>
        /// The last 6 s before arrival, with 0 itself excluded.
        /// </summary>
        public static bool Braking(float arrivesIn)
        {
            return arrivesIn > 0f && arrivesIn <= BrakeSeconds;
        }

        public enum Phase : byte
        {
            Away,
            Approaching,
            Standing,
            Departing,
        }
    }
}
