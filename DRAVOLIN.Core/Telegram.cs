/*
 * Telegram kinds; None is zero, so a zeroed field names none.
 */
namespace DRAVOLIN.Core
{
    public enum Telegram : byte { None, FederalReinforcements, Bribe, BurnGrove }
}
