/*
 * Turns the marshal's mouse and keyboard input into selection changes, camera moves and orders for
 * the RTS view. UpdateSelection runs a fixed priority chain: minimap, desk map, pending marker,
 * then the armed ability, crate, attack-move and wanted modes, then panels. The first layer that
 * takes the input returns, and only after all of them come box or click selection, right-click
 * orders, hotkeys and control groups. These steps share _selected, _inspected, _selectedBuilding,
 * the armed flags and the camera target _focus. The panel methods further down set those flags or
 * edit _selected, and the next UpdateSelection pass reads them. Orders go out through SendOrder
 * and the Cmd* calls, and groups are stored as ObjectIds, so units that died or changed hands drop
 * out when a group is recalled.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DRAVOLIN
{
    public partial class KingCommand : NetworkBehaviour
    {
        // ----- marshal RTS: select, group, order --------------------------------

        private void UpdateSelection(Keyboard kb, Mouse mouse)
        {
            // Units may have died since last frame.
            _selected.RemoveAll(u => !IsCommandable(u, _avatar.Team));

            // The pointer is read once, so every branch in this frame decides on the same screen
            // point.
            var screen = mouse.position.ReadValue();

            // ----- the minimap is a picture command, not a terrain command --------
            // The pointer over it should not pick units, drag a box, order a march,
            // arm an ability or place a marker hidden behind it. Stop before any of
            // that; everything below runs only with the pointer off the minimap. LMB
            // pans the look, RMB marches the selection to the point.
            if (!_dragging && Minimap.Contains(screen))
            {
                // This checks isPressed, not a fresh press, so holding LMB over the minimap keeps
                // moving the focus each frame and dragging pans smoothly. The !_dragging guard
                // above lets a box drag begun on the field carry on across the minimap instead of
                // being cut off.
                if (mouse.leftButton.isPressed)
                {
                    _focus = Minimap.ToWorld(screen);
                }
                // A right-click on the minimap only does something while units are selected. Shift
                // queues the march behind their current orders.
                if (mouse.rightButton.wasPressedThisFrame && _selected.Count > 0)
                {
                    var dest = Minimap.ToWorld(screen);
                    // A ground move passes -1 as the target id, as every other ground move in this
                    // file does.
                    SendOrder(OrderKind.Move, dest, -1,
                        kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
                    ShowOrderMarker(dest, new Color(0.95f, 0.85f, 0.30f));
                }
                // This returns even when no button was pressed, so hovering the minimap also skips
                // the hotkeys, Esc and control-group keys further down.
                return;
            }

            // Desk War Map: a picture of the holding; nothing on it is clickable.
            if (Minimap.DeskBigOpen)
            {
                // While the big desk map is open, all of the handling below is skipped, hotkeys
                // and digit keys included.
                return;
            }

            var addToSel = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            var ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
            // overPanel is forced false while dragging. If it were not, a drag released over a
            // panel would hit the early return below, the release would never be seen, and
            // _dragging would stay set.
            var overPanel = (BuildBar.PointerOver || MessageFeed.PointerOver
                             || ObjectivesPanel.PointerOver || MarshalHud.PointerOver
                             || ArmyOverview.CapturesMouse) && !_dragging;

            // The armed modes are checked in a fixed order: pending mark, ability, crate,
            // attack-move, wanted. If more than one flag were set, the first one to see a click
            // would take it and return.
            if (_hasPendingMark && !overPanel)
            {
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    // The flag is cleared before the mark is placed, so one armed mark places at
                    // most one marker.
                    _hasPendingMark = false;
                    PlaceMarkAt(screen, _pendingMark);
                    return;
                }
                if (mouse.rightButton.wasPressedThisFrame)
                {
                    _hasPendingMark = false;   // cancel, like arming the others
                    return;
                }
            }

            // Armed abilities aim by click; RMB or Esc disarms.
            if (_abilityArmed != null && !overPanel)
            {
                // Disarming returns at once, so the same right-click does not also send the
                // selection somewhere through the RMB order code below.
                if (mouse.rightButton.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
                {
                    _abilityArmed = null;
                    return;
                }
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    var kind = _abilityArmed.Value;
                    // The flag is cleared before the raycast, so a click that misses the ground
                    // still disarms and sends no ability.
                    _abilityArmed = null;
                    var cam = Camera.main;
                    if (cam != null && RaycastGround(cam.ScreenPointToRay(screen), out var point))
                    {
                        // The ability kind is sent as a byte, together with the ground point that
                        // was hit.
                        CmdAbility((byte)kind, point);
                        ShowOrderMarker(point, new Color(0.4f, 0.8f, 1f));
                    }
                    return;
                }
            }

            // The supply crate: once armed, LMB on the ground drops it there.
            if (_crateArmed && !overPanel)
            {
                if (mouse.rightButton.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
                {
                    _crateArmed = false;
                    return;
                }
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    // As with abilities, a click that finds no ground disarms without dropping a
                    // crate.
                    _crateArmed = false;
                    var cam = Camera.main;
                    if (cam != null && RaycastGround(cam.ScreenPointToRay(screen), out var point))
                    {
                        CmdDropCrate(point);
                        ShowOrderMarker(point, new Color(0.95f, 0.75f, 0.25f));
                    }
                    return;
                }
            }

            // Attack-move from the panel: the button arms this, and the next
            // LMB on the field is the target (RMB / Esc walks it back).
            if (_attackMoveArmed && !overPanel)
            {
                // This mode also disarms by itself once no gunmen are left in the selection, for
                // example after the RemoveAll at the top has purged the dead ones.
                if (mouse.rightButton.wasPressedThisFrame
                    || kb.escapeKey.wasPressedThisFrame
                    || !HasSelectedGunmen())
                {
                    _attackMoveArmed = false;
                    return;
                }
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    _attackMoveArmed = false;
                    // Shift is passed along, so an armed attack-move can be queued.
                    IssueAttackMoveAt(screen, addToSel);
                    return;
                }
            }

            // Wanted: the next LMB names the enemy to post.
            if (_wantedArmed && !overPanel)
            {
                if (mouse.rightButton.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
                {
                    _wantedArmed = false;
                    return;
                }
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    _wantedArmed = false;
                    // The target must be a unit of exactly the avatar team's enemy faction. Empty
                    // ground, own units or any other team get a toast and no post, and the mode is
                    // disarmed either way.
                    var wTarget = UnitUnderCursor(screen);
                    if (wTarget == null || wTarget.Team != Factions.Enemy(_avatar.Team))
                    {
                        ShowToast(Loc.T("Only enemies can be wanted"));
                        return;
                    }
                    CmdPostWanted(wTarget);
                    ShowOrderMarker(wTarget.transform.position, new Color(0.85f, 0.15f, 0.10f));
                    return;
                }
            }

            // Any panel under the pointer ends the frame here, which also skips the hotkeys and
            // digit keys below while the pointer rests on a panel.
            if (overPanel)
            {
                return;
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                // Every fresh LMB press starts a possible drag. Whether it counts as a box or a
                // click is decided only at release, from the two corners.
                _dragging = true;
                _dragFrom = _dragTo = screen;
            }
            if (_dragging)
            {
                // The far corner follows the pointer every frame for as long as the button is
                // held.
                _dragTo = screen;
            }
            if (_dragging && mouse.leftButton.wasReleasedThisFrame)
            {
                _dragging = false;
                // CommandRules.IsDrag decides from the two corners whether the move was large
                // enough to count as a box. Otherwise it is handled as a click on whatever is
                // under the release point.
                if (CommandRules.IsDrag(_dragFrom.x, _dragFrom.y, _dragTo.x, _dragTo.y))
                {
                    // A plain box replaces the selection and clears the inspected player. With
                    // Shift or Ctrl the box adds, and SelectInBox skips units already selected, so
                    // nothing is listed twice.
                    if (!addToSel && !ctrl)
                    {
                        _selected.Clear();
                        _inspected = null;
                    }
                    SelectInBox(_dragFrom, _dragTo);
                }
                else
                {
                    var clicked = UnitUnderCursor(screen);
                    var clickable = IsCommandable(clicked, _avatar.Team);
                    var pick = PickablePlayer(clicked);
                    // The click key is the unit's ObjectId only when the unit can be commanded or
                    // inspected, and -1 otherwise. That id is what IsDoubleClick compares against
                    // the previous click.
                    var clickKey = clickable || pick != null ? clicked.ObjectId : -1;
                    var doubleClick = CommandRules.IsDoubleClick(
                        _lastClickId, _lastClickAt, clickKey, Time.unscaledTime);
                    _lastClickId = doubleClick ? -1 : clickKey;   // a third click starts afresh
                    _lastClickAt = Time.unscaledTime;

                    // A click without modifiers always drops the old inspected player. The
                    // branches below may set a new one.
                    if (!addToSel && !ctrl)
                    {
                        _inspected = null;   // a fresh look at the map drops the old pick
                    }
                    if (pick != null)
                    {
                        // A picked player is inspected, not commanded.
                        if (!addToSel && !ctrl)
                        {
                            _selected.Clear();
                        }
                        // A picked player is inspected with or without modifiers. With Shift or
                        // Ctrl the unit selection is kept alongside it.
                        _inspected = pick;
                        if (doubleClick)
                        {
                            LookAt(clicked);   // the camera swings to the picked one
                        }
                    }
                    else if (doubleClick)
                    {
                        // A plain double-click makes the clicked unit the whole selection before
                        // adding its kind. With a modifier it is added to the current selection
                        // instead. SelectSameKind then widens the selection in both cases.
                        if (!addToSel && !ctrl)
                        {
                            _selected.Clear();
                            _selected.Add(clicked);
                        }
                        else if (!_selected.Contains(clicked))
                        {
                            _selected.Add(clicked);
                        }
                        SelectSameKind(clicked);
                    }
                    else if (ctrl && clickable)
                    {
                        // Ctrl on a commandable unit flips only that unit in or out of the
                        // selection.
                        CommandRules.Toggle(_selected, clicked);
                    }
                    else
                    {
                        // Ctrl on something that is not commandable also lands here. Without Shift
                        // that clears the selection, as a plain click on empty ground does.
                        if (!addToSel)
                        {
                            _selected.Clear();
                        }
                        if (clickable && !_selected.Contains(clicked))
                        {
                            _selected.Add(clicked);
                        }
                    }
                    // This is reset on every click release. It becomes null unless the clicked
                    // unit is on the avatar's team and carries a Structure. The toast shows the
                    // name and the demolish hint, plus the repair hint only while
                    // RepairRules.NeedsRepair holds.
                    _selectedBuilding = clicked != null && clicked.Team == _avatar.Team
                                        && clicked.GetComponent<Structure>() != null ? clicked : null;
                    if (_selectedBuilding != null)
                    {
                        ShowToast(Loc.T(NameOf(_selectedBuilding.GetComponent<Structure>().Type)) + "  ·  "
                                  + Loc.T("Del: demolish")
                                  + (RepairRules.NeedsRepair(_selectedBuilding.Health, _selectedBuilding.MaxHealth)
                                     ? "\n" + Loc.T("RMB with settlers on a damaged building: repair (half the wood of the damage)")
                                     : ""));
                    }
                }
            }

            // RMB orders the selection; ctrl+RMB sends gunmen on an attack-move.
            if (mouse.rightButton.wasPressedThisFrame && _selected.Count > 0)
            {
                // Ctrl sends an attack-move only when gunmen are selected. With no gunmen,
                // Ctrl+RMB falls through to the normal context order, and in both paths Shift
                // queues.
                if (ctrl && HasSelectedGunmen())
                {
                    IssueAttackMoveAt(screen, addToSel);
                }
                else
                {
                    IssueOrderAt(screen, queue: addToSel);
                }
            }
            else if (mouse.rightButton.wasPressedThisFrame)
            {
                // No selection: RMB sets the rally point of the selected building.
                var cam = Camera.main;
                // SelectedBuildingSlot is nullable, and the pattern binds its value. With no
                // training building selected, only a hint toast appears.
                if (SelectedBuildingSlot is not { } rallySlot)
                {
                    ShowToast(Loc.T("Select a training building, then RMB on the map sets its rally point"));
                }
                else if (cam != null && RaycastGround(cam.ScreenPointToRay(screen), out var rally))
                {
                    // The rally is also stored locally in _knownRally under its slot, so it can be
                    // drawn before the server answers.
                    CmdSetBuildingRally((byte)rallySlot, rally);
                    _knownRally[(int)rallySlot] = rally;
                    ShowToast(Loc.T("Rally point of this building set"));
                    ShowRally(rally);   // on the spot, like every other verb on the map
                }
            }

            // Shift together with a letter triggers a marshal action, and the same letter alone
            // places a marker. B splits both ways. These keys still run in a frame where a click
            // was already handled above.
            if (kb.mKey.wasPressedThisFrame && addToSel)
            {
                DoAction(MarshalAction.Wanted);
            }
            if (kb.xKey.wasPressedThisFrame && !addToSel)
            {
                PlaceMarkAt(screen, MarkerKind.Attack);
            }
            if (kb.nKey.wasPressedThisFrame && !addToSel)
            {
                PlaceMarkAt(screen, MarkerKind.Defend);
            }
            if (kb.vKey.wasPressedThisFrame && addToSel)
            {
                DoAction(MarshalAction.Scout);
            }
            if (kb.yKey.wasPressedThisFrame && addToSel)
            {
                DoAction(MarshalAction.ArmoredTrain);
            }
            if (kb.bKey.wasPressedThisFrame)
            {
                if (addToSel)
                {
                    DoAction(MarshalAction.SupplyCrate);
                }
                else
                {
                    PlaceMarkAt(screen, MarkerKind.Rally);
                }
            }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.ApproveRequest);
            }
            if (kb.hKey.wasPressedThisFrame && _selected.Count > 0)
            {
                // H sends Return with Vector3.zero as its point. Shift queues it like the other
                // orders.
                SendOrder(OrderKind.Return, Vector3.zero, -1, addToSel);
            }
            if (kb.rKey.wasPressedThisFrame && HasSelectedGunmen())
            {
                PanelEyes();
            }
            if (kb.spaceKey.wasPressedThisFrame)
            {
                // Space: swing the look to the last alarm.
                JumpToAlarm();
            }
            if (kb.zKey.wasPressedThisFrame)
            {
                SelectArmy(addToSel);
            }
            if (kb.escapeKey.wasPressedThisFrame)
            {
                // Each Esc press removes one layer: first the selection, then the inspected
                // player, then the selected building. Only when all three are empty does it toggle
                // the pause menu. An Esc that disarmed a mode returned earlier, so it never clears
                // the selection as well.
                if (_selected.Count > 0)
                {
                    _selected.Clear();
                }
                else if (InspectedPlayer != null)
                {
                    _inspected = null;
                }
                else if (_selectedBuilding != null)
                {
                    _selectedBuilding = null;
                }
                else
                {
                    PauseMenu.Toggle();
                }
            }

            // ----- control groups: ctrl+N stores, N recalls, quick doubling LOOKS --
            // 1/2/4/6 aside: plain those are the build bar's slots.
            KeyControl[] digitKeys =
            {
                kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key,
                kb.digit6Key, kb.digit7Key, kb.digit8Key, kb.digit9Key, kb.digit0Key
            };
            // Key index i maps to slot i+1, except the tenth key. For example i=9 gives 10, which
            // becomes slot 0, matching the 0 key.
            for (var i = 0; i < digitKeys.Length; i++)
            {
                if (!digitKeys[i].wasPressedThisFrame)
                {
                    continue;
                }
                var slot = i + 1 == 10 ? 0 : i + 1;
                // Ctrl+digit always stores, build digits 1, 2, 4 and 6 included.
                if (ctrl)
                {
                    StoreGroup(slot);
                }
                else if (IsGroupKey(slot, ctrlDown: false) || !IsBuildDigit(slot))
                {
                    // A plain digit recalls when its slot has a stored group or the digit is not a
                    // build digit. Pressing 3 with an empty group therefore recalls nothing and
                    // clears the selection. Pressing 4 with an empty group does nothing here,
                    // leaving 4 to the build bar.
                    RecallGroup(slot);   // an empty 1/2/4/6 stays the build bar's slots
                }
            }
        }

        /// <summary>
        /// These four digits belong to the build bar unless a group is stored under them.
        /// </summary>
        private static bool IsBuildDigit(int slot) =>
            slot == 1 || slot == 2 || slot == 4 || slot == 6;

        /// <summary>A digit with a stored group (or ctrl being held).</summary>
        private bool IsGroupKey(int slot, bool ctrlDown)
        {
            // ctrlDown short-circuits the check. The caller above passes false, so there only the
            // stored group's size decides.
            return ctrlDown || _groups.Get(slot).Count > 0;
        }

        /// <summary>The team has chosen its doctrine.</summary>
        public bool HasDoctrine => MatchState.Instance != null
                                   && MatchState.Instance.DoctrineOf(_avatar.Team) != Doctrine.None;

        /// <summary>
        /// Names one doctrine for the own team, once; only the owner may ask.
        /// </summary>
        public void ChooseDoctrine(Doctrine d)
        {
            // The request is dropped quietly when this is not the owner, when the team already has
            // a doctrine, or when DoctrineRules rejects the value.
            if (!IsOwner || HasDoctrine || !DoctrineRules.IsValid(d))
            {
                return;
            }
            // The doctrine is sent as a byte.
            CmdChooseDoctrine((byte)d);
        }

        /// <summary>Asks the server to send the stagecoach.</summary>
        public void RequestStagecoach()
        {
            // Non-owners are ignored without feedback.
            if (IsOwner)
            {
                CmdSendStagecoach();
            }
        }

        // ----- guards: stance ----------------------------------------------------

        /// <summary>The selected guards' stance; mixed=true when they disagree.</summary>
        public Stance? SelectedStance(out bool mixed)
        {
            // Units without a GuardAI are skipped. The result is null when no guard is selected,
            // and otherwise the first guard's stance, with mixed set as soon as any later guard
            // differs.
            mixed = false;
            Stance? first = null;
            foreach (var u in _selected)
            {
                if (u == null || u.GetComponent<GuardAI>() == null)
                {
                    continue;
                }
                if (first == null)
                {
                    first = u.GetComponent<GuardAI>().Stance;
                }
                else if (first.Value != u.GetComponent<GuardAI>().Stance)
                {
                    mixed = true;
                }
            }
            return first;
        }

        public void CycleStance()
        {
            var current = SelectedStance(out var mixed);
            if (current == null)
            {
                return;
            }
            // When the guards disagree, all of them are set to Pursue. Otherwise the shared stance
            // advances through StanceRules.Next.
            var next = mixed ? Stance.Pursue : StanceRules.Next(current.Value);
            var ids = new List<int>();
            foreach (var u in _selected)
            {
                if (u != null && u.GetComponent<GuardAI>() != null)
                {
                    ids.Add(u.ObjectId);
                }
            }
            // Only the first 48 guards in selection order are sent. The toast below still names
            // the new stance.
            if (ids.Count > 48)
            {
                ids.RemoveRange(48, ids.Count - 48);
            }
            CmdSetStance(ids.ToArray(), (byte)next);
            ShowToast(Loc.F("Stance: {0}", Loc.T(StanceRules.NameOf(next))));
        }

        /// <summary>Sets the stance of the given units.</summary>
        public void RequestStance(int[] unitIds, Stance stance) => CmdSetStance(unitIds, (byte)stance);

        // ----- marshal: wanted --------------------------------------------------

        public bool WantedArmed => _wantedArmed;

        /// <summary>Posts the target as wanted right away, without the armed click.</summary>
        public void RequestWanted(Unit target)
        {
            // Only the owner check and a non-null target apply here. The enemy-faction check of
            // the armed click path is not made.
            if (IsOwner && target != null)
            {
                CmdPostWanted(target);
            }
        }

        // ----- marshal: last alarm, selection queries ------------------------------

        /// <summary>Swings the camera to the last alarm.</summary>
        public void JumpToAlarm()
        {
            // The same owner and _descended guard also appears in StoreGroup, RecallGroup and
            // LookAtPoint.
            if (!IsOwner || _descended.Value)
            {
                return;
            }
            // LastAlarmAt is nullable. Before any alarm, the focus stays where it is.
            if (MatchState.LastAlarmAt is { } spot)
            {
                _focus = spot;
            }
        }
        /// <summary>
        /// The box selection only ever adds units. Callers clear the selection first when a box
        /// should replace it.
        /// </summary>
        private void SelectInBox(Vector2 a, Vector2 b)
        {
            var cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // DragRect orders the two corners into left, right, bottom and top, so a box dragged
            // in any direction works.
            var (left, right, bottom, top) = CommandRules.DragRect(a.x, a.y, b.x, b.y);
            foreach (var u in Unit.All)
            {
                if (!IsCommandable(u, _avatar.Team) || _selected.Contains(u))
                {
                    continue;
                }
                // Each unit is tested at the point one unit above its pivot. sp.z > 0 leaves out
                // units behind the camera, whose projection could otherwise fall inside the box.
                var sp = cam.WorldToScreenPoint(u.transform.position + Vector3.up);
                if (sp.z > 0 && CommandRules.InRect((left, right, bottom, top), sp.x, sp.y))
                {
                    _selected.Add(u);
                }
            }
        }

        /// <summary>
        /// This selects every commandable unit of one UnitKind. add keeps the current selection and
        /// skips duplicates.
        /// </summary>
        private void SelectAll(UnitKind kind, bool add)
        {
            if (!add)
            {
                _selected.Clear();
            }
            foreach (var u in Unit.All)
            {
                if (IsCommandable(u, _avatar.Team) && u.Kind == kind && !_selected.Contains(u))
                {
                    _selected.Add(u);
                }
            }
        }

        public void SelectArmy(bool add)
        {
            if (!add)
            {
                _selected.Clear();
            }
            foreach (var u in Unit.All)
            {
                if (!IsCommandable(u, _avatar.Team) || _selected.Contains(u))
                {
                    continue;
                }
                // Guards always count as army. Wagons count only when they carry a Cannon that is
                // not OnTrain, so caravans, healers and other kinds stay out.
                var inArmy = u.Kind == UnitKind.Guard;
                if (u.Kind == UnitKind.Wagon)
                {
                    var cannon = u.GetComponent<Cannon>();
                    inArmy = cannon != null && !cannon.OnTrain;
                }
                if (inArmy)
                {
                    _selected.Add(u);
                }
            }
            UpdateSelectionRings();
            // With add, the count in the toast includes the units that were already selected.
            ShowToast(Loc.F("Whole army: {0} units", _selected.Count));
        }

        /// <summary>Ctrl+N: remembers the current selection under slot N.</summary>
        public void StoreGroup(int slot)
        {
            if (!IsOwner || _descended.Value)
            {
                return;
            }
            // Only ObjectIds are stored, in selection order. The recall step resolves them against
            // the live units again.
            var ids = new List<int>();
            foreach (var u in _selected)
            {
                ids.Add(u.ObjectId);
            }
            // Assign replaces whatever the slot held. Storing an empty selection leaves the slot
            // empty, after which a build digit goes back to the build bar.
            _groups.Assign(slot, ids);
            ShowToast(Loc.F("Group {0}: {1} units", slot, ids.Count));
        }

        /// <summary>N: brings that group back, dead members left out. A quick second press of the same number looks at it.</summary>
        public void RecallGroup(int slot)
        {
            if (!IsOwner || _descended.Value)
            {
                return;
            }
            // The selection is cleared before lookup, so recalling an empty or fully dead group
            // leaves nothing selected.
            _selected.Clear();
            _selectedBuilding = null;   // the group is the order target, not the last building clicked
            // Each stored id is looked up by a linear scan of Unit.All, which costs group size
            // times unit count. Ids whose units are dead or no longer commandable are skipped for
            // this recall, but the stored list keeps them.
            foreach (var stored in _groups.Get(slot))
            {
                foreach (var u in Unit.All)
                {
                    if (u != null && u.ObjectId == stored && IsCommandable(u, _avatar.Team))
                    {
                        _selected.Add(u);
                        break;
                    }
                }
            }
            // A second press of the same slot within UnitPanelRules.IsDouble's window moves the
            // camera to the recalled group.
            var doublePress = UnitPanelRules.IsDouble(_lastGroupSlot, _lastGroupAt, slot, Time.unscaledTime);
            _lastGroupSlot = doublePress ? -1 : slot;   // a third press starts afresh
            _lastGroupAt = Time.unscaledTime;
            if (doublePress)
            {
                LookAtSelection();
            }
        }

        // ----- the army card ------------------------------------------------------

        /// <summary>
        /// The army card's slot for a unit. Null for what the card does not show.
        /// </summary>
        public static UnitSlot? SlotOf(Unit u)
        {
            if (u == null)
            {
                return null;
            }
            switch (u.Kind)
            {
                case UnitKind.Wagon:
                    var cannon = u.GetComponent<Cannon>();
                    // A wagon without a Cannon is a Caravan. A cannon with the Gatling flag is a
                    // Gatling, and any other cannon is a Cannon.
                    return cannon == null ? UnitSlot.Caravan
                           : cannon.Gatling ? UnitSlot.Gatling : UnitSlot.Cannon;
                case UnitKind.Guard:
                    var ai = u.GetComponent<GuardAI>();
                    // A guard without a GuardAI shows as a Settler. Otherwise its AI kind picks
                    // the slot through UnitPanelRules.
                    return ai == null ? UnitSlot.Settler : UnitPanelRules.SlotOf(ai.Kind);
                case UnitKind.Healer:
                    return UnitSlot.Doctor;
                // Kinds the card does not show return null. KeepSlot therefore removes them from
                // the selection, since null never equals a slot, while DeselectSlot leaves them
                // in.
                default:
                    return null;
            }
        }

        /// <summary>The unit ids stored under a slot.</summary>
        public System.Collections.Generic.IReadOnlyList<int> GroupMembers(int slot) =>
            _groups.Get(slot);

        /// <summary>The card's click: select JUST this one, replacing what was there.</summary>
        public void SelectOnly(Unit u)
        {
            // A unit that cannot be commanded leaves the selection as it was.
            if (!IsCommandable(u, _avatar.Team))
            {
                return;
            }
            _selected.Clear();
            _selected.Add(u);
            _selectedBuilding = null;   // the lamp points at the new one, not the last building
        }

        /// <summary>Takes just this one out of the selection.</summary>
        public void Deselect(Unit u) => _selected.Remove(u);

        /// <summary>Strikes every unit of that slot out of the selection.</summary>
        public void DeselectSlot(UnitSlot slot) =>
            _selected.RemoveAll(u => SlotOf(u) == slot);

        /// <summary>Keeps only the units of that slot.</summary>
        public void KeepSlot(UnitSlot slot) =>
            _selected.RemoveAll(u => SlotOf(u) != slot);

        /// <summary>Selects every commandable unit of that slot, replacing the selection.</summary>
        public void SelectSlot(UnitSlot slot)
        {
            // Clearing first makes this a replacement. AddSlot below is the form that keeps the
            // current selection.
            _selected.Clear();
            _selectedBuilding = null;   // the lamp points at the new one, not the last building
            foreach (var u in Unit.All)
            {
                if (IsCommandable(u, _avatar.Team) && SlotOf(u) == slot)
                {
                    _selected.Add(u);
                }
            }
        }

        /// <summary>Adds every commandable unit of that slot to the selection.</summary>
        public void AddSlot(UnitSlot slot)
        {
            // Units already selected are skipped, so nothing ends up in the list twice.
            foreach (var u in Unit.All)
            {
                if (IsCommandable(u, _avatar.Team) && SlotOf(u) == slot && !_selected.Contains(u))
                {
                    _selected.Add(u);
                }
            }
        }

        /// <summary>Swings the camera to the middle of the selection.</summary>
        public void LookAtSelection()
        {
            // The focus goes to the mean position of the non-null units. For example, units at
            // (0,0,0) and (10,0,4) give (5,0,2). Unlike LookAtPoint, this method has no owner or
            // _descended guard.
            if (_selected.Count == 0)
            {
                return;
            }
            var sum = Vector3.zero;
            var n = 0;
            foreach (var u in _selected)
            {
                if (u != null)
                {
                    sum += u.transform.position;
                    n++;
                }
            }
            if (n > 0)
            {
                _focus = sum / n;
            }
        }

        /// <summary>Double-click on someone: move the camera onto them (RTS habit).</summary>
        public void LookAt(Unit u)
        {
            if (u != null)
            {
                // Only the camera focus moves. Selection and inspection stay as they are.
                _focus = u.transform.position;
            }
        }

        /// <summary>Minimap click: swing the camera over a point (for you only).</summary>
        public void LookAtPoint(Vector3 p)
        {
            // Non-owners and a _descended state leave the camera where it is.
            if (IsOwner && !_descended.Value)
            {
                _focus = p;
            }
        }

        /// <summary>The unit under the mouse: a tag flag first, then a ray to the collider, then the nearest unit to the ground point.</summary>
        private static Unit UnitUnderCursor(Vector2 screen)
        {
            var cam = Camera.main;
            if (cam == null)
            {
                return null;
            }
            // A HUD tag is checked first, so clicking a unit's tag wins over any 3D object behind
            // it.
            var tagged = MarshalHud.TagUnitAt(screen);
            if (tagged != null)
            {
                return tagged;
            }
            var ray = cam.ScreenPointToRay(screen);
            Unit best = null;
            var bestDist = float.MaxValue;
            // RaycastAll returns hits in no set order, so the closest one is kept by distance. The
            // search covers all layers and counts trigger colliders, and dead units are skipped.
            foreach (var hit in Physics.RaycastAll(ray, 500f, ~0, QueryTriggerInteraction.Collide))
            {
                var u = hit.collider.GetComponentInParent<Unit>();
                if (u == null || !u.Alive || hit.distance >= bestDist)
                {
                    continue;
                }
                best = u;
                bestDist = hit.distance;
            }
            if (best != null)
            {
                return best;
            }
            // Miss the physics shape and you still want your guy: the nearest unit within 2.2 m of the ground point.
            if (!RaycastGround(ray, out var point))
            {
                return null;
            }
            // The radius is compared squared, on horizontal distance only. The threshold shrinks
            // to each new best, so the nearest unit wins. For example, a unit 1.5 m away gives
            // 2.25, under 4.84, and 2.25 becomes the new limit. Buildings and gates are never
            // found by this fallback.
            var thresholdSq = 2.2f * 2.2f;
            foreach (var u in Unit.All)
            {
                if (u == null || !u.Alive || u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate)
                {
                    continue;
                }
                var d = u.transform.position - point;
                d.y = 0f;
                if (d.sqrMagnitude < thresholdSq)
                {
                    thresholdSq = d.sqrMagnitude;
                    best = u;
                }
            }
            return best;
        }

        private void IssueOrderAt(Vector2 screen, bool queue = false)
        {
            // The context order is chosen in this order: own building with garrison room, hostile
            // unit, town hold, then a ground move.
            var target = UnitUnderCursor(screen);
            var building = target != null ? target.GetComponent<Structure>() : null;
            // Own buildings with garrison room take the selected guards in.
            if (building != null && target.Team == _avatar.Team
                                 && Garrison.Capacity(building.Type) > 0)
            {
                var ids = new List<int>();
                foreach (var u in _selected)
                {
                    if (u != null && u.GetComponent<GuardAI>() != null)
                    {
                        ids.Add(u.ObjectId);
                    }
                }
                // Only units with a GuardAI can garrison. With none selected, the click falls
                // through to the checks below and usually ends as a move to the clicked ground.
                if (ids.Count > 0)
                {
                    if (queue)
                    {
                        // A queued garrison goes out as a Tower step, carrying the building's
                        // position and ObjectId.
                        CmdQueueOrder(ids.ToArray(), (byte)StepKind.Tower,
                                      target.transform.position, target.ObjectId);
                    }
                    else
                    {
                        CmdGarrison(ids.ToArray(), target);
                    }
                    ShowOrderMarker(target.transform.position, new Color(0.45f, 0.78f, 1f));
                    return;
                }
            }

            if (target != null && Factions.AreHostile(_avatar.Team, target.Team))
            {
                // An attack is sent for the whole selection, not only guards, with the target's
                // ObjectId.
                SendOrder(OrderKind.Attack, target.transform.position, target.ObjectId, queue);
                ShowOrderMarker(target.transform.position, new Color(0.95f, 0.25f, 0.2f));
                return;
            }

            // A town hold under the cursor: the selected guards take its seats.
            var hold = TownHoldUnderCursor(screen);
            // Town holds are tried only after the hostile check, so an enemy standing on a hold is
            // attacked rather than the hold being taken.
            if (hold != null)
            {
                var ids = new List<int>();
                foreach (var u in _selected)
                {
                    if (u != null && u.GetComponent<GuardAI>() != null)
                    {
                        ids.Add(u.ObjectId);
                    }
                }
                if (ids.Count > 0)
                {
                    if (queue)
                    {
                        // A queued hold uses seat 0's position and the hold's index, and the
                        // marker is drawn at seat 0 as well.
                        CmdQueueOrder(ids.ToArray(), (byte)StepKind.Hold,
                                      hold.Seat(0), hold.Index);
                    }
                    else
                    {
                        CmdHold(ids.ToArray(), (byte)hold.Index);
                    }
                    ShowOrderMarker(hold.Seat(0), new Color(0.45f, 0.78f, 1f));
                    return;
                }
            }

            var cam = Camera.main;
            // Without a camera or a ground hit, no order is sent and no marker is shown.
            if (cam == null || !RaycastGround(cam.ScreenPointToRay(screen), out var point))
            {
                return;
            }
            SendOrder(OrderKind.Move, point, -1, queue);
            ShowOrderMarker(point, new Color(0.95f, 0.85f, 0.3f));
        }

        /// <summary>The nearest TownHold the ray from the cursor meets.</summary>
        private static TownHold TownHoldUnderCursor(Vector2 screen)
        {
            var cam = Camera.main;
            // Trigger colliders are ignored here, unlike in UnitUnderCursor. A nearer collider
            // that belongs to no hold does not set bestDist, so it cannot hide a hold behind it.
            if (cam == null || TownHold.All.Count == 0)
            {
                return null;
            }
            TownHold best = null;
            var bestDist = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(cam.ScreenPointToRay(screen), 500f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance >= bestDist)
                {
                    continue;
                }
                var hold = TownHold.Of(hit.collider);
                if (hold == null)
                {
                    continue;
                }
                best = hold;
                bestDist = hit.distance;
            }
            return best;
        }

        // ----- marshal UI verbs: town holds ----------------------------------------

        public void RequestHold(int[] unitIds, int holdIndex)
        {
            // Indexes outside 0 to 255 are dropped before the byte cast, with no feedback.
            if (holdIndex >= 0 && holdIndex <= byte.MaxValue)
            {
                CmdHold(unitIds, (byte)holdIndex);
            }
        }

        // ----- marshal UI verbs (same ordering as the hotkeys) ---------------------

        /// <summary>Ids of the selected units that pass keep; capped at 48.</summary>
        private int[] SelectedIds(Func<Unit, bool> keep)
        {
            // Units are kept in selection order until 48 pass the filter. Later ones are left out
            // instead of being trimmed afterwards as in CycleStance.
            var ids = new List<int>();
            foreach (var u in _selected)
            {
                if (u != null && keep(u) && ids.Count < 48)
                {
                    ids.Add(u.ObjectId);
                }
            }
            return ids.ToArray();
        }

        public void PanelAttackMove()
        {
            if (!HasSelectedGunmen())
            {
                return;
            }
            // Arming attack-move disarms the crate and any ability, so only this mode waits for
            // the next field click.
            _attackMoveArmed = true;
            _crateArmed = false;
            _abilityArmed = null;
            ShowToast(Loc.T("Click where the gunmen should fight their way to (RMB: cancel)"));
        }

        public void PanelStop()
        {
            // Stop is sent to every selected unit, up to the 48-id cap.
            var ids = SelectedIds(u => true);
            if (ids.Length > 0)
            {
                CmdStop(ids);
            }
        }

        public void PanelStance() => CycleStance();

        public void PanelReturn()
        {
            // Only guards are sent home. The order goes straight to CmdOrder without queueing,
            // unlike the H key, which goes through SendOrder and honours Shift.
            var ids = SelectedIds(u => u.GetComponent<GuardAI>() != null);
            if (ids.Length > 0)
            {
                CmdOrder(ids, (byte)OrderKind.Return, Vector3.zero, -1);
            }
        }

        public void PanelDismiss()
        {
            // Dismissing does nothing with an empty selection.
            if (_selected.Count > 0)
            {
                DismissSelected();
            }
        }

        public void PanelCamp() => CampAction();
    }
}
