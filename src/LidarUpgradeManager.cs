/*
 * Keeps the purchase level of four LIDAR upgrades in static properties and turns each level into a
 * value by indexing fixed tables. Each price table is laid out so that entry i is the cost of
 * going from level i to i+1. TryBuy checks the next price against the GameProgressSaver balance,
 * deducts it, raises the level and mirrors it into the matching PluginConfig entry. LoadFromConfig
 * reads those entries back with clamping, so the config holds the saved copy. ResetUpgrades sums
 * what was paid, can refund it, and zeroes both copies, and it ends by refreshing the shop labels,
 * point cloud and every MoneyText, as TryBuy does.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using UltraSlop;

namespace UltraSlop
{
/// <summary>
/// All state is static and process-wide; the level properties have public setters, so the getters
/// clamp before indexing instead of trusting the stored level.
/// </summary>
public static class LidarUpgradeManager
{
    // --- Runtime level tracking (0 = base, 4 = max) ---
    public static int MaxPointsLevel { get; set; } = 0;
    public static int PointsPerScanLevel { get; set; } = 0;
    public static int ScanRangeLevel { get; set; } = 0;
    public static int ColorFidelityLevel { get; set; } = 0;

    // --- Scaled values ---
    // MaxPoints: Level 0..4
    private static readonly int[] MaxPointsValues = { 2000, 4000, 8000, 16000, 32000 };
    /// <summary>
    /// Price entry i is paid to go from level i to i+1, so level 4 makes GetTotalSpentMoney add
    /// entries 0..3: 5000+12000+25000+50000 = 92000.
    /// </summary>
    private static readonly int[] MaxPointsPrices = { 5000, 12000, 25000, 50000, 100000 };

    // PointsPerScan: Level 0..4
    private static readonly int[] PointsPerScanValues = { 100, 200, 400, 800, 1500 };
    private static readonly int[] PointsPerScanPrices = { 3000, 8000, 18000, 40000, 80000 };

    // ScanRange: Level 0..4
    private static readonly float[] ScanRangeValues = { 80f, 130f, 190f, 260f, 350f };
    private static readonly int[] ScanRangePrices = { 4000, 10000, 22000, 45000, 90000 };

    // ColorFidelity: Level 0..3 (fidelity modes: mono, distance, surface, real)
    private static readonly int[] ColorFidelityPrices = { 8000, 20000, 50000 }; // costs to reach level 1,2,3

    // --- Getters ---
    public static int GetMaxPoints()
    {
        // Clamping keeps a level set out of range through the public setter from throwing; level 7
        // reads index 4, giving 32000, and -1 reads index 0.
        int i = Mathf.Clamp(MaxPointsLevel, 0, MaxPointsValues.Length - 1);
        return MaxPointsValues[i];
    }
    public static int GetPointsPerScan()
    {
        int i = Mathf.Clamp(PointsPerScanLevel, 0, PointsPerScanValues.Length - 1);
        return PointsPerScanValues[i];
    }
    public static float GetScanRange()
    {
        int i = Mathf.Clamp(ScanRangeLevel, 0, ScanRangeValues.Length - 1);
        return ScanRangeValues[i];
    }
    public static int GetColorFidelity()
    {
        // Returns the clamped level itself, 0 to 3, as the mode number that GetValueDescription
        // maps to a label.
        return Mathf.Clamp(ColorFidelityLevel, 0, 3);
    }

    // --- Reset: refund money + reset all levels ---
    public static int GetTotalSpentMoney()
    {
        int total = 0;
        // Each loop adds the prices of the levels already bought, and the second bound stops at
        // the table end if a level exceeds it. Example: MaxPointsLevel 2 and ScanRangeLevel 1 give
        // 5000+12000+4000 = 21000.
        for (int i = 0; i < MaxPointsLevel && i < MaxPointsPrices.Length; i++) total += MaxPointsPrices[i];
        for (int i = 0; i < PointsPerScanLevel && i < PointsPerScanPrices.Length; i++) total += PointsPerScanPrices[i];
        for (int i = 0; i < ScanRangeLevel && i < ScanRangePrices.Length; i++) total += ScanRangePrices[i];
        for (int i = 0; i < ColorFidelityLevel && i < ColorFidelityPrices.Length; i++) total += ColorFidelityPrices[i];
        return total;
    }

    /// <summary>
    /// Passing false zeroes everything without paying anything back, and the HUD message then
    /// leaves out the refund amount.
    /// </summary>
    public static void ResetUpgrades(bool refundMoney = true)
    {
        // The total has to be taken before the levels are zeroed, because GetTotalSpentMoney reads
        // the current levels and would return 0 afterwards.
        int totalSpent = GetTotalSpentMoney();
        if (refundMoney && totalSpent > 0)
            GameProgressSaver.AddMoney(totalSpent);

        MaxPointsLevel = 0;
        PointsPerScanLevel = 0;
        ScanRangeLevel = 0;
        ColorFidelityLevel = 0;

        // The config entries are zeroed too, otherwise a later LoadFromConfig would restore the
        // old levels; null entries are skipped.
        if (PluginConfig.LidarMaxPointsLevel != null) PluginConfig.LidarMaxPointsLevel.value = 0;
        if (PluginConfig.LidarPointsPerScanLevel != null) PluginConfig.LidarPointsPerScanLevel.value = 0;
        if (PluginConfig.LidarScanRangeLevel != null) PluginConfig.LidarScanRangeLevel.value = 0;
        if (PluginConfig.LidarColorFidelityLevel != null) PluginConfig.LidarColorFidelityLevel.value = 0;

        // The cloud is cleared and refreshed only after the levels are zeroed, so RefreshCapacity
        // runs while the getters return base values.
        if (LidarPointCloud.Instance != null)
        {
            LidarPointCloud.Instance.Clear();
            LidarPointCloud.Instance.RefreshCapacity();
        }

        PluginConfig.RefreshLidarShopLabels();
        // Every MoneyText in the scene is told to update, since the refund changed the balance.
        foreach (var mt in UnityEngine.Object.FindObjectsOfType<MoneyText>()) mt?.UpdateMoney();

        if (MonoSingleton<HudMessageReceiver>.Instance != null)
        {
            string msg = refundMoney && totalSpent > 0
                ? $"LIDAR upgrades reset! Refunded {MoneyText.DivideMoney(totalSpent)} P."
                : "LIDAR upgrades reset.";
            MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(msg, "", "", 0, false, false, true);
        }
    }

    // --- Upgrade mechanics ---
    public static int GetMaxLevel(LidarUpgradeType type)
    {
        // Unknown types report 0, and GetCurrentLevel also returns 0 for them, so IsMaxed treats
        // them as maxed and TryBuy refuses them.
        switch (type)
        {
            case LidarUpgradeType.MaxPoints: return MaxPointsValues.Length - 1;      // 4
            case LidarUpgradeType.PointsPerScan: return PointsPerScanValues.Length - 1; // 4
            case LidarUpgradeType.ScanRange: return ScanRangeValues.Length - 1;      // 4
            case LidarUpgradeType.ColorFidelity: return 3;
            default: return 0;
        }
    }

    public static int GetCurrentLevel(LidarUpgradeType type)
    {
        switch (type)
        {
            case LidarUpgradeType.MaxPoints: return MaxPointsLevel;
            case LidarUpgradeType.PointsPerScan: return PointsPerScanLevel;
            case LidarUpgradeType.ScanRange: return ScanRangeLevel;
            case LidarUpgradeType.ColorFidelity: return ColorFidelityLevel;
            default: return 0;
        }
    }

    public static bool IsMaxed(LidarUpgradeType type)
    {
        // A level above the cap, reachable through the public setters, also counts as maxed.
        return GetCurrentLevel(type) >= GetMaxLevel(type);
    }

    /// <summary>
    /// Returns the price at the current level, e.g. ScanRange at level 2 costs 22000, or -1 as a
    /// sentinel when the level has run past the price table or the type is unknown.
    /// </summary>
    public static int GetNextUpgradeCost(LidarUpgradeType type)
    {
        int level = GetCurrentLevel(type);
        switch (type)
        {
            case LidarUpgradeType.MaxPoints:
                if (level >= MaxPointsPrices.Length) return -1;
                return MaxPointsPrices[level];
            case LidarUpgradeType.PointsPerScan:
                if (level >= PointsPerScanPrices.Length) return -1;
                return PointsPerScanPrices[level];
            case LidarUpgradeType.ScanRange:
                if (level >= ScanRangePrices.Length) return -1;
                return ScanRangePrices[level];
            case LidarUpgradeType.ColorFidelity:
                if (level >= ColorFidelityPrices.Length) return -1;
                return ColorFidelityPrices[level];
            default: return -1;
        }
    }

    /// <summary>
    /// isRu selects Russian labels instead of English; the numbers come from the clamped getters,
    /// not from the raw levels.
    /// </summary>
    public static string GetValueDescription(LidarUpgradeType type, bool isRu = false)
    {
        switch (type)
        {
            case LidarUpgradeType.MaxPoints:
                return $"{GetMaxPoints()} {(isRu ? "точек" : "pts")}";
            case LidarUpgradeType.PointsPerScan:
                return $"{GetPointsPerScan()} {(isRu ? "точек/скан" : "pts/scan")}";
            case LidarUpgradeType.ScanRange:
                // F0 drops the decimals, so 130f prints as 130m.
                return $"{GetScanRange():F0}{(isRu ? "м" : "m")}";
            case LidarUpgradeType.ColorFidelity:
                int l = GetColorFidelity();
                if (isRu)
                {
                    switch (l)
                    {
                        case 0: return "Монохром (жёлтый)";
                        case 1: return "Тепловая карта";
                        case 2: return "По типу поверхности";
                        case 3: return "Реальные цвета";
                    }
                }
                else
                {
                    switch (l)
                    {
                        case 0: return "Monochrome (yellow)";
                        case 1: return "Distance heatmap";
                        case 2: return "Surface type";
                        case 3: return "True color";
                    }
                }
                // Reached only if the mode falls outside 0..3, which the clamp in GetColorFidelity
                // rules out; types not listed fall through to the empty string.
                return "???";
        }
        return "";
    }

    public static bool TryBuy(LidarUpgradeType type)
    {
        // Checks run in order: cap, price sentinel, then balance, and any failure returns false
        // before money or levels change.
        if (IsMaxed(type)) return false;

        int cost = GetNextUpgradeCost(type);
        if (cost < 0) return false;
        if (GameProgressSaver.GetMoney() < cost) return false;

        // Money is taken first and the level raised afterwards; the new level is written to the
        // config so a later LoadFromConfig restores it.
        GameProgressSaver.AddMoney(-cost);

        switch (type)
        {
            case LidarUpgradeType.MaxPoints:
                MaxPointsLevel++;
                if (PluginConfig.LidarMaxPointsLevel != null)
                    PluginConfig.LidarMaxPointsLevel.value = MaxPointsLevel;
                break;
            case LidarUpgradeType.PointsPerScan:
                PointsPerScanLevel++;
                if (PluginConfig.LidarPointsPerScanLevel != null)
                    PluginConfig.LidarPointsPerScanLevel.value = PointsPerScanLevel;
                break;
            case LidarUpgradeType.ScanRange:
                ScanRangeLevel++;
                if (PluginConfig.LidarScanRangeLevel != null)
                    PluginConfig.LidarScanRangeLevel.value = ScanRangeLevel;
                break;
            case LidarUpgradeType.ColorFidelity:
                ColorFidelityLevel++;
                if (PluginConfig.LidarColorFidelityLevel != null)
                    PluginConfig.LidarColorFidelityLevel.value = ColorFidelityLevel;
                break;
        }

        // The refreshes follow the level change, so labels can show the next price and the point
        // cloud is refreshed against the new level.
        PluginConfig.RefreshLidarShopLabels();

        if (LidarPointCloud.Instance != null)
            LidarPointCloud.Instance.RefreshCapacity();

        foreach (var mt in UnityEngine.Object.FindObjectsOfType<MoneyText>()) mt?.UpdateMoney();

        return true;
    }

    /// <summary>
    /// Null config entries leave the current level untouched, and stored values are clamped, so a
    /// saved 9 for MaxPoints loads as 4 and a negative one as 0.
    /// </summary>
    public static void LoadFromConfig()
    {
        if (PluginConfig.LidarMaxPointsLevel != null)
            MaxPointsLevel = Mathf.Clamp(PluginConfig.LidarMaxPointsLevel.value, 0, MaxPointsValues.Length - 1);
        if (PluginConfig.LidarPointsPerScanLevel != null)
            PointsPerScanLevel = Mathf.Clamp(PluginConfig.LidarPointsPerScanLevel.value, 0, PointsPerScanValues.Length - 1);
        if (PluginConfig.LidarScanRangeLevel != null)
            ScanRangeLevel = Mathf.Clamp(PluginConfig.LidarScanRangeLevel.value, 0, ScanRangeValues.Length - 1);
        if (PluginConfig.LidarColorFidelityLevel != null)
            ColorFidelityLevel = Mathf.Clamp(PluginConfig.LidarColorFidelityLevel.value, 0, 3);
    }
}
}
