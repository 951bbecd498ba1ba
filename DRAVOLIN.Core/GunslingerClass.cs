namespace DRAVOLIN.Core
{
    /// <summary>
    /// Members are numbered in order from 0 and stored as a byte. Reordering or inserting members
    /// changes the stored values, so add new ones at the end.
    /// </summary>
    public enum GunslingerClass : byte
    {
        Deputy,
        Sharpshooter,
        Dynamiter,
        Doc,
        Rider,
        Gunner,
        Shotgunner,
        // The carpenter: holds the use key at a damaged own building to repair it.
        Carpenter,
    }
}
