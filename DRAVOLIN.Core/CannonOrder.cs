/*
 * Byte result codes for a cannon order; zero, Ok, is the default.
 */
namespace DRAVOLIN.Core
{
    public enum CannonOrder : byte
    {
        Ok,
        NeedsEra,
        NeedsSheriff,
        LimitReached,
        QueueFull,
        PopulationFull,
        NoResources,
    }
}
