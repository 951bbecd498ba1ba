/*
 * Surrender results; None is zero, so a zeroed field reports none.
 */
namespace DRAVOLIN.Core
{
    public enum SurrenderResult : byte { None, Pending, Passed, Failed }
}
