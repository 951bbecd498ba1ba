using FishNet.Broadcast;

namespace DRAVOLIN
{
    /// <summary>Ask the host to roll the loot of the animal with this id.</summary>
    public struct AnimalLootRequest : IBroadcast
    {
        /// <summary>
        /// Identifies the animal whose loot the host should roll.
        /// </summary>
        public int Id;
        public bool Done;
    }
}
