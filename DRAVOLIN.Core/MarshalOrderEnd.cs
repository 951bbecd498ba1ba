/*
 * How a marshal order ended; None is zero, the default value.
 */
namespace DRAVOLIN.Core
{
    public enum MarshalOrderEnd : byte
    {
        None,
        Done,
        Unpaid,
        Expired,
        Lost,
        Quiet,
    }
}
