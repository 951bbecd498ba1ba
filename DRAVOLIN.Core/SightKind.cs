/*
 * Eight sight kinds; Gunslinger is zero and the default value.
 */
namespace DRAVOLIN.Core
{
    public enum SightKind : byte
    {
        Gunslinger,
        Marshal,
        Deputy,
        Settler,
        Doctor,
        Building,
        Tower,
        Outpost,
    }
}
