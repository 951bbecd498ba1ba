/*
 * Wanted results; Ok is zero, followed by five other byte values.
 */
namespace DRAVOLIN.Core
{
    public enum WantedBlock : byte
    {
        Ok,
        NotHostile,
        AlreadyWanted,
        TooMany,
        MarshalUsed,
        NoResources,
    }
}
