namespace DRAVOLIN.Core
{
    /// <summary>The militia itself: a federal post's manpower lost for a while, not a unit.</summary>
    public static class MilitiaRules
    {
        public const int Points = 9;
        public const float DelaySeconds = 20f;  // from OCCUPATION, not from the last victim
        public const float RespawnSeconds = 75f;
        public const int Health = 90;
        public const string Name = "Militia";

        public const string MsgArrived = "The townsfolk took up arms at {0}";

        // The posts are FEDERAL (Team.None): holding the ground means having its flag, nothing else.
        // A holder with the militia technology gets THAT post's personnel on occupation.
        public static Team PostOwner(Team holder, byte holderTechMask)
        {
            // The post belongs to the holder only with the militia technology; otherwise it stays
            // None.
            return holder == Team.None || !ResearchRules.HasMilitia(holderTechMask) ? Team.None : holder;
        }
    }

    /// <summary>
    /// The post's occupation clock (pure; offline-playable).
    /// </summary>
    public sealed class MilitiaPosts
    {
        private readonly Team[] _owner = new Team[MilitiaRules.Points];
        private readonly float[] _dueAt = new float[MilitiaRules.Points];

        // A new owner restarts the 20 s clock and dismisses a manned post's people; a
        // Neutral post has nobody to spawn. Once spawned there is no re-spawn until the
        // owner changes again.
        public void Tick(int i, Team owner, bool manned, float now, out bool spawn, out bool dismiss)
        {
            spawn = dismiss = false;
            // Out-of-range indices yield neither spawn nor dismiss.
            if (i < 0 || i >= MilitiaRules.Points)
            {
                return;
            }
            // The tick that sees the owner change only resets; a spawn can come at the earliest on
            // a later tick.
            if (owner != _owner[i])
            {
                dismiss = manned;
                _owner[i] = owner;
                // The delay counts from the change of owner, whatever happens at the post after
                // that.
                _dueAt[i] = now + MilitiaRules.DelaySeconds;
                return;
            }
            if (owner == Team.None || manned || now < _dueAt[i])
            {
                return;
            }
            spawn = true;
            // Parks the clock, so nothing spawns again until an owner change or Lost sets a new
            // due time.
            _dueAt[i] = float.MaxValue;
        }

        // A LOST post's people come back after the respawn delay.
        public void Lost(int i, float now)
        {
            if (i >= 0 && i < MilitiaRules.Points)
            {
                // The owner is left as it is, so the next Tick after the delay spawns again for
                // the same owner.
                _dueAt[i] = now + MilitiaRules.RespawnSeconds;
            }
        }

        public Team Owner(int i)
        {
            return i >= 0 && i < MilitiaRules.Points ? _owner[i] : Team.None;
        }

        public void Reset()
        {
            for (int i = 0; i < MilitiaRules.Points; i++)
            {
                _owner[i] = Team.None;
                // With the owner None and due time 0, the first real owner starts its own 20 s
                // clock.
                _dueAt[i] = 0f;
            }
        }
    }
}
