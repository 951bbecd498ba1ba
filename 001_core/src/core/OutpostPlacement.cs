namespace DRAVOLIN.Core
{
    public enum OutpostPlacement : byte
    {
        Ok,
        LimitReached,
        NoResources,
        TooCloseToHome,
        TooCloseToEnemy,
        Blocked,
    }
}
