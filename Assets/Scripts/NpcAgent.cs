/*
 * Runs a NavMeshAgent for a networked NPC, but only while this object is live on the server. Awake
 * disables the agent, OnStartServer enables it and places it on the NavMesh, and OnStopServer
 * disables it again. MoveTo, Stop and Arrived do nothing, or return false, while the agent is
 * disabled or off the mesh.
 */
using FishNet;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.AI;

namespace DRAVOLIN
{
    /// <summary>The NPC's body on the NavMesh. The agent only runs on the server.</summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class NpcAgent : FishNet.Object.NetworkBehaviour
    {
        NavMeshAgent _agent;
        Unit _unit;
        public NavMeshAgent Agent => _agent;

        public override void Awake()
        {
            base.Awake();
            _agent = GetComponent<NavMeshAgent>();
            // Starting disabled keeps the agent inert on any instance where OnStartServer never
            // runs.
            _agent.enabled = false; // flipped on by the server on spawn
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            _agent.enabled = true;
            _agent.Warp(GameMap.OnNav(transform.position, 6f));
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (_agent != null) _agent.enabled = false;
        }

        /// <summary>
        /// NaN marks that no destination has been set yet, so the first MoveTo always calls
        /// SetDestination.
        /// </summary>
        Vector3 _lastDestination = new Vector3(float.NaN, 0, 0);

        public void MoveTo(Vector3 destination, float speed, float stopDistance)
        {
            if (!_agent.enabled || !_agent.isOnNavMesh) return;
            if (_unit == null) _unit = GetComponent<Unit>();
            _agent.speed = _unit != null ? speed * BarbedWire.SpeedMulAt(transform.position, _unit.Team) : speed;
            _agent.stoppingDistance = stopDistance;
            _agent.isStopped = false;
            // re-path only when the goal actually moved
            if (float.IsNaN(_lastDestination.x) || (destination - _lastDestination).sqrMagnitude > 0.5f)
            {
                _lastDestination = destination;
                _agent.SetDestination(destination);
            }
        }

        public void Stop()
        {
            if (_agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
        }

        public bool Arrived(float tolerance = 0.3f)
        {
            if (!_agent.enabled || !_agent.isOnNavMesh || _agent.pathPending) return false;
            // Example: with a stoppingDistance of 1.5 and the default tolerance, the agent counts
            // as arrived at a remaining distance of 1.8 or less.
            return _agent.remainingDistance <= _agent.stoppingDistance + tolerance;
        }

        public float FlatDistance(Vector3 to)
        {
            var d = to - transform.position;
            d.y = 0;
            return d.magnitude;
        }

    }
}
