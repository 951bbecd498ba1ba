/*
 * Clock events; None is zero and the default for a new field.
 */
namespace DRAVOLIN.Core
{
    public enum ClockEvent : byte { None, Started, Half, Final, Stopped }
}
