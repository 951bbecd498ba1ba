/*
 * Tracks supply crates that each belong to one team and hold a count of rounds. The server fills a
 * crate through ServerInit, which syncs its team and rounds, sets a despawn deadline and tells
 * clients it landed. ServerTake draws the rounds down, and Update despawns the crate once it is
 * empty or its time is up. A static list, kept current by network start and stop, lets CountFor
 * count a team's crates that still hold rounds.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The air drop in its crate: rounds for the team that called it. Empty, or
    /// once its time is up, it goes.
    /// </summary>
    public class AmmoCrate : NetworkBehaviour
    {
        [Tooltip("Pennant cloth tinted with the team colour.")]
        public Renderer Pennant;

        /// <summary>
        /// Empties the static registry so crates from an earlier session don't linger in it.
        /// </summary>
        internal static void ResetStatics() => All.Clear();
        public static readonly List<AmmoCrate> All = new List<AmmoCrate>();

        public readonly SyncVar<byte> _team = new SyncVar<byte>();
        public Core.Team Team => (Core.Team)_team.Value;
        public readonly SyncVar<short> _rounds = new SyncVar<short>(Core.CrateRules.Rounds);
        public int Rounds => _rounds.Value;
        /// <summary>
        /// Server-only despawn time; 0 means no deadline, so a crate that never went through
        /// ServerInit leaves only when emptied.
        /// </summary>
        float _goneAt;
        public static int CountFor(Core.Team team)
        {
            int n = 0;
            // Null entries are destroyed crates still in the list; crates with no rounds left are
            // not counted.
            foreach (var c in All) if (c != null && c.Team == team && c.Rounds > 0) n++;
            return n;
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // The Contains check keeps a crate from being listed twice.
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Recolours whenever the synced team changes; the direct call covers the value already
            // held at start.
            _team.OnChange += (_, __, ___) => Tint();
            Tint();
        }

        void Tint()
        {
            if (Pennant == null) return;
            var b = new MaterialPropertyBlock();
            b.SetColor("_BaseColor", Unit.TeamColor(Team));
            Pennant.SetPropertyBlock(b);
        }

        /// <summary>
        /// Server: fill the crate for a team, schedule its leaving and announce it.
        /// </summary>
        public void ServerInit(Core.Team team)
        {
            _team.Value = (byte)team;
            _rounds.Value = Core.CrateRules.Rounds;
            _goneAt = Time.time + Core.CrateRules.LifetimeSeconds;
            RpcLanded();
        }

        /// <summary>
        /// Server: hand over up to <paramref name="want"/> rounds; the crate
        /// shrinks by as much.
        /// </summary>
        public int ServerTake(int want)
        {
            if (want <= 0 || _rounds.Value <= 0) return 0;
            // Example: asking for 30 with 20 left gives 20 and leaves 0, and Update then despawns
            // the crate.
            int give = Mathf.Min(want, _rounds.Value);
            _rounds.Value = (short)(_rounds.Value - give);
            return give;
        }

        void Update()
        {
            if (!IsServerInitialized) return;
            if (_rounds.Value <= 0 || (_goneAt > 0f && Time.time >= _goneAt))
            {
                _goneAt = 0f;
                Despawn();
            }
        }

        [ObserversRpc]
        void RpcLanded()
        {
            Sfx.PlayNear(Sfx.Reload, transform.position + Vector3.up, 0.6f, 25f);
            var local = PlayerAvatar.Local;
            // Every observer hears the landing; only a local Gunslinger on the crate's team gets
            // the notice with its distance.
            if (local != null && local.Team == Team && local.Role == Core.Role.Gunslinger)
                GameHud.Announce(Loc.T("Supply crate here: ammo for the team") + " · "
                    + Core.MarkerRules.DistanceText(Vector3.Distance(local.transform.position, transform.position)),
                    Core.MessageKind.Info, transform.position);
        }
    }
}
