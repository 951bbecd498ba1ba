using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Procedural textures for the Victorian UI — built from noise,
    /// never stored as files: the look can be tuned in code, and the assets
    /// directory stays code.
    /// </summary>
    public static class UiTextures
    {
        /// <summary>
        /// Read through Unity's overloaded != rather than ??, so a texture destroyed elsewhere is
        /// rebuilt on next access instead of being handed back dead.
        /// </summary>
        static Texture2D _paper, _vignette, _wood, _woodHover, _brass, _screen, _hurt;

        /// <summary>Whole-screen white vignette for the hurt effect — tint and
        /// pulse it, don't leave it up.</summary>
        public static Texture2D HurtVignette
            => _hurt != null ? _hurt : _hurt = MakeHurtVignette();

        /// <summary>Edge vignette sitting behind the 3D world view — the game
        /// displayed on an antique screen.</summary>
        public static Texture2D ScreenVignette
            => _screen != null ? _screen : _screen = MakeScreenVignette();

        /// <summary>Aged paper, warm not white: soft fibre in two scales and a
        /// few stains. Readable behind dark serif.</summary>
        public static Texture2D Paper
            => _paper != null ? _paper : _paper = MakePaper();

        /// <summary>A soft edge darkening, to put the screen inside a frame.</summary>
        public static Texture2D Vignette
            => _vignette != null ? _vignette : _vignette = MakeVignette();

        /// <summary>Lighter timber — hover state of the wood button.</summary>
        public static Texture2D WoodHover
            => _woodHover != null ? _woodHover : _woodHover = MakeWood(new Color32(134, 94, 58, 255), 11);

        /// <summary>The wood grain in a brass tone.</summary>
        public static Texture2D Brass
            => _brass != null ? _brass : _brass = MakeWood(new Color32(201, 160, 78, 255), 5);

        /// <summary>Dark wood grain. 256 × 64; the grain runs horizontal.</summary>
        public static Texture2D Wood => _wood != null ? _wood : _wood = MakeWood(new Color32(107, 74, 46, 255), 11);

        static Texture2D New(int w, int h, TextureWrapMode wrap)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Bilinear;
            // DontSave also keeps the texture through unused-asset unloads, so the cached static
            // stays valid across scene loads.
            t.hideFlags = HideFlags.DontSave;
            return t;
        }

        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 144269504;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // Keeps the low 16 bits, giving 0..1 inclusive. The multiplies in the unchecked
                // block are meant to wrap.
                return ((uint)((h ^ (h >> 16)) & 0xFFFF)) / 65535f;
            }
        }

        /// <summary>Value noise on an integer lattice, with the lattice wrapped
        /// at <paramref name="period"/>.</summary>
        static float Noise(float x, float y, int period, int seed)
        {
            // The double modulo also maps negative lattice indices into 0..period-1. Period must
            // not be zero.
            int Wrap(int v) => ((v % period) + period) % period;
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); // smoothstep
            float a = Hash(Wrap(xi),     Wrap(yi),     seed);
            float b = Hash(Wrap(xi + 1), Wrap(yi),     seed);
            float c = Hash(Wrap(xi),     Wrap(yi + 1), seed);
            float d = Hash(Wrap(xi + 1), Wrap(yi + 1), seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        static Texture2D MakePaper()
        {
            const int n = 256;
            var t = New(n, n, TextureWrapMode.Repeat);
            var pix = new Color32[n * n];
            var cream = new Color(0.914f, 0.867f, 0.749f);

            // 256/32 = 8 and 256/8 = 32 lattice cells match the periods 8 and 32, so the tone
            // field tiles seamlessly under Repeat.
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Two-scale fibre field: broad tone variation + fine grain.
                float tone = Noise(x / 32f, y / 32f, 8, 1) * 0.6f + Noise(x / 8f, y / 8f, 32, 2) * 0.4f;
                float grain = Hash(x, y, 3) - 0.5f;

                // A few stains: noise ridges crossed above a threshold only.
                float stain = Noise(x / 24f, y / 1.5f, 10, 4);
                // Only noise above 0.82 marks; the stain is at most (1 - 0.82) * 2.2 = 0.396.
                stain = stain > 0.82f ? (stain - 0.82f) * 2.2f : 0f;

                // Keeps brightness near cream: tone ±0.035, grain ±0.0175, stain down to about
                // -0.048.
                float k = 1f + (tone - 0.5f) * 0.07f + grain * 0.035f - stain * 0.12f;
                var c = cream * k;
                // A whisper of warmth.
                pix[y * n + x] = new Color(c.r, c.g * 0.995f, c.b * 0.98f, 1);
            }
            t.SetPixels32(pix);
            // Releases the CPU copy, so the pixels can't be read or rewritten afterwards.
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeVignette()
        {
            const int n = 128;
            var t = New(n, n, TextureWrapMode.Clamp);
            var pix = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Chebyshev radius from centre = square frame, so the
                // all-edges look survives stretching to full screen.
                float fx = (x + 0.5f) / n * 2f - 1f, fy = (y + 0.5f) / n * 2f - 1f;
                float r = Mathf.Max(Mathf.Abs(fx), Mathf.Abs(fy));
                // Clear inside r = 0.72. For example, r = 0.86 gives 0.5, squared and scaled to
                // 0.095 alpha; the full edge reaches 0.38.
                float v = Mathf.Clamp01((r - 0.72f) / 0.28f);
                v = v * v * 0.38f;
                // uneven burn: the darkening breathes a little
                float breathe = Noise(x / 16f, y / 16f, 8, 7);
                // Adds at most (1 - 0.70) * 0.25 = 0.075, and only where the noise tops 0.70.
                v = v + Mathf.Clamp01((breathe - 0.70f) * 0.25f);
                pix[y * n + x] = new Color(0.36f, 0.26f, 0.15f, v);
            }
            t.SetPixels32(pix);
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeScreenVignette()
        {
            const int n = 128;
            var t = New(n, n, TextureWrapMode.Clamp);
            var pix = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float fx = (x + 0.5f) / n * 2f - 1f, fy = (y + 0.5f) / n * 2f - 1f;
                // Slightly wide ellipse, darkening toward the rim.
                float v = Mathf.Clamp01((Mathf.Sqrt(fx * fx * 0.8f + fy * fy) - 0.45f) / 0.9f);
                v = Mathf.SmoothStep(0f, 1f, v) * 0.75f;
                // a touch heavier on the left edge
                v = Mathf.Clamp01(v + Mathf.Clamp01(-fx - 0.2f) * 0.25f);
                pix[y * n + x] = new Color(0.06f, 0.035f, 0.02f, v);
            }
            t.SetPixels32(pix);
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeHurtVignette()
        {
            const int n = 128;
            var t = New(n, n, TextureWrapMode.Clamp);
            var pix = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float fx = (x + 0.5f) / n * 2f - 1f, fy = (y + 0.5f) / n * 2f - 1f;
                // Halfway between a square and a round frame.
                float r = Mathf.Lerp(Mathf.Max(Mathf.Abs(fx), Mathf.Abs(fy)), Mathf.Sqrt(fx * fx + fy * fy) * 0.78f, 0.5f);
                float v = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 0.66f) / 0.34f));
                // White so callers can tint it. Alpha peaks at 0.7 in the corners and is about 0.5
                // at the edge midpoints.
                pix[y * n + x] = new Color(1f, 1f, 1f, v * 0.7f);
            }
            t.SetPixels32(pix);
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeWood(Color32 tint, int seed)
        {
            const int w = 256, h = 64;
            var t = New(w, h, TextureWrapMode.Clamp);
            var pix = new Color32[w * h];
            var c = (Color)tint;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float gy = (y + 0.5f) / h;
                // Grain runs across the width: low frequency along, higher across.
                float grain = Noise(x / 40f, y / 2.2f, 7, seed) * 0.7f
                            + Noise(x / 9f, y / 1.2f, 29, seed + 1) * 0.3f;
                float k = 0.90f + (grain - 0.5f) * 0.22f;
                // Texture rows run bottom-up, so the bottom is darkened to 0.82 and the top
                // brightened to 1.12.
                k *= Mathf.Lerp(0.82f, 1.12f, Mathf.SmoothStep(0f, 1f, gy));
                // h - 2 is the second row from the top, not the very top row.
                if (y == h - 2) k *= 1.18f; // top edge catches light
                var col = c * k;
                // Multiplying a Color scales alpha too, so alpha is reset to 1. Channels above 1
                // clamp in the Color32 conversion.
                pix[y * w + x] = new Color(col.r, col.g, col.b, 1);
            }
            t.SetPixels32(pix);
            t.Apply(false, true);
            return t;
        }
    }
}
