using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    /// <summary>
    /// Strategy control: place built structures on your map, send built units marching.
    /// Build mode: the ghost follows the ground, R turns it, LMB places (if the ground is free),
    /// RMB or Esc cancels.
    /// </summary>
    public partial class KingCommand : NetworkBehaviour
    {
        private readonly List<(Renderer r, ShadowCastingMode shadows)> _eyesHidden =
            new List<(Renderer r, ShadowCastingMode shadows)>();
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        public readonly SyncVar<bool> _descended = new SyncVar<bool>();
        /// <summary>-1 when outside.</summary>
        public readonly SyncVar<int> _shelter = new SyncVar<int>(-1);

        // ---- camera / selection ----
        private readonly TabChord _tabChord = new TabChord();
        private float _camDistance = 45f;
        private int _lastClickId = -1;
        private float _lastClickAt = -10f;
        private float _lastSquadOrderAt = -99f;

        // ---- selection ----
        private readonly List<Unit> _selected = new List<Unit>();
        private readonly ControlGroups _groups = new ControlGroups();
        private readonly Dictionary<Unit, GameObject> _rings = new Dictionary<Unit, GameObject>();
        private int _lastGroupSlot = -1;

        // ---- observer buffers (no allocations) ----
        private readonly List<GuardAI> _qGuards = new List<GuardAI>();
        private readonly List<int> _sendIds = new List<int>();
        private readonly List<byte> _sendCounts = new List<byte>();
        private readonly List<Vector3> _sendPoints = new List<Vector3>();
        private readonly List<byte> _sendKinds = new List<byte>();
        private readonly List<Vector3> _onePoints = new List<Vector3>();
        private readonly List<byte> _oneKinds = new List<byte>();

        static readonly List<Footprint> WallEnds = new List<Footprint>();
        static readonly MarkerBoard ServerMarks = new MarkerBoard();
        static readonly List<Footprint> SnapTargets = new List<Footprint>();

        // ---- line-building preview ----
        private float _lineWallYaw = float.NaN;
        private readonly List<GameObject> _lineGhosts = new List<GameObject>();

        // ---- route plans ----
        /// <summary>A local view; nothing here is authoritative.</summary>
        private readonly Dictionary<Unit, Plan> _plans = new Dictionary<Unit, Plan>();
        private readonly List<Unit> _planStale = new List<Unit>();
        private readonly List<GameObject> _planDots = new List<GameObject>();
        private readonly List<LineRenderer> _planLines = new List<LineRenderer>();
        private readonly List<Unit> _planDirty = new List<Unit>();
        private readonly List<Vector3> _lineBuf = new List<Vector3>();
        private static readonly Color PlanLineColor = new Color(1f, 0.95f, 0.75f, 0.45f);
        private Renderer[] _ghostRenderers = new Renderer[0];
        private static readonly Color GhostOk = new Color(0.35f, 0.95f, 0.35f, 0.45f);
        private static readonly Color GhostBad = new Color(0.95f, 0.3f, 0.25f, 0.5f);

        // ---- wall gate placement ----
        private readonly List<Structure> _gateCovered = new List<Structure>();
        private readonly List<Transform> _gateIgnore = new List<Transform>();

        private readonly Vector3?[] _knownRally = new Vector3?[5];

        public static bool RaycastGround(Ray ray, out Vector3 point)
        {
            point = default;
            // Only colliders marked as ground count; take the nearest of them.
            var hits = Physics.RaycastAll(ray, 500f);
            float best = float.MaxValue;
            bool found = false;
            foreach (var h in hits)
            {
                if (h.collider.GetComponent<GroundMarker>() == null || h.distance >= best) continue;
                best = h.distance;
                point = h.point;
                found = true;
            }
            return found;
        }

        private bool IsNotCommandable(Unit u) => !IsCommandable(u, _avatar.Team);

        // ---------- placement ----------

        private void UpdatePlacing(Keyboard kb, Mouse mouse)
        {
            if (mouse.rightButton.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
            {
                CancelPlacing();
                return;
            }
            if (kb.rKey.wasPressedThisFrame) _placeYaw += 45f;

            // The camera raycast only proposes where you are pointing; the height always
            // comes from the ground below.
            if (!RaycastGround(Camera.main.ScreenPointToRay(mouse.position.ReadValue()), out var raw)) return;
            var hit = raw;
            hit.x = Mathf.Round(hit.x * 2f) / 2f;
            hit.y = 0f;
            hit.z = Mathf.Round(hit.z * 2f) / 2f;

            var fp = Size(_placeType);
            float yaw = _placeYaw;
            bool altHeld = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
            if (!altHeld)
            {
                var snap = PlacementSnap.Snap(hit.x, hit.z, yaw, fp.x * 0.5f, fp.z * 0.5f,
                    NearbyFootprints(hit));
                if (snap.Snapped) { hit.x = snap.X; hit.z = snap.Z; yaw = snap.Yaw; }
            }
            // A wall gate aimed at a wall takes that wall's place and direction.
            Structure replaceable = _placeType == BuildingType.WallGate
                ? WallGate.Replaceable(_avatar.Team, raw) : null;
            if (replaceable != null) { hit = replaceable.transform.position; yaw = replaceable.transform.eulerAngles.y; }
            hit.y = GameMap.GroundY(hit.x, hit.z);
            var rot = Quaternion.Euler(0, yaw, 0);
            var point = Building.OnFooting(_placeType, hit, rot);
            _ghost.transform.SetPositionAndRotation(point, rot);

            // Own border: the outpost ghost checks where a camp may stand instead of the
            // usual land circles.
            var gameMap = GameMap.Instance;
            var throne = gameMap != null ? gameMap.Throne(_avatar.Team).position : hit;
            bool inside;
            if (gameMap == null) inside = false;
            else if (_placeType == BuildingType.ForwardCamp)
            {
                var enemy = gameMap.Throne(Factions.Enemy(_avatar.Team)).position;
                inside = OutpostRules.Check(0,
                    new Treasury(999, 999, 999, 100), hit.x, hit.z,
                    throne.x, throne.z, enemy.x, enemy.z) == OutpostPlacement.Ok;
            }
            else
            {
                var areas = GameServer.AreaOf(_avatar.Team);
                inside = Influence.IsInside(hit.x, hit.z, areas);
                AreaView.Show(areas);
            }
            bool freeSpace;
            if (gameMap == null) freeSpace = false;
            else if (replaceable != null)
            {
                WallGate.Covered(_avatar.Team, hit, rot, _gateCovered);
                _gateIgnore.Clear();
                foreach (var covered in _gateCovered) _gateIgnore.Add(covered.transform);
                freeSpace = IsPlacementFree(hit, rot, _placeType, _gateIgnore);
            }
            else freeSpace = IsPlacementFree(hit, rot, _placeType, (Transform)null);
            // Age this building needs is not built yet.
            bool ageOk = EraRules.IsAvailable(_placeType, CurrentEra);
            // No flat pad for it.
            bool pad = gameMap != null && TerrainPads.TooSteep(_placeType, hit, rot);
            _ghostValid = gameMap != null && freeSpace && inside && ageOk && !pad;
            // Say why the ghost is red.
            GhostProblem = _ghostValid || gameMap == null ? null
                : !ageOk ? Loc.T("Not available in this age yet")
                : !inside ? Loc.T(_placeType == BuildingType.ForwardCamp
                    ? "Too close to home or to the enemy"
                    : "Outside your land – build inside the blue circles")
                : pad ? Loc.F("Too steep here – the ground under it differs by more than {0} m",
                    2.4f.ToString("0.#"))
                : Loc.T("Something is in the way");
            Tint(_ghostRenderers, _ghostValid ? GhostOk : GhostBad);

            // A click over a panel must not strike the world behind it.
            bool overUi = BuildBar.PointerOver || MessageFeed.PointerOver
                || ObjectivesPanel.PointerOver || MarshalHud.PointerOver || ArmyOverview.CapturesMouse;
            if (Influence.IsDragWall(_placeType))
                UpdateWallLine(mouse, raw, hit, yaw, overUi);
            else if (mouse.leftButton.wasPressedThisFrame && _ghostValid && !overUi)
                CmdBuild(_placeType, hit, yaw);
        }

        /// <summary>Colliders under <paramref name="ignore"/> do not count as overlap.</summary>
        public static bool IsPlacementFree(Vector3 basePoint, Quaternion rot, BuildingType type) =>
            IsPlacementFree(basePoint, rot, type, (IList<Transform>)null);

        public static bool IsPlacementFree(Vector3 basePoint, Quaternion rot, BuildingType type, Transform ignore) =>
            IsPlacementFree(basePoint, rot, type, ignore != null ? new[] { ignore } : null);

        public static bool IsPlacementFree(Vector3 basePoint, Quaternion rot, BuildingType type, IList<Transform> ignore)
        {
            var fp = Size(type);
            var center = basePoint + Vector3.up * (fp.y * 0.5f + 0.05f);
            foreach (var c in Physics.OverlapBox(center, fp * 0.48f, rot))
            {
                if (c.isTrigger || c.GetComponent<GroundMarker>() != null) continue;
                bool own = false;
                if (ignore != null)
                    foreach (var ig in ignore)
                        if (ig != null && c.transform.IsChildOf(ig)) { own = true; break; }
                if (!own) return false;
            }
            return true;
        }
        public void RequestDescend(bool descend) => CmdSetDescended(descend);
        public void RequestBuild(BuildingType type, Vector3 point, float yaw) => CmdBuild(type, point, yaw);
        public void RequestHireGuard() => CmdHireGuard();
        /// <summary>Marshal hire menu: one building produces only its own marshal kind.</summary>
        public static BuildingType BuildingOf(MarshalAction a) => a switch
        {
            MarshalAction.Saloon => BuildingType.Saloon,
            MarshalAction.Cantina => BuildingType.Cantina,
            MarshalAction.SheriffOffice => BuildingType.SheriffOffice,
            MarshalAction.DoctorOffice => BuildingType.DoctorOffice,
            MarshalAction.Stables => BuildingType.Stables,
            MarshalAction.Market => BuildingType.Market,
            _ => BuildingType.TownHall,
        };
        public void RequestHireHealer() => CmdHireHealer();
        public void RequestUpgradeEra() => CmdUpgradeEra();
        public void RequestToggleGate() => CmdToggleGate();

        [ServerRpc] private void CmdGarrison(int[] unitIds, Unit tower) => RpcWriter___Server_CmdGarrison___3073891458(unitIds, tower);
        /// <summary>The building your selection holds open for orders.</summary>
        public Unit SelectedBuilding => _selectedBuilding;
        [ServerRpc] private void CmdDemolish(Unit building) => RpcWriter___Server_CmdDemolish___2243326137(building);

        public static string NameOf(BuildingType t) => t switch
        {
            BuildingType.LogFence => "Log fence",
            BuildingType.Watchtower => "Watchtower",
            BuildingType.FortWall => "Fort wall",
            BuildingType.Storehouse => "Storehouse",
            BuildingType.ForwardCamp => "Forward camp",
            BuildingType.FortTower => "Fort tower",
            _ => Roster.NameOf(t) ?? t.ToString(),
        };
        /// <summary>Short on-screen message for a few seconds.</summary>
        private void ShowToast(string text)
        {
            _toast = text;
            _toastUntil = Time.time + 2.5f;
        }

        public void RequestUnlock(WeaponKind kind) => CmdUnlock((byte)kind);
        public static string WeaponName(WeaponKind k) => k switch
        {
            WeaponKind.Knife => "Knife",
            WeaponKind.Shotgun => "Shotgun",
            WeaponKind.Rifle => "Rifle",
            WeaponKind.Medkit => "Medkit",
            _ => "Revolver",
        };

        [ServerRpc] private void CmdCancelProduction(byte slot) => RpcWriter___Server_CmdCancelProduction___1246646286(slot);

        /// <summary>Orders a tech from its building.</summary>
        public void RequestOrderTech(Tech tech)
        {
            if (!IsOwner || _descended.Value) return;
            CmdOrderTech((byte)tech);
        }
        [ServerRpc] private void CmdOrderTech(byte tech) => RpcWriter___Server_CmdOrderTech___1246646286(tech);

        // ---- building profile ----

        /// <summary>The production slot of your own selected building, if it has one.</summary>
        public TrainerSlot? SelectedBuildingSlot
        {
            get
            {
                var u = _selectedBuilding;
                if (u == null || !u.Alive || u.Team != _avatar.Team) return null;
                var st = u.GetComponent<Structure>();
                return st != null ? ProductionRules.SlotOf(st.Type) : null;
            }
        }

        /// <summary>Cancel production in this slot; the server settles it.</summary>
        public void RequestCancel(TrainerSlot slot)
        {
            if (!IsOwner || _descended.Value) return;
            _lastQueue = slot;
            CmdCancelProduction((byte)slot);
        }

        public void ClearSelectedBuilding() => _selectedBuilding = null;
        /// <summary>Deterministic test hook for the open-building control path.</summary>
        public void SelectBuildingForTest(Unit building)
        {
            if (building == null || building.Team != _avatar.Team) return;
            _selected.Clear(); _selectedBuilding = building;
        }
        [ServerRpc] private void CmdSetBuildingRally(byte slot, Vector3 point) => RpcWriter___Server_CmdSetBuildingRally___3121970569(slot, point);

        public void RequestRally(TrainerSlot slot, Vector3 point)
        {
            _knownRally[(int)slot] = point;
            CmdSetBuildingRally((byte)slot, point);
        }

        /// <summary>Whether you set a rally point for this slot yourself.</summary>
        public bool HasOwnRally(TrainerSlot slot) => (int)slot < _knownRally.Length && _knownRally[(int)slot] != null;

        /// <summary>The mark while one of your own buildings is open: your instruction, or the door if there is none.</summary>
        private void UpdateRallyFlag()
        {
            var slot = _descended.Value || _avatar == null || !_avatar.Unit.Alive ? null : SelectedBuildingSlot;
            if (slot == _flagFor) return;
            _flagFor = slot;
            if (slot == null)
            {
                if (_rallyFlag != null) _rallyFlag.SetActive(false);
                return;
            }
            var gm = GameMap.Instance;
            var p = _knownRally[(int)slot.Value] ?? (gm != null ? gm.DeskFront(_avatar.Team) : Vector3.zero);
            ShowRally(p);
        }

        [ServerRpc] private void CmdUnlock(byte kind) => RpcWriter___Server_CmdUnlock___1246646286(kind);
        [ServerRpc] private void CmdUpgradeEra() => RpcWriter___Server_CmdUpgradeEra___2166136261();
        [ServerRpc] private void CmdHire(byte kind) => RpcWriter___Server_CmdHire___1246646286(kind);

        private void CmdHireHealer() => CmdHire(4);
        private void CmdHireGuard() => CmdHire(1);

        [ServerRpc]
        private void CmdToggleGate() => RpcWriter___Server_CmdToggleGate___2166136261();

        // ---- commands (server) ----

        [ServerRpc]
        private void CmdSetDescended(bool descend) => RpcWriter___Server_CmdSetDescended___1140765316(descend);

        public void ServerSetDescended(bool descend)
        {
            if (!_avatar.Unit.Alive) return;
            if (MatchState.Instance != null && MatchState.Instance.Winner != Team.None) return;
            if (descend && OnTheWay) return;
            if (!descend)
            {
                // Only a body without a valid client connection is moved back here.
                bool clientOwned = Owner != null && Owner.IsValid;
                if (!clientOwned) _motor.Teleport(GameMap.Instance.Throne(_avatar.Team).position);
            }
            _descended.Value = descend;
        }

        [ServerRpc]
        private void CmdBuild(BuildingType type, Vector3 point, float yaw) => RpcWriter___Server_CmdBuild___527990262(type, point, yaw);

        public void RequestSell(MarketGood g)
        {
            if (!IsOwner || _descended.Value) return;
            CmdSell((byte)g);
        }

        [ServerRpc] private void CmdSell(byte good) => RpcWriter___Server_CmdSell___1246646286(good);

        [TargetRpc]
        private void TargetToast(NetworkConnection conn, string englishFormat, string arg0, string arg1)
            => RpcWriter___Target_TargetToast___1410895574(conn, englishFormat, arg0, arg1);

        private void ToastCost(string englishFormat, Cost c)
            => TargetToastCost(Owner, englishFormat, c.Wood, c.Stone, c.Gold, c.Food);

        /// <summary>The cost line sent to the owner; it is translated on their screen.</summary>
        [TargetRpc]
        private void TargetToastCost(NetworkConnection conn, string englishFormat, int wood, int silver, int gold, int food)
            => RpcWriter___Target_TargetToastCost___2240198766(conn, englishFormat, wood, silver, gold, food);

        // ---- lifecycle ----

        public override void OnStopClient()
        {
            base.OnStopClient();
            CancelPlacing();
            StopEyes(false);
            if (_planRoot != null) Destroy(_planRoot.gameObject);
            _planRoot = null; _planDots.Clear(); _planLines.Clear(); _plans.Clear();
            ClearSelection();
            if (_rallyFlag != null) Destroy(_rallyFlag);
            if (_orderMarker != null) Destroy(_orderMarker);
            _rallyFlag = _orderMarker = null;
        }

        private void OnDestroy()
        {
            foreach (var kv in _rings) if (kv.Value != null) Destroy(kv.Value);
            _rings.Clear();
            if (_rallyFlag != null) Destroy(_rallyFlag);
            if (_orderMarker != null) Destroy(_orderMarker);
        }
    }
}
