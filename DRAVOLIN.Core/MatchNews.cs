/*
 * Eight match news items as bytes, numbered zero (TrainIncoming) to seven (MineExhausted).
 */
namespace DRAVOLIN.Core
{
    public enum MatchNews : byte
    {
        TrainIncoming,
        TrainDelivered,
        TrainEmpty,
        BountyWon,
        BountyTie,
        OutlawsReturned,
        ForestCleared,
        MineExhausted,
    }
}
