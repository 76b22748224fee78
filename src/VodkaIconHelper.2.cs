/*
 * Builds the vodka weapon's HUD sprites procedurally: a 128×128 RGBA texture with a bottle
 * silhouette drawn row by row, in either a normal or a glow colour set. Each public getter
 * generates its sprite on first call and caches it in a static field. It regenerates only when the
 * cached sprite compares equal to null, as a destroyed Unity object does.
 */
using UnityEngine;

namespace UltraSlop
{
    public static class VodkaIconHelper
    {
        private static Sprite cachedIcon;
        private static Sprite cachedGlowIcon;

        public static Sprite GetVodkaIcon()
        {
            if (cachedIcon == null)
            {
                cachedIcon = GenerateVodkaIconSprite(false);
            }
            return cachedIcon;
        }

        public static Sprite GetVodkaGlowIcon()
        {
            if (cachedGlowIcon == null)
            {
                cachedGlowIcon = GenerateVodkaIconSprite(true);
            }
            return cachedGlowIcon;
        }

        private static Sprite GenerateVodkaIconSprite(bool isGlow)
        {
            // Rows count up from the bottom, since SetPixels fills from the lower-left corner, so
            // low y is the bottle's base and rows 107 to 114 form the cap.
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[size * size];
            // Every pixel starts transparent, so anything outside the silhouette stays
            // see-through.
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Color.clear;
            }

            Color mainColor = isGlow ? new Color(0.3f, 1f, 0.7f, 0.9f) : new Color(0.75f, 0.92f, 0.85f, 0.95f);
            Color highlight = isGlow ? new Color(0.5f, 1f, 0.8f, 1f) : new Color(0.95f, 0.95f, 0.95f, 1f);
            Color labelColor = isGlow ? new Color(1f, 0.6f, 0.6f, 1f) : new Color(0.85f, 0.15f, 0.15f, 1f);
            Color capColor = isGlow ? new Color(1f, 0.8f, 0.4f, 1f) : new Color(0.9f, 0.2f, 0.2f, 1f);

            int centerX = size / 2; // 64

            for (int y = 0; y < size; y++)
            {
                // Half-width per row: 18 for the body (rows 15–74), narrowing linearly across the
                // shoulder (75–91), 7 for the neck (92–107) and 8 for the cap (108–114). Other
                // rows stay 0 and are skipped.
                float width = 0;
                if (y >= 15 && y < 75)
                {
                    width = 18f;
                }
                else if (y >= 75 && y < 92)
                {
                    // Example: y = 83 gives t = 8/17 ≈ 0.47 and a half-width of about 12.8, so x
                    // runs from 51 to 77.
                    float t = (float)(y - 75) / (92 - 75);
                    width = Mathf.Lerp(18f, 7f, t);
                }
                else if (y >= 92 && y < 108)
                {
                    width = 7f;
                }
                else if (y >= 108 && y <= 114)
                {
                    width = 8f;
                }

                if (width <= 0) continue;

                // A half-width of 18 spans x from 46 to 82, which is 37 pixels; the bounds check
                // below keeps any row inside the texture.
                int xStart = Mathf.RoundToInt(centerX - width);
                int xEnd = Mathf.RoundToInt(centerX + width);

                for (int x = xStart; x <= xEnd; x++)
                {
                    if (x >= 0 && x < size)
                    {
                        Color col = mainColor;

                        // The cap colour starts at row 107, one row below the cap's wider span, so
                        // the top neck row is already cap-coloured.
                        if (y >= 107) // cap
                        {
                            col = capColor;
                        }
                        else if (y >= 35 && y <= 65) // label
                        {
                            // The label covers rows 35–65 within 15 pixels of the centre, with
                            // rows 47–53 as the stripe; body pixels outside it keep the main
                            // colour.
                            if (Mathf.Abs(x - centerX) <= 15)
                            {
                                if (y >= 47 && y <= 53) // bright red stripe
                                {
                                    col = labelColor;
                                }
                                else
                                {
                                    col = highlight;
                                }
                            }
                        }

                        // Outline edges
                        if (x == xStart || x == xEnd || y == 15 || y == 114)
                        {
                            // The first and last pixel of each row, plus all of rows 15 and 114,
                            // get the outline colour, which overrides the cap and label colours.
                            col = isGlow ? new Color(0.2f, 1f, 0.6f, 1f) : new Color(0.15f, 0.3f, 0.25f, 1f);
                        }

                        pixels[y * size + x] = col;
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
