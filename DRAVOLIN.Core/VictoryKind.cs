/*
 * Seven victory kinds; Marshal is zero and a zeroed field's value.
 */
namespace DRAVOLIN.Core
{
    public enum VictoryKind : byte
    {
        Marshal,
        Law,
        Wealth,
        Showdown,
        TimeUp,
        Fort,
        Surrender,
    }
}
