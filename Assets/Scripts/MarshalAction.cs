/*
 * Lists the marshal's commands with implicit values, Fence at 0, so inserting or reordering a
 * member renumbers everything after it.
 */
namespace DRAVOLIN
{
    public enum MarshalAction
    {
        Fence, Tower, Lumberjack, Deputy, Miner, Doctor, Storehouse, Camp, Armory, NextAge, Gate, MarkAttack, MarkDefend, MarkRally, CancelQueue, House, Saloon, Cantina, SheriffOffice,
        DoctorOffice, Shotgunner, Rifleman, Demolish, Telegraph, Wanted, Stagecoach, BarbedWire, Telegram, Cannon, SupplyCrate, ApproveRequest, Scout, Gatling, Stables,
        ArmoredTrain, FenceGate, SelectArmy, Market, StoneWall, Militia
    }
}
