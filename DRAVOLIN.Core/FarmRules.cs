/*
 * Farm constants: capture radius, dollars per tick while held, and the two ownership messages.
 */
namespace DRAVOLIN.Core
{
    public static class FarmRules
    {
        public const float Radius = 12f;
        public const int DollarsPerTick = 7;
        public const string MsgOurs = "We hold the farm – it pays dollars";
        public const string MsgTheirs = "The enemy took the farm";
    }
}
