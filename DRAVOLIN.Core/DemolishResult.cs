/*
 * Demolish results as bytes; Ok is zero and a zeroed field's value.
 */
namespace DRAVOLIN.Core
{
    public enum DemolishResult : byte
    {
        Ok,
        NotOwner,
        CampCore,
        EnemyNearby,
        AlreadyDestroyed,
    }
}
