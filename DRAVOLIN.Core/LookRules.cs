using System.Collections.Generic;

namespace DRAVOLIN.Core {
    public readonly partial struct LookSpec {
        public readonly LookModel Model;
        /// <summary>Shirt colour and variant, e.g. "01_A".</summary>
        public readonly string Palette;
        /// <summary>Hat key (see <see cref="LookRules.AllHats"/>) or "" = no hat.</summary>
        public readonly string Hat;
        /// <summary>Beard key (see <see cref="LookRules.AllBeards"/>) or "".</summary>
        public readonly string Beard;
        /// <summary>Business men: <see cref="LookRules.SpecsKey"/> or "".</summary>
        public readonly string Specs;
        public readonly BandanaLook Bandana;
        public readonly float Scale;
        public readonly bool HatTint;

        /// <summary>
        /// Null strings become "". HatTint is dropped when there is no hat, so Key and HiddenMask
        /// never see a tint without a hat.
        /// </summary>
        public LookSpec(LookModel model, string palette, string hat, string beard,
                        string specs, BandanaLook bandana, float scale, bool hatTint = false)
        { Model = model; Palette = palette ?? ""; Hat = hat ?? ""; Beard = beard ?? "";
          // Hat is assigned before this test, so the check sees the normalised "" rather than
          // null.
          Specs = specs ?? ""; Bandana = bandana; Scale = scale; HatTint = hatTint && Hat.Length > 0; }

        /// <summary>Every part of the look in one string: two specs with the same key look the same.</summary>
        public string Key => $"{Model}|{Palette}|{Hat}|{Beard}|{Specs}|{Bandana}|{Scale:0.###}|{(HatTint ? 1 : 0)}";

        public override string ToString() => Key;
    }

    /// <summary>
    /// Appearance of an avatar, rolled deterministically from the role, the team and a seed, so the
    /// same inputs always give the same look.
    /// </summary>
    public static class LookRules {
        /// <summary>The neutral shirt colour.</summary>
        public const string Neutral = "01";
        public const float MinScale = 0.95f;
        public const float MaxScale = 1.05f;
        public const float FemaleMaxScale = 1f;

        /// <summary>The name a business man's glasses carry in the look.</summary>
        public const string SpecsKey = "specs";

        /// <summary>Bits of <see cref="HiddenMask"/>: which of the model's own pieces are hidden.</summary>
        public const int HatBit = 1, BeardBit = 2, SpecsBit = 4;

        /// <summary>Prefab name of a model: "SM_Chr_" + model + "_01".</summary>
        public static string PrefabName(LookModel m) => m switch {
            LookModel.BusinessMan => "SM_Chr_Business_Man_01",   // the only one with underscores inside
            _ => "SM_Chr_" + m + "_01",
        };

        /// <summary>The mesh object name under the prefab: "Character_" plus the model name and "_01"
        /// ("Character_Business_Man_01"…), except the saloon girl, whose mesh is
        /// "Character_WorkingGirl_01".</summary>
        public static string MeshName(LookModel m) => m switch {
            LookModel.BusinessMan => "Character_Business_Man_01",
            LookModel.SaloonGirl => "Character_WorkingGirl_01",
            _ => "Character_" + m + "_01",
        };

        /// <summary>The model a mesh object name belongs to, null if it's not one of these mesh names.</summary>
        public static LookModel? ModelOfMesh(string meshName)
        {
            // Exact match only. Use IsFemaleMesh for names with a suffix such as a clone marker.
            foreach (var m in AllModels) if (MeshName(m) == meshName) return m;
            return null;
        }

        /// <summary>Models that are female: they roll no beard.</summary>
        public static bool IsFemale(LookModel m)
            => m == LookModel.Cowgirl || m == LookModel.SaloonGirl || m == LookModel.Woman;

        /// <summary>Whether a mesh object name belongs to a female model.</summary>
        public static bool IsFemaleMesh(string meshName)
        {
            if (string.IsNullOrEmpty(meshName)) return false;
            // Prefix match, ordinal, so a suffixed object name of a female mesh still counts.
            foreach (var m in AllModels) if (IsFemale(m) && meshName.StartsWith(MeshName(m), System.StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Models with a beard on the mesh itself: they roll no beard.</summary>
        public static bool HasFixedBeard(LookModel m) => m == LookModel.Cowboy;

        /// <summary>The hat the model's prefab wears by itself.</summary>
        public static string OwnHat(LookModel m) => m switch {
            LookModel.Badguy => "outlaw",
            LookModel.BusinessMan => "bowler",
            LookModel.Cowboy => "cattleman",
            LookModel.Cowgirl => "ranch",
            LookModel.Gunman => "plainsman",
            LookModel.SaloonGirl => "feathers",
            LookModel.Sheriff => "lawman",
            LookModel.Woman => "sun",
            _ => "",
        };

        /// <summary>The beard the model's prefab wears by itself, "" for none.</summary>
        public static string OwnBeard(LookModel m) => m switch {
            LookModel.Badguy => "horseshoe",
            LookModel.Gunman => "walrus",
            LookModel.Sheriff => "trim",
            _ => "",
        };

        /// <summary>The model's own glasses: only the business man has them.</summary>
        public static string OwnSpecs(LookModel m) => m == LookModel.BusinessMan ? SpecsKey : "";

        /// <summary>The shirt colour for the team: the neutral one outside the two sides, null where the
        /// model has no team colour.</summary>
        public static string TeamShirt(LookModel m, Team team)
        {
            // Bandits and any other non-kingdom team always get the neutral colour.
            if (team != Team.Red && team != Team.Blue) return Neutral;
            bool red = team == Team.Red;
            switch (m) {
                case LookModel.BusinessMan: case LookModel.Cowboy: return red ? "02" : "03";
                case LookModel.Sheriff:     return red ? "04" : "03";
                case LookModel.Cowgirl: case LookModel.Woman: return red ? Neutral : "02";
                // Models without a team colour return null. Pick then uses the neutral shirt and a
                // team bandana.
                default: return null;
            }
        }

        /// <summary>
        /// ModelOfMesh and IsFemaleMesh only recognise models listed here.
        /// </summary>
        public static readonly LookModel[] AllModels = { LookModel.Badguy, LookModel.BusinessMan, LookModel.Cowboy,
            LookModel.Cowgirl, LookModel.Gunman, LookModel.SaloonGirl, LookModel.Sheriff, LookModel.Woman };
        public static readonly LookRole[] AllRoles = { LookRole.Settler, LookRole.Pistolero, LookRole.ShotgunMexican,
            LookRole.RifleDeputy, LookRole.Doctor, LookRole.Outlaw, LookRole.Gunslinger, LookRole.Marshal };
        public static readonly string[] AllHats = { "outlaw", "bowler", "cattleman", "ranch", "plainsman", "lawman", "sun", "feathers" };
        public static readonly string[] AllBeards = { "horseshoe", "walrus", "trim" };

        /// <summary>The models a role can be drawn as.</summary>
        public static IReadOnlyList<LookModel> ModelsFor(LookRole role) => role switch {
            LookRole.Settler        => new[] { LookModel.Woman, LookModel.Cowgirl, LookModel.Cowboy, LookModel.BusinessMan },
            LookRole.Pistolero      => new[] { LookModel.Gunman, LookModel.Cowboy, LookModel.Cowgirl },
            LookRole.ShotgunMexican => new[] { LookModel.Gunman, LookModel.Badguy, LookModel.Cowboy },
            LookRole.RifleDeputy    => new[] { LookModel.Sheriff, LookModel.Cowboy, LookModel.Cowgirl },
            LookRole.Doctor         => new[] { LookModel.BusinessMan },
            LookRole.Outlaw         => new[] { LookModel.Badguy, LookModel.Gunman, LookModel.Cowboy },
            LookRole.Marshal        => new[] { LookModel.Sheriff },
            _                       => new[] { LookModel.Cowboy, LookModel.Gunman, LookModel.Cowgirl, LookModel.Badguy },
        };

        /// <summary>Hats a role draws from; the model's own hat wins half the time in
        /// <see cref="Pick"/> when it is on the list; repetitions weight.</summary>
        public static IReadOnlyList<string> HatsFor(LookRole role) => role switch {
            LookRole.Settler        => new[] { "sun", "ranch", "cattleman", "bowler", "" },
            LookRole.Pistolero      => new[] { "plainsman", "cattleman", "ranch" },
            LookRole.ShotgunMexican => new[] { "outlaw", "plainsman" },
            LookRole.RifleDeputy    => new[] { "lawman", "cattleman" },
            LookRole.Doctor         => new[] { "bowler", "bowler", "" },
            LookRole.Outlaw         => new[] { "outlaw", "plainsman", "cattleman", "" },
            LookRole.Marshal        => new[] { "lawman" },
            _                       => new[] { "cattleman", "plainsman", "ranch", "outlaw" },
        };

        /// <summary>Beards a role draws from; "" is a clean face. Doctors never draw the horseshoe.</summary>
        public static IReadOnlyList<string> BeardsFor(LookRole role) => role switch {
            LookRole.Doctor  => new[] { "", "trim", "walrus" },
            _                => new[] { "", "trim", "walrus", "horseshoe" },
        };

        /// <summary>Chance in percent that a role wears a bandana.</summary>
        private static int BandanaPercent(LookRole role) => role switch {
            LookRole.ShotgunMexican => 100,
            LookRole.Outlaw         => 60,
            LookRole.Pistolero or LookRole.Gunslinger => 25,
            _                       => 0,
        };

        /// <summary>Rolls a full look from the role, the team and the seed. Fixed per seed and role.</summary>
        public static LookSpec Pick(LookRole role, Team team, int seed)
        {
            // Each aspect uses its own salt (1–8), so the rolls are independent. Changing a salt,
            // a list's order or a list's length changes the look of every existing seed.
            var models = ModelsFor(role);
            var model = models[Roll(seed, 1, models.Count)];
            bool female = IsFemale(model);

            string shirt = TeamShirt(model, team);
            string color = shirt ?? Neutral;
            // Variant A, B or C after the colour. A red Sheriff gives "04_A", "04_B" or "04_C".
            string palette = color + "_" + (char)('A' + Roll(seed, 2, 3));

            var hats = HatsFor(role);
            string hat = hats[Roll(seed, 3, hats.Count)];
            var own = OwnHat(model);
            // The model's own hat replaces the roll half the time, only when the role's list
            // contains it.
            if (own.Length > 0 && Contains(hats, own) && Roll(seed, 4, 2) == 0) hat = own;

            string beard = "";
            if (!female && !HasFixedBeard(model)) {
                var beards = BeardsFor(role);
                beard = beards[Roll(seed, 5, beards.Count)];
            }
            // Marshals are always drawn as the Sheriff, so this sets the Sheriff's own "trim" over
            // whatever was rolled.
            if (role == LookRole.Marshal && !HasFixedBeard(model)) beard = OwnBeard(model);   // a marshal keeps the model's own beard
            string specs = "";
            // A business man wears glasses on 60 % of seeds.
            if (model == LookModel.BusinessMan && Roll(seed, 6, 100) < 60) specs = SpecsKey;

            BandanaLook bandana;
            // Bandits use the Outlaw odds (60 %) whatever the role, and always a dark bandana.
            if (team == Team.Bandits) bandana = Roll(seed, 7, 100) < BandanaPercent(LookRole.Outlaw) ? BandanaLook.Dark : BandanaLook.None;
            else if (team == Team.Red || team == Team.Blue)
            {
                // a model without a team shirt shows the team by its bandana
                if (shirt == null) bandana = BandanaLook.Team;
                else bandana = Roll(seed, 7, 100) < BandanaPercent(role)
                    ? (team == Team.Red || team == Team.Blue ? BandanaLook.Team : BandanaLook.Dark)
                    : BandanaLook.None;
            }
            else bandana = Roll(seed, 7, 100) < BandanaPercent(role) ? BandanaLook.Dark : BandanaLook.None;

            float max = female ? FemaleMaxScale : MaxScale;
            // Roll 0..1000 gives a fraction from 0 to 1. A male roll of 500 gives 0.95 + 0.10 ×
            // 0.5 = 1.00; a female roll of 400 gives 0.95 + 0.05 × 0.4 = 0.97.
            float scale = MinScale + (max - MinScale) * (Roll(seed, 8, 1001) / 1000f);
            // Two decimals keep Key short and stable for equal looks.
            scale = (float)System.Math.Round(scale, 2);

            // Only red and blue hats are tinted. The constructor drops the tint again when no hat
            // was rolled.
            return new LookSpec(model, palette, hat, beard, specs, bandana, scale, hatTint: IsKingdom(team));
        }

        /// <summary>Whether the team is one of the two warring sides (red or blue); their hats take
        /// the team tint.</summary>
        public static bool IsKingdom(Team team) => team == Team.Red || team == Team.Blue;

        /// <summary>The hidden mask of a look: a piece of the model's own is hidden only when this look
        /// wears a different one (or tints the own hat).</summary>
        public static int HiddenMask(in LookSpec s)
        {
            int m = 0;
            var own = OwnHat(s.Model);
            // A tinted own hat is hidden too, because the tinted copy is drawn as a borrowed piece
            // instead; BorrowedPieces uses the same test.
            if (own.Length > 0 && (s.Hat != own || s.HatTint)) m |= HatBit;
            var ownBeard = OwnBeard(s.Model);
            if (ownBeard.Length > 0 && s.Beard != ownBeard) m |= BeardBit;
            var ownSpecs = OwnSpecs(s.Model);
            if (ownSpecs.Length > 0 && s.Specs != ownSpecs) m |= SpecsBit;
            return m;
        }

        /// <summary>The pieces this look wears that the model's own prefab doesn't show.</summary>
        public static List<string> BorrowedPieces(in LookSpec s)
        {
            var l = new List<string>(3);
            // Mirrors HiddenMask: every hidden own piece that the look still wears shows up here.
            if (s.Hat.Length > 0 && (s.Hat != OwnHat(s.Model) || s.HatTint)) l.Add(s.Hat);
            if (s.Beard.Length > 0 && s.Beard != OwnBeard(s.Model)) l.Add(s.Beard);
            if (s.Specs.Length > 0 && s.Specs != OwnSpecs(s.Model)) l.Add(s.Specs);
            return l;
        }

        /// <summary>Deterministic roll 0..n-1 from a seed and a salt.</summary>
        public static int Roll(int seed, int salt, int n)
        {
            // n must be positive, or the modulo below would divide by zero.
            if (n <= 0) throw new System.ArgumentOutOfRangeException(nameof(n));
            unchecked {
                // Casting to uint first lets negative seeds and salts mix without sign extension.
                // unchecked lets the multiplications wrap.
                ulong x = (uint)seed * 0x9E3779B97F4A7C15UL + (uint)salt * 0xC2B2AE3D27D4EB4FUL + 0x632BE59BD9B4E019UL;
                x = (x ^ (x >> 30)) * 0xC2B2AE3D27D4EB4FUL;
                x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
                x = x ^ (x >> 31);
                // The result lies in 0..n-1 for any seed.
                return (int)(x % (uint)n);
            }
        }

        static bool Contains(IReadOnlyList<string> list, string s)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == s) return true;
            return false;
        }
    }
}
