using FishNet.Object;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// A player-built structure: stands on a terrain footing and shuts its
    /// colliders off and despawns when destroyed.
    [RequireComponent(typeof(Unit))]
    public class Building : NetworkBehaviour
    {
        /// Every building that can BE a foundation (see `HasFooting`) carries a thin
        /// terrain pad that reaches this far down from its footprint to its floor.
        public const float FootingDepth = 1.6f;

        /// Kept just above the pad it stands on (see `TerrainPads.FloorY`).
        public const float PadHair = 0.03f;

        /// A building that sits ON the ground and is wide enough to NEED one.
        public static bool HasFooting(BuildingType t) =>
            t == BuildingType.Saloon     || t == BuildingType.Market
            || t == BuildingType.Cantina     || t == BuildingType.House
            || t == BuildingType.Storehouse     || t == BuildingType.Stables;

        /// Where a footprinted building actually STANDS: the floor of its terrain
        /// pad plus `PadHair`. A building that doesn't need a footing is handed back
        /// exactly as it was asked for.
        public static Vector3 OnFooting(BuildingType t, Vector3 pos, Quaternion rot)
        {
            // Types without a footing keep the requested height untouched, so their y is never
            // snapped to a pad.
            if (!HasFooting(t))
                return pos;
            // The building floats PadHair above the pad floor; a floor at 5.00 gives y = 5.03.
            pos.y = TerrainPads.FloorY(t, pos, rot) + PadHair;
            return pos;
        }

        /// Levels the terrain pad under a footprinted structure on every peer.
        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            Structure st = GetComponent<Structure>();
            // The pad is levelled at position.y - PadHair, undoing OnFooting's offset so it meets
            // the floor it was placed on. This runs on every peer, not just the server.
            if (st != null && HasFooting(st.Type))
                TerrainPads.Apply(st.Type, transform.position, transform.rotation,
                                  transform.position.y - PadHair);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            var unit = GetComponent<Unit>();
            unit.ServerDied += _ =>
            {
                // Colliders go off at once so the dying building stops blocking and being hit
                // during the 0.4 s before despawn.
                foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = false;
                unit.ServerDespawnSoon(0.4f);
            };
        }
    }
}
