/*
 * Draws a mushroom silhouette into a 128x128 texture and caches two sprites: a plain white one and
 * a red one with a soft halo. Each call first builds a boolean mask from simple shapes, a stem
 * ellipse, a tapered stalk, a flared keel and a half-ellipse cap with round holes, and then paints
 * pixels from that mask. The mask is built with x running along the mushroom and is written
 * transposed, so the cap ends up at the top of the image.
 */
using UnityEngine;

namespace UltraSlop
{
    public static class MushroomIconHelper
    {
        /// <summary>
        /// Unity's null check also treats a destroyed sprite as null, so a destroyed cached sprite
        /// is generated again on the next call.
        /// </summary>
        private static Sprite cachedIcon;
        private static Sprite cachedGlow;

        public static Sprite GetMushroomIcon()
        {
            if (cachedIcon != null) return cachedIcon;
            cachedIcon = GenerateIconSprite(false);
            return cachedIcon;
        }

        public static Sprite GetMushroomGlowIcon()
        {
            if (cachedGlow != null) return cachedGlow;
            cachedGlow = GenerateIconSprite(true);
            return cachedGlow;
        }

        private static Sprite GenerateIconSprite(bool isGlow)
        {
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            // Clear background to transparent
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.clear;

            // The mask is built with x running along the mushroom from stem to cap;
            // it is written transposed so the cap ends up at the top of the icon.
            int cx = size / 2;
            // The centre line across the mushroom: y = 64, so dy runs from -64 to 63.
            float cy = cx;

            // 1. Spots cut out of the cap
            float[,] sensors = new float[,] {
                {64f, 94f, 5.5f}, // N
                {46f, 82f, 6.0f}, // NW
                {82f, 82f, 6.0f}, // NE
                {64f, 71f, 6.5f}, // S
                {32f, 66f, 5.0f}, // W
                {96f, 66f, 5.0f}, // E
                {49f, 61f, 4.0f}, // SW
                {79f, 61f, 4.0f}  // SE
            };
            // Each row holds a position across the mushroom (compared with y), a position along it
            // (compared with x) and a radius. For example, the first row clears every cap pixel
            // within 5.5 of (y=64, x=94).
            int sensorCount = sensors.GetLength(0);

            bool[,] maskBody = new bool[size, size];

            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    float dy = y - cy;
                    bool inBody = false;

                    // Stem base
                    if (x >= 16 && x <= 24)
                    {
                        // The base is an ellipse centred at x = 20 with a half-width of 4 along
                        // the mushroom and 14 across it, so column 20 covers y = 50 to 78.
                        float pdx = (x - 20f) / 4.0f;
                        float pdy = dy / 14.0f;
                        if ((pdx * pdx) + (pdy * pdy) <= 1.0f) inBody = true;
                    }
                    if (x >= 22 && x <= 53)
                    {
                        // The stalk's half-height is 12 at both ends and 9.5 at the middle, where
                        // r = 0.5 and sin = 1, which gives a waisted stalk.
                        float r = (x - 22f) / 31.0f;
                        float upperHeight = 12.0f - 2.5f * Mathf.Sin(r * Mathf.PI);
                        if (Mathf.Abs(dy) <= upperHeight) inBody = true;

                        // Lower keel connecting to cap
                        if (x >= 38 && x <= 44)
                        {
                            // The keel's half-height drops from 22 at x = 38 to 12 at x = 44, so
                            // the stalk flares out wide just before the cap.
                            float k = (x - 38f) / 6.0f;
                            float lowerHeight = 12.0f + 10.0f * (1.0f - k);
                            if (Mathf.Abs(dy) <= lowerHeight) inBody = true;
                        }
                    }
                    else if (x >= 56 && x <= 108)
                    {
                        // The cap is a half-ellipse with its flat side at x = 56. At x = 82, r =
                        // 0.5 and halfH = 46 × 0.866 ≈ 39.8. At x = 108 it closes to a point.
                        // Columns 54 and 55 belong to neither the stalk branch nor the cap branch,
                        // so they stay empty.
                        float r = (x - 56f) / 52.0f;
                        if (r <= 1.0f)
                        {
                            float halfH = 46.0f * Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - r * r));
                            // The cap's inner edge is curved: minX is 59 on the centre line and 56
                            // at |dy| = 46.
                            float minX = 56.0f + 3.0f * (1.0f - (Mathf.Abs(dy) / 46.0f) * (Mathf.Abs(dy) / 46.0f));
                            if (Mathf.Abs(dy) <= halfH && x >= minX)
                            {
                                inBody = true;
                                for (int s = 0; s < sensorCount; s++)
                                {
                                    float sdx = y - sensors[s, 0];
                                    float sdy = x - sensors[s, 1];
                                    float sr = sensors[s, 2];
                                    if ((sdx * sdx) + (sdy * sdy) <= (sr * sr))
                                    {
                                        inBody = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The mask is indexed [y, x], and pixels use x * size + y. Because SetPixels
                    // is row-major, x becomes the texture row.
                    maskBody[y, x] = inBody;
                }
            }

            if (!isGlow)
            {
                // Solid white silhouette for clean in-game icon usage
                for (int x = 0; x < size; x++)
                {
                    for (int y = 0; y < size; y++)
                    {
                        if (maskBody[y, x])
                        {
                            pixels[x * size + y] = Color.white;
                        }
                    }
                }
            }
            else
            {
                // Glow version: red aura around the silhouette
                Color glowColor = new Color(1.0f, 0.35f, 0.35f, 1.0f);
                for (int x = 0; x < size; x++)
                {
                    for (int y = 0; y < size; y++)
                    {
                        if (maskBody[y, x])
                        {
                            pixels[x * size + y] = glowColor;
                        }
                        else
                        {
                            // Calculate distance to body for the aura
                            float minDistSqr = 999f;
                            // Scans a 9x9 neighbourhood for the nearest mask pixel. If none is
                            // found, the value stays at 999 (a distance of about 31.6), which is
                            // beyond the glow radius, so the pixel stays clear.
                            for (int nx = -4; nx <= 4; nx++)
                            {
                                int checkX = x + nx;
                                if (checkX < 0 || checkX >= size) continue;
                                for (int ny = -4; ny <= 4; ny++)
                                {
                                    int checkY = y + ny;
                                    if (checkY < 0 || checkY >= size) continue;
                                    if (maskBody[checkY, checkX])
                                    {
                                        float d = (nx * nx) + (ny * ny);
                                        if (d < minDistSqr) minDistSqr = d;
                                    }
                                }
                            }

                            float minDist = Mathf.Sqrt(minDistSqr);
                            float glowRadius = 3.5f;
                            if (minDist <= glowRadius)
                            {
                                // Alpha falls off linearly and is capped at 0.85: a distance of 1
                                // gives (1 - 1/3.5) × 0.85 ≈ 0.61, and a distance of 3 gives about
                                // 0.12. Offsets of 4 are always farther than 3.5 and add no glow.
                                float a = Mathf.Clamp01(1.0f - minDist / glowRadius) * 0.85f;
                                pixels[x * size + y] = new Color(glowColor.r, glowColor.g, glowColor.b, a);
                            }
                        }
                    }
                }
            }

            tex.SetPixels(pixels);
            // Apply uploads the pixel array to the GPU; without it the sprite would not show the
            // new pixels.
            tex.Apply();

            // The pivot is at the centre, and at 100 pixels per unit the sprite is 1.28 units
            // wide.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
