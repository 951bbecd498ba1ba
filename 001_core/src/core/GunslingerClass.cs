namespace DRAVOLIN.Core
{
    public enum GunslingerClass : byte
    {
        Deputy,
        Sharpshooter,
        Dynamiter,
        Doc,
        Rider,
        Gunner,
        Shotgunner,
    }
}
