namespace DRAVOLIN
{
    /// <summary>What a shot slammed into, so FX can show a spark, a chip or chunks of the right material.</summary>
    public enum ImpactSurface : byte
    {
        /// <summary>
        /// Byte-backed, so values run 0 to 3 in this order.
        /// </summary>
        Dust,
        Wood,
        Stone,
        Blood
    }
}
