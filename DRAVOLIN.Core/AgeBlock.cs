namespace DRAVOLIN.Core
{
    /// <summary>Why the next aging step is refused.</summary>
    public enum AgeBlock : byte
    {
        /// <summary>
        /// Ok is 0, so a default AgeBlock means the step is allowed.
        /// </summary>
        Ok,
        Final,              // already at the last era.
        NoResources,
        NeedsRailway,
        NeedsTelegraph,
        NeedsDistricts,
    }
}
