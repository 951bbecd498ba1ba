/*
 * Three marker kinds; Attack is zero, so it is the default.
 */
namespace DRAVOLIN.Core
{
    public enum MarkerKind : byte { Attack, Defend, Rally }
}
