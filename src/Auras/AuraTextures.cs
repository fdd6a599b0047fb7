using System;
using UnityEngine;

namespace Auras
{
    /// <summary>
    /// The small textures the auras are made of - a glow, a spark, a petal, a puff of smoke, a ring - drawn in code
    /// the first time each is asked for.  They are plain white with an alpha, so a particle's colour tints them as
    /// it is drawn.
    /// </summary>
    internal static class AuraTextures
    {
        private static Texture2D s_glow, s_star, s_petal, s_smoke, s_circle;

        /// <summary>
        /// Built on first use and kept. Unity's bool test counts a destroyed texture as missing, so
        /// a texture destroyed since is built again.
        /// </summary>
        public static Texture2D Glow   => s_glow   ? s_glow   : s_glow   = Make("aura_glow",   128, 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            // Gaussian falloff: about 0.32 at r = 0.5 and 0.03 at r = 0.88, before the rim fade.
            return Mathf.Exp(-r * r * 4.5f) * Edge(r);
        });

        public static Texture2D Star   => s_star   ? s_star   : s_star   = Make("aura_star",   64,  64,  (x, y) =>
        {
            float r    = Mathf.Sqrt(x * x + y * y);
            float core = Mathf.Exp(-r * r * 60f);                          // a bright middle
            // One ray runs along each axis, making a four-pointed cross. Max rather than sum keeps
            // the crossing point from doubling up.
            float rays = Mathf.Max(Ray(x, y, 34f, 2.2f), Ray(y, x, 34f, 2.2f));
            float halo = 0.18f * Mathf.Exp(-r * r * 8f);
            return Mathf.Clamp01(core + rays + halo) * Edge(r);
        });

        public static Texture2D Petal  => s_petal  ? s_petal  : s_petal  = Make("aura_petal",  32,  32,  (x, y) =>
        {
            // y runs -0.9..0.9, so the last 0.1 at either end stays clear.
            float t = (y + 0.9f) / 1.8f;                                   // 0 at the stalk, 1 at the tip
            if (t <= 0f || t >= 1f) return 0f;
            // The widest point sits where t^0.75 = 0.5, at t ≈ 0.4, nearer the stalk than the tip.
            // It is 0.62 wide on each side there.
            float half = 0.62f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.75f)), 0.8f);
            float edge = Mathf.Clamp01((half - Mathf.Abs(x)) / 0.12f);     // soft along the length
            // Max keeps the division finite where the width runs to zero at the ends.
            float side = 0.75f + 0.25f * Mathf.Clamp01(Mathf.Abs(x) / Mathf.Max(half, 0.01f)); // a touch thicker at the edges
            return edge * side;
        });

        public static Texture2D Smoke  => s_smoke  ? s_smoke  : s_smoke  = Make("aura_smoke",  128, 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float n = 0.50f * Noise(x * 2.2f + 7.3f, y * 2.2f + 1.9f)
                    + 0.30f * Noise(x * 4.6f + 3.1f, y * 4.6f + 8.4f)
                    + 0.20f * Noise(x * 9.4f,        y * 9.4f  + 5.5f);
            // At the centre with n = 1 this is 1.25, clamped to 1. At r = 0.5 with n = 0.5 it is
            // 1.25 - 0.675 - 0.275 = 0.3.
            float a    = Mathf.Clamp01(1.25f - r * 1.35f - 0.55f * (1f - n));
            return a * a * Edge(r);                                        // squared: wisps melt instead of edging
        });

        public static Texture2D Circle => s_circle ? s_circle : s_circle = Make("aura_circle", 128, 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            // A sharp ring at r = 0.88 with a faint wider glow around it. The rim fade has barely
            // begun there (about 0.94).
            return Mathf.Clamp01(Band(r, 0.88f, 0.016f) + 0.22f * Band(r, 0.88f, 0.07f)) * Edge(r);
        });

        /// <summary>Fades the last stretch to 0 at the rim, so a sprite has no edge of its own.</summary>
        private static float Edge(float r)
        {
            // Smoothstep from r = 0.86 to 1. Corners beyond r = 1 clamp to 0.
            float t = Mathf.Clamp01((r - 0.86f) / 0.14f);
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>1 at <paramref name="at"/>, fading to 0 over <paramref name="width"/> either way.</summary>
        private static float Band(float r, float at, float width)
        {
            float d = (r - at) / width;
            return Mathf.Exp(-d * d);
        }

        /// <summary>
        /// One thin, bright ray through the middle: full length, fading away from the line, sharpest at the core.
        /// </summary>
        private static float Ray(float along, float across, float thin, float fade)
            => Mathf.Exp(-Mathf.Abs(across) * thin) * Mathf.Exp(-along * along * fade);

        /// <summary>Smooth value noise: random at the grid points, eased in between.</summary>
        private static float Noise(float x, float y)
        {
            int   xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi,  yf = y - yi;
            xf = xf * xf * (3f - 2f * xf);
            yf = yf * yf * (3f - 2f * yf);
            float a = Hash(xi,     yi), b = Hash(xi + 1, yi);
            float c = Hash(xi,     yi + 1), d = Hash(xi + 1, yi + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, xf), Mathf.Lerp(c, d, xf), yf);
        }

        /// <summary>A cheap, stable hash of a grid point, as 0..1.</summary>
        private static float Hash(int x, int y)
        {
            // The products wrap around on overflow. That is expected and only mixes the bits.
            int h = x * 374761393 + y * 668265263;
            // The unsigned shift brings in zeros, so negative values mix the same way as positive
            // ones.
            h = (h ^ (h >>> 13)) * 1274126177;
            // The low 16 bits over 65535 give 0..1, both ends included.
            return ((h ^ (h >>> 16)) & 0xFFFF) / 65535f;
        }

        /// <summary>
        /// Builds a white, alpha-carrying texture by calling <paramref name="alpha"/> at every pixel's position, in
        /// -1..1 across it.
        /// </summary>
        private static Texture2D Make(string name, int width, int height, Func<float, float, float> alpha)
        {
            var pixels = new Color32[width * height];
            for (int py = 0; py < height; py++)
            {
                // Pixel centres, never exactly -1 or 1. With 128 rows the first is -0.992.
                float y = (py + 0.5f) / height * 2f - 1f;
                for (int px = 0; px < width; px++)
                {
                    float x = (px + 0.5f) / width * 2f - 1f;
                    // The clamp here means an alpha function may return values outside 0..1.
                    pixels[py * width + px] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255f));
                }
            }
            // Clamp keeps the sprite's faded rim from picking up pixels of the opposite edge. The
            // mip chain is then filled in by Apply.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontSave };
            tex.SetPixels32(pixels);
            // The mips are rebuilt and the CPU copy is released, so the pixels cannot be read or
            // set again afterwards.
            tex.Apply(true, true);
            return tex;
        }
    }

    /// <summary>
    /// An aura's own child object.  Every frame it takes the wearer's position, with no rotation, and undoes its
    /// parent's scale so the aura keeps its own size.
    /// </summary>
    internal sealed class AuraAnchor : MonoBehaviour
    {
        private Transform _wearer;
        public Transform Wearer => _wearer;

        private void OnEnable()
        {
            // The wearer is looked up again each time this is enabled.
            _wearer = null;
            Follow();
        }

        private void LateUpdate() => Follow();

        private void Follow()
        {
            // A destroyed wearer also tests false, so it is looked up afresh.
            if (!_wearer)
            {
                var vis = GetComponentInParent<VisEquipment>();
                _wearer  = vis ? vis.transform : null;
                // With no VisEquipment above it, the anchor stays put until one appears.
                if (!_wearer) return;
            }

            Transform holder = transform.parent;
            if (holder)
            {
                Vector3 s = holder.lossyScale;
                // A zero axis would divide by zero. The last scale is kept instead. A parent
                // scaled 2 gives a local scale of 0.5.
                if (Mathf.Abs(s.x) > 1e-6f && Mathf.Abs(s.y) > 1e-6f && Mathf.Abs(s.z) > 1e-6f)
                    transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
            }

            // Identity rotation in world space, so the aura never turns with the wearer.
            transform.SetPositionAndRotation(_wearer.position, Quaternion.identity);
        }
    }
}
