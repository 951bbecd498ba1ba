using System.Collections.Generic;
using FishNet.Connection;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Who may see what, decided on the server.
    ///
    /// The server keeps a unit on a viewer's screen only while that viewer's team sees it. The sight
    /// arithmetic lives in DRAVOLIN.Core.FogRules; this counts it per team on the server, because no client
    /// owns every unit.
    ///
    /// A team's sight is a set of eyes, each at a spot and of a reach: its throne, the ranch and the
    /// town centre while it holds them, an active scout, and every living unit of its own.
    ///
    /// Two things are seen without a line of sight: units spotted for the team (Spots) and units
    /// heard firing (Shots).
    /// </summary>
    public static class ServerFog
    {
        /// <summary>Units spotted for a team without a line of sight.</summary>
        public static readonly SpotBoard Spots = new SpotBoard();
        /// <summary>Units heard firing — seen by the team that heard them.</summary>
        public static readonly SpotBoard Shots = new SpotBoard();

        /// <summary>
        /// Visibility is recomputed at most every 0.2 s, so a unit can appear or vanish up to that
        /// long after its sight changes.
        /// </summary>
        const float RefreshSeconds = 0.2f;

        static readonly HashSet<Unit> _redSees = new HashSet<Unit>();
        static readonly HashSet<Unit> _blueSees = new HashSet<Unit>();
        /// <summary>
        /// Negative, so the first CanSee after a reset always recomputes.
        /// </summary>
        static float _computedAt = -1f;

        /// <summary>Clears all state between runs.</summary>
        internal static void ResetStatics()
        {
            Spots.Clear();
            Shots.Clear();
            _redSees.Clear();
            _blueSees.Clear();
            _computedAt = -1f;
        }

        /// <summary>Whether this connection is to see this unit.</summary>
        public static bool CanSee(NetworkConnection conn, Unit unit)
        {
            // A null unit is answered true, with no further checks.
            if (unit == null) return true;

            var team = GameServer.TeamOf(conn);
            if (team != Team.Red && team != Team.Blue) return true;   // connections without a team see everything
            if (unit.Team == team || unit.Team == Team.None) return true;

            // Buildings and gates are always on the map.
            if (unit.Kind == UnitKind.Building || unit.Kind == UnitKind.Gate) return true;

            // When the match is over there is nothing left to hide.
            var match = MatchState.Instance;
            if (match != null && match.Winner != Team.None) return true;

            // A linear scan over avatars, kept after the cheaper checks.
            if (IsGunslinger(conn)) return true;

            // Sets are refreshed lazily, only when some connection asks about a hidden-able unit.
            Refresh();
            var sees = team == Team.Red ? _redSees : _blueSees;
            return sees.Contains(unit);
        }

        /// <summary>Gunslingers see everything.</summary>
        static bool IsGunslinger(NetworkConnection conn)
        {
            // The first avatar owned by this connection decides; a connection owning none is not a
            // gunslinger.
            foreach (var p in PlayerAvatar.All)
                if (p != null && p.Owner == conn) return p.Role == Role.Gunslinger;
            return false;
        }

        static void Refresh()
        {
            // Spots and Shots are read at refresh time, so a spot that expires mid-interval still
            // counts until the next refresh.
            if (Time.time - _computedAt < RefreshSeconds && _computedAt >= 0f) return;
            _computedAt = Time.time;

            Compute(Team.Red, _redSees);
            Compute(Team.Blue, _blueSees);
        }

        /// <summary>Whether any of a team's eyes has sight of a point.</summary>
        public static bool PointSeen(Team team, Vector3 p)
        {
            // Builds the eyes afresh on every call; it is not throttled like CanSee.
            foreach (var (eye, radius) in Eyes(team))
                if (FogRules.InSight(p.x - eye.x, p.z - eye.z, radius)) return true;
            return false;
        }

        static void Compute(Team team, HashSet<Unit> sees)
        {
            sees.Clear();
            var eyes = Eyes(team);

            foreach (var unit in Unit.All)
            {
                // Own units are skipped; CanSee already answers them true. Team.None units do
                // enter the set.
                if (unit == null || unit.Team == team) continue;
                // Spotted or heard units are seen wherever they are
                if (!Spots.IsSpotted(team, unit.ObjectId, Time.time)
                    && !Shots.IsSpotted(team, unit.ObjectId, Time.time))
                {
                    var p = unit.transform.position;
                    bool near = false;
                    foreach (var (eye, radius) in eyes)
                        if (FogRules.InSight(p.x - eye.x, p.z - eye.z, radius)) { near = true; break; }
                    if (!near) continue;
                }

                sees.Add(unit);
            }
        }

        /// <summary>Every eye a team has, each with its spot and its reach.</summary>
        static List<(Vector3 eye, float radius)> Eyes(Team team)
        {
            // A new list on every call.
            var eyes = new List<(Vector3 eye, float radius)>();
            var map = GameMap.Instance;
            if (map != null)
                eyes.Add((map.Throne(team).position, FogRules.SightRadius(SightKind.Building) + 15f));

            if (map != null && map.Ranch != null && GameServer.Instance != null
                && GameServer.Instance.Point(CapturePointId.Ranch).Owner == team)
                eyes.Add((map.Ranch.position, 45f));

            var match = MatchState.Instance;
            // Holding the Church district gives an eye at the town centre.
            if (match != null && match.Town.Owner(DistrictId.Church) == team)
                eyes.Add((TownDistrict.TownCentre, 110f));

            if (match != null && match.ScoutActive(team, out var scout))
                eyes.Add((scout, AbilityRules.ScoutRadius));

            // Only living units give sight. Targets in Compute are not filtered by Alive.
            foreach (var unit in Unit.All)
                if (unit != null && unit.Alive && unit.Team == team)
                    eyes.Add((unit.transform.position, FogRules.SightRadius(FogView.SightOf(unit))));

            return eyes;
        }
    }
}
