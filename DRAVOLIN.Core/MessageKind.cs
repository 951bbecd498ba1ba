/*
 * Three message kinds; Info is zero, the default for a field.
 */
namespace DRAVOLIN.Core
{
    public enum MessageKind : byte { Info, Alarm, Good }
}
