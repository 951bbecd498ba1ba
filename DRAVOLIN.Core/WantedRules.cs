using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>One standing offer: who posted it and on what.</summary>
    public readonly struct WantedPoster
    {
        /// <summary>Which side is paying out.</summary>
        public readonly Team Team;

        /// <summary>The avatar or structure identity behind the offer.</summary>
        public readonly int TargetId;

        /// <summary>What kind of target the player chose.</summary>
        public readonly WantedTarget Kind;

        /// <summary>Gold offered for the kill.</summary>
        public readonly int Reward;

        /// <summary>When the advert expires in match seconds.</summary>
        public readonly float Until;

        /// <summary>Builds one offer.</summary>
        public WantedPoster(Team team, int targetId, WantedTarget kind, int reward, float until)
        {
            // The reward is stored as given; Post always passes the same figure that was paid.
            Team = team;
            TargetId = targetId;
            Kind = kind;
            Reward = reward;
            Until = until;
        }
    }

    /// <summary>
    /// Price list for the enemy's head: the cost of posting, what it is worth to whoever
    /// brings it down, how long it stands, and the rules for staying in the list.
    /// Everything is plain data with no engine types, so the balance can be checked by the tests.
    /// </summary>
    public static class WantedRules
    {
        /// <summary>Most offers up at one time per team.</summary>
        public const int MaxActive = 2;

        /// <summary>The offer comes down after this long, whether the target is dead or not.</summary>
        public const float Seconds = 150f;

        /// <summary>A marker is put on a chosen target this often.</summary>
        public const float SpotEverySeconds = 2f;

        /// <summary>Shown while the player is arming the offer.</summary>
        public const string MsgArm = "Wanted: click on an enemy to put a price on its head";

        /// <summary>Player can only put a bounty on enemy people or buildings.</summary>
        public const string MsgNotHostile = "Only enemies can be wanted";

        /// <summary>Same target cannot have two posters.</summary>
        public const string MsgAlreadyWanted = "There is already a price on that head";

        /// <summary>There is a finite number of posters your team can have active.</summary>
        public const string MsgTooMany = "Only {0} posters at a time";

        /// <summary>The marshal's head can only be wanted once per match.</summary>
        public const string MsgMarshalUsed = "The enemy marshal can be wanted only once per match";

        /// <summary>Gold is paid when the offer goes up.</summary>
        public const string MsgNoResources = "Not enough resources – missing {0}";

        /// <summary>The board shows the poster after the player's team pays.</summary>
        public const string MsgPostedOurs = "Wanted: {0} – ${1} for whoever brings it down";

        /// <summary>Enemy teams see the same thing from the enemy's angle.</summary>
        public const string MsgPostedTheirs = "The enemy put a price on our {0}!";

        /// <summary>A gunslinger's own kill of a wanted target.</summary>
        public const string MsgClaimedOurs = "Bounty collected: {0} – ${1}";

        /// <summary>The other side's gunslinger collects on their bounty.</summary>
        public const string MsgClaimedTheirs = "Bounty hunters got our {0}";

        /// <summary>Poster expired without a kill.</summary>
        public const string MsgExpired = "The poster on {0} came down";

        /// <summary>Gold for bringing the target down. Gunslinger 70, a building 60,
        /// the marshal 250, anything else 40.</summary>
        public static int PriceOf(WantedTarget kind)
        {
            // The price is both what posting costs and what the bounty pays, so the marshal's 250
            // goes out when posted and, on a qualifying kill, 250 comes back.
            switch (kind)
            {
                case WantedTarget.Gunslinger: return 70;
                case WantedTarget.Building: return 60;
                case WantedTarget.Marshal: return 250;
                default: return 40;
            }
        }

        /// <summary>Posting costs the reward in gold, paid when the poster goes up,
        /// however it ends.</summary>
        public static Cost CostOf(WantedTarget kind) => new Cost(0, 0, PriceOf(kind), 0);

        /// <summary>
        /// Whether a target may be wanted: hostile and not already wanted, fewer than
        /// <see cref="MaxActive"/> posters up, the marshal only once, and the price affordable.
        /// </summary>
        public static WantedBlock Check(WantedTarget kind, bool hostile, bool alreadyWanted,
            int active, bool marshalUsed, Treasury treasury)
        {
            // The order of these tests decides which refusal the player reads when several apply;
            // a friendly target is reported as such even when the team is also broke.
            if (!hostile) return WantedBlock.NotHostile;
            if (alreadyWanted) return WantedBlock.AlreadyWanted;
            if (active >= MaxActive) return WantedBlock.TooMany;
            if (kind == WantedTarget.Marshal && marshalUsed) return WantedBlock.MarshalUsed;
            // A missing treasury reads as not enough resources, so Post never spends from null.
            if (treasury == null || !treasury.CanAfford(CostOf(kind))) return WantedBlock.NoResources;
            return WantedBlock.Ok;
        }

        /// <summary>Journal line for a refused offer.</summary>
        public static string MessageKey(WantedBlock b)
        {
            switch (b)
            {
                case WantedBlock.NotHostile: return MsgNotHostile;
                case WantedBlock.AlreadyWanted: return MsgAlreadyWanted;
                // This line and NoResources carry a {0} the caller must fill.
                case WantedBlock.TooMany: return MsgTooMany;
                case WantedBlock.MarshalUsed: return MsgMarshalUsed;
                case WantedBlock.NoResources: return MsgNoResources;
                // Ok, and any value not listed, has no line and gives null.
                default: return null;
            }
        }
    }

    /// <summary>
    /// Up to two posters per team at a time, one on any target. Pure data plus the rules
    /// that touch it – no engine types, nothing that happens by itself: the offer goes up
    /// when a player pays, and comes down on a timer or when someone brings the target
    /// down. <see cref="Post"/> refuses once a team has its posters up (<see cref="WantedBlock.TooMany"/>).
    /// </summary>
    public sealed class WantedBoard
    {
        readonly List<WantedPoster> _posters = new List<WantedPoster>();
        /// <summary>
        /// Posters of both teams share this one list, in the order they went up.
        /// </summary>
        public IReadOnlyList<WantedPoster> Posters => _posters;

        /// <summary>
        /// Set when the poster goes up and cleared only by Clear, so an expired or claimed marshal
        /// poster still uses up the team's one chance.
        /// </summary>
        bool _redMarshal;   // one marshal bounty per team, whoever posts it
        bool _blueMarshal;

        public int ActiveFor(Team team)
        {
            int n = 0;
            foreach (var p in _posters)
                if (p.Team == team) n++;
            return n;
        }

        public bool IsWanted(int targetId)
        {
            foreach (var p in _posters)
                if (p.TargetId == targetId) return true;
            return false;
        }

        /// <summary>
        /// Any team other than Red or Blue reads as never having used it.
        /// </summary>
        public bool MarshalUsed(Team team) => team == Team.Red ? _redMarshal : team == Team.Blue && _blueMarshal;

        public WantedBlock Check(Team team, WantedTarget kind, bool hostile, int targetId, Treasury treasury)
            => WantedRules.Check(kind, hostile, IsWanted(targetId), ActiveFor(team), MarshalUsed(team), treasury);

        /// <summary>
        /// Pays the price and puts the offer up. Anything that refuses returns the reason
        /// and touches nothing.
        /// </summary>
        public WantedBlock Post(Team team, int targetId, WantedTarget kind, bool hostile,
            Treasury treasury, float now)
        {
            var block = Check(team, kind, hostile, targetId, treasury);
            if (block != WantedBlock.Ok) return block;
            // Spending can still fail after the affordability check, in which case no poster goes
            // up and no marshal flag is set.
            if (!treasury.TrySpend(WantedRules.CostOf(kind))) return WantedBlock.NoResources;
            _posters.Add(new WantedPoster(team, targetId, kind, WantedRules.PriceOf(kind), now + WantedRules.Seconds));
            if (kind == WantedTarget.Marshal)
            {
                if (team == Team.Red) _redMarshal = true;
                else if (team == Team.Blue) _blueMarshal = true;
            }
            return WantedBlock.Ok;
        }

        /// <summary>
        /// A dead avatar behind an offer: removes it and says whether its killer brings the
        /// money home – a gunslinger of the team that posted it (anyone else who felled the
        /// target only takes the poster down).
        /// </summary>
        public bool Resolve(int targetId, Team killerTeam, bool killerIsGunslinger, out WantedPoster poster)
        {
            // Removes only the first match; Post's checks keep a second poster on the same target
            // from ever being added.
            for (int i = 0; i < _posters.Count; i++)
            {
                if (_posters[i].TargetId != targetId) continue;
                poster = _posters[i];
                _posters.RemoveAt(i);
                // The poster comes down for any killer; only a gunslinger of the posting team
                // collects.
                return killerIsGunslinger && killerTeam == poster.Team;
            }
            poster = default;
            return false;
        }

        /// <summary>Lifts every offer past its time and collects them into <paramref name="expired"/>.</summary>
        public void Expire(float now, List<WantedPoster> expired)
        {
            // Walking backwards keeps RemoveAt from skipping the next poster; expired ones are
            // therefore added newest first.
            for (int i = _posters.Count - 1; i >= 0; i--)
                if (now >= _posters[i].Until)
                {
                    // A null list is allowed and just discards the lifted posters.
                    expired?.Add(_posters[i]);
                    _posters.RemoveAt(i);
                }
        }

        /// <summary>New match.</summary>
        public void Clear()
        {
            _posters.Clear();
            _redMarshal = _blueMarshal = false;
        }
    }
}
