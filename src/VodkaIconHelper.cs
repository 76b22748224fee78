/*
 * Builds the bottle icon sprites in code instead of loading them. Each getter draws its variant
 * once into a 128×128 RGBA texture and keeps the resulting Sprite in a static field, so later
 * calls return the same object. Both variants use one drawing routine, and the glow flag only
 * swaps the palette, so the two icons always have the same shape.
 */
using System.IO;
using UnityEngine;

namespace UltraSlop
{
    public static class VodkaIconHelper
    {
        /// <summary>
        /// Each cache is filled on first request. Unity's overloaded null check also treats a
        /// destroyed sprite as null, so the getter then draws a fresh one.
        /// </summary>
        private static Sprite cachedIcon;
        private static Sprite cachedGlowIcon;

        public static Sprite GetVodkaIcon()
        {
            if (cachedIcon == null)
            {
                cachedIcon = GenerateVodkaIconSprite(isGlow: false);
            }
            return cachedIcon;
        }

        public static Sprite GetVodkaGlowIcon()
        {
            if (cachedGlowIcon == null)
            {
                cachedGlowIcon = GenerateVodkaIconSprite(isGlow: true);
            }
            return cachedGlowIcon;
        }

        private static Sprite GenerateVodkaIconSprite(bool isGlow)
        {
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;

            // Every pixel starts fully transparent, so anything outside the bottle's rows and
            // columns stays see-through in the sprite.
            Color[] pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Color.clear;
            }

            // Колір палітри
            Color bottleFill = isGlow ? new Color(0.30f, 1.00f, 0.70f, 0.9f) : new Color(0.75f, 0.92f, 0.85f, 0.95f);
            Color bottleOutline = isGlow ? new Color(0.50f, 1.00f, 0.80f, 1.0f) : new Color(0.95f, 0.95f, 0.95f, 1f);
            Color labelRed = isGlow ? new Color(1.00f, 0.60f, 0.60f, 1.0f) : new Color(0.85f, 0.15f, 0.15f, 1f);
            Color capGold = isGlow ? new Color(1.00f, 0.80f, 0.40f, 1.0f) : new Color(0.9f, 0.2f, 0.2f, 1f);

            int midX = 64;

            // Пляшка (Centered exactly)
            for (int y = 0; y < size; y++)
            {
                // A half-width of zero means the row is outside the bottle and is skipped. Rows
                // map as body 15–74, shoulders 75–91, neck 92–107 and cap 108–114; rows 0–14 and
                // 115–127 stay empty. Texture rows count up from the bottom, so the cap sits at
                // the top of the icon.
                float halfWidth = 0f;
                if (y >= 15 && y < 75) // Тіло
                {
                    halfWidth = 18f;
                }
                else if (y >= 75 && y < 92) // Плечі
                {
                    // The shoulders taper linearly from the body half-width to the neck's. For y =
                    // 83, t = 8/17 ≈ 0.47 and halfWidth ≈ 12.8, which rounds to columns 51 through
                    // 77.
                    float t = (y - 75f) / 17f;
                    halfWidth = Mathf.Lerp(18f, 7f, t);
                }
                else if (y >= 92 && y < 108) // Горло
                {
                    halfWidth = 7f;
                }
                else if (y >= 108 && y <= 114) // Кришка
                {
                    halfWidth = 8f;
                }

                if (halfWidth > 0)
                {
                    int xStart = Mathf.RoundToInt(midX - halfWidth);
                    int xEnd = Mathf.RoundToInt(midX + halfWidth);

                    for (int x = xStart; x <= xEnd; x++)
                    {
                        if (x >= 0 && x < size)
                        {
                            Color cur = bottleFill;
                            // Row 107 still has the neck width but already takes the cap colour,
                            // so the cap band is one row taller than its own width range.
                            if (y >= 107)
                            {
                                cur = capGold;
                            }
                            else if (y >= 35 && y <= 65 && Mathf.Abs(x - midX) <= 15)
                            {
                                // The label patch covers rows 35–65 within 15 columns of the
                                // centre (49 to 79), inside the body's columns 46 to 82. A
                                // coloured stripe runs across rows 47–53, and the rest of the
                                // patch uses the outline colour.
                                if (y >= 47 && y <= 53)
                                {
                                    cur = labelRed;
                                }
                                else
                                {
                                    cur = bottleOutline;
                                }
                            }

                            // The edge colour overrides every other colour: it covers the first
                            // and last column of each painted row plus the whole bottom row (15)
                            // and top row (114).
                            if (x == xStart || x == xEnd || y == 15 || y == 114)
                            {
                                cur = isGlow ? new Color(0.20f, 1.00f, 0.60f, 1.0f) : new Color(0.15f, 0.30f, 0.25f, 1f);
                            }
                            pixels[y * size + x] = cur;
                        }
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            // The pivot is at the centre of the full 128×128 texture, and pixels per unit are left
            // at Unity's default.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
