/*
 * Byte-backed enum with two alarm kinds; its default, zero, is Settlers.
 */
namespace DRAVOLIN.Core
{
    public enum AlarmKind : byte { Settlers, Building }
}
