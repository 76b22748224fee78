/*
 * Supplies weapon icon sprites, loading each from a PNG the first time it is asked for and caching
 * it in a static field. Each getter fills its field through LoadIconSprite. That method gets bytes
 * from LoadBytes, decodes them into a texture and wraps the whole image in a centred sprite.
 * LoadBytes looks in the assembly's embedded resources first and then in a few plugin folders on
 * disk.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx;

namespace UltraSlop
{
    public static class CleanerWeaponIconHelper
    {
        private static Sprite washerIcon;
        private static Sprite washerGlowIcon;
        private static Sprite vacuumIcon;
        private static Sprite vacuumGlowIcon;

        private static Sprite fishingRodIcon;
        private static Sprite fishingRodGlowIcon;

        private static Sprite soapIcon;
        private static Sprite soapGlowIcon;

        private static Sprite pillIcon;
        private static Sprite pillGlowIcon;

        public static Sprite GetWasherIcon()
        {
            // A failed load stores null, so the load is retried on every later call until it
            // succeeds.
            return washerIcon ?? (washerIcon = LoadIconSprite("Icon_Washer.png"));
        }

        public static Sprite GetWasherGlowIcon()
        {
            return washerGlowIcon ?? (washerGlowIcon = LoadIconSprite("Icon_Washer_Glow.png"));
        }

        public static Sprite GetVacuumIcon()
        {
            return vacuumIcon ?? (vacuumIcon = LoadIconSprite("Icon_Vacuum.png"));
        }

        public static Sprite GetVacuumGlowIcon()
        {
            return vacuumGlowIcon ?? (vacuumGlowIcon = LoadIconSprite("Icon_Vacuum_Glow.png"));
        }

        public static Sprite GetFishingRodIcon()
        {
            return fishingRodIcon ?? (fishingRodIcon = LoadIconSprite("Icon_FishingRod.png"));
        }

        public static Sprite GetFishingRodGlowIcon()
        {
            return fishingRodGlowIcon ?? (fishingRodGlowIcon = LoadIconSprite("Icon_FishingRod_Glow.png"));
        }

        public static Sprite GetSoapIcon()
        {
            return soapIcon ?? (soapIcon = LoadIconSprite("Icon_Soap.png"));
        }

        public static Sprite GetSoapGlowIcon()
        {
            return soapGlowIcon ?? (soapGlowIcon = LoadIconSprite("Icon_Soap_Glow.png"));
        }

        public static Sprite GetPillIcon()
        {
            return pillIcon ?? (pillIcon = LoadIconSprite("Icon_Pill.png"));
        }

        public static Sprite GetPillGlowIcon()
        {
            return pillGlowIcon ?? (pillGlowIcon = LoadIconSprite("Icon_Pill_Glow.png"));
        }

        private static Sprite LoadIconSprite(string fileName)
        {
            byte[] bytes = LoadBytes(fileName);
            if (bytes == null || bytes.Length == 0)
            {
                Debug.LogWarning("[UltraSlop] Could not load icon bytes for '" + fileName + "'");
                return null;
            }

            // The 2x2 size is a placeholder; LoadImage replaces it with the decoded image's own
            // size.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            if (tex.LoadImage(bytes))
            {
                // The rect covers the whole texture and the pivot is its centre.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            // Bytes that are not a decodable image give null without a warning.
            return null;
        }

        private static byte[] LoadBytes(string fileName)
        {
            // 1. Try embedded resources via Assembly
            Assembly asm = typeof(CleanerWeaponIconHelper).Assembly;
            string[] allResources = asm.GetManifestResourceNames();

            foreach (string res in allResources)
            {
                // Embedded names carry namespace and folder prefixes, so they are matched by
                // suffix, ignoring case, and the first match wins.
                if (res.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(res))
                    {
                        if (s != null)
                        {
                            byte[] data = new byte[s.Length];
                            s.Read(data, 0, data.Length);
                            return data;
                        }
                    }
                }
            }

            // 2. Try direct file read from BepInEx Plugin root
            string[] roots = new string[]
            {
                Path.Combine(Paths.PluginPath, "UltraSlop", "Assets", fileName),
                Path.Combine(Paths.PluginPath, "norvifen-UltraSlop", "Assets", fileName),
                Path.Combine(Application.dataPath, "..", "UltraSlop", "Assets", fileName)
            };

            // Paths are tried in order; missing files and read errors are skipped silently, and
            // null comes back when none work.
            foreach (string path in roots)
            {
                try
                {
                    if (File.Exists(path)) return File.ReadAllBytes(path);
                }
                catch { }
            }

            return null;
        }
    }
}
