namespace DRAVOLIN.Core
{
    /// <summary>Resource node rules – groves and silver mines.</summary>
    public static class NodeRules
    {
        /// <summary>Wood in one grove.</summary>
        public const int TreeWood = 50;

        /// <summary>Silver in one mine.</summary>
        public const int MineSilver = 600;

        /// <summary>
        /// Every kind other than Mine falls back to the grove amount.
        /// </summary>
        public static int Capacity(NodeKind kind) => kind == NodeKind.Mine ? MineSilver : TreeWood;

        /// <summary>One worker's trip: takes at most perTrip from what is still in the node.</summary>
        public static int Take(int left, int perTrip, out int newLeft)
        {
            if (left <= 0 || perTrip <= 0)
            {
                // Negative stock is clamped to zero. Nothing is taken from an empty node or for a
                // non-positive perTrip.
                newLeft = left < 0 ? 0 : left;
                return 0;
            }
            // The last trip takes only what is left: with 30 left and 20 per trip, the trip takes
            // 20 and leaves 10, and the next takes 10.
            int cut = perTrip < left ? perTrip : left;
            newLeft = left - cut;
            return cut;
        }

        /// <summary>How many parts of the node model are visible: all when full, at least one while anything is left.</summary>
        public static int VisibleParts(int left, int capacity, int parts)
        {
            if (parts <= 0 || capacity <= 0 || left <= 0) return 0;
            if (left >= capacity) return parts;
            // Rounding up keeps a nearly exhausted node visible. 1 of 50 with 4 parts gives (4 +
            // 49) / 50 = 1, and 26 of 50 gives 153 / 50 = 3.
            int visible = (left * parts + capacity - 1) / capacity; // rounding up
            return visible < 1 ? 1 : (visible > parts ? parts : visible);
        }

        /// <summary>Messages for exhausted nodes.</summary>
        public const string ForestClearedKey = "A grove has been cut down";
        public const string MineExhaustedKey = "A silver mine is exhausted";
    }
}
