/*
 * Runs a timed build on the server and shows it on every client. ServerBegin must come first:
 * until it sets a positive build time, Update does nothing. Each server frame adds to an exact
 * progress value and heals the unit in whole points. The shared progress value is written at most
 * every quarter second, and its change handler moves the model and the scaffold on clients and the
 * server alike.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN {
    /// <summary>A building in progress: the server advances the site over
    /// its build time, healing the unit as it goes and pushing progress to
    /// clients a few times a second. The look: a model rising out of the
    /// ground with a scaffold around it until it is finished.</summary>
    [RequireComponent(typeof(Unit))]
    public class Construction : NetworkBehaviour {
        /// <summary>
        /// Build times in seconds; any type not listed here takes 30.
        /// </summary>
        public static float SecondsFor(BuildingType t) {
            switch (t) {
                case BuildingType.Outpost: return 2.5f;
                case BuildingType.Palisade: return 6f;
                case BuildingType.BarbedWire: return 4f;
                case BuildingType.SheriffOffice: return 18f;
                case BuildingType.WoodTower: return 28f;
                case BuildingType.StoneTower: return 18f;
                case BuildingType.Saloon: return 20f;
                case BuildingType.House: return 25f;
                default: return 30f;
            }
        }

        public const float StartHealth = 0.2f;
        [Tooltip("The building's look (rises out of the ground while it is built).")]
        public Transform Model;
        [Tooltip("Scaffolding shown while building.")]
        public GameObject Scaffold;
        public float Height = 5f;

        /// <summary>
        /// Starts at 1, so a site that never gets ServerBegin counts as finished and shows its full
        /// model.
        /// </summary>
        public readonly SyncVar<float> _progress = new SyncVar<float>(1f);
        public bool Finished => _progress.Value >= 1f;
        public float Progress => _progress.Value;

        float _seconds;
        float _nextPush;
        float _done;          // server-exact progress
        float _healCarry;     // partial heal points, so small sites still mend
        Unit _unit;
        Vector3 _modelRest;
        bool _restKnown;

        public override void Awake() {
            base.Awake();
            _unit = GetComponent<Unit>();
            _progress.OnChange += (a, b, asServer) => ApplyLook();
        }
        public override void OnStartClient() {
            base.OnStartClient();
            ApplyLook();
        }

        public void ServerBegin(float seconds) {
            // Kept at one second or more, which also keeps the per-frame fraction in Update
            // finite.
            _seconds = Mathf.Max(1f, seconds);
            _done = 0f;
            _progress.Value = 0f;
            _unit.ServerSetHealthFraction(StartHealth);
            ApplyLook();
        }

        void Update() {
            if (!IsServerInitialized || Finished || !_unit.Alive || _seconds <= 0f) {
                return;
            }
            // Share of the whole build done this frame; at 20 s and a 0.02 s frame that is 0.001.
            float f = Time.deltaTime / _seconds;
            _done = Mathf.Min(1f, _done + f);
            // Over a full build the unit regains 80% of MaxHealth, which on top of StartHealth
            // brings it to full. With MaxHealth 100 and the numbers above, 0.08 points build up
            // per frame and one whole point is healed about every 13 frames.
            _healCarry += _unit.MaxHealth * 0.8f * f;
            int whole = Mathf.FloorToInt(_healCarry);
            if (whole > 0) {
                _healCarry -= whole;
                _unit.ServerHeal(whole);
            }
            // Completion bypasses the throttle, so the final value of 1 is always sent and
            // Finished turns true.
            if (_done >= 1f || Time.time >= _nextPush) {
                _nextPush = Time.time + 0.25f;
                _progress.Value = _done;
            }
        }

        void ApplyLook() {
            if (Model != null) {
                // The first call records the model's resting position, and every later offset is
                // measured from it.
                if (!_restKnown) {
                    _restKnown = true;
                    _modelRest = Model.localPosition;
                }
                float p = Mathf.Clamp01(_progress.Value);
                // Unfinished sites sink by up to 85% of Height. With Height 5 and progress 0 the
                // model sits 4.25 m down, and at progress 0.5 the smoothstep gives 0.5, so it sits
                // 2.125 m down.
                Model.localPosition = _modelRest + Vector3.down * Height * 0.85f * (1f - Mathf.SmoothStep(0f, 1f, p));
            }
            if (Scaffold != null) {
                Scaffold.SetActive(!Finished);
            }
        }
    }
}
