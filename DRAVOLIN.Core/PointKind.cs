/*
 * Eight point kinds; Base is zero, the default for a zeroed field.
 */
namespace DRAVOLIN.Core
{
    public enum PointKind : byte
    {
        Base,
        Sawmill,
        Ranch,
        Farm,
        Mine,
        Lode,
        Quarter,
        Station,
    }
}
