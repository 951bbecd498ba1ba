namespace DRAVOLIN.Core
{
    /// <summary>What the first steps report; see FirstStepRules.</summary>
    public enum FirstStepEvent : byte
    {
        /// <summary>
        /// None is 0, so a default FirstStepEvent reports nothing.
        /// </summary>
        None,
        Done,
        Skipped,
        Finished,
    }
}
