namespace DRAVOLIN.Core {
    /// <summary>
    /// A supply crate, sent by the marshal of one of the two sides. A fixed ammo reserve the team
    /// empties like a settlement, without the unlimited guarantee, so the same mag can be resupplied
    /// over and over, but not forever.
    /// </summary>
    public static class CrateRules {
        public const int Rounds = 150;
        public const float LifetimeSeconds = 150f;
        public const int MaxActive = 3;
        public const float CooldownSeconds = 20f;

        public static readonly Cost Cost = new Cost(20, 0, 15, 0);

        public const string MsgArm = "Click on the map where the supply crate should go (RMB: cancel)";
        public const string MsgDropped = "Supply crate on the way";
        public const string MsgArrived = "Supply crate here: ammo for the team";

        public enum Block : byte { Ok, Cooldown, TooMany, NoResources, NoMarshal }

        /// <summary>
        /// Checks run in this order, so only the first failing reason is reported. sinceLast is
        /// seconds since this team's last drop, so a team that never dropped needs a value of at
        /// least 20.
        /// </summary>
        public static Block CanDrop(Team team, int active, float sinceLast, Treasury treasury)
        {
            // Only Red and Blue have a marshal. Any other team is refused before count, cooldown
            // or cost are looked at.
            if (team != Team.Red && team != Team.Blue) return Block.NoMarshal;
            if (active >= MaxActive) return Block.TooMany;
            if (sinceLast < CooldownSeconds) return Block.Cooldown;
            if (treasury == null || !treasury.CanAfford(Cost)) return Block.NoResources;
            return Block.Ok;
        }

        public static string MessageKey(Block b)
        {
            // Returns format strings with a {0} for the caller to fill. Ok has no message and gets
            // an empty string.
            switch (b) {
                case Block.Cooldown: return "The next supply crate is ready in {0} s";
                case Block.TooMany: return "Already {0} supply crates out there";
                case Block.NoResources: return "A supply crate costs {0}";
                case Block.NoMarshal: return "Only a marshal sends supply crates";
                default: return "";
            }
        }
    }
}
