/*
 * Nine unit slots as bytes; Settler is zero and Doctor is eight.
 */
namespace DRAVOLIN.Core
{
    public enum UnitSlot : byte
    {
        Settler,
        Pistolero,
        Shotgunner,
        Rifleman,
        Caravan,
        Cannon,
        Miner,
        Gatling,
        Doctor,
    }
}
