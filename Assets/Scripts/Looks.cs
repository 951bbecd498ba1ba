/*
 * Two shared materials are loaded from Resources on first use, and collider-free primitives are
 * built that wear them, for geometry that is seen but not hit. Tint colours a single renderer
 * through a property block, leaving the shared material as it is.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DRAVOLIN
{
    /// <summary>Shared materials and helpers for visual-only objects</summary>
    public static class Looks
    {
        /// <summary>
        /// A failed load leaves a field null, so the next access tries Resources.Load again.
        /// </summary>
        static Material _plain, _glow;

        /// <summary>Plain material, loaded once</summary>
        public static Material Plain =>
            _plain ? _plain : (_plain = Resources.Load<Material>("FX/Plain"));

        /// <summary>Highlight material, loaded once</summary>
        public static Material Glow =>
            _glow ? _glow : (_glow = Resources.Load<Material>("FX/Highlight"));

        /// <summary>
        /// A primitive without a collider, for looks only
        /// </summary>
        public static GameObject Primitive(PrimitiveType type, string name,
                                           bool glow)
        {
            var o = GameObject.CreatePrimitive(type);
            o.name = name;
            // Unity defers Destroy to the end of the frame, so the collider still exists until
            // then.
            Object.Destroy(o.GetComponent<Collider>());
            var r = o.GetComponent<Renderer>();
            var m = glow ? Glow : Plain;
            // If the asset is missing, the primitive keeps its default material.
            if (m != null)
                r.sharedMaterial = m;
            if (glow)
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return o;
        }

        /// <summary>Colors on object</summary>
        public static void Tint(Renderer r, Color c,
                                MaterialPropertyBlock mpb = null)
        {
            if (r == null)
                return;
            // A caller's block is reused as given, so any values already set in it are applied
            // along with the colour.
            mpb = mpb ?? new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", c);
            r.SetPropertyBlock(mpb);
        }
    }
}
