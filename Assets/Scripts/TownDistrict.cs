/*
 * Each enabled district registers itself in a static array by Id, which gives lookup by id,
 * enumeration of the live districts, and a query for the district within 5 units. On Start it
 * snaps to the ground and builds its post, board and a ring of 12 stakes as child primitives. Each
 * frame it reads owner, contested flag and progress from MatchState. The board takes the owner's
 * colour and flashes yellow while contested, and the stakes light up in the leading team's colour
 * in proportion to progress.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// A town district: a board on a post in its owner's colour and a ring of stakes that shows the capture progress.
    /// </summary>
    public sealed class TownDistrict : MonoBehaviour
    {
        public static readonly Vector3 TownCentre = new Vector3(0f, 0f, 10f);
        /// <summary>
        /// There are six slots indexed by (int)DistrictId, so Id values must lie from 0 to 5; a
        /// later district with the same Id takes the slot in OnEnable.
        /// </summary>
        static readonly TownDistrict[] _byId = new TownDistrict[6];

        public DistrictId Id;
        /// <summary>
        /// Returns null when no district with that Id is enabled.
        /// </summary>
        public static TownDistrict ById(DistrictId id) => _byId[(int)id];
        public static IEnumerable<TownDistrict> All { get { foreach (var d in _byId) if (d != null) yield return d; } }

        /// <summary>The district the player is standing by; null once they are far from all of them.</summary>
        public static TownDistrict At(Vector3 p)
        {
            foreach (var d in _byId)
            {
                if (d == null) continue;
                var flat = p - d.transform.position;
                flat.y = 0f;
                // 25 is 5 squared, so this means within 5 units horizontally; when ranges overlap,
                // the first district in Id order wins.
                if (flat.sqrMagnitude <= 25f) return d;
            }
            return null;
        }

        public string DisplayName => TownDistrictRules.Name(Id);

        void OnEnable() => _byId[(int)Id] = this;
        /// <summary>
        /// The slot is cleared only if it still holds this instance, so disabling a replaced
        /// district leaves its replacement registered.
        /// </summary>
        void OnDisable() { if (_byId[(int)Id] == this) _byId[(int)Id] = null; }
        internal static void ResetStatics() { for (int i = 0; i < _byId.Length; i++) _byId[i] = null; }

        Renderer _banner;
        Renderer[] _stakes;               // The stakes that colour in as the capture progresses
        MaterialPropertyBlock _mpb;

        void Start()
        {
            _mpb = new MaterialPropertyBlock();
            // Snapping happens first because the board, post and stakes are placed from this
            // position.
            transform.position = GameMap.OnGround(transform.position);
            // A small painted board on a post behind the district.
            Vector3 back = TownBack();
            // A primitive cylinder is 2 units tall, so a y scale of 2.2 centred at 2.2 makes a
            // 4.4-tall post standing on the ground.
            var post = Part(PrimitiveType.Cylinder, back + new Vector3(0, 2.2f, 0f), new Vector3(0.14f, 2.2f, 0.14f));
            _mpb.SetColor("_BaseColor", new Color(0.35f, 0.25f, 0.17f));
            post.GetComponent<Renderer>().SetPropertyBlock(_mpb);
            _banner = Part(PrimitiveType.Cube, back + new Vector3(0f, 3.9f, 0.55f), new Vector3(0.05f, 0.75f, 1.1f))
                .GetComponent<Renderer>();
            if (Id == DistrictId.Bank) _banner.transform.localScale = new Vector3(0.05f, 1.1f, 1.6f);  // The bank's board is bigger

            _stakes = new Renderer[12];
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                // Stake i sits at i × 30° on a 5-unit circle, snapped to the ground. Its world
                // position is set after parenting, so the ground height holds whatever the
                // district's height.
                var pos = GameMap.OnGround(transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 5f);
                var stake = Part(PrimitiveType.Cube, Vector3.zero, new Vector3(0.14f, 0.8f, 0.14f));
                stake.transform.position = pos + Vector3.up * 0.3f;
                _stakes[i] = stake.GetComponent<Renderer>();
            }
        }

        /// Behind the district, away from the valley's centre line (z = 0).
        Vector3 TownBack() => new Vector3(0f, 0f, Mathf.Sign(transform.position.z == 0f ? 1f : transform.position.z)) * 4.4f;

        GameObject Part(PrimitiveType type, Vector3 localPos, Vector3 scale)
        {
            var go = Looks.Primitive(type, "DistrictPart", false);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            return go;
        }

        void Update()
        {
            var s = MatchState.Instance;
            if (s == null || _banner == null) return;
            var side = s.DistrictOwner(Id);
            Color winner = LodeView.OwnerColor(side);
            // While contested, the board is yellow for the first 0.4 s of every 0.8 s cycle.
            if (s.DistrictContested(Id) && Mathf.Repeat(Time.time, 0.8f) < 0.4f) winner = new Color(1f, 0.85f, 0.3f);
            // One property block serves the board and every stake, with its colour set again
            // before each SetPropertyBlock call.
            _mpb!.SetColor("_BaseColor", winner);
            _banner.SetPropertyBlock(_mpb);

            float prog = s.DistrictProgress(Id);
            // Progress of -0.5 lights 6 of 12 stakes in Blue; zero lights none, and positive
            // progress lights them in Red.
            int lit = Mathf.RoundToInt(Mathf.Abs(prog) * _stakes.Length);
            var tint = prog > 0f ? Core.Team.Red : Core.Team.Blue;
            for (int i = 0; i < _stakes.Length; i++)
            {
                _mpb.SetColor("_BaseColor", i < lit ? Unit.TeamColor(tint) : LodeView.OwnerColor(Core.Team.None));
                _stakes[i].SetPropertyBlock(_mpb);
            }
        }
    }
}
