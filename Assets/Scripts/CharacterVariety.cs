using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN {
    // =====================================================================
    //  Gives a character its body LOOK at run time.
    //
    //   1. the body renderer is pointed at a baked mesh from the library
    //      and its bones are remapped onto the existing rig;
    //   2. the palette material replaces the body's materials;
    //   3. borrowed accessories (hats and such) attach to the Head bone,
    //      each as ITS OWN mesh with the source bind stored;
    //   4. an optional bandana is worn on the head, tinted per team.
    // =====================================================================
    [DisallowMultipleComponent]
    public sealed class CharacterVariety : MonoBehaviour {
        [Tooltip("Who this figure is; decides which models, hats and extras it may get.")]
        public LookRole Role = LookRole.Pistolero;
        [Tooltip("The Synty body (found automatically when empty: first skinned mesh named Character_*).")]
        public SkinnedMeshRenderer Body;

        static readonly HashSet<string> Warned = new HashSet<string>();

        readonly List<Renderer> _added = new List<Renderer>();
        readonly List<GameObject> _roots = new List<GameObject>();
        Dictionary<string, Transform> _bonesByName;
        Transform _modelRoot;
        Vector3 _baseScale = Vector3.one;
        string _appliedKey;
        /// <summary>
        /// 255 is not a real team, so the first Apply never matches the cached look.
        /// </summary>
        Team _appliedTeam = (Team)255;

        public LookSpec Current { get; private set; }
        public bool HasLook { get; private set; }

        // ---- API ------------------------------------------------------

        /// <summary>The one seed everyone shares -> everyone sees the same
        /// look. Returns false when there is nothing to apply (no library,
        /// no baked body): the prefab's own model keeps standing.</summary>
        public bool Apply(Team team, int seed) {
            LookSpec spec = LookRules.Pick(Role, team, seed);
            return Apply(in spec, team);
        }

        public bool Apply(in LookSpec spec, Team team) {
            CharacterLibrary lib = CharacterLibrary.Instance;
            if (lib == null || !Init()) {
                return false;
            }
            // The team is part of this check because hat and bandana tints come from it.
            if (HasLook && _appliedKey == spec.Key && _appliedTeam == team) {
                return true;
            }
            // Everything added before is removed first. If the body swap then fails, the old
            // pieces are already gone and HasLook stays false.
            Clear();

            string meshName = LookRules.MeshName(spec.Model);
            CharacterLibrary.Rig rig = lib.RigFor(meshName);
            Mesh bodyMesh = lib.BodyFor(meshName, LookRules.HiddenMask(in spec));
            if (rig == null || bodyMesh == null || !SwapBody(rig, bodyMesh)) {
                Warn($"[DRAVOLIN] CharacterVariety: no baked body for {meshName} – keeping the prefab model");
                return false;
            }

            Material palette = lib.PaletteFor(spec.Palette);
            if (palette == null) {
                Warn($"[DRAVOLIN] CharacterVariety: palette {spec.Palette} missing in the library");
            } else {
                // Every slot gets the palette. The array is assigned back because editing the
                // returned array alone does not reach the renderer.
                Material[] mats = Body.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) {
                    mats[i] = palette;
                }
                Body.sharedMaterials = mats;

                CharacterModel cm = GetComponent<CharacterModel>();
                if (cm != null) {
                    // The other body renderers each take the palette as their single material.
                    foreach (Renderer r in cm.Body) {
                        if (r != null && r != Body) {
                            r.sharedMaterial = palette;
                        }
                    }
                }
            }

            Transform head = Bone("Head");
            if (head != null) {
                string[] pieces = LookRules.BorrowedPieces(in spec).ToArray();
                for (int i = 0; i < pieces.Length; i++) {
                    CharacterLibrary.Accessory acc = lib.AccessoryFor(pieces[i]);
                    if (acc == null || acc.mesh == null) {
                        Warn($"[DRAVOLIN] CharacterVariety: accessory '{pieces[i]}' not baked");
                        continue;
                    }
                    // With no palette, the pieces wear the body's first material.
                    Material m = palette != null ? palette : Body.sharedMaterial;
                    // Tinted hats use the bandana material in the hat colour. Every other piece
                    // wears the palette untinted.
                    if (acc.isHat && spec.HatTint && lib.bandanaMaterial != null) {
                        AddHeadPiece(head, acc, rig, lib.RigFor(acc.sourceMesh), lib.bandanaMaterial, HatColor(team));
                    } else {
                        AddHeadPiece(head, acc, rig, lib.RigFor(acc.sourceMesh), m, null);
                    }
                }
                if (spec.Bandana != BandanaLook.None && lib.bandana != null) {
                    AddBandana(head, rig, lib, spec.Bandana == BandanaLook.Team ? Unit.TeamColor(team) : lib.darkBandana);
                }
            }

            if (_modelRoot != null) {
                // Scaling is applied to the size captured on the first Init, so repeated looks do
                // not compound. A base of 1 with Scale 1.1 stays at 1.1 however often this runs.
                _modelRoot.localScale = _baseScale * spec.Scale;
            }
            Current = spec;
            HasLook = true;
            _appliedKey = spec.Key;
            _appliedTeam = team;
            // Flags are synced now so the new pieces match the body's visibility this frame.
            SyncFlags();
            return true;
        }

        // ---- lazy plumbing --------------------------------------------

        bool Init() {
            CharacterModel cm = GetComponent<CharacterModel>();
            // The body is searched for first among CharacterModel's renderers, then among all
            // children, inactive ones included.
            if (Body == null && cm != null) {
                Body = PickBody(cm.Body);
            }
            if (Body == null) {
                Body = PickBody(GetComponentsInChildren<SkinnedMeshRenderer>(true));
            }
            if (Body == null) {
                return false;
            }
            // The bone index is built once. Only the body lookup repeats, and only while the body
            // is still missing.
            if (_bonesByName != null) {
                return true;
            }
            Transform root = cm != null && cm.ModelRoot != null ? cm.ModelRoot.transform : Body.transform.parent;
            _modelRoot = root;
            if (root != null) {
                // The base scale is read before any look scales the root.
                _baseScale = root.localScale;
            }
            // Every transform under the model root is indexed by name, so
            // the body swap and the accessories can find their bones.
            _bonesByName = new Dictionary<string, Transform>();
            Transform[] all = (root != null ? root : Body.transform).GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all) {
                // The first transform with a given name wins. A later one with the same name is
                // never found by Bone.
                if (!_bonesByName.ContainsKey(t.name)) {
                    _bonesByName[t.name] = t;
                }
            }
            return true;
        }

        // Prefer the skinned mesh that is actually shown; fall back to the
        // first Character_* mesh found.
        static SkinnedMeshRenderer PickBody(IEnumerable<Renderer> renderers) {
            SkinnedMeshRenderer fallback = null;
            foreach (Renderer r in renderers) {
                if (r is not SkinnedMeshRenderer s || s.sharedMesh == null || !s.sharedMesh.name.StartsWith("Character_")) {
                    continue;
                }
                if (s.gameObject.activeSelf && s.enabled) {
                    return s;
                }
                if (fallback == null) {
                    fallback = s;
                }
            }
            return fallback;
        }

        Transform Bone(string name) {
            return _bonesByName != null && _bonesByName.TryGetValue(name, out Transform t) ? t : null;
        }

        // ---- the body swap --------------------------------------------

        /// <summary>Point the existing renderer at the baked variant and
        /// remap its bones by name onto the rig. Fails when any bone of
        /// the variant is missing.</summary>
        bool SwapBody(CharacterLibrary.Rig rig, Mesh mesh) {
            if (Body.sharedMesh == mesh) {
                return true;
            }
            string[] names = rig.boneNames;
            if (names == null || names.Length == 0) {
                return false;
            }
            var bones = new Transform[names.Length];
            // Every bone is resolved before the renderer is touched, so a missing bone leaves the
            // body as it was.
            for (int i = 0; i < names.Length; i++) {
                bones[i] = Bone(names[i]);
                if (bones[i] == null) {
                    Warn("[DRAVOLIN] CharacterVariety: bone " + names[i] + " of " + rig.mesh + " not found on " + name);
                    return false;
                }
            }
            Body.bones = bones;
            Body.sharedMesh = mesh;
            // If the rig names no root bone, or it is not found, the renderer keeps its old root.
            Transform root = string.IsNullOrEmpty(rig.rootBone) ? null : Bone(rig.rootBone);
            if (root != null) {
                Body.rootBone = root;
            }
            return true;
        }

        public static Color HatColor(Team team) {
            // The hat colour is the team colour moved 15% of the way to black.
            return Color.Lerp(Unit.TeamColor(team), Color.black, 0.15f);
        }

        // ---- attaching heads ------------------------------------------

        /// <summary>The piece's own factory bind onto the target head bone
        /// (scaled for the bigger Synty head when it is known).</summary>
        void AddHeadPiece(Transform head, CharacterLibrary.Accessory acc, CharacterLibrary.Rig target, CharacterLibrary.Rig source, Material material, Color? tint) {
            var mirror = Matrix4x4.identity;
            if (acc.isHat && target != null && source != null) {
                // k is the ratio of head widths, clamped. For example, 0.20 over 0.16 is 1.25,
                // which is held at 1.12. A source width of 0.01 or less leaves k at 1.
                float k = source.headWidth > 0.01f ? Mathf.Clamp(target.headWidth / source.headWidth, 0.92f, 1.12f) : 1f;
                // Reading right to left: the source head top moves to the origin, is scaled, then
                // is lifted to the target head top. A point at the source head top therefore ends
                // at the target head top for any k.
                mirror = Matrix4x4.Translate(new Vector3(0f, target.headTop, 0f))
                         * Matrix4x4.Scale(Vector3.one * k)
                         * Matrix4x4.Translate(new Vector3(0f, -source.headTop, 0f));
            }
            var holder = new GameObject("Look_" + acc.key);
            Place(holder.transform, head, target.headBind * mirror);

            var mf = holder.AddComponent<MeshFilter>();
            mf.sharedMesh = acc.mesh;
            var mr = holder.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            if (tint.HasValue) {
                if (_block == null) {
                    _block = new MaterialPropertyBlock();
                }
                // The block is static and shared by every instance, so it is cleared before each
                // colour is set.
                _block.Clear();
                _block.SetColor("_BaseColor", tint.Value);
                mr.SetPropertyBlock(_block);
            }
            // The piece takes the body's layer so it is drawn and culled with the body.
            holder.layer = Body.gameObject.layer;
            _added.Add(mr);
            _roots.Add(holder);
        }

        static MaterialPropertyBlock _block;

        /// <summary>The library's bandana, copied under a holder on the
        /// head bone; its colliders are removed and every renderer gets
        /// the bandana material and the given colour.</summary>
        void AddBandana(Transform head, CharacterLibrary.Rig rig, CharacterLibrary lib, Color color) {
            var holder = new GameObject("Look_bandana");
            _roots.Add(holder);
            Place(holder.transform, head, rig.headBind * rig.rootToMesh);
            GameObject copy = Object.Instantiate(lib.bandana, holder.transform, false);
            // The copy's colliders are removed so the bandana adds no physics.
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) {
                Kill(c);
            }
            if (_block == null) {
                _block = new MaterialPropertyBlock();
            }
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) {
                if (lib.bandanaMaterial != null) {
                    r.sharedMaterial = lib.bandanaMaterial;
                }
                _block.Clear();
                _block.SetColor("_BaseColor", color);
                r.SetPropertyBlock(_block);
                r.gameObject.layer = Body.gameObject.layer;
                _added.Add(r);
            }
            holder.layer = Body.gameObject.layer;
            SnapToFace(holder.transform, copy, head);
        }

        /// <summary>Move the bandana onto the face when its bounds sit
        /// clearly away from it (more than 0.3 m from a point just below
        /// and in front of the head bone).</summary>
        void SnapToFace(Transform holder, GameObject piece, Transform head) {
            Renderer[] rs = piece.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0 || head == null) {
                return;
            }
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) {
                b.Encapsulate(rs[i].bounds);
            }
            // The face point is 5 cm below and 7 cm in front of the head bone, along the
            // character's own up and forward.
            Vector3 face = head.position - transform.up * 0.05f + transform.forward * 0.07f;
            // 0.09 is 0.3 m squared.
            if ((b.center - face).sqrMagnitude > 0.09f) {
                holder.position += face - b.center;
            }
        }

        static void Place(Transform t, Transform parent, Matrix4x4 local) {
            t.SetParent(parent, false);
            // Column 3 is the translation, and the scale is the matrix's lossy scale.
            t.localPosition = local.GetColumn(3);
            t.localRotation = local.rotation;
            t.localScale = local.lossyScale;
        }

        // ---- life expectancy of what we added -------------------------

        void Clear() {
            // Destroying the holders takes every added renderer with them, since each one sits
            // under a holder.
            foreach (GameObject g in _roots) {
                if (g != null) {
                    Kill(g);
                }
            }
            _roots.Clear();
            _added.Clear();
            HasLook = false;
        }

        /// <summary>Anything we added goes on with the body's rendering
        /// state: every frame the body's forceRenderingOff, shadow mode and
        /// enabled flag are mirrored onto the added renderers.</summary>
        void LateUpdate() {
            if (_added.Count > 0) {
                SyncFlags();
            }
        }

        void SyncFlags() {
            if (Body == null) {
                return;
            }
            for (int i = 0; i < _added.Count; i++) {
                Renderer r = _added[i];
                // Renderers that have already been destroyed are skipped.
                if (r == null) {
                    continue;
                }
                r.forceRenderingOff = Body.forceRenderingOff;
                r.shadowCastingMode = Body.shadowCastingMode;
                r.enabled = Body.enabled;
            }
        }

        static void Kill(Object o) {
            // Destroy is not allowed outside play mode, so in the editor the object is destroyed
            // at once.
            if (Application.isPlaying) {
                Object.Destroy(o);
            } else {
                Object.DestroyImmediate(o);
            }
        }

        static void Warn(string message) {
            // Each distinct message is logged once per session, shared across all characters.
            if (Warned.Add(message)) {
                Debug.LogWarning(message);
            }
        }
    }
}
