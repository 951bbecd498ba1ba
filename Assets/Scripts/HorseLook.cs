using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// What a mounted rider looks like: a horse under him, its gait driven by the rider's own
    /// planar speed, the rider's model raised into the saddle and his legs bent to straddle the
    /// horse's barrel. Also throws a rope line from a rider to a target (Rope).
    /// </summary>
    public sealed class HorseLook : MonoBehaviour
    {
        private static readonly int SpeedId = Animator.StringToHash("Speed");

        private PlayerAvatar _rider;
        private GameObject _horse;
        private Animator _anim;
        private CharacterModel _model;
        private Transform _modelRoot;
        private Vector3 _modelRest;
        private Vector3 _lastPos;
        private float _speed;
        private bool _shown;

        // The straddle: directions, in the rider's own frame, along which the thigh and shin are
        // aimed so the feet fall at the flanks of the horse's barrel (right leg; the left mirrors x).
        private static readonly Vector3 ThighDir = new Vector3(0.27f, -0.24f, 0.26f);
        private static readonly Vector3 ShinDir = new Vector3(0.01f, -0.43f, -0.1f);
        private Transform _thighL, _thighR, _shinL, _shinR, _footL, _footR;
        private bool _legsLooked;

        public static HorseLook Attach(PlayerAvatar rider)
        {
            var gs = GameServer.Instance;   // never in batch mode
            // Returns null when there is no server instance or prefab, or in batch mode. Callers
            // must handle null.
            if (gs == null || gs.RideHorsePrefab == null || Application.isBatchMode) return null;
            var look = rider.gameObject.AddComponent<HorseLook>();
            look._rider = rider;
            var h = Object.Instantiate(gs.RideHorsePrefab, rider.transform);
            h.name = "RideHorse";
            h.transform.localPosition = Vector3.zero;
            h.transform.localRotation = Quaternion.identity;
            // The mount is only a look, never a herd animal.
            foreach (var a in h.GetComponentsInChildren<Animal>(true)) Object.DestroyImmediate(a);
            foreach (var r in h.GetComponentsInChildren<AnimalRig>(true)) Object.DestroyImmediate(r);
            // The rider is the body players shoot at — the horse is scenery.
            foreach (var c in h.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            look._horse = h;
            look._anim = h.GetComponentInChildren<Animator>();
            look._model = rider.GetComponent<CharacterModel>();
            look._modelRoot = look._model != null && look._model.ModelRoot != null ? look._model.ModelRoot.transform : null;
            if (look._modelRoot != null) look._modelRest = look._modelRoot.localPosition;
            look._lastPos = rider.transform.position;
            // Starts hidden, matching _shown = false; Show(true) reveals it.
            h.SetActive(false);
            return look;
        }

        // How far the rider's model is raised and moved forward into the saddle.
        private static Vector3 Saddle => new Vector3(0f, 1.12f, 0.28f);

        public void Show(bool on)
        {
            if (on == _shown) return;
            _shown = on;
            if (_horse != null) _horse.SetActive(on);
            if (_model != null) _model.SitTarget = on ? 1f : 0f;
            if (_modelRoot != null) _modelRoot.localPosition = _modelRest + (on ? Saddle : Vector3.zero);
        }

        private void LateUpdate()
        {
            if (!_shown || _rider == null) return;
            Vector3 pos = _rider.transform.position;
            // Speed comes from the position delta. The floor on deltaTime avoids dividing by zero
            // on a paused frame. Moving 0.1 in 0.02 s gives 5.
            Vector3 planar = (pos - _lastPos) / Mathf.Max(Time.deltaTime, 0.0001f);
            planar.y = 0f;
            _lastPos = pos;
            // Capped at 14 and eased frame-rate independently. At 60 fps each frame closes about
            // 12.5% of the gap.
            _speed = Mathf.Lerp(_speed, Mathf.Min(planar.magnitude, 14f), 1f - Mathf.Exp(-8f * Time.deltaTime));
            // The capped 14 reaches the Animator as 8.4.
            if (_anim != null) _anim.SetFloat(SpeedId, _speed * 0.6f);
            // Reapplied every frame, so the saddle offset holds for as long as the horse is shown,
            // not only at the moment of Show.
            if (_modelRoot != null) _modelRoot.localPosition = _modelRest + Saddle;
            // Runs in LateUpdate, after the Animator has posed the legs, so the straddle overrides
            // that frame's animation.
            Straddle();
        }

        private void Straddle()
        {
            if (!_legsLooked)
            {
                // Set even when the lookup fails, so a non-humanoid model or a missing bone is
                // never retried and the straddle stays off.
                _legsLooked = true;
                var a = _model != null ? _model.Animator : null;
                if (a != null && a.isHuman)
                {
                    _thighL = a.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                    _thighR = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                    _shinL = a.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                    _shinR = a.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                    _footL = a.GetBoneTransform(HumanBodyBones.LeftFoot);
                    _footR = a.GetBoneTransform(HumanBodyBones.RightFoot);
                }
            }
            if (_thighL == null || _thighR == null || _shinL == null || _shinR == null || _footL == null || _footR == null) return;
            var owner = _rider.transform;
            // Thighs go before shins: turning a thigh carries the shin along, and the shin must
            // then be aimed from its new place.
            Aim(_thighL, _shinL, owner.TransformDirection(new Vector3(-ThighDir.x, ThighDir.y, ThighDir.z)));
            Aim(_thighR, _shinR, owner.TransformDirection(ThighDir));
            Aim(_shinL, _footL, owner.TransformDirection(new Vector3(-ShinDir.x, ShinDir.y, ShinDir.z)));
            Aim(_shinR, _footR, owner.TransformDirection(ShinDir));
        }

        // One bone, one reach: swing it so its own child lies along worldDir.
        private static void Aim(Transform bone, Transform child, Vector3 worldDir)
        {
            Vector3 cur = child.position - bone.position;
            // A child sitting on the bone gives no direction to rotate from.
            if (cur.sqrMagnitude < 1e-6f) return;
            // Multiplying on the left applies the swing in world space, on top of the bone's
            // current rotation.
            bone.rotation = Quaternion.FromToRotation(cur, worldDir) * bone.rotation;
        }

        /// <summary>
        /// A rope line from the rider to a target for the given seconds. Visual only — the line
        /// follows both ends and is destroyed when either is gone or the time is up.
        /// </summary>
        public static void Rope(PlayerAvatar rider, Transform target, float seconds)
        {
            if (rider == null || target == null) return;
            var go = new GameObject("Lasso");
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 12;
            line.widthMultiplier = 0.045f;       // 1.8in — readable at the whole arena, not a hair
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startColor = line.endColor = new Color(0.62f, 0.48f, 0.28f);
            go.AddComponent<RopeFollow>().Init(rider.transform, target, line, seconds);
            Sfx.PlayAt(Sfx.Whistle, rider.transform.position + Vector3.up * 1.5f, 0.35f, 0.15f);
        }

        private sealed class RopeFollow : MonoBehaviour
        {
            private Transform _from, _to;
            private LineRenderer _line;
            private float _until, _born;

            public void Init(Transform from, Transform to, LineRenderer line, float seconds)
            {
                _from = from; _to = to; _line = line;
                _born = Time.time;
                _until = Time.time + seconds;
                Draw();
            }

            private void LateUpdate()
            {
                // Ends when either end is destroyed or the time runs out. Destroying the object
                // also removes its LineRenderer.
                if (_from == null || _to == null || Time.time > _until) { Destroy(gameObject); return; }
                Draw();
            }

            private void Draw()
            {
                Vector3 a = _from.position + Vector3.up * 1.6f + _from.right * 0.3f;
                Vector3 b = _to.position + Vector3.up * 1.1f;
                // The cast reaches out over its first 0.3 seconds.
                float taut = Mathf.Clamp01((Time.time - _born) / 0.30f);
                for (int i = 0; i < _line.positionCount; i++)
                {
                    // t runs only from 0 to taut, so the rope stops short of the target. At 0.15 s
                    // taut is 0.5, and the last point lies halfway along.
                    float t = i / (float)(_line.positionCount - 1) * taut;
                    Vector3 p = Vector3.Lerp(a, b, t);
                    // Peaks at 0.35 mid-span once taut. At half taut the drawn tip drops 0.175.
                    p += Vector3.down * Mathf.Sin(t * Mathf.PI) * 0.35f * taut;   // the sag
                    _line.SetPosition(i, p);
                }
            }
        }
    }
}
