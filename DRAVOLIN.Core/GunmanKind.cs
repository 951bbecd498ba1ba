/*
 * Three gunman kinds, numbered zero to two in declared order.
 */
namespace DRAVOLIN.Core
{
    public enum GunmanKind : byte { Pistolero, ShotgunMexican, RifleDeputy }
}
