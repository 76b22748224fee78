namespace UltraSlop
{
    /// <summary>The language of the settings menu and of the mod's messages.</summary>
    public enum ModLanguage { English, Russian }

    /// <summary>Custom is what the preset reads once a hooked field is edited by hand.</summary>
    public enum DifficultyPreset { VanillaPlus, Hard, Insanity, Custom }

    /// <summary>When coin costs are taken: from the wallet at once, from the level's reward, or both.</summary>
    public enum DeductionMode { Instant, EndOfLevel, Both }

    /// <summary>Default is the vertical beam alone; Cross adds the horizontal; Star adds the diagonals.</summary>
    public enum VirtueBeamMode { Default, Cross, Star, Full }

    /// <summary>The four upgrades of the LIDAR shop.</summary>
    public enum LidarUpgradeType { MaxPoints, PointsPerScan, ScanRange, ColorFidelity }
}
