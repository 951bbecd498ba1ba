namespace DRAVOLIN.Core
{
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
    }
}
