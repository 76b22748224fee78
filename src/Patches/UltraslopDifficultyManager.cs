/*
 * Holds the rules of the custom difficulty. Layers 0 to 4 each map to one challenge and a short
 * label in English or Russian. Level-select panels and scenes are allowed or refused by level or
 * layer number. TryParseLayerFromScene splits names of the form "Level X-Y", and both the scene
 * check and the current-challenge lookup build on it. Scenes whose names do not start with "Level
 * " are always allowed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltraSlop.Patches
{
    public static class UltraslopDifficultyManager
    {
        public const int CustomDifficultyId = 6;
        public const int BaseVanillaDifficultyId = 4;

        public static bool IsActive
        {
            get { return ModSaveManager.UltraslopDifficultyActive; }
        }

        /// <summary>
        /// Layers 0 to 4 each get one challenge, and any other layer gets None, which matches
        /// IsLayerNumberAllowed.
        /// </summary>
        public static ChallengeMode GetChallengeForLayer(int layer)
        {
            switch (layer)
            {
                case 0: return ChallengeMode.Roomba;
                case 1: return ChallengeMode.CoinDing;
                case 2: return ChallengeMode.Ricochet;
                case 3: return ChallengeMode.PlanetarySystem;
                case 4: return ChallengeMode.Hippie;
                default: return ChallengeMode.None;
            }
        }

        /// <summary>
        /// Russian is used only when the language setting exists and is Russian. Layers out of
        /// range give an empty label.
        /// </summary>
        public static string GetChallengeShortLabel(int layer)
        {
            bool isRussian = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian;
            switch (layer)
            {
                case 0: return isRussian ? "РОБОТ-ПЫЛЕСОС" : "ROOMBA";
                case 1: return isRussian ? "МОНЕТКА ДИНЬ-ДИНЬ" : "COIN DING";
                case 2: return isRussian ? "РИКОШЕТ" : "RICOCHET";
                case 3: return isRussian ? "ПЛАНЕТАРНАЯ СИСТЕМА" : "PLANETARY";
                case 4: return isRussian ? "ХИППИ" : "HIPPIE";
                default: return string.Empty;
            }
        }

        public static bool IsLayerNumberAllowed(int layerNumber)
        {
            return layerNumber >= 0 && layerNumber <= 4;
        }

        public static bool IsLevelNumberAllowed(int levelNumber)
        {
            return levelNumber >= 1 && levelNumber <= 19;
        }

        internal static int _levelSelectUnlockScope;

        /// <summary>
        /// A panel with a positive levelNumber is judged by level, for example 19 is allowed and 20
        /// is not. Otherwise it is judged by the layer of its enclosing LayerSelect. A null panel,
        /// or one with neither, is allowed.
        /// </summary>
        public static bool IsPanelAllowed(LevelSelectPanel panel)
        {
            if (panel == null) return true;
            if (panel.levelNumber > 0)
            {
                return IsLevelNumberAllowed(panel.levelNumber);
            }

            LayerSelect layerSel = panel.GetComponentInParent<LayerSelect>();
            if (layerSel != null)
            {
                return IsLayerNumberAllowed(layerSel.layerNumber);
            }

            return true;
        }

        /// <summary>
        /// "Level 3-2" gives layer 3 and is not secret. "Level 1-S" is secret. "Level P-1" fails
        /// the int parse, leaving layer 0, but is still returned as a special scene. "Level 5" and
        /// "Level 3-" have no usable dash and return false.
        /// </summary>
        public static bool TryParseLayerFromScene(string sceneName, out int layer, out bool isSecretOrSpecial)
        {
            layer = -1;
            isSecretOrSpecial = false;
            if (string.IsNullOrEmpty(sceneName) || !sceneName.StartsWith("Level "))
                return false;

            string idPart = sceneName.Substring("Level ".Length);
            int dashIndex = idPart.IndexOf('-');
            if (dashIndex <= 0 || dashIndex >= idPart.Length - 1)
                return false;

            string layerPart = idPart.Substring(0, dashIndex);
            string tail = idPart.Substring(dashIndex + 1);

            if (!int.TryParse(layerPart, out layer))
            {
                isSecretOrSpecial = true;
                return true;
            }

            // Only a tail of exactly "S" or "E" counts, so "Level 1-ST" is not treated as secret.
            if (tail == "S" || tail == "E")
            {
                isSecretOrSpecial = true;
            }

            return true;
        }

        /// <summary>
        /// "-E" scenes are always refused, and "Level 4-S" is allowed. "Level 5-1" is refused
        /// because layer 5 is out of range. Names starting with "Level " that cannot be split are
        /// allowed.
        /// </summary>
        public static bool IsSceneAllowed(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return true;

            if (!sceneName.StartsWith("Level ")) return true;

            int layer;
            bool isSecret;
            if (TryParseLayerFromScene(sceneName, out layer, out isSecret))
            {
                if (layer < 0)
                    return false;

                if (sceneName.EndsWith("-E")) return false;

                return IsLayerNumberAllowed(layer);
            }

            return true;
        }

        /// <summary>
        /// Secret and special scenes get no challenge, and "Level 2-3" gives Ricochet.
        /// </summary>
        public static ChallengeMode GetChallengeForCurrentScene()
        {
            string scene = SceneHelper.CurrentScene;
            if (string.IsNullOrEmpty(scene) || !scene.StartsWith("Level "))
                return ChallengeMode.None;

            int layer;
            bool isSecret;
            if (TryParseLayerFromScene(scene, out layer, out isSecret))
            {
                if (isSecret) return ChallengeMode.None;
                return GetChallengeForLayer(layer);
            }

            return ChallengeMode.None;
        }
    }
}
