/*
 * Six techs, numbered zero (Cartridges) to five (TownMilitia) as bytes.
 */
namespace DRAVOLIN.Core
{
    public enum Tech : byte
    {
        Cartridges,
        QuickLoaders,
        LeatherVests,
        SteelTools,
        MailOrderHomes,
        TownMilitia,
    }
}
