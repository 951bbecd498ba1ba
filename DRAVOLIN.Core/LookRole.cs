/*
 * Eight look roles; Settler is zero and the default value.
 */
namespace DRAVOLIN.Core
{
    public enum LookRole : byte
    {
        Settler,
        Pistolero,
        ShotgunMexican,
        RifleDeputy,
        Doctor,
        Outlaw,
        Gunslinger,
        Marshal,
    }
}
