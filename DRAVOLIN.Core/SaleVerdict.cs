/*
 * Four sale verdicts; Ok is zero and the default value.
 */
namespace DRAVOLIN.Core
{
    public enum SaleVerdict : byte { Ok, NoMarket, NotEnough, Over }
}
