/*
 * Five recruit kinds; Settler is zero, the default for a field.
 */
namespace DRAVOLIN.Core
{
    public enum RecruitKind : byte
    {
        Settler,
        Pistolero,
        ShotgunMexican,
        RifleDeputy,
        Doctor,
    }
}
