/*
 * Serves as the BepInEx entry point. Awake publishes the instance and logger, loads the config,
 * creates the persistent manager objects, loads saved data, and then applies each Harmony patch
 * class found in this assembly. Classes are patched one at a time, so a failing class is logged
 * and skipped while the rest still apply. LateUpdate and OnGUI tick several static systems each
 * frame, and OnDestroy resets them and removes this plugin's patches.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    [BepInDependency("com.eternalUnion.pluginConfigurator", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.lanbedor.ultrakill.ultraslop";
        public const string PLUGIN_NAME = "UltraSlop";
        public const string PLUGIN_VERSION = "1.3.1";

        private Harmony _harmony;

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The config is set up before any manager object or patch is created.
            PluginConfig.Init();

            GameObject leakManagerObject = new GameObject("UltraLeakManager");
            leakManagerObject.AddComponent<UltraLeakManager>();
            // Kept across scene loads so that only one manager exists for the whole session.
            DontDestroyOnLoad(leakManagerObject);

            GameObject flashbangObject = new GameObject("FlashbangManager");
            flashbangObject.AddComponent<FlashbangManager>();
            DontDestroyOnLoad(flashbangObject);

            HippieTripManager.EnsureInstance();
            MushroomSpeedManager.EnsureInstance();

            GameObject lidarObject = new GameObject("LidarPointCloud");
            lidarObject.AddComponent<LidarPointCloud>();
            DontDestroyOnLoad(lidarObject);

            ModSaveManager.Load();
            LidarUpgradeManager.LoadFromConfig();

            _harmony = new Harmony(PLUGIN_GUID);
            int patchClassCount = 0;
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only classes carrying a HarmonyPatch attribute, inherited ones included, are
                // processed and counted.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length != 0)
                {
                    try
                    {
                        _harmony.CreateClassProcessor(type).Patch();
                        patchClassCount++;
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"[Harmony] Error patching class {type.FullName}: {ex.Message}");
                    }
                }
            }

            Log.LogInfo($"{PLUGIN_NAME} v{PLUGIN_VERSION} loaded successfully with {patchClassCount} patch classes active!");
        }

        private void LateUpdate()
        {
            // These static systems have no update loop of their own and are ticked here once per
            // frame, after regular updates.
            UltraSlop.Patches.BloodOverchargeManager.Update();
            UltraSlop.Patches.BossReworkRuntime.Update();
            LidarHighlight.UpdateSharedCommandBuffer();
        }

        private void OnGUI()
        {
            LidarHighlight.DrawOnGUI();
        }

        private void OnDestroy()
        {
            MushroomSpeedManager.Instance?.ResetBoost();
            LidarHighlight.ClearAll();
            LidarChallengeEffect.Deactivate();
            // Unpatching by this plugin's own ID removes only its patches and leaves other mods'
            // patches in place.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
