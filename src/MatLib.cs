/*
 * Builds and caches the materials and procedural textures the seat mod draws with. The material
 * factories (Solid, Bumped, Emissive, Unlit, Particle, ParticleTex) take the first shader that
 * exists from a preference list. They set colour and gloss properties only where that shader has
 * them, and store the result in one shared dictionary under a string key, so equal requests get
 * the same Material back. Textures are generated pixel by pixel on first access, kept in static
 * fields and reused after that. Height functions feed NormalFromHeight, and each tint texture uses
 * the same grid spacing as its height function, so seams, ribs and bolts line up with their
 * normals. No call order is needed, because every getter builds whatever it depends on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace EjectionSeats
{
    /// <summary>
    /// Shader, material and procedural texture library for the seat mod.
    /// Materials are cached by kind, colour, gloss and texture names; shaders are looked up
    /// by name in order of preference, falling back to "Diffuse".
    /// </summary>
    public static class MatLib
    {
        /// <summary>
        /// Shared by every material factory, so keys must not collide across kinds: the "solid",
        /// "bump", "emis" and "unlit" prefixes, "pAdd"/"pAlpha" and "ptAdd_"/"ptAlpha_" keep them
        /// apart. Lookups also test the cached value against null because a destroyed Unity object
        /// compares equal to null; a stale entry is then rebuilt and overwritten.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        /// <summary>
        /// The first name that resolves wins, so callers list shaders from most to least preferred.
        /// If none resolve, the result is whatever Shader.Find returns for "Diffuse".
        /// </summary>
        public static Shader FindShader(params string[] names)
        {
            foreach (var n in names)
            {
                var s = Shader.Find(n);
                if (s != null) return s;
            }
            return Shader.Find("Diffuse");
        }

        /// <summary>
        /// The colour goes in as an eight-digit RGBA hex string, so two colours that round to the
        /// same 8-bit channels share one material.
        /// </summary>
        static string Key(string kind, Color c) =>
            kind + ColorUtility.ToHtmlStringRGBA(c);

        /// <summary>Bumped specular if a normal map was given, plain specular otherwise.</summary>
        public static Material Bumped(Color c, float gloss, Texture2D tex, Texture2D normal)
        {
            // The key folds in gloss rounded to two decimals and the texture names, so 0.501 and
            // 0.499 both map to "0.50", and two different textures with the same name share an
            // entry.
            string k = Key("bump" + gloss.ToString("F2") + (tex ? tex.name : "") + (normal ? normal.name : ""), c);
            if (cache.TryGetValue(k, out Material cached) && cached != null) return cached;
            var sh = Shader.Find("KSP/Bumped Specular");
            // Without the bumped shader or a normal map this hands over to Solid, which caches
            // under its own "solid" key; nothing is stored under the bump key in that case.
            if (sh == null || normal == null) return Solid(c, gloss, tex);
            var m = new Material(sh) { name = "EjectionSeat_" + k };
            m.SetColor("_Color", c);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(gloss, gloss, gloss, 1f));
            // Gloss maps inversely onto the shininess exponent: gloss 0 gives 0.6, gloss 1 gives
            // 0.08, and gloss 0.5 gives 0.34.
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", Mathf.Lerp(0.6f, 0.08f, gloss));
            // A neutral white main texture leaves the surface colour to _Color alone when no
            // texture is given.
            m.mainTexture = tex != null ? tex : White;
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", normal);
            cache[k] = m;
            return m;
        }

        /// <summary>Tangent-space normal map generated from a height function (finite differences).</summary>
        static Texture2D NormalFromHeight(string name, int N, float strength, Func<int, int, float> h)
        {
            // Created with mipmaps and as linear data (last argument true), so the encoded vectors
            // are not altered by sRGB conversion.
            var nt = new Texture2D(N, N, TextureFormat.RGBA32, true, true) { name = name };
            nt.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Central differences with wrap-around indices keep the map tileable. The sign
                    // is height on the left minus height on the right, so the normal tilts away
                    // from rising ground. Flat areas give dx = dy = 0, a normal of (0,0,1) and a
                    // stored colour of (1, 0.5, 0.5, 0.5).
                    float dx = (h((x - 1 + N) % N, y) - h((x + 1) % N, y)) * strength;
                    float dy = (h(x, (y - 1 + N) % N) - h(x, (y + 1) % N)) * strength;
                    Vector3 nrm = new Vector3(dx, dy, 1f).normalized;
                    // Each component is remapped from -1..1 to 0..1 for storage, so -1 becomes 0,
                    // 0 becomes 0.5 and 1 becomes 1.
                    float sx = nrm.x * 0.5f + 0.5f, sy = nrm.y * 0.5f + 0.5f;
                    px[y * N + x] = new Color(1f, sy, sy, sx);   // x in alpha, y in green
                }
            nt.SetPixels(px);
            // Apply(true) rebuilds the mip chain from the new pixels; without it the GPU copy
            // would not be updated.
            nt.Apply(true);
            return nt;
        }

        static float FabricHeight(int x, int y, int N)
        {
            // The row position repeats four times across the tile, so a 128 px texture gets ribs
            // 32 px tall.
            float ty = Mathf.Repeat(y / (float)N * 4f, 1f);
            // sin over half a period is never negative, and the square root flattens the crest: 0
            // at the rib edges and 1 in the middle row of each rib. The Max guards against a tiny
            // negative value from rounding.
            float ribs = Mathf.Sqrt(Mathf.Max(0f, Mathf.Sin(ty * Mathf.PI)));
            // A one-pixel checkerboard adds a very faint weave on top of the ribs.
            float weave = ((x + y) & 1) == 0 ? 0.006f : 0f;
            return ribs + weave;
        }

        public static Texture2D FabricNormal
        {
            get
            {
                // Built once with strength 0.75 from the same rib formula as Fabric, so the bumps
                // line up with the tinted ribs.
                if (fabricN == null)
                    fabricN = NormalFromHeight("es_fabric_n", 128, 0.75f, (x, y) => FabricHeight(x, y, 128));
                return fabricN;
            }
        }

        public static Texture2D PanelNormal
        {
            get
            {
                if (panelN == null)
                {
                    panelN = NormalFromHeight("es_panel_n", 256, 3f, (x, y) =>
                    {
                        float z = 0f;
                        // Seams are 2 px grooves at depth -1 every 128 px, in the same places as
                        // the dark and bright joint lines in Panel.
                        int bx = x % 128, by = y % 128;
                        if (bx <= 1 || by <= 1) z -= 1f;                     // seams
                        int lx = x % 64, ly = y % 64;
                        // Four bolt domes per 64 px tile sit at (6|58, 6|58), matching the bolt
                        // dots in Panel. Each dome has radius 3: cos(d/3·π/2)·1.2 gives 1.2 at the
                        // centre and 0 at d = 3.
                        foreach (int boltX in new[] { 6, 58 })
                            foreach (int boltY in new[] { 6, 58 })
                            {
                                float d = Mathf.Sqrt((lx - boltX) * (lx - boltX) + (ly - boltY) * (ly - boltY));
                                if (d < 3f) z += Mathf.Cos(d / 3f * Mathf.PI * 0.5f) * 1.2f;
                            }
                        return z;
                    });
                }
                return panelN;
            }
        }

        /// <summary>EJECT stencil label: yellow 7x5 letters on black, framed by a yellow/black stripe border.</summary>
        public static Texture2D EjectDecal
        {
            get
            {
                // Built once and kept until the texture is destroyed. Row 0 of the pixel array is
                // the bottom of the image.
                if (ejectDecal != null) return ejectDecal;
                const int W = 128, H = 48;
                ejectDecal = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "es_eject" };
                ejectDecal.wrapMode = TextureWrapMode.Clamp;
                var yel = new Color(1.0f, 0.8f, 0.08f);
                var blk = new Color(0.05f, 0.05f, 0.05f);
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // The outer 6 px form the border. (x+y)/6 alternates every 6 px along the
                        // diagonal, which gives yellow and black slanted stripes.
                        bool frame = x < 6 || x >= W - 6 || y < 6 || y >= H - 6;
                        px[y * W + x] = frame
                            ? (((x + y) / 6) % 2 == 0 ? yel : blk)
                            : blk;          // inner band stays black
                    }
                // letters
                string[] E = { "#####", "#....", "#....", "####.", "#....", "#....", "#####" };
                string[] J = { "..###", "...#.", "...#.", "...#.", "...#.", "#..#.", ".##.." };
                string[] C = { ".####", "#....", "#....", "#....", "#....", "#....", ".####" };
                string[] T = { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." };
                var letters = new[] { E, J, E, C, T };
                // Each bitmap cell becomes a 3×3 block, so a letter is 15 px wide and 21 px tall.
                // Letters step 18 px apart, leaving a 3 px gap. The fifth letter spans x 86..100
                // and the glyphs span y 13..33, both inside the border.
                int cell = 3, ox = 14, oy = 13;
                for (int li = 0; li < letters.Length; li++)
                    for (int r = 0; r < 7; r++)
                        for (int c = 0; c < 5; c++)
                            if (letters[li][r][c] == '#')
                                for (int yy = 0; yy < cell; yy++)
                                    for (int xx = 0; xx < cell; xx++)
                                    {
                                        int pixX = ox + li * (6 * cell) + c * cell + xx;
                                        // The bitmap's top row is r = 0, while pixel rows grow
                                        // upward; (6 - r) flips it, so r = 0 lands at y 31..33 and
                                        // r = 6 at y 13..15.
                                        int pixY = oy + (6 - r) * cell + yy;
                                        // Bounds check on the write; with the current offsets
                                        // every block fits.
                                        if (pixX < W && pixY < H) px[pixY * W + pixX] = yel;
                                    }
                ejectDecal.SetPixels(px);
                ejectDecal.Apply(true);
                return ejectDecal;
            }
        }

        /// <summary>
        /// Hull tint map: 256px grayscale value-noise mottle, darkened along seams.
        /// The restock variant has a stronger mottle, a 2x2 panel grid, staggered plating
        /// lines and rivets.
        /// </summary>
        public static Texture2D Hull(bool restock)
        {
            // Local copy of the matching static field for the early return. The result is stored
            // explicitly below, because assigning the local would not fill the field.
            var cache = restock ? hullReStock : hullStock;
            if (cache != null) return cache;
            var nt = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = restock ? "es_hull_rs" : "es_hull" };
            nt.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float mottle = HullMottle(x, y, 256);
                    // The mottle (0..1) is scaled into 0.95..1.0 for stock and 0.8..1.0 for
                    // restock, so the restock hull varies more.
                    float v = restock ? 0.8f + 0.2f * mottle : 0.95f + 0.05f * mottle;
                    // Any pixel whose height is below -0.5 (seams at -1, restock plating lines at
                    // -0.75) is darkened by 10% or 16%. This keeps the tint in step with
                    // HullNormal, which reads the same heights.
                    if (HullHeight(x, y, restock) < -0.5f) v *= restock ? 0.84f : 0.90f;
                    px[y * 256 + x] = new Color(v, v, v, 1f);
                }
            nt.SetPixels(px);
            nt.Apply(true);
            if (restock) hullReStock = nt; else hullStock = nt;
            return nt;
        }

        static float HullMottle(int x, int y, int N)
        {
            if (hullNoise == null)
            {
                // Fixed seed, so the mottle pattern is the same on every run.
                var rnd = new System.Random(21);
                hullNoise = new float[16, 16];
                for (int i = 0; i < 16; i++)
                    for (int j = 0; j < 16; j++) hullNoise[i, j] = (float)rnd.NextDouble();
            }
            float u = x / (float)N * 16f, w = y / (float)N * 16f;
            // Splits the position into a grid cell (0..15) and a fraction. Masking the corner
            // indices with & 15 wraps the last cell back to the first, so the texture tiles. For
            // example, x = 255 at N = 256 gives u ≈ 15.94, sampling cells 15 and 0.
            int xi = (int)u, yi = (int)w;
            // SmoothStep on the fractions hides the grid; a fraction of 0.5 stays 0.5, while
            // values near the cell edges flatten out.
            float fx = Mathf.SmoothStep(0f, 1f, u - xi), fy = Mathf.SmoothStep(0f, 1f, w - yi);
            return Mathf.Lerp(
                Mathf.Lerp(hullNoise[xi & 15, yi & 15], hullNoise[(xi + 1) & 15, yi & 15], fx),
                Mathf.Lerp(hullNoise[xi & 15, (yi + 1) & 15], hullNoise[(xi + 1) & 15, (yi + 1) & 15], fx), fy);
        }

        static float HullHeight(int x, int y, bool restock)
        {
            // Stock has one seam pair per 256 px tile. Restock uses 128 px, which gives the 2×2
            // panel grid on the 256 px hull.
            int N = restock ? 128 : 256;
            float h = (x % N <= 1 || y % N <= 1) ? -1f : 0f;
            if (restock)
            {
                // Plating lines are 7 px tall at the bottom of each 32 px row. Odd rows shift the
                // 6 px gap by 32 px: row 0 leaves x 0..5 open, row 1 leaves x 32..37 open. Min
                // keeps the deeper seam where the two overlap.
                int row = y / 32, ox = (row & 1) * 32;
                if (y % 32 < 7 && (x + ox) % 64 >= 6) h = Mathf.Min(h, -0.75f);
                int px = x % 128, py = y % 128;
                foreach (int cx in new[] { 9, 119 })
                    foreach (int cy in new[] { 9, 119 })
                    {
                        float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                        // Rivets are domes of radius 2.5 and height 0.8, set 9 px in from each
                        // corner of a 128 px panel, clear of the seams.
                        if (d < 2.5f) h += 0.8f * Mathf.Cos(d / 2.5f * Mathf.PI * 0.5f);
                    }
            }
            return h;
        }

        public static Texture2D HullNormal(bool restock)
        {
            var cache = restock ? hullReStockN : hullStockN;
            if (cache != null) return cache;
            // Strength 0.9 for restock and 0.8 for stock. The lambda takes restock from this call.
            cache = NormalFromHeight(restock ? "es_hull_rs_n" : "es_hull_n", 256, restock ? 0.9f : 0.8f,
                (x, y) => HullHeight(x, y, restock));
            if (restock) hullReStockN = cache; else hullStockN = cache;
            return cache;
        }

        /// <summary>Smoothstep of x between a and b.</summary>
        static float Ramp(float a, float b, float x)
        {
            // Rises from 0 at a to 1 at b with zero slope at both ends; for example Ramp(0.3, 1,
            // 0.65) gives t = 0.5 and returns 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Flame mask, time along v: a narrow core or a widening body, with noise-eroded edges.</summary>
        static Texture2D FlameTexture(bool core)
        {
            const int W = 64, H = 256;
            var nt = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = core ? "es_flame_core" : "es_flame_body" };
            nt.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                // t runs from 0 on the first row to 1 on the last; s runs from 0 in the centre
                // column to 1 at both side columns.
                float t = y / (float)(H - 1);
                for (int x = 0; x < W; x++)
                {
                    float s = Mathf.Abs(x / (float)(W - 1) * 2f - 1f);
                    float width, alpha;
                    // fray varies only along t, so it widens or narrows whole rows. body varies
                    // over both axes and breaks up edges and brightness.
                    float fray = Mathf.PerlinNoise(y * 0.045f + (core ? 2f : 9f), 0.5f);
                    float body = 0.6f * Mathf.PerlinNoise(x * 0.11f + 1f, y * 0.035f) +
                                 0.4f * Mathf.PerlinNoise(x * 0.27f + 5f, y * 0.09f);
                    if (core)
                    {
                        // The core widens from 0.34 to 0.56 and fades out between t 0.3 and 1. The
                        // body widens from 0.42 to 0.92 by t 0.55 and fades from t 0.10, with the
                        // 1.25 power making its tail drop faster.
                        width = (0.34f + 0.22f * t) * (0.82f + 0.36f * fray);
                        alpha = (1f - Ramp(0.3f, 1.0f, t)) * (0.78f + 0.4f * body);
                    }
                    else
                    {
                        width = (0.42f + 0.50f * Ramp(0f, 0.55f, t)) * (0.78f + 0.4f * fray);
                        alpha = Mathf.Pow(1f - Ramp(0.10f, 1.0f, t), 1.25f) * (0.45f + 0.75f * body);
                    }
                    width = Mathf.Min(width, 0.98f);
                    // Full inside the inner edge (45% of the width for the core, 30% for the
                    // body), falling to 0 at the width. Scaling s by 0.9..1.1 with noise makes the
                    // edge ragged.
                    float mask = 1f - Ramp(width * (core ? 0.45f : 0.3f), Mathf.Max(0.02f, width), s * (0.9f + 0.2f * body));
                    // The last factor fades in the first few rows: at y = 0 it is about 0.27, and
                    // from about y = 6 (t ≈ 0.023) it is 1.
                    float v = Mathf.Clamp01(mask * alpha * Ramp(0f, 0.035f, t + 0.012f));
                    // The value goes into every channel, so the mask works with additive blending
                    // (colour) and alpha blending (alpha) alike.
                    px[y * W + x] = new Color(v, v, v, v);
                }
            }
            nt.SetPixels(px);
            nt.Apply(true);
            return nt;
        }

        /// <summary>
        /// Each flame texture is built on first use and reused; the two getters share FlameTexture
        /// and differ only in the core flag.
        /// </summary>
        public static Texture2D FlameCore { get { if (flameCore == null) flameCore = FlameTexture(true); return flameCore; } }
        public static Texture2D FlameBody { get { if (flameBody == null) flameBody = FlameTexture(false); return flameBody; } }

        public static Material ParticleTex(bool additive, Texture2D tex)
        {
            // Keyed by the texture's name, so two textures with the same name get the same
            // material.
            string k = (additive ? "ptAdd_" : "ptAlpha_") + tex.name;
            if (cache.TryGetValue(k, out Material cached) && cached != null) return cached;
            // Copies the shared base particle material, so it takes that shader and tint; only the
            // main texture, and for additive the queue, are changed.
            var m = new Material(Particle(additive));
            m.mainTexture = tex;
            if (additive) m.renderQueue = 3200;   // transparent queue
            cache[k] = m;
            return m;
        }

        public static Material Solid(Color c, float gloss, Texture2D tex = null)
        {
            // Same key scheme as Bumped under a "solid" prefix: colour hex, gloss to two decimals
            // and texture name.
            string k = Key("solid" + gloss.ToString("F2") + (tex ? tex.name : ""), c);
            if (cache.TryGetValue(k, out Material cached) && cached != null) return cached;
            // Shader preference falls from the game's specular shader to its diffuse shader and
            // then Unity's Standard shader. The HasProperty checks below set only the gloss
            // property the chosen shader has: _SpecColor and _Shininess for the specular one,
            // _Glossiness for Standard.
            var m = new Material(FindShader("KSP/Specular", "KSP/Diffuse", "Standard")) { name = "EjectionSeat_" + k };
            m.SetColor("_Color", c);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(gloss, gloss, gloss, 1f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", Mathf.Lerp(0.6f, 0.08f, gloss));
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            m.mainTexture = tex != null ? tex : White;
            cache[k] = m;
            return m;
        }

        public static Material Emissive(Color c)
        {
            string k = Key("emis", c);
            if (cache.TryGetValue(k, out Material cached) && cached != null) return cached;
            var m = new Material(FindShader("KSP/Emissive/Diffuse", "KSP/Unlit", "Unlit/Color"));
            m.SetColor("_Color", c);
            // Colour is also written to the emissive slots, with a white emissive texture, so the
            // emissive shader glows in the full colour.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", c);
            if (m.HasProperty("_Emissive")) m.SetTexture("_Emissive", White);
            m.mainTexture = White;
            cache[k] = m;
            return m;
        }

        public static Material Unlit(Color c)
        {
            string k = Key("unlit", c);
            if (cache.TryGetValue(k, out Material cached) && cached != null) return cached;
            // Tries unlit shaders first and ends at Sprites/Default, so some flat-colour shader is
            // found in most setups.
            var m = new Material(FindShader("KSP/Unlit", "Unlit/Color", "KSP/Emissive/Diffuse", "Sprites/Default"));
            m.SetColor("_Color", c);
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", c);
            m.mainTexture = White;
            cache[k] = m;
            return m;
        }

        public static Material Particle(bool additive)
        {
            string k = additive ? "pAdd" : "pAlpha";
            if (cache.TryGetValue(k, out Material cached) && cached != null) return cached;
            Shader sh = additive
                ? FindShader("KSP/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default")
                : FindShader("KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Sprites/Default");
            var m = new Material(sh);
            m.mainTexture = SoftDot;
            // The legacy particle shaders double _TintColor, so 0.5 grey leaves the texture's
            // colour and alpha unchanged.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            cache[k] = m;
            return m;
        }

        public static Texture2D White
        {
            get
            {
                if (white == null)
                {
                    // 4×4 without mipmaps is enough for a texture sampled as a constant white.
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var px = new Color[16];
                    for (int i = 0; i < 16; i++) px[i] = Color.white;
                    white.SetPixels(px);
                    white.Apply();
                    white.name = "es_white";
                }
                return white;
            }
        }

        /// <summary>Flight suit fabric: 128px ribbed weave over near-white with slight noise, so the suit colour reads.</summary>
        public static Texture2D Fabric
        {
            get
            {
                if (fabric == null)
                {
                    fabric = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "es_fabric" };
                    fabric.wrapMode = TextureWrapMode.Repeat;
                    // Fixed seed keeps the grain the same on every run.
                    var rnd = new System.Random(7);
                    var px = new Color[128 * 128];
                    for (int y = 0; y < 128; y++)
                        for (int x = 0; x < 128; x++)
                        {
                            float ty = Mathf.Repeat(y / 128f * 4f, 1f);
                            // The same four-ribs-per-tile formula as FabricHeight, mapped into
                            // 0.91..1.0 so the tint stays near white and the suit colour
                            // dominates.
                            float v = 0.91f + 0.09f * Mathf.Sqrt(Mathf.Max(0f, Mathf.Sin(ty * Mathf.PI)));
                            v *= 0.985f + 0.015f * (float)rnd.NextDouble();
                            px[y * 128 + x] = new Color(v, v, v, 1f);
                        }
                    fabric.SetPixels(px);
                    fabric.Apply(true);
                }
                return fabric;
            }
        }

        /// <summary>Panel face / strut: 256px metal plate with value-noise shading, joint lines every 128px and bolt dots.</summary>
        public static Texture2D Panel
        {
            get
            {
                if (panel == null)
                {
                    panel = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "es_panel" };
                    panel.wrapMode = TextureWrapMode.Repeat;
                    // One random stream first fills the 16×16 noise grid and then gives per-pixel
                    // grain, so reordering these steps changes the pattern.
                    var rnd = new System.Random(11);
                    var noise = new float[16, 16];
                    for (int i = 0; i < 16; i++) for (int j = 0; j < 16; j++) noise[i, j] = (float)rnd.NextDouble();
                    var px = new Color[256 * 256];
                    for (int y = 0; y < 256; y++)
                        for (int x = 0; x < 256; x++)
                        {
                            // bilinear value noise for the low-frequency panel shade variation
                            float u = x / 256f * 16f, v = y / 256f * 16f;
                            int xi = (int)u, yi = (int)v;
                            float fx = u - xi, fy = v - yi;
                            // This is a hand-written smoothstep, the same curve as
                            // Mathf.SmoothStep in HullMottle.
                            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
                            float n = Mathf.Lerp(Mathf.Lerp(noise[xi & 15, yi & 15], noise[(xi + 1) & 15, yi & 15], fx),
                                                 Mathf.Lerp(noise[xi & 15, (yi + 1) & 15], noise[(xi + 1) & 15, (yi + 1) & 15], fx), fy);
                            float c = 0.9f + 0.1f * n;
                            // The first column and row of each 128 px joint are darkened to 0.8
                            // and the next ones brightened by 6%, giving a groove with a lit edge
                            // over the PanelNormal seams.
                            if (x % 128 == 0 || y % 128 == 0) c *= 0.8f;          // joint lines
                            else if (x % 128 == 1 || y % 128 == 1) c *= 1.06f;
                            // Only the single pixel at each bolt centre is darkened; PanelNormal
                            // gives the same spots their raised shape.
                            if ((x % 64) == 6 || (x % 64) == 58)                   // bolt heads
                                if ((y % 64) == 6 || (y % 64) == 58) c *= 0.7f;
                            c *= 0.985f + 0.015f * (float)rnd.NextDouble();
                            px[y * 256 + x] = new Color(c, c, c, 1f);
                        }
                    panel.SetPixels(px);
                    panel.Apply(true);
                }
                return panel;
            }
        }

        /// <summary>Canvas: 64px near-white sheet with a 16px seam grid and a faint checker.</summary>
        public static Texture2D Canvas
        {
            get
            {
                if (canvas == null)
                {
                    canvas = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "es_canvas" };
                    canvas.wrapMode = TextureWrapMode.Repeat;
                    var px = new Color[64 * 64];
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 64; x++)
                        {
                            // Grid lines every 16 px at 0.86. The checker multiplies every other
                            // pixel by 0.97, so a seam pixel can drop to about 0.83.
                            float g = (x % 16 == 0 || y % 16 == 0) ? 0.86f : 1f;
                            if (((x ^ y) & 1) == 0) g *= 0.97f;
                            px[y * 64 + x] = new Color(g, g, g, 1f);
                        }
                    canvas.SetPixels(px);
                    canvas.Apply(true);
                }
                return canvas;
            }
        }

        /// <summary>Yellow and black high-visibility diagonal ejection stripes.</summary>
        public static Texture2D Stripes
        {
            get
            {
                if (stripes == null)
                {
                    stripes = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "es_stripes" };
                    stripes.wrapMode = TextureWrapMode.Repeat;
                    var px = new Color[64 * 64];
                    var yellow = new Color(1f, 0.82f, 0.08f);
                    var black = new Color(0.06f, 0.06f, 0.06f);
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 64; x++)
                            px[y * 64 + x] = (((x + y) / 16) % 2 == 0) ? yellow : black;
                    stripes.SetPixels(px);
                    stripes.Apply(true);
                }
                return stripes;
            }
        }

        /// <summary>Smoke puff sprite: 128px soft blob with a noise-eroded outline and top-lit shading.</summary>
        public static Texture2D Puff
        {
            get
            {
                if (puff == null)
                {
                    const int N = 128;
                    puff = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "es_puff" };
                    puff.wrapMode = TextureWrapMode.Clamp;
                    var px = new Color[N * N];
                    for (int y = 0; y < N; y++)
                        for (int x = 0; x < N; x++)
                        {
                            // Sampling at pixel centres keeps the blob symmetric about the middle
                            // of the texture.
                            float u = (x + 0.5f) / N, v = (y + 0.5f) / N;
                            float cx = u * 2f - 1f, cy = v * 2f - 1f;
                            // noisy outline: multi-octave perlin
                            float noise = 0f, amp = 0.5f, freq = 3f;
                            for (int o = 0; o < 4; o++)
                            {
                                // Offsets per octave decorrelate the octaves. The amplitudes sum
                                // to at most 0.9375, so noise averages about 0.47, and subtracting
                                // 0.47 below moves the radius both ways.
                                noise += amp * Mathf.PerlinNoise(u * freq + 11.3f * o, v * freq + 7.1f * o);
                                amp *= 0.5f; freq *= 2.1f;
                            }
                            // Noise above its mean pulls pixels inward and noise below it pushes
                            // them outward, which erodes the outline.
                            float r = Mathf.Sqrt(cx * cx + cy * cy) + (0.47f - noise) * 0.6f;
                            // Fully opaque up to a distorted radius of 0.57 and fully transparent
                            // from 0.92, with smoothstep between.
                            float a = Mathf.Clamp01((0.92f - r) / 0.35f);
                            a = a * a * (3f - 2f * a);
                            // cy grows toward the top of the image, so the upper part is lighter:
                            // the shade ranges from 0.74 to 1.0.
                            float shade = 0.74f + 0.26f * Mathf.Clamp01(0.5f + cy * 0.55f + (noise - 0.47f) * 0.9f);
                            px[y * N + x] = new Color(shade, shade, shade, a * Mathf.Clamp01(0.7f + noise * 0.6f));
                        }
                    puff.SetPixels(px);
                    puff.Apply(true);
                }
                return puff;
            }
        }

        public static Texture2D SoftDot
        {
            get
            {
                if (soft == null)
                {
                    soft = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "es_soft" };
                    soft.wrapMode = TextureWrapMode.Clamp;
                    var px = new Color[64 * 64];
                    var rnd = new System.Random(3);
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 64; x++)
                        {
                            float dx = (x + 0.5f) / 64f * 2f - 1f;
                            float dy = (y + 0.5f) / 64f * 2f - 1f;
                            float r = Mathf.Sqrt(dx * dx + dy * dy);
                            // Alpha is 1 at the centre and 0 from radius 1 outward, so the corners
                            // are fully transparent. White RGB leaves the colour to the material
                            // or particle tint.
                            float a = Mathf.Clamp01(1f - r);
                            a = a * a * (3f - 2f * a);            // smoothstep falloff
                            // Fixed-seed grain scales alpha by 0.85..1.0 so the dot is not
                            // perfectly smooth.
                            a *= 0.85f + 0.15f * (float)rnd.NextDouble();
                            px[y * 64 + x] = new Color(1f, 1f, 1f, a);
                        }
                    soft.SetPixels(px);
                    soft.Apply(true);
                }
                return soft;
            }
        }

        /// <summary>
        /// Lazily built textures: each stays null until its getter first runs. Because the getters
        /// compare with null, a destroyed texture is rebuilt on the next access.
        /// </summary>
        static Texture2D fabric, stripes, soft, white, canvas, fabricN, panelN, ejectDecal;
        static Texture2D hullStock, hullReStock, hullStockN, hullReStockN, panel, puff;
        /// <summary>
        /// 16×16 value-noise grid for HullMottle, filled once from a fixed seed and shared by both
        /// hull variants.
        /// </summary>
        static float[,] hullNoise;
        static Texture2D flameCore, flameBody;
    }
}
