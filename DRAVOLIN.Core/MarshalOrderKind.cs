/*
 * Two marshal order kinds; Take is zero and the default.
 */
namespace DRAVOLIN.Core
{
    public enum MarshalOrderKind : byte { Take, Hold }
}
