/*
 * Clears the static state of the game's classes in one pass, before the first scene loads, so a
 * new play session starts with empty registries and default flags. Some classes are reset through
 * their ResetStatics methods, while others have lists cleared or fields set directly here. No
 * instance is needed, and the method is reached only through the Unity runtime attribute.
 */
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>One place clearing every static so a fresh session never inherits a
    /// previous match's state.</summary>
    public static class StaticReset
    {
        /// <summary>
        /// SubsystemRegistration runs before any scene loads, including in the editor when domain
        /// reload is disabled, which is when statics would otherwise survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAll()
        {
            // These registries are cleared directly rather than through a reset method.
            Unit.All.Clear();
            Gate.All.Clear();
            Outpost.All.Clear();
            // Input and HUD flags go back to their defaults: no autopilot, cursor captured, no hit
            // marker.
            Autopilot.Enabled = false;
            FpsMotor.CursorFree = false;
            FpsMotor.HitMarkerUntil = 0f;
            FpsMotor.HitMarkerHead = false;
            FpsMotor.ResetStatics();
            KingAI.ResetStatics();
            TeamPings.ResetStatics();
            BuildingCollapse.ResetStatics();
            BuildingWreck.ResetStatics();
            TerrainPads.ResetStatics();
            SectorView.ResetStatics();
            TownRuins.ResetStatics();
            // TerritoryPoint's list is cleared directly, like the registries above.
            TerritoryPoint.All.Clear();
            FpsMotor.LocalAiming = false;
            FpsMotor.LocalSpread = 0f;
            HitHistory.ResetStatics();
            Unit.ResetStatics();
            Animal.ResetStatics();
            TowerClimb.ResetStatics();
            ValleyWeather.ResetStatics();
            Shipment.ResetStatics();
            Stagecoach.ResetStatics();
            Campfire.ResetStatics();
            TownHold.ResetStatics();
            TownDistrict.ResetStatics();
            FortCore.ResetStatics();
            CharacterModel.ResetStatics();
            Dynamite.ResetStatics();
            AmmoCrate.ResetStatics();
            // ResourceNode has two resets, ResetBurning here and ResetStatics further down; both
            // are called.
            ResourceNode.ResetBurning();
            BarbedWire.ResetStatics();
            ClaimView.ResetStatics();
            DynamiteBelt.ResetStatics();
            Posse.ResetStatics();
            Sfx.ResetStatics();
            ImpactFx.ResetStatics();
            KillFeed.ResetStatics();
            FogView.ResetStatics();
            CaptureRingView.ResetStatics();
            MatchJournal.ResetStatics();
            MatchJournalRunner.ResetStatics();
            KingPlanner.ResetStatics();
            KingTactics.ResetStatics();
            // The local player starts a session not marked as ready to deploy.
            PlayerAvatar.LocalDeployReady = false;
            SpawnScreen.ResetStatics();
            ServerFog.ResetStatics();
            GunslingerHud.ResetStatics();
            MarshalHud.ResetStatics();
            MainMenuScreen.ResetStatics();
            PauseMenu.ResetStatics();
            HowToPlay.ResetStatics();
            GameSettings.ResetStatics();
            KeyBindings.ResetStatics();
            SettingsScreen.ResetStatics();
            CreditsScreen.ResetStatics();
            NetProbe.ResetStatics();
            DeathCam.ResetStatics();
            Scoreboard.ResetStatics();
            FirstGameTips.ResetStatics();
            MessageFeed.ResetStatics();
            ObjectivesPanel.ResetStatics();
            ReportWindow.ResetStatics();
            LobbyScreen.ResetStatics();
            Corpse.ResetStatics();
            BuildBar.ResetStatics();
            Minimap.ResetStatics();
            GarrisonView.ResetStatics();
            Caravan.ResetStatics();
            Cannon.ResetStatics();
            WallGate.ResetStatics();
            ArmoredTrainView.ResetStatics();
            // A method call rather than a field reset, made while statics are being cleared.
            PlayerAvatar.CloseWheel();
            ExploredFog.ResetStatics();
            ResourceNode.ResetStatics();
            ResourceHover.ResetStatics();
            CommandCursor.ResetStatics();
            MusicDirector.ResetStatics();
            Structure.ResetStatics();
            AreaView.ResetStatics();
            GuardAI.ResetStatics();
            // With no team chosen and the gunslinger as the default role, the menus start from a
            // neutral choice.
            GameHud.ChosenTeam = Team.None;
            GameHud.ChosenRole = Role.Gunslinger;
            PlayerAvatar.ResetStatics();
            MatchState.ResetStatics();
            GameServer.ResetStatics();
            GameMap.ResetStatics();
            DirectOnlineService.ResetStatics();
            LobbyServer.ResetStatics();
            LobbyClient.ResetStatics();
            KingCommand.ResetStatics();
            MarkerView.ResetStatics();
            MarshalOrderView.ResetStatics();
            ArmyOverview.ResetStatics();
            SquadStrip.ResetStatics();
            // KingCommand also has two resets, ResetStatics and ResetSquadStatics, and both run.
            KingCommand.ResetSquadStatics();
        }
    }
}
