using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Procedural walk/trot cycle for a quadruped animal: swings the upper legs and shins
    /// in diagonal pairs, bounces and rolls the body with the stride, lowers the neck to
    /// graze, raises the head when alert and sways the tail.
    /// </summary>
    public class AnimalRig : MonoBehaviour
    {
        /// <summary>Body bone: bounces and rolls with the gait.</summary>
        public Transform Body;
        /// <summary>Neck bone: bends down when grazing, nods while trotting.</summary>
        public Transform Neck;
        /// <summary>Head bone: chews while grazing, lifts when alert.</summary>
        public Transform Head;
        /// <summary>Tail bone: sways, lifts while running, flicks now and then.</summary>
        public Transform Tail;
        /// <summary>Upper legs: front left, front right, back left, back right.</summary>
        [Tooltip("Upper legs: front left, front right, back left, back right.")]
        public Transform[] Legs = new Transform[4];
        /// <summary>Shins, same order.</summary>
        public Transform[] Shins = new Transform[4];
        /// <summary>Hip height in model units.</summary>
        [Tooltip("Hip height in model units.")]
        public float LegLength = 1f;
        /// <summary>Distance covered by one full gait cycle (model units).</summary>
        [Tooltip("Distance covered by one full gait cycle (model units).")]
        public float Stride = 2f;
        /// <summary>How far the neck bends down when grazing (degrees).</summary>
        [Tooltip("How far the neck bends down when grazing (degrees).")]
        public float GrazeNeck = 50f;

        /// <summary>Horizontal speed at which the gait becomes a full run.</summary>
        [System.NonSerialized] public float RunSpeed = 4f;

        /// <summary>Diagonal-pair gait: front-left and back-right swing together.</summary>
        static readonly float[] PhaseOffset = { 0f, 0.5f, 0.5f, 0f };

        /// <summary>Body origin, held so the vertical bounce can be added on top each frame.</summary>
        Vector3 _bodyRest;
        float _phase;
        float _graze, _alert, _seed, _flick;

        /// <summary>Horizontal speed over the ground, in world units per second.</summary>
        [System.NonSerialized] public float Speed;
        /// <summary>Head down and steady, eating.</summary>
        [System.NonSerialized] public bool Grazing;
        /// <summary>Something is wrong - stamping, spooking: head up, neck stiff.</summary>
        [System.NonSerialized] public bool Alert;

        void Awake()
        {
            // The rest pose is only captured here, so Body must be assigned before Awake.
            if (Body != null) _bodyRest = Body.localPosition;
            _seed = Random.value * 100f;        // desynchronize the animals
            _phase = Random.value;
        }

        /// <summary>
        /// This runs after Update, so it uses this frame's Speed and flags and overrides any
        /// animation on these bones.
        /// </summary>
        void LateUpdate()
        {
            if (Body == null) return;
            float dt = Time.deltaTime;
            float seed = Time.time + _seed;

            // Full trot is reached at a fifth of RunSpeed: with RunSpeed 4, Speed 0.8 gives trot
            // 1. The 0.1 floor avoids dividing by zero.
            float trot = Mathf.Clamp01(Speed / Mathf.Max(0.1f, RunSpeed * 0.2f));
            // Run ramps from 40% to 100% of RunSpeed: with RunSpeed 4, from Speed 1.6 up to 4.
            float run = Mathf.Clamp01((Speed - RunSpeed * 0.4f) / Mathf.Max(0.1f, RunSpeed * 0.6f));

            // Stepping the phase by Speed / (cycle distance) keeps the stride in step
            // with the ground speed.
            float scaleY = Mathf.Max(0.05f, transform.lossyScale.y);
            // Speed is in world units, so the model-unit stride is scaled to match: Stride 2 at
            // scale 1.5 gives cycle 3, and Speed 3 then gives one cycle per second.
            float cycle = Mathf.Max(0.05f, Stride * scaleY);
            // Repeat keeps the phase in [0, 1), even if Speed is negative.
            _phase = Mathf.Repeat(_phase + (Speed / cycle) * dt, 1f);

            // Leg lift: a short swing while trotting, a wider one once the run is on.
            float lift = Mathf.Lerp(18f, 34f, run) * trot;

            for (int i = 0; i < 4; i++)
            {
                // Legs and Shins need at least four entries each. Null entries are skipped.
                if (Legs[i] == null) continue;
                float ph = (_phase + PhaseOffset[i]) * Mathf.PI * 2f;
                Legs[i].localRotation = Quaternion.Euler(-Mathf.Sin(ph) * lift, 0f, 0f);
                if (Shins[i] != null)
                    Shins[i].localRotation = Quaternion.Euler(Mathf.Max(0f, Mathf.Cos(ph)) * lift * 1.4f, 0f, 0f);
            }

            // Body: a bounce twice per stride, a roll with the contact sequence.
            float bodyPh = _phase * Mathf.PI * 2f;                    // full cycle
            float bounce = Mathf.Abs(Mathf.Sin(bodyPh)) * LegLength * Mathf.Lerp(0.025f, 0.06f, run) * trot;
            // The body also sinks 2% of LegLength while trotting.
            Body.localPosition = _bodyRest + new Vector3(0f, bounce - LegLength * 0.02f * trot, 0f);
            Body.localRotation = Quaternion.Euler(
                Mathf.Sin(bodyPh * 2f) * 1.5f * trot + run * 3f,
                0f,
                Mathf.Sin(bodyPh) * 1.2f * trot);

            // Head: held steady when standing, low and eating when grazing, up and tense alert.
            _graze = Mathf.MoveTowards(_graze, Grazing && Speed < 0.15f && !Alert ? 1f : 0f, dt * 0.7f);
            // Alert blends in within 0.4 s. Grazing needs about 1.4 s.
            _alert = Mathf.MoveTowards(_alert, Alert ? 1f : 0f, dt * 2.5f);
            float g = _graze * _graze * (3f - 2f * _graze);          // ease, so it settles rather than snaps

            if (Neck != null)
            {
                float wander = (Mathf.PerlinNoise(seed * 0.17f, 1.3f) - 0.5f) * 40f * (1f - trot) * (1f - g);
                float trotNod = Mathf.Sin(bodyPh * 2f) * 4f * trot;
                Neck.localRotation = Quaternion.Euler(GrazeNeck * g + trotNod - _alert * 12f - run * 6f, wander, 0f);
            }
            if (Head != null)
            {
                float chew = g * Mathf.Sin(seed * 7f) * 3f;
                Head.localRotation = Quaternion.Euler(-GrazeNeck * 0.3f * g + chew + _alert * 6f, 0f, 0f);
            }

            // Tail: a leisurely sway, lifted while running, with the odd flick.
            if (Tail != null)
            {
                _flick -= dt;
                // _flick counts down past zero; the threshold is redrawn every frame, so a new 0.6
                // s flick starts between 3 and 9 s after the last one ended.
                if (_flick < -Random.Range(3f, 9f)) _flick = 0.6f;
                float twitch = _flick > 0f ? Mathf.Sin(_flick * 30f) * 25f : 0f;
                float sway = Mathf.Sin(seed * 1.4f) * 9f + twitch;
                Tail.localRotation = Quaternion.Euler(run * 20f + trot * 5f, sway, 0f);
            }
        }

    }
}
