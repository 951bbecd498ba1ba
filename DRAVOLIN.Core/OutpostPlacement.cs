namespace DRAVOLIN.Core
{
    /// <summary>
    /// Ok is the zero value, so a default-initialised result reads as success.
    /// </summary>
    public enum OutpostPlacement : byte
    {
        Ok,
        LimitReached,
        NoResources,
        TooCloseToHome,
        TooCloseToEnemy,
        Blocked,
        // The camp core's production queue is full: the caravan cannot be ordered now.
        QueueFull,
    }
}
