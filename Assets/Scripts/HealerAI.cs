using System.Collections.Generic;
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// A healer NPC: no weapon, hurts nothing — heals every wounded ally within 7m and walks up
    /// to the worst wounded ally near its post. When nothing is hurt it walks back to its post.
    /// </summary>
    [RequireComponent(typeof(Unit), typeof(NpcAgent))]
    public class HealerAI : NetworkBehaviour
    {
        /// <summary>
        /// Only the returned-to post and the spot of a wounded ally are walked to at this speed.
        /// </summary>
        public float Speed = 4f;
        public float SearchRadius = 22f;
        public Transform Glow;
        private Unit _unit;
        private NpcAgent _nav;
        private Vector3 _post;
        private float _carry;
        private bool _healing;
        // Where she returns to when sent home, and whether the current move comes from her queue.
        private Vector3 _home;
        private bool _fromQueue;

        public override void Awake()
        {
            base.Awake();
            _unit = GetComponent<Unit>();
            _nav = GetComponent<NpcAgent>();
        }

        public void ServerSetPost(Vector3 post)
        {
            _post = GameMap.OnNav(post, 6f);
            // Vector3.zero stands for "no home yet": only the first post becomes home, and later
            // posts or orders leave it alone.
            if (_home == Vector3.zero) _home = _post;
        }

        /// <summary>Just go there (and stay).</summary>
        public void ServerOrderMove(Vector3 to)
        {
            // A direct order drops the queue. A step started from the queue runs with _fromQueue
            // set, so the remaining steps survive.
            if (!_fromQueue) ServerClearQueue();
            _post = GameMap.OnNav(to, 6f);
            PlanChanged();
        }

        public void ServerReturnHome()
        {
            ServerClearQueue();
            // With no home yet she keeps her current post.
            _post = _home != Vector3.zero ? _home : _post;
            PlanChanged();
        }

        // -------- her queue ---------------------------------------------------

        /// <summary>Every order she has still to carry out.</summary>
        public int QueuedOrders => _queue.Count;

        private readonly OrderQueue _queue = new OrderQueue();
        private bool _wasBusy;
        // The commander whose plan this is, told whenever the plan changes.
        private KingCommand _planFor;
        // True while she is still walking to her post.
        private bool QueueBusy => _nav != null && _nav.FlatDistance(_post) > 1.5f;

        /// <summary>Queue one MOVE behind her.</summary>
        public QueueVerdict ServerQueue(OrderStep step, KingCommand from)
        {
            // A null commander keeps the previous one, so plan updates still reach it.
            if (from != null) _planFor = from;
            var r = _queue.Give(step, shift: false, busy: QueueBusy);
            // Now means nothing is ahead of the step, so she starts at once and ServerOrderMove
            // reports the change. Queued means only the plan changed.
            if (r == QueueVerdict.Now)
            {
                ServerStartStep(step);
            }
            else if (r == QueueVerdict.Queued)
            {
                PlanChanged();
            }
            return r;
        }

        public void ServerTakeOrders(KingCommand from)
        {
            if (from != null) _planFor = from;
            ServerClearQueue();
            PlanChanged();
        }
        public void ServerClearQueue()
        {
            if (_queue.Count == 0) return;
            _queue.Clear();
            PlanChanged();
        }

        private void PlanChanged()
        {
            if (_planFor != null) _planFor.ServerPlanChanged(_unit);
        }

        private void ServerStartStep(OrderStep s)
        {
            _fromQueue = true;
            // The finally resets the flag even if the move throws. Otherwise every later direct
            // order would keep the queue.
            try
            {
                ServerOrderMove(new Vector3(s.X, s.Y, s.Z));
            }
            finally
            {
                _fromQueue = false;
            }
        }

        private void QueueStep()
        {
            // The next step starts only once she is within 1.5m of her post.
            if (!QueueBusy && _queue.Count > 0 &&
                _queue.TryNext(null, out var next))
            {
                ServerStartStep(next);
            }
            bool busy = QueueBusy;
            // Report only when busy flips, for example on arriving at a post, not every frame.
            if (busy == _wasBusy) return;
            _wasBusy = busy;
            PlanChanged();
        }

        /// <summary>The plan as points, each with its kind.</summary>
        public void ServerPlan(List<Vector3> points, List<byte> kinds)
        {
            // Appends to the caller's lists without clearing them. The current march comes first,
            // then the queued steps, all with kind 0.
            if (QueueBusy)
            {
                points.Add(_post);
                kinds.Add(0);
            }
            for (int i = 0; i < _queue.Count; i++)
            {
                var s = _queue[i];
                points.Add(new Vector3(s.X, s.Y, s.Z));
                kinds.Add(0);
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Without a set post, her post is where she was spawned.
            if (_post == Vector3.zero) _post = transform.position;
            if (_home == Vector3.zero) _home = _post;
            _unit.ServerDied += u =>
            {
                MatchState.Instance.ServerChangeHealers(_unit.Team, -1);
                _unit.ServerDespawnSoon(0.35f);
            };
        }

        /// <summary>
        /// What a healer may heal: a LIVING unit of the healer's own team who is hurt and is
        /// not a building, a gate or a campfire, and not hittable by anyone.
        /// </summary>
        private static bool Healable(Unit u, Team team)
        {
            return u != null && u.Alive && u.Team == team
                && u.Health < u.MaxHealth
                && u.Kind != UnitKind.Building && u.Kind != UnitKind.Gate
                && u.Kind != UnitKind.Campfire && !u.AnyoneCanHit;
        }

        private void Update()
        {
            var g = Glow;
            // Runs on every peer before the server check, so clients drive the Glow from the
            // replicated _healing.
            if (g != null) g.gameObject.SetActive(_healing);
            if (!IsServerInitialized) return;
            if (!_unit.Alive) return;
            QueueStep();

            Team mine = _unit.Team;
            // 6 health a second, handed out as whole points with the fraction carried over. At 60
            // fps (0.1 a frame) every tenth frame gives 1.
            _carry += 6f * Time.deltaTime;
            int give = (int)_carry;
            _carry -= give;

            bool healing = false;
            Unit woundedNearPost = null;
            // Starting at 1 means only allies below full health can be picked, and the lowest
            // health fraction wins.
            float worst = 1f;
            foreach (var u in Unit.All)
            {
                if (!Healable(u, mine) || u == _unit) continue;
                // Heals all around her within 7m.
                if (Vector3.Distance(u.transform.position, transform.position) <= 7f)
                {
                    healing = true;
                    // Every wounded ally in range gets the full amount; it is not shared out.
                    if (give > 0) u.ServerHeal(give);
                }
                // She still goes to the hurt — but only the ones near her post.
                float hp = (float)u.Health / u.MaxHealth;
                // The ally she walks to need not be within 7m of her, only within SearchRadius of
                // her post.
                if (hp < worst && Vector3.Distance(u.transform.position, _post) <= SearchRadius)
                {
                    worst = hp;
                    woundedNearPost = u;
                }
            }
            if (healing != _healing)
            {
                _healing = healing;
                ObserversHealing(healing);
            }
            // Walking to the wounded wins over her post and over any queued march.
            if (woundedNearPost != null)
            {
                // She walks only while farther than 4.2m, well inside the 7m heal range, so she is
                // already healing when she stops.
                if (_nav.FlatDistance(woundedNearPost.transform.position) > 4.2f)
                {
                    _nav.MoveTo(woundedNearPost.transform.position, Speed, 3.5f);
                }
                else
                {
                    _nav.Stop();
                }
                return;
            }
            // Nothing to do: back to her post.
            if (_nav.FlatDistance(_post) > 0.8f) _nav.MoveTo(_post, Speed, 0.3f);
            else _nav.Stop();
        }

        /// <summary>Tells every observer whether she is healing, which drives the Glow.</summary>
        [ObserversRpc(BufferLast = true)]
        private void ObserversHealing(bool on)
        {
            // The RPC is sent only when the state flips. BufferLast replays the last state to
            // observers who join later.
            _healing = on;
        }
    }
}
