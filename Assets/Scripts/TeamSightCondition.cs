using FishNet.Connection;
using FishNet.Object;
using FishNet.Observing;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Decides which clients are told about a unit at all.
    ///
    /// FishNet otherwise sends every client every unit the moment it spawns, which is not fog of war
    /// but no fog at all. This puts the decision on the server, where it cannot be read — the client
    /// asks nothing, is told about nothing it should not see, and a patched client learns nothing
    /// either, because the unit is not in its world to begin with.
    /// </summary>
    [CreateAssetMenu(menuName = "Front & Fort/Team Sight Condition", fileName = "TeamSightCondition")]
    public class TeamSightCondition : ObserverCondition
    {
        Unit _unit;

        public override void Initialize(NetworkObject networkObject)
        {
            base.Initialize(networkObject);
            // Cached once here so the repeated timed checks do not call GetComponent each time.
            _unit = networkObject != null ? networkObject.GetComponent<Unit>() : null;
        }

        public override bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed)
        {
            // False means FishNet always uses this result.
            notProcessed = false;
            return ServerFog.CanSee(connection, _unit);
        }

        /// <summary>
        /// Timed makes FishNet re-check this condition regularly, so visibility follows units as
        /// they move.
        /// </summary>
        public override ObserverConditionType GetConditionType() => ObserverConditionType.Timed;
    }
}
