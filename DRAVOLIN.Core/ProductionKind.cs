/*
 * Eight production kinds; Settler is zero and the default for a field.
 */
namespace DRAVOLIN.Core
{
    public enum ProductionKind : byte
    {
        Settler,
        Deputy,
        Doctor,
        Shotgunner,
        Rifleman,
        Caravan,
        Cannon,
        Gatling,
    }
}
