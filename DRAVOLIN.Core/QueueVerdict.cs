/*
 * Four queue verdicts; Now is zero, the value a zeroed field holds.
 */
namespace DRAVOLIN.Core
{
    public enum QueueVerdict : byte { Now, Queued, Full, AfterJob }
}
