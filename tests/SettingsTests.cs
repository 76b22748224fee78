/*
 * Checks the settings layer through the PluginConfig fields. The cases are a saved value reaching
 * its patch, presets writing groups of fields, language relabelling, the mod save file's load
 * fallbacks, and the LIDAR upgrade shop. Fields are changed by assigning value, and buttons are
 * pressed through Click. Config, the save file and the player's money persist across the
 * collection, so the shop test first resets upgrades and money.
 */
using System.IO;
using HarmonyLib;
using PluginConfig.API.Fields;
using UltraSlop;
using UnityEngine;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>The settings menu, presets, language, saved data and the LIDAR shop.</summary>
    [Collection("Started plug-in")]
    public class SettingsTests
    {
        [Fact]
        public void ChangedSetting_IsSavedAndDrivesItsPatch()
        {
            var launcher = new GameObject("Rocket").AddComponent<RocketLauncher>();
            Config.RocketMisfire.value = true;
            Config.RocketMisfireChance.value = 100;
            launcher.Shoot();
            // A plain Shoot leaves the cooldown at rateOfFire even at chance 100. The new chance
            // is also found in the save file as a key=value line.
            Assert.Equal(launcher.rateOfFire, Traverse.Create(launcher).Field<float>("cooldown").Value);
            Assert.Contains("rocket_misfire_chance=100", File.ReadAllLines(Config.Configurator.SavePath));

            Config.RocketMisfireChance.value = 0;       // never misfires: the cooldown is the game's own
            Traverse.Create(launcher).Field("cooldown").SetValue(0f);
            launcher.Shoot();
            Assert.Equal(0f, Traverse.Create(launcher).Field<float>("cooldown").Value);
        }

        [Fact]
        public void Presets_SetTheirFields_AndAnEditTurnsThePresetCustom()
        {
            Config.Preset.value = DifficultyPreset.VanillaPlus;
            Assert.Equal(100, Config.CostPerCoin.value);
            Assert.False(Config.RocketMisfire.value);
            // Each preset writes its own values: coin costs of 100, 500 and 2000, and misfire
            // chances of 20 and 30. Assigning the preset keeps it selected.
            Config.Preset.value = DifficultyPreset.Hard;
            Assert.Equal(500, Config.CostPerCoin.value);
            Assert.Equal(20, Config.RocketMisfireChance.value);
            Config.Preset.value = DifficultyPreset.Insanity;
            Assert.Equal(2000, Config.CostPerCoin.value);
            Assert.Equal(30, Config.RocketMisfireChance.value);
            Assert.Equal(DifficultyPreset.Insanity, Config.Preset.value);

            // Editing any field by hand switches the preset to Custom but keeps the edited value.
            Config.CostPerCoin.value = 123;
            Assert.Equal(DifficultyPreset.Custom, Config.Preset.value);
            Assert.Equal(123, Config.CostPerCoin.value);
        }

        [Fact]
        public void Language_RelabelsTheMenu()
        {
            Config.Language.value = ModLanguage.Russian;
            Assert.Equal("Оружие", Config.WeaponsMenu.displayName);
            Assert.Equal("Стоимость монетки (P)", Config.CostPerCoin.displayName);
            Assert.StartsWith("Ёмкость", Config.LidarBuyMaxPoints.text);
            Config.Language.value = ModLanguage.English;
            Assert.Equal("Weapons", Config.WeaponsMenu.displayName);
            Assert.StartsWith("Max Points", Config.LidarBuyMaxPoints.text);
            // Every DeductionMode value must have a display name that differs from its enum name.
            Assert.All(System.Enum.GetValues<DeductionMode>(), m => Assert.NotEqual(m.ToString(), Config.Mode.GetEnumDisplayName(m)));
        }

        [Fact]
        public void SavedData_RoundTrips_AndAMissingOrBrokenFileGivesDefaults()
        {
            ModSaveManager.LidarArmEquipped = false;
            // Still false after Load, so the value was written out and read back.
            ModSaveManager.Load();
            Assert.False(ModSaveManager.LidarArmEquipped);

            // A malformed file and a missing file both load the default of true. A missing file is
            // also written again.
            File.WriteAllText(ModSaveManager.SaveFilePath, "{not json");
            ModSaveManager.Load();
            Assert.True(ModSaveManager.LidarArmEquipped);

            File.Delete(ModSaveManager.SaveFilePath);
            ModSaveManager.Load();
            Assert.True(ModSaveManager.LidarArmEquipped);
            Assert.True(File.Exists(ModSaveManager.SaveFilePath));
        }

        [Fact]
        public void LidarShop_BuysRefusesAndRefundsOnReset()
        {
            // Resets without a refund, then adds the difference needed to make the money exactly
            // 4999, one short of the 5000 price.
            LidarUpgradeManager.ResetUpgrades(refundMoney: false);
            GameProgressSaver.AddMoney(-GameProgressSaver.GetMoney() + 4999);
            Config.LidarBuyMaxPoints.Click();                       // 5000 needed: refused
            Assert.Equal(0, LidarUpgradeManager.MaxPointsLevel);
            Assert.Equal(4999, GameProgressSaver.GetMoney());

            GameProgressSaver.AddMoney(100000);
            Config.LidarBuyMaxPoints.Click();
            Config.LidarBuyPointsPerScan.Click();
            Config.LidarBuyScanRange.Click();
            Config.LidarBuyColorFidelity.Click();
            Assert.Equal(4000, LidarUpgradeManager.GetMaxPoints());
            Assert.Equal(200, LidarUpgradeManager.GetPointsPerScan());
            Assert.Equal(130f, LidarUpgradeManager.GetScanRange());
            Assert.Equal(1, LidarUpgradeManager.GetColorFidelity());
            // The four prices 5000, 3000, 4000 and 8000 come out of 104999, leaving 84999.
            Assert.Equal(104999 - 5000 - 3000 - 4000 - 8000, GameProgressSaver.GetMoney());
            Assert.Equal(1, Config.LidarScanRangeLevel.value);

            // The level is cleared in memory only, so LoadFromConfig must bring back the 1 stored
            // in LidarScanRangeLevel.
            LidarUpgradeManager.ScanRangeLevel = 0;                  // levels come back from the saved settings
            LidarUpgradeManager.LoadFromConfig();
            Assert.Equal(1, LidarUpgradeManager.ScanRangeLevel);

            // Resetting refunds all 20000 spent and zeroes the levels, so max points fall back to
            // 2000.
            Config.LidarResetUpgrades.Click();
            Assert.Equal(104999, GameProgressSaver.GetMoney());
            Assert.Equal(0, Config.LidarColorFidelityLevel.value);
            Assert.Equal(2000, LidarUpgradeManager.GetMaxPoints());
        }
    }
}
