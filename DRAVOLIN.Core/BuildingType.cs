namespace DRAVOLIN.Core
{
    /// <summary>
    /// Values count up from 0 in declaration order, so a member added anywhere but last renumbers
    /// every member after it.
    /// </summary>
    public enum BuildingType : byte
    {
        Palisade,
        WoodTower,
        StoneWall,
        StoneTower,
        Storehouse,
        Outpost,
        House,
        Saloon,
        Cantina,
        SheriffOffice,
        DoctorOffice,
        Telegraph,
        BarbedWire,
        Stables,
        WallGate,
        Market,
        // The field gun: trained at the sheriff's office, never built (a build order naming it is refused).
        Cannon,
    }
}
