/*
 * Three market goods as bytes: Wood zero, Food one, Silver two.
 */
namespace DRAVOLIN.Core
{
    public enum MarketGood : byte { Wood, Food, Silver }
}
