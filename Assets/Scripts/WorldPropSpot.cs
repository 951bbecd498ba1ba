using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>A bare rig where a named world prop should also carry REAL ART — the
    /// valley says where gear is bolted on by name, so a raid's kerosene barrel can
    /// still look like THE barrel while the lamp mechanics stay authored in the scene.</summary>
    public class WorldPropSpot : MonoBehaviour
    {
        /// <summary>
        /// Unity saves the numeric value, so add new kinds at the end; reordering remaps existing
        /// rigs, and unset rigs default to Kerosene.
        /// </summary>
        public enum Kind : byte { Kerosene, WaterTower, Farm, Barricade, Sawmill, Mine, Ranch }

        /// <summary>Which prop's art belongs on this rig — set by the authoring helper,
        /// read before the gear goes on so the lamp's wick lands WHERE THE FLAME IS.</summary>
        public Kind What;
    }
}
