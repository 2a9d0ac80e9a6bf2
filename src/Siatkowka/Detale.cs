/*
 * Builds three tiling detail textures from procedural height functions. Each height field is
 * sampled on an n×n UV grid. Wrapped neighbour differences become a normal packed into RGB, and
 * the height, rescaled to its own min–max, goes into alpha. Each property builds its texture on
 * first access and caches it in a static field.
 */
using System;
using UnityEngine;

namespace Siatkowka
{
    /// <summary>
    /// Tekstury proceduralne: z wysokości generujemy mapę NORMALNYCH (Sobel) + wysokość do alfy.
    /// </summary>
    public static class Detale
    {
        static Texture2D pory;
        static Texture2D siatka;
        static Texture2D faldy;

        /// <summary>
        /// Unity's bool test on a Texture2D is false for a destroyed texture, so the texture is
        /// also rebuilt after destruction.
        /// </summary>
        public static Texture2D Pory   => pory   ? pory   : pory   = Make(256, PoryH,   0.9f);
        public static Texture2D Siatka => siatka ? siatka : siatka = Make(128, SiatkaH, 1.6f);
        public static Texture2D Faldy  => faldy  ? faldy  : faldy  = Make(256, FaldyH,  3.5f);

        // ---- szew-bezpieczny hash + value noise -------------------------------
        static float Hash(int x, int y, int p, int seed)
        {
            // Wrapping into [0,p) makes lattice point p equal point 0, so noise repeats every p
            // cells; e.g. x=-1, p=22 gives 21.
            x = ((x % p) + p) % p; y = ((y % p) + p) % p;
            int h = x * 374761393 + y * 668265263 + seed * 0x7FFFFFFF;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h = (h ^ (int)((uint)h >> 16)) & 0xFFFFFF;
            return h / (float)0xFFFFFF;
        }

        static float Noise(float u, float v, int p, int seed)
        {
            // One unit of UV spans p lattice cells; e.g. u=0.5, p=4 lands exactly on lattice point
            // 2.
            float fx = u * p, fy = v * p;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float dx = fx - x0, dy = fy - y0;
            // smoothstep
            dx = dx * dx * (3 - 2 * dx); dy = dy * dy * (3 - 2 * dy);
            float a = Hash(x0, y0, p, seed);
            float b = Hash(x0 + 1, y0, p, seed);
            float c = Hash(x0, y0 + 1, p, seed);
            float d = Hash(x0 + 1, y0 + 1, p, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, dx), Mathf.Lerp(c, d, dx), dy);
        }

        // ---- pory: rozsiane ciemniejsze kropki + mikroszum
        static float PoryH(float u, float v)
        {
            float s = 22f;
            float fx = u * s, fy = v * s;
            int cx = Mathf.FloorToInt(fx), cy = Mathf.FloorToInt(fy);
            float pore = 0f;
            // A jittered pore centre can sit anywhere in its cell, so the 3×3 neighbouring cells
            // are checked for overlapping pores.
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int px = cx + i, py = cy + j;
                    float ox = px + Hash(px, py, 22, 7);
                    float oy = py + Hash(px, py, 22, 11);
                    // Radius runs from 0.10 to 0.18 of a cell; the strongest Gaussian wins and is
                    // subtracted in the return, making dents.
                    float r = 0.10f + 0.08f * Hash(px, py, 22, 13);
                    float d = ((fx - ox) * (fx - ox) + (fy - oy) * (fy - oy)) / (r * r);
                    pore = Mathf.Max(pore, Mathf.Exp(-d * 2.0f));
                }
            float micro = Noise(u, v, 48, 3) * 0.5f + Noise(u, v, 96, 5) * 0.3f;
            float fine = Mathf.Pow(Mathf.Abs(Noise(u * 0.6f + v * 0.2f, v, 12, 9) - 0.5f) * 2f, 0.3f);
            return micro * 0.45f - pore * 0.8f + fine * 0.15f;
        }

        // ---- siatka: oczka przesunięte co drugi wiersz ----------------------
        static float SiatkaH(float u, float v)
        {
            float fx = u * 8f;
            float fy = v * 16f;
            int gy = Mathf.FloorToInt(fy);
            // Odd rows shift half a column, a brick layout; e.g. v=0.07 gives fy=1.12, row 1,
            // shifted.
            if ((gy & 1) == 1) fx += 0.5f;
            float lx = fx - Mathf.Floor(fx) - 0.5f;
            float ly = fy - gy - 0.5f;
            // A negative Gaussian sits at each cell centre, narrower along x than y.
            float knot = -Mathf.Exp(-(lx * lx * 4f + ly * ly * 2.2f) * 9f);
            return knot + Noise(u, v, 32, 21) * 0.15f;
        }

        // ---- fałdy: szum + pasy ----------------------------------------------
        static float FaldyH(float u, float v)
        {
            float bulk = Noise(u * 1f, v, 4, 31) * 0.6f + Noise(u * 1f, v, 8, 33) * 0.3f;
            // Six sine cycles per unit of u, with the phase warped by up to 2.5 cycles of noise,
            // are faded by the period-2 noise in the return.
            float stripe = Mathf.Sin((u * 6f + Noise(u, v, 4, 35) * 2.5f) * Mathf.PI * 2f) * 0.5f + 0.5f;
            return bulk * 0.6f + stripe * 0.4f * Noise(u, v, 2, 37);
        }

        // ------------------------------------------------------------------
        static Texture2D Make(int n, Func<float, float, float> H, float strength)
        {
            var h = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    h[y * n + x] = H(x / (float)n, y / (float)n);

            // Min and max feed the alpha rescale, where Max(1e-5) avoids dividing by zero on a
            // flat field.
            float mn = float.MaxValue, mx = float.MinValue;
            foreach (var v in h) { mn = Mathf.Min(mn, v); mx = Mathf.Max(mx, v); }

            var cols = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Sobel z zawijaniem (obie osie)
                    float l = h[y * n + (x + n - 1) % n], rr = h[y * n + (x + 1) % n];
                    float dn = h[((y + n - 1) % n) * n + x], up = h[((y + 1) % n) * n + x];
                    // Differences are scaled by strength*n/64 (4*strength at n=256), so the slope
                    // per UV unit stays comparable across resolutions.
                    var n3 = new Vector3((l - rr) * strength * n / 64f, (dn - up) * strength * n / 64f, 1f).normalized;
                    float ao = (h[y * n + x] - mn) / Mathf.Max(1e-5f, mx - mn);
                    cols[y * n + x] = new Color32(
                        (byte)((n3.x * 0.5f + 0.5f) * 255f),
                        (byte)((n3.y * 0.5f + 0.5f) * 255f),
                        (byte)((n3.z * 0.5f + 0.5f) * 255f),
                        (byte)(ao * 255f));
                }
            }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(cols);
            // Regenerates mipmaps and drops the CPU copy, so the pixels cannot be read afterwards;
            // the constructor's last true marks the data as linear.
            tex.Apply(true, true);
            return tex;
        }
    }
}
