namespace DRAVOLIN.Core
{
    /// <summary>What the policy can ask the game to do. The host carries it out.</summary>
    public enum AiStep : byte
    {
        /// <summary>
        /// No member has value 1, and the explicit numbers survive reordering members.
        /// </summary>
        None = 0,
        Upgrade = 2,          // go to the next age
        Build = 3,
        HireGunman = 4,
        HireDoctor = 5,
    }
}
