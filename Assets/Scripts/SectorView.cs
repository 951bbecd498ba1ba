using System.Collections.Generic;
using System.Text;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>Collects the thrones, capture points, town districts and territory points shown on the radar
    /// and the full map, works out which of them are supplied, and paints the territory as one texture.</summary>
    public static class SectorView
    {
        public const int GridSize = 192;
        public const int TextureSize = 512;

        /// <summary>Neutral panel on the radar and the full map: warm light-brown.</summary>
        public static readonly Color NeutralMap = new Color(0.62f, 0.60f, 0.55f);

        /// <summary>Radar/full-map panels: vivid red.</summary>
        public static readonly Color RedMap = new Color(0.9f, 0.22f, 0.17f);

        /// <summary>Radar/full-map panels: vivid blue.</summary>
        public static readonly Color BlueMap = new Color(0.25f, 0.5f, 1f);

        /// <summary>
        /// Parallel lists: index i names the same point in every one of them, so AddPoint must be
        /// the only way to add. The order is the red throne, the blue throne, lode, ranch, station,
        /// farm, districts, then territory points.
        /// </summary>
        public static readonly List<PointKind> Kinds = new();
        public static readonly List<(float x, float z)> Positions = new();
        public static readonly List<Team> Owners = new();
        public static readonly List<TerritoryPoint> Territory = new();
        public static readonly List<string> Names = new();
        public static readonly List<string> ShortNames = new();
        public static readonly List<int> LabelPriority = new();
        public static readonly List<PointBand> Bands = new();

        static SectorMap _map;
        static string _builtFor = string.Empty;
        static Texture2D _tex;
        /// <summary>
        /// int.MinValue marks that no texture has been painted yet.
        /// </summary>
        static int _texKey = int.MinValue;
        static readonly List<TerritoryPoint> _sorted = new();

        /// <summary>
        /// The texture is HideAndDontSave, so scene unloads never free it; it is destroyed here.
        /// </summary>
        public static void ResetStatics()
        {
            Kinds.Clear();
            Positions.Clear();
            Owners.Clear();
            Territory.Clear();
            Names.Clear();
            ShortNames.Clear();
            LabelPriority.Clear();
            Bands.Clear();
            _map = null;
            _builtFor = string.Empty;
            _sorted.Clear();
            if (_tex) Object.Destroy(_tex);
            _tex = null;
            _texKey = int.MinValue;
        }

        /// <summary>Local display of the host-reduced capture/core state. The radar is deliberately not a
        /// second authority; it refreshes from MatchState like resource displays do.</summary>
        public static bool Collect()
        {
            MatchState match = MatchState.Instance;
            GameMap map = GameMap.Instance;
            Kinds.Clear();
            Positions.Clear();
            Owners.Clear();
            Territory.Clear();
            Names.Clear();
            ShortNames.Clear();
            LabelPriority.Clear();
            Bands.Clear();
            // The lists are cleared before this check, so a false return leaves them empty and
            // Supplied returns a zero-length array.
            if (match == null || map == null || map.ContestedLode == null) return false;

            //Cores sit at the thrones and belong to the throne's team.
            if (map.Throne(Team.Red) != null) AddPoint(PointKind.Base, map.Throne(Team.Red).position, Team.Red);
            if (map.Throne(Team.Blue) != null) AddPoint(PointKind.Base, map.Throne(Team.Blue).position, Team.Blue);

            AddPoint(PointKind.Lode, map.ContestedLode.position, match.PointOwner(CapturePointId.Lode));
            if (map.Ranch != null) AddPoint(PointKind.Ranch, map.Ranch.position, match.PointOwner(CapturePointId.Ranch));
            if (map.Station != null) AddPoint(PointKind.Station, map.Station.position, match.PointOwner(CapturePointId.Station));
            if (FarmPoint.Instance != null) AddPoint(PointKind.Farm, FarmPoint.Instance.transform.position, FarmPoint.Instance.Owner);
            //Town halls are labelled with their district names.
            foreach (TownDistrict d in TownDistrict.All)
                if (d != null)
                    AddPoint(PointKind.Quarter, d.transform.position, match.DistrictOwner(d.Id),
                        name: TownDistrictRules.Name(d.Id), shortName: TownDistrictRules.ShortName(d.Id),
                        hall: d.Id == DistrictId.TownHall);
            // Sorting by x, then z, fixes the index order whatever order TerritoryPoint.All
            // enumerates in, which keeps PositionsKey and the texture key steady. Points at
            // identical x and z compare equal, and List.Sort is unstable.
            _sorted.Clear();
            foreach (TerritoryPoint tp in TerritoryPoint.All) if (tp != null) _sorted.Add(tp);
            _sorted.Sort((a, b) =>
            {
                Vector3 pa = a.transform.position, pb = b.transform.position;
                int byX = pa.x.CompareTo(pb.x);
                return byX != 0 ? byX : pa.z.CompareTo(pb.z);
            });
            foreach (TerritoryPoint tp in _sorted) AddPoint(tp.Kind, tp.transform.position, tp.Owner, tp: tp);

            // Bands is filled once here, index-aligned with Kinds, not in AddPoint.
            Bands.AddRange(TerritoryRules.Bands(Kinds, Positions));
            return true;
        }

        /// <summary>
        /// Positions rounded to tenths: (12.34, -5.06) gives "123,-51;". Moves under about 0.05
        /// units therefore never rebuild the grid.
        /// </summary>
        static string PositionsKey()
        {
            var sb = new StringBuilder(Positions.Count * 12);
            foreach ((float x, float z) in Positions) sb.Append(Mathf.RoundToInt(x * 10)).Append(',').Append(Mathf.RoundToInt(z * 10)).Append(';');
            return sb.ToString();
        }

        /// <summary>The reachability grid for the current layout, rebuilt when the points' layout changes.</summary>
        public static SectorMap Map
        {
            get
            {
                string key = PositionsKey();
                // The count check also catches a layout whose key happens to match the last one.
                if (_map == null || key != _builtFor || _map.Count != Positions.Count)
                {
                    //Outside the play zone: never counted as reachable.
                    _map = new SectorMap(Positions, 720f, GridSize,
                        (x, z) => PlayZone.DistanceToEdge(x, z) >= 0f);
                    _builtFor = key;
                }
                return _map;
            }
        }

        /// <summary>Per anchor: supplied to `team` (owns one, or joined to one). Empty before collection.</summary>
        public static bool[] Supplied(Team team)
        {
            // With no points there is no grid to build, so an empty array is returned instead of
            // touching Map.
            return Positions.Count == 0
                ? new bool[0]
                : Map.Connected(Kinds, Owners, team);
        }

        /// <summary>Panel colour for a point's owner.</summary>
        public static Color FactionColor(Team t) => t switch
        {
            Team.Bandits => new Color(0.20f, 0.18f, 0.15f), //dark bark
            Team.Blue => BlueMap,
            Team.Red => RedMap,
            _ => NeutralMap,
        };

        /// <summary>The territory as ONE texture: every grid sector coloured by its owner, sector borders
        /// drawn in cream, unsupplied holders diagonally striped. Cached on the owners/supply key.</summary>
        public static Texture2D Texture()
        {
            // Collect runs on every call, so the owners below are always current.
            if (!Collect() || Positions.Count == 0) return null;
            SectorMap map = Map;
            bool[] red = Supplied(Team.Red), blue = Supplied(Team.Blue);
            // Hash of owners and supply: each point adds owner*4 plus bit 1 for red supply and bit
            // 2 for blue. One red-supplied point with owner value o gives 17*31 + 4o + 1. Overflow
            // wraps, because arithmetic is unchecked by default. Positions are not part of the
            // key.
            int key = 17;
            for (int i = 0; i < Owners.Count; i++)
                key = key * 31 + (int)Owners[i] * 4 + (red[i] ? 1 : 0) + (blue[i] ? 2 : 0);
            // Callers get the same Texture2D instance each time; it is repainted in place.
            if (_tex != null && key == _texKey) return _tex;
            _texKey = key;
            if (_tex == null)
            {
                _tex = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _tex.filterMode = FilterMode.Bilinear;
                _tex.wrapMode = TextureWrapMode.Clamp;
            }
            // A fresh array each repaint; texels that are skipped stay Color32 zero, so they are
            // fully transparent.
            var px = new Color32[TextureSize * TextureSize];
            var red32 = (Color32)RedMap;
            var blue32 = (Color32)BlueMap;
            // Its alpha is always replaced below.
            var neutral32 = new Color32(150, 145, 135, 0);          //pale, faint: ground, not a shape
            var edge32 = new Color32(245, 232, 195, 190);            //cream: sector borders
            // Texel to grid cell: 192 / 512 = 0.375, so texel 100 lands in cell 37. The clamps
            // guard the last texel against rounding past the edge.
            float toCell = map.Size / (float)TextureSize;
            int Sector(int tx, int tz)
            {
                int cx = Mathf.Clamp((int)(tx * toCell), 0, map.Size - 1);
                int cz = Mathf.Clamp((int)(tz * toCell), 0, map.Size - 1);
                // Cells is row-major by z. A value is the index of the holding point, used below
                // to index Owners, red and blue, or negative for none.
                return map.Cells[cz * map.Size + cx];
            }
            for (int tz = 0; tz < TextureSize; tz++)
            for (int tx = 0; tx < TextureSize; tx++)
            {
                int walled = Sector(tx, tz);
                if (walled < 0) continue; //alpha 0 → transparent over the panel
                //A texel next to a different sector is part of the border.
                bool wall =
                    (tx > 0 && Sector(tx - 1, tz) != walled) ||
                    (tz > 0 && Sector(tx, tz - 1) != walled) ||
                    (tx + 1 < TextureSize && Sector(tx + 1, tz) != walled) ||
                    (tz + 1 < TextureSize && Sector(tx, tz + 1) != walled);
                if (wall) { px[tz * TextureSize + tx] = edge32; continue; }
                Team o = SectorLook.Colour(Owners[walled]);
                // Points with no team are never treated as supplied.
                bool suppliedHere = o == Team.Red ? red[walled] : o == Team.Blue ? blue[walled] : false;
                Color32 c = o == Team.Red ? red32 : o == Team.Blue ? blue32 : neutral32;
                //Unsupplied holders are striped; supplied ones are filled solid.
                byte solid = o == Team.Blue ? (byte)95 : (byte)80;
                // Neutral sectors stay at a faint 55 whatever their supply state.
                byte alpha = o == Team.None ? (byte)55 : SectorLook.Striped(o, suppliedHere) ? Stripe(tx, tz) : solid;
                c.a = alpha;
                px[tz * TextureSize + tx] = c;
            }
            _tex.SetPixels32(px);
            // Without Apply, the SetPixels32 data never reaches the GPU.
            _tex.Apply();
            return _tex;
        }

        /// <summary>Diagonal stripes six texels wide along x+y, so sectors of the same holder line up
        /// into one continuous hatched region.</summary>
        static byte Stripe(int tx, int tz) => (tx + tz) / 6 % 2 == 0 ? (byte)95 : (byte)15;

        /// <summary>Per-minute income label for a point: its node resource, plus gold when it also pays gold.</summary>
        public static string IncomeLabel(PointKind k, PointBand band, out Color color)
        {
            // The first non-zero of wood, stone and food picks the colour and the word. Stone is
            // shown as silver.
            Cost y = TerritoryRules.PerMinute(k, band);
            string label;
            if (y.Wood > 0) { color = new Color(0.86f, 0.64f, 0.40f); label = "+" + y.Wood + " " + Loc.T("wood"); }
            else if (y.Stone > 0) { color = new Color(0.84f, 0.86f, 0.92f); label = "+" + y.Stone + " " + Loc.T("silver"); }
            else if (y.Food > 0) { color = new Color(0.98f, 0.62f, 0.42f); label = "+" + y.Food + " " + Loc.T("food"); }
            else
            {
                // With no wood, stone or food the label is gold alone, "+0 $" when gold is zero
                // too.
                color = new Color(1f, 0.84f, 0.32f);
                return "+" + y.Gold + " $";
            }
            // Wood 3 with gold 2 gives "+3 <wood>  +2 $".
            return y.Gold > 0 ? label + "  +" + y.Gold + " $" : label;
        }

        public static string IncomeLabel(int i, out Color color)
        {
            // Falls back to the middle band when Bands is shorter than Kinds, for example before
            // collection.
            return IncomeLabel(Kinds[i], i < Bands.Count ? Bands[i] : PointBand.Middle, out color);
        }

        /// <summary>
        /// Adds one entry to each of the eight lists together, so they stay the same length.
        /// </summary>
        internal static void AddPoint(PointKind k, Vector3 at, Team owner, TerritoryPoint tp = null,
            string name = null, string shortName = null, bool hall = false)
        {
            Kinds.Add(k);
            Positions.Add((at.x, at.z));
            Owners.Add(owner);
            Territory.Add(tp);
            Names.Add(name ?? TerritoryRules.Name(k));
            ShortNames.Add(shortName ?? MapLabels.RadarName(k));
            LabelPriority.Add(MapLabels.Priority(k, hall));
        }
    }
}
