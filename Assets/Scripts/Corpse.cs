/*
 * Leaves a lifeless copy of a character where it fell and animates it locally. SpawnFrom clones
 * the visible model, strips colliders and scripts, freezes its animators, and precomputes kneel
 * and lie poses from the model's rest pose. Update then runs one timeline: a buckle into the kneel
 * until 0.45 s, then a fall about a horizontal axis until 1.05 s, then a small bounce until 1.25
 * s. The body then lies still until 120 s and finally sinks for 4 s before it is destroyed. A
 * shared static list holds the live corpses, and the oldest is dropped beyond MaxCorpses.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace DRAVOLIN {
    /// <summary>A felled combatant stays on the field for two minutes,
    /// then sinks away. The CLONE is a local-only prop of the model at the
    /// moment of the kill: colliders and scripts removed, animator off.
    /// Its bones buckle into a kneel, then the body topples away from the
    /// shot into a lying pose.</summary>
    public class Corpse : MonoBehaviour {
        public const float LieSeconds = 120f;
        public const float BuckleSeconds = 0.45f;
        public const float FallSeconds = 0.6f;
        public const float SinkSeconds = 4f;
        /// <summary>
        /// Cap on live corpses; SpawnFrom destroys the oldest beyond it.
        /// </summary>
        public const int MaxCorpses = 40;
        const float KneelDrop = 0.42f;

        Vector3 _pivot;
        Vector3 _axis;
        Vector3 _forward;
        Vector3 _right;
        float _side;
        bool _fallSet;
        Quaternion _startRot;
        Vector3 _startPos;
        float _t;
        Transform[] _bones;
        Quaternion[] _fromPose;
        Quaternion[] _kneelPose;
        Quaternion[] _liePose;
        Transform _hips;
        Vector3 _hipsFrom;
        Vector3 _hipsKneel;

        internal static void ResetStatics() {
            // Only forgets the tracked corpses and destroys nothing.
            Alive.Clear();
        }

        static readonly List<Corpse> Alive = new List<Corpse>();

        public static void ClearAll() {
            // Goes backwards because Destroy is deferred; the list is cleared at the end, so the
            // later OnDestroy removals find nothing.
            for (int i = Alive.Count - 1; i >= 0; i--) {
                if (Alive[i] != null) {
                    Destroy(Alive[i].gameObject);
                }
            }
            Alive.Clear();
        }

        /// <summary>Picks the axis the body topples around, from the most
        /// recent shot near it and the body's own facing.</summary>
        void SetFall() {
            // Set first, so the fall direction is picked once, on the first frame after the
            // buckle.
            _fallSet = true;
            float bx, bz;
            DRAVOLIN.Core.BodyFallRules.Direction(ImpactFx.RecentShotAt(_pivot, out Vector3 fromPos), fromPos.x, fromPos.z,
                _forward.x, _forward.z, _right.x, _right.z, _side, out bx, out bz);
            // The fall direction comes back as a flat x/z vector, and crossing it with up gives
            // the horizontal axis the tilt in Update turns around.
            _axis = Vector3.Cross(Vector3.up, new Vector3(bx, 0f, bz)).normalized;
        }

        public static void SpawnFrom(CharacterModel model, int seed) {
            GameObject source = model != null ? model.ModelRoot : null;
            if (source == null || !source.activeInHierarchy) {
                return;
            }
            // A model whose skinned meshes are not being drawn is not cloned.
            foreach (SkinnedMeshRenderer smr in source.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                if (smr.forceRenderingOff) {
                    return;
                }
            }
            // The clone starts at the source's world pose and has no parent.
            GameObject copy = Instantiate(source, source.transform.position, source.transform.rotation);
            copy.name = "Corpse (" + model.name + ")";
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) {
                Destroy(c);
            }
            // The scripts are collected before Corpse is added below, so the new Corpse component
            // is not destroyed with them.
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) {
                Destroy(mb);
            }
            foreach (Animator anim in copy.GetComponentsInChildren<Animator>(true)) {
                anim.enabled = false;
            }
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) {
                r.enabled = true;
                r.forceRenderingOff = false;
                r.shadowCastingMode = ShadowCastingMode.On;
                if (r is SkinnedMeshRenderer smr) {
                    // the bones are moved by hand, so the bounds must follow
                    smr.updateWhenOffscreen = true;
                }
            }
            var corpse = copy.AddComponent<Corpse>();
            Transform t = model.transform;
            // The same seed always gives the same side value and pose jitter.
            var rnd = new System.Random(seed);
            // A value in [-1, 1) that takes part in choosing the fall direction.
            corpse._side = (float)(rnd.NextDouble() * 2d - 1d);
            corpse._forward = t.forward;
            corpse._right = t.right;
            corpse._pivot = t.position;
            corpse._startRot = copy.transform.rotation;
            corpse._startPos = copy.transform.position;
            corpse.PreparePoses(model, source.transform, copy.transform, t.right, rnd);
            Alive.Add(corpse);
            // The list is in spawn order, so index 0 is always the oldest corpse.
            while (Alive.Count > MaxCorpses) {
                Corpse oldest = Alive[0];
                Alive.RemoveAt(0);
                if (oldest != null) {
                    Destroy(oldest.gameObject);
                }
            }
        }

        /// <summary>Finds the copy's bones matching the model's posed bones
        /// and builds the kneel and lie poses from the rest pose.</summary>
        void PreparePoses(CharacterModel model, Transform srcRoot, Transform copyRoot, Vector3 right, System.Random rnd) {
            Transform[] posed = model.PosedBones;
            Quaternion[] rest = model.RestPose;
            // Each pose table has nine angles. With fewer posed bones no poses are built, and
            // _bones stays null; Blend then does nothing, and the corpse only tilts and sinks.
            if (posed == null || rest == null || posed.Length < 9) {
                return;
            }
            int count = posed.Length;
            _bones = new Transform[count];
            for (int i = 0; i < count; i++) {
                if (posed[i] != null) {
                    // The clone mirrors the source's hierarchy, so a bone's relative path from the
                    // source root also finds its match in the copy.
                    _bones[i] = copyRoot.Find(PathFrom(srcRoot, posed[i]));
                }
            }
            if (model.HipsBone != null) {
                _hips = copyRoot.Find(PathFrom(srcRoot, model.HipsBone));
            }
            // Captured before Build, because Build overwrites the bone rotations. The Apply below
            // puts the copy back into this pose, since Build leaves it in the lie pose.
            _fromPose = Capture();
            // Jitter lies in [-5, 5) degrees and is added with opposite signs to the first two
            // bones of each pose.
            float jitter = (float)rnd.NextDouble() * 10f - 5f;
            _kneelPose = Build(rest, right, new float[] { -12f + jitter, -6f - jitter, 96f, 92f, -8f, -14f, -6f, -10f, 22f });
            _liePose = Build(rest, right, new float[] { 4f, -6f, 14f, 22f, -150f + jitter, -120f - jitter, -10f, -24f, 4f });
            Apply(_fromPose);
            if (_hips != null && _hips.parent != null) {
                _hipsFrom = _hips.localPosition;
                // The kneel target is 0.42 m below the hips' current world position, turned into
                // the parent's local space so it can be lerped against localPosition.
                _hipsKneel = _hips.parent.InverseTransformPoint(_hips.position + Vector3.down * KneelDrop);
            }
        }

        Quaternion[] Capture() {
            var pose = new Quaternion[_bones.Length];
            for (int i = 0; i < _bones.Length; i++) {
                if (_bones[i] != null) {
                    pose[i] = _bones[i].localRotation;
                }
            }
            return pose;
        }

        void Apply(Quaternion[] pose) {
            for (int i = 0; i < _bones.Length; i++) {
                if (_bones[i] != null) {
                    _bones[i].localRotation = pose[i];
                }
            }
        }

        /// <summary>Rest pose, then each bone turned about the body's right
        /// axis by its angle; returns the resulting local rotations.</summary>
        Quaternion[] Build(Quaternion[] rest, Vector3 right, float[] degrees) {
            // Each pose starts from rest, so the two poses do not add onto each other.
            for (int i = 0; i < _bones.Length; i++) {
                if (_bones[i] != null) {
                    _bones[i].localRotation = rest[i];
                }
            }
            for (int i = 0; i < _bones.Length && i < degrees.Length; i++) {
                if (_bones[i] != null) {
                    // Turned in world space about the body's right vector; bones beyond the angle
                    // table keep their rest rotation.
                    _bones[i].rotation = Quaternion.AngleAxis(degrees[i], right) * _bones[i].rotation;
                }
            }
            return Capture();
        }

        static string PathFrom(Transform root, Transform bone) {
            var parts = new List<string>();
            // Walks up to the root and reverses the names into a path such as "Hips/Spine".
            for (Transform t = bone; t != null && t != root; t = t.parent) {
                parts.Add(t.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        void Blend(Quaternion[] from, Quaternion[] to, float k) {
            if (_bones == null || from == null || to == null) {
                return;
            }
            for (int i = 0; i < _bones.Length; i++) {
                if (_bones[i] != null) {
                    _bones[i].localRotation = Quaternion.Slerp(from[i], to[i], k);
                }
            }
        }

        void OnDestroy() {
            Alive.Remove(this);
        }

        void Update() {
            _t += Time.deltaTime;
            const float settleEnd = 1.25f;
            // Until settleEnd the body is animated; after it, only the lie timer and the sink
            // remain.
            if (_t <= settleEnd) {
                if (_t <= BuckleSeconds) {
                    float k = Mathf.SmoothStep(0f, 1f, _t / BuckleSeconds);
                    Blend(_fromPose, _kneelPose, k);
                    if (_hips != null) {
                        // k squared starts the hips' drop slowly and speeds it up towards the
                        // kneel.
                        _hips.localPosition = Vector3.Lerp(_hipsFrom, _hipsKneel, k * k);
                    }
                    return;
                }
                if (!_fallSet) {
                    SetFall();
                }
                float fall = Mathf.Clamp01((_t - BuckleSeconds) / FallSeconds);
                // Quadratic fall: at 0.75 s fall is 0.5, giving 21°, and at 1.05 s it reaches the
                // full 84°.
                float angle = 84f * fall * fall;
                if (_t > 1.05f) {
                    // a small bounce after hitting the ground
                    angle = 84f - Mathf.Sin((_t - BuckleSeconds - FallSeconds) / 0.2f * Mathf.PI) * 3f;
                }
                Blend(_kneelPose, _liePose, Mathf.SmoothStep(0f, 1f, fall));
                if (_hips != null) {
                    _hips.localPosition = _hipsKneel;
                }
                Quaternion tilt = Quaternion.AngleAxis(angle, _axis);
                // Position and rotation come from the stored start pose each frame, so the tilt
                // never builds up; the body swings around the model's position at the moment of
                // the kill.
                transform.SetPositionAndRotation(_pivot + tilt * (_startPos - _pivot), tilt * _startRot);
                return;
            }
            if (_t > LieSeconds) {
                float sink = (_t - LieSeconds) / SinkSeconds;
                // Sinks 0.125 m per second, 0.5 m over the 4 s, then the object is destroyed.
                transform.position += Vector3.down * 0.125f * Time.deltaTime;
                if (sink >= 1f) {
                    Destroy(gameObject);
                }
            }
        }
    }
}
