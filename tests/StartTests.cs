/*
 * Starts the plug-in once and checks how it started. StartedPlugin is the collection fixture
 * shared by every class tagged with the Started plug-in collection. Test parallelization is
 * disabled for the whole assembly, because all tests share this one started plug-in along with its
 * config and save files.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UltraSlop;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltraSlop.Tests
{
    /// <summary>The plug-in started once, as the loader does, for all tests.</summary>
    public class StartedPlugin
    {
        /// <summary>
        /// Points the BepInEx root at a new random folder under the temp path, so files from
        /// earlier runs cannot be read back. It then adds the Plugin and steps the engine loop
        /// once.
        /// </summary>
        public StartedPlugin()
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "UltraSlopTests", Path.GetRandomFileName());
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            EngineLoop.Step();
        }
    }

    [CollectionDefinition("Started plug-in")]
    public class StartedPluginCollection : ICollectionFixture<StartedPlugin> { }

    [Collection("Started plug-in")]
    public class StartTests
    {
        [Fact]
        public void Start_AppliesEveryPatchClass()
        {
            // Startup is judged from the captured log lines, and from Harmony's patch owners:
            // SetDifficulty must be patched under this plug-in's GUID.
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("Error patching"));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("patch classes active"));
            var owned = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PLUGIN_GUID));
            Assert.Contains(owned, m => m.DeclaringType == typeof(DifficultySelectButton) && m.Name == "SetDifficulty");
        }

        [Fact]
        public void PickingTheCustomDifficulty_IsSavedAndLoadedBack()
        {
            var button = new GameObject("Button").AddComponent<DifficultySelectButton>();
            button.difficulty = 6;
            // Difficulty 6 is the pick being tested. After SetDifficulty, the button still reads 6
            // and the save file exists.
            button.SetDifficulty();
            Assert.Equal(6, button.difficulty);          // the postfix puts the button's id back
            Assert.True(File.Exists(ModSaveManager.SaveFilePath));

            ModSaveManager.Load();
            Assert.True(ModSaveManager.UltraslopDifficultyActive);

            button.difficulty = 3;                      // any other pick clears it
            button.SetDifficulty();
            ModSaveManager.Load();
            Assert.False(ModSaveManager.UltraslopDifficultyActive);
        }
    }
}
