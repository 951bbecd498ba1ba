/*
 * Once per repaint, the current guard positions are grouped by the key each guard sits in, and a
 * row of slot boxes is drawn over each building with a garrison capacity and over each town hold.
 * Draw fills `_crews` from `GuardAI.All`, then looks up each tower's and hold's crew using the
 * same key space that `Garrison.PackTower` and `Garrison.PackHold` produce. `Row` projects a world
 * point to screen and paints one box per capacity slot. The crew lists and the per-tower height
 * cache persist between frames, and only `ResetStatics` empties them. Draw has to be called from
 * an IMGUI callback, because it reads `Event.current`.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>Draws what is inside the held structures — one small row above each held tower, and above
    /// each hold that has a garrison. An IMGUI pass.</summary>
    public static class GarrisonView
    {
        /// <summary>
        /// Keyed by the guard's `SitIn` value. The lists are kept across frames and only cleared,
        /// so a new list is allocated only the first time a key appears.
        /// </summary>
        static readonly Dictionary<int, List<GuardAI>> _crews   = new();
        /// <summary>
        /// Cached height from each tower's pivot to the top of its renderers. Entries are added on
        /// first use and stay until `ResetStatics`.
        /// </summary>
        static readonly Dictionary<Unit, float>        _towerTop = new();
        static Texture2D _pistol;
        static Texture2D _shotgun;
        static Texture2D _rifle;

        /// <summary>
        /// Empties both caches. The loaded icon textures are kept.
        /// </summary>
        internal static void ResetStatics()
        {
            _crews.Clear();
            _towerTop.Clear();
        }

        /// <summary>
        /// Loads the three icons on the first call. If the pistol icon fails to load, the load is
        /// tried again on every call. A missing shotgun or rifle icon falls back to the pistol
        /// texture.
        /// </summary>
        static Texture2D IconOf(GunmanKind k)
        {
            if (_pistol == null)
            {
                _pistol = Resources.Load<Texture2D>("UI/Icons/icon_deputy");
                _shotgun = Resources.Load<Texture2D>("UI/Icons/icon_shotgunner");
                _rifle = Resources.Load<Texture2D>("UI/Icons/icon_rifleman");
            }
            return k switch
            {
                GunmanKind.ShotgunMexican => _shotgun ? _shotgun : _pistol,
                GunmanKind.RifleDeputy   => _rifle ? _rifle : _pistol,
                _                     => _pistol
            };
        }

        public static void Draw(PlayerAvatar me)
        {
            var cam = Camera.main;
            // Layout and input events return here, so the bucketing and drawing below run only on
            // the Repaint pass.
            if (me == null || cam == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // Commanding widens the draw distance from 90 to 400 and allows empty slots to be
            // shown. `order` is only read further down when this is true.
            bool commanding = me.TryGetComponent(out KingCommand order) && !order.Descended;

            // One pass over Guard minds, bucketed by where they sit in
            foreach (var list in _crews.Values)
            {
                // Clearing the lists instead of removing them leaves stale keys mapped to empty
                // lists. This is why the lookups below test `Count == 0` as well as null.
                list.Clear();
            }
            foreach (GuardAI guard in GuardAI.All)
            {
                // A guard with a `SitIn` of zero is not placed in any bucket.
                if (guard == null || guard.SitIn == 0)
                {
                    continue;
                }
                var unit = guard.GetComponent<Unit>();
                if (unit == null || !unit.Alive)
                {
                    continue;
                }
                // An enemy guard out in the open under fog is not drawn
                if (unit.Team != me.Team && !FogView.IsVisible(unit) && !guard.SittingInside)
                {
                    continue;
                }
                // Enemy guards that are sitting inside still reach this point under fog, so an
                // occupied enemy tower shows its crew.
                if (!_crews.TryGetValue(guard.SitIn, out var list))
                {
                    _crews[guard.SitIn] = list = new List<GuardAI>();
                }
                list.Add(guard);
            }

            // Are any of my guards Selected? — then empty slots are shown too, because that is the screen the
            // player is looking at while they order them
            bool guardSelected = false;
            // Any selected unit of kind Guard is enough. A null entry fails the `sel` test and is
            // skipped.
            if (commanding)
            {
                foreach (Unit sel in order.Selected)
                {
                    if (sel && sel.Kind == UnitKind.Guard)
                    {
                        guardSelected = true;
                        break;
                    }
                }
            }

            // The matrix and colour are saved here and restored at the end. With an identity
            // matrix, pixel positions from `WorldToScreenPoint` can be used directly.
            var old = GUI.matrix;
            var col = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            // Slot sizes scale with screen height against 1080. At 1440 pixels, scale is about
            // 1.33 and a slot is about 34.7 px.
            float scale = Screen.height / 1080f;
            float maxDist = commanding ? 400f : 90f;

            // Towers: one row per held structure, above its own top face
            foreach (Unit u in Unit.All)
            {
                if (u == null || !u.Alive || u.Kind != UnitKind.Building)
                {
                    continue;
                }
                var pack = u.GetComponent<Structure>();
                if (pack == null)
                {
                    continue;
                }
                // A capacity of zero or less means the building type holds no one.
                int cap = Garrison.Capacity(pack.Type);
                if (cap <= 0)
                {
                    continue;
                }
                // Under construction the row would float free
                if (u.TryGetComponent(out Construction site) && !site.Finished)
                {
                    continue;
                }
                // `crew` stays null when no guard sits in this tower this frame.
                _crews.TryGetValue(Garrison.PackTower(u.ObjectId), out var crew);
                // A tower with no crew shows nothing at all, unless it is mine and guards are selected
                bool mineToGive = u.Team == me.Team;
                // Example: an enemy tower with no crew is skipped even while guards are selected.
                // An own empty tower is shown only while guards are selected.
                if ((crew is null || crew.Count == 0) && !(mineToGive && guardSelected))
                {
                    continue;
                }

                // The row sits 1.2 units above the measured top of the tower's geometry.
                Vector3 at = u.transform.position + Vector3.up * (TopOf(u) + 1.2f);
                Row(cam, at, cap, crew, mineToGive ? me.Team : u.Team, scale, maxDist);
            }

            // Holds: the garrison above the hold, in the holder's colour
            var holds = TownHold.All;
            for (int i = 0; i < holds.Count; i++)
            {
                TownHold th = holds[i];
                if (th == null)
                {
                    continue;
                }
                // The hold's key is built from its index in `TownHold.All`, so that index has to
                // match the key the guards were packed with.
                _crews.TryGetValue(Garrison.PackHold(i), out var crew);
                // Unlike towers, an empty hold of any owner shows its slots while guards are
                // selected.
                if ((crew is null || crew.Count == 0) && !guardSelected)
                {
                    continue;
                }
                // The colour comes from the first guard's team. An empty hold passes `Team.None`,
                // which `Row` draws in the neutral tan.
                Team holder = crew is { Count: > 0 } ? crew[0].GetComponent<Unit>().Team : Team.None;
                Vector3 pos = th.transform.position;
                // Only the height is replaced, with the hold's own `Top` plus one unit.
                pos.y = th.Top + 1f;
                Row(cam, pos, th.Capacity, crew, holder, scale, maxDist);
            }

            GUI.matrix = old;
            GUI.color = col;
        }

        // The top face of a structure's own geometry, cached — the bounds walk is per tower, not per frame.
        static float TopOf(Unit tower)
        {
            if (_towerTop.TryGetValue(tower, out float cached))
            {
                return cached;
            }
            // A tower with no renderers gets a fallback height of 6.
            float top = 6f;
            var rs = tower.GetComponentsInChildren<Renderer>();
            if (rs.Length > 0)
            {
                var b = rs[0].bounds;
                foreach (Renderer r in rs)
                {
                    b.Encapsulate(r.bounds);
                }
                // Stored relative to the tower's pivot, so the cache stays valid if the tower
                // moves. A change in the tower's geometry is not picked up.
                top = b.max.y - tower.transform.position.y;
            }
            _towerTop[tower] = top;
            return top;
        }

        static void Row(Camera cam, Vector3 world, int capacity, List<GuardAI> crew, Team holder,
            float scale, float maxDist)
        {
            // Compares squared distances. With `maxDist` at 90, anything farther than 8100 squared
            // units from the camera is not drawn.
            if ((cam.transform.position - world).sqrMagnitude > maxDist * maxDist)
            {
                return;
            }
            Vector3 p = cam.WorldToScreenPoint(world);
            // A z of zero or less puts the point behind the camera, where its x and y would be
            // mirrored.
            if (p.z <= 0f)
            {
                return; // behind
            }
            float size = 26f * scale;
            float gap = 3f * scale;
            // Centres the row on the projected point. Capacity 4 at scale 1 gives 4·26 + 3·3 = 113
            // px, so `x0 = p.x − 56.5`.
            float x0 = p.x - (capacity * size + (capacity - 1) * gap) * 0.5f;
            // Subtracting `size` puts the bottom edge of the row at the projected point.
            float y = Screen.height - p.y - size; // GUI coords are upside down

            // Only Red and Blue get a team colour. Every other team uses the neutral tan.
            var c = holder is Team.Red or Team.Blue ? Unit.TeamColor(holder) : new Color(0.79f, 0.63f, 0.31f);
            // Guards beyond `capacity` get no slot, since the loop only runs over capacity.
            int n = crew?.Count ?? 0;
            for (int slot = 0; slot < capacity; slot++)
            {
                var r = new Rect(x0 + slot * (size + gap), y, size, size);
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                // Each slot is a black 2 px border behind everything, then a team-coloured 1 px
                // ring and a pale fill for occupied slots, then the icon.
                GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), Texture2D.whiteTexture);
                if (slot < n)
                {
                    var guard = crew[slot];
                    GUI.color = c;
                    GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), Texture2D.whiteTexture);
                    // A guard that is assigned but not yet sitting inside is drawn at 0.45 alpha.
                    GUI.color = new Color(0.91f, 0.87f, 0.75f, guard.SittingInside ? 1f : 0.45f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    Texture2D icon = IconOf(guard.Kind);
                    if (icon)
                    {
                        GUI.color = new Color(1f, 1f, 1f, guard.SittingInside ? 1f : 0.45f);
                        GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit);
                    }
                }
                else
                {
                    // Empty slots are drawn as a faint pale fill with no team ring.
                    GUI.color = new Color(0.91f, 0.87f, 0.75f, 0.22f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                }
            }
        }
    }
}
