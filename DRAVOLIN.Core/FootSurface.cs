namespace DRAVOLIN.Core
{
    /// <summary>What the ground a unit is walking on is made of. The host reads it out of the world.</summary>
    public enum FootSurface : byte
    {
        /// <summary>
        /// Soft is 0, so an unset FootSurface reads as Soft.
        /// </summary>
        Soft,
        Wood,
        Stone,
    }
}
