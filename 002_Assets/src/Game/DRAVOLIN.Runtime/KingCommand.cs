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
        private void Update()
        {
            if (IsServerInitialized)
            {
                ServerRegen();
            }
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
            if (keyboard == null || mouse == null)
            {
                return;
            }
            bool ended = MatchState.Instance != null && MatchState.Instance.Winner != Team.None;
            bool draft = MatchState.Instance != null && MatchState.Instance.DraftSeconds > 0;
            if (PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen || (ReportWindow.IsOpen))
            {
                if (!_descended.Value)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                return;
            }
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
                if (!HasDoctrine)
                {
                    if (keyboard.digit1Key.wasPressedThisFrame)
                    {
                        ChooseDoctrine(Doctrine.Settlers);
                    }
                    if (keyboard.digit2Key.wasPressedThisFrame)
                    {
                        ChooseDoctrine(Doctrine.Warlord);
                    }
                    if (keyboard.digit3Key.wasPressedThisFrame)
                    {
                        ChooseDoctrine(Doctrine.Railroad);
                    }
                }
                return;
            }
            // Tab descends (or stands back up)
            bool tabbed = TabTapped(keyboard, ended);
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
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (UpdateEyes(keyboard, mouse))
            {
                _selected.RemoveAll(delegate (Unit u) { return !IsCommandable(u, _avatar.Team); });
                UpdateSelectionRings();
                return;
            }
            UpdateCamera(keyboard, mouse);
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            if (keyboard.digit1Key.wasPressedThisFrame && !IsGroupKey(1, ctrl))
            {
                DoAction(shift ? MarshalAction.Sergeant : MarshalAction.Minuteman);
            }
            if (keyboard.digit2Key.wasPressedThisFrame && !IsGroupKey(2, ctrl))
            {
                DoAction(shift ? MarshalAction.Rifleman : MarshalAction.Gunslinger);
            }
            if (keyboard.digit4Key.wasPressedThisFrame && !IsGroupKey(4, ctrl))
            {
                DoAction(MarshalAction.Deputy);
            }
            if (keyboard.digit6Key.wasPressedThisFrame && !IsGroupKey(6, ctrl))
            {
                DoAction(MarshalAction.Doctor);
            }
            if (keyboard.tKey.wasPressedThisFrame && shift)
            {
                DoAction(MarshalAction.Telegram);
            }
            if (keyboard.cKey.wasPressedThisFrame)
            {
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
                DoAction(shift ? MarshalAction.Crossbowman : MarshalAction.Tieman);
            }
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.CancelQueue);
            }
            if (keyboard.uKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Commando : MarshalAction.Ranger);
            }
            if (keyboard.gKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Agent : MarshalAction.Cavalry);
            }
            if (keyboard.vKey.wasPressedThisFrame && !shift)
            {
                DoAction(MarshalAction.House);
            }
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
                DoAction(shift ? MarshalAction.Derringer : MarshalAction.Barricade);
            }
            if (keyboard.pKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.DoctorOffice);
            }
            if (keyboard.jKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Outfitter : MarshalAction.Police);
            }
            if (keyboard.lKey.wasPressedThisFrame)
            {
                DoAction(shift ? MarshalAction.Engineer : MarshalAction.Foreman);
            }
            if (keyboard.deleteKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.Demolish);
            }
            if (keyboard.iKey.wasPressedThisFrame)
            {
                DoAction(MarshalAction.Telegraph);
            }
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
            if (!IsOwner || _descended.Value)
            {
                return;
            }
            BuildBar.ShowCategoryOf(a);
            MatchState ms = MatchState.Instance;
            if (ms != null && ms.DraftSeconds > 0)
            {
                ShowToast(Loc.F("You take command in {0} s", ms.DraftSeconds));
                return;
            }
            Era era = CurrentEra;
            switch (a)
            {
                case MarshalAction.Fence:
                    BeginPlacing(FenceFor(era));
                    break;
                case MarshalAction.Tower:
                {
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
                    _lastQueue = TrainerSlot.Guard;
                    CmdHireGuard();
                    break;
                case MarshalAction.Doctor:
                    _lastQueue = TrainerSlot.Healer;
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
                    _lastQueue = TrainerSlot.Shotgunner;
                    CmdHire((int)TrainerSlot.Shotgunner);
                    break;
                case MarshalAction.Rifleman:
                    _lastQueue = TrainerSlot.Rifleman;
                    CmdHire((int)TrainerSlot.Rifleman);
                    break;
                case MarshalAction.Cannon:
                    _lastQueue = TrainerSlot.Rifleman;
                    CmdOrderCannon();
                    break;
                case MarshalAction.Gatling:
                    _lastQueue = TrainerSlot.Rifleman;
                    CmdOrderGatling();
                    break;
                case MarshalAction.Demolish:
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
                    _wantedArmed = true;
                    _attackMoveArmed = false;
                    _hasPendingMark = false;
                    ShowToast(Loc.T("Wanted: click on an enemy to put a price on its head"));
                    break;
                case MarshalAction.Stagecoach:
                    CmdSendStagecoach();
                    break;
                case MarshalAction.Militia:
                    if (Structure.Count(_avatar.Team, BuildingType.Telegraph) == 0)
                    {
                        ShowToast(Loc.T("ordered by telegraph – build the Telegraph office first"));
                        break;
                    }
                    RequestOrderTech(Tech.MilitiaCall);
                    break;
                case MarshalAction.StoneWall:
                    if (EraRules.IsAvailable(BuildingType.PlankWall, era))
                    {
                        BeginPlacing(BuildingType.PlankWall);
                    }
                    else
                    {
                        ShowToast(Loc.F("{0} needs a later age", Loc.T(NameOf(BuildingType.PlankWall))));
                    }
                    break;
                case MarshalAction.BarbedWire:
                    if (EraRules.IsAvailable(BuildingType.Entrenchment, era))
                    {
                        BeginPlacing(BuildingType.Entrenchment);
                    }
                    else
                    {
                        ShowToast(Loc.F("{0} needs a later age", Loc.T(NameOf(BuildingType.Entrenchment))));
                    }
                    break;
                case MarshalAction.Telegram:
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
                    BeginPlacing(BuildingType.FenceGate);
                    break;
                case MarshalAction.MarkAttack:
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
            if (IsOwner)
            {
                CmdAbility((byte)a, at);
            }
        }

        [ServerRpc(RequireOwnership = true)]
        private void CmdAbility(byte ability, Vector3 at)
        {
            MarshalAbility a = (MarshalAbility)ability;
            MatchState match = MatchState.Instance;
            if (a == MarshalAbility.Scout)
            {
                ServerAnswerAbility(AbilityRules.ScoutBlocked(CurrentEra,
                    match != null ? match.AbilityLeft(_avatar.Team, a) : 0), CurrentEra, a, at, Vector3.zero, true);
            }
            else if (AbilityRules.IsLineAbility(a))
            {
                CmdStrikeLine(at, Vector3.zero);
            }
            else if (AbilityRules.IsAreaOrders(a))
            {
                CmdAreaOrder(at, Vector3.zero, true);
            }
            else
            {
                ServerAnswerAbility(match != null ? match.TryAbility(_avatar.Id, a, at) : AbilityRules.Block.Gone,
                    CurrentEra, a, at, Vector3.zero, false);
            }
        }

        /// <summary>True while a supply crate waits for a map click.</summary>
        public bool CrateArmed
        {
            get { return _crateArmed; }
        }

        public void RequestCrate(Vector3 at)
        {
            if (IsOwner)
            {
                CmdDropCrate(at);
            }
        }

        [ServerRpc(RequireOwnership = true)]
        private void CmdDropCrate(Vector3 at)
        {
            GameServer gs = GameServer.Instance;
            ServerAnswerCrate(gs != null ? gs.RequestCrate(_avatar.Team) : CrateRules.Block.Gone);
        }

        [ServerRpc(RequireOwnership = true)]
        private void CmdApproveRequest()
        {
            GameServer gs = GameServer.Instance;
            ServerAnswerCrate(gs != null ? gs.ApproveRequest(_avatar.Team, _avatar.Id) : CrateRules.Block.Gone);
        }

        /// <summary>Sends the crate request's outcome to the owner's HUD.</summary>
        private void ServerAnswerCrate(CrateRules.Block b)
        {
            GameServer gs = GameServer.Instance;
            string message = b == CrateRules.Block.None ? "Supply crate on the way" : CrateRules.MessageKey(b);
            string arg = b == CrateRules.Block.Cost ? GameHud.CostText(CrateRules.Cost)
                : b == CrateRules.Block.Cooldown ? Mathf.CeilToInt(20f - gs.SinceLastCrate(_avatar.Team)).ToString()
                : b == CrateRules.Block.EraTooLow ? 3.ToString() : "";
            if (message.Length > 0)
            {
                TargetCrateToast(Owner, message, arg);
            }
        }

        [TargetRpc]
        private void TargetCrateToast(NetworkConnection conn, string key, string arg)
        {
            if (conn == Owner)
            {
                GameHud.CrateAnswer = Loc.F(key, arg);
            }
        }

        /// <summary>Tells the owner that someone sent a request from a spot on the map.</summary>
        public void ServerTellRequest(string who, Vector3 at, RequestKind kind = RequestKind.Help)
        {
            if (Owner != null && Owner.IsValid)
            {
                TargetRequest(Owner, who, at, (byte)kind);
            }
        }

        [TargetRpc]
        private void TargetRequest(NetworkConnection conn, string who, Vector3 at, byte kind)
        {
            if (conn == Owner)
            {
                MapState.Instance.MarkRequest(who, at, (RequestKind)kind);
                ShowToast(Loc.F("{0} sends a request", who));
            }
        }

        /// <summary>The map marker colour for each request kind.</summary>
        public static Color RequestColor(RequestKind k)
        {
            switch (k)
            {
                case RequestKind.Veteran: return new Color(0.95f, 0.95f, 0.92f);
                case RequestKind.Player:  return new Color(0.35f, 0.62f, 1.00f);
                case RequestKind.Brave:   return new Color(1.00f, 0.32f, 0.20f);
                default:                  return new Color(0.95f, 0.75f, 0.25f);
            }
        }

        /// <summary>True when the next map click gives an attack-move, crate or ability order.</summary>
        public bool AttackMoveArmed
        {
            get
            {
                if (_attackMoveArmed || _crateArmed || _abilityArmed.HasValue)
                {
                    return true;
                }
                Keyboard kb = Keyboard.current;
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
            GuardAI ai = u != null ? u.GetComponent<GuardAI>() : null;
            return ai != null ? (int)ai.Kind : -1;
        }

        /// <summary>Adds every commandable unit of the clicked unit's kind that is near it or on screen.</summary>
        private void SelectSameKind(Unit clicked)
        {
            Camera cam = Camera.main;
            int kind = GunmanOf(clicked);
            Vector3 c = clicked.transform.position;
            foreach (Unit u in Unit.All)
            {
                if (!IsCommandable(u, _avatar.Team) || _selected.Contains(u) || !CommandRules.SameKind((byte)clicked.Kind, kind, (byte)u.Kind, GunmanOf(u)))
                {
                    continue;
                }
                Vector3 flat = u.transform.position - c;
                flat.y = 0f;
                bool near = flat.magnitude <= 40f;
                bool onScreen = false;
                if (cam != null)
                {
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

        [ServerRpc(RequireOwnership = true)]
        private void CmdDismiss(int[] unitIds)
        {
            if (unitIds == null)
            {
                return;
            }
            List<Unit> crew = new List<Unit>();
            for (int i = 0; i < unitIds.Length; i++)
            {
                GameServer.FindUnit(unitIds[i]);
                crew.Add(GameServer.FoundUnit);
            }
            DismissRules.Reason why;
            int paid = DismissRules.Pay(crew.Count, _avatar.Team, out why);
            if (paid == 0)
            {
                if (why == DismissRules.Reason.NothingToPay)
                {
                    TargetToast(Owner, "The men do not listen because you are broke", "");
                }
                return;
            }
            for (int i = 0; i < paid; i++)
            {
                Unit u = crew[i];
                if (u != null && u.Team == _avatar.Team && CommandRules.Dismissible((byte)u.Kind, u.Health))
                {
                    u.EndLife();
                }
            }
            TargetToast(Owner, "The squad is dismissed", "");
        }

        /// <summary>Text for the next armory unlock; empty without a match.</summary>
        public string NextArmoryText()
        {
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
            return u != null && u.Alive && u.Team == team && !u.Militia
                && (u.Kind == UnitKind.Guard || u.Kind == UnitKind.Peasant || u.Kind == UnitKind.Wagon || u.Kind == UnitKind.Healer);
        }

        /// <summary>Where the camera looks.</summary>
        public Vector3 CameraFocus
        {
            get { return _focus; }
        }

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
            _lastQueue = TrainerSlot.Caravan;
            CmdOrderCaravan();
        }

        [ServerRpc(RequireOwnership = true)]
        private void CmdOrderCaravan()
        {
            GameServer gs = GameServer.Instance;
            if (gs != null && gs.TryOrderCaravan(_avatar.Team))
            {
                DepositSync.Instance.ServerDebit(_avatar.Team, CaravanRules.Cost);
                TargetToast(Owner, "The caravan forms at the trail – it rolls out with the next dawn", "");
            }
            else
            {
                ToastMissing(CaravanRules.Cost, "A caravan is already hitched");
            }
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

        [ServerRpc(RequireOwnership = true)]
        private void CmdOrderGatling()
        {
            GameServer gs = GameServer.Instance;
            if (gs != null && CannonRules.Available(EraRules.Required(BuildingOf(MarshalAction.Gatling)), CurrentEra, HasDoctrine)
                && gs.TryOrderCannon(_avatar.Team, CannonKind.Gatling))
            {
                DepositSync.Instance.ServerDebit(_avatar.Team, GatlingRules.Cost);
                TargetToast(Owner, "The falconette is loaded – it rolls out with the next dawn", "");
            }
            else
            {
                ToastMissing(GatlingRules.Cost, "A falconette is already loaded and waiting");
            }
        }

        [ServerRpc(RequireOwnership = true)]
        private void CmdOrderCannon()
        {
            GameServer gs = GameServer.Instance;
            if (gs != null && CannonRules.Buildable(EraRules.Required(BuildingType.WagonFactory), CurrentEra, HasDoctrine)
                && gs.TryOrderCannon(_avatar.Team))
            {
                DepositSync.Instance.ServerDebit(_avatar.Team, CannonRules.Cost);
                TargetToast(Owner, "The cannon is limbered – it rolls out with the next dawn", "");
            }
            else
            {
                ToastMissing(CannonRules.Cost, "A cannon is already loaded and waiting");
            }
        }

        /// <summary>Tells the owner what was missing, or the given message when nothing was.</summary>
        private void ToastMissing(Cost cost, string otherwise)
        {
            MatchState ms = MatchState.Instance;
            Cost missing = ms != null ? Population.MissingFor(cost, ms.TreasuryOf(_avatar.Team)) : cost;
            if (!missing.IsZero)
            {
                ToastCost("Not enough resources – missing {0}", missing);
            }
            else if (otherwise != null)
            {
                TargetToast(Owner, otherwise, "", "");
            }
        }

        /// <summary>Deploy: the caravan stops driving and becomes a camp where it stands.</summary>
        [ServerRpc(RequireOwnership = true)]
        private void CmdDeployCaravan(Unit caravan)
        {
            if (caravan == null || !caravan.Alive)
            {
                return;
            }
            Caravan c = caravan.GetComponent<Caravan>();
            if (c == null || c.Team != _avatar.Team)
            {
                return;
            }
            Vector3 at = caravan.transform.position;
            caravan.EndLife();
            GameServer gs = GameServer.Instance;
            Structure home = gs.SpawnStructure(_avatar.Team, BuildingType.PalisadeCamp, at, Quaternion.identity);
            DepositSync.Instance.ServerCredit(_avatar.Team, home.StoredGold, home.StoredFood, home.StoredWood, home.StoredStone);
            Unit builder = NaturalProcess.Raised(caravan.GetComponent<NaturalProcess>()).Spawn(at, _avatar.Team);
            KingPlanner.RadarForBuild(_avatar.Team, builder, home);
            int nodeId;
            if (gs.TryFoundIronWorks(_avatar.Team, at, out nodeId))
            {
                TargetToast(Owner, "The smithy forge has been willed – found the NO IRON on the ground and raise it: the premium bar follows", "");
            }
            TargetToast(Owner, "Camp is set up – its walls raise from its own wood", "");
        }

        public float CameraYaw
        {
            get { return _camYaw; }
        }
    }
}
