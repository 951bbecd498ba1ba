/*
 * Ranch constants: dollars per tick, a minimum respawn time in seconds, a sight radius, and two
 * capture messages.
 */
namespace DRAVOLIN.Core
{
    public static class RanchRules
    {
        public const int DollarsPerTick = 6;
        public const float MinRespawnSeconds = 3f;
        public const float SightRadius = 45f;
        public const string CapturedOursKey = "We hold the ranch: dollars from the cattle.";
        public const string CapturedTheirsKey = "The enemy took the ranch.";
    }
}
