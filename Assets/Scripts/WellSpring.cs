/*
 * Heals hurt soldiers, guards and kings near this object, on the server only, scanning every half
 * second until the match has a winner. A static map from object id to the next allowed drink time
 * is shared by every well. A unit that drank at one well therefore waits out
 * WellRules.CooldownSeconds before any well heals it again.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>A well that heals hurt soldiers, guards and kings standing within 3.2 m of it,
    /// at most once per unit per minute (server only).</summary>
    public class WellSpring : MonoBehaviour
    {
        private float _scanAt;
        private static readonly Dictionary<int, float> _nextDrink = new Dictionary<int, float>();

        /// <summary>
        /// Clears the shared cooldowns at subsystem registration, so they do not carry into the
        /// next play session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _nextDrink.Clear();
        }

        private void Update()
        {
            FishNet.Managing.NetworkManager net = FishNet.InstanceFinder.NetworkManager;
            // Runs only where a server has started, including a host.
            if (net == null || !net.IsServerStarted || Time.time < _scanAt) return;
            _scanAt = Time.time + 0.5f;
            MatchState m = MatchState.Instance;
            if (m == null || m.Winner != Team.None) return;
            Vector3 at = transform.position;
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Health >= u.MaxHealth) continue;
                if (u.Kind != UnitKind.Soldier && u.Kind != UnitKind.Guard && u.Kind != UnitKind.King) continue;
                Vector3 gap = u.transform.position - at; gap.y = 0f;
                // The distance is planar, so any height difference is ignored.
                if (gap.magnitude > WellRules.Radius) continue;
                int id = u.ObjectId;
                if (_nextDrink.TryGetValue(id, out float t) && Time.time < t) continue;
                // The cooldown is stamped before the heal is applied.
                _nextDrink[id] = Time.time + WellRules.CooldownSeconds;
                // The heal is the difference between WellRules.AfterDrink and the current health.
                int gain = WellRules.AfterDrink(u.Health, u.MaxHealth) - u.Health;
                u.ServerHeal(gain);
                PlayerAvatar av = u.GetComponent<PlayerAvatar>();
                if (av != null && av.Owner != null && av.Owner.IsValid) av.ServerWellNote(gain);
            }
        }
    }
}
