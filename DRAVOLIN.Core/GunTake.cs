/*
 * Results of taking a gun; Ok is zero, the default value.
 */
namespace DRAVOLIN.Core
{
    public enum GunTake : byte
    {
        Ok,
        NotFit,
        Busy,
        TooFar,
        Gone,
        OnTrain,
        Taken,
        EnemyGun,
        Abandoned,
    }
}
