/*
 * Death causes; Unknown is zero, the value a zeroed field holds.
 */
namespace DRAVOLIN.Core
{
    public enum DeathCause : byte
    {
        Unknown,
        Revolver,
        Rifle,
        Shotgun,
        Dynamite,
        BarbedWire,
        Wilderness,
        Knife,
    }
}
