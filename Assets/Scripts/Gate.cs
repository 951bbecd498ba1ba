using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>
    /// A team's gate door. The server sets it open or closed; every client raises or lowers the panel and
    /// switches its collider and navigation obstacle to match. When the gate's unit dies, the gate despawns.
    /// </summary>
    [RequireComponent(typeof(Unit))]
    public class Gate : NetworkBehaviour
    {
        public static readonly List<Gate> All = new();

        /// <summary>The panel. Null is legal — the Gate then opens with nothing to see; the behaviour is the gameplay.</summary>
        public Transform Door;

        /// <summary>How far the door rises when open.</summary>
        public float RaiseHeight = 4.2f;

        /// <summary>Server-written, all clients read.</summary>
        public readonly SyncVar<bool> _closed = new();

        Unit _unit;
        Collider _doorCollider;
        NavMeshObstacle _obstacle;
        Vector3 _doorDown;

        public bool Closed => _closed.Value;
        public Unit Unit => _unit;

        public static Gate ForTeam(Team team)
        {
            foreach (Gate g in All)
            {
                // Skips destroyed entries and dead gates; the first living gate of the team wins,
                // otherwise null.
                if (g != null && g._unit.Team == team && g._unit.Alive)
                {
                    return g;
                }
            }
            return null;
        }

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _obstacle = GetComponent<NavMeshObstacle>();
            if (Door != null)
            {
                _doorCollider = Door.GetComponentInChildren<Collider>();
                // Resting spot of the closed panel; Apply always offsets from it, so opening and
                // closing never make the panel drift.
                _doorDown = Door.localPosition;
            }
            // Every client redraws when the server writes the flag; the Apply below shows the
            // starting value before any change arrives.
            _closed.OnChange += (_, _, _) => Apply();
            Apply();
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Keeps a single entry per gate even if network start runs twice.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
            Apply();
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            All.Remove(this);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _unit.ServerDied += OnServerDied;
        }

        /// <summary>Server only; the flag does the rest.</summary>
        public void ServerSetClosed(bool closed)
        {
            _closed.Value = closed;
        }

        /// <summary>
        /// Reversible — closing and reopening returns the panel to its rail rather than leaving it mid-rise.
        /// </summary>
        void Apply()
        {
            bool closed = _closed.Value;
            if (Door != null)
            {
                Door.localPosition = _doorDown + (closed ? Vector3.zero : Vector3.up * RaiseHeight);
            }
            if (_doorCollider != null)
            {
                // Collider and obstacle are on only while closed, so an open gate lets units walk
                // and path through.
                _doorCollider.enabled = closed;
            }
            if (_obstacle != null)
            {
                _obstacle.enabled = closed;
            }
        }

        void OnServerDied(Unit u)
        {
            // Despawning stops the network, which drops the gate from All.
            Despawn();
        }
    }
}
