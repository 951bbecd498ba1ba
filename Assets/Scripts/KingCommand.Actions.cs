/*
 * Runs the marshal's per-frame work on both sides of the network. On the server it heals him at
 * his desk, draws a charter by lot once the choice has stayed open past the grace period, and
 * keeps him shielded while the marshals are on the way or while he shelters. On the owning client
 * it passes keyboard and mouse input through a fixed order of gates: open overlays, the draft, Tab
 * for descending, the descended state, the eyes view, and finally the hotkeys. Toolbar and hotkeys
 * both go through DoAction, which starts a placement, arms a map-click mode or issues a
 * Cmd-prefixed call. These paths share the selection list, the placement state, the armed-click
 * flags and _lastQueue, which Backspace reads to know which production queue to cancel.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Cursor = UnityEngine.Cursor;

namespace DRAVOLIN
{
    public partial class KingCommand : NetworkBehaviour
    {
        /// <summary>
        /// The server block comes before the ownership check, so a host that is both server and
        /// owner runs both halves in the same frame.
        /// </summary>
        private void Update()
        {
            if (IsServerInitialized)
            {
                ServerRegen();
                // This is checked every frame, so it keeps firing on later frames for as long as
                // HasDoctrine stays false. The int overload of Random.Range excludes int.MaxValue.
                if (MatchState.Instance != null && !HasDoctrine && MatchState.Instance.MatchSeconds >= DoctrineRules.ChooseGraceSeconds)
                {
                    // The choice stayed open long enough: a marshal who did not choose gets a charter by lot.
                    MatchState.Instance.ServerChooseDoctrine(_avatar.Team, DoctrineRules.ByLot(Random.Range(0, int.MaxValue)));
                }
                // The flag is recomputed every frame, so the shield drops on the first frame in
                // which neither condition holds.
                _avatar.Unit.Shielded = OnTheWay || Sheltered;   // nobody can shoot him before the marshals arrive, nor while he hides
            }
            // Non-owners and a dead marshal skip all input. Any placement ghost or eyes view still
            // open is torn down first, so it cannot outlive the owner's control.
            if (!IsOwner || !_avatar.Unit.Alive)
            {
                if (_ghost != null)
                {
                    CancelPlacing();
                }
                if (_eyesOn)
                {
                    StopEyes(true);
                }
                return;
            }
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            // Either device can be missing. The whole input half is then skipped for that frame.
            if (keyboard == null || mouse == null)
            {
                return;
            }
            // ended only affects Tab handling below. draft holds while DraftSeconds is still above
            // zero.
            bool ended = MatchState.Instance != null && MatchState.Instance.Winner != Team.None;
            bool draft = MatchState.Instance != null && MatchState.Instance.DraftSeconds > 0;
            // With any overlay open no hotkey runs. The cursor is freed only in commander view;
            // once descended it is left as it is.
            if (PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen || (ReportWindow.IsOpen))
            {
                if (!_descended.Value)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                return;
            }
            // During the draft only the camera, Escape and the charter keys work. The return keeps
            // digits 1 to 3 from also reaching the build hotkeys further down.
            if (draft && !_descended.Value)
            {
                // The draft is running: look around and choose a charter.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                UpdateCamera(keyboard, mouse);
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    PauseMenu.Toggle();
                }
                // Once a charter is held, the digit keys do nothing for the rest of the draft.
                if (!HasDoctrine)
                {
                    if (keyboard.digit1Key.wasPressedThisFrame)
                    {
                        ChooseDoctrine(Doctrine.Sheriff);
                    }
                    if (keyboard.digit2Key.wasPressedThisFrame)
                    {
                        ChooseDoctrine(Doctrine.Baron);
                    }
                    if (keyboard.digit3Key.wasPressedThisFrame)
                    {
                        ChooseDoctrine(Doctrine.Desperado);
                    }
                }
                return;
            }
            // Tab descends (or stands back up)
            bool tabbed = TabTapped(keyboard, ended);
            // A Tap before the marshals arrive does not descend. It shows how long is left, or a
            // clock of 0 when there is no MatchState.
            if (tabbed && !_descended.Value && OnTheWay)
            {
                MatchState ms = MatchState.Instance;
                ShowToast(Loc.F("You can join the fight in {0} – until then you command from the camp",
                    ObjectiveText.Clock(ms != null ? ms.Clock.ArrivesIn(ms.MatchSeconds) : 0)));
            }
            else if (tabbed)
            {
                CmdSetDescended(!_descended.Value);
                if (_descended.Value)
                {
                    FpsMotor.CursorFree = true;
                }
                else
                {
                    FpsMotor.CursorFree = false;
                }
            }
            // Once descended, every commander hotkey is skipped. Only G (the gate) works, and any
            // open eyes view is closed.
            if (_descended.Value)
            {
                if (_eyesOn)
                {
                    StopEyes(false);
                }
                // Out in the world the G key operates the gate
                if (keyboard.gKey.wasPressedThisFrame)
                {
                    CmdToggleGate();
                }
                return;
            }
            // Commander view always keeps a free, visible cursor.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // When UpdateEyes reports true it takes over the frame. The selection is pruned of
            // units that are no longer commandable (dead, converted to militia, lost), the rings
            // are refreshed, and camera and hotkeys wait.
            if (UpdateEyes(keyboard, mouse))
            {
                _selected.RemoveAll(delegate (Unit u) { return !IsCommandable(u, _avatar.Team); });
                UpdateSelectionRings();
                return;
            }
            UpdateCamera(keyboard, mouse);
            // Shift picks the second action bound to a key. For example, 1 gives Fence and Shift+1
            // gives BarbedWire; J gives Shotgunner and Shift+J gives Gatling.
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            // Digits 1, 2, 4 and 6 run their action only when IsGroupKey returns false for that
            // digit and the Ctrl state. Digits 3 and 5 have no action in commander view.
            if (keyboard.digit1Key.wasPressedThisFrame && !IsGroupKey(1, ctrl))
            {
                DoAction(shift ? MarshalAction.BarbedWire : MarshalAction.Fence);
            }
            if (keyboard.digit2Key.wasPressedThisFrame && !IsGroupKey(2, ctrl))
            {
                DoAction(shift ? MarshalAction.StoneWall : MarshalAction.Tower);
            }
            if (keyboard.digit4Key.wasPressedThisFrame && !IsGroupKey(4, ctrl))
            {
                DoAction(MarshalAction.Deputy);
            }
            if (keyboard.digit6Key.wasPressedThisFrame && !IsGroupKey(6, ctrl))
            {
                DoAction(MarshalAction.Doctor);
            }
            // T acts only with Shift held; a plain T press does nothing here.
            if (keyboard.tKey.wasPressedThisFrame && shift)
            {
                DoAction(MarshalAction.Telegram);
            }
            if (keyboard.cKey.wasPressedThisFrame)
            {
                // This reads the Shift keys again directly, which gives the same result as the
                // shift local.
                if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed)
                {
                    DoAction(MarshalAction.Stagecoach);
                }
                else
                {
                    DoAction(MarshalAction.Camp);
                }
            }
            if (keyboard.kKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Stables : MarshalAction.Armory);
            }
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.CancelQueue);
            }
            if (keyboard.uKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Militia : MarshalAction.NextAge);
            }
            if (keyboard.gKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.FenceGate : MarshalAction.Gate);
            }
            // V and Y act only without Shift.
            if (keyboard.vKey.wasPressedThisFrame && !shift)
            {
                DoAction(MarshalAction.House);
            }
            // F is context dependent. While a placement is running it always goes to Saloon, even
            // with gunmen selected.
            if (keyboard.fKey.wasPressedThisFrame)
            {
                // While gunmen are selected F cycles their stance
                if (!_placing && HasSelectedGunmen())
                {
                    CycleStance();
                }
                else
                {
                    DoAction(MarshalAction.Saloon);
                }
            }
            if (keyboard.yKey.wasPressedThisFrame && !shift)
            {
                DoAction(MarshalAction.Cantina);
            }
            if (keyboard.oKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Market : MarshalAction.SheriffOffice);
            }
            if (keyboard.pKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.DoctorOffice);
            }
            if (keyboard.jKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Gatling : MarshalAction.Shotgunner);
            }
            if (keyboard.lKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Cannon : MarshalAction.Rifleman);
            }
            if (keyboard.deleteKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.Demolish);
            }
            if (keyboard.iKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.Telegraph);
            }
            // Placement and selection never both update in one frame. The rings are refreshed
            // afterwards so they show whatever either one changed this frame.
            if (_placing)
            {
                UpdatePlacing(keyboard, mouse);
            }
            else
            {
                UpdateSelection(keyboard, mouse);
            }
            UpdateSelectionRings();
        }

        /// <summary>Toolbar and hotkeys share this.</summary>
        public void DoAction(MarshalAction a)
        {
            // This gate serves both toolbar clicks and hotkeys: only the owner in commander view
            // can act.
            if (!IsOwner || _descended.Value)
            {
                return;
            }
            // The toolbar jumps to the action's category before any refusal below, so even a
            // refused press shows where the action lives.
            BuildBar.ShowCategoryOf(a);
            MatchState ms = MatchState.Instance;
            // During the draft every action is refused with the remaining seconds.
            if (ms != null && ms.DraftSeconds > 0)
            {
                ShowToast(Loc.F("You take command in {0} s", ms.DraftSeconds));
                return;
            }
            Era era = CurrentEra;
            switch (a)
            {
                case MarshalAction.Fence:
                    // Fence does not name a fixed building. EraRules.WallFor picks the wall type
                    // for the current age.
                    BeginPlacing(EraRules.WallFor(era));
                    break;
                case MarshalAction.Tower:
                {
                    // TowerFor returns null in ages without a tower, and the toast covers that
                    // case.
                    BuildingType? tower = EraRules.TowerFor(era);
                    if (tower.HasValue)
                    {
                        BeginPlacing(tower.Value);
                    }
                    else
                    {
                        ShowToast(Loc.T("Watchtowers need the frontier town"));
                    }
                    break;
                }
                case MarshalAction.Deputy:
                    // _lastQueue records which trainer slot the latest order went to. For example,
                    // after L (Rifleman) a Backspace sends
                    // CmdCancelProduction((byte)TrainerSlot.Sheriff).
                    _lastQueue = TrainerSlot.Saloon;
                    CmdHireGuard();
                    break;
                case MarshalAction.Doctor:
                    _lastQueue = TrainerSlot.Doctor;
                    CmdHireHealer();
                    break;
                case MarshalAction.Camp:
                    CampAction();
                    break;
                case MarshalAction.Armory:
                {
                    MatchState armoryMs = MatchState.Instance;
                    if (armoryMs != null)
                    {
                        Team armoryTeam = _avatar.Team;
                        // The armory offers only the medkit unlock. Once MedkitUnlocked is true
                        // the key just reports that the armory is complete; without a MatchState
                        // nothing happens.
                        if (!armoryMs.MedkitUnlocked(armoryTeam))
                        {
                            CmdUnlock(200);
                        }
                        else
                        {
                            ShowToast(Loc.T("The armory is complete"));
                        }
                    }
                    break;
                }
                case MarshalAction.House:
                case MarshalAction.Saloon:
                case MarshalAction.Cantina:
                case MarshalAction.SheriffOffice:
                case MarshalAction.DoctorOffice:
                case MarshalAction.Stables:
                case MarshalAction.Market:
                {
                    // BuildingOf maps each of these actions to its building type, and placement
                    // starts only if the current age allows that type.
                    BuildingType t = BuildingOf(a);
                    if (EraRules.IsAvailable(t, era))
                    {
                        BeginPlacing(t);
                    }
                    else
                    {
                        ShowToast(Loc.F("{0} needs a later age", Loc.T(NameOf(t))));
                    }
                    break;
                }
                case MarshalAction.Shotgunner:
                    _lastQueue = TrainerSlot.Cantina;
                    CmdHire((int)TrainerSlot.Cantina);
                    break;
                case MarshalAction.Rifleman:
                    _lastQueue = TrainerSlot.Sheriff;
                    CmdHire((int)TrainerSlot.Sheriff);
                    break;
                case MarshalAction.Cannon:
                    _lastQueue = TrainerSlot.Sheriff;
                    CmdOrderCannon();
                    break;
                case MarshalAction.Gatling:
                    _lastQueue = TrainerSlot.Sheriff;
                    CmdOrderGatling();
                    break;
                case MarshalAction.Demolish:
                    // Units take priority over buildings. The selection is pruned first; if
                    // commandable units remain they are dismissed, and only an empty selection
                    // falls through to demolishing the selected building.
                    _selected.RemoveAll(delegate (Unit u) { return !IsCommandable(u, _avatar.Team); });
                    if (_selected.Count > 0)
                    {
                        DismissSelected();
                    }
                    else if (_selectedBuilding != null)
                    {
                        CmdDemolish(_selectedBuilding);
                    }
                    else
                    {
                        ShowToast(Loc.T("Select your building, then Del – half the cost back"));
                    }
                    break;
                case MarshalAction.Telegraph:
                    // once built, the toolbar cell opens the research menu
                    if (Structure.Count(_avatar.Team, BuildingType.Telegraph) > 0)
                    {
                        BuildBar.ToggleResearchMenu();
                    }
                    else if (KingPlanner.Sites(_avatar.Team, BuildingType.Telegraph) > 0)
                    {
                        ShowToast(Loc.T("The Telegraph office is still being built"));
                    }
                    else if (EraRules.IsAvailable(BuildingType.Telegraph, era))
                    {
                        BeginPlacing(BuildingType.Telegraph);
                    }
                    else
                    {
                        ShowToast(Loc.F("{0} needs a later age", Loc.T(NameOf(BuildingType.Telegraph))));
                    }
                    break;
                case MarshalAction.Wanted:
                    // Arming Wanted clears attack-move and any pending mark; the crate and ability
                    // flags are left as they are.
                    _wantedArmed = true;
                    _attackMoveArmed = false;
                    _hasPendingMark = false;
                    ShowToast(Loc.T("Wanted: click on an enemy to put a price on its head"));
                    break;
                case MarshalAction.Stagecoach:
                    CmdSendStagecoach();
                    break;
                case MarshalAction.Militia:
                    // Only a finished Telegraph office counts here, since Structure.Count is
                    // checked and pending sites are not.
                    if (Structure.Count(_avatar.Team, BuildingType.Telegraph) == 0)
                    {
                        ShowToast(Loc.T("ordered by telegraph – build the Telegraph office first"));
                        break;
                    }
                    RequestOrderTech(Tech.TownMilitia);
                    break;
                case MarshalAction.StoneWall:
                    if (EraRules.IsAvailable(BuildingType.StoneWall, era))
                    {
                        BeginPlacing(BuildingType.StoneWall);
                    }
                    else
                    {
                        ShowToast(Loc.F("{0} needs a later age", Loc.T(NameOf(BuildingType.StoneWall))));
                    }
                    break;
                case MarshalAction.BarbedWire:
                    if (EraRules.IsAvailable(BuildingType.BarbedWire, era))
                    {
                        BeginPlacing(BuildingType.BarbedWire);
                    }
                    else
                    {
                        ShowToast(Loc.F("{0} needs a later age", Loc.T(NameOf(BuildingType.BarbedWire))));
                    }
                    break;
                case MarshalAction.Telegram:
                    // A charter must be chosen first. After that, TelegramLeft above zero means
                    // the line is still on cooldown, and the remaining seconds are shown.
                    if (!HasDoctrine)
                    {
                        ShowToast(Loc.T("Choose your charter (1 / 2 / 3)"));
                        break;
                    }
                    int left = MatchState.Instance.TelegramLeft(_avatar.Team);
                    if (left > 0)
                    {
                        ShowToast(Loc.F("The telegraph line is busy – ready in {0} s", left));
                        break;
                    }
                    CmdTelegram();
                    break;
                case MarshalAction.CancelQueue:
                    CmdCancelProduction((byte)_lastQueue);
                    break;
                case MarshalAction.NextAge:
                    CmdUpgradeEra();
                    break;
                case MarshalAction.Gate:
                    CmdToggleGate();
                    break;
                case MarshalAction.FenceGate:
                    BeginPlacing(BuildingType.WallGate);
                    break;
                case MarshalAction.MarkAttack:
                    // Each mark action only records the kind and raises _hasPendingMark; the mark
                    // itself waits for the map click.
                    _pendingMark = MarkerKind.Attack;
                    _hasPendingMark = true;
                    ShowToast(Loc.T("Click on the map to place the mark"));
                    break;
                case MarshalAction.MarkDefend:
                    _pendingMark = MarkerKind.Defend;
                    _hasPendingMark = true;
                    ShowToast(Loc.T("Click on the map to place the mark"));
                    break;
                case MarshalAction.MarkRally:
                    _pendingMark = MarkerKind.Rally;
                    _hasPendingMark = true;
                    ShowToast(Loc.T("Click on the map to place the mark"));
                    break;
                case MarshalAction.SelectArmy:
                    SelectArmy(false);
                    break;
                case MarshalAction.SupplyCrate:
                    // The crate clears every other armed mode, so only the crate waits for the
                    // next map click.
                    _abilityArmed = null;
                    _crateArmed = true;
                    _wantedArmed = false;
                    _attackMoveArmed = false;
                    _hasPendingMark = false;
                    ShowToast(Loc.T("Click on the map where the supply crate should go (RMB: cancel)") + "  ·  " +
                              GameHud.CostText(CrateRules.Cost));
                    break;
                case MarshalAction.Scout:
                case MarshalAction.ArmoredTrain:
                {
                    // The checks run in a fixed order: cooldown, then age, then whether a spot is
                    // needed. For example, with 12 seconds of cooldown left the cooldown toast
                    // shows even if the age is also too low.
                    MarshalAbility ability = BuildBar.AbilityOf(a);
                    MatchState abilityMs = MatchState.Instance;
                    int abilityLeft = abilityMs != null ? abilityMs.AbilityLeft(_avatar.Team, ability) : 0;
                    if (abilityLeft > 0)
                    {
                        ShowToast(Loc.F(AbilityRules.MessageKey(AbilityRules.Block.Cooldown), abilityLeft));
                    }
                    else if (era < AbilityRules.EraOf(ability))
                    {
                        ShowToast(Loc.T(AbilityRules.EraKey(ability)));
                    }
                    else if (!AbilityRules.NeedsSpot(ability))
                    {
                        // no map spot needed: fire at once
                        CmdAbility((byte)ability, Vector3.zero);
                    }
                    else
                    {
                        // Spot-based abilities are armed and all other click modes cleared. The
                        // later map click arrives through RequestAbility.
                        _abilityArmed = ability;
                        _crateArmed = false;
                        _wantedArmed = false;
                        _attackMoveArmed = false;
                        _hasPendingMark = false;
                        ShowToast(Loc.T("Click where the scout should look (RMB: cancel)") + "  ·  " +
                                  GameHud.CostText(AbilityRules.CostOf(ability)));
                    }
                    break;
                }
                case MarshalAction.ApproveRequest:
                    // Approval is sent only when the team has at least one open request; with no
                    // MatchState it is treated as none.
                    if (MatchState.Instance == null || MatchState.Instance.RequestsOpen(_avatar.Team) == 0)
                    {
                        ShowToast(Loc.T("No requests"));
                        break;
                    }
                    CmdApproveRequest();
                    break;
            }
        }

        /// <summary>The armed battlefield ability, if any.</summary>
        public MarshalAbility? AbilityArmed
        {
            get { return _abilityArmed; }
        }

        /// <summary>Fires the ability at a map spot (from the owner).</summary>
        public void RequestAbility(MarshalAbility a, Vector3 at)
        {
            // Only the owner can send the ability; calls on other instances are ignored.
            if (IsOwner)
            {
                CmdAbility((byte)a, at);
            }
        }

        /// <summary>True while a supply crate waits for a map click.</summary>
        public bool CrateArmed
        {
            get { return _crateArmed; }
        }

        /// <summary>
        /// This is the map-click counterpart of the armed crate. Like RequestAbility, only the
        /// owner's call is sent.
        /// </summary>
        public void RequestCrate(Vector3 at)
        {
            if (IsOwner)
            {
                CmdDropCrate(at);
            }
        }

        /// <summary>Sends the crate request's outcome to the owner's HUD.</summary>
        private void ServerAnswerCrate(CrateRules.Block b)
        {
            // The argument depends on the block. For NoResources it is the crate cost. For
            // Cooldown it is the rounded-up seconds until 20 have passed since the last crate; for
            // example, 6.3 s since gives ceil(13.7) = 14. For TooMany it is the literal 3.
            // Otherwise it is empty.
            GameServer gs = GameServer.Instance;
            string message = b == CrateRules.Block.Ok ? "Supply crate on the way" : CrateRules.MessageKey(b);
            string arg = b == CrateRules.Block.NoResources ? GameHud.CostText(CrateRules.Cost)
                : b == CrateRules.Block.Cooldown ? Mathf.CeilToInt(20f - gs.SinceLastCrate(_avatar.Team)).ToString()
                : b == CrateRules.Block.TooMany ? 3.ToString() : "";
            // A block whose MessageKey is empty sends nothing to the owner.
            if (message.Length > 0)
            {
                TargetCrateToast(Owner, message, arg);
            }
        }

        /// <summary>Tells the owner that someone sent a request from a spot on the map.</summary>
        public void ServerTellRequest(string who, Vector3 at, RequestKind kind = RequestKind.Ammo)
        {
            // The request is forwarded only while the owning connection is still valid.
            if (Owner != null && Owner.IsValid)
            {
                TargetRequest(Owner, who, at, (byte)kind);
            }
        }

        /// <summary>The map marker colour for each request kind.</summary>
        public static Color RequestColor(RequestKind k)
        {
            // Ammo, and any kind without its own case, falls to the default gold colour.
            switch (k)
            {
                case RequestKind.Medic: return new Color(0.95f, 0.95f, 0.92f);
                case RequestKind.Backup:  return new Color(0.35f, 0.62f, 1.00f);
                case RequestKind.Fire:   return new Color(1.00f, 0.32f, 0.20f);
                default:                  return new Color(0.95f, 0.75f, 0.25f);
            }
        }

        /// <summary>True when the next map click gives an attack-move, crate or ability order.</summary>
        public bool AttackMoveArmed
        {
            get
            {
                // Crate and ability clicks count as armed here too, so callers treat every pending
                // map-click order the same way.
                if (_attackMoveArmed || _crateArmed || _abilityArmed.HasValue)
                {
                    return true;
                }
                Keyboard kb = Keyboard.current;
                // Ctrl is read live on every call, and it arms attack-move only when at least one
                // living guard is selected.
                if (kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed))
                {
                    // Ctrl: attack-move with the selected gunmen
                    return HasSelectedGunmen();
                }
                return false;
            }
        }

        /// <summary>True if any selected unit is a living guard.</summary>
        private bool HasSelectedGunmen()
        {
            foreach (Unit u in _selected)
            {
                // Null and dead entries are skipped, since the selection can hold units that have
                // died since they were picked.
                if (u != null && u.Alive && u.Kind == UnitKind.Guard)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The guard's kind, or -1 for anything else.</summary>
        private static int GunmanOf(Unit u)
        {
            // Any unit without a GuardAI, including null, gives -1. CommandRules.SameKind receives
            // that as the guard kind.
            GuardAI ai = u != null ? u.GetComponent<GuardAI>() : null;
            return ai != null ? (int)ai.Kind : -1;
        }

        /// <summary>Adds every commandable unit of the clicked unit's kind that is near it or on screen.</summary>
        private void SelectSameKind(Unit clicked)
        {
            // The selection is only appended to, never cleared, and units already in it are
            // skipped. The clicked unit's kind pair is computed once and compared against every
            // unit in Unit.All.
            Camera cam = Camera.main;
            int kind = GunmanOf(clicked);
            Vector3 c = clicked.transform.position;
            foreach (Unit u in Unit.All)
            {
                if (!IsCommandable(u, _avatar.Team) || _selected.Contains(u) || !CommandRules.SameKind((byte)clicked.Kind, kind, (byte)u.Kind, GunmanOf(u)))
                {
                    continue;
                }
                // Distance is measured flat, with height ignored. For example, a unit 30 units
                // away across the ground but on a cliff 50 units up still counts as near, since 30
                // <= 40.
                Vector3 flat = u.transform.position - c;
                flat.y = 0f;
                bool near = flat.magnitude <= 40f;
                bool onScreen = false;
                if (cam != null)
                {
                    // The test point is one unit above the unit's position. A z of zero or less
                    // means the point is behind the camera, which rules it out even if x and y
                    // fall inside 0..1.
                    Vector3 v = cam.WorldToViewportPoint(u.transform.position + Vector3.up);
                    onScreen = v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
                }
                if (near || onScreen)
                {
                    _selected.Add(u);
                }
            }
        }

        /// <summary>Retires the selected units.</summary>
        private void DismissSelected()
        {
            // At most 48 units per order
            int take = Mathf.Min(_selected.Count, 48);
            int[] ids = new int[take];
            for (int i = 0; i < take; i++)
            {
                ids[i] = _selected[i].ObjectId;
            }
            CmdDismiss(ids);
            // The whole selection is cleared after the order is sent.
            _selected.Clear();
        }

        /// <summary>The current selection.</summary>
        public IReadOnlyList<Unit> Selected
        {
            get { return _selected; }
        }

        /// <summary>Button and keyboard share one path.</summary>
        public void RequestDismiss(int[] unitIds)
        {
            CmdDismiss(unitIds);
        }

        /// <summary>Text for the next armory unlock; empty without a match.</summary>
        public string NextArmoryText()
        {
            // This uses the same MedkitUnlocked test as the Armory case in DoAction, so the
            // toolbar text and the key's behaviour agree.
            MatchState ms = MatchState.Instance;
            if (ms == null)
            {
                return "";
            }
            Team team = _avatar.Team;
            if (!ms.MedkitUnlocked(team))
            {
                return Loc.T("Medkit") + " · " + GameHud.CostText(MedkitRules.UnlockCost);
            }
            return Loc.T("The armory is complete");
        }

        /// <summary>The inspected player, or null when dead, gone, out of sight or while units are selected.</summary>
        public PlayerAvatar InspectedPlayer
        {
            get
            {
                // _inspected is read once into a local. The getter then returns null when the
                // player is dead, has no unit, or units are selected, so an active selection hides
                // the inspection.
                PlayerAvatar ins = _inspected;
                if (ins == null || ins.Dead || ins.Unit == null || _selected.Count > 0)
                {
                    return null;
                }
                // Enemies out of sight stay hidden.
                if (ins.Team != _avatar.Team && !FogView.IsVisible(ins.Unit))
                {
                    return null;
                }
                return ins;
            }
        }

        /// <summary>LMB pick: what the pointer hit, if it was a player.</summary>
        private PlayerAvatar PickablePlayer(Unit u)
        {
            // A null or dead unit is never pickable, and neither is a unit without a PlayerAvatar.
            // Teammates stay pickable even out of sight.
            if (u == null || !u.Alive)
            {
                return null;
            }
            PlayerAvatar p = u.GetComponent<PlayerAvatar>();
            if (p == null)
            {
                return null;
            }
            // Enemies out of sight cannot be picked.
            if (u.Team != _avatar.Team && !FogView.IsVisible(u))
            {
                return null;
            }
            return p;
        }

        /// <summary>Anything the king may select and command in bulk: his own living, non-militia guards, peasants, wagons and healers.</summary>
        public static bool IsCommandable(Unit u, Team team)
        {
            // Militia are excluded even on the marshal's own team. Only the four listed kinds
            // pass.
            return u != null && u.Alive && u.Team == team && !u.Militia
                && (u.Kind == UnitKind.Guard || u.Kind == UnitKind.Peasant || u.Kind == UnitKind.Wagon || u.Kind == UnitKind.Healer);
        }

        /// <summary>Where the camera looks.</summary>
        public Vector3 CameraFocus
        {
            get { return _focus; }
        }

        /// <summary>
        /// The action follows a priority order. If the selection holds a caravan of his team, the
        /// first one found is deployed. Otherwise an existing caravan is selected and the camera
        /// focus is moved to it. With no caravan at all, a new one is ordered and _lastQueue is set
        /// to Core so Backspace cancels that order.
        /// </summary>
        private void CampAction()
        {
            foreach (Unit u in _selected)
            {
                Caravan owned = u != null ? u.GetComponent<Caravan>() : null;
                if (owned != null && owned.Team == _avatar.Team)
                {
                    CmdDeployCaravan(owned.GetComponent<Unit>());
                    return;
                }
            }
            Caravan mine = Caravan.Of(_avatar.Team);
            if (mine != null)
            {
                _selected.Clear();
                _selected.Add(mine.GetComponent<Unit>());
                _focus = mine.transform.position;
                ShowToast(Loc.T("Caravan selected – drive it with RMB, C sets up camp where it stands"));
                return;
            }
            _lastQueue = TrainerSlot.Core;
            CmdOrderCaravan();
        }

        /// <summary>Orders a cannon.</summary>
        public void RequestCannon()
        {
            CmdOrderCannon();
        }

        /// <summary>Orders a Gatling gun.</summary>
        public void RequestGatling()
        {
            CmdOrderGatling();
        }

        /// <summary>Tells the owner what was missing, or the given message when nothing was.</summary>
        private void ToastMissing(Cost cost, string otherwise = null)
        {
            MatchState ms = MatchState.Instance;
            // Without a MatchState the whole cost is treated as missing.
            Cost missing = ms != null ? Population.MissingFor(cost, ms.TreasuryOf(_avatar.Team)) : cost;
            if (!missing.IsZero)
            {
                // A nonzero shortfall always wins over the otherwise message.
                ToastCost("Not enough resources – missing {0}", missing);
            }
            else if (otherwise != null)
            {
                // The otherwise text goes out through TargetToast with both arguments empty.
                // Passing null sends nothing when no resource is short.
                TargetToast(Owner, otherwise, "", "");
            }
        }

        public float CameraYaw
        {
            get { return _camYaw; }
        }

        /// <summary>His team's age; the first one without a match.</summary>
        public Era CurrentEra
        {
            // Without a match the team's age defaults to Era.Camp.
            get { return MatchState.Instance != null ? MatchState.Instance.EraOf(_avatar.Team) : Era.Camp; }
        }

        /// <summary>True while Tab is held: the army overview is open (ArmyOverview reads it).</summary>
        public static bool LocalOverviewHeld { get; private set; }

        /// <summary>A short Tab press; a held Tab opens the army overview instead. Once the match is over Tab does nothing.</summary>
        private bool TabTapped(Keyboard keyboard, bool ended)
        {
            // After the match ends the chord is cancelled and the overview flag is cleared, so an
            // overview held at the moment of victory does not stay open.
            if (ended)
            {
                _tabChord.Cancel();
                LocalOverviewHeld = false;
                return false;
            }
            // Unscaled delta keeps tap and hold timing working even while the time scale is
            // changed. Only a Tap is returned to the caller; hold start and end only change
            // LocalOverviewHeld.
            TabChord.Event e = _tabChord.Tick(keyboard[Key.Tab].isPressed, Time.unscaledDeltaTime);
            if (e == TabChord.Event.HoldStart)
            {
                LocalOverviewHeld = true;
            }
            else if (e == TabChord.Event.HoldEnd)
            {
                LocalOverviewHeld = false;
            }
            return e == TabChord.Event.Tap;
        }

        /// <summary>Out of the fight at his desk the marshal mends (KingRules.ThroneRegen).</summary>
        private void ServerRegen()
        {
            Unit unit = _avatar.Unit;
            // The carry is reset whenever healing stops (no unit, dead, or at full health), so a
            // leftover fraction never adds to a later heal.
            if (unit == null || !unit.Alive || unit.Health >= unit.MaxHealth)
            {
                _regenCarry = 0f;
                return;
            }
            // ThroneRegen is given whether he sits at his desk (not descended), the time since his
            // last damage and this frame's delta. The fractional carry is passed by ref, so small
            // per-frame amounts build up into whole points of healing.
            int heal = KingRules.ThroneRegen(!_descended.Value, Time.time - unit.LastDamagedAt, Time.deltaTime, ref _regenCarry);
            if (heal > 0)
            {
                unit.ServerHeal(heal);
            }
        }
    }
}
