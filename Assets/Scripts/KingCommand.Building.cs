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
        private PlayerAvatar _avatar;
        private FpsMotor _motor;
        /// <summary>The fraction of a hit point the desk has mended so far (KingRules.ThroneRegen).</summary>
        private float _regenCarry;
        private string _toast;
        private float _toastUntil;

        // ---- through a gunman's eyes ----
        private bool _eyesOn;
        private Unit _eyesOf;
        /// <summary>
        /// Each hidden renderer is paired with the shadow mode it had before.
        /// </summary>
        private readonly List<(Renderer r, ShadowCastingMode shadows)> _eyesHidden =
            new List<(Renderer r, ShadowCastingMode shadows)>();

        // ---- on foot, in shelter ----
        /// <summary>The body's renderers switched off while he hides in a building.</summary>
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
        private Vector3 _focus;
        private float _camYaw;
        private bool _dragging;
        private Vector2 _dragFrom, _dragTo;
        private PlayerAvatar _inspected;
        private Unit _selectedBuilding;
        /// <summary>The production slot the last hire or order went to; Backspace cancels there.</summary>
        private TrainerSlot _lastQueue;

        // ---- the next map click: armed orders and marks ----
        private bool _attackMoveArmed, _crateArmed, _wantedArmed, _hasPendingMark;
        private MarshalAbility? _abilityArmed;
        private MarkerKind _pendingMark;
        private GameObject _orderMarker, _rallyFlag;
        private float _orderMarkerUntil;
        private TrainerSlot? _flagFor;

        // ---- selection ----
        private readonly List<Unit> _selected = new List<Unit>();
        private readonly ControlGroups _groups = new ControlGroups();
        private readonly Dictionary<Unit, GameObject> _rings = new Dictionary<Unit, GameObject>();
        private int _lastGroupSlot = -1;
        private float _lastGroupAt = -10f;

        // ---- observer buffers (no allocations) ----
        private readonly List<GuardAI> _qGuards = new List<GuardAI>();
        private readonly List<int> _sendIds = new List<int>();
        private readonly List<byte> _sendCounts = new List<byte>();
        private readonly List<Vector3> _sendPoints = new List<Vector3>();
        private readonly List<byte> _sendKinds = new List<byte>();
        private readonly List<Vector3> _onePoints = new List<Vector3>();
        private readonly List<byte> _oneKinds = new List<byte>();

        /// <summary>
        /// These buffers are static, so every instance shares them; each call clears the list
        /// before filling it.
        /// </summary>
        static readonly List<Footprint> WallEnds = new List<Footprint>();
        static readonly MarkerBoard ServerMarks = new MarkerBoard();
        static readonly List<Footprint> SnapTargets = new List<Footprint>();

        // ---- line-building preview ----
        private bool _lineDrag;
        private Vector3 _lineFrom;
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
        private Transform _planRoot;
        private MaterialPropertyBlock _planMpb;
        /// <summary>Dots are pooled objects: at most the 9 sent steps of each of the 48 drawn lines.</summary>
        private const int MaxPlanDots = 48 * 9;
        /// <summary>Tests show the plans without holding Shift.</summary>
        public static bool TestShowPlans;
        private static readonly Color PlanLineColor = new Color(1f, 0.95f, 0.75f, 0.45f);

        // ---- placement ----
        private bool _placing;
        private BuildingType _placeType;
        private float _placeYaw;
        private GameObject _ghost;
        private bool _ghostValid;
        private Renderer[] _ghostRenderers = new Renderer[0];
        private static readonly Color GhostOk = new Color(0.35f, 0.95f, 0.35f, 0.45f);
        private static readonly Color GhostBad = new Color(0.95f, 0.3f, 0.25f, 0.5f);

        // ---- wall gate placement ----
        private readonly List<Structure> _gateCovered = new List<Structure>();
        private readonly List<Transform> _gateIgnore = new List<Transform>();

        /// <summary>
        /// This is a local record per slot, indexed by the slot's value, so every TrainerSlot must
        /// be below 5.
        /// </summary>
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
                // Colliders without a GroundMarker are skipped, so buildings and units never stop
                // the pick.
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
            // Each press turns by 45°. The yaw is never wrapped; Quaternion.Euler accepts any
            // angle.
            if (kb.rKey.wasPressedThisFrame) _placeYaw += 45f;

            // The camera raycast only proposes where you are pointing; the height always
            // comes from the ground below.
            if (!RaycastGround(Camera.main.ScreenPointToRay(mouse.position.ReadValue()), out var raw)) return;
            var hit = raw;
            // The pointed spot is rounded to a half-metre grid, so 3.74 becomes 3.5 and 3.76
            // becomes 4.0. The height is zeroed here and only set at the end, from the ground
            // under the final x and z.
            hit.x = Mathf.Round(hit.x * 2f) / 2f;
            hit.y = 0f;
            hit.z = Mathf.Round(hit.z * 2f) / 2f;

            var fp = Size(_placeType);
            float yaw = _placeYaw;
            bool altHeld = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
            if (!altHeld)
            {
                // Snapping works with half the width and half the depth. Holding Alt skips it and
                // keeps the free grid position and the turned yaw.
                var snap = PlacementSnap.Snap(hit.x, hit.z, yaw, fp.x * 0.5f, fp.z * 0.5f,
                    NearbyFootprints(hit));
                if (snap.Snapped) { hit.x = snap.X; hit.z = snap.Z; yaw = snap.Yaw; }
            }
            // A wall gate aimed at a wall takes that wall's place and direction.
            Structure replaceable = _placeType == BuildingType.WallGate
                ? WallGate.Replaceable(_avatar.Team, raw) : null;
            if (replaceable != null) { hit = replaceable.transform.position; yaw = replaceable.transform.eulerAngles.y; }
            // Height is taken last, after snapping and gate replacement have moved x and z.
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
            else if (_placeType == BuildingType.Outpost)
            {
                var enemy = gameMap.Throne(Factions.Enemy(_avatar.Team)).position;
                // A large fixed stock is passed, so the answer depends on the spot and not on what
                // the player holds now.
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
                // The walls the gate will replace are left out of the overlap test; otherwise the
                // wall being replaced would always block the gate.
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
            // Without a map the ghost is always red; every check must pass for it to be green.
            _ghostValid = gameMap != null && freeSpace && inside && ageOk && !pad;
            // Say why the ghost is red.
            GhostProblem = _ghostValid || gameMap == null ? null
                : !ageOk ? Loc.T("Not available in this age yet")
                : !inside ? Loc.T(_placeType == BuildingType.Outpost
                    ? "Too close to home or to the enemy"
                    : "Outside your land – build inside the blue circles")
                : pad ? Loc.F("Too steep here – the ground under it differs by more than {0} m",
                    2.4f.ToString("0.#"))
                : Loc.T("Something is in the way");
            Tint(_ghostRenderers, _ghostValid ? GhostOk : GhostBad);

            // A click over a panel must not strike the world behind it.
            bool overUi = BuildBar.PointerOver || MessageFeed.PointerOver
                || ObjectivesPanel.PointerOver || MarshalHud.PointerOver || ArmyOverview.CapturesMouse;
            // Drag walls take every click through the line logic, so they never reach the
            // single-building order below.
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
            // The overlap box is lifted by half the height plus 0.05 m so it does not touch the
            // ground. It is sized at 0.96 of the footprint so a neighbour flush against the edge
            // does not count. For a House (6 × 4.5 × 6) the centre sits 2.3 m up, with
            // half-extents 2.88, 2.16, 2.88.
            var center = basePoint + Vector3.up * (fp.y * 0.5f + 0.05f);
            foreach (var c in Physics.OverlapBox(center, fp * 0.48f, rot))
            {
                // Triggers and ground colliders never block a placement.
                if (c.isTrigger || c.GetComponent<GroundMarker>() != null) continue;
                bool own = false;
                if (ignore != null)
                    foreach (var ig in ignore)
                        if (ig != null && c.transform.IsChildOf(ig)) { own = true; break; }
                // The first collider that is not ignored settles it: the spot is not free.
                if (!own) return false;
            }
            return true;
        }

        public bool Placing => _placing;
        public BuildingType PlaceType => _placeType;
        /// <summary>Why the ghost is red, for the cursor card; null while it may stand there.</summary>
        public string GhostProblem { get; private set; }

        /// <summary>A building's width (x), height (y) and depth (z) in metres: what the ghost, the
        /// overlap test, the terrain pads and the wall lines measure it by.</summary>
        public static Vector3 Size(BuildingType type) => type switch
        {
            BuildingType.Palisade => new Vector3(PalisadeRules.Length, 2.6f, 0.5f),
            BuildingType.StoneWall => new Vector3(4f, 3.4f, 1.2f),
            BuildingType.BarbedWire => new Vector3(BarbedWireRules.Width, BarbedWireRules.Height, BarbedWireRules.Depth),
            BuildingType.WallGate => new Vector3(WallGateRules.Width, WallGateRules.Height, WallGateRules.Depth),
            // the platform's side (TowerGeometry.PlatformHalf) and a rail above it
            BuildingType.WoodTower => new Vector3(2.2f, 5.4f, 2.2f),
            BuildingType.StoneTower => new Vector3(3f, 6.6f, 3f),
            BuildingType.Outpost => new Vector3(5f, 3f, 5f),
            BuildingType.House => new Vector3(6f, 4.5f, 6f),
            BuildingType.Storehouse => new Vector3(7f, 4.5f, 6f),
            BuildingType.Stables => new Vector3(10f, 4.5f, 7f),
            BuildingType.Cannon => new Vector3(2f, 1.6f, 3.5f),
            _ => new Vector3(9f, 6f, 8f),   // saloon, cantina, the offices, telegraph, market
        };

        /// <summary>
        /// Drag walls: LMB down starts a line where the ghost stands (at a wall's end when one is
        /// near, and then it may run on along that wall), the drag lays it out piece by piece and
        /// the release orders it. A drag shorter than WallLineRules.MinDrag builds the one piece.
        /// </summary>
        private void UpdateWallLine(Mouse mouse, Vector3 raw, Vector3 hit, float yaw, bool overUi)
        {
            if (!_lineDrag)
            {
                if (!mouse.leftButton.wasPressedThisFrame || overUi) return;
                WallEnds.Clear();
                foreach (var s in Structure.All)
                {
                    if (s == null || s.Team != _avatar.Team || !Influence.IsDragWall(s.Type)
                        || s.Unit == null || !s.Unit.Alive) continue;
                    var p = s.transform.position;
                    var half = Size(s.Type) * 0.5f;
                    WallEnds.Add(new Footprint(p.x, p.z, s.transform.eulerAngles.y, half.x, half.z));
                }
                bool atEnd = WallLineRules.SnapToEnd(hit.x, hit.z, WallEnds, out float sx, out float sz, out _lineWallYaw);
                // A line may start at a wall's end even where the ghost is red; anywhere else it
                // needs a valid ghost.
                if (!atEnd && !_ghostValid) return;
                _lineFrom = new Vector3(sx, 0f, sz);
                _lineDrag = true;
            }
            // The drag is measured from the raw cursor, not the snapped ghost, and only on the
            // ground plane.
            var drag = raw - _lineFrom;
            drag.y = 0f;
            bool line = WallLineRules.IsLine(drag.magnitude);
            float width = Size(_placeType).x;
            // A real line takes the drag direction, pulled toward the followed wall's yaw. A short
            // drag keeps the ghost's yaw.
            float lineYaw = line ? WallLineRules.Magnet(WallLineRules.YawOf(drag.x, drag.z), _lineWallYaw) : yaw;
            int count = line ? WallLineRules.Count(drag.magnitude, width) : 1;

            // The pieces stand where the server will put them; the cursor's own ghost steps aside.
            _ghost.SetActive(!line);
            // The ghost pool only grows. Pieces beyond the current count are hidden below, not
            // destroyed.
            while (line && _lineGhosts.Count < count)
            {
                var g = BuildGhost(_placeType);
                Tint(g.GetComponentsInChildren<Renderer>(), GhostOk);
                _lineGhosts.Add(g);
            }
            var rot = Quaternion.Euler(0f, lineYaw, 0f);
            for (int i = 0; i < _lineGhosts.Count; i++)
            {
                bool shown = line && i < count;
                _lineGhosts[i].SetActive(shown);
                if (!shown) continue;
                WallLineRules.Center(_lineFrom.x, _lineFrom.z, lineYaw, width, i, out float x, out float z);
                _lineGhosts[i].transform.SetPositionAndRotation(new Vector3(x, GameMap.GroundY(x, z), z), rot);
            }

            // Nothing is sent until release. A short drag over a red ghost builds nothing but
            // still ends the drag.
            if (!mouse.leftButton.wasReleasedThisFrame) return;
            if (line) CmdBuildWallLine(_placeType, _lineFrom, lineYaw, (byte)count);
            else if (_ghostValid) CmdBuild(_placeType, hit, yaw);
            // Every release ends the drag and removes the piece ghosts, whatever was ordered.
            ClearWallLine();
        }

        /// <summary>Drops the line being dragged and its piece ghosts.</summary>
        private void ClearWallLine()
        {
            _lineDrag = false;
            // NaN means there is no wall for the line to follow.
            _lineWallYaw = float.NaN;
            foreach (var g in _lineGhosts)
                if (g != null) Destroy(g);
            _lineGhosts.Clear();
            // This brings back the cursor ghost that was hidden while a line was shown.
            if (_ghost != null) _ghost.SetActive(true);
        }

        public void RequestDescend(bool descend) => CmdSetDescended(descend);
        public void RequestBuild(BuildingType type, Vector3 point, float yaw) => CmdBuild(type, point, yaw);
        public void RequestHireGuard() => CmdHireGuard();
        /// <summary>Marshal hire menu: one building produces only its own marshal kind.</summary>
        public static BuildingType BuildingOf(MarshalAction a) => a switch
        {
            MarshalAction.House => BuildingType.House,
            MarshalAction.Saloon => BuildingType.Saloon,
            MarshalAction.Cantina => BuildingType.Cantina,
            MarshalAction.SheriffOffice => BuildingType.SheriffOffice,
            MarshalAction.DoctorOffice => BuildingType.DoctorOffice,
            MarshalAction.Stables => BuildingType.Stables,
            MarshalAction.Market => BuildingType.Market,
            _ => BuildingType.SheriffOffice,
        };
        public void RequestHireHealer() => CmdHireHealer();
        public void RequestUpgradeEra() => CmdUpgradeEra();
        public void RequestToggleGate() => CmdToggleGate();

        /// <summary>The building your selection holds open for orders.</summary>
        public Unit SelectedBuilding => _selectedBuilding;

        public static string NameOf(BuildingType t) => t switch
        {
            BuildingType.Palisade => "Log fence",
            BuildingType.WoodTower => "Watchtower",
            BuildingType.StoneWall => "Fort wall",
            BuildingType.Storehouse => "Storehouse",
            BuildingType.Outpost => "Forward camp",
            BuildingType.StoneTower => "Fort tower",
            _ => Roster.NameOf(t) ?? t.ToString(),
        };
        /// <summary>Short on-screen message for a few seconds.</summary>
        private void ShowToast(string text)
        {
            _toast = text;
            // The message stays for 2.5 seconds from the last call; a new message replaces the old
            // one.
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

        /// <summary>Orders a tech from its building.</summary>
        public void RequestOrderTech(Tech tech)
        {
            // Orders from a non-owner, or while on foot, are dropped on this side.
            if (!IsOwner || _descended.Value) return;
            CmdOrderTech((byte)tech);
        }

        // ---- building profile ----

        /// <summary>The production slot of your own selected building, if it has one.</summary>
        public TrainerSlot? SelectedBuildingSlot
        {
            get
            {
                var u = _selectedBuilding;
                // Only a living building of your own team has a slot to show.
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
            // A building of another team is never selected, and the current selection is left as
            // it is.
            if (building == null || building.Team != _avatar.Team) return;
            _selected.Clear(); _selectedBuilding = building;
        }

        public void RequestRally(TrainerSlot slot, Vector3 point)
        {
            // This is remembered locally at once so the flag can show the point; the server keeps
            // its own copy.
            _knownRally[(int)slot] = point;
            CmdSetBuildingRally((byte)slot, point);
        }

        /// <summary>Whether you set a rally point for this slot yourself.</summary>
        public bool HasOwnRally(TrainerSlot slot) => (int)slot < _knownRally.Length && _knownRally[(int)slot] != null;

        /// <summary>The mark while one of your own buildings is open: your instruction, or the door if there is none.</summary>
        private void UpdateRallyFlag()
        {
            // There is no flag while on foot, dead, or with no own building open.
            var slot = _descended.Value || _avatar == null || !_avatar.Unit.Alive ? null : SelectedBuildingSlot;
            // Work is done only when the open slot changes; the same slot leaves the flag as it
            // is.
            if (slot == _flagFor) return;
            _flagFor = slot;
            if (slot == null)
            {
                if (_rallyFlag != null) _rallyFlag.SetActive(false);
                return;
            }
            var gm = GameMap.Instance;
            // With no rally of your own the flag stands at the desk front, or at the world origin
            // without a map.
            var p = _knownRally[(int)slot.Value] ?? (gm != null ? gm.DeskFront(_avatar.Team) : Vector3.zero);
            ShowRally(p);
        }

        private void CmdHireHealer() => CmdHire(4);
        private void CmdHireGuard() => CmdHire(1);

        // ---- commands (server) ----

        /// <summary>True while the marshal is down on foot in the fight.</summary>
        public bool Descended => _descended.Value;

        /// <summary>True until the marshals' train is in: till then he commands from the camp.</summary>
        public bool OnTheWay => MatchState.Instance != null && !MatchState.Instance.MarshalsArrived;

        /// <summary>On foot the owner's body has the camera and the input; back up, the command view has them.</summary>
        private void OnDescendedChanged(bool prev, bool next, bool asServer)
        {
            // Only the client-side callback matters, and only once the motor exists.
            if (asServer || _motor == null) return;
            _motor.ControlActive = next;
        }

        public void ServerSetDescended(bool descend)
        {
            if (!_avatar.Unit.Alive) return;
            // After a winner is decided the marshal stays as he is.
            if (MatchState.Instance != null && MatchState.Instance.Winner != Team.None) return;
            // Only going down is barred before the marshals arrive; coming back up is always
            // allowed.
            if (descend && OnTheWay) return;
            if (!descend)
            {
                // Only a body without a valid client connection is moved back here.
                bool clientOwned = Owner != null && Owner.IsValid;
                // A body owned by a connected client is left where it stands.
                if (!clientOwned) _motor.Teleport(GameMap.Instance.Throne(_avatar.Team).position);
            }
            _descended.Value = descend;
        }

        public void RequestSell(MarketGood g)
        {
            if (!IsOwner || _descended.Value) return;
            CmdSell((byte)g);
        }

        private void ToastCost(string englishFormat, Cost c)
            => TargetToastCost(Owner, englishFormat, c.Wood, c.Stone, c.Gold, c.Food);

        // ---- through a gunman's eyes ----

        /// <summary>True while the camera looks out of a gunman's head.</summary>
        public bool LookingThroughEyes => _eyesOn;

        /// <summary>R or the panel's eye: the camera goes into the first selected gunman's head.</summary>
        public void PanelEyes()
        {
            foreach (var u in _selected)
            {
                // The first living selected unit with a GuardAI is taken; the rest are ignored.
                if (u == null || !u.Alive || u.GetComponent<GuardAI>() == null) continue;
                // A previous gunman's renderers are restored before this one's are changed.
                StopEyes(false);
                _eyesOn = true;
                _eyesOf = u;
                // His own body would fill the view: it only casts its shadow meanwhile.
                foreach (var r in u.GetComponentsInChildren<Renderer>())
                {
                    // The former mode is stored with each renderer so StopEyes can put it back
                    // exactly.
                    _eyesHidden.Add((r, r.shadowCastingMode));
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
                ShowToast(Loc.T("Through his eyes – R, Esc or RMB: back to the map"));
                return;
            }
        }

        /// <summary>While on, the camera rides in his head and takes the frame's input; false when off.</summary>
        private bool UpdateEyes(Keyboard kb, Mouse mouse)
        {
            if (!_eyesOn) return false;
            var cam = Camera.main;
            if (cam == null || _eyesOf == null || !_eyesOf.Alive || kb.rKey.wasPressedThisFrame
                || kb.escapeKey.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)
            {
                StopEyes(true);
                return true;   // the key that ended it does nothing else this frame
            }
            var head = _eyesOf.transform;
            // The camera sits 1.6 m above the unit's origin and takes the unit's facing.
            cam.transform.SetPositionAndRotation(head.position + Vector3.up * 1.6f, head.rotation);
            return true;
        }

        /// <summary>Back from his eyes: his body is drawn again; lookAtHim swings the map camera over him.</summary>
        private void StopEyes(bool lookAtHim)
        {
            foreach (var (r, shadows) in _eyesHidden)
                if (r != null) r.shadowCastingMode = shadows;
            _eyesHidden.Clear();
            if (lookAtHim && _eyesOf != null) _focus = _eyesOf.transform.position;
            _eyesOn = false;
            _eyesOf = null;
        }

        // ---- lifecycle ----

        public override void OnStopClient()
        {
            base.OnStopClient();
            CancelPlacing();
            StopEyes(false);
            // The dots and lines live under the root, so the lists are emptied once it is gone.
            if (_planRoot != null) Destroy(_planRoot.gameObject);
            _planRoot = null; _planDots.Clear(); _planLines.Clear(); _plans.Clear();
            ClearSelection();
            if (_rallyFlag != null) Destroy(_rallyFlag);
            if (_orderMarker != null) Destroy(_orderMarker);
            // These are nulled so OnDestroy does not destroy them a second time.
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
