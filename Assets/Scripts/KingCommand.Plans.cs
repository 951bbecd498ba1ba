/*
 * Client half of the king's command interface plus the server's plan broadcasting. The client
 * turns clicks on the current selection into order, queue and marker commands and shows local
 * feedback: selection rings, a shrinking order marker, a rally flag and a drag box. On the server,
 * units whose plans change are marked dirty through ServerPlanChanged, and LateUpdate sends them
 * in one batch per frame through ServerSendPlans. TargetPlans stores those plans in _plans on the
 * owning client, and UpdatePlanView draws them as pooled dots and ground-hugging lines while Shift
 * is held. The same part also moves the camera and builds the placement ghost and snap footprints
 * for buildings.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    public partial class KingCommand : NetworkBehaviour
    {
        void IssueAttackMoveAt(Vector2 screen, bool queue = false)
        {
            // A hostile unit under the cursor takes priority and becomes an Attack order on its
            // id. Otherwise the click falls through to an AttackMove on the ground point.
            var enemy = UnitUnderCursor(screen);
            if (enemy != null && Factions.AreHostile(_avatar.Team, enemy.Team))
            {
                SendOrder(OrderKind.Attack, enemy.transform.position, enemy.ObjectId, queue);
                ShowOrderMarker(enemy.transform.position, new Color(0.95f, 0.25f, 0.2f));
                return;
            }
            var cam = Camera.main;
            // With no main camera, or a ray that misses the ground, nothing is sent and no marker
            // is shown.
            if (cam == null || !RaycastGround(cam.ScreenPointToRay(screen), out var ground))
            {
                return;
            }
            // A target id of -1 means "no unit". ServerFindUnit returns null for any negative id.
            SendOrder(OrderKind.AttackMove, ground, -1, queue);
            ShowOrderMarker(ground, new Color(1f, 0.45f, 0.15f));
        }

        void SendOrder(OrderKind kind, Vector3 point, int targetId, bool queue = false)
        {
            // At most the first 48 selected units are sent, in selection order. With 60 selected,
            // units 48 to 59 receive nothing.
            int count = Mathf.Min(_selected.Count, 48);
            var ids = new int[count];
            for (int i = 0; i < count; i++)
            {
                ids[i] = _selected[i].ObjectId;
            }
            if (queue)
            {
                // Queued orders travel as a step kind, so the OrderKind is first mapped through
                // OrderQueueRules.StepOf. Immediate orders send the OrderKind byte itself.
                CmdQueueOrder(ids, (byte)OrderQueueRules.StepOf(kind), point, targetId);
                return;
            }
            CmdOrder(ids, (byte)kind, point, targetId);
        }

        /// <summary>Queue an order as the next step of the unit's plan.</summary>
        public void RequestQueueOrder(int[] unitIds, StepKind kind, Vector3 point, int target = -1)
        {
            // Unlike SendOrder, the caller's id array is passed through without the 48-unit cap,
            // and the kind is already a StepKind.
            CmdQueueOrder(unitIds, (byte)kind, point, target);
        }

        public void RequestOrder(int[] unitIds, OrderKind kind, Vector3 point, int targetId = -1)
        {
            // Same path as an immediate SendOrder, but the ids come from the caller and are not
            // capped.
            CmdOrder(unitIds, (byte)kind, point, targetId);
        }

        public void SetSelection(IEnumerable<Unit> units)
        {
            // The old selection is replaced outright. An empty sequence leaves nothing selected,
            // and units failing IsCommandable for the avatar's team are dropped.
            _selected.Clear();
            foreach (var u in units)
            {
                if (IsCommandable(u, _avatar.Team))
                {
                    _selected.Add(u);
                }
            }
        }

        void ShowRally(Vector3 at)
        {
            // The flag is created and tinted once, then only moved and re-shown on later calls.
            if (_rallyFlag == null)
            {
                _rallyFlag = HighlightPrimitive(PrimitiveType.Cylinder, "RallyFlag");
                Tint(new[] { _rallyFlag.GetComponent<Renderer>() }, new Color(0.3f, 0.9f, 0.4f, 0.9f));
                _rallyFlag.transform.localScale = new Vector3(0.25f, 2.5f, 0.25f);
            }
            _rallyFlag.SetActive(true);
            // A primitive cylinder is 2 units tall, so a y scale of 2.5 makes it 5 tall. Raising
            // its centre by 2.5 puts its base on the ground.
            _rallyFlag.transform.position = GameMap.OnGround(at) + Vector3.up * 2.5f;
        }

        void ShowOrderMarker(Vector3 at, Color color)
        {
            if (_orderMarker == null)
            {
                _orderMarker = HighlightPrimitive(PrimitiveType.Cylinder, "OrderMarker");
            }
            // Alpha is forced to 0.7 whatever the caller passes, so marker colours are given as
            // opaque.
            color.a = 0.7f;
            _orderMarker.SetActive(true);
            _orderMarker.transform.position = GameMap.OnGround(at) + Vector3.up * 0.05f;
            // The scale is reset on every call because UpdateSelectionRings shrinks it while the
            // marker fades.
            _orderMarker.transform.localScale = new Vector3(2.4f, 0.03f, 2.4f);
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", color);
            _orderMarker.GetComponent<Renderer>().SetPropertyBlock(mpb);
            // The marker lives 1.2 seconds. UpdateSelectionRings hides it once this time passes.
            _orderMarkerUntil = Time.time + 1.2f;
        }

        void UpdateSelectionRings()
        {
            if (_orderMarker != null && _orderMarker.activeSelf)
            {
                // The width is 2.4 times the seconds left, so it shrinks linearly to zero. With
                // 0.5 s left the marker is 1.2 wide.
                float left = _orderMarkerUntil - Time.time;
                if (left <= 0f)
                {
                    _orderMarker.SetActive(false);
                }
                else
                {
                    _orderMarker.transform.localScale = new Vector3(2.4f * left, 0.03f, 2.4f * left);
                }
            }
            // Drop rings whose unit left the selection or was destroyed.
            var stale = new List<Unit>();
            // Stale keys are gathered first and removed afterwards, because a dictionary cannot be
            // changed while it is being enumerated. A destroyed unit compares equal to null here.
            foreach (var pair in _rings)
            {
                if (pair.Key == null || !_selected.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (var u in stale)
            {
                if (_rings[u] != null)
                {
                    Destroy(_rings[u]);
                }
                _rings.Remove(u);
            }
            foreach (var u in _selected)
            {
                // A ring is rebuilt if it is missing or its object was destroyed elsewhere.
                if (!_rings.TryGetValue(u, out var ring) || ring == null)
                {
                    ring = HighlightPrimitive(PrimitiveType.Cylinder, "SelectionRing");
                    Tint(new[] { ring.GetComponent<Renderer>() }, new Color(0.4f, 1f, 0.4f, 0.55f));
                    ring.transform.localScale = new Vector3(1.6f, 0.02f, 1.6f);
                    _rings[u] = ring;
                }
                // Rings follow their unit every frame, 0.04 above its pivot, so they stay correct
                // only while this runs each frame.
                ring.transform.position = u.transform.position + Vector3.up * 0.04f;
            }
        }

        void ClearSelection()
        {
            // Besides emptying the selection, this ends any box drag and hides the order marker.
            // Rings are destroyed at once rather than on the next UpdateSelectionRings.
            _selected.Clear();
            _dragging = false;
            foreach (var pair in _rings)
            {
                if (pair.Value != null)
                {
                    Destroy(pair.Value);
                }
            }
            _rings.Clear();
            if (_orderMarker != null)
            {
                _orderMarker.SetActive(false);
            }
        }

        void OnGUI()
        {
            // The short message of the last refusal or order, over the dock.
            if (IsOwner && !_descended.Value && Time.time < _toastUntil)
            {
                GUI.Label(new Rect(0f, Screen.height - 160f, Screen.width, 24f), _toast, GUI.skin.label);
            }
            // The drag box is drawn only for the owner, while dragging and not descended.
            if (!IsOwner || !_dragging || _descended.Value)
            {
                return;
            }
            // A press that moves less than the drag threshold stays a click, so no box is drawn
            // for it.
            if (!CommandRules.IsDrag(_dragFrom.x, _dragFrom.y, _dragTo.x, _dragTo.y))
            {
                return;
            }
            // Input System positions start at the bottom-left while IMGUI starts at the top-left.
            // Each y is therefore flipped with Screen.height - y before the rectangle is built.
            var r = CommandRules.DragRect(_dragFrom.x, Screen.height - _dragFrom.y, _dragTo.x, Screen.height - _dragTo.y);
            // The tuple is read as two opposite corners, giving width Item3 - Item1 and height
            // Item4 - Item2.
            var rect = new Rect(r.Item1, r.Item2, r.Item3 - r.Item1, r.Item4 - r.Item2);
            var prev = GUI.color;
            GUI.color = new Color(0.4f, 1f, 0.4f, 0.25f);
            // A translucent fill comes first, then four 1-pixel edges at 0.9 alpha, drawn top,
            // bottom, left and right.
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = new Color(0.4f, 1f, 0.4f, 0.9f);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            // GUI.color is global IMGUI state, so it is restored for any later OnGUI drawing.
            GUI.color = prev;
        }

        /// <summary>Clears static state that would otherwise carry over between scenes.</summary>
        internal static void ResetStatics()
        {
            // Marks of both teams are wiped and forced plan display is switched off.
            ServerMarks.Clear(Team.Red);
            ServerMarks.Clear(Team.Blue);
            TestShowPlans = false;
        }

        void PlaceMarkAt(Vector2 screen, MarkerKind kind)
        {
            var cam = Camera.main;
            // Like an attack-move, a mark needs both a main camera and a ground hit, or nothing is
            // placed.
            if (cam == null || !RaycastGround(cam.ScreenPointToRay(screen), out var ground))
            {
                return;
            }
            CmdPlaceMarker((byte)kind, ground);
            // The local marker appears right away in the mark kind's colour, without waiting for
            // the server.
            ShowOrderMarker(ground, MarkerView.KindColor(kind));
        }

        /// <summary>
        /// Unlike PlaceMarkAt, the point is used exactly as given, with no ground raycast.
        /// </summary>
        public void RequestMarker(MarkerKind kind, Vector3 point) => CmdPlaceMarker((byte)kind, point);

        /// <summary>Scene object by id.</summary>
        public static Unit ServerFindUnit(int id)
        {
            // Negative ids, such as the -1 "no target", return null without scanning.
            if (id < 0)
            {
                return null;
            }
            // A linear scan of Unit.All that returns the first live unit whose ObjectId matches.
            // TargetPlans also calls it on the client.
            foreach (var u in Unit.All)
            {
                if (u != null && u.ObjectId == id)
                {
                    return u;
                }
            }
            return null;
        }

        void ServerTakeOrders(NetworkObject nob)
        {
            // Components are tried in the order GuardAI, Caravan, HealerAI, and only the first one
            // found takes orders. An object with none of them is left alone.
            var guard = nob.GetComponent<GuardAI>();
            if (guard != null)
            {
                guard.ServerTakeOrders(this);
                return;
            }
            var caravan = nob.GetComponent<Caravan>();
            if (caravan != null)
            {
                caravan.ServerTakeOrders(this);
                return;
            }
            var healer = nob.GetComponent<HealerAI>();
            if (healer != null)
            {
                healer.ServerTakeOrders(this);
            }
        }

        static void Tally(QueueVerdict v, ref int full, ref int afterJob)
        {
            // Only Full and AfterJob verdicts are counted. Every other verdict leaves both
            // counters unchanged.
            if (v == QueueVerdict.Full)
            {
                full++;
            }
            else if (v == QueueVerdict.AfterJob)
            {
                afterJob++;
            }
        }

        /// <summary>Queue the selection's guards in formation slots around the clicked point,
        /// facing from their planned centroid towards it.</summary>
        void QueueGuardFormation(StepKind kind, Vector3 point, ref int full, ref int afterJob)
        {
            // _qGuards is a shared list, and it is sorted in place below, so the caller sees its
            // order changed. An empty list returns before any step is queued.
            var guards = _qGuards;
            if (guards.Count == 0)
            {
                return;
            }
            // Where the selection's guards end up: each one's final queued slot.
            var centre = Vector3.zero;
            foreach (var g in guards)
            {
                centre += g.ServerPlanEnd();
            }
            centre /= guards.Count;
            // Facing runs from the guards' centroid to the clicked point and is flattened to the
            // horizontal plane.
            var forward = point - centre;
            forward.y = 0f;
            // If the centroid lies within 0.1 units of the point (squared 0.01), the direction is
            // unusable, so world forward is used instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // Cross(up, forward) gives the rightward axis. For forward (0,0,1) side is (1,0,0).
            var side = Vector3.Cross(Vector3.up, forward);
            // Offsets are laid out with 2.2 spacing. Item1 is used below as the sideways offset
            // and Item2 as the forward offset.
            var layout = CommandRules.FormationOffsets(guards.Count, 2.2f);
            // Farthest from the destination takes the first slot.
            guards.Sort((a, b) =>
            {
                var fa = (a.ServerPlanEnd() - point).sqrMagnitude;
                var fb = (b.ServerPlanEnd() - point).sqrMagnitude;
                // Descending distance order. With plan ends 10 and 4 away, the guard 10 away takes
                // layout[0].
                return fb.CompareTo(fa);
            });
            for (int k = 0; k < guards.Count; k++)
            {
                var p = point + side * layout[k].Item1 + forward * layout[k].Item2;
                // Each step carries no target (-1) and the flattened facing, so all guards face
                // the same way. Each guard's verdict is added to the full and after-job counts.
                Tally(guards[k].ServerQueue(new OrderStep(kind, p.x, p.y, p.z, -1, forward.x, forward.z), this), ref full, ref afterJob);
            }
        }

        /// <summary>Marks the unit's plan for re-broadcast on the next LateUpdate instead
        /// of polling every frame. Idempotent per unit per frame.</summary>
        public void ServerPlanChanged(Unit u)
        {
            // Null units are ignored. The containment check keeps a unit from being listed twice
            // before the next flush.
            if (u != null && !_planDirty.Contains(u))
            {
                _planDirty.Add(u);
            }
        }

        void LateUpdate()
        {
            // Dirty plans are flushed after every Update has run, so several changes to one unit
            // in a frame cost one message.
            if (IsServerInitialized && _planDirty.Count > 0)
            {
                ServerSendPlans();
            }
            if (IsOwner)
            {
                UpdatePlanView();
                UpdateRallyFlag();
            }
            // Unlike the plan view and rally flag, this runs on every instance, not only the
            // owner's.
            UpdateShelter();
        }

        static void PlanOf(Unit u, List<Vector3> points, List<byte> kinds)
        {
            // Steps are appended to the given lists by the first of GuardAI, Caravan or HealerAI
            // found. A unit with none of them yields an empty plan.
            var guard = u.GetComponent<GuardAI>();
            if (guard != null)
            {
                guard.ServerPlan(points, kinds);
                return;
            }
            var caravan = u.GetComponent<Caravan>();
            if (caravan != null)
            {
                caravan.ServerPlan(points, kinds);
                return;
            }
            var healer = u.GetComponent<HealerAI>();
            if (healer != null)
            {
                healer.ServerPlan(points, kinds);
            }
        }

        /// <summary>Idle units are not dirty forever: they fall out once their plan is empty,
        /// so at most one clear packet per idle unit and zero afterwards.</summary>
        void ServerSendPlans()
        {
            // Without a valid owner connection nobody can receive the update, so the dirty set is
            // dropped and not kept for later.
            if (Owner == null || !Owner.IsValid)
            {
                _planDirty.Clear();
                return;
            }
            // These buffers are reused between flushes and cleared here, so nothing from an
            // earlier send leaks in.
            _sendIds.Clear();
            _sendCounts.Clear();
            _sendPoints.Clear();
            _sendKinds.Clear();
            foreach (var u in _planDirty)
            {
                if (u == null)
                {
                    // Destroyed units are skipped entirely and get no entry in ids.
                    continue;
                }
                _onePoints.Clear();
                _oneKinds.Clear();
                // A dead unit keeps an empty plan and is sent with count 0, which tells the client
                // to drop its plan.
                if (u.Alive)
                {
                    PlanOf(u, _onePoints, _oneKinds);
                }
                // At most 9 steps per unit are sent. A 12-step plan sends count 9 and its first 9
                // points and kinds, paired by index.
                int n = Mathf.Min(_onePoints.Count, 9);
                _sendIds.Add(u.ObjectId);
                _sendCounts.Add((byte)n);
                for (int i = 0; i < n; i++)
                {
                    _sendPoints.Add(_onePoints[i]);
                    _sendKinds.Add(_oneKinds[i]);
                }
            }
            // Everything dirty is cleared after one send, so a unit is re-sent only when
            // ServerPlanChanged marks it again.
            _planDirty.Clear();
            if (_sendIds.Count > 0)
            {
                // Nothing is sent when every dirty unit was destroyed.
                TargetPlans(Owner, _sendIds.ToArray(), _sendCounts.ToArray(), _sendPoints.ToArray(), _sendKinds.ToArray());
            }
        }

        /// <summary>Full snapshot of every loyal unit's remaining plan, concatenated by unit:
        /// counts[k] steps for unit k in the flat points/kinds arrays.</summary>
        [TargetRpc]
        void TargetPlans(NetworkConnection conn, int[] ids, byte[] counts, Vector3[] points, byte[] kinds)
        {
            // at is the read cursor into the flat points and kinds arrays. Each unit advances it
            // by its own count.
            int at = 0;
            for (int k = 0; k < ids.Length && k < counts.Length; k++)
            {
                var u = ServerFindUnit(ids[k]);
                if (u == null)
                {
                    // An unknown unit's slice is still skipped, so later units stay aligned. With
                    // counts [2,3] and the first unit unknown, the second reads from index 2.
                    at += Mathf.Min(counts[k], 9);
                    continue;
                }
                int n = Mathf.Min(counts[k], 9);
                // An existing Plan object is reused, but it gets fresh arrays below.
                var list = _plans.TryGetValue(u, out var existing) ? existing : new Plan();
                if (n == 0)
                {
                    // Count 0 is the server's signal that the plan is empty, so the entry is
                    // removed.
                    _plans.Remove(u);
                }
                else
                {
                    list.Points = new Vector3[n];
                    list.Kinds = new byte[n];
                    for (int i = 0; i < n; i++)
                    {
                        list.Points[i] = points[at + i];
                        list.Kinds[i] = kinds[at + i];
                    }
                    _plans[u] = list;
                }
                at += n;
            }
        }

        /// <summary>Queue length of one client unit's plan, for minimap pips.</summary>
        public int PlanLength(Unit u)
        {
            // Gives 0 for a null unit or one with no stored plan.
            return u != null && _plans.TryGetValue(u, out var plan) ? plan.Points.Length : 0;
        }

        Transform PlanRoot
        {
            get
            {
                // The parent for all plan dots and lines is created on first use, and again if it
                // was destroyed.
                if (_planRoot == null)
                {
                    _planRoot = new GameObject("OrderPlans").transform;
                }
                return _planRoot;
            }
        }

        static Color PlanColor(byte kind)
        {
            // The raw byte is cast to StepKind. Any kind not listed falls through to the default
            // yellow.
            switch ((StepKind)kind)
            {
                case StepKind.Attack:
                    return new Color(0.95f, 0.25f, 0.2f);
                case StepKind.AttackMove:
                    return new Color(1f, 0.45f, 0.15f);
                case StepKind.Return:
                    return new Color(0.55f, 0.85f, 0.4f);
                case StepKind.Escort:
                    return new Color(0.45f, 0.78f, 1f);
                default:
                    return new Color(0.95f, 0.85f, 0.3f);   // Move, Watch.
            }
        }

        void UpdatePlanView()
        {
            var kb = Keyboard.current;
            // Plans show while Shift is held or the test flag is on, and only when the avatar is
            // alive, undescended, not placing a building, has a selection and no menu screen is
            // open.
            bool show = (TestShowPlans || (kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)))
                && !_descended.Value && !_placing && _selected.Count > 0 && _avatar.Unit.Alive
                && !PauseMenu.IsOpen && !HowToPlay.IsOpen && !SettingsScreen.IsOpen;
            int dot = 0, line = 0;
            if (show)
            {
                foreach (var u in _selected)
                {
                    if (u == null || !u.Alive || !_plans.TryGetValue(u, out var plan))
                    {
                        continue;
                    }
                    // At most 48 lines are drawn. Dots share one MaxPlanDots budget across all
                    // selected units, so later units may get no dots.
                    if (line < 48)
                    {
                        DrawPlanLine(line++, u.transform.position, plan);
                    }
                    for (int i = 0; i < plan.Points.Length && dot < MaxPlanDots; i++)
                    {
                        PlaceDot(dot++, plan.Points[i], PlanColor(plan.Kinds[i]));
                    }
                }
            }
            // Pooled objects past what this frame used are hidden. With plans of 4, 2 and 5 steps,
            // dots 0 to 10 are shown and any from 11 on are hidden.
            for (int i = dot; i < _planDots.Count; i++)
            {
                if (_planDots[i] != null && _planDots[i].activeSelf)
                {
                    _planDots[i].SetActive(false);
                }
            }
            for (int i = line; i < _planLines.Count; i++)
            {
                if (_planLines[i] != null && _planLines[i].gameObject.activeSelf)
                {
                    _planLines[i].gameObject.SetActive(false);
                }
            }
            // About once every 60 frames, entries for destroyed or dead units are purged so _plans
            // does not grow with units that are gone.
            if (_plans.Count > 0 && Time.frameCount % 60 == 0)
            {
                _planStale.Clear();
                foreach (var pair in _plans)
                {
                    if (pair.Key == null || !pair.Key.Alive)
                    {
                        _planStale.Add(pair.Key);
                    }
                }
                foreach (var u in _planStale)
                {
                    _plans.Remove(u);
                }
            }
        }

        void PlaceDot(int i, Vector3 at, Color c)
        {
            // The pool grows until index i exists. Dots are kept and reused, never destroyed here.
            while (_planDots.Count <= i)
            {
                var d = HighlightPrimitive(PrimitiveType.Cylinder, "PlanDot");
                d.transform.SetParent(PlanRoot, false);
                d.transform.localScale = new Vector3(0.9f, 0.03f, 0.9f);
                _planDots.Add(d);
            }
            var go = _planDots[i];
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
            // Dots sit 0.06 above the ground under the step point.
            go.transform.position = GameMap.OnGround(at) + Vector3.up * 0.06f;
            c.a = 0.7f;
            _planMpb ??= new MaterialPropertyBlock();   // one block for every dot, not one per dot
            Looks.Tint(go.GetComponent<Renderer>(), c, _planMpb);
        }

        void DrawPlanLine(int i, Vector3 from, Plan plan)
        {
            while (_planLines.Count <= i)
            {
                var go = new GameObject("PlanLine");
                go.transform.SetParent(PlanRoot, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.widthMultiplier = 0.12f;
                lr.sharedMaterial = Looks.Glow;
                lr.startColor = lr.endColor = PlanLineColor;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;  // an overlay, no shadow
                lr.receiveShadows = false;
                Looks.Tint(lr, PlanLineColor, null);
                _planLines.Add(lr);
            }
            // _lineBuf is one shared scratch list, rebuilt for each line before its points are
            // copied out.
            var line = _planLines[i];
            _lineBuf.Clear();
            var prev = from;
            AddGroundPoint(prev);
            foreach (var p in plan.Points)
            {
                var seg = p - prev;
                seg.y = 0f;
                // Each leg is cut into pieces about 3 units long, counting horizontal distance
                // only, from 1 to 40 pieces. A 10-unit leg gives ceil(10/3) = 4 points, at t =
                // 0.25, 0.5, 0.75 and 1.
                int segments = Mathf.Clamp(Mathf.CeilToInt(seg.magnitude / 3f), 1, 40);
                for (int j = 1; j <= segments; j++)
                {
                    AddGroundPoint(Vector3.Lerp(prev, p, (float)j / segments));
                }
                prev = p;
            }
            line.positionCount = _lineBuf.Count;
            for (int i2 = 0; i2 < _lineBuf.Count; i2++)
            {
                line.SetPosition(i2, _lineBuf[i2]);
            }
            if (!line.gameObject.activeSelf)
            {
                line.gameObject.SetActive(true);
            }
        }

        void AddGroundPoint(Vector3 p)
        {
            // The interpolated height is thrown away. Each point is set 0.25 above the terrain so
            // the line follows the ground.
            _lineBuf.Add(new Vector3(p.x, GameMap.GroundY(p.x, p.z) + 0.25f, p.z));
        }

        void UpdateCamera(Keyboard kb, Mouse mouse)
        {
            // kb and mouse are dereferenced without checks, so callers must pass non-null devices.
            var cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            var yaw = Quaternion.Euler(0f, _camYaw, 0f);
            var forward = yaw * Vector3.forward;
            var right = yaw * Vector3.right;
            var move = Vector3.zero;
            if (kb.wKey.isPressed)
            {
                move += forward;
            }
            if (kb.sKey.isPressed)
            {
                move -= forward;
            }
            if (kb.dKey.isPressed)
            {
                move += right;
            }
            if (kb.aKey.isPressed)
            {
                move -= right;
            }
            // Pan speed grows with zoom, from 25 at distance 15 to 110 at 140, then is scaled by
            // the camera speed setting. At distance 77.5 it is 67.5.
            float panSpeed = Mathf.Lerp(25f, 110f,
                Mathf.InverseLerp(15f, 140f, _camDistance)) * GameSettings.CameraSpeed;
            var mouseAt = mouse.position.ReadValue();
            bool cursorOverGame = mouseAt.x >= 0f && mouseAt.y >= 0f
                && mouseAt.x <= Screen.width && mouseAt.y <= Screen.height;
            // Edge pan only while the window has focus and no middle-drag is running.
            if (Application.isFocused && cursorOverGame && !mouse.middleButton.isPressed)
            {
                // The edge band is the larger of 4 pixels and 0.6% of screen height. At 1080
                // pixels that is 6.48.
                float edge = Mathf.Max(4f, Screen.height * 0.006f);
                if (mouseAt.x <= edge)
                {
                    move -= right;
                }
                else if (mouseAt.x >= Screen.width - edge)
                {
                    move += right;
                }
                // Input System y starts at the bottom, so the bottom edge pans backward and the
                // top edge pans forward.
                if (mouseAt.y <= edge)
                {
                    move -= forward;
                }
                else if (mouseAt.y >= Screen.height - edge)
                {
                    move += forward;
                }
            }
            // Keys and edge pan can add up. W plus the top edge gives 2x forward, which is cut
            // back to unit length, while a single direction is left as is.
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }
            _focus += move * panSpeed * Time.deltaTime;
            if (mouse.middleButton.isPressed && cursorOverGame)
            {
                var drag = mouse.delta.ReadValue();
                // Drag moves the focus against the mouse, with world units per pixel scaled by
                // zoom. At distance 100 that is 0.22.
                float dragScale = _camDistance * 0.0022f;
                _focus -= (right * drag.x + forward * drag.y) * dragScale;
            }
            // The focus is kept inside the map bounds, ±705 on x and ±510 on z.
            _focus.x = Mathf.Clamp(_focus.x, -705f, 705f);
            _focus.z = Mathf.Clamp(_focus.z, -510f, 510f);
            if (kb.qKey.isPressed)
            {
                _camYaw -= 90f * Time.deltaTime;
            }
            if (kb.eKey.isPressed)
            {
                _camYaw += 90f * Time.deltaTime;
            }
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Each scroll event moves a fixed 6 units whatever its size, clamped to 15..140.
                _camDistance = Mathf.Clamp(_camDistance - Mathf.Sign(scroll) * 6f, 15f, 140f);
            }
            var rotation = Quaternion.Euler(62f, _camYaw, 0f);
            // The camera is pitched 62° down and placed _camDistance back along its view
            // direction, so it always looks at _focus.
            cam.transform.SetPositionAndRotation(_focus - rotation * Vector3.forward * _camDistance, rotation);
        }

        static Material HighlightMat => Looks.Glow;

        static GameObject HighlightPrimitive(PrimitiveType type, string name) => Looks.Primitive(type, name, true);

        static void Tint(Renderer[] renderers, Color c)
        {
            // A new block is made per call, and each non-null renderer gets it, overriding only
            // _BaseColor.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", c);
            foreach (var r in renderers)
            {
                if (r != null)
                {
                    r.SetPropertyBlock(mpb);
                }
            }
        }

        static GameObject BuildGhost(BuildingType type)
        {
            var ghost = new GameObject("BuildGhost");
            var gs = GameServer.Instance;
            // With no GameServer, or a type index past the prefab array, there is no prefab and
            // the box fallback is used.
            var prefab = gs != null && (int)type < gs.BuildingPrefabs.Length ? gs.BuildingPrefabs[(int)type] : null;
            int meshCount = 0;
            if (prefab != null)
            {
                // The prefab is not instantiated. Each visible mesh part is copied, and its pose
                // relative to the prefab root comes from worldToLocal times the part's
                // localToWorld.
                var inverse = prefab.transform.worldToLocalMatrix;
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>())
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    // Parts with no mesh, no MeshRenderer or a disabled renderer are left out of
                    // the ghost.
                    if (filter.sharedMesh == null || renderer == null || !renderer.enabled)
                    {
                        continue;
                    }
                    var child = new GameObject(filter.name);
                    child.transform.SetParent(ghost.transform, false);
                    var relative = inverse * filter.transform.localToWorldMatrix;
                    child.transform.localPosition = relative.GetColumn(3);
                    child.transform.localRotation = relative.rotation;
                    child.transform.localScale = relative.lossyScale;
                    child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    var gr = child.AddComponent<MeshRenderer>();
                    // Every material slot, with at least one, gets the glow material, so
                    // multi-material meshes are fully covered.
                    var mats = new Material[Mathf.Max(1, renderer.sharedMaterials.Length)];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = HighlightMat;
                    }
                    gr.sharedMaterials = mats;
                    gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    gr.receiveShadows = false;
                    meshCount++;
                }
            }
            if (meshCount == 0)
            {
                // With no usable mesh, a box of the building's size is raised by half its height
                // so its base sits at the ghost origin.
                var size = Size(type);
                var box = HighlightPrimitive(PrimitiveType.Cube, "Box");
                box.transform.SetParent(ghost.transform, false);
                box.transform.localPosition = Vector3.up * size.y * 0.5f;
                box.transform.localScale = size;
            }
            return ghost;
        }

        void BeginPlacing(BuildingType type)
        {
            // Any earlier ghost and wall line are torn down first, so only one ghost exists at a
            // time.
            CancelPlacing();
            _placing = true;
            _placeType = type;
            _ghost = BuildGhost(type);
            // The ghost's renderers are cached once here, rather than looked up again later.
            _ghostRenderers = _ghost.GetComponentsInChildren<Renderer>();
        }

        /// <summary>Footprints of nearby own structures — the walls a gate snaps flush between
        /// or a tower settles against.</summary>
        List<Footprint> NearbyFootprints(Vector3 at)
        {
            // The shared SnapTargets list is cleared and returned, so each call overwrites what an
            // earlier call returned.
            SnapTargets.Clear();
            foreach (var u in Unit.All)
            {
                // Kept units are alive, on the avatar's team, a Building or Gate, and within 40
                // units (squared 1600). The && binds tighter, so either kind passes.
                if (u == null || !u.Alive || u.Team != _avatar.Team
                    || u.Kind != UnitKind.Building && u.Kind != UnitKind.Gate
                    || (u.transform.position - at).sqrMagnitude > 40f * 40f)
                {
                    continue;
                }
                // Larger own collider = the wall mass, not a gate/tower pilaster: the snap
                // axis follows the element the ghost would actually sit against.
                BoxCollider best = null;
                float bestArea = 0f;
                foreach (var col in u.GetComponentsInChildren<BoxCollider>())
                {
                    // Trigger colliders are ignored. Only solid boxes count as snap surfaces.
                    if (col.isTrigger)
                    {
                        continue;
                    }
                    var s = Vector3.Scale(col.size, col.transform.lossyScale);
                    // Area is taken in the horizontal plane after world scale, so the widest
                    // footprint wins.
                    float area = Mathf.Abs(s.x * s.z);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = col;
                    }
                }
                if (best == null)
                {
                    continue;
                }
                var c = best.transform.TransformPoint(best.center);
                var sc = Vector3.Scale(best.size, best.transform.lossyScale) * 0.5f;
                // The footprint is the collider's world centre, its yaw and its half extents. Abs
                // keeps the half extents positive under negative scale.
                SnapTargets.Add(new DRAVOLIN.Core.Footprint(c.x, c.z, best.transform.eulerAngles.y,
                    Mathf.Abs(sc.x), Mathf.Abs(sc.z)));
            }
            return SnapTargets;
        }

        void CancelPlacing()
        {
            AreaView.Hide();
            _placing = false;
            if (_ghost != null)
            {
                // A null ghost is skipped, so this can run when nothing is being placed.
                Destroy(_ghost);
            }
            _ghost = null;
            ClearWallLine();
        }
    }
}
