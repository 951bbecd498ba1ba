/*
 * Runs a server-driven Calm, Warning and Storm cycle and, on every peer, eases the scene's fog,
 * the sun and a global shader value toward the current phase. The server advances the phase in
 * ServerTick from Update. Each change of the synced phase triggers RpcPhase, so clients show an
 * announcement. The static Now and RangeMul read the single registered instance, so without one
 * other code sees Calm and a multiplier of 1. Blend captures the clear fog once, and Restore puts
 * the fog and the sun back when the object is destroyed.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Dust storms. The first storm comes after eight minutes, then one every six to nine
    /// minutes. Each storm is announced, follows after a 15 s warning and lasts 75 seconds.
    /// While it lasts, ranges are cut to <see cref="StormRangeMul"/>, the fog turns
    /// sand-yellow and closes in, and the sun dims. The cycle pauses while drafting and
    /// once the match has a winner.
    ///
    /// The storm phase is server state (SyncVar). Clients only show the haze and the
    /// announcements.
    /// </summary>
    public class ValleyWeather : NetworkBehaviour
    {
        public enum Phase : byte { Calm, Warning, Storm }
        /// <summary>
        /// Holds a Phase as a byte; only the server writes it, and Now and RpcPhase cast it back.
        /// </summary>
        public readonly SyncVar<byte> _phase = new SyncVar<byte>((byte)Phase.Calm);

        public const float FirstStormAfter = 480f;
        public const float StormEveryMin = 360f;
        public const float StormEveryMax = 540f;
        public const float WarningSeconds = 15f;
        public const float StormSeconds = 75f;
        public const float StormRangeMul = 0.75f;

        private float _nextAt;
        private float _phaseUntil;
        private float _blend;                              // visual 0..1 (eased)
        private Color _clearFog;
        /// <summary>
        /// _sunIntensity stays -1 until Blend first reads the sun, and Restore checks the sign to
        /// know whether there is an intensity to put back.
        /// </summary>
        private float _clearEnd, _clearStart, _sunIntensity = -1f;
        /// <summary>
        /// Set once the clear fog is stored, so later frames lerp from the original look and not
        /// from an already tinted one.
        /// </summary>
        private bool _captured;

        private static readonly int StormId = Shader.PropertyToID("_KKStorm");
        private static readonly int StormColorId = Shader.PropertyToID("_KKStormColor");

        private static ValleyWeather _instance;

        [Tooltip("Fire look for a burning grove (spawned on every client at the grove's trees).")]
        public GameObject GroveFirePrefab;

        internal static void ResetStatics() { _instance = null; }

        /// <summary>Current phase (Calm when the weather system is absent).</summary>
        public static Phase Now => _instance != null ? (Phase)_instance._phase.Value : Phase.Calm;

        /// <summary>Distance multiplier for resource reach and gun range.</summary>
        public static float RangeMul => Now == Phase.Storm ? StormRangeMul : 1f;

        public override void Awake()
        {
            base.Awake();
            // The last instance to wake becomes the one that Now, RangeMul and the static server
            // calls use.
            _instance = this;
        }

        private void OnDestroy()
        {
            // Clears the static only if it still points here, so a newer instance stays
            // registered.
            if (_instance == this) _instance = null;
            Restore();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Timing starts with the server: the first warning comes 480 s later, and the storm
            // follows 15 s after it.
            _nextAt = Time.time + FirstStormAfter;
            // The callback acts only on the server's own write, so the server broadcasts each
            // phase change as an announcement.
            _phase.OnChange += (prev, next, server) => { if (server) RpcPhase(next); };
        }

        /// <summary>Sets the grove tile with the given index burning for `seconds` on the
        /// server, and makes every client show the fire look.</summary>
        public static void ServerBurnGrove(int forestIndex, float seconds)
        {
            GameMap map = GameMap.Instance;
            if (_instance == null || map == null || forestIndex < 0 || forestIndex >= map.Forests.Length) return;
            ResourceNode.SetBurning(map.Forests[forestIndex], seconds);
            _instance.RpcGroveFire(forestIndex, seconds);
        }

        [ObserversRpc]
        private void RpcGroveFire(int forestIndex, float seconds)
        {
            GameMap map = GameMap.Instance;
            if (map == null || forestIndex < 0 || forestIndex >= map.Forests.Length) return;
            Transform tile = map.Forests[forestIndex];
            // On a host, ServerBurnGrove has already set the tile burning, so only pure clients do
            // it here.
            if (!IsServerInitialized) ResourceNode.SetBurning(tile, seconds);   // host already did it
            // Fire effects are skipped without a prefab or in batch mode, where nothing is drawn;
            // the burning state above still applies.
            if (GroveFirePrefab == null || Application.isBatchMode) return;
            int lit = 0;
            foreach (ResourceNode node in ResourceNode.All)
            {
                if (node == null || node.Site != tile || !node.HasLeft) continue;
                GameObject fire = Instantiate(GroveFirePrefab, node.transform.position, Quaternion.identity);
                fire.SetActive(true);
                Destroy(fire, seconds);
                if (++lit >= 8) break;                     // a few trees read as a blaze
            }
            Sfx.PlayAt(Sfx.Boom, tile.position, 0.4f);
        }

        /// <summary>Starts a storm immediately (server only).</summary>
        public static void ServerStormNow()
        {
            if (_instance == null || !_instance.IsServerInitialized) return;
            // Setting the SyncVar raises the server-side change callback, so clients get the storm
            // announcement; _nextAt is set again when this storm ends.
            _instance._phase.Value = (byte)Phase.Storm;
            _instance._phaseUntil = Time.time + StormSeconds;
        }

        private void Update()
        {
            // The server advances the phase first; then every peer, including the host, blends the
            // visuals toward the current phase.
            if (IsServerInitialized) ServerTick();
            Blend();
        }

        private void ServerTick()
        {
            MatchState m = MatchState.Instance;
            // Time.time keeps running during a pause, so a deadline that passes during the draft
            // fires on the first unpaused tick.
            if (m == null || m.Winner != Team.None || m.DraftSeconds > 0) return;   // paused
            switch (Now)
            {
                case Phase.Calm:
                    if (Time.time >= _nextAt)
                    {
                        _phase.Value = (byte)Phase.Warning;
                        _phaseUntil = Time.time + WarningSeconds;
                    }
                    break;
                case Phase.Warning:
                    if (Time.time >= _phaseUntil)
                    {
                        _phase.Value = (byte)Phase.Storm;
                        _phaseUntil = Time.time + StormSeconds;
                    }
                    break;
                case Phase.Storm:
                    if (Time.time >= _phaseUntil)
                    {
                        _phase.Value = (byte)Phase.Calm;
                        // The next calm lasts a random 360 to 540 s; a roll of 400 puts the next
                        // warning 400 s after the dust settles.
                        _nextAt = Time.time + UnityEngine.Random.Range(StormEveryMin, StormEveryMax);
                    }
                    break;
            }
        }

        [ObserversRpc]
        private void RpcPhase(byte phase)
        {
            if (phase == (byte)Phase.Warning) GameHud.Announce(Loc.T("A dust storm is coming from the plains!"));
            else if (phase == (byte)Phase.Storm) GameHud.Announce(Loc.T("Dust storm! Sight and gun range are cut – a time for raids"));
            else if (phase == (byte)Phase.Calm) GameHud.Announce(Loc.T("The dust settles"));
        }

        private void Blend()
        {
            if (!_captured)
            {
                _captured = true;
                _clearFog = RenderSettings.fogColor;
                _clearStart = RenderSettings.fogStartDistance;
                _clearEnd = RenderSettings.fogEndDistance;
            }
            // A warning already shows a quarter of the haze, and a storm shows all of it.
            float target = Now == Phase.Storm ? 1f : Now == Phase.Warning ? 0.25f : 0f;
            float before = _blend;
            // The blend moves by at most 1/6 per second, so going from clear to full storm takes 6
            // s, and from calm to the warning level 1.5 s.
            _blend = Mathf.MoveTowards(_blend, target, Time.deltaTime / 6f);
            // When the blend is fully clear and has not moved, the frame writes no render settings
            // and leaves the captured clear values in place.
            if (Mathf.Approximately(before, _blend) && _blend == 0f) return;
            // SmoothStep eases both ends: a _blend of 0.25 gives b = 0.15625, and 0.5 gives 0.5.
            float b = Mathf.SmoothStep(0f, 1f, _blend);
            Color col = new Color(0.72f, 0.56f, 0.38f);
            Shader.SetGlobalFloat(StormId, b);
            Light sun = RenderSettings.sun;
            if (sun != null)
            {
                if (_sunIntensity < 0f) _sunIntensity = sun.intensity;
                // At full storm the sun drops to 55% of the intensity read on the first blended
                // frame.
                sun.intensity = Mathf.Lerp(_sunIntensity, _sunIntensity * 0.55f, b);
            }
            Shader.SetGlobalColor(StormColorId, col);
            RenderSettings.fogColor = Color.Lerp(_clearFog, col, b);
            // In a full storm the fog starts 4 m out and ends at 170 m.
            RenderSettings.fogStartDistance = Mathf.Lerp(_clearStart, 4f, b);
            RenderSettings.fogEndDistance = Mathf.Lerp(_clearEnd, 170f, b);
        }

        private void Restore()
        {
            Shader.SetGlobalFloat(StormId, 0f);
            if (_sunIntensity >= 0f && RenderSettings.sun != null) RenderSettings.sun.intensity = _sunIntensity;
            if (!_captured) return;
            RenderSettings.fogColor = _clearFog;
            RenderSettings.fogStartDistance = _clearStart;
            RenderSettings.fogEndDistance = _clearEnd;
        }
    }
}
