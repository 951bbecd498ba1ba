using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>The train, seen from the square: coming in, standing at the station, and rolling off at the end.
    ///
    /// Everything here is derived from MatchState.TrainIn alone, which keeps host, dedicated and clients
    /// in step without sending a single frame of position.</summary>
    public class TrainView : MonoBehaviour
    {
        /// <summary>World X of the locomotive when it stands at the station.</summary>
        [Tooltip("World X of the locomotive when it stands at the station.")]
        public float StopX = 22f;
        public ParticleSystem Smoke;
        public ParticleSystem Brakes;

        /// <summary>
        /// −1 means no countdown has been taken yet; it is also set when MatchState is gone.
        /// </summary>
        private float _arrivesIn = -1f;
        private Vector3 _rest;
        private bool _shown = true;
        private bool _whistled;
        private bool _whistledOut;

        // The whistle must be heard across the map, not faded out 25 m away.
        public const float TrainHearMetres = 150f;

        private void Awake()
        {
            _rest = transform.position;
            SetShown(false);
        }

        private void SetShown(bool shown)
        {
            if (_shown == shown) return;
            _shown = shown;
            // Hide the whole hierarchy, effects included.
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.SetActive(shown);
        }

        private void Update()
        {
            var ms = MatchState.Instance;
            if (ms == null) { SetShown(false); _arrivesIn = -1f; return; }

            // Derive our own countdown so it is smooth both for the server (live clock) and a client
            // (number arriving in steps).
            float eta = ms.TrainIn;
            // Resyncs on the first frame or when off by more than 1.5 s; otherwise it counts down
            // locally. The 0.01 floor keeps the local clock from reaching zero before the synced
            // value does.
            if (_arrivesIn < 0f || Mathf.Abs(_arrivesIn - eta) > 1.5f) _arrivesIn = eta;
            else if (eta > 0f) _arrivesIn = Mathf.Max(0.01f, _arrivesIn - Time.deltaTime);

            var ph = TrainRoute.Phase.Away;
            float off = TrainRoute.Offset(_arrivesIn, out ph);
            // Stay hidden while ArmoredTrainView is present - both would use the same track.
            bool show = ph != TrainRoute.Phase.Away && ms.Winner == Team.None && !ArmoredTrainView.Present;
            SetShown(show);
            // The whistle flags reset while hidden, so the next train whistles again.
            if (!show) { _whistled = _whistledOut = false; return; }

            // Only X follows the route; height and depth stay where the scene put the train.
            transform.position = new Vector3(StopX + off, _rest.y, _rest.z);

            // Steam belongs to the moving engine; the sitting one is doing nothing but resting.
            bool moving = ph == TrainRoute.Phase.Approaching || ph == TrainRoute.Phase.Departing;
            if (Smoke != null) { var em = Smoke.emission; em.rateOverTimeMultiplier = moving ? 14f : 3f; }

            // Brakes squeal only while actually stopping at the platform.
            if (Brakes != null)
            {
                bool braking = TrainRoute.Braking(_arrivesIn) && ph == TrainRoute.Phase.Approaching;
                if (braking && !Brakes.isPlaying) Brakes.Play();
                else if (!braking && Brakes.isPlaying) Brakes.Stop();
            }

            // Once, as it comes round the bend, and once more as it goes - the two moments worth hearing.
            if (ph == TrainRoute.Phase.Approaching && _arrivesIn < 12f && !_whistled)
            {
                _whistled = true;
                Sfx.PlayLocal(Sfx.Whistle, transform.position + Vector3.up * 5f, 1f, TrainHearMetres);
            }
            if (ph == TrainRoute.Phase.Departing && !_whistledOut)
            {
                _whistledOut = true;
                Sfx.PlayLocal(Sfx.Whistle, transform.position + Vector3.up * 5f, 0.8f, TrainHearMetres);
            }
        }
    }
}
