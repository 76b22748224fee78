/*
 * Builds two 128×128 sprites in code by filling a colour array and uploading it to a texture, and
 * returns each through a lazily filled static cache. The plain icon is drawn in three passes over
 * one array: green leaf lobes, then a tilted joint that overwrites them where they overlap, then
 * smoke blended on top. The glow icon is an orange disc with a soft green halo. Rows run bottom to
 * top, as SetPixels expects, so a larger y is higher in the sprite.
 */
using System.IO;
using UnityEngine;

namespace UltraSlop
{
    public static class JointIconHelper
    {
        private static Sprite cachedIcon;
        private static Sprite cachedGlowIcon;

        public static Sprite GetJointIcon()
        {
            // The null check uses Unity's overloaded equality, so a destroyed sprite also counts
            // as missing and is rebuilt; otherwise every call returns the same instance.
            if (cachedIcon == null)
            {
                cachedIcon = GenerateJointIconSprite(false);
            }
            return cachedIcon;
        }

        public static Sprite GetJointGlowIcon()
        {
            if (cachedGlowIcon == null)
            {
                cachedGlowIcon = GenerateJointIconSprite(true);
            }
            return cachedGlowIcon;
        }

        private static Sprite GenerateJointIconSprite(bool isGlow)
        {
            int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];

            // Background is fully transparent
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Color.clear;
            }

            if (!isGlow)
            {
                // CANNABIS BUNDLE SPROUT (green leaves)
                Vector2 stemBase = new Vector2(64f, 44f);
                // Parallel arrays: entry i gives one leaf's angle from vertical in degrees, its
                // length, and its half-width at the widest point, in pixels; the centre leaf is
                // longest and the other pairs mirror each other.
                float[] angles = { 0f, -28f, 28f, -56f, 56f, -80f, 80f };
                float[] lengths = { 54f, 46f, 46f, 36f, 36f, 24f, 24f };
                float[] widths = { 13f, 11f, 11f, 9f, 9f, 7f, 7f };

                Color leafColor = new Color(0.22f, 0.88f, 0.36f, 0.85f); // Fire green semi-transparent
                Color leafOutline = new Color(0.06f, 0.35f, 0.12f, 0.95f); // Dark emerald outline

                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 pixelPos = new Vector2(x, y);
                        // Sentinel larger than any real distance; if no leaf covers the pixel it
                        // stays 999 and fails the 2.2 test below.
                        float minDistToLeaf = 999f;
                        float bestU = 0f;

                        for (int i = 0; i < angles.Length; i++)
                        {
                            float angRad = angles[i] * Mathf.Deg2Rad;
                            // Angle 0 gives (0, 1), straight up; positive angles lean right
                            // because x uses the sine.
                            Vector2 dir = new Vector2(Mathf.Sin(angRad), Mathf.Cos(angRad));
                            Vector2 d = pixelPos - stemBase;
                            float u = Vector2.Dot(d, dir);

                            // u is the distance along this leaf's axis; pixels behind the stem
                            // base or past the tip are not tested against this leaf.
                            if (u > 0f && u <= lengths[i])
                            {
                                float uNorm = u / lengths[i];
                                Vector2 proj = d - dir * u;
                                // The half-width follows a sine arch, zero at both ends and full
                                // at mid-length, giving a pointed lens shape; for the 54 px centre
                                // leaf at u = 27 it is the full 13 px.
                                float currentWidth = widths[i] * Mathf.Sin(uNorm * Mathf.PI);
                                // Negative inside the leaf and positive outside; the smallest
                                // value over all leaves decides the pixel, and bestU comes from
                                // that same leaf.
                                float distToCenter = proj.magnitude - currentWidth;

                                if (distToCenter < minDistToLeaf)
                                {
                                    minDistToLeaf = distToCenter;
                                    bestU = uNorm;
                                }
                            }
                        }

                        // Pixels up to 2.2 px outside the nearest leaf edge become outline; pixels
                        // inside become fill.
                        if (minDistToLeaf <= 2.2f)
                        {
                            if (minDistToLeaf > 0f)
                            {
                                pixels[y * size + x] = leafOutline;
                            }
                            else
                            {
                                // Brightness rises from 0.85 at the base to 1.05 at the tip;
                                // multiplying a Color scales alpha too, so fill alpha runs from
                                // about 0.72 to 0.89.
                                float grad = Mathf.Lerp(0.85f, 1.05f, bestU);
                                pixels[y * size + x] = leafColor * grad;
                            }
                        }
                    }
                }

                // JOINT PAPER (tilted 45deg)
                Vector2 jStart = new Vector2(24f, 24f);
                Vector2 jEnd = new Vector2(98f, 98f);
                Vector2 jVec = jEnd - jStart;
                Vector2 jNorm = jVec.normalized;
                // About 104.7 px, the diagonal of a 74 px square.
                float jLen = Vector2.Distance(jStart, jEnd);
                float jRad = 7.2f;

                Color paperTan = new Color(0.85f, 0.65f, 0.38f, 1.0f);
                Color paperCream = new Color(0.97f, 0.97f, 0.95f, 1.0f);
                Color filterTip = new Color(0.22f, 0.22f, 0.22f, 1.0f);
                Color jointCherry = new Color(1.0f, 0.38f, 0.05f, 1.0f);
                Color jointOutline = new Color(0.08f, 0.08f, 0.08f, 1.0f);

                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 d = new Vector2(x, y) - jStart;
                        float u = Vector2.Dot(d, jNorm);

                        // The range reaches 2 px before the start and 3 px past the end so the
                        // outline wraps the ends; those overhangs fall into the tan and cherry
                        // bands.
                        if (u >= -2f && u <= jLen + 3f)
                        {
                            Vector2 proj = d - jNorm * u;
                            float distToCenter = proj.magnitude;
                            // The radius tapers from 0.85× (about 6.1 px) at the start to 1.12×
                            // (about 8.1 px) at the far end.
                            float currentRad = jRad * Mathf.Lerp(0.85f, 1.12f, Mathf.Clamp01(u / jLen));

                            if (distToCenter <= currentRad + 2f)
                            {
                                if (distToCenter > currentRad)
                                {
                                    pixels[y * size + x] = jointOutline;
                                }
                                else
                                {
                                    float uNorm = u / jLen;
                                    Color col;

                                    // Bands along the length: the first 24% is tan, cream up to
                                    // 88%, a dark strip up to 94%, and the glowing tip beyond.
                                    if (uNorm < 0.24f)
                                        col = paperTan;
                                    else if (uNorm < 0.88f)
                                        col = paperCream;
                                    else if (uNorm < 0.94f)
                                        col = filterTip;
                                    else
                                        col = jointCherry;

                                    // Shading is 1 on the axis and 0.55 at the rim; it also scales
                                    // alpha, so rim pixels are partly transparent.
                                    float edgeShade = Mathf.Clamp01(1f - (distToCenter / currentRad) * 0.45f);
                                    pixels[y * size + x] = col * edgeShade;
                                }
                            }
                        }
                    }
                }

                // Draw rising smoke wisps at joint cherry tip
                Vector2 cherryPos = jEnd;
                // Only rows above the cherry are touched; heightSmoke then limits the wisp to rows
                // 98 to 126, running from 0 at the tip to 1 at the top.
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 pixelPos = new Vector2(x, y);
                        if (pixelPos.y > cherryPos.y - 2f)
                        {
                            float heightSmoke = (pixelPos.y - cherryPos.y) / 28f;
                            if (heightSmoke >= 0f && heightSmoke <= 1f)
                            {
                                // The wisp centre drifts right and wobbles more with height; at
                                // heightSmoke 0.5 (row 112) it sits near x = 105.4.
                                float curve = cherryPos.x + Mathf.Sin(heightSmoke * 5f) * 8f * heightSmoke + heightSmoke * 10f;
                                float xDist = Mathf.Abs(pixelPos.x - curve);
                                if (xDist < 3.5f)
                                {
                                    // Opacity fades with height and with horizontal distance from
                                    // the wisp centre, peaking at 0.7; Color.Lerp also raises
                                    // alpha, so smoke shows over transparent background.
                                    float alpha = Mathf.Clamp01(1f - heightSmoke) * Mathf.Clamp01((3.5f - xDist) / 3.5f) * 0.7f;
                                    Color current = pixels[y * size + x];
                                    pixels[y * size + x] = Color.Lerp(current, new Color(0.88f, 0.95f, 0.88f, 1f), alpha);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // FLOATING SPORE PARTICLE GLOW
                Vector2 sporePos = new Vector2(98f, 98f);
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Vector2 pixelPos = new Vector2(x, y);
                        float dist = Vector2.Distance(pixelPos, sporePos);
                        if (dist < 32f)
                        {
                            // The orange disc overwrites the pixel, its alpha falling from 0.95 at
                            // the centre to 0 at radius 32 along a 1.8 power curve.
                            float alpha = Mathf.Pow(Mathf.Clamp01(1f - dist / 32f), 1.8f);
                            pixels[y * size + x] = new Color(1f, 0.45f, 0.12f, alpha * 0.95f);
                        }
                        float distCenter = Vector2.Distance(pixelPos, new Vector2(64, 64));
                        if (distCenter < 48f)
                        {
                            // The green halo is blended over whatever is already there at up to
                            // 40%; the exact centre lies outside the orange disc and ends as
                            // (0.08, 0.4, 0.16, 0.4).
                            float outerAlpha = Mathf.Pow(Mathf.Clamp01(1f - distCenter / 48f), 2.2f) * 0.4f;
                            Color cur = pixels[y * size + x];
                            pixels[y * size + x] = Color.Lerp(cur, new Color(0.2f, 1.0f, 0.4f, 1.0f), outerAlpha);
                        }
                    }
                }
            }

            tex.SetPixels(pixels);
            // SetPixels only changes the CPU copy; Apply uploads it so the sprite shows the
            // drawing.
            tex.Apply();

            // Pivot at the centre, with the whole texture as the sprite rectangle.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
