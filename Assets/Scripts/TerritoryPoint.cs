/*
 * The server counts red and blue men within the capture radius each frame and feeds them into a
 * CapturePoint model. It then mirrors the model's progress, contested flag and owner into synced
 * values, which every peer reads through the public properties. When the owner changes to a team,
 * an observers RPC tells each client's local player, worded as good or alarm news by team. Every
 * instance repaints its pennant whenever the synced owner differs from the one last painted.
 * Ticking stops once the match has a winner.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// One capture point in a match. The server ticks the capture and shares what everyone sees:
    /// whose it is, how far the capture has got, whether it is contested and whether it is supplied.
    /// The pennant shows the owner's colour.
    /// </summary>
    public class TerritoryPoint : NetworkBehaviour
    {
        public PointKind Kind = PointKind.Sawmill;

        /// <summary>
        /// Holds only networked points: they are added on network start and removed on network
        /// stop, and the Contains check keeps a second start from adding a duplicate.
        /// </summary>
        public static readonly List<TerritoryPoint> All = new List<TerritoryPoint>();

        #region — Synced state —

        /// <summary>
        /// The owner is synced as the byte cast of Core.Team, so team values must fit in a byte.
        /// </summary>
        public readonly SyncVar<byte> _owner = new SyncVar<byte>(0);
        public readonly SyncVar<float> _progress = new SyncVar<float>(0f);        // -1 Blue, +1 Red
        public readonly SyncVar<bool>  _contested = new SyncVar<bool>(false);
        public readonly SyncVar<bool>  _supplied = new SyncVar<bool>(false);
        public Core.Team Owner => (Core.Team)_owner.Value;
        public float Progress => _progress.Value;
        public bool Contested => _contested.Value;
        public bool Supplied => _supplied.Value;

        #endregion

        public Renderer Pennant;

        readonly CapturePoint _point = new CapturePoint();
        /// <summary>
        /// This is the owner last painted on the pennant, and Update repaints only when Owner
        /// differs from it, so the 255 start forces a first paint for any owner other than 255.
        /// </summary>
        Core.Team _shown = (Core.Team)255;

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Starting on the server clears the model and every synced value, so a point begins
            // neutral, uncontested and unsupplied.
            _point.Reset();
            _owner.Value = (byte)Core.Team.None;
            _progress.Value = 0f;
            _contested.Value = false;
            _supplied.Value = false;
        }

        public void ServerSetSupplied(bool on) { if (_supplied.Value != on) _supplied.Value = on; }

        private void Update()
        {
            // Only the server runs capture; clients only react to the synced owner below.
            if (IsServerInitialized) ServerTick();
            if (Pennant != null && _shown != Owner)
            {
                _shown = Owner;
                _mpb ??= new MaterialPropertyBlock();
                // Red and Blue take the team colour; any other owner, None included, gets a pale
                // neutral.
                Color c = Owner == Core.Team.Red || Owner == Core.Team.Blue
                    ? Unit.TeamColor(Owner) : new Color(0.9f, 0.88f, 0.8f);
                _mpb.SetColor("_BaseColor", c);
                Pennant.SetPropertyBlock(_mpb);
            }
        }

        MaterialPropertyBlock _mpb;

        void ServerTick()
        {
            var state = MatchState.Instance;
            if (state == null || state.Winner != Core.Team.None) return;
            GameServer.CountMenAt(transform.position, CapturePoint.Radius, out int red, out int blue);
            // The owner is captured before the tick and compared after it to detect a change.
            var was = _point.Owner;
            _point.Tick(red, blue, Time.deltaTime);

            // Progress is synced only after it drifts more than 0.01, which cuts updates. Exact ±1
            // is always written so a finished capture arrives exactly. For example, with 0.995
            // synced and the model at 1.0, the gap is 0.005, but the equality check still writes
            // 1.
            if (Mathf.Abs(_progress.Value - _point.Progress) > 0.01f ||
                _point.Progress == 1f || _point.Progress == -1f)
                _progress.Value = _point.Progress;
            if (_contested.Value != _point.Contested) _contested.Value = _point.Contested;
            if (_point.Owner == was) return;

            _owner.Value = (byte)_point.Owner;
            Debug.Log($"[DRAVOLIN] {Kind} {name}: {was} -> {_point.Owner}");
            // Only a capture by a team is announced; falling back to None changes the owner
            // silently.
            if (_point.Owner != Core.Team.None) RpcTaken((byte)_point.Owner);
        }

        [ObserversRpc]
        void RpcTaken(byte team)
        {
            var me = PlayerAvatar.Local;
            if (me == null) return;
            // Matching the local player's team picks the good message, otherwise the alarm, both
            // naming the point and placing it at its position.
            bool ours = me.Team == (Core.Team)team;
            GameHud.Announce(Loc.F(ours ? "Territory captured: {0}" : "The enemy took a point: {0}", Loc.T(TerritoryRules.Name(Kind))),
                ours ? MessageKind.Good : MessageKind.Alarm, transform.position);
        }
    }
}
