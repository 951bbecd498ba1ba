using System.Collections.Generic;
using FishNet;
using FishNet.Managing.Client;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>Ambient life, all of it in the KIT's own mesh language: the vultures over
    /// the valley, the tumbleweeds rolling across it before the wind, the animals that
    /// graze and (in the wolf valley) bleed out — and the looting of one of those
    /// carcasses too (the host owns loot, so the hold is asked of it).</summary>
    public class Wildlife : MonoBehaviour
    {
        /// <summary>Where the animals are and what they mean: the EXACT same shared data
        /// the server simulates, so the cow you brand is the cow there is.</summary>
        [Tooltip("The valley's animals (EnvironmentBuilder.Herds); spawned by the server.")]
        public AnimalSpot[] Animals = new AnimalSpot[0];

        /// <summary>Each animal as the author placed it: art, where, and which way.</summary>
        [System.Serializable]
        public struct AnimalSpot
        {
            /// <summary>Art prefab name (Q_Cow, Pig…); the networked prefab is "Animal_" + Art.</summary>
            [Tooltip("Art prefab name (Q_Cow, Pig…); the networked prefab is \"Animal_\" + Art.")]
            public string Art;
            public Vector3 Home;
            public float Yaw;
            public float Scale;
            public float Wander, Walk, Run, Shy, Graze;
            public bool Penned;
        }

        /// <summary>Centres the vultures circle over (y ignored).</summary>
        [Tooltip("Centres the vultures circle over (y ignored).")]
        public Vector3[] VultureCentres = new Vector3[0];
        public int VulturesPerCentre = 3;
        /// <summary>Direction the wind blows towards (XZ).</summary>
        [Tooltip("Direction the wind blows towards (XZ).")]
        public Vector3 Wind = new Vector3(1f, 0f, 0.35f);
        public float RollRadius = 300f;

        private Terrain _ground;
        private Vector3 _wind;
        /// <summary>
        /// False in batch mode: vultures and tumbleweeds are then neither built nor moved.
        /// </summary>
        private bool _cosmetic;            // not batchmode: the ambience also draws
        private struct Bird { public Transform T, WingL, WingR; public Vector3 C; public float R, H, Speed, Phase, Flap; }
        private struct Weed { public Transform T; public float Speed, Bounce, Spin, Size; }
        private Bird[] _birds = new Bird[0];
        private Weed[] _weeds = new Weed[0];
        private static Mesh _birdBody, _wing;

        private void Start()
        {
            // Registered before the batch-mode return, so a headless process still receives loot
            // results.
            RegisterClient();
            if (Application.isBatchMode) return;     // no eyes, no ears, no meshes
            _cosmetic = true;
            _wind = new Vector3(Wind.x, 0f, Wind.z).normalized;
            // If several terrains carry a GroundMarker, the last one found is used.
            foreach (var t in FindObjectsByType<Terrain>())
                if (t.GetComponent<GroundMarker>() != null) _ground = t;
            BuildBirds();

            var weeds = new List<Weed>();
            // Fixed seed: the tumbleweeds get the same speeds every run. The birds use seed 17 the
            // same way.
            var rng = new System.Random(5);
            // Only direct children whose names contain "Tumbleweed" are rolled.
            foreach (Transform child in transform)
                if (child.name.Contains("Tumbleweed"))
                    weeds.Add(new Weed { T = child, Speed = 2.5f + (float)rng.NextDouble() * 3f,
                        Bounce = (float)rng.NextDouble() * 10f, Spin = 0f,
                        Size = Mathf.Max(0.3f, child.lossyScale.x * 0.32f) });
            _weeds = weeds.ToArray();
        }

        private float GroundY(Vector3 p)
            => _ground != null ? _ground.SampleHeight(p) + _ground.transform.position.y : 0f;

        // One little vulture body and one wing, built once for every bird alive.
        private static void EnsureMeshes()
        {
            // The meshes are static and shared by every vulture in every Wildlife instance, so
            // they are built only once.
            if (_birdBody != null) return;
            _birdBody = new Mesh { name = "VultureBody" };
            _birdBody.vertices = new[]
            {
                new Vector3(0f, 0f, 0.55f),     // beak
                new Vector3(0.12f, 0.04f, 0f),  // shoulder L
                new Vector3(-0.12f, 0.04f, 0f), // shoulder R
                new Vector3(0f, -0.08f, 0f),    // belly
                new Vector3(0f, 0f, -0.6f),     // tail
                new Vector3(0.18f, 0f, -0.75f), new Vector3(-0.18f, 0f, -0.75f), // tail tips
            };
            _birdBody.triangles = new[]
            {
                0, 1, 2, 0, 3, 1, 0, 2, 3, 1, 4, 2, 1, 3, 4, 2, 4, 3,
                4, 5, 6, 4, 6, 5,
            };
            _birdBody.RecalculateNormals();

            _wing = new Mesh { name = "VultureWing" };       // grows out to the +X side
            _wing.vertices = new[]
            {
                new Vector3(0f, 0f, 0.22f), new Vector3(0f, 0f, -0.25f),
                new Vector3(0.7f, 0.03f, 0.2f), new Vector3(0.75f, 0.03f, -0.3f),
                new Vector3(1.25f, 0.08f, 0.1f), new Vector3(1.2f, 0.08f, -0.28f),
                new Vector3(1.5f, 0.12f, -0.05f),
            };
            // The first five triangles repeat in reverse winding, so the wing is visible from both
            // sides.
            _wing.triangles = new[] { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5, 4, 6, 5, 0, 1, 2, 1, 3, 2, 2, 3, 4, 3, 5, 4, 4, 5, 6 };
            _wing.RecalculateNormals();
        }

        private void BuildBirds()
        {
            EnsureMeshes();
            var birds = new List<Bird>();
            var rng = new System.Random(17);
            var dark = new Color(0.12f, 0.1f, 0.09f);
            foreach (var centre in VultureCentres)
                for (int b = 0; b < VulturesPerCentre; b++)
                {
                    var root = new GameObject("Vulture").transform;
                    root.SetParent(transform, false);
                    // Each bird is scaled 1.6 to 2.1.
                    root.localScale = Vector3.one * (1.6f + (float)rng.NextDouble() * 0.5f);
                    Part(root, "Body", _birdBody, dark, Vector3.zero);
                    // The -1 x scale mirrors the +X wing mesh so this wing grows toward −X.
                    var l = Part(root, "WingL", _wing, dark, new Vector3(-0.08f, 0.03f, 0f), true);
                    var r = Part(root, "WingR", _wing, dark, new Vector3(0.08f, 0.03f, 0f), false);

                    // Each vulture has its own little circle: a wide, long oval path —
                    // the "step" is its along-track speed (radians per second), the
                    // altitude drifts and a slow wander moves the whole circle around.
                    birds.Add(new Bird { T = root, WingL = l, WingR = r,
                        C = new Vector3(centre.x, 0f, centre.z),
                        R = 22f + (float)rng.NextDouble() * 28f,
                        H = 55f + (float)rng.NextDouble() * 35f,
                        Speed = 0.12f + (float)rng.NextDouble() * 0.08f,
                        Phase = (float)rng.NextDouble() * 6.28f,
                        Flap = (float)rng.NextDouble() * 20f });
                }
            _birds = birds.ToArray();
        }

        private static Transform Part(Transform parent, string name, Mesh mesh, Color colour, Vector3 pos, bool mirror = false)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            if (mirror) o.transform.localScale = new Vector3(-1, 1, 1);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = o.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Looks.Plain;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Looks.Tint(mr, colour);
            return o.transform;
        }

        private void Update()
        {
            // The host runs the animals' simulation.
            var server = GameServer.Instance;
            if (server != null && FishNet.InstanceFinder.IsServerStarted)
                server.ServerTickAnimals(Animals);
            LocalLoot();
            if (!_cosmetic) return;
            Cosmetics();
        }

        private void Cosmetics()
        {
            float t = Time.time;

            for (int i = 0; i < _birds.Length; i++)
            {
                var b = _birds[i];
                // Each vulture flies its own wide oval: along-track motion at a steady
                // angular speed, a long slow wander of the whole circle centre, and its
                // own altitude — so no two birds ever share a path.
                float ang = b.Phase + t * b.Speed;
                // The centre drifts up to 25 m on each axis, over periods of about 483 s (x) and
                // 571 s (z).
                var wander = new Vector3(Mathf.Sin(t * 0.013f + i), 0, Mathf.Cos(t * 0.011f + i)) * 25f;
                var p = b.C + wander + new Vector3(
                    Mathf.Cos(ang) * b.R, b.H + Mathf.Sin(t * 0.21f + i) * 4f, Mathf.Sin(ang) * b.R);
                var tangent = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));   // the way it flies
                // A fixed 18° roll gives the bird a bank.
                b.T.SetPositionAndRotation(p, Quaternion.LookRotation(tangent) * Quaternion.Euler(0f, 0f, 18f));
                // Each bird flaps within a 20 s cycle: the first 2.4 s swing ±22°, and then its
                // wings are held at 6°. The Flap offset staggers the birds.
                float flap = (t + b.Flap) % 20f;
                float wt = flap < 2.4f ? Mathf.Sin(flap * 5.2f) * 22f : 6f;
                b.WingL.localRotation = Quaternion.Euler(0f, 0f, -wt);
                b.WingR.localRotation = Quaternion.Euler(0f, 0f, wt);
            }

            float dt = Time.deltaTime;
            for (int i = 0; i < _weeds.Length; i++)
            {
                var w = _weeds[i];
                // Gust scales the speed by roughly 0.6 to 1.2, and the noise is offset per weed.
                float gust = 0.6f + 0.6f * Mathf.PerlinNoise(t * 0.25f + i * 3.1f, 0.5f);
                var p = w.T.position + _wind * w.Speed * gust * dt;
                p.x += Mathf.Sin(t * 0.7f + i) * 0.4f * dt;          // a little tumble, never a straight line
                // The distance is measured from the world origin, not from this object.
                if (new Vector2(p.x, p.z).magnitude > RollRadius)   // off the upwind edge; back it comes
                {
                    var cross = new Vector3(-_wind.z, 0f, _wind.x);
                    // The weed reappears 5 m inside the upwind edge, shifted sideways by up to 70%
                    // of RollRadius: with 300, that is 295 m upwind and up to ±210 m aside.
                    p = -_wind * (RollRadius - 5f) + cross * Random.Range(-RollRadius * 0.7f, RollRadius * 0.7f);
                }
                w.Bounce += dt * (2.2f + w.Speed * 0.4f);
                float hop = Mathf.Abs(Mathf.Sin(w.Bounce)) * 0.45f * gust;
                // Lifting the weed by its size (its radius) sets it on the ground before the hop.
                p.y = GroundY(p) + w.Size * 1f + hop;
                // The distance rolled divided by the radius, in degrees, so the spin matches the
                // ground speed.
                w.Spin += w.Speed * gust * dt / Mathf.Max(0.2f, w.Size) * (180f / Mathf.PI);
                var axis = Vector3.Cross(Vector3.up, _wind);         // tumbling across the wind
                w.T.SetPositionAndRotation(p, Quaternion.AngleAxis(w.Spin, axis));
                // Weed is a struct; without this write-back, the Bounce and Spin changes would be
                // lost each frame.
                _weeds[i] = w;
            }
        }

        #region Looting a carcass

        /// <summary>The client's side of the loot: look at a carcass, hold the climb key
        /// (the seat-climb hold) — the server takes it when the hold completes.</summary>
        public static string LocalLootHint { get; private set; }
        public static float LocalLootProgress { get; private set; }

        internal static void ResetStatics()
        {
            LocalLootHint = null;
            LocalLootProgress = 0f;
        }

        private int _holdId = -1;
        private float _holdStart;
        private bool _registered;

        /// <summary>Who may take food and cash off game: anyone alive on either side in the
        /// ordinary role, or a king who has come down from his seat.</summary>
        public static bool CanLoot(PlayerAvatar p)
            => p != null && !p.Dead && (p.Team == Team.Red || p.Team == Team.Blue)
               && (p.Role == Role.Gunslinger
                   || (p.GetComponent<KingCommand>() is { Descended: true }));

        private void LocalLoot()
        {
            // The hint is cleared every frame and set again only while a carcass is a valid
            // target.
            LocalLootHint = null;
            LocalLootProgress = 0f;
            var me = PlayerAvatar.Local;
            Animal target = null;
            // No loot prompt while a menu is open or another prompt is showing.
            bool blocked = PauseMenu.IsOpen || HowToPlay.IsOpen || SettingsScreen.IsOpen
                           || PlayerAvatar.LocalSkillHint != null || PlayerAvatar.LocalHorseHint != null
                           || TowerClimb.Hint != null || DynamiteBelt.LocalCanDefuse;
            if (!blocked && CanLoot(me))
                target = NearestCarcass(me.transform.position);
            // Losing the target drops the hold, so the next hold restarts the timer.
            if (target == null) { _holdId = -1; return; }

            LocalLootHint = Loc.F("Hold {0}: take the carcass ({1})", KeyBindings.Label(GameKey.Climb), Loc.T(AnimalRules.NameKey(target.Kind)));
            if (!KeyBindings.Held(GameKey.Climb)) { _holdId = -1; return; }

            int id = target.NetId;
            // A new target, or a hold started again, restarts the timer and tells the host that a
            // hold began.
            if (_holdId != id) { _holdId = id; _holdStart = Time.time; Send(id, done: false); }
            // A 1.5 s hold: 0.75 s held shows 0.5.
            LocalLootProgress = Mathf.Clamp01((Time.time - _holdStart) / 1.5f);
            if (LocalLootProgress < 1f) return;

            Send(id, done: true);
            // Marks the carcass locally so NearestCarcass skips it from now on.
            target.LootSent = true;      // this client won't ask again
            _holdId = -1;
        }

        /// <summary>The closest carcass in reach: settled into the ground, hasn't sunk,
        /// not yet taken this round.</summary>
        private static Animal NearestCarcass(Vector3 at)
        {
            Animal best = null;
            float bestD = float.MaxValue;
            foreach (var a in Animal.Everyone)
            {
                // A negative NetId means the carcass has no network id to send.
                if (a == null || !a.Networked || !a.Dead || a.LootSent || a.NetId < 0) continue;
                var loot = AnimalRules.LootOf(a.Kind);
                // The carcass must have something to give and have lain dead at least 0.325 s, and
                // it must not have started sinking.
                if (!loot.Any || a.DeadFor < 0.325f) continue;
                if (AnimalRules.Sink01(a.DeadFor) > 0f) continue;
                var d = a.transform.position - at;
                if (!AnimalRules.InReach(d.x, d.z)) continue;
                // Planar squared distance, enough to rank the carcasses.
                float dd = d.x * d.x + d.z * d.z;
                if (dd < bestD) { bestD = dd; best = a; }
            }
            return best;
        }

        private static void Send(int id, bool done)
        {
            var cm = InstanceFinder.ClientManager;
            // Sent only while the client is started.
            if (cm != null && cm.Started)
                cm.Broadcast(new AnimalLootRequest { Id = id, Done = done });
        }

        #region Loot result → the carcass owner's float line

        private void RegisterClient()
        {
            var cm = InstanceFinder.ClientManager;
            if (_registered || cm == null) return;
            _registered = true;
            // Unregistering first keeps the handler from being registered twice.
            cm.UnregisterBroadcast<AnimalLootResult>(OnLootResult);
            cm.RegisterBroadcast<AnimalLootResult>(OnLootResult);
        }

        private void OnDestroy()
        {
            if (!_registered) return;
            var cm = InstanceFinder.ClientManager;
            if (cm != null) cm.UnregisterBroadcast<AnimalLootResult>(OnLootResult);
        }

        // The host answered a (possibly other client's) hold — the result rides to
        // everyone, so it's read locally as the done-hold result and nothing else.
        private static void OnLootResult(AnimalLootResult msg, FishNet.Transporting.Channel channel)
        {
            var gained = new AnimalLoot(msg.Food, msg.Dollars);
            string key = AnimalRules.MessageKey(gained);
            // An out-of-range kind byte gives an empty animal name instead of a bad cast.
            string animal = msg.Kind < (byte)AnimalKind.Count ? Loc.T(AnimalRules.NameKey((AnimalKind)msg.Kind)) : "";
            // An empty result uses the plain message. The dollar amount is passed only when there
            // is one, since the message keys differ in their placeholders.
            GameHud.Announce(!gained.Any ? Loc.T(key)
                : gained.Dollars > 0 ? Loc.F(key, animal, gained.Food, gained.Dollars)
                : Loc.F(key, animal, gained.Food),
                gained.Any ? MessageKind.Good : MessageKind.Info);
            if (gained.Any) Sfx.PlayUi(Sfx.Pick(WeaponSoundRules.KnifeHit), 0.5f);
        }

        #endregion

        private GUIStyle _hintStyle;

        private void OnGUI()
        {
            // Drawn only on Repaint, so other GUI events draw nothing.
            if (LocalLootHint == null || Event.current.type != EventType.Repaint) return;
            // Sizes are authored for a 1080-pixel-high screen and scale with height.
            float s = Screen.height / 1080f;
            if (_hintStyle == null) _hintStyle = new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _hintStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(22f * s));
            float w = 620f * s, h = 34f * s;
            var rect = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.6f, w, h);
            var prev = GUI.color;
            GUI.color = new Color(0, 0, 0, .8f);
            // A dark copy offset by 2 px (scaled) gives the hint a drop shadow.
            GUI.Label(new Rect(rect.x + 2 * s, rect.y + 2 * s, w, h), LocalLootHint, _hintStyle);
            GUI.color = new Color(1f, .93f, .78f);
            GUI.Label(rect, LocalLootHint, _hintStyle);
            if (LocalLootProgress > 0f)
            {
                float bw = 220f * s, bh = Mathf.Max(4f, 7f * s);
                var bar = new Rect((Screen.width - bw) * 0.5f, rect.yMax + 4 * s, bw, bh);
                GUI.color = new Color(0, 0, 0, .6f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = new Color(.95f, .75f, .3f);
                // The bar fills left to right with the hold progress.
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * LocalLootProgress, bar.height), Texture2D.whiteTexture);
            }
            GUI.color = prev;
        }

        #endregion
    }
}
