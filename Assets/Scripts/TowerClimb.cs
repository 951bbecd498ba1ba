/*
 * TowerGeometry gives the platform height, size and standing spots for wood and stone towers.
 * TowerClimb uses it on the local player's avatar to offer one Climb-key action per frame, checked
 * in this order: climb down from the tower being stood on, leave the building the king shelters
 * in, climb the nearest live own tower in reach, or hide in a nearby building. The current offer
 * is exposed through the static Hint, which is reset each frame before choosing. Death, an
 * unfinished king descent or any open menu clears both the tower and the offer.
 */
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Platform geometry of towers and strongholds.
    /// </summary>
    public static class TowerGeometry
    {
        public static bool IsTower(BuildingType t) => t == BuildingType.WoodTower || t == BuildingType.StoneTower;

        /// <summary>How far the platform stands above the tower's base.</summary>
        public static float PlatformHeight(BuildingType t) => t == BuildingType.StoneTower ? 5.4f : 4.2f;

        /// <summary>Half the platform's side.</summary>
        public static float PlatformHalf(BuildingType t) => t == BuildingType.StoneTower ? 1.5f : 1.1f;

        /// <summary>A world point on the platform for the given slot.</summary>
        public static Vector3 PlatformPoint(Transform tower, BuildingType t, int slot)
        {
            float h = PlatformHalf(t);
            // Slot 1 sits left, slot 2 right and any other slot centred, each at 45% of the half
            // side. Slot 0 sits at the front, every other slot at the back. For example, a stone
            // tower's slot 2 is local (0.675, 5.45, -0.675).
            float x = slot == 2 ? h * 0.45f : (slot == 1 ? -h * 0.45f : 0f);
            var local = new Vector3(x, PlatformHeight(t) + 0.05f, slot == 0 ? h * 0.45f : -h * 0.45f);
            return tower.TransformPoint(local);
        }
    }

    [RequireComponent(typeof(PlayerAvatar))]
    public class TowerClimb : MonoBehaviour
    {
        /// <summary>
        /// This is the horizontal reach for climbing an own tower, and it is also NearestOwnTower's
        /// starting best distance.
        /// </summary>
        public const float Reach = 3.4f;
        PlayerAvatar _avatar;
        /// <summary>
        /// The tower currently stood on; when it is set, Update runs only the climb-down branch.
        /// </summary>
        Structure _onTower;
        public static string Hint { get; private set; }

        void Awake() { _avatar = GetComponent<PlayerAvatar>(); }

        void Update()
        {
            // Hint is static and shared, so only the locally controlled avatar may reset or set
            // it.
            if (_avatar == null || _avatar != PlayerAvatar.Local) return;
            Hint = null;
            var king = GetComponent<KingCommand>();
            if (_avatar.Dead || (king != null && !king.Descended) || PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen)
            {
                _onTower = null;
                return;
            }
            var motor = _avatar.Motor;

            if (_onTower != null)
            {
                // Off the tower once it is gone, you have walked off its platform or dropped below it.
                var unit = _onTower.GetComponent<Unit>();
                float top = TowerGeometry.PlatformHeight(_onTower.Type);
                // The player counts as off the tower once its Unit is missing or dead, they are
                // 2.6 or more away horizontally, or their feet are at least 1 below the platform.
                // For example, a wood tower based at y 0 has its top at 4.2, so dropping to 3.2
                // counts as off.
                if (unit == null || !unit.Alive || Flat(_onTower.transform.position) >= 2.6f ||
                    transform.position.y <= _onTower.transform.position.y + top - 1f)
                {
                    _onTower = null;
                    return;
                }
                Hint = "E climb down";
                if (KeyBindings.Pressed(GameKey.Climb))
                {
                    var t = _onTower.transform;
                    // Climbing down lands 2.6 in front of the tower along its forward, snapped to
                    // the ground and raised 0.1.
                    motor.Teleport(GameMap.OnGround(t.position + t.forward * 2.6f) + Vector3.up * 0.1f);
                    _onTower = null;
                }
                return;
            }
            // This is checked before the tower search, so a sheltered king is offered only the way
            // out.
            if (king != null && king.Sheltered)
            {
                Hint = "E leave the building";
                if (KeyBindings.Pressed(GameKey.Climb)) king.RequestShelter(null);
                return;
            }
            Structure near = NearestOwnTower();
            if (near == null)
            {
                // Only a king not already on the way is offered shelter.
                if (king == null || king.OnTheWay) return;
                // With no tower near, offer shelter in a nearby building.
                Unit shelter = KingCommand.FindShelter(transform.position, _avatar.Team, 3.5f);
                if (shelter == null) return;
                Hint = "E hide in the building";
                if (KeyBindings.Pressed(GameKey.Climb)) king.RequestShelter(shelter);
                return;
            }
            Hint = "E climb the tower";
            if (KeyBindings.Pressed(GameKey.Climb))
            {
                // Climbing up always places the player on slot 2 of the platform.
                motor.Teleport(TowerGeometry.PlatformPoint(near.transform, near.Type, 2) + Vector3.up * 0.1f);
                _onTower = near;
            }
        }

        float Flat(Vector3 p)
        {
            // Height is ignored, so the player's height on a platform does not change the
            // distance.
            var d = p - transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        Structure NearestOwnTower()
        {
            Structure best = null;
            // Starting at Reach means only towers strictly closer than 3.4 qualify, and each later
            // one must beat the best so far.
            float bestDist = Reach;
            foreach (var s in Structure.All)
            {
                if (s == null || !TowerGeometry.IsTower(s.Type)) continue;
                var unit = s.GetComponent<Unit>();
                if (unit == null || !unit.Alive || unit.Team != _avatar.Team) continue;
                float d = Flat(s.transform.position);
                if (d >= bestDist) continue;
                // Your feet have to be near the height of the tower's base.
                if (transform.position.y >= s.transform.position.y + 1.5f) continue;
                bestDist = d;
                best = s;
            }
            return best;
        }

        /// <summary>Clears the static hint between editor Play sessions.</summary>
        internal static void ResetStatics() { Hint = null; }
    }
}
