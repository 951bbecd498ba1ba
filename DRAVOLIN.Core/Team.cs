namespace DRAVOLIN.Core
{
    /// <summary>
    /// Four teams; None is zero, so a zeroed field belongs to none.
    /// </summary>
    public enum Team : byte { None, Red, Blue, Bandits }
}
