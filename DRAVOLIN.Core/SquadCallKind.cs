/*
 * Three squad call kinds, numbered zero to two in declared order.
 */
namespace DRAVOLIN.Core
{
    public enum SquadCallKind : byte { AskEscort, NeedOrders, UnderFire }
}
