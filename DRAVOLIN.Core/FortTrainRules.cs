/*
 * Message strings for the fort train: one when it arrives, two naming which side now holds the
 * station.
 */
namespace DRAVOLIN.Core
{
    public static class FortTrainRules
    {
        public const string MsgArrived = "Showdown: an armoured train halted at the station – its Gatling serves whoever holds the station";
        public const string MsgOursNow = "We hold the station – the fort train's Gatling fires for us";
        public const string MsgTheirsNow = "The enemy holds the station – the fort train's Gatling fires at us";
    }
}
