/*
 * Train outcomes; None is zero, the value of a zeroed field.
 */
namespace DRAVOLIN.Core
{
    public enum TrainOutcome : byte { None, Delivered, LeftEmpty }
}
