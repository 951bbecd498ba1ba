/*
 * Research results; Ok is zero, the other seven values follow it.
 */
namespace DRAVOLIN.Core
{
    public enum ResearchBlock : byte
    {
        Ok,
        Unknown,
        Owned,
        OnTheWay,
        NoTelegraph,
        NeedsEra,
        Busy,
        NoResources,
    }
}
