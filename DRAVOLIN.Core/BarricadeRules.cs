/*
 * Constants for barricades: their hit points and the message when one breaks.
 */
namespace DRAVOLIN.Core
{
    public static class BarricadeRules
    {
        public const int Health = 120;
        public const string MsgBroken = "A barricade was blown apart";
    }
}
