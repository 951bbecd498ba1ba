namespace DRAVOLIN.Core
{
    public enum HireBlock : byte
    {
        Ok,
        PopulationFull,
        NeedsBuilding,
        NeedsEra,
        NoResources,
        QueueFull,
    }
}
