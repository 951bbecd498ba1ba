/*
 * Eight look models, numbered zero (Badguy) to seven (Woman).
 */
namespace DRAVOLIN.Core
{
    public enum LookModel : byte
    {
        Badguy,
        BusinessMan,
        Cowboy,
        Cowgirl,
        Gunman,
        SaloonGirl,
        Sheriff,
        Woman,
    }
}
