namespace DRAVOLIN.Core
{
    /// <summary>
    /// Implicit values from 0 in declaration order. Add new reasons after the existing ones.
    /// </summary>
    public enum HireBlock : byte
    {
        Ok,
        PopulationFull,
        NeedsBuilding,
        NeedsEra,
        NoResources,
        QueueFull,
        // The kind is not one the marshal hires at all (the settler).
        Unavailable,
    }
}
