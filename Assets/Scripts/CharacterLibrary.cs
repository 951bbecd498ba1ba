/*
 * A ScriptableObject asset that holds baked character data: skeleton rigs, body meshes keyed by a
 * hidden-part mask, accessory meshes and palette materials. Instance loads the asset from
 * Resources on first use and caches it. The lookup methods scan their lists linearly by string
 * key, so when keys repeat the first entry wins, and a missing key returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DRAVOLIN
{
    public class CharacterLibrary : ScriptableObject
    {
        [System.Serializable]
        public sealed class Rig
        {
            public string mesh;                       // FBX base name ("SM_Chr_Male" ...)
            public string rootBone;
            /// <summary>
            /// Entries must line up index for index with the bone array of the mesh named by mesh.
            /// </summary>
            public string[] boneNames = new string[0]; // ordered like the FBX's bone array
            public Matrix4x4 headBind = Matrix4x4.identity; // rest pose, root space → head bone
            public Matrix4x4 rootToMesh = Matrix4x4.identity; // root space → SkinnedMesh's own local space
            public float headTop, headWidth;
            public bool openSkull;
        }
        [System.Serializable]
        public sealed class BodyVariant
        {
            public string mesh;                       // FBX base name
            public int hiddenMask;
            public Mesh body;
        }
        [System.Serializable]
        public sealed class Accessory
        {
            public string key, sourceMesh;
            public bool isHat;
            public Mesh mesh;
        }
        [System.Serializable]
        public sealed class Palette
        {
            public string key;
            public Material material;
        }

        public List<Rig> rigs = new List<Rig>();
        public List<BodyVariant> variants = new List<BodyVariant>();
        public List<Accessory> accessories = new List<Accessory>();
        public List<Palette> palettes = new List<Palette>();

        /// <summary>SM_Chr_Attach_Bandana_01 – worn over nose and mouth, tinted per team.</summary>
        [Tooltip("SM_Chr_Attach_Bandana_01 – worn over nose and mouth, tinted per team.")]
        public GameObject bandana;
        /// <summary>Plain white material for the bandana; the colour comes from a property block.</summary>
        [Tooltip("Plain white material for the bandana; the colour comes from a property block.")]
        public Material bandanaMaterial;

        public Color darkBandana = new Color(0.12f, 0.10f, 0.09f);

        /// <summary>Baker report (islands found, guesses, missing pieces) – read it after baking.</summary>
        [Tooltip("Baker report (islands found, guesses, missing pieces) – read it after baking.")]
        [TextArea(4, 30)]
        public string report;

        public const string ResourcePath = "Characters/CharacterLibrary";

        static CharacterLibrary _instance;
        public static CharacterLibrary Instance
        {
            // If the load returns null, nothing is cached and every later access tries the load
            // again.
            get { return _instance != null ? _instance : _instance = Resources.Load<CharacterLibrary>(ResourcePath); }
        }

        public Rig RigFor(string mesh)
        {
            // Matches on the FBX base name and returns null when no rig has it.
            return rigs.Find(delegate (Rig r) { return r.mesh == mesh; });
        }

        public Accessory AccessoryFor(string key)
        {
            return accessories.Find(delegate (Accessory a) { return a.key == key; });
        }

        public Material PaletteFor(string key)
        {
            var p = palettes.Find(delegate (Palette x) { return x.key == key; });
            return p != null ? p.material : null;
        }

        /// <summary>
        /// Prefers the variant that matches both mesh and mask, and falls back to that mesh's
        /// mask-0 body. For example, with variants for mesh A at masks 0 and 3, a query for mask 3
        /// returns the mask-3 body and a query for mask 5 returns the mask-0 body.
        /// </summary>
        public Mesh BodyFor(string mesh, int hiddenMask)
        {
            BodyVariant exact = null;
            foreach (var v in variants)
            {
                if (v.mesh != mesh) continue;
                if (v.hiddenMask == hiddenMask) return v.body;
                // Keeps scanning after a mask-0 hit because a later exact match still takes
                // priority. If several mask-0 entries exist, the last one is used.
                if (v.hiddenMask == 0) exact = v;
            }
            return exact != null ? exact.body : null;
        }
    }
}
