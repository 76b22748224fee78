/*
 * Builds a 64x64 point-filtered sprite once and caches it in LidarSprite. It starts fully
 * transparent. If a first vanilla icon is supplied and readable, that icon is resampled into it.
 * Otherwise three white rectangles are painted, and then three arc bands and five small dots are
 * drawn on top. Any exception is logged and leaves LidarSprite null, so a later call can try
 * again.
 */
using System;
using UnityEngine;

namespace UltraSlop
{
    public static class LidarIconHelper
    {
        public static Sprite LidarSprite { get; private set; }

        public static void InitLidarSprite(Sprite[] vanillaIcons = null)
        {
            // Once the sprite exists, later calls return here and any vanillaIcons they pass are
            // ignored.
            if (LidarSprite != null) return;
            try
            {
                int texSize = 64;
                Texture2D tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;

                Color clear = new Color(0, 0, 0, 0);
                Color white = Color.white;

                // Isi tex 64x64 pakai clear bg.
                for (int y = 0; y < texSize; y++)
                    for (int x = 0; x < texSize; x++)
                        tex.SetPixel(x, y, clear);

                // Salin pola vanilla.
                bool didVanilla = false;
                // Only the first array element is used, and the copy happens only if it has a
                // texture.
                if (vanillaIcons != null && vanillaIcons.Length > 0 && vanillaIcons[0] != null && vanillaIcons[0].texture != null)
                {
                    try
                    {
                        Texture2D vTex = vanillaIcons[0].texture;
                        Color[] vPixels = vTex.GetPixels();
                        // GetPixels throws on a texture that is not CPU-readable. That exception
                        // is caught below, and the drawn fallback is used instead.
                        if (vPixels != null && vPixels.Length == vTex.width * vTex.height)
                        {
                            // Rescale via bilinear kalau ukuran beda
                            for (int y = 0; y < texSize; y++)
                            {
                                for (int x = 0; x < texSize; x++)
                                {
                                    float u = (float)x / texSize;
                                    // u and v run from 0 to 63/64. Sampling is bilinear in
                                    // normalised coordinates, so any source size maps onto the
                                    // 64x64 grid.
                                    float v = (float)y / texSize;
                                    Color c = vTex.GetPixelBilinear(u, v);
                                    tex.SetPixel(x, y, c);
                                }
                            }
                            didVanilla = true;
                        }
                    }
                    catch { didVanilla = false; }
                }

                if (!didVanilla)
                {
                    // Fallback: gambar bentuk manual.
                    for (int y = 14; y <= 34; y++)
                        for (int x = 14; x <= 32; x++)
                            tex.SetPixel(x, y, white);

                    for (int y = 4; y <= 16; y++)
                        for (int x = 18; x <= 28; x++)
                            tex.SetPixel(x, y, white);

                    for (int y = 18; y <= 26; y++)
                        for (int x = 8; x <= 16; x++)
                        {
                            tex.SetPixel(x, y, white);
                        }
                }

                // Gambar point cloud mini-glyph di atas ikon.
                // Pakai 3 arc.
                Vector2 ptCenter = new Vector2(23, 24);
                DrawArc(tex, ptCenter, 15f, 18f, 35f, 125f, white);
                DrawArc(tex, ptCenter, 22f, 25f, 35f, 125f, white);
                DrawArc(tex, ptCenter, 29f, 32f, 35f, 125f, white);

                // Mini points di pinggiran arc (menyimbolkan titik LIDAR).
                DrawPoint(tex, 36, 44, white);
                // Each call paints a 3x3 block centred on the given pixel. The block is clipped,
                // so the dot at x = 3 stays inside the texture.
                DrawPoint(tex, 10, 44, white);
                DrawPoint(tex, 23, 56, white);
                DrawPoint(tex, 44, 32, white);
                DrawPoint(tex, 3, 32, white);

                // Selesai gambar - commit ke GPU.
                tex.Apply();
                // Marks the texture, and the sprite below, as hidden and not saved, which also
                // keeps them from being unloaded as unused assets.
                tex.hideFlags = HideFlags.HideAndDontSave;

                // Uses the whole texture, a centre pivot and 100 pixels per world unit.
                LidarSprite = Sprite.Create(tex, new Rect(0, 0, texSize, texSize), new Vector2(0.5f, 0.5f), 100f);
                LidarSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Failed to create LIDAR sprite: {ex}");
            }
        }

        private static void DrawPoint(Texture2D tex, int px, int py, Color col)
        {
            // The bounds check lets dots near an edge be partly drawn instead of throwing.
            for (int yy = py - 1; yy <= py + 1; yy++)
                for (int xx = px - 1; xx <= px + 1; xx++)
                    if (xx >= 0 && xx < tex.width && yy >= 0 && yy < tex.height)
                        tex.SetPixel(xx, yy, col);
        }

        /// <summary>
        /// Tests every pixel of a square texture (width is used for both axes) against a ring and
        /// an angle range. Angles are normalised to 0–360, so a range that crosses 0° cannot be
        /// expressed. Example: pixel (23, 47) with centre (23, 24) has distance 23 at 90°, so the
        /// 22–25 band paints it.
        /// </summary>
        private static void DrawArc(Texture2D tex, Vector2 center, float minRadius, float maxRadius, float startAngle, float endAngle, Color col)
        {
            int size = tex.width;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center.x;
                    float dy = y - center.y;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    if (dist >= minRadius && dist <= maxRadius)
                    {
                        float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                        if (angle < 0) angle += 360f;

                        if (angle >= startAngle && angle <= endAngle)
                        {
                            tex.SetPixel(x, y, col);
                        }
                    }
                }
            }
        }
    }
}
